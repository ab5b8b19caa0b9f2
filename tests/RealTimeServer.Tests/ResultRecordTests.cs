/*
 * Tests RealTimeClassification's result handling by setting and calling its private members
 * through Priv. One test classifies text and checks the tagging and combined XML strings. One
 * clears a profile's stored error in its XML file. One queues failed files and checks that they
 * reach the SQLite error table. Each test builds its own classifier, so the only shared state is
 * the empty list None.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using DataAccessLayer;
using Xunit;
using XMLManager;

namespace RealTimeServer.Tests
{
    public class ResultRecordTests
    {
        /// <summary>
        /// Shared empty list passed wherever a pattern list is not under test; every test sees this
        /// same instance, so none may add to it.
        /// </summary>
        private static readonly List<Pattern> None = new List<Pattern>();

        [Fact]
        public void MatchBecomesTaggingStringWithItsTemplate()
        {
            RealTimeClassification classifier = new RealTimeClassification();
            // Maps template PII to the pattern name US SSN; the PII entries expected in the tag
            // and in the cps block of the combined string come from this mapping.
            Priv.Set(classifier, "mappedList", new List<TempVsPattern> { new TempVsPattern { Temp = "PII", Pattern = new List<string> { "US SSN" } } });
            List<Pattern> regex = new List<Pattern> { new Pattern { Name = "US SSN", SearchFor = @"\b\d{3}-\d{2}-\d{4}\b", RiskLevel = "5", MonetaryValue = "0" } };
            // One count slot per entry of regex: ClassifyinChunks fills it by ref and
            // PrepareTaggingString reads it, so the two calls must run in this order.
            int[] counts = new int[1];
            ErrorDetail error = new ErrorDetail();

            // The text holds two SSN-shaped values, so the count expected afterwards is 2.
            classifier.ClassifyinChunks("ssn 123-45-6789 and 987-65-4321", "", regex, None, None, ref counts, ref error);
            string content = "", risk = "", confidence = "", combined = "";
            List<string> templates = new List<string>(), patternTemplates = new List<string>();
            string tag = classifier.PrepareTaggingString(new Templates(), regex, None, None, counts, ref content, ref risk, ref confidence, ref templates, ref combined, ref patternTemplates);

            Assert.True(error.bIsSuccess);
            Assert.Equal("<ps><p><n>US SSN</n><rl>5</rl><c>2</c><cn>Low</cn><mv>1</mv><t>PII</t></p></ps>", tag);
            Assert.Equal("US SSN", content);
            // rlt 10 is risk level 5 times the 2 matches, and mvt 2 is the per-match value 1 times
            // 2.
            Assert.Equal("<crm><cps><t>PII</t></cps><rlt>10</rlt><mvt>2</mvt><count>2</count></crm>", combined);
            // A closing template tag without its opening tag is left as it is.
            Thread removal = new Thread(() => Priv.Call(classifier, "removeTempTag", "<ps><p><n>US SSN</n></p>x</t>")) { IsBackground = true };
            // On a background thread, Join's 10-second limit turns a call that never returns into
            // a failed assertion, and IsBackground keeps such a thread from holding the test
            // process open.
            removal.Start();
            Assert.True(removal.Join(10000));
        }

        [Fact]
        public void ProfileErrorIsClearedInItsXml()
        {
            string folder = Priv.NewFolder();
            Profile profile = Samples.Profile("netapp", "srv", "rtc");
            profile.OTFErrorString = "Agent unable to connect to File Server database.";
            XMLGenerator.SaveXML(Path.Combine(folder, "Finance.xml"), profile, typeof(Profile));
            RealTimeClassification classifier = new RealTimeClassification();
            // The classifier finds the file from the folder, the profile name and .xml, so the
            // name set next must match the Finance.xml written above.
            Priv.Set(classifier, "m_ProfileFolderpath", folder);
            Priv.Set(classifier, "m_ProfileName", "Finance");

            // Called with an empty error string; the asserts below expect the stored error text to
            // be emptied and the checksum set to a nonzero value.
            Priv.Call(classifier, "UpdateOTFErrorToProfile", "", "1");

            Profile saved = (Profile)XMLParser.ParseXML(Path.Combine(folder, "Finance.xml"), typeof(Profile));
            Assert.Equal("", saved.OTFErrorString);
            Assert.NotEqual(0, saved.OTFErrorChecksum);
        }

        [Fact]
        public void FailedFilesReachTheSQLiteStore()
        {
            string folder = Priv.NewFolder();
            RealTimeClassification classifier = new RealTimeClassification();
            // The classifier's own store is fetched so the test can create the database on the
            // same instance that InsertFailedData writes through.
            SQLiteHelper store = Priv.Get<SQLiteHelper>(classifier, "ObjSQLiteHelper");
            ErrorDetail error = new ErrorDetail();
            // Sets up the columns of the failed-file table before any row is inserted into it.
            Priv.Call(classifier, "CreateColumnInFailedDataTable");
            // Neither the central database nor the store takes the rows at first: they wait for the next try.
            object[] flags = { false, false };

            Priv.Call(classifier, "InsertRowInDataTable", "RTC", "agent1", @"\\srv\rtc\a.bin", "Index was outside the bounds of the array.", DateTime.Now, "", "srv", 7, 0, 0, "", "");
            // The same row twice: the final query expects a.bin only once, so a duplicate path
            // yields one stored row.
            Priv.Call(classifier, "InsertRowInDataTable", "RTC", "agent1", @"\\srv\rtc\a.bin", "Index was outside the bounds of the array.", DateTime.Now, "", "srv", 7, 0, 0, "", "");
            Priv.Call(classifier, "InsertFailedData", flags);
            // The apostrophe in the path checks that the path survives quoting on its way into
            // SQLite.
            Priv.Call(classifier, "InsertRowInDataTable", "RTC", "agent1", @"\\srv\rtc\it's.zip", "End of Central Directory record could not be found.", DateTime.Now, "", "srv", 7, 0, 0, "", "");
            Priv.Call(classifier, "InsertFailedData", flags);
            // Only after the database exists and a transaction is open does the third
            // InsertFailedData find a store, so the first two tries must keep their rows for it.
            store.CreateDataBase(folder, "Finance", ref error);
            store.BeginTransaction();
            Priv.Call(classifier, "InsertFailedData", flags);

            DataTable rows = new DataTable();
            using (SQLiteDataReader reader = store.GetDataFromSQLite("tblErrorInfo", 0, 1000, "limit"))
                rows.Load(reader);
            Assert.True(error.bIsSuccess);
            Assert.Equal(new[] { @"\\srv\rtc\a.bin", @"\\srv\rtc\it's.zip" }, rows.Rows.Cast<DataRow>().Select(row => (string)row["FilePath"]).OrderBy(path => path));
            // The zip's original exception text is not stored; the expected row holds the generic
            // message instead.
            Assert.Equal("File cannot be processed.", rows.Select("FilePath LIKE '%.zip'").Single()["ErrorMessage"]);
            store.CloseConnection();
        }
    }
}
