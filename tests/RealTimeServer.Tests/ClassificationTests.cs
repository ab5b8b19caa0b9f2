/*
 * Runs RealTimeClassification's pipeline on real files. Prepared readies a classifier through its
 * private members, and the pattern builders supply one regex list that carries support evidence
 * and a Luhn checksum, a string list matched without regard to case and a string list matched with
 * case. The tests check the tags written to alternate streams and data tables, the per-pattern
 * counts of ClassifyinChunks, how evidence and checksums decide a match, and how stream contents
 * decide whether a file is new, changed, classified, declassified or reclassified.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using XMLManager;

namespace RealTimeServer.Tests
{
    public class ClassificationTests
    {
        /// <summary>
        /// An empty list for a kind of pattern a test leaves out, so Counts sizes its array to the
        /// patterns that are given.
        /// </summary>
        private static readonly List<Pattern> None = new List<Pattern>();

        // The patterns as the start methods leave them: decrypted, strings wrapped in \b.
        private static List<Pattern> Regexes()
        {
            // With this evidence the card counts only when a plus keyword or plus regex lies near
            // it and no minus keyword does, as SupportEvidenceDecidesMatches shows.
            SupportEvidence evidence = new SupportEvidence { Enabled = 0, Proximity = 30, KeywordsPlusList = new KeywordsPlusList(), KeywordsMinusList = new KeywordsMinusList() };
            evidence.KeywordsPlusList.Keyword.Add("visa");
            evidence.KeywordsPlusList.Regex.Add(@"exp \d\d/\d\d");
            evidence.KeywordsMinusList.Keyword.Add("sample");
            return new List<Pattern>
            {
                new Pattern { Name = "US SSN", SearchFor = @"\d{3}-\d{2}-\d{4}", RiskLevel = "5", MonetaryValue = "10" },
                new Pattern { Name = "Credit Card", SearchFor = @"\d{4} \d{4} \d{4} \d{4}", RiskLevel = "8", MonetaryValue = "20", Checksum = "luhn", supportEvidence = evidence },
            };
        }

        private static List<Pattern> Strings()
        {
            // The \b wrapping limits a match to whole words. The assert on "project Falcon" shows
            // this list matches without regard to case.
            return new List<Pattern> { new Pattern { Name = "Project Falcon", SearchFor = @"\bproject falcon\b", RiskLevel = "3", MonetaryValue = "0" } };
        }

        private static List<Pattern> CaseStrings()
        {
            return new List<Pattern> { new Pattern { Name = "ACME", SearchFor = @"\bACME\b", RiskLevel = "2", MonetaryValue = "0" } };
        }

        /// <summary>
        /// Enabling OCR sends h.png through text recognition. mappedList puts all four patterns
        /// under template PII, which is why every tagged file's lp_comp stream starts with the PII
        /// template.
        /// </summary>
        private static RealTimeClassification Prepared(string folder)
        {
            RealTimeClassification classifier = new RealTimeClassification();
            classifier.m_LogFolderpath = Path.Combine(folder, "Logs");
            Priv.Call(classifier, "FillImageExtention");
            Priv.Call(classifier, "FillOCRExtention");
            Priv.Set(classifier, "m_bOCREnable", true);
            Priv.Call(classifier, "CreateColumnInFailedDataTable");
            Priv.Call(classifier, "CreateColumnInRealTimeDataTable");
            Priv.Set(classifier, "mappedList", new List<TempVsPattern> { new TempVsPattern { Temp = "PII", Pattern = new List<string> { "US SSN", "Credit Card", "Project Falcon", "ACME" } } });
            return classifier;
        }

        private static FSADataCollection Event(int num, string path)
        {
            // Num becomes the record id, and the path serves as both the physical and the logical
            // path.
            return new FSADataCollection { Num = num, PATH_NAME = path, LogicalPath = path, ObjFileInfo = new FileInfo(path) };
        }

        /// <summary>
        /// One slot per pattern, in regex, string, case-string order. Both the return value and
        /// error.bIsSuccess are asserted, so a failing chunk fails the test.
        /// </summary>
        private static int[] Counts(string content, List<Pattern> regex, List<Pattern> strings, List<Pattern> caseStrings)
        {
            int[] counts = new int[regex.Count + strings.Count + caseStrings.Count];
            ErrorDetail error = new ErrorDetail();
            Assert.True(new RealTimeClassification().ClassifyinChunks(content, "", regex, strings, caseStrings, ref counts, ref error));
            Assert.True(error.bIsSuccess, error.strErrorMessage);
            return counts;
        }

        [Fact]
        public void GetSensitiveTagsChangedFilesOfEveryType()
        {
            string folder = Priv.NewFolder();
            RealTimeClassification classifier = Prepared(folder);
            Dictionary<string, string> expected = new Dictionary<string, string>
            {
                { "a.docx", "US SSN" }, { "b.xlsx", "Credit Card" }, { "c.pptx", "Project Falcon" }, { "d.odt", "ACME" },
                { "e&f.txt", "US SSN" }, { "f.pdf", "US SSN" }, { "g.csv", "US SSN" }, { "h.png", "US SSN" }, { "i.rtf", "ACME" }, { "j.ppt", "US SSN" },
            };
            // texts[i] goes with the i-th key in the order the keys were added.
            string[] texts = { "Employee SSN 123-45-6789", "visa 4111 1111 1111 1111", "the PROJECT FALCON plan", "ACME merger", "SSN 987-65-4321", "SSN 555-12-3456", "name,ssn\nbob,111-22-3333", "SSN 123-45-6789", "ACME merger", "SSN 123-45-6789" };
            // Nums 1 to 10 are the Record_id values the test later expects.
            List<FSADataCollection> events = expected.Keys.Select((name, i) => Event(i + 1, Documents.Write(folder, name, texts[i]))).ToList();
            string clean = Documents.Write(folder, "clean.txt", "nothing sensitive");
            // Gives the clean file old tags, so a pass that finds nothing in it has to remove both
            // streams and list the file in m_DeleteRecord.
            File.WriteAllText(clean + ":lp_ddc", "<ps><p><n>US SSN</n><mv>10</mv></p></ps>");
            File.WriteAllText(clean + ":lp_comp", "<crm><cps><t>PII</t></cps></crm>");
            events.Add(Event(20, clean));
            // Not a zip, so reading it fails and it ends up in FailedFiles as Num 21.
            File.WriteAllText(Path.Combine(folder, "broken.docx"), "not a zip");
            events.Add(Event(21, Path.Combine(folder, "broken.docx")));
            Profile profile = Samples.Profile("netapp", "srv", "rtc");

            classifier.GetSensitive(profile, events, Regexes(), Strings(), CaseStrings(), "srv", 7, true);

            foreach (KeyValuePair<string, string> file in expected)
            {
                string path = Path.Combine(folder, file.Key);
                Assert.Contains("<n>" + file.Value + "</n>", PInvokeWin32Api.ReadAlternateStream(path, "lp_ddc"));
                Assert.Equal("7", PInvokeWin32Api.ReadAlternateStream(path, "pi"));
                Assert.StartsWith("<PCHK>PC1</PCHK><DATE>", PInvokeWin32Api.ReadAlternateStream(path, "DATE_SIZE"));
                Assert.NotEqual("", PInvokeWin32Api.ReadAlternateStream(path, "ct"));
                Assert.StartsWith("<crm><cps><t>PII</t></cps>", PInvokeWin32Api.ReadAlternateStream(path, "lp_comp"));
            }
            DataTable realTime = Priv.Get<DataTable>(classifier, "m_RealTimeDataTable");
            Assert.Equal(Enumerable.Range(1, 10), realTime.Rows.Cast<DataRow>().Select(record => (int)record["Record_id"]).OrderBy(id => id));
            Assert.False(File.Exists(clean + ":lp_ddc"));
            Assert.False(File.Exists(clean + ":lp_comp"));
            // The waiting list grows across runs, so only lines under this folder are read.
            // XElement.Parse accepts the e&f.txt record only if its ampersand is escaped.
            string waitingList = Path.Combine(Path.GetDirectoryName(typeof(RealTimeClassification).Assembly.Location), "DDCWaitingList.txt");
            string ampersand = Path.Combine(folder, "e&f.txt");
            Assert.Single(File.ReadAllLines(waitingList).Where(line => line.Contains(folder)).Select(line => XElement.Parse("<r>" + line + "</r>")), record => record.Descendants("fp").Single().Value == ampersand);
            Assert.Contains(clean, Priv.Get<List<string>>(classifier, "m_DeleteRecord"));
            List<FSADataCollection> failed = Priv.Get<List<FSADataCollection>>(classifier, "FailedFiles");
            Assert.Equal(new[] { 21 }, failed.Select(e => e.Num));

            // A second pass over the ten files, which have not changed, adds no rows.
            classifier.GetSensitive(profile, events.Take(10), Regexes(), Strings(), CaseStrings(), "srv", 7, true);
            Assert.Equal(10, realTime.Rows.Count);

            // Passing the failed event again with these arguments records broken.docx once in
            // m_FailedDataTable, with ClassifierType RTC.
            classifier.GetSensitive(profile, failed.ToList(), Regexes(), Strings(), CaseStrings(), "", 7, false);
            DataRow row = Priv.Get<DataTable>(classifier, "m_FailedDataTable").Rows.Cast<DataRow>().Single();
            Assert.Equal(Path.Combine(folder, "broken.docx"), row["FilePath"]);
            Assert.Equal("RTC", row["ClassifierType"]);
        }

        [Fact]
        public void RegexAndStringsMatchByTheirOwnCase()
        {
            // Trace: two SSNs give 2, no card gives 0, "project Falcon" gives 1 despite its
            // capital F, and lowercase "acme" gives 0 for the case-sensitive ACME.
            Assert.Equal(new[] { 2, 0, 1, 0 }, Counts("111-22-3333 and 444-55-6666, project Falcon, acme", Regexes(), Strings(), CaseStrings()));
            // The SSN inside the tag's attribute is not counted, while ACME in the element text
            // is.
            Assert.Equal(new[] { 0, 0, 0, 1 }, Counts("<b class=\"123-45-6789\">ACME</b>", Regexes(), Strings(), CaseStrings()));
        }

        [Fact]
        public void SupportEvidenceDecidesMatches()
        {
            List<Pattern> card = Regexes().Skip(1).ToList();
            Assert.Equal(new[] { 1 }, Counts("visa 4111 1111 1111 1111", card, None, None));
            // The same card pattern listed twice gets its own count in each slot.
            Assert.Equal(new[] { 1, 1 }, Counts("visa 4111 1111 1111 1111", card.Concat(Regexes().Skip(1)).ToList(), None, None));
            // A plus regex match after the number is enough on its own.
            Assert.Equal(new[] { 1 }, Counts("4111 1111 1111 1111 exp 09/29", card, None, None));
            // The 40 x characters put "visa" beyond the proximity of 30.
            Assert.Equal(new[] { 0 }, Counts("visa" + new string('x', 40) + " 4111 1111 1111 1111", card, None, None));
            // The minus keyword "sample" near the number cancels the plus keyword.
            Assert.Equal(new[] { 0 }, Counts("visa sample 4111 1111 1111 1111", card, None, None));
            List<Pattern> strings = Strings(), caseStrings = CaseStrings();
            strings[0].supportEvidence = caseStrings[0].supportEvidence = card[0].supportEvidence;
            // The strings borrow the card's evidence; "visa" lies more than 40 characters after
            // them, so both counts are 0.
            Assert.Equal(new[] { 0, 0 }, Counts("project falcon ACME " + new string('x', 40) + " visa", None, strings, caseStrings));
            // Ten &#039; entities ahead of the text do not stop the keywords from counting.
            Assert.Equal(new[] { 1, 1 }, Counts(string.Concat(Enumerable.Repeat("&#039;", 10)) + "project falcon ACME visa", None, strings, caseStrings));
        }

        [Fact]
        public void ChecksumMismatchLeavesConfidenceLow()
        {
            List<Pattern> invalid = Regexes().Skip(1).ToList();
            // Changing the last digit to 2 raises the Luhn sum to 31, so the card fails the
            // checksum.
            Assert.Equal(new[] { 0 }, Counts("visa 4111 1111 1111 1112", invalid, None, None));

            // ClassifyinChunks sets Confidence on the pattern object that was passed in.
            Assert.Equal("Low", invalid[0].Confidence);
        }

        [Fact]
        public void StreamsTellWhetherAFileChanged()
        {
            string folder = Priv.NewFolder();
            RealTimeClassification classifier = Prepared(folder);
            Profile profile = Samples.Profile("netapp", "srv", "rtc");
            FSADataCollection file = Event(1, Documents.Write(folder, "a.txt", "SSN 123-45-6789"));
            string[] regexType = new string[0];

            // A file that has no streams yet counts as new, and empty tags give Reclassify.
            Assert.True(classifier.checkNewOrModified(profile, file, "PC1", true, "srv", 7));
            Assert.Equal(EClassificationStatus.Reclassify, classifier.GetClassificationStatus("", file.ObjFileInfo, regexType));
            classifier.GetSensitive(profile, new[] { file }, Regexes(), Strings(), CaseStrings(), "srv", 7, true);
            file.ObjFileInfo.Refresh();
            // Once tagged with PC1 the file counts as unchanged, but PC2 makes it changed again,
            // so the stored check value takes part in the test.
            Assert.False(classifier.checkNewOrModified(profile, file, "PC1", true, "srv", 7));
            Assert.True(classifier.checkNewOrModified(profile, file, "PC2", true, "srv", 7));

            // 4095 ASCII characters, a 3-byte euro sign and " end" make 4102 UTF-8 bytes, so the
            // round trip checks a value that crosses 4096 bytes on a multi-byte character.
            string longTags = new string('x', 4095) + "\u20AC end";
            new PInvokeWin32Api().WriteAlternateStream(file.ObjFileInfo.FullName, "SYSAZO_FSRM", longTags);
            Assert.Equal(longTags, PInvokeWin32Api.ReadAlternateStream(file.ObjFileInfo.FullName, "SYSAZO_FSRM"));
            // With an SYSAZO_FSRM stream present and no tags passed, the status is Classify.
            Assert.Equal(EClassificationStatus.Classify, classifier.GetClassificationStatus("", file.ObjFileInfo, regexType));
            new PInvokeWin32Api().DeleteAlternateStream(file.ObjFileInfo.FullName, "SYSAZO_FSRM");
            // Once that stream is removed, the tags "<ps/>" give Declassify.
            Assert.Equal(EClassificationStatus.Declassify, classifier.GetClassificationStatus("<ps/>", file.ObjFileInfo, regexType));
        }
    }
}
