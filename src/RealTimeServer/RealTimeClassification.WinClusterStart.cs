/*
 * Runs the real-time classification loop for a clustered Windows file server profile. It first
 * prepares folders, the central SQL connection and a local SQLite store. It turns the profile's
 * file masks and templates into extension lists and three pattern collections. It builds one share
 * entry for each pair of share folder and cluster node, with a starting record number taken from
 * the file server's audit log or from a per-profile record stamp file. It then polls that log in
 * batches of 100 until m_bIsThreadRunning turns false. Each batch is filtered and handed to
 * GetSensitive, and the shared fields carry connections, failed rows and progress between passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;

namespace RealTimeServer
{
    using SysazoDDCPro;
    using System.Data;
    using System.Text.RegularExpressions;
    using System.IO;
    using DataAccessLayer;
    using DistributionServer;
    using System.Reflection;
    using XMLManager;
    using System.Threading;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using System.Collections;
    using System.Drawing.Imaging;
    using System.Drawing;
    using Tesseract;
    using System.Management;
    using System.Data.SQLite;
    using System.Collections.Concurrent;
    using EPocalipse.IFilter;
    using System.Security.Cryptography;

    public partial class RealTimeClassification
    {
        /// <summary>
        /// This method is used for start Real Time classification
        /// </summary>
        /// <param name="ObjProfile"></param>
        /// <param name="p_FSADBInfo"></param>
        /// <param name="pFileServerCollection"></param>
        /// <param name="ProfileID"></param>
        /// <returns></returns>
        public bool StartWinClusterRealTimeServer(XMLManager.Profile ObjProfile, List<DatabaseInfo> p_FSADBInfo, List<String> pFileServerCollection, int ProfileID = 0)
        {
            // Blocks the caller until m_bIsThreadRunning becomes false, then returns true; inside
            // the outer try, any exception ends the run with ErrorString set and false returned.
            // The steps before the try run unguarded, so a missing component or an empty
            // p_FSADBInfo for a non-cluster profile throws straight to the caller.
            WriteParameters(ObjProfile);

            m_ProfileID = ProfileID;
            // An empty Component leaves m_ComponentType at whatever value it already held, so the
            // lower-cased comparisons below rely on it having been set earlier.
            if (!string.IsNullOrEmpty(ObjProfile.Dataset.Component))
            {
                // Get Dataset Component 
                m_ComponentType = ObjProfile.Dataset.Component.ToLower();
            }
            // Only non-cluster profiles keep a single file server database here; the cluster path
            // below opens each entry of p_FSADBInfo in turn instead.
            if ("wincluster" != m_ComponentType)
            {
                // To Get DB SQl Create Its Instanc
                m_FSADBInfo = p_FSADBInfo[0];
            }
            // Stays true unless the outer catch runs, so a normal shutdown of the polling loop
            // reports success.
            bool ReturnValue = true;

            try
            {
                // The folder of the running assembly is the base for the tessdata, SQLite,
                // Profiles, Logs and cache folders and for dbinfo.dat.
                m_DllFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                TessDataPath = m_DllFolderPath + @"\tessdata";

                // The wildcard lists hold mask entries as they were typed, while the extension
                // lists hold normalised entries with a leading dot; both feed the filters applied
                // to each batch.
                List<string> IncludeWildCard = new List<string>();
                List<string> ExcludeWildCard = new List<string>();
                List<string> IncludeFileExtention = new List<string>();
                List<string> ExcludeFileExtention = new List<string>();

                // Patterns are split by their Type into regular expressions, case-sensitive
                // strings and everything else, and all three lists are passed to GetSensitive
                // together.
                List<Pattern> RegularPatternCollection = new List<Pattern>();
                List<Pattern> CaseSensitivePatternCollection = new List<Pattern>();
                List<Pattern> ExactPatternCollection = new List<Pattern>();
                // Acts as the size limit when the profile's FileSizeLimit is zero; otherwise it is
                // replaced by the profile value converted to bytes.
                UInt64 iFileSizeLimit = 99999999999999;
                m_ProfileName = ObjProfile.Name;
                Thread tSQLiteToMainDB = null;
                // Both names begin with a backslash because they are appended directly to
                // m_ProfileFolderpath to form full paths.
                m_RecordStamp = "\\" + m_ProfileName + "_RecordStamp.txt";
                m_FSADBChange = "\\" + m_ProfileName + "FSADBChange";
                // Holds the Num last read from the log, either from the startup query or from the
                // last row of a batch.
                int intTopRecordId = 0;
                // Bound to @TimeStamp when m_bFSADBChange selects the timestamp-based startup
                // query.
                string strStartTime = "";
                // These flags are recomputed for every share on every pass, because they decide
                // which of the three log queries is built.
                m_bSensitiveTableExist = false;
                m_bSensitiveColumnCSExist = false;
                m_bSensitiveColumnRLSExist = false;
                // Failures during this setup are logged and swallowed, so the method goes on with
                // the central database marked as not running.
                try
                {
                    WriteErrorLog("Real Time Classification Start : ", "", m_LogFolderpath);
                    WriteErrorLog("Profile ID : " + ProfileID.ToString(), "", m_LogFolderpath);
                    WriteErrorLog("Component Type : " + m_ComponentType.ToString(), "", m_LogFolderpath);
                    WriteErrorLog("DistributedClassifier : " + ObjProfile.DistributedClassifier, "", m_LogFolderpath);

                    // When no folder was configured, Profiles and the cache folder default to
                    // subfolders of the assembly folder; the cache folder is created if missing.
                    if (String.IsNullOrEmpty(m_ProfileFolderpath))
                    {
                        string filePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                        m_ProfileFolderpath = filePath.TrimEnd('\\') + @"\Profiles";
                    }
                    if (String.IsNullOrEmpty(m_CacheFolderPath))
                    {
                        string filePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                        m_CacheFolderPath = filePath.TrimEnd('\\') + @"\DDCModule\cache";
                        if (!Directory.Exists(m_CacheFolderPath))
                        {
                            Directory.CreateDirectory(m_CacheFolderPath);
                        }
                    }

                    ///////////////// ADD COLUMN FAILED DATA Table IN CENTRALDB ///////////////
                    CreateColumnInFailedDataTable();
                    ///////////////// ADD COLUMN SysazoDataSenstiveInformation IN CENTRALDB ///////////////
                    CreateColumnInRealTimeDataTable();

                    ///////////////////////// Central DB Connection /////////////////////////////////
                    var IsCentralInfoFound = ReadCentralDBInfo(m_DllFolderPath + @"\dbinfo.dat");
                    // The central database counts as running only if dbinfo.dat was read, the
                    // connection opened and the error table was found; any single failure leaves
                    // the flag false, and the main loop retries all three.
                    bool bIsConnectionSuccess = MakeSQLConnectionCentralDB(m_CentralDBInfo);
                    bool bIsErrorTableFound = CheckErrorTableExistance();
                    if (IsCentralInfoFound && bIsConnectionSuccess && bIsErrorTableFound)
                    {
                        m_bIsCentralMainSQLRunning = true;
                    }
                    else
                    {
                        m_bIsCentralMainSQLRunning = false;
                    }
                    WriteErrorLog("Central SQL Running : " + m_bIsCentralMainSQLRunning.ToString(), "", m_LogFolderpath);
                    WriteErrorLog("FSA SQL Running : " + m_bIsFSAMainSQLRunning.ToString(), "", m_LogFolderpath);


                    // The SQLite store that buffers rows while the central database is unreachable
                    // lives in a SQLite folder beside the assembly, created on first use.
                    string SQLiteFolder = m_DllFolderPath + @"\SQLite";
                    if (!System.IO.Directory.Exists(SQLiteFolder))
                    {
                        System.IO.Directory.CreateDirectory(SQLiteFolder);
                    }

                    /////////////////////////// SQlite Connection  //////////////////////////////
                    ErrorDetail ObjError = new ErrorDetail();
                    WriteErrorLog("Enter CreateDataBase : " + m_bIsCentralMainSQLRunning.ToString(), "", m_LogFolderpath);

                    // The SQLite database is named after the profile, and success is reported
                    // through ObjError instead of an exception.
                    ObjSQLiteHelper.CreateDataBase(SQLiteFolder, ObjProfile.Name, ref ObjError);

                    WriteErrorLog("Exist CreateDataBase : " + m_bIsCentralMainSQLRunning.ToString(), "", m_LogFolderpath);

                    if (ObjError.bIsSuccess)
                    {
                        // Without the background transfer thread, rows left in SQLite from an
                        // earlier run are pushed to the central database once here, with arguments
                        // 0 and 1000, provided it is reachable.
                        if (!m_bSQLiteToMainDB)
                        {
                            if (m_bIsCentralMainSQLRunning == true)
                            {
                                InsertDataSQLiteToMainDB(0, 1000);
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    WriteErrorLog("StartWinClusterRealTimeServer Initialization : " + ex.Message, "", m_LogFolderpath);
                }

                // Opens the first SQLite transaction; each pass of the polling loop commits it and
                // opens the next, so local writes are grouped per pass.
                ObjSQLiteHelper.BeginTransaction();


                // When m_bSQLiteToMainDB is set, SQLiteToMainDB runs on its own thread for the
                // whole run and is aborted after the loop ends.
                if (m_bSQLiteToMainDB)
                {
                    tSQLiteToMainDB = new Thread(SQLiteToMainDB);
                    tSQLiteToMainDB.Start();
                    WriteErrorLog("tSQLiteToMainDB : " + tSQLiteToMainDB.IsBackground.ToString(), "", m_LogFolderpath);
                    WriteErrorLog("tSQLiteToMainDB.Start() : ", "", m_LogFolderpath);
                    tSQLiteToMainDB.IsBackground = true;
                }



                // convert unsigned long long to ulong 
                if (ObjProfile.FileMask.FileSizeLimit != 0)
                {
                    iFileSizeLimit = (UInt64)(ObjProfile.FileMask.FileSizeLimit * 1024);
                    // To Convert KB to Byte
                }
                // A ShowRegexCount of 1 sets bIsGetAllCount; any other value leaves it as it was.
                if (ObjProfile.ShowRegexCount == 1)
                {
                    bIsGetAllCount = true;
                }


                // The log folder falls back to Logs beside the assembly and is created if missing;
                // log calls made earlier in this method use whatever value it held then.
                if (string.IsNullOrEmpty(m_LogFolderpath))
                {

                    m_LogFolderpath = m_DllFolderPath.TrimEnd('\\') + @"\Logs";
                }
                if (!Directory.Exists(m_LogFolderpath))
                    Directory.CreateDirectory(m_LogFolderpath);
                WriteErrorLog("File Size in Byte : " + iFileSizeLimit.ToString(), "", m_LogFolderpath);
                // Mode is compared exactly with "Include Selected" and "Exclude Selected"; any
                // other text applies no file mask to the batches.
                if (ObjProfile.FileMask.Mode == "Include Selected")
                {
                    // In include mode, duplicate and blank mask entries are removed first, so each
                    // extension appears once.
                    ObjProfile.FileMask.Masks.FileTypes = ObjProfile.FileMask.Masks.FileTypes.Distinct().Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
                    // Add Only Wild Card as Specific file
                    IncludeWildCard = ObjProfile.FileMask.Masks.FileTypes.FindAll(CheckForWildCard);
                    // Each mask entry is normalised to a dotted extension that matches
                    // FileInfo.Extension: "*.docx" becomes ".docx", ".pdf" stays ".pdf", and "txt"
                    // becomes ".txt".
                    for (int i = 0; i < ObjProfile.FileMask.Masks.FileTypes.Count(); i++)
                    {
                        if (ObjProfile.FileMask.Masks.FileTypes[i].StartsWith("*."))
                        {
                            IncludeFileExtention.Add(ObjProfile.FileMask.Masks.FileTypes[i].TrimStart('*'));
                        }
                        else if (ObjProfile.FileMask.Masks.FileTypes[i].StartsWith("."))
                        {
                            IncludeFileExtention.Add(ObjProfile.FileMask.Masks.FileTypes[i]);
                        }
                        else
                        {
                            IncludeFileExtention.Add("." + ObjProfile.FileMask.Masks.FileTypes[i]);
                        }
                    }
                    // Except removes extension entries whose text equals an entry that
                    // CheckForWildCard selected; entries the loop rewrote no longer equal their
                    // source text.
                    IncludeFileExtention = IncludeFileExtention.Except(IncludeWildCard).ToList();
                }
                else if (ObjProfile.FileMask.Mode == "Exclude Selected")
                {
                    // Add Only Wild Card as Specific file
                    ExcludeWildCard = ObjProfile.FileMask.Masks.FileTypes.FindAll(CheckForWildCard);
                    // Exclude mode builds its extension list the same way as include mode, but
                    // without the distinct and blank-entry cleanup.
                    for (int i = 0; i < ObjProfile.FileMask.Masks.FileTypes.Count(); i++)
                    {
                        if (ObjProfile.FileMask.Masks.FileTypes[i].StartsWith("*."))
                        {
                            ExcludeFileExtention.Add(ObjProfile.FileMask.Masks.FileTypes[i].TrimStart('*'));
                        }
                        else if (ObjProfile.FileMask.Masks.FileTypes[i].StartsWith("."))
                        {
                            ExcludeFileExtention.Add(ObjProfile.FileMask.Masks.FileTypes[i]);
                        }
                        else
                        {
                            ExcludeFileExtention.Add("." + ObjProfile.FileMask.Masks.FileTypes[i]);
                        }
                    }
                    ExcludeFileExtention = ExcludeFileExtention.Except(ExcludeWildCard).ToList();
                }
                // Records pattern names already processed across all templates, so a pattern
                // shared by several templates is decrypted, rewritten and collected only once.
                List<string> SensitivePatternIds = new List<string>();
                CommonTask ObjCommonTask = new CommonTask();
                // The AES key and IV are decoded from fixed Base64 text and used for every pattern
                // whose SearchType is "Default".
                byte[] KeyBytes = Convert.FromBase64String("Dv8mjSw3JJw2WzEAI9JCLiVkFVyo/rYIWOg0h9Wj21s=");
                byte[] IVBytes = Convert.FromBase64String("6ASWtvIKdzsXN5p1XCDVSg==");
                using (AesCryptoServiceProvider provider = new AesCryptoServiceProvider())
                {
                    if (ObjProfile.Templates != null)
                    {
                        // Each template gets a TempVsPattern that lists the names of all its
                        // patterns, including names already collected for an earlier template; the
                        // lists are appended to mappedList.
                        for (int t = 0; t < ObjProfile.Templates.TemplateList.Count(); t++)
                        {
                            TempVsPattern temp = new TempVsPattern();
                            temp.Temp = ObjProfile.Templates.TemplateList[t].Name;
                            temp.Pattern = new List<string>();
                            if (ObjProfile.Templates.TemplateList[t].Tags != null)
                            {
                                for (int tagid = 0; tagid < ObjProfile.Templates.TemplateList[t].Tags.TagList.Count(); tagid++)
                                {
                                    if (ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns != null)
                                    {
                                        for (int p = 0; p < ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList.Count(); p++)
                                        {
                                            // The per-template list and the global name list are
                                            // checked separately, so a repeated name is still
                                            // recorded under each template that uses it.
                                            if (!temp.Pattern.Contains(ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].Name))
                                                temp.Pattern.Add(ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].Name);
                                            if (!SensitivePatternIds.Contains(ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].Name))
                                            {
                                                byte[] CipherBytes = null;
                                                SensitivePatternIds.Add(ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].Name);
                                                // The pattern objects inside ObjProfile are
                                                // rewritten in place, so afterwards the profile
                                                // holds the decrypted and word-bounded SearchFor
                                                // text.
                                                if (ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].Type == "Regular Expression")
                                                {
                                                    // Only "Default" patterns carry Base64 ciphertext
                                                    // that is decrypted; other search types are taken as
                                                    // plain text.
                                                    if (ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].SearchType == "Default")
                                                    {
                                                        CipherBytes = Convert.FromBase64String(ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].SearchFor);
                                                        ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].SearchFor = ObjCommonTask.DecryptStringFromBytes_Aes(CipherBytes, KeyBytes, IVBytes);
                                                    }
                                                    // A leading ^ or $ is removed and replaced by a word
                                                    // boundary; for example "^\d{3}$" ends up as
                                                    // "\b\d{3}\b" after this step and the
                                                    // trailing-anchor step below.
                                                    if (ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].SearchFor.StartsWith("^") || ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].SearchFor.StartsWith("$"))
                                                    {
                                                        ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].SearchFor = ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].SearchFor.TrimStart('^');
                                                        ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].SearchFor = ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].SearchFor.TrimStart('$');
                                                        ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].SearchFor = @"\b" + ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].SearchFor;

                                                    }
                                                    // The same swap at the end of the expression: a
                                                    // trailing ^ or $ is trimmed and \b appended.
                                                    if (ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].SearchFor.EndsWith("^") || ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].SearchFor.EndsWith("$"))
                                                    {
                                                        ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].SearchFor = ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].SearchFor.TrimEnd('^');
                                                        ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].SearchFor = ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].SearchFor.TrimEnd('$');
                                                        ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].SearchFor = ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].SearchFor + @"\b";
                                                    }

                                                    RegularPatternCollection.Add(ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p]);
                                                }
                                                else if (ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].Type == "Case Sensitive String")
                                                {
                                                    if (ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].SearchType == "Default")
                                                    {
                                                        CipherBytes = Convert.FromBase64String(ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].SearchFor);
                                                        ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].SearchFor = ObjCommonTask.DecryptStringFromBytes_Aes(CipherBytes, KeyBytes, IVBytes);
                                                    }
                                                    // Case-sensitive strings are wrapped in word
                                                    // boundaries, so "secret" becomes "\bsecret\b" and
                                                    // does not match inside a longer word.
                                                    ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].SearchFor = @"\b" + ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].SearchFor + @"\b";

                                                    CaseSensitivePatternCollection.Add(ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p]);
                                                }
                                                else
                                                {
                                                    // Any Type other than the two checked above is
                                                    // treated as an exact string and gets the same
                                                    // word-boundary wrapping.
                                                    if (ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].SearchType == "Default")
                                                    {
                                                        CipherBytes = Convert.FromBase64String(ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].SearchFor);
                                                        ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].SearchFor = ObjCommonTask.DecryptStringFromBytes_Aes(CipherBytes, KeyBytes, IVBytes);
                                                    }
                                                    ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].SearchFor = @"\b" + ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p].SearchFor + @"\b";

                                                    ExactPatternCollection.Add(ObjProfile.Templates.TemplateList[t].Tags.TagList[tagid].Patterns.PatternList[p]);


                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            mappedList.Add(temp);
                        }

                    }
                }

                // The dataset password is decrypted once and stored on every share entry for logon
                // and share connection.
                string password = SysazoDDCPro.SysazoEncryption.DecryptString(ObjProfile.Dataset.Password);

                // Share entries are built only for cluster profiles; other component types reach
                // the polling loop with whatever m_IFSAShareInfo already holds.
                if (m_ComponentType == "wincluster")
                {
                    // Share information is looked up on the first share folder's server; when none
                    // comes back, a temporary connection is made with the dataset credentials and
                    // the lookup is retried.
                    GetWinClusterShareInfo(ObjProfile.Dataset.Sharefolders[0].Server);

                    // To Impersonate User for Increase the Connection 
                    if (m_WinClusterShareInfo.Count() == 0)
                    {
                        MakeTempConnection(ObjProfile.Dataset.Sharefolders[0].Server
                            , ObjProfile.Dataset.Username, password);
                        GetWinClusterShareInfo(ObjProfile.Dataset.Sharefolders[0].Server);
                    }

                    //// To get Latest Record with Regard to Previous Data 
                    for (int i = 0; i < ObjProfile.Dataset.Sharefolders.Count(); i++)
                    {
                        int j = 0;
                        for ( ; j < p_FSADBInfo.Count(); j++)
                        {
                            // The shared connection is disposed and reopened against the j-th
                            // node's database before its starting record is read.
                            m_FSASqlConnection.Dispose();
                            MakeSQLConnectionToFSADB(p_FSADBInfo[j]);
                            m_FileServer = ObjProfile.Dataset.Sharefolders[i].Server;

                            FSAShareInfo ObjFSAShareInfo = new FSAShareInfo();
                            ObjFSAShareInfo.FSADBInfo = p_FSADBInfo[j];

                            // ClusterName always comes from the first share folder, whichever
                            // share this entry is for.
                            ObjFSAShareInfo.ClusterName = ObjProfile.Dataset.Sharefolders[0].Server;
                            ObjFSAShareInfo.DomainNameWithUserName = ObjProfile.Dataset.Username;
                            ObjFSAShareInfo.Password = password;
                            
                            // Both branches are inside the cluster branch, so the component check
                            // is always true here and the logical path comes from
                            // GetLogicalPathFromSharePath in either case.
                            if (ObjProfile.Dataset.Sharefolders[i].FolderPath.StartsWith(@"\\")) // For Virutal 
                            {
                                if (m_ComponentType == "wincluster")
                                {
                                    ObjFSAShareInfo.LogicalPath = GetLogicalPathFromSharePath(ObjProfile.Dataset.Sharefolders[i].FolderPath);
                                }
                                ObjFSAShareInfo.SharePath = ObjProfile.Dataset.Sharefolders[i].FolderPath;
                            }
                            else // For Actual
                            {
                                if (m_ComponentType == "wincluster")
                                {
                                    ObjFSAShareInfo.LogicalPath = GetLogicalPathFromSharePath(ObjProfile.Dataset.Sharefolders[i].FolderPath);
                                }
                                ObjFSAShareInfo.SharePath = @"\\" + ObjProfile.Dataset.Sharefolders[i].Server + @"\" + ObjProfile.Dataset.Sharefolders[i].FolderPath;
                            }
                            ObjFSAShareInfo.ServerIP = ObjProfile.Dataset.Sharefolders[i].Server;
                            ObjFSAShareInfo.ClusterNodeIP = pFileServerCollection[j];
                            ObjFSAShareInfo.ServerName = ObjProfile.Dataset.Sharefolders[i].Server;
                            // This assignment replaces the SharePath set just above, so every
                            // entry ends up holding the folder path exactly as configured; that
                            // value keys the record stamp file and replaces the logical path when
                            // files are opened.
                            ObjFSAShareInfo.SharePath = ObjProfile.Dataset.Sharefolders[i].FolderPath;

                            try
                            {
                                string sqlquery = "";

                                // Without the m_bFSADBChange flag, the start point is the smallest
                                // Num logged within five minutes of the newest log row; for
                                // example, if the newest row is at 10:00, polling resumes from the
                                // first row after 09:55.
                                if (m_bFSADBChange)
                                {
                                    sqlquery = "select  MIN(Num) as Num from tblSysazoReportLogs where LOG_TIME_STAMP >= @TimeStamp ";
                                }
                                else
                                {
                                    sqlquery += "Declare @Start nvarchar(560)\r\n";
                                    sqlquery += "Declare @MinusFiveMin nvarchar(560)\r\n";
                                    sqlquery += "Set @Start = (select [LOG_TIME_STAMP] from [tblSysazoReportLogs] where num = (Select MAX(NUM) from [tblSysazoReportLogs]) )\r\n";
                                    sqlquery += "Set @MinusFiveMin = (Select DATEADD(MINUTE,-5,@Start) )\r\n";
                                    sqlquery += "Select Min(Num) as Num from [tblSysazoReportLogs] where LOG_TIME_STAMP > @MinusFiveMin";

                                }

                                // The connection is opened only if closed, because
                                // MakeSQLConnectionToFSADB may already have opened it.
                                if (m_FSASqlConnection.State == ConnectionState.Closed)
                                    m_FSASqlConnection.Open();
                                using (var cmd = m_FSASqlConnection.CreateCommand())
                                {
                                    cmd.CommandText = sqlquery;
                                    if (m_bFSADBChange)
                                        cmd.Parameters.AddWithValue("@TimeStamp", strStartTime);

                                    using (var reader = cmd.ExecuteReader())
                                    {
                                        if (reader.HasRows)
                                        {
                                            if (reader.Read())
                                            {
                                                // A NULL minimum, as happens on an empty log,
                                                // becomes 0, so polling starts from the beginning of
                                                // the table; a successful read also clears the error
                                                // recorded on the profile.
                                                ObjFSAShareInfo.RecordID = Convert.ToInt32(string.IsNullOrEmpty(reader["Num"].ToString()) ? "0" : reader["Num"].ToString());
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
                                // If the report logs table does not exist yet while the service is
                                // running, the method waits 6 seconds and hands over to
                                // StartRealTimeServer with the first database, returning that
                                // method's result.
                                if (ex.Message.Contains("Invalid object name 'tblSysazoReportLogs'.") && m_bIsThreadRunning)
                                {
                                    WriteErrorLog("Exception in Get Top Record Id: " + ex.Message, "", m_LogFolderpath);
                                    Thread.Sleep(6000);
                                    return StartRealTimeServer(ObjProfile, p_FSADBInfo[0], ProfileID);
                                }
                                // Any other failure marks the file server database as down,
                                // records the error on the profile, and starts this entry from
                                // record 0.
                                m_bIsFSAMainSQLRunning = false;
                                WriteErrorLog("Agent unable to connect to File Server database. : " + ex.Message, "", m_LogFolderpath);
                                UpdateOTFErrorToProfile("Agent unable to connect to File Server database.", ProfileID.ToString());
                                ObjFSAShareInfo.RecordID = 0;
                            }
                            m_IFSAShareInfo.Add(ObjFSAShareInfo);
                            WriteErrorLog("RecordID : " + ObjFSAShareInfo.RecordID, "", m_LogFolderpath);
                            WriteErrorLog("FSAShare Count : " + m_IFSAShareInfo.Count().ToString(), "", m_LogFolderpath);

                            if (String.IsNullOrEmpty(m_ProfileFolderpath))
                            {
                                string filePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                                m_ProfileFolderpath = filePath.TrimEnd('\\') + @"\Profiles";
                            }
                            // The record stamp file has one line per entry in the form
                            // RecordID<LEP_SEP>ClusterNodeIP+SharePath, and a matching line
                            // overrides the start record read from the database.
                            if (System.IO.File.Exists(m_ProfileFolderpath + m_RecordStamp))
                            {
                                var lines = System.IO.File.ReadAllText(m_ProfileFolderpath + m_RecordStamp).Trim();
                                var lineList = Regex.Split(lines, Environment.NewLine);

                                for (int k = 0; k < lineList.Count(); k++)
                                {
                                    if (lineList[k] != "")
                                    {
                                        // The key after the last separator is compared with the
                                        // node and share path joined with no separator, the same
                                        // way the loop writes them.
                                        var clustersharename = Regex.Split(lineList[k], "<LEP_SEP>").Last();
                                        for (int l = 0; l < m_IFSAShareInfo.Count(); l++)
                                        {
                                            if (clustersharename == m_IFSAShareInfo[l].ClusterNodeIP + m_IFSAShareInfo[l].SharePath)
                                            {
                                                m_IFSAShareInfo[l].RecordID = Convert.ToInt32(Regex.Split(lineList[k], "<LEP_SEP>").First());
                                                WriteErrorLog("ClusterNode and Share Name : " + clustersharename + "   New RecordID : " + m_IFSAShareInfo[l].RecordID, "", m_LogFolderpath);

                                                break;
                                            }
                                        }
                                    }
                                }
                                // A file that holds only a single number, with no separators,
                                // applies that number to every entry; a multi-line file fails
                                // TryParse and leaves the per-entry values alone.
                                if (int.TryParse(lines, out intTopRecordId))
                                    for (int l = 0; l < m_IFSAShareInfo.Count(); l++)
                                    {
                                        m_IFSAShareInfo[l].RecordID = intTopRecordId;
                                        WriteErrorLog("New RecordID : " + m_IFSAShareInfo[l].RecordID, "", m_LogFolderpath);

                                    }


                            }
                        }
                    }
                }
                WriteErrorLog("Thread Count : " + THREADCOUNT.ToString(), "", m_LogFolderpath);
                WriteErrorLog("Get All Regex Count : " + bIsGetAllCount.ToString(), "", m_LogFolderpath);
                WriteErrorLog("Error Data Flow SQLite to Main DB : " + m_bSQLiteToMainDB.ToString(), "", m_LogFolderpath);
                // Bitwise Array 
                bMatchCount = new bool[RegularPatternCollection.Count() + CaseSensitivePatternCollection.Count() + ExactPatternCollection.Count()];
                WriteErrorLog("Number of Patterns : " + bMatchCount.Count().ToString(), "", m_LogFolderpath);
                // Once one share's logon and connection succeed, this flag stays true, and later
                // shares and passes skip the logon and impersonation step.
                bool bIsShareWithDollar = false;
                IntPtr ReturnLogonUser = IntPtr.Zero;
                // Each pass reconnects the central database if needed, drains dumped data, polls
                // every share once, retries failed files, flushes failed rows, commits SQLite and
                // saves progress; m_bIsThreadRunning is changed elsewhere to stop it.
                while (m_bIsThreadRunning)
                {
                    // Recovery of the central database is attempted at the start of every pass,
                    // using the same three checks as at startup.
                    if (m_bIsCentralMainSQLRunning == false)
                    {
                        var IsCentralInfoFound = ReadCentralDBInfo(m_DllFolderPath + @"\dbinfo.dat");
                        bool bIsConnectionSuccess = MakeSQLConnectionCentralDB(m_CentralDBInfo);
                        bool bIsErrorTableFound = CheckErrorTableExistance();
                        if (IsCentralInfoFound && bIsConnectionSuccess && bIsErrorTableFound)
                        {
                            m_bIsCentralMainSQLRunning = true;
                        }
                        else
                        {
                            m_bIsCentralMainSQLRunning = false;
                        }
                    }

                    ReadRealTimeDumpData(); // Read All Missing Realtime data into DB

                    bool bIsAnyDataFound = false;

                    // Counts shares that produced nothing this pass, whether they failed to
                    // connect, returned no rows or threw; when all are idle the pass ends with a
                    // one-minute sleep.
                    int intIdleShareCount = 0;
                    for (int FSA_Count = 0; FSA_Count < m_IFSAShareInfo.Count(); FSA_Count++)
                    {
                        try
                        {
                            // Each share entry carries its own node database, so the shared
                            // connection is rebuilt for every share on every pass.
                            m_FSASqlConnection.Dispose();
                            MakeSQLConnectionToFSADB(m_IFSAShareInfo[FSA_Count].FSADBInfo);

                            string strSharePath = "";
                            string sharepathafterconvert = m_IFSAShareInfo[FSA_Count].SharePath;
                            // A UNC share path loses its server part: "\\server\share\dir" is
                            // split into server, share and dir, and the result is "share\dir";
                            // other paths are used unchanged.
                            if (sharepathafterconvert.StartsWith(@"\\"))
                            {   // For Vitual ComputerName\\\\Drive
                                string[] SharePathWithoutSlash = sharepathafterconvert.TrimStart('\\').Split('\\');
                                for (int CountName = 1; CountName < SharePathWithoutSlash.Count(); CountName++)
                                {
                                    strSharePath = strSharePath + @"\" + SharePathWithoutSlash[CountName];
                                }
                                strSharePath = strSharePath.TrimStart('\\');
                            }
                            else
                            {
                                strSharePath = sharepathafterconvert;
                            }


                            Connection ObjConnection = new Connection();
                            ErrorDetail objError = new ErrorDetail();

                            string strServerNameOrIp = "";
                            int dwError = 0;

                            string[] UserNameWithDomain = m_IFSAShareInfo[FSA_Count].DomainNameWithUserName.Split('\\');
                            string Domain = "";
                            if (UserNameWithDomain.First().Contains('.'))
                            {
                                // A dotted domain loses its last label: for "dom.local" the final
                                // label "local" and the dot before it are removed, leaving "dom".
                                Domain = UserNameWithDomain.First().Remove(UserNameWithDomain.First().LastIndexOf(UserNameWithDomain.First().Split('.').Last())).TrimEnd('.');
                            }
                            else
                            {
                                Domain = UserNameWithDomain.First();
                            }
                            if (!bIsShareWithDollar)
                            {
                                // On a successful LogonUser the token is used to impersonate
                                // before the share connection is made, so the connection runs
                                // under the dataset account.
                                if (LogonUser(UserNameWithDomain.Last(), Domain.TrimEnd('.'), m_IFSAShareInfo[FSA_Count].Password, 9, LOGON32_PROVIDER_DEFAULT, ref ReturnLogonUser) != 0)
                                {
                                    m_wic = new WindowsIdentity(ReturnLogonUser).Impersonate();
                                    ObjConnection.CheckOrCreateConnection(UserNameWithDomain.First(), UserNameWithDomain.Last(), m_IFSAShareInfo[FSA_Count].Password, m_IFSAShareInfo[FSA_Count].ServerIP, ref strServerNameOrIp, strSharePath, ref dwError, ref objError);
                                    // Every non-zero connection error except a credential conflict
                                    // or code 71 is reported on the profile, impersonation is
                                    // undone, and the share is skipped for this pass; those two
                                    // codes fall through as success.
                                    if (dwError != 0)
                                    {
                                        if (dwError != (int)GetNetShares.NET_API_STATUS.ERROR_SESSION_CREDENTIAL_CONFLICT && dwError != 71)
                                        {
                                            lock (Locker_FailedFilesCount)
                                            {
                                                UpdateOTFErrorToProfile("Not able to communicate with " + strSharePath + " Error Code " + dwError.ToString(), ProfileID.ToString());
                                                WriteErrorLog("Not able to communicate with " + strSharePath + " Error Code " + dwError.ToString(), "", m_LogFolderpath);
                                            }
                                            WriteErrorLog(m_IFSAShareInfo[FSA_Count].ServerIP + @"\" + strSharePath + "  Error Code : " + dwError.ToString() + objError.strErrorMessage, "", m_LogFolderpath);
                                            m_wic.Undo();
                                            intIdleShareCount++;
                                            continue;
                                        }
                                    }
                                    bIsShareWithDollar = true;
                                }
                            }
                            string sSharePathWithComputerName = @"\\" + m_IFSAShareInfo[FSA_Count].ServerIP + @"\" + strSharePath;
                            sSharePathWithComputerName = GetWin32LongPath(sSharePathWithComputerName);
                            if (String.IsNullOrEmpty(m_LogFolderpath))
                            {
                                string filePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                                m_LogFolderpath = filePath.TrimEnd('\\') + @"\Logs";
                            }
                            if (!Directory.Exists(m_LogFolderpath))
                                Directory.CreateDirectory(m_LogFolderpath);

                            // For NetApp components a server name is resolved to an IP, and the
                            // logical path below then uses the IP in place of the server name.
                            if (m_ComponentType == "netapp")
                            {
                                ErrorDetail objError1 = new ErrorDetail();
                                // calling method for check if IP address or not of file server
                                if (!ObjConnection.bIsIPAddress(m_IFSAShareInfo[FSA_Count].ServerIP, ref objError1))
                                {
                                    m_IFSAShareInfo[FSA_Count].ServerIP = ObjConnection.GetIPorHost(m_IFSAShareInfo[FSA_Count].ServerIP, ref objError1); // replace the sever name to server instance
                                }

                            }

                            string logicalpath = m_IFSAShareInfo[FSA_Count].LogicalPath;

                            // Virutal Filesever so It Will replace Virtual computer name to ip address 
                            if (m_ComponentType == "netapp")
                            {
                                logicalpath = logicalpath.Replace(m_IFSAShareInfo[FSA_Count].ServerName, m_IFSAShareInfo[FSA_Count].ServerIP);
                            }
                            // LIKE wildcards in the path are bracketed so they match literally,
                            // for example "D:\Data_1" becomes "D:\Data[_]1"; "[" is handled first
                            // so the brackets added for % and _ are not escaped again.
                            logicalpath = logicalpath.Replace("[", @"[[]");
                            logicalpath = logicalpath.Replace("%", @"[%]");
                            logicalpath = logicalpath.Replace("_", @"[_]");

                            ////////// check in FSADB if table "SysazoSensitiveDataInformation" exist in FSADB or not
                            m_bSensitiveTableExist = CheckErrorTableExistance("SysazoSensitiveDataInformation");
                            m_bSensitiveColumnCSExist = CheckErrorColumnExistance("tblSysazoReportLogs", "ContentStream");
                            m_bSensitiveColumnRLSExist = CheckErrorColumnExistance("tblSysazoReportLogs", "RiskLevelStream");
                            string SQLString = "";

                            // With both stream columns present, the log's own values are read and,
                            // when the sensitive-data table also exists, its values fill in where
                            // the log's are NULL; without the columns, the values come only from
                            // that table.
                            if (m_bSensitiveColumnCSExist && m_bSensitiveColumnRLSExist)
                            {
                                if (m_bSensitiveTableExist == true)
                                {
                                    // Fetches up to 100 create, modify, move and rename events for
                                    // this node under the share's logical path, oldest first, past
                                    // the entry's RecordID; the node and path are parameters,
                                    // while the record number is inserted as an integer.
                                    SQLString = "SELECT TOP 100 tblSysazoReportLogs.LOG_TIME_STAMP,tblSysazoReportUser.USER_NAME,REPLACE(RIGHT(tblSysazoReportPath.PATH_NAME,CHARINDEX('',REVERSE(tblSysazoReportPath.PATH_NAME))),'','') ObjectName,LEFT(tblSysazoReportPath.PATH_NAME,(LEN(tblSysazoReportPath.PATH_NAME)-CHARINDEX('',REVERSE(tblSysazoReportPath.PATH_NAME)))) ObjectPath,CASE WHEN tblSysazoReportLogs.[ContentStream] IS NULL THEN SysazoSensitiveDataInformation.ContentStream ELSE tblSysazoReportLogs.ContentStream END AS ContentStream,CASE WHEN tblSysazoReportLogs.[RiskLevelStream] IS NULL THEN SysazoSensitiveDataInformation.RiskLevelStream ELSE tblSysazoReportLogs.RiskLevelStream END as RiskLevelStream,REPLACE(tblSysazoReportOperations.OperationTitle ,'(Denied)','') as OperationTitle,tblSysazoReportEventStatus.EventStatusTitle,tblSysazoReportProcess.PROCESS_NAME,tblSysazoReportClientHost.CLIENTHOST_NAME,tblSysazoReportLogs.SECURITY_INFO,tblSysazoReportLogs.EVENT_INFO,tblSysazoReportPath.PATH_NAME,tblSysazoReportLogs.RENAME_PATH,tblSysazoReportLogs.Num " +
                                             @"FROM tblSysazoReportLogs JOIN tblSysazoReportHost ON tblSysazoReportLogs.HOST_ID=tblSysazoReportHost.HOST_ID " +
                                             @"JOIN tblSysazoReportUser ON tblSysazoReportLogs.USER_ID=tblSysazoReportUser.USER_ID " +
                                             "JOIN tblSysazoReportPath ON tblSysazoReportLogs.PATH_ID=tblSysazoReportPath.PATH_ID " +
                                             "JOIN tblSysazoReportProcess ON tblSysazoReportLogs.PROCESS_ID=tblSysazoReportProcess.PROCESS_ID " +
                                             "JOIN tblSysazoReportClientHost ON tblSysazoReportLogs.CLIENTHOST_ID=tblSysazoReportClientHost.CLIENTHOST_ID " +
                                             "JOIN tblSysazoReportEventStatus ON tblSysazoReportLogs.EVENT_STS = tblSysazoReportEventStatus.EventStatusId JOIN tblSysazoReportOperations ON tblSysazoReportLogs.EVENT_INFO =tblSysazoReportOperations.OperationId " +
                                             "LEFT OUTER JOIN SysazoSensitiveDataInformation ON SysazoSensitiveDataInformation.[Record_id] = tblSysazoReportLogs.[Num] " +
                                             "WHERE (HOST_NAME = @ClusterNodeIP OR HOST_IP = @ClusterNodeIP) and (NUM>" + m_IFSAShareInfo[FSA_Count].RecordID + ")and (EVENT_INFO='CR' OR EVENT_INFO='MD' OR EVENT_INFO='CRZ' OR EVENT_INFO='MDZ' OR EVENT_INFO='MV' OR EVENT_INFO='MVZ' OR EVENT_INFO='RE' OR EVENT_INFO='REZ')and (PATH_NAME LIKE @LogicalPath + N'\\%' OR RENAME_PATH LIKE @LogicalPath + N'\\%')ORDER BY NUM ASC";
                                }
                                else
                                {
                                    SQLString = "SELECT TOP 100 tblSysazoReportLogs.LOG_TIME_STAMP,tblSysazoReportUser.USER_NAME,REPLACE(RIGHT(tblSysazoReportPath.PATH_NAME,CHARINDEX('',REVERSE(tblSysazoReportPath.PATH_NAME))),'','') ObjectName,LEFT(tblSysazoReportPath.PATH_NAME,(LEN(tblSysazoReportPath.PATH_NAME)-CHARINDEX('',REVERSE(tblSysazoReportPath.PATH_NAME)))) ObjectPath,tblSysazoReportLogs.ContentStream,tblSysazoReportLogs.RiskLevelStream,REPLACE(tblSysazoReportOperations.OperationTitle ,'(Denied)','') as OperationTitle,tblSysazoReportEventStatus.EventStatusTitle,tblSysazoReportProcess.PROCESS_NAME,tblSysazoReportClientHost.CLIENTHOST_NAME,tblSysazoReportLogs.SECURITY_INFO,tblSysazoReportLogs.EVENT_INFO,tblSysazoReportPath.PATH_NAME,tblSysazoReportLogs.RENAME_PATH,tblSysazoReportLogs.Num " +
                                             @"FROM tblSysazoReportLogs JOIN tblSysazoReportHost ON tblSysazoReportLogs.HOST_ID=tblSysazoReportHost.HOST_ID " +
                                             @"JOIN tblSysazoReportUser ON tblSysazoReportLogs.USER_ID=tblSysazoReportUser.USER_ID " +
                                             "JOIN tblSysazoReportPath ON tblSysazoReportLogs.PATH_ID=tblSysazoReportPath.PATH_ID " +
                                             "JOIN tblSysazoReportProcess ON tblSysazoReportLogs.PROCESS_ID=tblSysazoReportProcess.PROCESS_ID " +
                                             "JOIN tblSysazoReportClientHost ON tblSysazoReportLogs.CLIENTHOST_ID=tblSysazoReportClientHost.CLIENTHOST_ID " +
                                             "JOIN tblSysazoReportEventStatus ON tblSysazoReportLogs.EVENT_STS = tblSysazoReportEventStatus.EventStatusId JOIN tblSysazoReportOperations ON tblSysazoReportLogs.EVENT_INFO =tblSysazoReportOperations.OperationId " +
                                             "WHERE (HOST_NAME = @ClusterNodeIP OR HOST_IP = @ClusterNodeIP) and (NUM>" + m_IFSAShareInfo[FSA_Count].RecordID + ")and (EVENT_INFO='CR' OR EVENT_INFO='MD' OR EVENT_INFO='CRZ' OR EVENT_INFO='MDZ' OR EVENT_INFO='MV' OR EVENT_INFO='MVZ' OR EVENT_INFO='RE' OR EVENT_INFO='REZ')and (PATH_NAME LIKE @LogicalPath + N'\\%' OR RENAME_PATH LIKE @LogicalPath + N'\\%')ORDER BY NUM ASC";
                                }
                            }
                            else
                            {
                                SQLString = "SELECT TOP 100 tblSysazoReportLogs.LOG_TIME_STAMP,tblSysazoReportUser.USER_NAME,REPLACE(RIGHT(tblSysazoReportPath.PATH_NAME,CHARINDEX('',REVERSE(tblSysazoReportPath.PATH_NAME))),'','') ObjectName,LEFT(tblSysazoReportPath.PATH_NAME,(LEN(tblSysazoReportPath.PATH_NAME)-CHARINDEX('',REVERSE(tblSysazoReportPath.PATH_NAME)))) ObjectPath,SysazoSensitiveDataInformation.[ContentStream],SysazoSensitiveDataInformation.[RiskLevelStream],REPLACE(tblSysazoReportOperations.OperationTitle ,'(Denied)','') as OperationTitle,tblSysazoReportEventStatus.EventStatusTitle,tblSysazoReportProcess.PROCESS_NAME,tblSysazoReportClientHost.CLIENTHOST_NAME,tblSysazoReportLogs.SECURITY_INFO,tblSysazoReportLogs.EVENT_INFO,tblSysazoReportPath.PATH_NAME,tblSysazoReportLogs.RENAME_PATH,tblSysazoReportLogs.Num " +
                                         @"FROM tblSysazoReportLogs JOIN tblSysazoReportHost ON tblSysazoReportLogs.HOST_ID=tblSysazoReportHost.HOST_ID " +
                                         @"JOIN tblSysazoReportUser ON tblSysazoReportLogs.USER_ID=tblSysazoReportUser.USER_ID " +
                                         "JOIN tblSysazoReportPath ON tblSysazoReportLogs.PATH_ID=tblSysazoReportPath.PATH_ID " +
                                         "JOIN tblSysazoReportProcess ON tblSysazoReportLogs.PROCESS_ID=tblSysazoReportProcess.PROCESS_ID " +
                                         "JOIN tblSysazoReportClientHost ON tblSysazoReportLogs.CLIENTHOST_ID=tblSysazoReportClientHost.CLIENTHOST_ID " +
                                         "JOIN tblSysazoReportEventStatus ON tblSysazoReportLogs.EVENT_STS = tblSysazoReportEventStatus.EventStatusId JOIN tblSysazoReportOperations ON tblSysazoReportLogs.EVENT_INFO =tblSysazoReportOperations.OperationId " +
                                         "LEFT OUTER JOIN SysazoSensitiveDataInformation ON SysazoSensitiveDataInformation.[Record_id] = tblSysazoReportLogs.[Num] " +
                                         "WHERE (HOST_NAME = @ClusterNodeIP OR HOST_IP = @ClusterNodeIP) and (NUM>" + m_IFSAShareInfo[FSA_Count].RecordID + ")and (EVENT_INFO='CR' OR EVENT_INFO='MD' OR EVENT_INFO='CRZ' OR EVENT_INFO='MDZ' OR EVENT_INFO='MV' OR EVENT_INFO='MVZ' OR EVENT_INFO='RE' OR EVENT_INFO='REZ')and (PATH_NAME LIKE @LogicalPath + N'\\%' OR RENAME_PATH LIKE @LogicalPath + N'\\%')ORDER BY NUM ASC";
                            }
                            List<FSADataCollection> OriginalFileCollection = new List<FSADataCollection>();
                            IEnumerable<FSADataCollection> FilteredFileCollection = null;
                            try
                            {

                                if (m_FSASqlConnection.State == ConnectionState.Closed)
                                    m_FSASqlConnection.Open();
                                using (var cmd = m_FSASqlConnection.CreateCommand())
                                {
                                    cmd.CommandText = SQLString;
                                    // A null node IP is sent as an empty string so the parameter
                                    // always has a value.
                                    cmd.Parameters.AddWithValue("@ClusterNodeIP", m_IFSAShareInfo[FSA_Count].ClusterNodeIP ?? "");
                                    cmd.Parameters.AddWithValue("@LogicalPath", logicalpath);
                                    using (var reader = cmd.ExecuteReader())
                                    {
                                        while (reader.Read())
                                        {
                                            FSADataCollection ObjFSADataCollection = new FSADataCollection();

                                            ObjFSADataCollection.CLIENTHOST_NAME = string.IsNullOrEmpty(reader["CLIENTHOST_NAME"].ToString()) ? "" : reader["CLIENTHOST_NAME"].ToString();
                                            ObjFSADataCollection.ContentStream = string.IsNullOrEmpty(reader["ContentStream"].ToString()) ? "" : reader["ContentStream"].ToString();
                                            ObjFSADataCollection.EVENT_INFO = string.IsNullOrEmpty(reader["EVENT_INFO"].ToString()) ? "" : reader["EVENT_INFO"].ToString();
                                            ObjFSADataCollection.EventStatusTitle = string.IsNullOrEmpty(reader["EventStatusTitle"].ToString()) ? "" : reader["EventStatusTitle"].ToString();

                                            DateTime ObjDateTime = DateTime.Now;
                                            ObjFSADataCollection.LOG_TIME_STAMP = string.IsNullOrEmpty(reader["LOG_TIME_STAMP"].ToString()) ? "" : reader["LOG_TIME_STAMP"].ToString();
                                            DateTime.TryParse(ObjFSADataCollection.LOG_TIME_STAMP, out ObjDateTime);
                                            // The parsed timestamp, or DateTime's default value
                                            // when parsing fails, is written back as text.
                                            ObjFSADataCollection.LOG_TIME_STAMP = ObjDateTime.ToString(ObjDateTime.ToString("yyyy") + "-" + ObjDateTime.ToString("MM") + "-" + ObjDateTime.ToString("dd") + " " + ObjDateTime.ToString("HH") + ":" + ObjDateTime.ToString("mm") + ":" + ObjDateTime.ToString("ss") + ".000");
                                            ObjFSADataCollection.OperationTitle = string.IsNullOrEmpty(reader["OperationTitle"].ToString()) ? "" : reader["OperationTitle"].ToString();
                                            ObjFSADataCollection.PATH_NAME = string.IsNullOrEmpty(reader["PATH_NAME"].ToString()) ? "" : reader["PATH_NAME"].ToString();
                                            // At most one of the stream suffixes ":pi", ":lp_ddc",
                                            // ":ct" or ":DATE_SIZE" is removed by length, so
                                            // "a.txt:ct" becomes "a.txt".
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

                                            ObjFSADataCollection.PROCESS_NAME = string.IsNullOrEmpty(reader["PROCESS_NAME"].ToString()) ? "" : reader["PROCESS_NAME"].ToString();
                                            ObjFSADataCollection.Num = Convert.ToInt32(string.IsNullOrEmpty(reader["Num"].ToString()) ? "0" : reader["Num"].ToString());
                                            ObjFSADataCollection.RENAME_PATH = string.IsNullOrEmpty(reader["RENAME_PATH"].ToString()) ? "" : reader["RENAME_PATH"].ToString();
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

                                            // For move and rename events the target path becomes
                                            // the file path, and events whose target lies outside
                                            // this share are skipped without being added to the
                                            // batch.
                                            if (ObjFSADataCollection.EVENT_INFO == "MV" || ObjFSADataCollection.EVENT_INFO == "MVZ" || ObjFSADataCollection.EVENT_INFO == "RE" || ObjFSADataCollection.EVENT_INFO == "REZ")
                                            {
                                                if (ObjFSADataCollection.RENAME_PATH.StartsWith(m_IFSAShareInfo[FSA_Count].LogicalPath, StringComparison.OrdinalIgnoreCase))
                                                    ObjFSADataCollection.PATH_NAME = ObjFSADataCollection.RENAME_PATH;
                                                else
                                                    continue;
                                            }

                                            // Temporary files are skipped, matching ".tmp" in any
                                            // letter case.
                                            if (ObjFSADataCollection.PATH_NAME.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) // ignore temp files				
                                                continue;

                                            // A path that still holds more than one colon is cut
                                            // down to its first two colon-separated parts joined
                                            // by a backslash, dropping any later stream name.
                                            string[] strArray = ObjFSADataCollection.PATH_NAME.Split(':');
                                            if (strArray.Count() > 2)
                                            {
                                                ObjFSADataCollection.PATH_NAME = strArray.First() + '\\' + strArray[1];
                                            }

                                            ObjFSADataCollection.RiskLevelStream = string.IsNullOrEmpty(reader["RiskLevelStream"].ToString()) ? "" : reader["RiskLevelStream"].ToString();
                                            ObjFSADataCollection.USER_NAME = string.IsNullOrEmpty(reader["USER_NAME"].ToString()) ? "" : reader["USER_NAME"].ToString();

                                            // The logical server path is swapped for the entry's
                                            // SharePath to build the path that FileInfo opens,
                                            // while UNCPath keeps the path as logged.
                                            ObjFSADataCollection.LogicalPath = ObjFSADataCollection.PATH_NAME.Replace(m_IFSAShareInfo[FSA_Count].LogicalPath, m_IFSAShareInfo[FSA_Count].SharePath);
                                            ObjFSADataCollection.UNCPath = ObjFSADataCollection.PATH_NAME;
                                            ObjFSADataCollection.ObjFileInfo = new FileInfo(ObjFSADataCollection.LogicalPath);
                                            OriginalFileCollection.Add(ObjFSADataCollection);

                                        }
                                    }


                                }

                                // A successful read marks the file server database as running
                                // again after an earlier failure.
                                m_bIsFSAMainSQLRunning = true;
                            }
                            catch (Exception ex)
                            {
                                WriteErrorLog("Query " + SQLString, "", m_LogFolderpath);
                                WriteErrorLog("Error In Query " + ex.Message, "", m_LogFolderpath);
                                // A missing sensitive-data table triggers a fresh schema probe,
                                // although the probe also runs at the start of every share pass.
                                if (ex.Message.StartsWith("Invalid object name 'SysazoSensitiveDataInformation'"))
                                {
                                    m_bSensitiveTableExist = CheckErrorTableExistance("SysazoSensitiveDataInformation");
                                    m_bSensitiveColumnCSExist = CheckErrorColumnExistance("tblSysazoReportLogs", "ContentStream");
                                    m_bSensitiveColumnRLSExist = CheckErrorColumnExistance("tblSysazoReportLogs", "RiskLevelStream");
                                }
                                m_bIsFSAMainSQLRunning = false;

                                UpdateOTFErrorToProfile("Agent unable to connect to File Server database.", ProfileID.ToString());
                            }

                            // Both an empty result and a failed query leave the batch empty, so
                            // the share counts as idle and its RecordID stays put.
                            if (OriginalFileCollection.Count() == 0)
                            {
                                WriteErrorLog("If no any changes occure at " + m_IFSAShareInfo[FSA_Count].LogicalPath, "", m_LogFolderpath);
                                WriteErrorLog("Share Path : " + m_IFSAShareInfo[FSA_Count].LogicalPath, "", m_LogFolderpath);
                                WriteErrorLog("Record ID : " + m_IFSAShareInfo[FSA_Count].RecordID, "", m_LogFolderpath);
                                intIdleShareCount++;
                            }
                            else
                            {
                                WriteErrorLog("Total Record Found  : " + OriginalFileCollection.Count() + " at Share " + m_IFSAShareInfo[FSA_Count].LogicalPath, "", m_LogFolderpath);
                                bIsAnyDataFound = true;
                                // RecordID moves to the Num of the last kept row; because rows
                                // come back in ascending Num order, the next query starts after
                                // it.
                                m_IFSAShareInfo[FSA_Count].RecordID = OriginalFileCollection.Last().Num;
                                intTopRecordId = OriginalFileCollection.Last().Num;

                                try
                                {
                                    // Include mode keeps files whose full name equals a wildcard
                                    // entry or whose extension is listed; exclude mode drops files
                                    // with a listed extension and those whose name equals a
                                    // wildcard entry; names and extensions match in any letter
                                    // case.
                                    if (ObjProfile.FileMask.Mode == "Include Selected")
                                    {
                                        var withwildcard = OriginalFileCollection.Where(file => IncludeWildCard.Contains(file.ObjFileInfo.Name, StringComparer.OrdinalIgnoreCase));
                                        var withoutwildcard = OriginalFileCollection.Where(file => IncludeFileExtention.Contains(file.ObjFileInfo.Extension, StringComparer.OrdinalIgnoreCase));

                                        FilteredFileCollection = withwildcard.Concat(withoutwildcard);
                                    }
                                    else if (ObjProfile.FileMask.Mode == "Exclude Selected")
                                    {
                                        var withwildcard = OriginalFileCollection.Where(file => ExcludeWildCard.Contains(file.ObjFileInfo.Name, StringComparer.OrdinalIgnoreCase));
                                        FilteredFileCollection = OriginalFileCollection.Where(file => !ExcludeFileExtention.Contains(file.ObjFileInfo.Extension, StringComparer.OrdinalIgnoreCase)).Except(withwildcard);
                                    }
                                    else
                                    {
                                        FilteredFileCollection = OriginalFileCollection;
                                    }

                                    if (FilteredFileCollection != null)
                                    {
                                        // The filtered sequences are lazy, so the masks are
                                        // applied when GetSensitive enumerates them; THREADCOUNT
                                        // is set to 20 before the text batch and to 1 before the
                                        // OCR image batch.
                                        if (m_bOCREnable)
                                        {
                                            var TextFileCollection = FilteredFileCollection.Where(file => !OCRImageFileExtention.Contains(file.ObjFileInfo.Extension, StringComparer.OrdinalIgnoreCase));
                                            THREADCOUNT = 20;
                                            GetSensitive(ObjProfile, TextFileCollection, RegularPatternCollection, ExactPatternCollection, CaseSensitivePatternCollection, m_IFSAShareInfo[FSA_Count].ServerIP, ProfileID, true);

                                            var ImageFileCollection = FilteredFileCollection.Where(file => OCRImageFileExtention.Contains(file.ObjFileInfo.Extension, StringComparer.OrdinalIgnoreCase));
                                            THREADCOUNT = 1;
                                            GetSensitive(ObjProfile, ImageFileCollection, RegularPatternCollection, ExactPatternCollection, CaseSensitivePatternCollection, m_IFSAShareInfo[FSA_Count].ServerIP, ProfileID, true);
                                        }
                                        else
                                        {
                                            // Without OCR, files with image extensions are dropped
                                            // and only the rest is classified.
                                            var TextFileCollection = FilteredFileCollection.Where(file => !ImageFileExtention.Contains(file.ObjFileInfo.Extension, StringComparer.OrdinalIgnoreCase));

                                            THREADCOUNT = 20;
                                            GetSensitive(ObjProfile, TextFileCollection, RegularPatternCollection, ExactPatternCollection, CaseSensitivePatternCollection, m_IFSAShareInfo[FSA_Count].ServerIP, ProfileID, true);

                                        }
                                    }


                                }
                                catch (Exception ex)
                                {
                                    WriteErrorLog(ex.Message, "", m_LogFolderpath);
                                }

                            }
                        }
                        catch (Exception ex)
                        {
                            WriteErrorLog(ex.Message, "", m_LogFolderpath);
                            intIdleShareCount++;
                        }

                    }

                    // A full collection runs only after a pass that handled data.
                    if (bIsAnyDataFound) // To Avoid Throwing OutOfMemoryException
                    {
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }
                    // Files collected in FailedFiles are classified once more with an empty server
                    // name and a false final argument, and the list is then replaced with an empty
                    // one for the next pass.
                    if (FailedFiles.Count > 0)
                    {
                        WriteErrorLog("Failed File Process : ", "", m_LogFolderpath);
                        GetSensitive(ObjProfile, FailedFiles, RegularPatternCollection, ExactPatternCollection, CaseSensitivePatternCollection, "", ProfileID, false);
                    }
                    FailedFiles = new List<FSADataCollection>();



                    ////////////////////////////////// INSERT INTO FAILEDTABLE //////////////////////////
                    m_FailedDataTable.Merge(m_TempFailedDataTable);
                    // After the merge, the temp table holds earlier leftovers plus this pass's new
                    // failed rows, and m_FailedDataTable is emptied to collect the next pass's
                    // rows.
                    m_TempFailedDataTable = m_FailedDataTable.Copy();
                    m_FailedDataTable.Clear();

                    if (m_TempFailedDataTable.Rows.Count > 0)
                    {
                        // Failed rows go to the central database in bulk; if that fails they go to
                        // SQLite, and the temp table is cleared only after the SQLite insert
                        // succeeds.
                        if (!BulkErrorInfoInsertInMainDB(m_TempFailedDataTable))
                        {
                            if (InsertRowInSQLite(m_TempFailedDataTable))
                            {
                                m_TempFailedDataTable.Clear();
                            }
                        }
                    }
                    ////////////////////////////////// END //////////////////////////


                    ObjSQLiteHelper.CommitTransaction();
                    // The transaction committed just above is replaced by a new one, so a crash
                    // loses at most the current pass's SQLite writes.
                    ObjSQLiteHelper.BeginTransaction();

                    // Buffered SQLite rows are pushed to the central database after each pass
                    // while it is reachable, with the same arguments as at startup.
                    if (m_bIsCentralMainSQLRunning == true)
                    {
                        InsertDataSQLiteToMainDB(0, 1000);
                    }

                    // The record stamp file is deleted and rewritten with one line per entry after
                    // every pass, so a restart resumes each node and share from its last processed
                    // Num.
                    if (m_bIsThreadRunning)
                    {
                        if (m_IFSAShareInfo.Count() > 0)
                        {
                            if (String.IsNullOrEmpty(m_ProfileFolderpath))
                            {
                                string filePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                                m_ProfileFolderpath = filePath.TrimEnd('\\') + @"\Profiles";
                            }
                            if (!Directory.Exists(m_ProfileFolderpath))
                                Directory.CreateDirectory(m_ProfileFolderpath);

                            if (System.IO.File.Exists(m_ProfileFolderpath + m_RecordStamp))
                            {
                                System.IO.File.Delete(m_ProfileFolderpath + m_RecordStamp);
                            }



                            for (int m = 0; m < m_IFSAShareInfo.Count(); m++)
                            {

                                // Each line looks like "1523<LEP_SEP>" followed by the node IP and
                                // share path joined directly, which is the key that the startup
                                // code compares.
                                System.IO.File.AppendAllText(m_ProfileFolderpath + m_RecordStamp, m_IFSAShareInfo[m].RecordID + "<LEP_SEP>" + m_IFSAShareInfo[m].ClusterNodeIP + m_IFSAShareInfo[m].SharePath + Environment.NewLine);
                            }
                        }
                    }

                    // The sleep happens only when every share was idle, so one busy share keeps
                    // polling continuous.
                    if (intIdleShareCount == m_IFSAShareInfo.Count())
                    {
                        WriteErrorLog("If no any changes occure at any Share of FSA then we wait for 1 minute", "", m_LogFolderpath);
                        Thread.Sleep(60000);
                    }
                }

                // Removing the stamp file on a normal stop makes the next start use the database
                // lookup instead of the saved record numbers.
                WriteErrorLog("End of While Loop ->  m_bIsThreadRunning : " + m_bIsThreadRunning, "", m_LogFolderpath);
                if (System.IO.File.Exists(m_ProfileFolderpath + m_RecordStamp))
                {
                    System.IO.File.Delete(m_ProfileFolderpath + m_RecordStamp);
                }
                // The background transfer thread is aborted if still alive, and then the SQLite
                // and central connections are closed.
                if (tSQLiteToMainDB != null && tSQLiteToMainDB.IsAlive)
                {
                    tSQLiteToMainDB.Abort();
                }

                ObjSQLiteHelper.CloseConnection();

                WriteErrorLog("Real Time Classification End : ", "", m_LogFolderpath);
                WriteErrorLog("", "", m_LogFolderpath);
                if (m_CentralSqlConnection != null)
                {
                    m_CentralSqlConnection.Close();
                }



            }
            catch (Exception ex)
            {
                lock (Locker_FailedFilesCount)
                {
                }
                // ErrorString keeps the message of the exception that ended the run, and false is
                // returned to the caller.
                WriteErrorLog("StartRealTimeServer Error: " + ex.Message, "", m_LogFolderpath);
                ErrorString = ex.Message;
                ReturnValue = false;
            }
            return ReturnValue;
        }

    }

}
