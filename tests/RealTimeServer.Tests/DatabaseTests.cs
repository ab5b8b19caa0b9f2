/*
 * Exercises the classifier's database steps directly, against SQL Server databases from the shared
 * fixture, without starting its loop. Connected builds each classifier: it reads the central
 * database info that the fixture writes, connects, and prepares the classifier's in-memory failed
 * and real-time tables. The tests then call the classifier's private steps in the order its own
 * jobs use. Each test ends by querying the central or auditor databases for the rows that arrived.
 * Classify runs one file through GetSensitive with a single SSN pattern.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using DataAccessLayer;
using Xunit;
using XMLManager;

namespace RealTimeServer.Tests
{
    /// <summary>
    /// Tests in the "sql" collection share one fixture. xUnit runs a collection's tests one after
    /// another, so they never use its databases at the same time.
    /// </summary>
    [Collection("sql")]
    public class DatabaseTests
    {
        private readonly SqlServerFixture m_Sql;

        public DatabaseTests(SqlServerFixture sql)
        {
            m_Sql = sql;
        }

        // The classifier connected to the central database as the start methods connect it.
        private RealTimeClassification Connected(string folder, string central)
        {
            RealTimeClassification classifier = new RealTimeClassification();
            classifier.m_LogFolderpath = Path.Combine(folder, "Logs");
            // ReadCentralDBInfo fills m_CentralDBInfo from the file the fixture writes into
            // folder, and the connection step reads that field, so these two calls must stay in
            // this order.
            Assert.True((bool)Priv.Call(classifier, "ReadCentralDBInfo", m_Sql.WriteDbInfo(folder, central)));
            Assert.True((bool)Priv.Call(classifier, "MakeSQLConnectionCentralDB", Priv.Get<DatabaseInfo>(classifier, "m_CentralDBInfo")));
            Assert.True((bool)Priv.Call(classifier, "CheckErrorTableExistance"));
            // The running flag is set by hand. The first test clears it to make the transfer step
            // fail.
            Priv.Set(classifier, "m_bIsCentralMainSQLRunning", true);
            // The failed and real-time tables get their columns here, before any row is added to
            // them.
            Priv.Call(classifier, "CreateColumnInFailedDataTable");
            Priv.Call(classifier, "CreateColumnInRealTimeDataTable");
            return classifier;
        }

        /// <summary>
        /// The name "US SSN" and risk level "5" are the values the third test later finds in
        /// ContentStream and RiskLevelStream.
        /// </summary>
        private static List<Pattern> Ssn()
        {
            return new List<Pattern> { new Pattern { Name = "US SSN", SearchFor = @"\d{3}-\d{2}-\d{4}", RiskLevel = "5", MonetaryValue = "10" } };
        }

        /// <summary>
        /// num is the record number whose row receives the result, as records 5 and 6 show in the
        /// third test.
        /// </summary>
        private static void Classify(RealTimeClassification classifier, int num, string path)
        {
            // Path, logical path and file info all point at the same file on disk.
            FSADataCollection file = new FSADataCollection { Num = num, PATH_NAME = path, LogicalPath = path, ObjFileInfo = new FileInfo(path) };
            classifier.GetSensitive(Samples.Profile("netapp", "srv", "rtc"), new[] { file }, Ssn(), new List<Pattern>(), new List<Pattern>(), "srv", 7, true);
        }

        [Fact]
        public void FailedFilesReachTheCentralDatabase()
        {
            string folder = Priv.NewFolder();
            RealTimeClassification classifier = Connected(folder, "CentralA");
            // One failed file goes to the central table directly, by bulk insert.
            Priv.Call(classifier, "InsertRowInDataTable", "RTC", "agent1", @"\\srv\rtc\a.bin", "Index was outside the bounds of the array.", DateTime.Now, "", "srv", 7, 0, 0, "", "");
            Assert.True((bool)Priv.Call(classifier, "BulkErrorInfoInsertInMainDB", Priv.Get<DataTable>(classifier, "m_FailedDataTable")));

            // A SQLite store for profile "Finance" is made under folder\SQLite. m_DllFolderPath
            // and m_ProfileName are set below to that same folder and name before the transfer
            // runs.
            SQLiteHelper store = Priv.Get<SQLiteHelper>(classifier, "ObjSQLiteHelper");
            ErrorDetail error = new ErrorDetail();
            Directory.CreateDirectory(Path.Combine(folder, "SQLite"));
            store.CreateDataBase(Path.Combine(folder, "SQLite"), "Finance", ref error);
            store.BeginTransaction();
            // More than two thousand rows wait in the store; the central database is down at the first try.
            for (int i = 0; i < 2100; i++)
                Priv.Call(classifier, "InsertRowInDataTable", "RTC", "agent1", @"\\srv\rtc\b" + i + ".bin", "Access denied.", DateTime.Now, "", "srv", 7, 0, 0, "", "");
            // All 2100 rows go into the store in one call.
            Assert.True((bool)Priv.Call(classifier, "InsertRowInSQLite", Priv.Get<DataTable>(classifier, "m_FailedDataTable")));
            Priv.Set(classifier, "m_DllFolderPath", folder);
            Priv.Set(classifier, "m_ProfileName", "Finance");
            Priv.Set(classifier, "m_bIsCentralMainSQLRunning", false);
            // With the running flag cleared, the transfer returns false. Once it is set again, the
            // same call with a page size of 1000 moves all 2100 rows, so it reads more than one
            // page before returning.
            Assert.False((bool)Priv.Call(classifier, "InsertDataSQLiteToMainDB", 0, 1000));
            Priv.Set(classifier, "m_bIsCentralMainSQLRunning", true);
            Assert.True((bool)Priv.Call(classifier, "InsertDataSQLiteToMainDB", 0, 1000));

            DataTable central = m_Sql.Query("CentralA", "SELECT FilePath, ErrorMessage, ProfileId, ErrorTime FROM tblErrorInfo ORDER BY FilePath");
            // There are 2101 rows, each path once: the single bulk-inserted row plus the 2100 from
            // the store, with none arriving twice.
            Assert.Equal(2101, central.Rows.Cast<DataRow>().Select(row => (string)row["FilePath"]).Distinct().Count());
            Assert.Equal(2101, central.Rows.Count);
            // Ordered by path, row 0 is a.bin. It was added with an index error message but is
            // stored as "File type is not supported.".
            Assert.Equal("File type is not supported.", central.Rows[0]["ErrorMessage"]);
            // Row 1 is b0.bin, a store row. It keeps profile id 7 and an error time of today.
            Assert.Equal(7, central.Rows[1]["ProfileId"]);
            Assert.Equal(DateTime.Today, ((DateTime)central.Rows[1]["ErrorTime"]).Date);
            // After a successful transfer the store has no rows left on its first page.
            using (SQLiteDataReader reader = store.GetDataFromSQLite("tblErrorInfo", 0, 1000, "limit"))
                Assert.False(reader.HasRows);
            store.CloseConnection();
        }

        [Fact]
        public void DeclassifiedFilesAndTagsLeaveRiskAnalysis()
        {
            string folder = Priv.NewFolder();
            RealTimeClassification classifier = Connected(folder, "CentralB");
            string tagged = Documents.Write(folder, "a.txt", "SSN 123-45-6789");
            string clean = Documents.Write(folder, "clean.txt", "nothing left");
            // The :lp_ddc alternate stream holds each file's tag list. Both files start tagged US
            // SSN, and a.txt is also tagged ACME.
            File.WriteAllText(tagged + ":lp_ddc", "<ps><p><n>US SSN</n></p><p><n>ACME</n></p></ps>");
            File.WriteAllText(clean + ":lp_ddc", "<ps><p><n>US SSN</n></p></ps>");
            // RiskAnalysis starts with one row per file and tag, plus one row for a path that is
            // never classified.
            m_Sql.Query("CentralB", string.Format("INSERT INTO RiskAnalysis VALUES (N'{0}', N'US SSN'), (N'{0}', N'ACME'), (N'{1}', N'US SSN'), (N'other', N'ACME')", tagged, clean));

            Classify(classifier, 1, tagged);
            Classify(classifier, 2, clean);

            DataTable rows = m_Sql.Query("CentralB", "SELECT FilePath, ClassificationType FROM RiskAnalysis ORDER BY FilePath, ClassificationType");
            // a.txt keeps US SSN, which its text still matches, and loses ACME, which no given
            // pattern finds. clean.txt loses US SSN. The unclassified path keeps its row.
            Assert.Equal(new[] { tagged + "|US SSN", "other|ACME" }, rows.Rows.Cast<DataRow>().Select(row => row[0] + "|" + row[1]).OrderBy(s => s, StringComparer.Ordinal));
        }

        [Fact]
        public void ResultsReachTheLogTableOrTheSensitiveTable()
        {
            string folder = Priv.NewFolder();
            // FsaC has the full schema and log records 5 and 9.
            m_Sql.Query("FsaC", "INSERT INTO tblSysazoReportLogs (Num, EVENT_INFO) VALUES (5, N'CR'), (9, N'CR')");
            // Results that an earlier update left in the cache, its last line cut short.
            Directory.CreateDirectory(Path.Combine(folder, "cache"));
            // Cache lines are fields joined by <LEP_RTC_SEP>, starting with record number and
            // content. The whole line carries ACME for record 9, and the cut line for 8 follows
            // it.
            File.WriteAllText(Path.Combine(folder, "cache", "earlier.rtc"), "9<LEP_RTC_SEP>ACME<LEP_RTC_SEP>2<LEP_RTC_SEP>Low" + Environment.NewLine + "8<LEP_RTC_SEP>US S");
            // FsaD's log table lacks both stream columns, but it has the sensitive table with a
            // row for record 6.
            m_Sql.Query("FsaD", "ALTER TABLE tblSysazoReportLogs DROP COLUMN ContentStream; ALTER TABLE tblSysazoReportLogs DROP COLUMN RiskLevelStream; INSERT INTO SysazoSensitiveDataInformation (Record_id) VALUES (6)");
            // A failed update keeps the results in the cache folder, for the next update.
            m_Sql.Query("FsaE", "ALTER TABLE tblSysazoReportLogs DROP COLUMN ContentStream; DROP TABLE SysazoSensitiveDataInformation");
            // The order matters. FsaC runs first and applies the earlier cached results along with
            // its own. FsaE runs last, so its failed update is what the cache holds at the end.
            foreach (string database in new[] { "FsaC", "FsaD", "FsaE" })
            {
                // Each database gets a new classifier, sharing the central database and the cache
                // folder.
                RealTimeClassification classifier = Connected(folder, "CentralC");
                classifier.m_CacheFolderPath = Path.Combine(folder, "cache");
                Assert.True((bool)Priv.Call(classifier, "MakeSQLConnectionToFSADB", m_Sql.Database(database)));
                Priv.Set(classifier, "m_bIsFSAMainSQLRunning", true);
                // The column flags are read from each database, so both are false for FsaD and
                // FsaE.
                Priv.Set(classifier, "m_bSensitiveColumnCSExist", Priv.Call(classifier, "CheckErrorColumnExistance", "tblSysazoReportLogs", "ContentStream"));
                Priv.Set(classifier, "m_bSensitiveColumnRLSExist", Priv.Call(classifier, "CheckErrorColumnExistance", "tblSysazoReportLogs", "RiskLevelStream"));
                // Records 5, 6 and 7 belong to FsaC, FsaD and FsaE.
                Classify(classifier, database == "FsaC" ? 5 : database == "FsaD" ? 6 : 7, Documents.Write(folder, database + ".txt", "SSN 123-45-6789"));
            }

            DataTable log = m_Sql.Query("FsaC", "SELECT ContentStream, RiskLevelStream FROM tblSysazoReportLogs WHERE Num IN (5, 9) ORDER BY Num");
            Assert.Equal("US SSN", log.Rows[0]["ContentStream"]);
            Assert.Equal("5", log.Rows[0]["RiskLevelStream"]);
            // Record 9 in FsaC got ACME from the cached line, in the same update as record 5's own
            // result.
            Assert.Equal("ACME", log.Rows[1]["ContentStream"]);
            DataTable sensitive = m_Sql.Query("FsaD", "SELECT ContentStream, RiskLevelStream FROM SysazoSensitiveDataInformation WHERE Record_id = 6");
            Assert.Equal("US SSN", sensitive.Rows[0]["ContentStream"]);
            Assert.Equal("5", sensitive.Rows[0]["RiskLevelStream"]);
            // No TmpTable is left in FsaC after its update.
            Assert.Empty(m_Sql.Query("FsaC", "SELECT * FROM sys.tables WHERE name = N'TmpTable'").Rows);
            // The only .rtc file left begins with record 7's line, so the earlier cached results
            // are not kept once FsaC has applied them.
            Assert.StartsWith("7<LEP_RTC_SEP>US SSN<LEP_RTC_SEP>5", File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "cache"), "*.rtc").Single()));
        }
    }
}
