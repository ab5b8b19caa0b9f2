-- Sample events of the File System Auditor on the share \\srv\rtc (the folder /srv/rtc), for the example host.
INSERT INTO tblSysazoReportHost VALUES (1, N'srv', N'');
INSERT INTO tblSysazoReportUser VALUES (1, N'CORP\alice');
INSERT INTO tblSysazoReportProcess VALUES (1, N'explorer.exe');
INSERT INTO tblSysazoReportClientHost VALUES (1, N'pc-alice');
INSERT INTO tblSysazoReportPath VALUES (1, N'\\srv\rtc\old.txt'), (2, N'\\srv\rtc\salary.csv'), (3, N'\\srv\rtc\plan.txt'), (4, N'\\srv\rtc\menu.txt');
INSERT INTO tblSysazoReportLogs (Num, LOG_TIME_STAMP, HOST_ID, USER_ID, PATH_ID, PROCESS_ID, CLIENTHOST_ID, EVENT_STS, EVENT_INFO) VALUES
    (1, N'2026-12-01 09:00:00.000', 1, 1, 1, 1, 1, 0, N'DL'),
    (2, N'2026-12-01 09:01:00.000', 1, 1, 2, 1, 1, 0, N'CR'),
    (3, N'2026-12-01 09:02:00.000', 1, 1, 3, 1, 1, 0, N'MD'),
    (4, N'2026-12-01 09:03:00.000', 1, 1, 4, 1, 1, 0, N'CR');
