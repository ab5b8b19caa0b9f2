-- File System Auditor database: the file events that RealTimeServer reads, and where it writes its results.
CREATE TABLE tblSysazoReportLogs (
    Num int NOT NULL PRIMARY KEY,
    LOG_TIME_STAMP datetime NULL,
    HOST_ID int NULL,
    USER_ID int NULL,
    PATH_ID int NULL,
    PROCESS_ID int NULL,
    CLIENTHOST_ID int NULL,
    EVENT_STS int NULL,
    EVENT_INFO nvarchar(10) NULL,
    SECURITY_INFO nvarchar(MAX) NULL,
    RENAME_PATH nvarchar(MAX) NULL,
    ContentStream nvarchar(MAX) NULL,
    RiskLevelStream nvarchar(MAX) NULL
);

CREATE TABLE tblSysazoReportHost (HOST_ID int NOT NULL PRIMARY KEY, HOST_NAME nvarchar(255) NULL, HOST_IP nvarchar(64) NULL);
CREATE TABLE tblSysazoReportUser (USER_ID int NOT NULL PRIMARY KEY, USER_NAME nvarchar(255) NULL);
CREATE TABLE tblSysazoReportPath (PATH_ID int NOT NULL PRIMARY KEY, PATH_NAME nvarchar(MAX) NULL);
CREATE TABLE tblSysazoReportProcess (PROCESS_ID int NOT NULL PRIMARY KEY, PROCESS_NAME nvarchar(255) NULL);
CREATE TABLE tblSysazoReportClientHost (CLIENTHOST_ID int NOT NULL PRIMARY KEY, CLIENTHOST_NAME nvarchar(255) NULL);
CREATE TABLE tblSysazoReportEventStatus (EventStatusId int NOT NULL PRIMARY KEY, EventStatusTitle nvarchar(255) NULL);
CREATE TABLE tblSysazoReportOperations (OperationId nvarchar(10) NOT NULL PRIMARY KEY, OperationTitle nvarchar(255) NULL);

INSERT INTO tblSysazoReportOperations (OperationId, OperationTitle) VALUES
    (N'CR', N'Create'), (N'CRZ', N'Create (Denied)'), (N'MD', N'Modify'), (N'MDZ', N'Modify (Denied)'),
    (N'MV', N'Move'), (N'MVZ', N'Move (Denied)'), (N'RE', N'Rename'), (N'REZ', N'Rename (Denied)'), (N'DL', N'Delete');
INSERT INTO tblSysazoReportEventStatus (EventStatusId, EventStatusTitle) VALUES (0, N'Success'), (1, N'Failure');

CREATE TABLE SysazoSensitiveDataInformation (
    Record_id int NOT NULL PRIMARY KEY,
    ContentStream nvarchar(MAX) NULL,
    RiskLevelStream nvarchar(MAX) NULL,
    Confidence nvarchar(MAX) NULL
);
