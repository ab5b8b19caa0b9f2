/*
 * Runs the classifier's real-time loop end to end. Each test seeds a fixture auditor database with
 * host and event rows, writes the named files into share folders at the drive root, and saves a
 * profile. It then starts the loop on a background thread and polls until the expected tags
 * appear. Stop ends the loop and waits for the thread. The tests then check each file's :lp_ddc
 * tags, log rows, central error rows and files in m_Folder. Dispose removes the share folders.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using DataAccessLayer;
using Xunit;
using XMLManager;

namespace RealTimeServer.Tests
{
    /// <summary>
    /// The real-time loop, started on a thread and stopped as the agent service does.
    /// </summary>
    [Collection("sql")]
    public class RealTimeTests : IDisposable
    {
        private readonly SqlServerFixture m_Sql;
        /// <summary>
        /// Holds this test's profile XML, record stamp, down-time files and Logs folder.
        /// </summary>
        private readonly string m_Folder = Priv.NewFolder();
        /// <summary>
        /// Server names whose root folders Dispose deletes.
        /// </summary>
        private readonly List<string> m_Servers = new List<string>();

        public RealTimeTests(SqlServerFixture sql)
        {
            m_Sql = sql;
        }

        public void Dispose()
        {
            m_Servers.ForEach(server => Directory.Delete("/" + server, true));
        }

        private string NewServer(params string[] shares)
        {
            // A random name keeps leftover folders from clashing. Each share becomes the folder
            // /server/share at the root of the current drive.
            string server = "rts" + Guid.NewGuid().ToString("N").Substring(0, 8);
            m_Servers.Add(server);
            foreach (string share in shares)
                Directory.CreateDirectory("/" + server + "/" + share);
            return server;
        }

        private static string Time(int minutes)
        {
            // Timestamps are text to the millisecond, offset from now, so Time(-1) is one minute
            // ago.
            return DateTime.Now.AddMinutes(minutes).ToString("yyyy-MM-dd HH:mm:ss.fff");
        }

        // A File System Auditor database that a host has logged to.
        private void Host(string database, string host)
        {
            // Each reference table gets id 1, which every Event row points at. The host name
            // matches a name in the file server list passed to the start.
            m_Sql.Query(database, "INSERT INTO tblSysazoReportHost VALUES (1, N'" + host + "', N''); INSERT INTO tblSysazoReportUser VALUES (1, N'CORP\\bob'); INSERT INTO tblSysazoReportProcess VALUES (1, N'explorer.exe'); INSERT INTO tblSysazoReportClientHost VALUES (1, N'pc1')");
        }

        private void Event(string database, int num, string time, string operation, string path, string renamePath = null)
        {
            // The path row takes the event's number as its id. Values go in as literal SQL text,
            // so names must hold no quotes.
            m_Sql.Query(database, string.Format("INSERT INTO tblSysazoReportPath VALUES ({0}, N'{1}'); INSERT INTO tblSysazoReportLogs (Num, LOG_TIME_STAMP, HOST_ID, USER_ID, PATH_ID, PROCESS_ID, CLIENTHOST_ID, EVENT_STS, EVENT_INFO, RENAME_PATH) VALUES ({0}, N'{2}', 1, 1, {0}, 1, 1, 0, N'{3}', {4})",
                num, path, time, operation, renamePath == null ? "NULL" : "N'" + renamePath + "'"));
        }

        private RealTimeClassification Classifier(Profile profile, string central)
        {
            // The central database info goes beside the classifier's assembly, and the profile XML
            // goes into m_Folder as <Name>.xml. The classifier's profile and log folders also
            // point into m_Folder.
            m_Sql.WriteDbInfo(Path.GetDirectoryName(typeof(RealTimeClassification).Assembly.Location), central);
            XMLGenerator.SaveXML(Path.Combine(m_Folder, profile.Name + ".xml"), profile, typeof(Profile));
            return new RealTimeClassification { m_ProfileFolderpath = m_Folder, m_LogFolderpath = Path.Combine(m_Folder, "Logs") };
        }

        private static Thread Start(RealTimeClassification classifier, Profile profile, List<DatabaseInfo> databases, List<string> fileServers)
        {
            // A background thread, so a loop that never stops cannot keep the test process alive.
            Thread worker = new Thread(() => classifier.StartRealTimeServer(profile, databases, fileServers, 7)) { IsBackground = true };
            worker.Start();
            return worker;
        }

        private static void Stop(RealTimeClassification classifier, Thread worker, bool bFSADBChange = false)
        {
            // The loop is told to stop, and the thread must end within 100 seconds or the test
            // fails.
            classifier.StopRealTimeClassification(bFSADBChange);
            Assert.True(worker.Join(TimeSpan.FromSeconds(100)));
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 250 ms for up to 90 seconds. Exceptions from the condition, such as a
            // file not yet written, are ignored before the deadline. After it the filter is false,
            // so the exception reaches the test.
            DateTime end = DateTime.Now.AddSeconds(90);
            while (true)
            {
                try
                {
                    if (condition())
                        return;
                }
                catch (Exception) when (DateTime.Now < end)
                {
                }
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(250);
            }
        }

        private static string Tags(string path)
        {
            // Tags live in the file's :lp_ddc alternate data stream, and a file without one counts
            // as untagged.
            return File.Exists(path + ":lp_ddc") ? File.ReadAllText(path + ":lp_ddc") : "";
        }

        [Fact]
        public void ChangedFilesOfAShareAreClassifiedFromTheLastRecord()
        {
            string server = NewServer("rtc", "other");
            string share = @"\\" + server + @"\rtc\";
            Profile profile = Samples.Profile("netapp", server, @"\\" + server + @"\rtc");
            profile.Name = "Share";
            Host("FsaShare", server);
            Event("FsaShare", 1, Time(-2), "CR", share + "old.txt");
            Event("FsaShare", 2, Time(-1), "CR", share + "a.docx");
            Event("FsaShare", 3, Time(-1), "MD", share + "b.txt");
            Event("FsaShare", 4, Time(-1), "MV", @"\\" + server + @"\other\m.txt", share + "moved.csv");
            Event("FsaShare", 5, Time(-1), "CR", share + "x.tmp");
            Event("FsaShare", 6, Time(-1), "CR", @"\\" + server + @"\other\out.txt");
            Event("FsaShare", 7, Time(0), "CR", share + "missing.txt");
            Event("FsaShare", 8, Time(0), "DL", share + "gone.txt");
            Event("FsaShare", 9, Time(0), "CR", share + "note.log");
            Event("FsaShare", 10, Time(0), "RE", share + "draft.txt", share + "final.txt");
            // old.txt, x.tmp, note.log and gone.txt all hold matches, yet all end up untagged, as
            // does out.txt on the other share.
            foreach (string name in new[] { "old.txt", "b.txt", "x.tmp", "note.log", "gone.txt" })
                Documents.Write("/" + server + "/rtc", name, "SSN 123-45-6789 ACME");
            Documents.Write("/" + server + "/rtc", "a.docx", "SSN 123-45-6789");
            Documents.Write("/" + server + "/rtc", "final.txt", "ACME");
            Documents.Write("/" + server + "/rtc", "moved.csv", "id,card\n1,visa 4111 1111 1111 1111");
            Documents.Write("/" + server + "/other", "out.txt", "SSN 123-45-6789");
            RealTimeClassification classifier = Classifier(profile, "CentralShare");
            string stamp = Path.Combine(m_Folder, "Share_RecordStamp.txt");
            // The record stamp marks record 1 as done, so old.txt is never read.
            File.WriteAllText(stamp, "1");
            // The auditor has not made its log table yet when the start asks for it.
            m_Sql.Query("FsaShare", "ALTER TABLE tblSysazoReportLogs RENAME TO tblLateLogs");

            Thread worker = Start(classifier, profile, new List<DatabaseInfo> { m_Sql.Database("FsaShare") }, new List<string> { server });
            try
            {
                Thread.Sleep(1000);
                // The table is back under its own name after a second. The stamp still reaches 10,
                // so the loop kept trying while the table was missing.
                m_Sql.Query("FsaShare", "ALTER TABLE tblLateLogs RENAME TO tblSysazoReportLogs");
                // The stamp holds the last record number read, so 10 means every event was
                // handled.
                WaitFor(() => File.ReadAllText(stamp) == "10");
            }
            finally
            {
                Stop(classifier, worker);
            }

            string root = "/" + server + "/rtc/";
            // a.docx (create) gets US SSN, and b.txt (modify) gets ACME. moved.csv, moved in from
            // the other share, gets Credit Card.
            Assert.Contains("<n>US SSN</n>", Tags(root + "a.docx"));
            Assert.Contains("<n>ACME</n>", Tags(root + "b.txt"));
            Assert.Contains("<n>Credit Card</n>", Tags(root + "moved.csv"));
            Assert.All(new[] { root + "old.txt", root + "x.tmp", root + "note.log", root + "gone.txt", "/" + server + "/other/out.txt" }, path => Assert.Equal("", Tags(path)));
            DataTable logs = m_Sql.Query("FsaShare", "SELECT Num, ContentStream FROM tblSysazoReportLogs WHERE ContentStream IS NOT NULL ORDER BY Num");
            // ContentStream joins every matched pattern with <LEP_SEP>, as record 3 shows. Record
            // 10 is the rename target final.txt.
            Assert.Equal(new[] { "2:US SSN", "3:US SSN<LEP_SEP>ACME", "4:Credit Card", "10:ACME" }, logs.Rows.Cast<DataRow>().Select(row => row[0] + ":" + row[1]));
            // missing.txt was created but never written, so it is the one file the central table
            // reports as not found.
            DataTable failed = m_Sql.Query("CentralShare", "SELECT FilePath FROM tblErrorInfo WHERE ErrorMessage = N'Selected file(s) could not be found.'");
            Assert.Equal(share + "missing.txt", failed.Rows.Cast<DataRow>().Single()["FilePath"]);
            // Stopping leaves no record stamp, and the loop kept one share entry, for the rtc
            // share.
            Assert.False(File.Exists(stamp));
            Assert.Single(Priv.Get<List<FSAShareInfo>>(classifier, "m_IFSAShareInfo"));
        }

        [Fact]
        public void StopLeavesTheFSADBChangeFlagAndTheNextStartReadsFromTheDownTime()
        {
            string server = NewServer("rtc");
            string share = @"\\" + server + @"\rtc\";
            Profile profile = Samples.Profile("netapp", server, @"\\" + server + @"\rtc");
            profile.Name = "DownTime";
            Host("FsaDown", server);
            Event("FsaDown", 1, Time(-60), "CR", share + "a.txt");
            Event("FsaDown", 2, Time(-10), "CR", share + "b.txt");
            Event("FsaDown", 3, Time(-9), "CR", share + "c.txt");
            foreach (string name in new[] { "a.txt", "b.txt", "c.txt" })
                Documents.Write("/" + server + "/rtc", name, "SSN 123-45-6789");
            RealTimeClassification classifier = Classifier(profile, "CentralDown");
            string flag = Path.Combine(m_Folder, "DownTimeFSADBChange");
            File.WriteAllText(flag, "");
            // The down time is 10 minutes 1 second ago. a.txt, logged 60 minutes ago, falls before
            // it; b.txt and c.txt fall after it.
            File.WriteAllText(Path.Combine(m_Folder, "CentralSQLDownTime.txt"), DateTime.Now.AddMinutes(-10).AddSeconds(-1).ToString("yyyy-MM-dd HH:mm:ss"));

            Thread worker = Start(classifier, profile, new List<DatabaseInfo> { m_Sql.Database("FsaDown") }, new List<string> { server });
            try
            {
                // Once c.txt is tagged, the loop has read past the down time and has already
                // removed the flag file.
                WaitFor(() => Tags("/" + server + "/rtc/c.txt") != "");
                Assert.False(File.Exists(flag));
            }
            finally
            {
                // Stopping with bFSADBChange set writes the flag file again.
                Stop(classifier, worker, true);
            }

            // a.txt, older than the down time, stays untagged, and no record stamp is left for the
            // profile.
            Assert.Equal("", Tags("/" + server + "/rtc/a.txt"));
            Assert.True(File.Exists(flag));
            Assert.False(File.Exists(Path.Combine(m_Folder, "DownTime_RecordStamp.txt")));
        }

        [Fact]
        public void ChangedFilesOfEachClusterNodeAreClassified()
        {
            string cluster = NewServer("docs", "docsarchive");
            // Each node is a host in its own auditor database.
            string[] nodes = { cluster + "n1", cluster + "n2" };
            Profile profile = Samples.Profile("wincluster", cluster, @"\\" + cluster + @"\docs");
            profile.Name = "Cluster";
            profile.Dataset.Sharefolders.Add(new Sharefolder { Server = cluster, FolderPath = @"\\" + cluster + @"\docsarchive" });
            // Exclude masks match by wildcard, by bare extension ("bak") and by full file name.
            profile.FileMask = new FileMask { Mode = "Exclude Selected", Masks = new Masks { FileTypes = new List<string> { "*.log", "bak", "draft#1.txt" } } };
            for (int i = 0; i < 2; i++)
            {
                Host("FsaNode" + i, nodes[i]);
                // Event paths join the cluster root and share with / and the file name with \.
                // Both node databases number their events from 1.
                Event("FsaNode" + i, 1, Time(-1), "DL", "/" + cluster + @"/docs\old" + i + ".txt");
                Event("FsaNode" + i, 2, Time(0), "CR", "/" + cluster + @"/docs\file" + i + ".txt");
                Documents.Write("/" + cluster + "/docs", "file" + i + ".txt", "SSN 123-45-6789");
            }
            // Records 3 to 6 come from node 0 only. server.log, contract.bak and draft#1.txt are
            // excluded by the masks, while deal.txt on the second share is not.
            Event("FsaNode0", 3, Time(0), "CR", "/" + cluster + @"/docs\server.log");
            Event("FsaNode0", 4, Time(0), "CR", "/" + cluster + @"/docsarchive\deal.txt");
            Event("FsaNode0", 5, Time(0), "MD", "/" + cluster + @"/docsarchive\contract.bak");
            Event("FsaNode0", 6, Time(0), "CR", "/" + cluster + @"/docsarchive\draft#1.txt");
            foreach (string path in new[] { "docs/server.log", "docsarchive/deal.txt", "docsarchive/contract.bak", "docsarchive/draft#1.txt" })
                Documents.Write("/" + cluster, path, "SSN 123-45-6789");
            RealTimeClassification classifier = Classifier(profile, "CentralCluster");
            // The loop's record stamp from before a restart: node 1 has read its docs events up to 2 already.
            File.WriteAllText(Path.Combine(m_Folder, "Cluster_RecordStamp.txt"), "2<LEP_SEP>" + nodes[0] + @"\\" + cluster + @"\docs" + Environment.NewLine);

            Thread worker = Start(classifier, profile, new List<DatabaseInfo> { m_Sql.Database("FsaNode0"), m_Sql.Database("FsaNode1") }, nodes.ToList());
            try
            {
                // file1.txt from node 1 and deal.txt from node 0's second share show that both
                // nodes and both shares were read.
                WaitFor(() => new[] { "docs/file1.txt", "docsarchive/deal.txt" }.All(path => Tags("/" + cluster + "/" + path) != ""));
            }
            finally
            {
                Stop(classifier, worker);
            }

            // Node 1's log row 2 receives the result. file0.txt stays untagged because the stamp
            // had passed record 2, and the three masked files stay untagged too.
            Assert.Equal("US SSN", m_Sql.Query("FsaNode1", "SELECT ContentStream FROM tblSysazoReportLogs WHERE Num = 2").Rows[0][0]);
            Assert.Equal("", Tags("/" + cluster + "/docs/file0.txt") + Tags("/" + cluster + "/docs/server.log") + Tags("/" + cluster + "/docsarchive/contract.bak") + Tags("/" + cluster + "/docsarchive/draft#1.txt"));
        }

        [Fact]
        public void IncludedFilesOfAClusterAreClassifiedByExtensionOrName()
        {
            string cluster = NewServer("docs");
            Profile profile = Samples.Profile("wincluster", cluster, @"\\" + cluster + @"\docs");
            profile.Name = "ClusterInclude";
            // Include masks take a wildcard and an exact file name, and other.csv matches neither.
            profile.FileMask = new FileMask { Mode = "Include Selected", Masks = new Masks { FileTypes = new List<string> { "*.txt", "report#2.csv" } } };
            Host("FsaInclude", cluster + "n1");
            string[] names = { "a.txt", "report#2.csv", "other.csv" };
            // Record 1 deletes a file that never existed, and records 2 to 4 create the three
            // files.
            Event("FsaInclude", 1, Time(-1), "DL", "/" + cluster + @"/docs\old.txt");
            for (int i = 0; i < names.Length; i++)
            {
                Event("FsaInclude", i + 2, Time(0), "CR", "/" + cluster + @"/docs\" + names[i]);
                Documents.Write("/" + cluster + "/docs", names[i], "SSN 123-45-6789");
            }
            RealTimeClassification classifier = Classifier(profile, "CentralInclude");

            Thread worker = Start(classifier, profile, new List<DatabaseInfo> { m_Sql.Database("FsaInclude") }, new List<string> { cluster + "n1" });
            try
            {
                WaitFor(() => Tags("/" + cluster + "/docs/a.txt") != "" && Tags("/" + cluster + "/docs/report#2.csv") != "");
            }
            finally
            {
                Stop(classifier, worker);
            }

            Assert.Equal("", Tags("/" + cluster + "/docs/other.csv"));
        }

        [Fact]
        public void AnUnreachableClusterShareIsTriedAgainAfterAMinute()
        {
            // A share that this machine does not have, on a cluster name that resolves at once.
            string share = "rts" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Profile profile = Samples.Profile("wincluster", "localhost", @"\\localhost\" + share);
            profile.Name = "ClusterOffline";
            RealTimeClassification classifier = Classifier(profile, "CentralClusterOffline");
            string log = Path.Combine(m_Folder, "Logs", "RTCLogs_ClusterOffline.txt");
            // Counts the log lines that report this share as unreachable.
            Func<int> tries = () => File.ReadAllLines(log).Count(line => line.Contains("Not able to communicate with " + share));

            Thread worker = Start(classifier, profile, new List<DatabaseInfo> { m_Sql.Database("FsaClusterOffline") }, new List<string> { "localhost" });
            try
            {
                // Reporting the error in the profile takes 30 s each time; the next pass is a minute later.
                WaitFor(() => tries() > 0);
                Thread.Sleep(40000);
                // Forty seconds after the first report there is still only one.
                Assert.Equal(1, tries());
            }
            finally
            {
                Stop(classifier, worker);
            }
        }

        [Fact]
        public void AnUnreachableDatabaseIsReportedInTheProfileUntilStopped()
        {
            string server = NewServer("rtc");
            Profile profile = Samples.Profile("netapp", server, @"\\" + server + @"\rtc");
            profile.Name = "Offline";
            RealTimeClassification classifier = Classifier(profile, "CentralOffline");
            DatabaseInfo fsa = m_Sql.Database("FsaOffline");
            // Only the password changes: it is encrypted from "wrong", so the connection is
            // refused.
            fsa.Password = Samples.Encrypt("wrong", Samples.PasswordKey, Samples.PasswordIV);
            string log = Path.Combine(m_Folder, "Logs", "RTCLogs_Offline.txt");
            // With an empty database list, the start returns false at once on a separate
            // classifier, with no thread.
            Assert.False(Classifier(profile, "CentralOffline").StartRealTimeServer(profile, new List<DatabaseInfo>(), new List<string> { server }, 7));

            Thread worker = Start(classifier, profile, new List<DatabaseInfo> { fsa }, new List<string> { server });
            try
            {
                // Two failure lines show the loop kept retrying the connection rather than ending.
                WaitFor(() => File.ReadAllLines(log).Count(line => line.Contains("Agent unable to connect to File Server database ->1")) >= 2);
            }
            finally
            {
                Stop(classifier, worker);
            }

            // The error text is saved in the profile XML and is still there after the loop stops.
            Profile saved = (Profile)XMLParser.ParseXML(Path.Combine(m_Folder, "Offline.xml"), typeof(Profile));
            Assert.Equal("Agent unable to connect to File Server database.", saved.OTFErrorString);
        }
    }
}
