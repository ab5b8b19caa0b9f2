/*
 * Matches text against three pattern lists (regular expressions, case-insensitive strings and
 * case-sensitive strings) and adds per-pattern hit counts into a caller-owned array. It then turns
 * the patterns that were hit into a compact tagging XML string, a template summary and
 * separator-joined name, risk and confidence streams. ReadData splits very large text into
 * line-aligned chunks for ClassifyinChunks. Both methods depend on one fixed pattern order, regex
 * then string then case-string, so that the same index in iMatchCount refers to the same pattern.
 * ClassifyinChunks also writes Confidence onto the shared Pattern objects, and
 * PrepareTaggingString later reads it. Further helpers test file extensions against wildcards,
 * write and trim text logs, and build and insert failed-file rows into SQLite.
 */
using System;
using System.IO;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.IO.Compression;
using RealTimeServer;
using XMLManager;

namespace RealTimeServer
{
    public partial class RealTimeClassification
    {

        #region Public Methods

        /// <summary>
        /// This method will read the data stream in chunks and detect matches in it
        /// </summary>
        /// <param name="IRegexProfileCollection"></param>
        /// <param name="IStringProfileCollection"></param>
        /// <param name="Content"></param>
        /// <param name="iMatchCount"></param>
        /// <returns></returns>
        public bool ClassifyinChunks(string Content, string CommonContent, List<Pattern> IRegexProfileCollection, List<Pattern> IStringProfileCollection, List<Pattern> ICaseStringProfileCollection, ref int[] iMatchCount, ref ErrorDetail ObjErrorDetail)
        {
            // Stays false unless every pattern list was scanned and merged into iMatchCount; it is
            // also false when bIsGetAllCount is set, in which case the method does nothing.
            bool bCheckDocument = false;
            try
            {
                if (!bIsGetAllCount)
                {
                    List<int> iMatchCountCollection = new List<int>();
                    // Holds one slot per pattern, in list order. Slots for patterns that never
                    // match stay 0 because new int arrays start zeroed.
                    int[] iRegExMatchCount = new int[IRegexProfileCollection.Count()];
                    int[] iStringMatchCount = new int[IStringProfileCollection.Count()];
                    int[] iCaseStringMatchCount = new int[ICaseStringProfileCollection.Count()];

                    DistributionServer.Algorithm objAlgo = new DistributionServer.Algorithm();
                    DistributionServer.FalsePositive objFalsePositive = new DistributionServer.FalsePositive();

                    // The "(?![^<]*>)" lookahead rejects a hit when a '>' follows before any '<',
                    // so text inside a markup tag is skipped. The pattern text is appended raw, so
                    // each SearchFor must already be a valid regular expression.
                    MatchCollection[] mrMatches = IRegexProfileCollection.Select(o => Regex.Matches(Content, o.SearchFor + "(?![^<]*>)", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline)).ToArray();
                    // Both sides are lowercased and matched with IgnoreCase, and the HTML entity
                    // for an apostrophe is first turned into a plain apostrophe so that patterns
                    // containing ' can match.
                    MatchCollection[] msMatches = IStringProfileCollection.Select(o => Regex.Matches(Content.ToLower().Replace("&#039;", "\'"), o.SearchFor.ToLower() + "(?![^<]*>)", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline)).ToArray();
                    // This list matches case-sensitively: there is no IgnoreCase and no
                    // lowercasing, only the apostrophe entity replacement.
                    MatchCollection[] mscMatches = ICaseStringProfileCollection.Select(o => Regex.Matches(Content.Replace("&#039;", "\'"), o.SearchFor + "(?![^<]*>)", RegexOptions.Compiled | RegexOptions.Singleline)).ToArray();
                    bool mbContinueLoop = false;
                    bool mscbContinueLoop = false;
                    for (int iRegExcount = 0; iRegExcount < mrMatches.Count(); iRegExcount++)
                    {
                        bool bContinueLoop = false;
                        int imatchCount = 0;
                        int imatch = 0;
                        // Starts as the raw number of hits. It is kept as the result only when the
                        // pattern has no checksum and its support evidence is null or not enabled
                        // (Enabled != 0).
                        int iRegMatch = mrMatches[iRegExcount].Count;



                        for (int inner = 0; inner < mrMatches[iRegExcount].Count; inner++)//Traverse the regex inner matches
                        {
                            bool bMatchKeyWord = false;
                            bool bMatchCheckSum = false;
                            // Set once one hit passes both the keyword test and the checksum test.
                            // The pattern is then done, so imatch can never exceed 1.
                            if (bContinueLoop)
                            {
                                break;
                            }

                            // A pattern that arrives without a confidence is marked "Low" before
                            // its hits are tested. The value stays on the shared Pattern object
                            // for PrepareTaggingString.
                            if (IRegexProfileCollection[iRegExcount].Confidence == null)
                            {
                                IRegexProfileCollection[iRegExcount].Confidence = "Low";
                            }

                            if (mrMatches[iRegExcount][inner].Success && IRegexProfileCollection[iRegExcount].supportEvidence != null)
                            {
                                // Support evidence applies only when Enabled is 0; any other value
                                // skips keyword checks for this hit.
                                if (IRegexProfileCollection[iRegExcount].supportEvidence.Enabled == 0)
                                {
                                    // A minus keyword within Proximity of the hit rejects the
                                    // whole pattern for this text. All counters are zeroed and the
                                    // remaining hits are not examined.
                                    bool bMinusWordKeywordMatch = objFalsePositive.ReadProximityData(Content, IRegexProfileCollection[iRegExcount].supportEvidence.KeywordsMinusList.Keyword, IRegexProfileCollection[iRegExcount].supportEvidence.Proximity, mrMatches[iRegExcount][inner].Index, mrMatches[iRegExcount][inner].Length);
                                    if (bMinusWordKeywordMatch)
                                    {
                                        iRegExMatchCount[iRegExcount] = 0;
                                        iRegMatch = 0;
                                        imatchCount = 0;
                                        imatch = 0;
                                        break;
                                    }
                                    // With no plus keywords and no plus regexes, every hit that
                                    // survives the minus check counts.
                                    if (IRegexProfileCollection[iRegExcount].supportEvidence.KeywordsPlusList.Keyword.Count == 0 && IRegexProfileCollection[iRegExcount].supportEvidence.KeywordsPlusList.Regex.Count == 0)
                                    {
                                        imatchCount++;//Just to return Match Count
                                        bMatchKeyWord = true;
                                    }
                                    else
                                    {
                                        //Validate for Proximity
                                        bool bProximityKeywordMatch = objFalsePositive.ReadProximityData(Content, IRegexProfileCollection[iRegExcount].supportEvidence.KeywordsPlusList.Keyword, IRegexProfileCollection[iRegExcount].supportEvidence.Proximity, mrMatches[iRegExcount][inner].Index, mrMatches[iRegExcount][inner].Length);
                                        if (bProximityKeywordMatch)
                                        {
                                            imatchCount++;//Just to return Match Count
                                            bMatchKeyWord = true;
                                        }
                                        else
                                        {
                                            // Supporting regexes near the hit are tried only after
                                            // the plus keywords fail, so either kind of evidence
                                            // is enough.
                                            bool bProximityRegexMatch = objFalsePositive.SupportiveRegex(Content, IRegexProfileCollection[iRegExcount].supportEvidence.KeywordsPlusList.Regex, IRegexProfileCollection[iRegExcount].supportEvidence.Proximity, mrMatches[iRegExcount][inner].Index, mrMatches[iRegExcount][inner].Length);
                                            if (bProximityRegexMatch)
                                            {
                                                imatchCount++;//Just to return Match Count
                                                bMatchKeyWord = true;
                                            }


                                        }

                                    }

                                }
                            }

                            // The checksum is validated on the matched text itself, using the
                            // algorithm helper created above.
                            if (!string.IsNullOrEmpty(IRegexProfileCollection[iRegExcount].Checksum))
                            {
                                bool bValidate = objFalsePositive.ValidateCheckSum(IRegexProfileCollection[iRegExcount], objAlgo, mrMatches[iRegExcount][inner].Value);
                                if (bValidate)
                                {
                                    bMatchCheckSum = true;
                                }

                            }

                            if (bMatchKeyWord && bMatchCheckSum)
                            {
                                // Needs both flags. bMatchKeyWord is set only on the Enabled == 0
                                // evidence path, so a checksum pattern with null or
                                // non-zero-Enabled evidence never reaches this line.
                                IRegexProfileCollection[iRegExcount].Confidence = "Heigh";
                                imatch++;//Just to return Matches Count
                                bContinueLoop = true;
                            }


                        }
                        // The later assignments decide the final count. A non-empty Checksum gives
                        // imatch (0 or 1). Otherwise evidence with Enabled == 0 gives imatchCount.
                        // Otherwise the raw hit count is kept. Example: 5 hits, no checksum,
                        // evidence with empty plus lists and no minus hit gives 5. The same
                        // pattern with a checksum where hit 2 passes both tests gives 1.
                        iRegExMatchCount[iRegExcount] = iRegMatch;
                        if (IRegexProfileCollection[iRegExcount].supportEvidence != null && !string.IsNullOrEmpty(IRegexProfileCollection[iRegExcount].Checksum))
                        {
                            if (IRegexProfileCollection[iRegExcount].supportEvidence.Enabled == 0)
                            {
                                iRegExMatchCount[iRegExcount] = imatch;
                            }
                        }
                        if (IRegexProfileCollection[iRegExcount].supportEvidence != null)
                        {
                            if (IRegexProfileCollection[iRegExcount].supportEvidence.Enabled == 0)
                            {
                                iRegExMatchCount[iRegExcount] = imatchCount;
                            }
                        }
                        if (!string.IsNullOrEmpty(IRegexProfileCollection[iRegExcount].Checksum))
                        {
                            iRegExMatchCount[iRegExcount] = imatch;
                        }
                    }
                    // The minus and plus proximity checks below use this text and the indexes of
                    // the string matches.
                    Content = Content.Replace("&#039;", "\'"); // the text that the string matches were found in
                    // String and case-string patterns record presence only: their slot ends as 0
                    // or 1, never the number of hits.
                    for (int istringcount = 0; istringcount < msMatches.Count(); istringcount++)
                    {
                        if (mbContinueLoop)
                        {
                            break;
                        }
                        for (int inner = 0; inner < msMatches[istringcount].Count; inner++)//Traverse the regex inner matches
                        {
                            if (mbContinueLoop)
                            {
                                break;
                            }
                            if (msMatches[istringcount][inner].Success && IStringProfileCollection[istringcount].supportEvidence != null)
                            {
                                if (IStringProfileCollection[istringcount].supportEvidence.Enabled == 0)
                                {
                                    // The flag is reset for each hit, so when several hits pass
                                    // the minus test the last hit examined decides. Example: hit 1
                                    // is near a plus keyword and hit 3 is near no evidence, so the
                                    // slot ends at 0.
                                    IStringProfileCollection[istringcount].Confidence = "Low";
                                    iStringMatchCount[istringcount] = 1;
                                    bool bMinusWordKeywordMatch = objFalsePositive.ReadProximityData(Content, IStringProfileCollection[istringcount].supportEvidence.KeywordsMinusList.Keyword, IStringProfileCollection[istringcount].supportEvidence.Proximity, msMatches[istringcount][inner].Index, msMatches[istringcount][inner].Length);
                                    if (bMinusWordKeywordMatch)
                                    {
                                        iStringMatchCount[istringcount] = 0;
                                        // A minus keyword near any hit zeroes this pattern and
                                        // stops scanning its remaining hits. Later patterns are
                                        // still processed.
                                        break;
                                    }

                                    if (IStringProfileCollection[istringcount].supportEvidence.KeywordsPlusList.Keyword.Count == 0 && IStringProfileCollection[istringcount].supportEvidence.KeywordsPlusList.Regex.Count == 0)
                                        iStringMatchCount[istringcount] = 1;
                                    else
                                    {
                                        bool bProximityKeywordMatch = objFalsePositive.ReadProximityData(Content, IStringProfileCollection[istringcount].supportEvidence.KeywordsPlusList.Keyword, IStringProfileCollection[istringcount].supportEvidence.Proximity, msMatches[istringcount][inner].Index, msMatches[istringcount][inner].Length);
                                        if (bProximityKeywordMatch)
                                            iStringMatchCount[istringcount] = 1;
                                        else
                                        {
                                            iStringMatchCount[istringcount] = 0;
                                            bool bProximityRegexMatch = objFalsePositive.SupportiveRegex(Content, IStringProfileCollection[istringcount].supportEvidence.KeywordsPlusList.Regex, IStringProfileCollection[istringcount].supportEvidence.Proximity, msMatches[istringcount][inner].Index, msMatches[istringcount][inner].Length);
                                            if (bProximityRegexMatch)
                                                iStringMatchCount[istringcount] = 1;
                                        }
                                    }
                                }
                            }
                            // Without enabled evidence, any successful hit sets the slot to 1 with
                            // "Low" confidence.
                            if (msMatches[istringcount][inner].Success && (IStringProfileCollection[istringcount].supportEvidence == null || IStringProfileCollection[istringcount].supportEvidence.Enabled != 0))
                            {
                                IStringProfileCollection[istringcount].Confidence = "Low";
                                iStringMatchCount[istringcount] = 1;
                            }

                        }
                    }
                    // Mirrors the string loop above, but on case-sensitive matches over the
                    // un-lowercased text.
                    for (int icasestringcount = 0; icasestringcount < mscMatches.Count(); icasestringcount++)
                    {
                        if (mscbContinueLoop)
                        {
                            break;
                        }
                        for (int inner = 0; inner < mscMatches[icasestringcount].Count; inner++)//Traverse the regex inner matches
                        {
                            if (mscbContinueLoop)
                            {
                                break;
                            }
                            if (mscMatches[icasestringcount][inner].Success && ICaseStringProfileCollection[icasestringcount].supportEvidence != null)
                            {
                                if (ICaseStringProfileCollection[icasestringcount].supportEvidence.Enabled == 0)
                                {
                                    ICaseStringProfileCollection[icasestringcount].Confidence = "Low";
                                    iCaseStringMatchCount[icasestringcount] = 1;
                                    bool bMinusWordKeywordMatch = objFalsePositive.ReadProximityData(Content, ICaseStringProfileCollection[icasestringcount].supportEvidence.KeywordsMinusList.Keyword, ICaseStringProfileCollection[icasestringcount].supportEvidence.Proximity, mscMatches[icasestringcount][inner].Index, mscMatches[icasestringcount][inner].Length);
                                    if (bMinusWordKeywordMatch)
                                    {
                                        iCaseStringMatchCount[icasestringcount] = 0;
                                        break;
                                    }

                                    if (ICaseStringProfileCollection[icasestringcount].supportEvidence.KeywordsPlusList.Keyword.Count == 0 && ICaseStringProfileCollection[icasestringcount].supportEvidence.KeywordsPlusList.Regex.Count == 0)
                                        iCaseStringMatchCount[icasestringcount] = 1;
                                    else
                                    {
                                        bool bProximityKeywordMatch = objFalsePositive.ReadProximityData(Content, ICaseStringProfileCollection[icasestringcount].supportEvidence.KeywordsPlusList.Keyword, ICaseStringProfileCollection[icasestringcount].supportEvidence.Proximity, mscMatches[icasestringcount][inner].Index, mscMatches[icasestringcount][inner].Length);
                                        if (bProximityKeywordMatch)
                                            iCaseStringMatchCount[icasestringcount] = 1;
                                        else
                                        {
                                            iCaseStringMatchCount[icasestringcount] = 0;
                                            bool bProximityRegexMatch = objFalsePositive.SupportiveRegex(Content, ICaseStringProfileCollection[icasestringcount].supportEvidence.KeywordsPlusList.Regex, ICaseStringProfileCollection[icasestringcount].supportEvidence.Proximity, mscMatches[icasestringcount][inner].Index, mscMatches[icasestringcount][inner].Length);
                                            if (bProximityRegexMatch)
                                                iCaseStringMatchCount[icasestringcount] = 1;
                                        }
                                    }
                                }
                            }
                            if (mscMatches[icasestringcount][inner].Success && (ICaseStringProfileCollection[icasestringcount].supportEvidence == null || ICaseStringProfileCollection[icasestringcount].supportEvidence.Enabled != 0))
                            {
                                ICaseStringProfileCollection[icasestringcount].Confidence = "Low";
                                iCaseStringMatchCount[icasestringcount] = 1;
                            }

                        }
                    }
                    // Builds the fixed order regex, string, case-string. PrepareTaggingString maps
                    // counts back to patterns by this same order.
                    iMatchCountCollection.AddRange(iRegExMatchCount);
                    iMatchCountCollection.AddRange(iStringMatchCount);
                    iMatchCountCollection.AddRange(iCaseStringMatchCount);
                    // Zip adds the counts element-wise and stops at the shorter sequence, so
                    // iMatchCount must already hold one slot per pattern across all three lists.
                    // Any missing slot drops that pattern's count. Repeated calls, such as one per
                    // chunk, add up.
                    iMatchCount = iMatchCount.Zip(iMatchCountCollection.ToArray(), (x, y) => x + y).ToArray();
                    bCheckDocument = true;
                }
            }
            catch (Exception Ex)
            {
                // The failure is reported through the error object and the method returns false.
                // iMatchCount is left unchanged because the merge happens last.
                ObjErrorDetail.bIsSuccess = false;
                ObjErrorDetail.strErrorMessage = Ex.Message;
            }
            return bCheckDocument;
        }

        /// <summary>
        /// Returns true as soon as one entry matches FileExtention. Returns false for an empty
        /// list, for no hits, or when any entry throws, since the exception is swallowed.
        /// </summary>
        public bool IsMatchWildCard(List<string> IWildcard, string FileExtention)
        {
            bool bMatch = false;
            try
            {
                for (int iWildCardCount = 0; iWildCardCount < IWildcard.Count(); iWildCardCount++)
                {
                    // Entries containing * or ? are handed to Wildcard, case-insensitively. Other
                    // entries are treated as plain text.
                    if (IWildcard[iWildCardCount].Contains("*") || IWildcard[iWildCardCount].Contains("?"))
                    {
                        Wildcard wildcard = new Wildcard(IWildcard[iWildCardCount], RegexOptions.IgnoreCase);

                        if (wildcard.IsMatch(FileExtention))
                        {
                            return true;
                        }
                    }
                    else
                    {
                        // The escaped entry matches anywhere in the value, not only as the whole
                        // value. Example: entry "doc" matches both ".doc" and ".docx".
                        if (Regex.IsMatch(FileExtention, Regex.Escape(IWildcard[iWildCardCount]), RegexOptions.IgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {

            }
            return bMatch;
        }

        /// <summary>
        /// To replace the tag values with the user supplied tags and prepare the final tagging string
        /// </summary>
        /// <param name="ObjTemplates"></param>
        /// <param name="IRegexProfileCollection"></param>
        /// <param name="IStringProfileCollection"></param>
        /// <param name="iMatchCount"></param>
        /// <returns></returns>
        public string PrepareTaggingString(Templates ObjTemplates, List<Pattern> IRegexProfileCollection, List<Pattern> IStringProfileCollection, List<Pattern> ICaseStringProfileCollection, int[] iMatchCount, ref string ContentStream, ref string RiskLevelStream, ref string Confidence, ref List<string> tempList, ref string combinedtemp, ref List<string> patterntempList)
        {
            // Stays empty when no pattern has a positive count or when an exception is logged. The
            // ref outputs are then left as they were.
            string strTaggedString = "";
            List<string> tagsName = new List<string>();

            List<Pattern> listCombined;
            List<Pattern> filtered;

            try
            {
                tagsName = new List<string>();
                listCombined = new List<Pattern>();
                filtered = new List<Pattern>();

                // Must use the same order as the merge in ClassifyinChunks, because counts are
                // assigned by position.
                listCombined.AddRange(IRegexProfileCollection);
                listCombined.AddRange(IStringProfileCollection);

                listCombined.AddRange(ICaseStringProfileCollection);
                // Pattern is a reference type, so this writes MatchCount onto the caller's pattern
                // objects as well. If iMatchCount is shorter than the combined list, the index
                // throws and the exception is logged.
                listCombined = listCombined.Select((o, i) =>
                {
                    o.MatchCount = iMatchCount[i];
                    return o;
                }).ToList();

                // Copies only the fields the tagging output needs. The later MonetaryValue and
                // Templates changes therefore touch these copies, not the caller's patterns.
                filtered = listCombined.Select(o => new Pattern
                {
                    MatchCount = o.MatchCount,
                    Name = o.Name,
                    RiskLevel = o.RiskLevel,

                    MonetaryValue = o.MonetaryValue,
                    Confidence = o.Confidence
                }).ToList();
                filtered = filtered.Where(Patt => Patt.MatchCount > 0).ToList();
                if (filtered.Count > 0)
                {
                    // Overwrites any earlier combinedtemp. tempList is caller-owned, so a template
                    // listed in an earlier call is not added again here.
                    combinedtemp = "<crm><cps>";

                    long totMonVal = 0;
                    long totRiskLvl = 0;
                    int totCount = 0;


                    // Substitute monetary value used when a pattern's value converts to 0; a null
                    // string also converts to 0.
                    int mval = 1;

                    // ObjPatterns.PatternList is the same list object as filtered, so changes made
                    // through either name are seen by both.
                    Patterns ObjPatterns = new Patterns();

                    ObjPatterns.PatternList = filtered;

                    for (int i = 0; i < filtered.Count; i++)
                    {
                        string strTempName = "";
                        //Finding for templates name , for each pattern

                        foreach (TempVsPattern mapped in mappedList)
                        {

                            // Every mapping in mappedList that contains this pattern's name
                            // contributes its template, so one pattern can belong to several
                            // templates.
                            if (mapped.Pattern.Contains(filtered[i].Name))
                            {
                                strTempName += mapped.Temp + ", ";

                                if(!tempList.Contains(mapped.Temp))
                                {

                                    tempList.Add(mapped.Temp);
                                    combinedtemp += "<t>" + mapped.Temp + "</t>";

                                }
                            }
                        }
                        // Removes the trailing ", " left by the loop. Example: templates A and B
                        // give "A, B, " and then "A, B".
                        strTempName = strTempName.TrimEnd(' ');
                        strTempName = strTempName.TrimEnd(',');
                        if(!patterntempList.Contains(strTempName))
                          patterntempList.Add(strTempName);
                        //Storing templates name in the 'Templates' variable
                        ObjPatterns.PatternList[i].Templates = strTempName;

                        // Convert.ToInt32 throws on a non-numeric value, which aborts the whole
                        // method through the catch below.
                        if (Convert.ToInt32(filtered[i].MonetaryValue) == 0)
                        {
                            ObjPatterns.PatternList[i].MonetaryValue = mval.ToString();
                        }
                        long riskLvl = Convert.ToInt32(filtered[i].RiskLevel) * filtered[i].MatchCount;
                        // Reads the value after the substitution above, because filtered and
                        // PatternList are the same list. Example: RiskLevel "3", MonetaryValue
                        // "0", MatchCount 4 gives riskLvl 12 and monVal 4.
                        long monVal = ((Convert.ToInt32(filtered[i].MonetaryValue)) * filtered[i].MatchCount);

                        totMonVal += monVal;
                        totRiskLvl += riskLvl;
                        totCount += ObjPatterns.PatternList[i].MatchCount;

                        tagsName.Add(ObjPatterns.PatternList[i].Name);
                        // The ref streams are appended to, not reset, so a caller reusing them
                        // across calls gathers entries from every call.
                        ContentStream = ContentStream + ObjPatterns.PatternList[i].Name + "<LEP_SEP>";
                        RiskLevelStream = RiskLevelStream + ObjPatterns.PatternList[i].RiskLevel + "<LEP_SEP>";
                        Confidence = Confidence + ObjPatterns.PatternList[i].Confidence + "<LEP_SEP>";

                    }
                    // The summary holds the templates added in this call, followed by total risk,
                    // total monetary value and total hit count.
                    combinedtemp = combinedtemp + "</cps><rlt>" + totRiskLvl.ToString() + "</rlt><mvt>" + totMonVal.ToString() + "</mvt><count>" + totCount.ToString() + "</count></crm>";
                    strTaggedString = XMLGenerator.CreateXMLString(ObjPatterns, typeof(Patterns));

                    // The full XML serialization is shortened into compact tags before it is
                    // returned.
                    strTaggedString = ReplaceTag(strTaggedString, tagsName);

                    // The joined streams use "<LEP_SEP>" between entries; the separator left after
                    // the last entry is passed to TrimEnd for removal.
                    ContentStream = TrimEnd(ContentStream, "<LEP_SEP>");
                    RiskLevelStream = TrimEnd(RiskLevelStream, "<LEP_SEP>");
                    Confidence = TrimEnd(Confidence, "<LEP_SEP>");
                }
            }catch(Exception ex)
            {
                WriteErrorLog("PrepareTaggingString : " + ex.Message, "", m_LogFolderpath);
            }

            return strTaggedString;
        }
        /// <summary>
        /// The replacement of pattern tag values with user supplied replace tags.
        /// </summary>
        /// <param name="TaggedString"></param>
        /// <param name="TagsName"></param>
        /// <returns></returns>
        public string ReplaceTag(string TaggedString, List<string> TagsName)
        {
            string strResultString = "";
            try
            {
                // The serializer's element names are shortened (for example name to n, risklevel
                // to rl, matchcount to c, monetaryvalue to mv). The XML declaration, namespace
                // attributes and wrapper elements are removed, then newlines and every space. This
                // also removes spaces inside values, so a template text "A, B" becomes "A,B".
                // Finally the opening patterns element is renamed ps.
                strResultString = TaggedString.Replace("<name>", "<n>").Trim().Replace("</name>", "</n>").Trim().Replace("<pattern>", "<p>").Trim().Replace("</pattern>", "</p>").Trim()
                                                                .Replace("<tag>", "<tg>").Trim().Replace("</tag>", "</tg>").Trim().Replace("<risklevel>", "<rl>").Trim().Replace("</risklevel>", "</rl>").Trim()
                                                                .Replace("<matchcount>", "<c>").Trim().Replace("</matchcount>", "</c>").Trim().Replace("<ps value=\"0\">", "").Trim().Replace("<tgs value=\"0\">", "").Trim().Replace("</ps>", "").Trim()
                                                                .Replace("</tgs>", "").Trim().Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", "").Trim().Replace("templates xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" value=\"0\"", "tps")
                                                                .Replace("<template>", "<tp>").Replace("</template>", "</tp>").Replace("<patterns value=\"0\">", "").Replace("</patterns>", "").Replace(" xmlns:xsi=", "").Replace("\"http://www.w3.org/2001/XMLSchema-instance\"", "")
                                                                .Replace(" xmlns:xsd=", "").Replace("\"http://www.w3.org/2001/XMLSchema\"", "").Replace("value=\"0\"", "")
                                                                .Replace("<Confidence>", "<cn>").Replace("</Confidence>", "</cn>")
                                                                .Replace("<monetaryvalue>", "<mv>").Replace("</monetaryvalue>", "</mv>")
                                                                .Replace("<Templates>", "<t>").Replace("</Templates>", "</t>").Replace("<templates>", "<t>").Replace("</templates>", "</t>").Replace(" association=\"OR\" value=\"0\"","")
                                                                .Replace(Environment.NewLine, "").Trim().Replace(" ", "").Replace("<patterns>", "<ps>");
                int j;
                // Puts back the spaces in pattern names. Example: "Credit Card" became
                // "CreditCard", so ">CreditCard<" is replaced with ">Credit Card<". Any other
                // element text that equals a collapsed name is changed the same way.
                for (j = 0; j < TagsName.Count(); j++)
                {
                    string ReplaceTagName = TagsName[j].Replace(" ", "");
                    string TagName = TagsName[j];
                    string ClassifiableTag = ">" + ReplaceTagName + "<";
                    if (TagName.Length > 0)
                    {
                        strResultString = strResultString.Replace(ClassifiableTag, ">" + TagName + "<");
                    }
                }
                // The closing ps tag is added by hand because every "</ps>" and "</patterns>" was
                // stripped above.
                strResultString = strResultString + "</ps>";
            }
            catch(Exception)
            {

            }
            // When an exception is swallowed, the result is empty if the replacement chain failed,
            // or only partly name-restored if the loop failed.
            return strResultString;
        }

        /// <summary>
        /// Convert Stream Object to Byte Array
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public byte[] StreamToByteArray(Stream input)
        {

            MemoryStream ms = new MemoryStream();

            try
            {


                // Copies in 16 KB blocks until Read returns 0. Reading starts from the stream's
                // current position and consumes the stream to its end; it does not rewind first.
                byte[] buffer = new byte[16 * 1024];
                int read;
                using (ms = new MemoryStream())
                {
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ms.Write(buffer, 0, read);
                    }
                    return ms.ToArray();
                }

            }
            catch (Exception)
            {
                // Rethrows unchanged, so callers see the original exception and stack.
                throw;
            }
        }

        /// <summary>
        /// This function will read user data stream in chunks
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private bool ReadData(string Value, List<Pattern> IRegexProfileCollection, List<Pattern> IStringProfileCollection, List<Pattern> ICaseStringProfileCollection, ref int[] iMatchCount, ref ErrorDetail ObjErrorDetails)
        {
            bool bReadData = false;
            try
            {
                // Empty text returns false without calling the classifier.
                if (Value.Length > 0)
                {
                    // Text shorter than this many characters is classified in one call.
                    if (Value.Length < 105730000)
                    {
                        if (ClassifyinChunks(Value, "", IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref ObjErrorDetails))
                        {
                            bReadData = true;
                        }
                    }
                    else
                    {
                        string[] arrString;
                        string strValue = "";

                        // Larger text is split on Environment.NewLine and rebuilt into chunks of
                        // whole lines. Each chunk is classified separately, and its counts are
                        // added into iMatchCount.
                        arrString = Regex.Split(Value, Environment.NewLine);

                        for (int iarrCount = 0; iarrCount < arrString.Count(); iarrCount++)
                        {
                            // The size check runs before a line is added, so a chunk can exceed
                            // the threshold by one line. The line that finds the chunk full starts
                            // the next chunk.
                            if (strValue.Length < 105730000)
                            {
                                strValue = strValue + arrString[iarrCount] + Environment.NewLine;
                            }
                            else
                            {
                                if (ClassifyinChunks(strValue, "", IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref ObjErrorDetails))
                                {
                                    bReadData = true;
                                }
                                strValue = arrString[iarrCount] + Environment.NewLine;
                            }
                        }
                        // Classifies the remaining lines after the loop. The result is true if any
                        // chunk was classified successfully.
                        if (strValue != "")
                        {
                            if (ClassifyinChunks(strValue, "", IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref ObjErrorDetails))
                            {
                                bReadData = true;
                            }
                            strValue = "";
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                // Also catches a null Value, because its Length is read first.
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = Ex.Message;
            }
            return bReadData;

        }
        /// <summary>
        /// To Write Error Log in Log folder in same directory
        /// </summary>
        /// <param name="FilePath"></param>
        /// <param name="Error"></param>
        public void WriteErrorLog(string FilePath, string Error, string LogFolderpath = "", bool bIsFailed = false)
        {
            try
            {
                // Without a folder argument, logs go to a Logs folder beside the executing
                // assembly.
                if (String.IsNullOrEmpty(LogFolderpath))
                {
                    string strCurrentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    LogFolderpath = strCurrentDirectory.TrimEnd(@"\".ToCharArray()) + "\\Logs"; ;
                }
                if (Directory.Exists(LogFolderpath) == false)
                {
                    Directory.CreateDirectory(LogFolderpath);
                }
                if (bIsFailed)
                {
                    // Each entry is one line: the current time, the FilePath argument and the
                    // Error argument, separated by three spaces. Callers such as
                    // PrepareTaggingString pass their message as FilePath.
                    File.AppendAllText(LogFolderpath + "\\FailedFile.txt", DateTime.Now.ToString() + "   " + FilePath + "   " + Error + Environment.NewLine);
                }
                else
                {
                    // Normal logs are kept per profile, using m_ProfileName in the file name.
                    File.AppendAllText(LogFolderpath + "\\RTCLogs_" + m_ProfileName + ".txt", DateTime.Now.ToString() + "   " + FilePath + "   " + Error + Environment.NewLine);
                }


                // After each write, any .txt file in the folder whose size reported by
                // GetFileSizeInMB is over 1 is deleted, including the file just written.
                var files = Directory.EnumerateFiles(LogFolderpath, "*.txt");
                foreach (string currentFile in files)
                {
                    if (File.Exists(currentFile))
                    {
                        if (GetFileSizeInMB(currentFile) > 1)
                        {
                            File.Delete(currentFile);
                        }
                    }
                }
            }
            catch
            {

            }
        }
        #endregion

        #region Private Methods


        #region SQLITE INTERACTIVE METHOD TO INSERT DATA IN DATATABLE
        /// <summary>
        /// Adds the 13 columns in the order that both InsertRowInSQLite overloads use for their
        /// positional values. Calling it again on the same table throws on the duplicate column
        /// name, which is swallowed, so it returns false.
        /// </summary>
        private bool CreateColumnInFailedDataTable()
        {
            bool bIsSuccess = false;
            try
            {
                m_FailedDataTable.TableName = "tblErrorInfo";
                DataColumn ObjDataCoulmn = new DataColumn("Id");
                ObjDataCoulmn.DataType = typeof(int);
                m_FailedDataTable.Columns.Add(ObjDataCoulmn);
                ObjDataCoulmn = new DataColumn("ClassifierType");
                ObjDataCoulmn.DataType = typeof(object);
                m_FailedDataTable.Columns.Add(ObjDataCoulmn);
                ObjDataCoulmn = new DataColumn("AgentServer");
                ObjDataCoulmn.DataType = typeof(object);
                m_FailedDataTable.Columns.Add(ObjDataCoulmn);
                ObjDataCoulmn = new DataColumn("FilePath");
                ObjDataCoulmn.DataType = typeof(object);
                m_FailedDataTable.Columns.Add(ObjDataCoulmn);
                ObjDataCoulmn = new DataColumn("ErrorMessage");
                ObjDataCoulmn.DataType = typeof(object);
                m_FailedDataTable.Columns.Add(ObjDataCoulmn);
                ObjDataCoulmn = new DataColumn("ErrorTime");
                ObjDataCoulmn.DataType = typeof(DateTime);
                m_FailedDataTable.Columns.Add(ObjDataCoulmn);
                ObjDataCoulmn = new DataColumn("Criticality");
                ObjDataCoulmn.DataType = typeof(object);
                m_FailedDataTable.Columns.Add(ObjDataCoulmn);
                ObjDataCoulmn = new DataColumn("FileServer");
                ObjDataCoulmn.DataType = typeof(object);
                m_FailedDataTable.Columns.Add(ObjDataCoulmn);
                ObjDataCoulmn = new DataColumn("ProfileId");
                ObjDataCoulmn.DataType = typeof(object);
                m_FailedDataTable.Columns.Add(ObjDataCoulmn);
                ObjDataCoulmn = new DataColumn("Reserve0");
                ObjDataCoulmn.DataType = typeof(int);
                m_FailedDataTable.Columns.Add(ObjDataCoulmn);
                ObjDataCoulmn = new DataColumn("Reserve1");
                ObjDataCoulmn.DataType = typeof(int);
                m_FailedDataTable.Columns.Add(ObjDataCoulmn);
                ObjDataCoulmn = new DataColumn("Reserve2");
                ObjDataCoulmn.DataType = typeof(object);
                m_FailedDataTable.Columns.Add(ObjDataCoulmn);
                ObjDataCoulmn = new DataColumn("Reserve3");
                ObjDataCoulmn.DataType = typeof(object);
                m_FailedDataTable.Columns.Add(ObjDataCoulmn);
                bIsSuccess = true;
            }
            catch
            {
            }
            return bIsSuccess;
        }

        /// <summary>
        /// Escapes a text value for use inside a quoted SQLite literal
        /// </summary>
        /// <param name="Value"></param>
        /// <returns></returns>
        private static string EscapeSqlValue(string Value)
        {
            // Doubles each single quote, the standard escape inside a quoted SQL literal. A null
            // result concatenates as empty text, giving ''.
            return Value == null ? null : Value.Replace("'", "''");
        }

        /// <summary>
        /// To Insert Row In SQLite DB
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="ClassifierType"></param>
        /// <param name="AgentServer"></param>
        /// <param name="FilePath"></param>
        /// <param name="ErrorMessage"></param>
        /// <param name="ErrorTime"></param>
        /// <param name="Criticality"></param>
        /// <param name="FileServer"></param>
        /// <param name="ProfileId"></param>
        /// <param name="Reserve0"></param>
        /// <param name="Reserve1"></param>
        /// <param name="Reserve2"></param>
        /// <param name="Reserve3"></param>
        private void InsertRowInSQLite(int ID, string ClassifierType, string AgentServer, string FilePath, string ErrorMessage, DateTime ErrorTime, string Criticality, string FileServer, int ProfileId, int Reserve0, int Reserve1, string Reserve2, string Reserve3)
        {
            try
            {
                string strTableName = "tblErrorInfo";
                // Builds a positional value list in the column order of tblErrorInfo: text values
                // are quoted and escaped, and integers are written bare. ErrorTime uses a fixed
                // month/day/year 24-hour format. Any failure here or in the insert is swallowed.
                string strFieldValue = ID + ",'" + EscapeSqlValue(ClassifierType) + "','" + EscapeSqlValue(AgentServer) + "','" + EscapeSqlValue(FilePath) + "','" + EscapeSqlValue(ErrorMessage) + "','" + ErrorTime.ToString("MM/dd/yyyy HH:mm:ss") + "','" + EscapeSqlValue(Criticality) + "','" + EscapeSqlValue(FileServer) + "'," + ProfileId + "," + Reserve0 + "," + Reserve1 + ",'" + EscapeSqlValue(Reserve2) + "','" + EscapeSqlValue(Reserve3) + "'";
                ObjSQLiteHelper.InsertIntoDb(strTableName, strFieldValue);
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// To Insert Datatable In SQLite DB
        /// </summary>
        /// <param name="FailedDataTable"></param>
        /// <returns></returns>
        private bool InsertRowInSQLite(DataTable FailedDataTable)
        {
            bool bIsSuccess = false;
            try
            {
                string strTableName = "tblErrorInfo";
                foreach (DataRow ObjDataRow in FailedDataTable.Rows)
                {
                    // Rows with an empty FilePath are skipped.
                    if (ObjDataRow["FilePath"].ToString() != "")
                    {
                        // ID, Reserve0 and Reserve1 are written as 0 whatever the row holds.
                        int ID = 0;
                        string ClassifierType = ObjDataRow["ClassifierType"].ToString();
                        string AgentServer = ObjDataRow["AgentServer"].ToString();
                        string FilePath = ObjDataRow["FilePath"].ToString();
                        string ErrorMessage = ObjDataRow["ErrorMessage"].ToString();
                        // Unlike the other overload, the time is taken from the row's default
                        // string form, not from a fixed format.
                        string ErrorTime = ObjDataRow["ErrorTime"].ToString();
                        string Criticality = ObjDataRow["Criticality"].ToString();
                        string FileServer = ObjDataRow["FileServer"].ToString();
                        // Convert.ToInt32 throws on a DBNull or non-numeric ProfileId. That stops
                        // the loop before the commit and makes the method return false.
                        int ProfileId = Convert.ToInt32(ObjDataRow["ProfileId"]);
                        int Reserve0 = 0;
                        int Reserve1 = 0;
                        string Reserve2 = ObjDataRow["Reserve2"].ToString();
                        string Reserve3 = ObjDataRow["Reserve3"].ToString();
                        string strFieldValue = ID + ",'" + EscapeSqlValue(ClassifierType) + "','" + EscapeSqlValue(AgentServer) + "','" + EscapeSqlValue(FilePath) + "','" + EscapeSqlValue(ErrorMessage) + "','" + EscapeSqlValue(ErrorTime.ToString()) + "','" + EscapeSqlValue(Criticality) + "','" + EscapeSqlValue(FileServer) + "'," + ProfileId + "," + Reserve0 + "," + Reserve1 + ",'" + EscapeSqlValue(Reserve2) + "','" + EscapeSqlValue(Reserve3) + "'";
                        ObjSQLiteHelper.InsertIntoDb(strTableName, strFieldValue);
                    }
                }
                // Runs only after every row has been handed to InsertIntoDb. CommitTransaction is
                // called first and BeginTransaction immediately after, in that order.
                ObjSQLiteHelper.CommitTransaction();
                ObjSQLiteHelper.BeginTransaction();
                bIsSuccess = true;
            }
            catch (Exception)
            {
                bIsSuccess = false;
            }
            return bIsSuccess;
        }


        #endregion
        #endregion
    }
}
