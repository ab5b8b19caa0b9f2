/*
 * Runs real-time classification for one profile until m_bIsThreadRunning turns false. Startup
 * prepares working folders, connects to a central database and to a file server activity database,
 * turns the profile's file masks into include or exclude lists, and sorts the profile's template
 * patterns into regular, exact and case-sensitive lists. It then picks a starting record number
 * for every share. Each pass of the main loop reads up to 100 newer create, modify, move and
 * rename events per share, filters them by mask and hands them to GetSensitive. Failed rows go to
 * the central database or a local SQLite store, and the last record number read is saved to a
 * stamp file so a restart can resume from it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using XMLManager;

namespace RealTimeServer
{
    public partial class RealTimeClassification
    {
        /// <summary>
        /// Blocks the calling thread for the whole run and returns only after the loop ends or an
        /// exception reaches the outer catch. The result is true unless that outer catch ran, in
        /// which case it is false and ErrorString holds the message. ProfileID defaults to 0 and is
        /// used only for logging and for UpdateOTFErrorToProfile. It can also return the result of
        /// a fresh recursive call when the report log table is missing at startup.
        /// </summary>
        public bool StartRealTimeServer(Profile ObjProfile, DataAccessLayer.DatabaseInfo FSADBInfo, int ProfileID = 0)
        {
            WriteParameters(ObjProfile);
            m_ProfileID = ProfileID;
            // An empty Component leaves m_ComponentType at whatever it already held. Lower-casing
            // is needed because later checks compare it against lower-case literals.
            if (!String.IsNullOrEmpty(ObjProfile.Dataset.Component))
            {
                m_ComponentType = ObjProfile.Dataset.Component.ToLower();
            }
            bool Return = true;
            try
            {
                // The folder of the running assembly is the base for tessdata, dbinfo.dat, the
                // SQLite folder and the default Logs folder.
                m_DllFolderPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                TessDataPath = m_DllFolderPath + "\\tessdata";
                List<string> IncludeFileExtention = new List<string>();
                List<string> ExcludeFileExtention = new List<string>();
                List<string> IncludeWildCard = new List<string>();
                List<string> ExcludeWildCard = new List<string>();
                List<Pattern> RegularPatternCollection = new List<Pattern>();
                List<Pattern> ExactPatternCollection = new List<Pattern>();
                List<Pattern> CaseSensitivePatternCollection = new List<Pattern>();
                // This default upper size is kept whenever the profile's FileSizeLimit is 0. In
                // this method the value is only logged.
                ulong MAX_FILE_SIZE = 99999999999999;
                m_ProfileName = ObjProfile.Name;
                Thread tSQLiteToMainDB = null;
                // Both names start with a backslash so they can be appended directly to
                // m_ProfileFolderpath. The stamp file holds the record number to resume from. The
                // change marker only needs to exist, and it has no separator and no extension.
                m_RecordStamp = "\\" + m_ProfileName + "_RecordStamp.txt";
                m_FSADBChange = "\\" + m_ProfileName + "FSADBChange";

                int intTopRecordId = 0; //   Variable to hold earlier Record ID if all file processed
                // This stays empty unless the database-change marker and the down-time file are
                // both found. In that case it holds the parsed down-time in the format used by the
                // start query.
                string strStartTime = "";
                // These three flags choose which of the three event queries the loop builds. They
                // are reset so a second call does not reuse results from an earlier run.
                m_bSensitiveTableExist = false;
                m_bSensitiveColumnCSExist = false;
                m_bSensitiveColumnRLSExist = false;

                // All three checks must succeed before the central database counts as running. The
                // same triple check runs again in the loop while it is down.
                bool IsCentralInfoFound = false;
                bool bIsConnectionSuccess = false;
                bool bIsErrorTableFound = false;
                try
                {
                    // m_LogFolderpath gets its Logs default only after this block. These first
                    // entries therefore use whatever value the field already holds.
                    WriteErrorLog("Real Time Classification Start : ", "", m_LogFolderpath, false);
                    WriteErrorLog("Profile ID : " + ProfileID.ToString(), "", m_LogFolderpath, false);
                    WriteErrorLog("Component Type : " + m_ComponentType.ToString(), "", m_LogFolderpath, false);
                    WriteErrorLog("DistributedClassifier : " + ObjProfile.DistributedClassifier, "", m_LogFolderpath, false);

                    // The Profiles folder is needed here already, for the cluster file, the change
                    // marker and the stamp file. It is set again further down only if it is still
                    // empty.
                    if (String.IsNullOrEmpty(m_ProfileFolderpath))
                    {
                        string AssemblyPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                        m_ProfileFolderpath = AssemblyPath.TrimEnd('\\') + "\\Profiles";
                    }

                    // The cache folder is defaulted and created only when no path was set earlier.
                    // A path that was already set is not checked for existence.
                    if (String.IsNullOrEmpty(m_CacheFolderPath))
                    {
                        string AssemblyPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                        m_CacheFolderPath = AssemblyPath.TrimEnd('\\') + "\\DDCModule\\cache";//\DDCModule\cache
                        if (!Directory.Exists(m_CacheFolderPath))
                        {
                            Directory.CreateDirectory(m_CacheFolderPath);
                        }
                    }

                    // The cluster share file is looked up per profile name inside the profile
                    // folder.
                    GetWinClusterShareInfo(m_ProfileFolderpath + "\\wincluster_" + m_ProfileName + ".txt");

                    //-------Create Column in Failed Files
                    CreateColumnInFailedDataTable();
                    // Column setup runs before any rows are added to these tables during the loop.
                    // The failed-row table is later merged, copied and bulk-inserted with these
                    // columns.
                    CreateColumnInRealTimeDataTable();
                    // Each of the three calls runs even if an earlier one failed, because they are
                    // separate statements. A missing dbinfo.dat therefore still leads to a
                    // connection attempt with whatever m_CentralDBInfo holds.
                    IsCentralInfoFound = ReadCentralDBInfo(m_DllFolderPath + "\\dbinfo.dat");
                    bIsConnectionSuccess = MakeSQLConnectionCentralDB(m_CentralDBInfo);
                    bIsErrorTableFound = CheckErrorTableExistance();
                    if (IsCentralInfoFound && bIsConnectionSuccess && bIsErrorTableFound)
                    {
                        m_bIsCentralMainSQLRunning = true;
                    }
                    else
                    {
                        m_bIsCentralMainSQLRunning = false;
                    }
                    // The result becomes the FSA running flag. The loop reconnects on later passes
                    // whenever this flag is false.
                    m_bIsFSAMainSQLRunning = MakeSQLConnectionToFSADB(FSADBInfo);
                    if (m_bIsFSAMainSQLRunning)
                    {
                        // An empty message clears any earlier connection error stored on the
                        // profile.
                        UpdateOTFErrorToProfile("", ProfileID.ToString());
                        string FSADBChange = m_ProfileFolderpath + m_FSADBChange;

                        string strCentralDownTime = m_ProfileFolderpath + "\\CentralSQLDownTime.txt";
                        // A time-based restart happens only when both the change marker and
                        // CentralSQLDownTime.txt exist. The marker is deleted at once, so the
                        // time-based start happens only once per marker. DateTime.TryParse always
                        // assigns its out argument, so unreadable text gives DateTime.MinValue
                        // rather than the current time. The result is rebuilt as yyyy-MM-dd
                        // HH:mm:ss with a fixed .000 fraction.
                        if (File.Exists(FSADBChange) && File.Exists(strCentralDownTime))
                        {
                            m_bFSADBChange = true;
                            File.Delete(FSADBChange);
                            string strStartTimeRead = File.ReadAllText(strCentralDownTime);
                            DateTime stTime = DateTime.Now;
                            DateTime.TryParse(strStartTimeRead.Trim(), out stTime);
                            strStartTime = stTime.ToString("yyyy") + "-" + stTime.ToString("MM") + "-" +
                                stTime.ToString("dd") + " " + stTime.ToString("HH") + ":" + stTime.ToString("mm") +
                                ":" + stTime.ToString("ss") + ".000";

                            // The saved stamp is removed so it cannot override the time-based
                            // start chosen below.
                            File.Delete(m_ProfileFolderpath + m_RecordStamp);
                        }

                        // These probes decide whether content and risk data come from the report
                        // log columns, from the separate sensitive-data table, or from both.
                        m_bSensitiveTableExist = CheckErrorTableExistance("SysazoSensitiveDataInformation");
                        m_bSensitiveColumnCSExist = CheckErrorColumnExistance("tblSysazoReportLogs", "ContentStream");
                        m_bSensitiveColumnRLSExist = CheckErrorColumnExistance("tblSysazoReportLogs", "RiskLevelStream");

                    }
                    else
                    {
                        m_bIsFSAMainSQLRunning = false;
                        WriteErrorLog("Agent unable to connect to File Server database. : " + m_bIsFSAMainSQLRunning.ToString(), "", m_LogFolderpath, false);
                        UpdateOTFErrorToProfile("Agent unable to connect to File Server database.", ProfileID.ToString());
                    }

                    // The marker and stamp are also cleared when the FSA connection failed. In
                    // that case m_bFSADBChange stays false and the start falls back to the
                    // five-minute query.
                    if (File.Exists(m_ProfileFolderpath + m_FSADBChange))
                    {
                        File.Delete(m_ProfileFolderpath + m_FSADBChange);
                        File.Delete(m_ProfileFolderpath + m_RecordStamp);
                    }
                    WriteErrorLog("Central SQL Running : " + m_bIsCentralMainSQLRunning.ToString(), "", m_LogFolderpath, false);
                    WriteErrorLog("FSA SQL Running : " + m_bIsFSAMainSQLRunning.ToString(), "", m_LogFolderpath, false);


                    // The local SQLite store sits under the assembly folder and is named after the
                    // profile. It keeps error rows when the central database cannot take them.
                    string SQLiteFolder = m_DllFolderPath + "\\SQLite";
                    if (!Directory.Exists(SQLiteFolder))
                    {
                        Directory.CreateDirectory(SQLiteFolder);
                    }
                    ErrorDetail ObjErrorDetail = new ErrorDetail();
                    WriteErrorLog("Enter CreateDataBase : " + m_bIsCentralMainSQLRunning.ToString(), "", m_LogFolderpath, false);
                    ObjSQLiteHelper.CreateDataBase(SQLiteFolder, ObjProfile.Name, ref ObjErrorDetail);
                    WriteErrorLog("Exist CreateDataBase : " + m_bIsCentralMainSQLRunning.ToString(), "", m_LogFolderpath, false);
                    // Stored rows are pushed to the central database right away only when database
                    // creation succeeded, no transfer thread is configured, and the central
                    // database is reachable.
                    if (ObjErrorDetail.bIsSuccess)
                    {
                        if (!m_bSQLiteToMainDB)
                        {
                            if (m_bIsCentralMainSQLRunning)
                            {
                                InsertDataSQLiteToMainDB(0, 1000);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteErrorLog("StartRealTimeServer Initialization : " + ex.Message, "", m_LogFolderpath, false);
                }
                // This transaction stays open across the loop. Each pass commits it and opens a
                // new one, so the SQLite writes of one pass are committed together.
                ObjSQLiteHelper.BeginTransaction();
                #region SQLiteToMainDB Threat
                // The transfer thread is created only when m_bSQLiteToMainDB is set. IsBackground
                // is set after Start and after the first log entry, so that entry shows the value
                // before the change. After the loop ends, the thread is stopped with Abort if it
                // is still alive.
                if (m_bSQLiteToMainDB)
                {
                    tSQLiteToMainDB = new Thread(SQLiteToMainDB);
                    tSQLiteToMainDB.Start();
                    WriteErrorLog("tSQLiteToMainDB : " + tSQLiteToMainDB.IsBackground.ToString(), "", m_LogFolderpath, false);
                    WriteErrorLog("tSQLiteToMainDB.Start() : ", "", m_LogFolderpath, false);
                    tSQLiteToMainDB.IsBackground = true;
                }
                #endregion
                if (ObjProfile.FileMask.FileSizeLimit != 0)
                {
                    // The limit is multiplied by 1024 and logged as bytes. For example, 500
                    // becomes 512000.
                    MAX_FILE_SIZE = (ulong)(ObjProfile.FileMask.FileSizeLimit * 1024);
                }

                // Only the value 1 turns the full regex count on. Any other value leaves
                // bIsGetAllCount as it was.
                if (ObjProfile.ShowRegexCount == 1)
                {
                    bIsGetAllCount = true;
                }

                // From this point the Logs folder is guaranteed to be set and to exist for all
                // later log entries.
                if (String.IsNullOrEmpty(m_LogFolderpath))
                {
                    m_LogFolderpath = m_DllFolderPath.TrimEnd('\\') + "\\Logs";
                }

                if (!Directory.Exists(m_LogFolderpath))
                {
                    Directory.CreateDirectory(m_LogFolderpath);
                }
                WriteErrorLog("File Size in Byte : " + MAX_FILE_SIZE.ToString(), "", m_LogFolderpath, false);

                // In include mode, blank and duplicate masks are removed from the profile's own
                // list, so the change is visible to the caller. Each mask is then normalized to a
                // dotted extension: "*.pdf" and ".pdf" both become ".pdf", and "pdf" becomes
                // ".pdf". Except then drops only normalized entries whose text exactly equals one
                // of the raw wildcard masks, and it also removes duplicates.
                if (ObjProfile.FileMask.Mode == "Include Selected")
                {
                    ObjProfile.FileMask.Masks.FileTypes = ObjProfile.FileMask.Masks.FileTypes.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
                    IncludeWildCard = ObjProfile.FileMask.Masks.FileTypes.FindAll(CheckForWildCard);
                    int FileExt;
                    for (FileExt = 0; FileExt < ObjProfile.FileMask.Masks.FileTypes.Count(); FileExt++)
                    {
                        if (ObjProfile.FileMask.Masks.FileTypes[FileExt].StartsWith("*."))
                        {
                            IncludeFileExtention.Add(ObjProfile.FileMask.Masks.FileTypes[FileExt].TrimStart('*'));
                        }
                        else if (ObjProfile.FileMask.Masks.FileTypes[FileExt].StartsWith("."))
                        {
                            IncludeFileExtention.Add(ObjProfile.FileMask.Masks.FileTypes[FileExt]);
                        }
                        else
                        {
                            IncludeFileExtention.Add("." + ObjProfile.FileMask.Masks.FileTypes[FileExt]);
                        }
                    }
                    IncludeFileExtention = IncludeFileExtention.Except(IncludeWildCard).ToList();
                }
                else if (ObjProfile.FileMask.Mode == "Exclude Selected")
                {
                    ExcludeWildCard = ObjProfile.FileMask.Masks.FileTypes.FindAll(CheckForWildCard);
                    int FileExt;
                    for (FileExt = 0; FileExt < ObjProfile.FileMask.Masks.FileTypes.Count(); FileExt++)
                    {
                        if (ObjProfile.FileMask.Masks.FileTypes[FileExt].StartsWith("*."))
                        {
                            ExcludeFileExtention.Add(ObjProfile.FileMask.Masks.FileTypes[FileExt].TrimStart('*'));
                        }
                        else if (ObjProfile.FileMask.Masks.FileTypes[FileExt].StartsWith("."))
                        {
                            ExcludeFileExtention.Add(ObjProfile.FileMask.Masks.FileTypes[FileExt]);
                        }
                        else
                        {
                            ExcludeFileExtention.Add("." + ObjProfile.FileMask.Masks.FileTypes[FileExt]);
                        }
                    }
                    ExcludeFileExtention = ExcludeFileExtention.Except(ExcludeWildCard).ToList();
                }

                //Build Mapping of Pattern
                List<String> Pattern_ProcessedTag = new List<string>();

                CommonTask ObjCommonTask = new CommonTask();
                // These fixed key and IV bytes are passed to DecryptStringFromBytes_Aes for every
                // pattern whose SearchType is "Default".
                byte[] KeyBytes = Convert.FromBase64String("Dv8mjSw3JJw2WzEAI9JCLiVkFVyo/rYIWOg0h9Wj21s=");
                byte[] IVBytes = Convert.FromBase64String("6ASWtvIKdzsXN5p1XCDVSg==");
                using (var aesAlg = new System.Security.Cryptography.AesCryptoServiceProvider())
                {


                    // With no templates, all three pattern collections stay empty and bMatchCount
                    // gets length 0.
                    if (ObjProfile.Templates != null)
                    {
                        for (int tempCount = 0; tempCount < ObjProfile.Templates.TemplateList.Count(); tempCount++)
                        {
                            // Each template gets one entry listing its distinct pattern names. It
                            // is appended to mappedList even when the template has no tags.
                            TempVsPattern objTempVsPattern = new TempVsPattern();
                            objTempVsPattern.Temp = ObjProfile.Templates.TemplateList[tempCount].Name;
                            objTempVsPattern.Pattern = new List<string>();

                            if (ObjProfile.Templates.TemplateList[tempCount].Tags != null)
                            {
                                for (int tagCount = 0; tagCount < ObjProfile.Templates.TemplateList[tempCount].Tags.TagList.Count(); tagCount++)
                                {
                                    if (ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns != null)
                                    {
                                        for (int patternCount = 0; patternCount < ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList.Count(); patternCount++)
                                        {
                                            // This check keeps a pattern name listed only once per
                                            // template, even when several of its tags share it.
                                            if (!objTempVsPattern.Pattern.Contains(ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].Name))
                                                objTempVsPattern.Pattern.Add(ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].Name);

                                            if (!Pattern_ProcessedTag.Contains(ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].Name))
                                            {
                                                byte[] CipherBytes = null;
                                                Pattern_ProcessedTag.Add(ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].Name);
                                                // SearchFor is rewritten on the profile's own
                                                // pattern objects. Anyone holding ObjProfile
                                                // afterwards sees the decrypted, boundary-adjusted
                                                // text.
                                                if (ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].Type == "Regular Expression")
                                                {
                                                    if (ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].SearchType == "Default")
                                                    {
                                                        // Only "Default" patterns are decrypted. If the text
                                                        // is not Base64 or cannot be decrypted, the empty
                                                        // catch leaves SearchFor unchanged, so plain text
                                                        // goes on as it is.
                                                        try
                                                        {
                                                            CipherBytes = Convert.FromBase64String(ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].SearchFor);
                                                            ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].SearchFor = ObjCommonTask.DecryptStringFromBytes_Aes(CipherBytes, KeyBytes, IVBytes);
                                                        }
                                                        catch
                                                        { }
                                                    }



                                                    // A leading anchor becomes a word boundary.
                                                    // TrimStart removes all leading '^' characters first
                                                    // and then all leading '$' characters. For example,
                                                    // "^\d{3}$" becomes "\b\d{3}$" here, and the end
                                                    // check below turns it into "\b\d{3}\b".
                                                    if (ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].SearchFor.StartsWith("^") || ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].SearchFor.StartsWith("$"))
                                                    {
                                                        ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].SearchFor = ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].SearchFor.TrimStart('^');
                                                        ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].SearchFor = ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].SearchFor.TrimStart('$');
                                                        ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].SearchFor = @"\b" + ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].SearchFor;
                                                    }

                                                    // The same swap at the end: trailing '^' and then
                                                    // '$' characters are removed and "\b" is appended. A
                                                    // regex without anchors at either end is left
                                                    // unchanged.
                                                    if (ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].SearchFor.EndsWith("^") || ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].SearchFor.EndsWith("$"))
                                                    {
                                                        ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].SearchFor = ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].SearchFor.TrimEnd('^');
                                                        ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].SearchFor = ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].SearchFor.TrimEnd('$');
                                                        ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].SearchFor = ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].SearchFor + @"\b";
                                                    }

                                                    RegularPatternCollection.Add(ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount]);
                                                }
                                                else if (ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].Type == "Case Sensitive String")
                                                {
                                                    if (ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].SearchType == "Default")
                                                    {
                                                        try
                                                        {
                                                            CipherBytes = Convert.FromBase64String(ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].SearchFor);
                                                            ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].SearchFor = ObjCommonTask.DecryptStringFromBytes_Aes(CipherBytes, KeyBytes, IVBytes);
                                                        }
                                                        catch
                                                        { }
                                                    }
                                                    // Case-sensitive strings are always wrapped in word
                                                    // boundaries. For example, "ABC" becomes "\bABC\b",
                                                    // so only whole-word matches in regex terms are
                                                    // meant.
                                                    ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].SearchFor = @"\b" + ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].SearchFor + @"\b";
                                                    CaseSensitivePatternCollection.Add(ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount]);
                                                }
                                                else
                                                {
                                                    if (ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].SearchType == "Default")
                                                    {
                                                        try
                                                        {
                                                            CipherBytes = Convert.FromBase64String(ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].SearchFor);
                                                            ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].SearchFor = ObjCommonTask.DecryptStringFromBytes_Aes(CipherBytes, KeyBytes, IVBytes);
                                                        }
                                                        catch
                                                        { }
                                                    }

                                                    ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].SearchFor = @"\b" + ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount].SearchFor + @"\b";
                                                    ExactPatternCollection.Add(ObjProfile.Templates.TemplateList[tempCount].Tags.TagList[tagCount].Patterns.PatternList[patternCount]);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // mappedList is a field that this method appends to without clearing
                            // it first.
                            mappedList.Add(objTempVsPattern);
                        }
                    }
                }

                #region Check Database Connection
                // The starting-record query runs only until it first returns a row. Every later
                // share then reuses intTopRecordId, so all shares normally start from the same
                // number.
                bool bIsLoginSuccess = false;
                // The dataset password is decrypted once and copied into every share entry. It is
                // used both for logon and for path resolution.
                string password = SysazoDDCPro.SysazoEncryption.DecryptString(ObjProfile.Dataset.Password);
                for (int ProfileShareCount = 0; ProfileShareCount < ObjProfile.Dataset.Sharefolders.Count(); ProfileShareCount++)
                {
                    // After the loop, m_FileServer holds the server of the last share in the list.
                    m_FileServer = ObjProfile.Dataset.Sharefolders[ProfileShareCount].Server;
                    FSAShareInfo ObjFSAShareInfo = new FSAShareInfo();
                    ObjFSAShareInfo.DomainNameWithUserName = ObjProfile.Dataset.Username;
                    ObjFSAShareInfo.Password = password;
                    // A folder path that is already UNC is used as given. Otherwise
                    // "\\server\folder" is built from the share's server and folder. Only the
                    // "windows" component type resolves LogicalPath through
                    // GetLogicalPathFromSharePath; any other type uses the UNC text itself.
                    if (ObjProfile.Dataset.Sharefolders[ProfileShareCount].FolderPath.StartsWith(@"\\"))
                    {
                        if (m_ComponentType == "windows")
                        {
                            ObjFSAShareInfo.LogicalPath = GetLogicalPathFromSharePath(ObjProfile.Dataset.Sharefolders[ProfileShareCount].FolderPath, ObjProfile.Dataset.Username, password, false, false);
                        }
                        else
                        {
                            ObjFSAShareInfo.LogicalPath = ObjProfile.Dataset.Sharefolders[ProfileShareCount].FolderPath;
                        }
                        ObjFSAShareInfo.SharePath = ObjProfile.Dataset.Sharefolders[ProfileShareCount].FolderPath;
                    }
                    else
                    {
                        if (m_ComponentType == "windows")
                        {
                            ObjFSAShareInfo.LogicalPath = GetLogicalPathFromSharePath(@"\\" + ObjProfile.Dataset.Sharefolders[ProfileShareCount].Server + "\\" + ObjProfile.Dataset.Sharefolders[ProfileShareCount].FolderPath, ObjProfile.Dataset.Username, password, false, false);
                        }
                        else
                        {
                            ObjFSAShareInfo.LogicalPath = @"\\" + ObjProfile.Dataset.Sharefolders[ProfileShareCount].Server + "\\" + ObjProfile.Dataset.Sharefolders[ProfileShareCount].FolderPath;
                        }
                        ObjFSAShareInfo.SharePath = @"\\" + ObjProfile.Dataset.Sharefolders[ProfileShareCount].Server + "\\" + ObjProfile.Dataset.Sharefolders[ProfileShareCount].FolderPath;
                    }
                    ObjFSAShareInfo.ServerIP = ObjProfile.Dataset.Sharefolders[ProfileShareCount].Server;
                    ObjFSAShareInfo.ServerName = ObjProfile.Dataset.Sharefolders[ProfileShareCount].Server;

                    // This overwrites the UNC SharePath assigned above with the raw folder path.
                    // For a folder "Data" on server "srv", LogicalPath is "\\srv\Data" but
                    // SharePath is just "Data". The share loop uses a non-UNC SharePath unchanged.
                    ObjFSAShareInfo.SharePath = ObjProfile.Dataset.Sharefolders[ProfileShareCount].FolderPath;
                    if (!bIsLoginSuccess)
                    {
                        try
                        {
                            string strSelect = "";

                            // After a database change, the start is the first record logged at or
                            // after the stored down-time. Otherwise the query takes the timestamp
                            // of the highest record, goes back five minutes, and starts from the
                            // first record after that. A restart therefore re-reads about the last
                            // five minutes of events. Both queries are aggregates, so they return
                            // a single row.
                            if (m_bFSADBChange)
                            {
                                strSelect = "select  MIN(Num) as Num from tblSysazoReportLogs where LOG_TIME_STAMP >= '" + strStartTime + "' ";
                            }
                            else
                            {
                                strSelect += "Declare @Start nvarchar(560)\r\n";
                                strSelect += "Declare @MinusFiveMin nvarchar(560)\r\n";
                                strSelect += "Set @Start = (select [LOG_TIME_STAMP] from [tblSysazoReportLogs] where num = (Select MAX(NUM) from [tblSysazoReportLogs]) )\r\n";
                                strSelect += "Set @MinusFiveMin = (Select DATEADD(MINUTE,-5,@Start) )\r\n";
                                strSelect += "Select Min(Num) as Num from [tblSysazoReportLogs] where LOG_TIME_STAMP > @MinusFiveMin";
                            }

                            // The connection may have been closed after startup, so it is reopened
                            // before use.
                            if (m_FSASqlConnection.State == ConnectionState.Closed)
                                m_FSASqlConnection.Open();
                            using (SqlCommand cmd = m_FSASqlConnection.CreateCommand())
                            {
                                cmd.CommandText = strSelect;
                                using (SqlDataReader reader = cmd.ExecuteReader())
                                {

                                    if (reader.HasRows)
                                    {
                                        if (reader.Read())
                                        {
                                            bIsLoginSuccess = true;
                                            // MIN over no rows gives NULL, which reads as an empty
                                            // string and becomes 0. An empty report log table
                                            // therefore starts the share from record 0.
                                            ObjFSAShareInfo.RecordID = Convert.ToInt32(String.IsNullOrEmpty(reader["Num"].ToString()) ? "0" : reader["Num"].ToString());
                                            intTopRecordId = ObjFSAShareInfo.RecordID;

                                            UpdateOTFErrorToProfile("", ProfileID.ToString());
                                        }
                                        else
                                        {
                                            ObjFSAShareInfo.RecordID = 0;
                                        }
                                    }
                                    else
                                    {
                                        ObjFSAShareInfo.RecordID = 0;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // If the report log table does not exist yet and the service is still
                            // running, the method waits six seconds and starts over completely. It
                            // returns whatever the new call returns. Any other error marks the FSA
                            // database as down and starts this share at 0. bIsLoginSuccess stays
                            // false, so the next share tries the query again.
                            if (ex.Message.Contains("Invalid object name 'tblSysazoReportLogs'.") && m_bIsThreadRunning)
                            {
                                WriteErrorLog("Exception in Get Top Record Id: " + ex.Message, "", m_LogFolderpath, false);
                                System.Threading.Thread.Sleep(6000);
                                return this.StartRealTimeServer(ObjProfile, FSADBInfo, ProfileID);
                            }
                            m_bIsFSAMainSQLRunning = false;
                            WriteErrorLog("Agent unable to connect to File Server database. : " + ex.Message, "", m_LogFolderpath, false);
                            UpdateOTFErrorToProfile("Agent unable to connect to File Server database.", ProfileID.ToString());
                            ObjFSAShareInfo.RecordID = 0;
                        }
                    }
                    else
                    {
                        // Shares after the first successful query take the same starting number
                        // without querying again.
                        ObjFSAShareInfo.RecordID = intTopRecordId;
                    }
                    // m_IFSAShareInfo is appended to and is not cleared in this method. It holds
                    // one entry per profile share for the loop below.
                    m_IFSAShareInfo.Add(ObjFSAShareInfo);
                    WriteErrorLog("RecordID : " + ObjFSAShareInfo.RecordID.ToString(), "", m_LogFolderpath, false);
                }
                WriteErrorLog("FSAShare Count 1: " + m_IFSAShareInfo.Count().ToString(), "", m_LogFolderpath, false);
                #endregion

                #region Check Stream Record ID file
                if (String.IsNullOrEmpty(m_ProfileFolderpath))
                {
                    string AssemblyPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    m_ProfileFolderpath = AssemblyPath.TrimEnd('\\') + "\\Profiles";
                }
                // A saved stamp overrides every query result and gives all shares the same
                // starting number. Stray null characters from a padded file are trimmed. An empty
                // file is deleted. Text that is not a number makes Convert.ToInt32 throw, which
                // ends the method through the outer catch.
                if (File.Exists(m_ProfileFolderpath + m_RecordStamp))
                {
                    string strRecordID = File.ReadAllText(m_ProfileFolderpath + m_RecordStamp).Trim();
                    strRecordID = strRecordID.Trim().Trim('\0');
                    if (String.IsNullOrEmpty(strRecordID))
                    {
                        File.Delete(m_ProfileFolderpath + m_RecordStamp);
                    }
                    else
                    {
                        intTopRecordId = Convert.ToInt32(strRecordID);
                        for (int i = 0; i < m_IFSAShareInfo.Count(); i++)
                        {
                            m_IFSAShareInfo[i].RecordID = intTopRecordId;
                            WriteErrorLog("New RecordID : " + m_IFSAShareInfo[i].RecordID, "", m_LogFolderpath, false);
                        }
                    }
                }
                #endregion

                WriteErrorLog("Thread Count : " + THREADCOUNT.ToString(), "", m_LogFolderpath, false);
                WriteErrorLog("Get All Regex Count : " + bIsGetAllCount.ToString(), "", m_LogFolderpath, false);
                WriteErrorLog("Error Data Flow SQLite to Main DB : " + m_bSQLiteToMainDB.ToString(), "", m_LogFolderpath, false);

                // One flag is kept per pattern across the three collections. For example, 4 regex,
                // 2 exact and 1 case-sensitive pattern give an array of 7.
                bMatchCount = new bool[RegularPatternCollection.Count() + ExactPatternCollection.Count() + CaseSensitivePatternCollection.Count()];

                WriteErrorLog("Number of Patterns : " + bMatchCount.Count().ToString(), "", m_LogFolderpath, false);
                bool bSQLConnectionCheck = false;
                // The logon handle filled by LogonUser is reused later for Windows-authentication
                // impersonation when the FSA database must be reconnected.
                IntPtr handle = new IntPtr();
                while (m_bIsThreadRunning)
                {
                    if (m_bIsFSAMainSQLRunning)
                    {
                        UpdateOTFErrorToProfile("", ProfileID.ToString());
                    }
                    else
                    {
                        // With Windows authentication, the current impersonation context is
                        // disposed before reconnecting and is reopened from the saved handle after
                        // success. On failure, the pass waits three seconds and starts over
                        // without touching any share.
                        if (FSADBInfo.WindowsAuthentication)
                        {
                            m_wic.Dispose();
                        }
                        m_bIsFSAMainSQLRunning = MakeSQLConnectionToFSADB(FSADBInfo);
                        if (m_bIsFSAMainSQLRunning)
                        {
                            UpdateOTFErrorToProfile("", ProfileID.ToString());
                        }
                        else
                        {
                            m_bIsFSAMainSQLRunning = false;
                            WriteErrorLog("Agent unable to connect to File Server database ->1 ", "", m_LogFolderpath, false);
                            UpdateOTFErrorToProfile("Agent unable to connect to File Server database.", ProfileID.ToString());
                            System.Threading.Thread.Sleep(3000);
                            continue;
                        }
                        if (FSADBInfo.WindowsAuthentication)
                        {
                            m_wic = new WindowsIdentity(handle).Impersonate();
                        }
                    }
                    // While the central database is down, each pass retries the same three checks
                    // as at startup, without any wait of its own.
                    if (!m_bIsCentralMainSQLRunning)
                    {
                        IsCentralInfoFound = ReadCentralDBInfo(m_DllFolderPath + "\\dbinfo.dat");
                        bIsConnectionSuccess = MakeSQLConnectionCentralDB(m_CentralDBInfo);
                        bIsErrorTableFound = CheckErrorTableExistance();
                        if (IsCentralInfoFound && bIsConnectionSuccess && bIsErrorTableFound)
                        {
                            m_bIsCentralMainSQLRunning = true;
                        }
                        else
                        {
                            m_bIsCentralMainSQLRunning = false;
                        }
                    }

                    ReadRealTimeDumpData();

                    bool bIsAnyDataFound = false;
                    // Counts shares whose query returned no rows. If every share is idle, the pass
                    // ends with a one-minute sleep. Shares skipped by a connection error are not
                    // counted.
                    int intIdleShareCount = 0;
                    for (int FSA_Count = 0; FSA_Count < m_IFSAShareInfo.Count(); FSA_Count++)
                    {
                        try
                        {

                            string strSharePath = "";
                            string SharePath = m_IFSAShareInfo[FSA_Count].SharePath;
                            // A UNC share path is reduced to the part after the server. For
                            // example, "\\srv\Data\Sub" is trimmed to "srv\Data\Sub", split,
                            // rebuilt from index 1 as "\Data\Sub", and trimmed to "Data\Sub".
                            if (SharePath.StartsWith(@"\\"))
                            {
                                string[] spath = SharePath.TrimStart('\\').Split('\\');
                                for (int i = 1; i < spath.Count(); i++)
                                {
                                    strSharePath = strSharePath + @"\" + spath[i];
                                }
                                strSharePath = strSharePath.TrimStart('\\');
                            }
                            else
                            {
                                strSharePath = SharePath;
                            }

                            Connection objConnection = new Connection();
                            ErrorDetail ObjErrorDetail = new ErrorDetail();
                            string strServerNameOrIp = "";
                            int intLastError = 0;

                            string[] DomainUserName = m_IFSAShareInfo[FSA_Count].DomainNameWithUserName.Split('\\');
                            string Domain = "";
                            if (DomainUserName.First().Contains("."))
                                Domain = DomainUserName.First().Remove(DomainUserName.First().LastIndexOf(DomainUserName.First().Split('.').Last())).TrimEnd('.');
                            else
                                Domain = DomainUserName.First();

                            // Logon and the connection check run until one share passes them.
                            // After that they are skipped for every later share and pass, and that
                            // first impersonation stays in place. If LogonUser fails, nothing is
                            // done here, and the next share or pass tries again.
                            if (!bSQLConnectionCheck)
                            {

                                if (LogonUser(DomainUserName.Last(), Domain.TrimEnd('.'), m_IFSAShareInfo[FSA_Count].Password, 9, LOGON32_PROVIDER_DEFAULT, ref handle) != 0)
                                {
                                    m_wic = new WindowsIdentity(handle).Impersonate();
                                    objConnection.CheckOrCreateConnection(DomainUserName.First(), DomainUserName.Last(), m_IFSAShareInfo[FSA_Count].Password, m_IFSAShareInfo[FSA_Count].ServerIP, ref strServerNameOrIp, strSharePath, ref intLastError, ref ObjErrorDetail);
                                    if (intLastError != 0)
                                    {
                                        // Any error except the credential-conflict status and the
                                        // second listed code is logged and stored on the profile.
                                        // The share is skipped for this pass, and
                                        // bSQLConnectionCheck stays false so logon is tried again.
                                        if (intLastError != (int)GetNetShares.NET_API_STATUS.ERROR_SESSION_CREDENTIAL_CONFLICT && intLastError != 71)
                                        {
                                            lock (Locker_FailedFilesCount)
                                            {
                                                UpdateOTFErrorToProfile("Not able to communicate with " + strSharePath + " Error Code " + intLastError.ToString(), ProfileID.ToString());
                                                WriteErrorLog("Not able to communicate with " + strSharePath + " Error Code " + intLastError.ToString(), "", m_LogFolderpath, false);
                                            }
                                            WriteErrorLog(m_IFSAShareInfo[FSA_Count].ServerIP + "\\" + strSharePath + "  Error Code : " + intLastError.ToString() + ObjErrorDetail.strErrorMessage, "", m_LogFolderpath, false);
                                            continue;
                                        }
                                    }
                                    bSQLConnectionCheck = true;
                                }
                            }
                            string UNC_SharePath = @"\\" + m_IFSAShareInfo[FSA_Count].ServerIP + "\\" + strSharePath;
                            UNC_SharePath = GetWin32LongPath(UNC_SharePath);
                            if (String.IsNullOrEmpty(m_LogFolderpath))
                            {
                                string AssemblyPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                                m_LogFolderpath = AssemblyPath.TrimEnd('\\') + "\\Logs";
                            }

                            if (!Directory.Exists(m_LogFolderpath))
                            {
                                Directory.CreateDirectory(m_LogFolderpath);
                            }

                            // For this component type, a server given as a host name is replaced
                            // by its resolved address. The change is stored in the share entry, so
                            // later passes and the query use the address.
                            if (m_ComponentType == "netapp")
                            {
                                ErrorDetail objError = new ErrorDetail();
                                if (!objConnection.bIsIPAddress(m_IFSAShareInfo[FSA_Count].ServerIP, ref objError))
                                {
                                    m_IFSAShareInfo[FSA_Count].ServerIP = objConnection.GetIPorHost(m_IFSAShareInfo[FSA_Count].ServerIP, ref objError);
                                }
                            }
                            string strForQueryPath = m_IFSAShareInfo[FSA_Count].LogicalPath;
                            if (m_ComponentType == "netapp")
                            {
                                // The server name inside the logical path is swapped for the
                                // address, so the LIKE pattern uses the same host form as
                                // @ServerIP.
                                strForQueryPath = strForQueryPath.Replace(m_IFSAShareInfo[FSA_Count].ServerName, m_IFSAShareInfo[FSA_Count].ServerIP);
                            }

                            // These replacements escape LIKE wildcards. '[' is replaced first so
                            // the brackets added by the next two replacements are not escaped
                            // again. For example, "D:\my_data[1]" becomes "D:\my[_]data[[]1]". The
                            // query then appends a backslash and '%', so only items below the
                            // folder match, not the folder itself.
                            strForQueryPath = strForQueryPath.Replace("[", "[[]");//  ^ & ? ! - # * %
                            strForQueryPath = strForQueryPath.Replace("%", "[%]");
                            strForQueryPath = strForQueryPath.Replace("_", "[_]");


                            // The probes are repeated each pass only while both columns are known
                            // to exist. Once either is missing, the flags change again only
                            // through the invalid-object handler below.
                            if (m_bSensitiveColumnCSExist && m_bSensitiveColumnRLSExist)
                            {
                                m_bSensitiveTableExist = CheckErrorTableExistance("SysazoSensitiveDataInformation");
                                m_bSensitiveColumnCSExist = CheckErrorColumnExistance("tblSysazoReportLogs", "ContentStream");
                                m_bSensitiveColumnRLSExist = CheckErrorColumnExistance("tblSysazoReportLogs", "RiskLevelStream");
                            }

                            string strQuery;

                            // There are three variants. With both log columns and the
                            // sensitive-data table, log values are used and the table fills in
                            // NULLs. With the columns but without the table, only the log columns
                            // are used. Otherwise both values come from the table through a left
                            // join. Each variant reads up to 100 rows for this host above the
                            // share's RecordID, filtered to the eight listed event codes and to
                            // the share's path, in ascending record order.
                            if (m_bSensitiveColumnCSExist && m_bSensitiveColumnRLSExist)
                            {
                                if (m_bSensitiveTableExist)
                                {
                                    strQuery = "SELECT TOP 100 tblSysazoReportLogs.LOG_TIME_STAMP,tblSysazoReportUser.USER_NAME,REPLACE(RIGHT(tblSysazoReportPath.PATH_NAME,CHARINDEX('\',REVERSE(tblSysazoReportPath.PATH_NAME))),'\','') ObjectName,LEFT(tblSysazoReportPath.PATH_NAME,(LEN(tblSysazoReportPath.PATH_NAME)-CHARINDEX('\',REVERSE(tblSysazoReportPath.PATH_NAME)))) ObjectPath,CASE WHEN tblSysazoReportLogs.[ContentStream] IS NULL THEN SysazoSensitiveDataInformation.ContentStream ELSE tblSysazoReportLogs.ContentStream END AS ContentStream,CASE WHEN tblSysazoReportLogs.[RiskLevelStream] IS NULL THEN SysazoSensitiveDataInformation.RiskLevelStream ELSE tblSysazoReportLogs.RiskLevelStream END as RiskLevelStream,REPLACE(tblSysazoReportOperations.OperationTitle ,'(Denied)','') as OperationTitle,tblSysazoReportEventStatus.EventStatusTitle,tblSysazoReportProcess.PROCESS_NAME,tblSysazoReportClientHost.CLIENTHOST_NAME,tblSysazoReportLogs.SECURITY_INFO,tblSysazoReportLogs.EVENT_INFO,tblSysazoReportPath.PATH_NAME,tblSysazoReportLogs.RENAME_PATH,tblSysazoReportLogs.Num FROM tblSysazoReportLogs JOIN tblSysazoReportHost ON tblSysazoReportLogs.HOST_ID=tblSysazoReportHost.HOST_ID JOIN tblSysazoReportUser ON tblSysazoReportLogs.USER_ID=tblSysazoReportUser.USER_ID JOIN tblSysazoReportPath ON tblSysazoReportLogs.PATH_ID=tblSysazoReportPath.PATH_ID JOIN tblSysazoReportProcess ON tblSysazoReportLogs.PROCESS_ID=tblSysazoReportProcess.PROCESS_ID JOIN tblSysazoReportClientHost ON tblSysazoReportLogs.CLIENTHOST_ID=tblSysazoReportClientHost.CLIENTHOST_ID JOIN tblSysazoReportEventStatus ON tblSysazoReportLogs.EVENT_STS = tblSysazoReportEventStatus.EventStatusId JOIN tblSysazoReportOperations ON tblSysazoReportLogs.EVENT_INFO =tblSysazoReportOperations.OperationId LEFT OUTER JOIN SysazoSensitiveDataInformation ON SysazoSensitiveDataInformation.[Record_id] = tblSysazoReportLogs.[Num] WHERE (HOST_NAME = @ServerIP OR HOST_IP = @ServerIP) and (NUM>@RecordID)and (EVENT_INFO='CR' OR EVENT_INFO='MD' OR EVENT_INFO='CRZ' OR EVENT_INFO='MDZ' OR EVENT_INFO='MV' OR EVENT_INFO='MVZ' OR EVENT_INFO='RE' OR EVENT_INFO='REZ')and (PATH_NAME LIKE @QueryPath + N'\\%' OR RENAME_PATH LIKE @QueryPath + N'\\%')ORDER BY NUM ASC";
                                }
                                else
                                {
                                    strQuery = "SELECT TOP 100 tblSysazoReportLogs.LOG_TIME_STAMP,tblSysazoReportUser.USER_NAME,REPLACE(RIGHT(tblSysazoReportPath.PATH_NAME,CHARINDEX('\',REVERSE(tblSysazoReportPath.PATH_NAME))),'\','') ObjectName,LEFT(tblSysazoReportPath.PATH_NAME,(LEN(tblSysazoReportPath.PATH_NAME)-CHARINDEX('\',REVERSE(tblSysazoReportPath.PATH_NAME)))) ObjectPath,tblSysazoReportLogs.ContentStream,tblSysazoReportLogs.RiskLevelStream,REPLACE(tblSysazoReportOperations.OperationTitle ,'(Denied)','') as OperationTitle,tblSysazoReportEventStatus.EventStatusTitle,tblSysazoReportProcess.PROCESS_NAME,tblSysazoReportClientHost.CLIENTHOST_NAME,tblSysazoReportLogs.SECURITY_INFO,tblSysazoReportLogs.EVENT_INFO,tblSysazoReportPath.PATH_NAME,tblSysazoReportLogs.RENAME_PATH,tblSysazoReportLogs.Num FROM tblSysazoReportLogs JOIN tblSysazoReportHost ON tblSysazoReportLogs.HOST_ID=tblSysazoReportHost.HOST_ID JOIN tblSysazoReportUser ON tblSysazoReportLogs.USER_ID=tblSysazoReportUser.USER_ID JOIN tblSysazoReportPath ON tblSysazoReportLogs.PATH_ID=tblSysazoReportPath.PATH_ID JOIN tblSysazoReportProcess ON tblSysazoReportLogs.PROCESS_ID=tblSysazoReportProcess.PROCESS_ID JOIN tblSysazoReportClientHost ON tblSysazoReportLogs.CLIENTHOST_ID=tblSysazoReportClientHost.CLIENTHOST_ID JOIN tblSysazoReportEventStatus ON tblSysazoReportLogs.EVENT_STS = tblSysazoReportEventStatus.EventStatusId JOIN tblSysazoReportOperations ON tblSysazoReportLogs.EVENT_INFO =tblSysazoReportOperations.OperationId WHERE (HOST_NAME = @ServerIP OR HOST_IP = @ServerIP) and (NUM>@RecordID)and (EVENT_INFO='CR' OR EVENT_INFO='MD' OR EVENT_INFO='CRZ' OR EVENT_INFO='MDZ' OR EVENT_INFO='MV' OR EVENT_INFO='MVZ' OR EVENT_INFO='RE' OR EVENT_INFO='REZ')and (PATH_NAME LIKE @QueryPath + N'\\%' OR RENAME_PATH LIKE @QueryPath + N'\\%')ORDER BY NUM ASC";
                                }
                            }
                            else
                            {
                                strQuery = "SELECT TOP 100 tblSysazoReportLogs.LOG_TIME_STAMP,tblSysazoReportUser.USER_NAME,REPLACE(RIGHT(tblSysazoReportPath.PATH_NAME,CHARINDEX('\',REVERSE(tblSysazoReportPath.PATH_NAME))),'\','') ObjectName,LEFT(tblSysazoReportPath.PATH_NAME,(LEN(tblSysazoReportPath.PATH_NAME)-CHARINDEX('\',REVERSE(tblSysazoReportPath.PATH_NAME)))) ObjectPath,SysazoSensitiveDataInformation.[ContentStream],SysazoSensitiveDataInformation.[RiskLevelStream],REPLACE(tblSysazoReportOperations.OperationTitle ,'(Denied)','') as OperationTitle,tblSysazoReportEventStatus.EventStatusTitle,tblSysazoReportProcess.PROCESS_NAME,tblSysazoReportClientHost.CLIENTHOST_NAME,tblSysazoReportLogs.SECURITY_INFO,tblSysazoReportLogs.EVENT_INFO,tblSysazoReportPath.PATH_NAME,tblSysazoReportLogs.RENAME_PATH,tblSysazoReportLogs.Num FROM tblSysazoReportLogs JOIN tblSysazoReportHost ON tblSysazoReportLogs.HOST_ID=tblSysazoReportHost.HOST_ID JOIN tblSysazoReportUser ON tblSysazoReportLogs.USER_ID=tblSysazoReportUser.USER_ID JOIN tblSysazoReportPath ON tblSysazoReportLogs.PATH_ID=tblSysazoReportPath.PATH_ID JOIN tblSysazoReportProcess ON tblSysazoReportLogs.PROCESS_ID=tblSysazoReportProcess.PROCESS_ID JOIN tblSysazoReportClientHost ON tblSysazoReportLogs.CLIENTHOST_ID=tblSysazoReportClientHost.CLIENTHOST_ID JOIN tblSysazoReportEventStatus ON tblSysazoReportLogs.EVENT_STS = tblSysazoReportEventStatus.EventStatusId JOIN tblSysazoReportOperations ON tblSysazoReportLogs.EVENT_INFO =tblSysazoReportOperations.OperationId LEFT OUTER JOIN SysazoSensitiveDataInformation ON SysazoSensitiveDataInformation.[Record_id] = tblSysazoReportLogs.[Num] WHERE (HOST_NAME = @ServerIP OR HOST_IP = @ServerIP) and (NUM>@RecordID)and (EVENT_INFO='CR' OR EVENT_INFO='MD' OR EVENT_INFO='CRZ' OR EVENT_INFO='MDZ' OR EVENT_INFO='MV' OR EVENT_INFO='MVZ' OR EVENT_INFO='RE' OR EVENT_INFO='REZ')and (PATH_NAME LIKE @QueryPath + N'\\%' OR RENAME_PATH LIKE @QueryPath + N'\\%')ORDER BY NUM ASC";
                            }

                            List<FSADataCollection> FileDataList = new List<FSADataCollection>();
                            IEnumerable<FSADataCollection> DataList = null;
                            IEnumerable<FSADataCollection> CombinedDataList = null;
                            try
                            {
                                if (m_FSASqlConnection.State == ConnectionState.Closed)
                                    m_FSASqlConnection.Open();
                                using (SqlCommand cmd = m_FSASqlConnection.CreateCommand())
                                {
                                    cmd.CommandText = strQuery;
                                    // A null server address is sent as an empty string. The values
                                    // go in as parameters, while the query text stays fixed.
                                    cmd.Parameters.AddWithValue("@ServerIP", m_IFSAShareInfo[FSA_Count].ServerIP ?? "");
                                    cmd.Parameters.AddWithValue("@RecordID", m_IFSAShareInfo[FSA_Count].RecordID);
                                    cmd.Parameters.AddWithValue("@QueryPath", strForQueryPath);
                                    using (SqlDataReader reader = cmd.ExecuteReader())
                                    {
                                        while (reader.Read())
                                        {
                                            FSADataCollection ObjFSADataCollection = new FSADataCollection();
                                            // A NULL column reads as an empty string. Each text
                                            // field is therefore "" rather than null.
                                            ObjFSADataCollection.CLIENTHOST_NAME = String.IsNullOrEmpty(reader["CLIENTHOST_NAME"].ToString()) ? "" : reader["CLIENTHOST_NAME"].ToString();
                                            ObjFSADataCollection.ContentStream = String.IsNullOrEmpty(reader["ContentStream"].ToString()) ? "" : reader["ContentStream"].ToString();
                                            ObjFSADataCollection.EVENT_INFO = String.IsNullOrEmpty(reader["EVENT_INFO"].ToString()) ? "" : reader["EVENT_INFO"].ToString();
                                            ObjFSADataCollection.EventStatusTitle = String.IsNullOrEmpty(reader["EventStatusTitle"].ToString()) ? "" : reader["EventStatusTitle"].ToString();

                                            // The timestamp is normalized to the same yyyy-MM-dd
                                            // HH:mm:ss.000 form used for the restart time.
                                            // TryParse overwrites the DateTime.Now start value, so
                                            // an unreadable stamp becomes DateTime.MinValue.
                                            DateTime stTime = DateTime.Now;
                                            ObjFSADataCollection.LOG_TIME_STAMP = String.IsNullOrEmpty(reader["LOG_TIME_STAMP"].ToString()) ? "" : reader["LOG_TIME_STAMP"].ToString();
                                            DateTime.TryParse(ObjFSADataCollection.LOG_TIME_STAMP, out stTime);
                                            ObjFSADataCollection.LOG_TIME_STAMP = stTime.ToString("yyyy") + "-" + stTime.ToString("MM") + "-" +
                                                stTime.ToString("dd") + " " + stTime.ToString("HH") + ":" + stTime.ToString("mm") +
                                                ":" + stTime.ToString("ss") + ".000";

                                            ObjFSADataCollection.OperationTitle = String.IsNullOrEmpty(reader["OperationTitle"].ToString()) ? "" : reader["OperationTitle"].ToString();
                                            ObjFSADataCollection.PATH_NAME = String.IsNullOrEmpty(reader["PATH_NAME"].ToString()) ? "" : reader["PATH_NAME"].ToString();

                                            // At most one known stream suffix is cut from the
                                            // path. The lengths 3, 7, 3 and 10 match ":pi",
                                            // ":lp_ddc", ":ct" and ":DATE_SIZE". For example,
                                            // "X\a.docx:pi" becomes "X\a.docx".
                                            if (ObjFSADataCollection.PATH_NAME.EndsWith(":pi"))
                                            {
                                                ObjFSADataCollection.PATH_NAME = ObjFSADataCollection.PATH_NAME.Substring(0, ObjFSADataCollection.PATH_NAME.Length - 3);
                                            }
                                            else if (ObjFSADataCollection.PATH_NAME.EndsWith(":lp_ddc"))
                                            {
                                                ObjFSADataCollection.PATH_NAME = ObjFSADataCollection.PATH_NAME.Substring(0, ObjFSADataCollection.PATH_NAME.Length - 7);
                                            }
                                            else if (ObjFSADataCollection.PATH_NAME.EndsWith(":ct"))
                                            {
                                                ObjFSADataCollection.PATH_NAME = ObjFSADataCollection.PATH_NAME.Substring(0, ObjFSADataCollection.PATH_NAME.Length - 3);
                                            }
                                            else if (ObjFSADataCollection.PATH_NAME.EndsWith(":DATE_SIZE"))
                                            {
                                                ObjFSADataCollection.PATH_NAME = ObjFSADataCollection.PATH_NAME.Substring(0, ObjFSADataCollection.PATH_NAME.Length - 10);
                                            }
                                            ObjFSADataCollection.PROCESS_NAME = String.IsNullOrEmpty(reader["PROCESS_NAME"].ToString()) ? "" : reader["PROCESS_NAME"].ToString();

                                            // Num must fit in an int. It decides the share's next
                                            // RecordID once the batch is read.
                                            ObjFSADataCollection.Num = Convert.ToInt32(String.IsNullOrEmpty(reader["Num"].ToString()) ? "0" : reader["Num"].ToString());

                                            ObjFSADataCollection.RENAME_PATH = String.IsNullOrEmpty(reader["RENAME_PATH"].ToString()) ? "" : reader["RENAME_PATH"].ToString();
                                            // The rename target gets the same suffix stripping, so
                                            // a move or rename compares and stores the clean
                                            // target path.
                                            if (ObjFSADataCollection.RENAME_PATH.EndsWith(":pi"))
                                            {
                                                ObjFSADataCollection.RENAME_PATH = ObjFSADataCollection.RENAME_PATH.Substring(0, ObjFSADataCollection.RENAME_PATH.Length - 3);
                                            }
                                            else if (ObjFSADataCollection.RENAME_PATH.EndsWith(":lp_ddc"))
                                            {
                                                ObjFSADataCollection.RENAME_PATH = ObjFSADataCollection.RENAME_PATH.Substring(0, ObjFSADataCollection.RENAME_PATH.Length - 7);
                                            }
                                            else if (ObjFSADataCollection.RENAME_PATH.EndsWith(":ct"))
                                            {
                                                ObjFSADataCollection.RENAME_PATH = ObjFSADataCollection.RENAME_PATH.Substring(0, ObjFSADataCollection.RENAME_PATH.Length - 3);
                                            }
                                            else if (ObjFSADataCollection.RENAME_PATH.EndsWith(":DATE_SIZE"))
                                            {
                                                ObjFSADataCollection.RENAME_PATH = ObjFSADataCollection.RENAME_PATH.Substring(0, ObjFSADataCollection.RENAME_PATH.Length - 10);
                                            }

                                            // For moves and renames, the target path replaces
                                            // PATH_NAME only when it lies under the share's
                                            // logical path, compared without case. Otherwise the
                                            // row is skipped. Rows skipped here or by the .tmp
                                            // check below never reach FileDataList, so they do not
                                            // move the share's RecordID forward.
                                            if (ObjFSADataCollection.EVENT_INFO == "MV" || ObjFSADataCollection.EVENT_INFO == "MVZ" || ObjFSADataCollection.EVENT_INFO == "RE" || ObjFSADataCollection.EVENT_INFO == "REZ")
                                            {
                                                if (ObjFSADataCollection.RENAME_PATH.StartsWith(m_IFSAShareInfo[FSA_Count].LogicalPath, StringComparison.OrdinalIgnoreCase))
                                                {
                                                    ObjFSADataCollection.PATH_NAME = ObjFSADataCollection.RENAME_PATH;
                                                }
                                                else
                                                {
                                                    continue;
                                                }
                                            }

                                            if (ObjFSADataCollection.PATH_NAME.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                                            {
                                                continue;
                                            }

                                            // A path with more than one colon keeps its first two
                                            // colon-separated parts, joined by a backslash. A path
                                            // with at most one colon is left unchanged.
                                            string[] streamname = ObjFSADataCollection.PATH_NAME.Split(':');
                                            if (streamname.Count() > 2)
                                            {
                                                ObjFSADataCollection.PATH_NAME = streamname.First() + "\\" + streamname[1];// ADS
                                            }



                                            ObjFSADataCollection.RiskLevelStream = String.IsNullOrEmpty(reader["RiskLevelStream"].ToString()) ? "" : reader["RiskLevelStream"].ToString();

                                            ObjFSADataCollection.USER_NAME = String.IsNullOrEmpty(reader["USER_NAME"].ToString()) ? "" : reader["USER_NAME"].ToString();

                                            // The file's working path swaps the share's logical
                                            // prefix for SharePath with a case-sensitive,
                                            // all-occurrence Replace. UNCPath keeps the log's
                                            // path. The FileInfo built here supplies the Extension
                                            // and Name used by the mask filters. If its
                                            // constructor throws, the rest of the batch is
                                            // abandoned through the catch below.
                                            ObjFSADataCollection.LogicalPath = ObjFSADataCollection.PATH_NAME.Replace(m_IFSAShareInfo[FSA_Count].LogicalPath, m_IFSAShareInfo[FSA_Count].SharePath);
                                            ObjFSADataCollection.UNCPath = ObjFSADataCollection.PATH_NAME;
                                            ObjFSADataCollection.ObjFileInfo = new System.IO.FileInfo(ObjFSADataCollection.LogicalPath);

                                            FileDataList.Add(ObjFSADataCollection);
                                        }
                                    }
                                }
                                // A successful read confirms the FSA database is reachable,
                                // clearing any earlier failure flag.
                                m_bIsFSAMainSQLRunning = true;


                            }
                            catch (Exception ex)
                            {
                                WriteErrorLog("Query " + strQuery, "", m_LogFolderpath, false);
                                WriteErrorLog("Error In Query " + ex.Message, "", m_LogFolderpath, false);

                                // A missing sensitive-data table means the chosen query no longer
                                // fits. Re-probing the flags lets the next pass build a different
                                // variant. Rows read before any failure stay in FileDataList and
                                // are still handled below.
                                if (ex.Message.StartsWith("Invalid object name 'SysazoSensitiveDataInformation'"))
                                {
                                    m_bSensitiveTableExist = CheckErrorTableExistance("SysazoSensitiveDataInformation");
                                    m_bSensitiveColumnCSExist = CheckErrorColumnExistance("tblSysazoReportLogs", "ContentStream");
                                    m_bSensitiveColumnRLSExist = CheckErrorColumnExistance("tblSysazoReportLogs", "RiskLevelStream");
                                }

                                // Any query failure marks the FSA database as down, so the next
                                // pass reconnects before querying again.
                                m_bIsFSAMainSQLRunning = false;
                                UpdateOTFErrorToProfile("Agent unable to connect to File Server database.", ProfileID.ToString());

                            }
                            if (FileDataList.Count() == 0)
                            {
                                WriteErrorLog("If no any changes occure at " + m_IFSAShareInfo[FSA_Count].LogicalPath, "", m_LogFolderpath, false);
                                WriteErrorLog("Share Path : " + m_IFSAShareInfo[FSA_Count].LogicalPath, "", m_LogFolderpath, false);
                                WriteErrorLog("Record ID : " + m_IFSAShareInfo[FSA_Count].RecordID, "", m_LogFolderpath, false);
                                intIdleShareCount++;
                            }
                            else
                            {
                                WriteErrorLog("Total Record Found  : " + FileDataList.Count().ToString() + " at Share " + m_IFSAShareInfo[FSA_Count].LogicalPath, "", m_LogFolderpath, false);
                                bIsAnyDataFound = true;
                                // The share's RecordID moves to the last row's Num before scanning
                                // starts, so scan failures below do not roll it back. Rows are
                                // ordered by ascending Num, so more than 100 new rows are read in
                                // later passes, 100 at a time.
                                m_IFSAShareInfo[FSA_Count].RecordID = FileDataList.Last().Num;
                                // Only one number is kept for all shares. It holds the last Num of
                                // the most recent share that returned rows, and it is what the
                                // stamp file stores.
                                intTopRecordId = FileDataList.Last().Num;
                                DataList = FileDataList;
                                try
                                {
                                    #region "Filter String in Popup"
                                    // The filters are lazy LINQ queries evaluated inside
                                    // GetSensitive. In include mode, a file passes if its
                                    // extension is listed or if its whole name equals a wildcard
                                    // mask, compared without case by Contains rather than by
                                    // pattern matching. In exclude mode, both tests must fail for
                                    // a file to pass.
                                    if (ObjProfile.FileMask.Mode == "Include Selected")
                                    {
                                        CombinedDataList = FileDataList.Where(@file => IncludeFileExtention.Contains(@file.ObjFileInfo.Extension, StringComparer.OrdinalIgnoreCase));

                                        DataList = CombinedDataList.Concat(FileDataList.Where(@file => IncludeWildCard.Contains(@file.ObjFileInfo.Name, StringComparer.OrdinalIgnoreCase)));
                                    }
                                    else if (ObjProfile.FileMask.Mode == "Exclude Selected")
                                    {
                                        CombinedDataList = FileDataList.Where(@file => !ExcludeFileExtention.Contains(@file.ObjFileInfo.Extension, StringComparer.OrdinalIgnoreCase));

                                        DataList = CombinedDataList.Where(@file => !ExcludeWildCard.Contains(@file.ObjFileInfo.Name, StringComparer.OrdinalIgnoreCase));
                                    }
                                    else
                                    {
                                        DataList = FileDataList;
                                    }
                                    #endregion
                                    if (DataList != null)
                                    {
                                        // With OCR on, files whose extensions are not in the OCR
                                        // image list are scanned first with THREADCOUNT at 20. OCR
                                        // image files are then scanned with THREADCOUNT at 1.
                                        // THREADCOUNT is set before each call.
                                        if (m_bOCREnable)
                                        {
                                            THREADCOUNT = 20;
                                            IEnumerable<FSADataCollection> TextDataList = DataList.Where(@file => !OCRImageFileExtention.Contains(@file.ObjFileInfo.Extension, StringComparer.OrdinalIgnoreCase));
                                            GetSensitive(ObjProfile, TextDataList, RegularPatternCollection, ExactPatternCollection, CaseSensitivePatternCollection, m_IFSAShareInfo[FSA_Count].ServerIP, ProfileID, true);
                                            THREADCOUNT = 1;
                                            IEnumerable<FSADataCollection> ImageDataList = DataList.Where(@file => OCRImageFileExtention.Contains(@file.ObjFileInfo.Extension, StringComparer.OrdinalIgnoreCase));
                                            GetSensitive(ObjProfile, ImageDataList, RegularPatternCollection, ExactPatternCollection, CaseSensitivePatternCollection, m_IFSAShareInfo[FSA_Count].ServerIP, ProfileID, true);
                                        }
                                        else
                                        {
                                            // Without OCR, files with extensions in the image list
                                            // are dropped from the batch entirely, and THREADCOUNT
                                            // stays at 20.
                                            THREADCOUNT = 20;
                                            IEnumerable<FSADataCollection> TextDataList = DataList.Where(@file => !ImageFileExtention.Contains(@file.ObjFileInfo.Extension, StringComparer.OrdinalIgnoreCase));
                                            GetSensitive(ObjProfile, TextDataList, RegularPatternCollection, ExactPatternCollection, CaseSensitivePatternCollection, m_IFSAShareInfo[FSA_Count].ServerIP, ProfileID, true);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    WriteErrorLog(ex.Message, "", m_LogFolderpath, false);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteErrorLog(ex.Message, "", m_LogFolderpath, false);
                        }
                    }

                    // A full collection runs only after a pass that read data, to release memory
                    // from that batch.
                    if (bIsAnyDataFound)
                    {
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }


                    // Entries collected in FailedFiles get one retry per pass with an empty server
                    // address and the last flag false. The list is replaced with a new empty one
                    // right after the retry, whatever its outcome.
                    if (FailedFiles.Count > 0)
                    {
                        WriteErrorLog("Failed File Process : ", "", m_LogFolderpath, false);
                        GetSensitive(ObjProfile, FailedFiles, RegularPatternCollection, ExactPatternCollection, CaseSensitivePatternCollection, "", ProfileID, false);
                    }
                    FailedFiles = new List<FSADataCollection>();
                    // New failed rows are merged into the pending batch. The merged copy becomes
                    // m_TempFailedDataTable, and the working table is cleared for the next pass.
                    // If the bulk insert and the SQLite insert both fail, the rows stay pending
                    // and are merged into the next pass's batch.
                    m_FailedDataTable.Merge(m_TempFailedDataTable);
                    m_TempFailedDataTable = m_FailedDataTable.Copy();
                    m_FailedDataTable.Clear();
                    if (m_TempFailedDataTable.Rows.Count > 0)
                    {
                        if (!BulkErrorInfoInsertInMainDB(m_TempFailedDataTable))
                        {
                            if (InsertRowInSQLite(m_TempFailedDataTable))
                            {
                                m_TempFailedDataTable.Clear();
                            }
                        }
                    }
                    #region Commit SQLite Database
                    // Commit and reopen happen in this order, so a transaction is always open for
                    // the next pass's SQLite writes.
                    ObjSQLiteHelper.CommitTransaction();
                    ObjSQLiteHelper.BeginTransaction();
                    #endregion
                    // Stored rows are pushed to the central database every pass while it is
                    // reachable, whether or not the transfer thread exists.
                    if(m_bIsCentralMainSQLRunning)
                    {
                        InsertDataSQLiteToMainDB(0, 1000);
                    }

                    // The stamp is deleted and rewritten, so the file only ever holds one number.
                    // On a pass with no new rows, it keeps the previous intTopRecordId, or the
                    // startup value.
                    if (m_bIsThreadRunning)
                    {
                        if (m_IFSAShareInfo.Count() > 0)
                        {
                            if (String.IsNullOrEmpty(m_ProfileFolderpath))
                            {
                                string AssemblyPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                                m_ProfileFolderpath = AssemblyPath.TrimEnd('\\') + "\\Profiles";
                            }
                            if (!Directory.Exists(m_ProfileFolderpath))
                            {
                                Directory.CreateDirectory(m_ProfileFolderpath);
                            }
                            if (File.Exists(m_ProfileFolderpath + m_RecordStamp))
                            {
                                File.Delete(m_ProfileFolderpath + m_RecordStamp);
                            }
                            File.AppendAllText(m_ProfileFolderpath + m_RecordStamp, intTopRecordId.ToString());
                        }
                    }
                    // The one-minute wait happens only when every share returned nothing. If one
                    // share had data or was skipped by an error, the next pass starts at once.
                    if (intIdleShareCount == m_IFSAShareInfo.Count())
                    {
                        WriteErrorLog("If no any changes occure at any Share of FSA then we wait for 1 minute", "", m_LogFolderpath, false);
                        System.Threading.Thread.Sleep(60000);
                    }
                    Dispose();
                }
                // A normal stop deletes the stamp, so the next start goes back to the query-based
                // starting record. An exception raised in the loop outside the per-share try jumps
                // to the outer catch and skips these cleanup steps.
                WriteErrorLog("End of While Loop ->  m_bIsThreadRunning : " + m_bIsThreadRunning, "", m_LogFolderpath, false);
                if (File.Exists(m_ProfileFolderpath + m_RecordStamp))
                {
                    File.Delete(m_ProfileFolderpath + m_RecordStamp);
                }
                if (tSQLiteToMainDB != null && tSQLiteToMainDB.IsAlive)
                {
                    tSQLiteToMainDB.Abort();
                }
                ObjSQLiteHelper.CloseConnection();
                WriteErrorLog("Real Time Classification End : ", "", m_LogFolderpath, false);
                WriteErrorLog("", "", m_LogFolderpath, false);
                if (m_CentralSqlConnection != null)
                {
                    m_CentralSqlConnection.Close();
                }
            }
            catch (Exception ex)
            {
                // Taking and releasing the lock at once waits until any code currently holding
                // Locker_FailedFilesCount is done, before the error is logged.
                lock (Locker_FailedFilesCount)
                {
                }
                WriteErrorLog("StartRealTimeServer Error: " + ex.Message, "", m_LogFolderpath, false);
                // The message is kept in ErrorString for the caller, and false is returned.
                ErrorString = ex.Message;
                Return = false;
            }
            return Return;
        }
    }
}
