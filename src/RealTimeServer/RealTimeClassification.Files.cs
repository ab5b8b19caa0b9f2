/*
 * Decides which scanned files still need classifying, pulls text out of zipped Office and
 * OpenDocument parts for pattern matching, maps share paths to server-local paths over WMI, and
 * buffers per-file failures for storage. GetSensitive runs a parallel loop that asks
 * checkNewOrModified whether a file's alternate-stream stamp still matches, and hands changed
 * files to a shared ClassificationLoopContext. The ParseData variants each give the extracted text
 * to ReadData together with the match counts and error detail passed by ref. Failures on a first
 * pass collect in FailedFiles, while later ones become rows in a shared failure table that
 * InsertFailedData moves, under locks, into the central database or SQLite.
 */
namespace RealTimeServer
{
    using System;
    using System.Data;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.IO;
    using System.Xml;
    using XMLManager;
    using System.Management;
    using System.Security.Principal;
    using System.IO.Compression;
    using System.Xml.Linq;
    using System.Threading.Tasks;
    using DataAccessLayer;
    using SysazoDDCPro;

    public partial class RealTimeClassification
    {
        /// <summary>
        /// Classifies a batch of files in parallel. bIsFirst selects how a failing file is
        /// recorded: true adds it to FailedFiles, false writes an "RTC" row carrying FileServer and
        /// ProfileID. After the loop, the interim content gathered by the context is committed
        /// once, and the insensitive-file cleanup runs.
        /// </summary>
        public void GetSensitive(Profile ObjProfile, IEnumerable<FSADataCollection> Files, List<Pattern> IRegexProfileCollection, List<Pattern> IStringProfileCollection, List<Pattern> ICaseStringProfileCollection, string FileServer = "", int ProfileID = 0, bool bIsFirst = true)
        {
            string strInsertResult;
            try
            {
                // One context object is shared by every parallel iteration; its
                // strInterimFileContent is read only after Parallel.ForEach has returned, when no
                // worker thread is still writing to it.
                ClassificationLoopContext ObjContext = new ClassificationLoopContext { Classifier = this, ObjProfile = ObjProfile, IRegexProfileCollection = IRegexProfileCollection, IStringProfileCollection = IStringProfileCollection, ICaseStringProfileCollection = ICaseStringProfileCollection, FileServer = FileServer, ProfileID = ProfileID, bIsFirst = bIsFirst };
                // THREADCOUNT caps the number of concurrent workers; loopstate is passed on so
                // ClassifyFile can act on the loop itself.
                Parallel.ForEach(Files, new ParallelOptions { MaxDegreeOfParallelism = THREADCOUNT }, (objFileInfo, loopstate) =>
                {

                    // This per-file catch keeps one unreadable file from ending the whole loop;
                    // only errors that escape it surface as the aggregate exception handled below.
                    try
                    {
                        // Files whose stored stamp still matches the profile checksum, write time
                        // and size are skipped here and are not classified again.
                        if (checkNewOrModified(ObjProfile, objFileInfo, ObjProfile.ProfileChecksum, bIsFirst, FileServer, ProfileID))
                        {
                            ObjContext.ClassifyFile(objFileInfo, loopstate);
                        }
                    }
                    catch (Exception ex)
                    {
                        // On the first pass the file is remembered once; the Contains check stops
                        // duplicates, and the lock is needed because FailedFiles is shared by all
                        // workers.
                        if (bIsFirst)
                        {
                            lock (Locker_FailedFilesCount)
                            {
                                if (!FailedFiles.Contains(objFileInfo))
                                {
                                    FailedFiles.Add(objFileInfo);
                                }
                            }
                        }
                        else
                        {
                            // On later passes the error becomes a table row instead; the same lock
                            // serialises writers to the shared failure table.
                            lock (Locker_FailedFilesCount)
                            {
                                InsertRowInDataTable("RTC", ObjProfile.DistributedClassifier, objFileInfo.ObjFileInfo.FullName, ex.Message, DateTime.Now, "", FileServer, ProfileID);
                            }
                        }
                        // Both branches log the error, whichever way the failure was recorded.
                        WriteErrorLog("Get Full Data for " + objFileInfo.ObjFileInfo.FullName + ": " + ex.Message, "RealtTimeClassification.GetSensitive", m_LogFolderpath, false);
                    }
                });

                // Nothing is committed when no worker produced interim content; otherwise the
                // real-time data is updated, the content is committed in a single call and then
                // cleared so it cannot be committed twice.
                if (!string.IsNullOrEmpty(ObjContext.strInterimFileContent))
                {
                    UpdateRealTimeData();
                    strInsertResult = SqlHelper.CommitToFile(ObjContext.strInterimFileContent);
                    ObjContext.strInterimFileContent = string.Empty;
                    GC.Collect();
                }
                // These two deletions run whether or not anything was committed.
                DeleteInsensitiveFile();
                DeletePartialInsensitiveFile();

            }
            catch (Exception ex)
            {
                // Parallel.ForEach wraps escaped worker exceptions in an aggregate whose message
                // starts with this text; since no single file is known, the row is keyed by the
                // directory of the last file in the batch.
                if (ex.Message.StartsWith( "One or more errors occurred"))
                {
                    lock (Locker_FailedFilesCount)
                    {
                        InsertRowInDataTable("RTC", ObjProfile.DistributedClassifier, Files.Last().ObjFileInfo.DirectoryName, ex.Message, DateTime.Now, "", FileServer, ProfileID);
                    }
                }
                WriteErrorLog("Get GetSensitive Function : " + ex.Message, "", m_LogFolderpath, false);
            }
        }

        /// <summary>
        /// Resolves a share path to the folder it maps to on the serving machine. Component 3 is
        /// used as the share name and component 2 as the server, and components from index 4 on are
        /// appended. Results are cached in UNCToLogicalPath by share name alone. A first WMI query
        /// runs without credentials; if it throws or finds nothing, a second query runs with
        /// impersonation and the given credentials.
        /// </summary>
        private static string TranslateUncToLogicalPath(string uncPath, string userName, string password)
        {
            string[] uncComponents;
            string logicalPath;

            try
            {
                // Only double backslashes are removed, e.g. a leading pair, so "\\a\b\c\d\e"
                // becomes "a\b\c\d\e" and splits into five components.
                uncPath = uncPath.Replace(@"\\", "");
                uncComponents = uncPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                // With fewer than four components there is no share name at index 3, so the
                // stripped path is returned unchanged.
                if (uncComponents.Length < 4)
                    return uncPath;

                // Cache hit: no WMI call is made, and the remaining components are joined onto the
                // cached root with single backslashes.
                if (UNCToLogicalPath.ContainsKey(uncComponents[3]))
                {
                    // Trimming and then adding one backslash gives the root exactly one trailing
                    // separator, so the loop below never doubles it.
                    logicalPath = UNCToLogicalPath[uncComponents[3]].TrimEnd(new char[] { '\\' }) + @"\";

                    for (int i = 4; i < uncComponents.Length; i++)
                    {
                        logicalPath = logicalPath.EndsWith(@"\") ? logicalPath + uncComponents[i] : logicalPath + @"\" + uncComponents[i];
                    }
                    return logicalPath;
                }

                // The scope targets the cimv2 namespace on the machine named by component 2.
                ManagementScope scope = new ManagementScope(@"\\" + uncComponents[2] + "\\root\\cimv2");

                // Backslashes are doubled and single quotes escaped for the WQL string literal, so
                // the query matches a share by its bare name or by its full "\\server\share" form.
                string strServerPath = @"\\\\" + uncComponents[2] + @"\\" + uncComponents[3].Replace("'", @"\'");

                SelectQuery query = new SelectQuery(@"Select * From Win32_Share Where Name = '" + uncComponents[3].Replace("'", @"\'") + "' or Name = '" + strServerPath + "'");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
                ManagementObjectCollection collection = null;

                // Errors from the anonymous query are swallowed so the credentialed retry below
                // still gets its chance.
                try
                {
                    collection = searcher.Get();
                }
                catch { }

                if (collection == null || collection.Count <= 0)
                {
                    scope = new ManagementScope(@"\\" + uncComponents[2] + "\\root\\cimv2");

                    ConnectionOptions options = new ConnectionOptions();
                    options.Impersonation = ImpersonationLevel.Impersonate;
                    options.Username = userName;
                    // The password arrives encrypted and is decrypted only for this connection.
                    options.Password = SysazoEncryption.DecryptString(password);

                    scope.Options = options;


                    query = new SelectQuery(@"Select * From Win32_Share Where Name = '" + uncComponents[3].Replace("'", @"\'") + "' or Name = '" + strServerPath + "'");
                    searcher = new ManagementObjectSearcher(scope, query);
                    collection = searcher.Get();
                }

                string strPath = string.Empty;
                string UNCtoLogicalPath = string.Empty;
                // When several shares match, the path of the last one enumerated is kept.
                foreach (ManagementObject share in collection)
                {
                    strPath = share["path"].ToString();
                    UNCtoLogicalPath = share["path"].ToString();
                }

                // If no share was found, strPath is still empty, so the result begins with a
                // backslash followed by the remaining components.
                if (uncComponents.Length > 4)
                {
                    for (int i = 4; i < uncComponents.Length; i++)
                    {
                        strPath = strPath.EndsWith(@"\") ? strPath + uncComponents[i] : strPath + @"\" + uncComponents[i];
                    }
                }
                // Only a resolved root is cached, so failed lookups are retried on the next call.
                if (UNCtoLogicalPath != string.Empty)
                    UNCToLogicalPath.Add(uncComponents[3], UNCtoLogicalPath);
                return strPath;
            }
            catch (Exception)
            {
                // Any failure, including one from the credentialed query, yields the path with its
                // double backslashes already removed.
                return uncPath;
            }
        }

        /// <summary>
        /// Resolves "\\server\share\rest" to the share's local folder through WMI. Unlike
        /// TranslateUncToLogicalPath, parts[0] is the server and parts[1] the share. When the first
        /// attempt throws, bIsFirst false allows exactly one retry, either as a local connection or
        /// with the domain stripped from the user name. Failures come back as bracketed marker
        /// strings instead of exceptions.
        /// </summary>
        public string GetLogicalPathFromSharePath(string UNCPath, string DomainNameWithUserName, string Password, bool bIsFirst = false, bool bIsLocal = false)
        {
            string strPath = string.Empty;
            try
            {
                if (!bIsLocal)
                {
                    // Stripping the leading pair turns "\\srv\share\x" into "srv\share\x", giving
                    // the parts [srv, share, x].
                    UNCPath = UNCPath.Replace(@"\\", "");
                    string[] parts = UNCPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 2)
                        return "[UNRESOLVED UNC PATH: " + UNCPath + "]";

                    ConnectionOptions options = new ConnectionOptions();
                    options.Username = DomainNameWithUserName;
                    // The password is passed exactly as received here; it is not decrypted.
                    options.Password = Password;
                    ManagementScope scope = new ManagementScope(@"\\" + parts[0] + "\\root\\cimv2", options);
                    SelectQuery query = new SelectQuery("Select * From Win32_Share Where Name = '" + parts[1].Replace("'", @"\'") + "'");
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
                    // The last matching share wins; with no match strPath stays empty.
                    foreach (ManagementObject share in searcher.Get())
                    {
                        strPath = share["path"].ToString();
                    }

                    // Parts after the share name are appended one by one, e.g. a share root
                    // "D:\data" plus [x, y] gives "D:\data\x\y".
                    if (parts.Length > 2)
                    {
                        for (int i = 2; i < parts.Length; i++)
                            strPath = strPath.EndsWith(@"\") ? strPath + parts[i] : strPath + @"\" + parts[i];
                    }
                }
                else
                {
                    // Local mode builds the scope without any ConnectionOptions, because WMI
                    // rejects user credentials on connections to the local machine.
                    UNCPath = UNCPath.Replace(@"\\", "");
                    string[] parts = UNCPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 2)
                        return "[UNRESOLVED UNC PATH: " + UNCPath + "]";

                    ManagementScope scope = new ManagementScope(@"\\" + parts[0] + "\\root\\cimv2");
                    SelectQuery query = new SelectQuery("Select * From Win32_Share Where Name = '" + parts[1].Replace("'", @"\'") + "'");
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
                    foreach (ManagementObject share in searcher.Get())
                    {
                        strPath = share["path"].ToString();
                    }

                    if (parts.Length > 2)
                    {
                        for (int i = 2; i < parts.Length; i++)
                            strPath = strPath.EndsWith(@"\") ? strPath + parts[i] : strPath + @"\" + parts[i];
                    }
                }
                return strPath;
            }
            catch (Exception ex)
            {
                WriteErrorLog("GetLogicalPathFromSharePath  Error : " + ex.Message, "", m_LogFolderpath, false);

                // The retries pass bIsFirst as true, so a failing retry reaches the marker return
                // below instead of recursing again.
                if (!bIsFirst)
                {
                    // This message signals that the target is the local machine, so the call is
                    // repeated with no credentials.
                    if (ex.Message.Contains("User credentials cannot be used for local connections"))
                    {
                        bIsLocal = true;
                        return GetLogicalPathFromSharePath(UNCPath, "", "", true, bIsLocal);
                    }

                    // Any other error is retried with the bare user name, e.g. "DOM\jo" becomes
                    // "jo", and the same password.
                    string UserName = DomainNameWithUserName.Split(new char[] { '\\' }).Last();

                    return GetLogicalPathFromSharePath(UNCPath, UserName, Password, true, false);
                }

                // The marker embeds the exception message so callers can store or display why
                // resolution failed.
                return "[ERROR RESOLVING UNC PATH: " + UNCPath + ": " + ex.Message + "]";
            }
        }

        /// <summary>
        /// Maps a cluster share path to a local path using m_WinClusterShareInfo. The first entry
        /// whose SharePath followed by a backslash occurs in the input path gives the local root,
        /// and the path components from index 2 on are appended to it. Errors are logged, and
        /// whatever had been built so far, usually an empty string, is returned.
        /// </summary>
        public string GetLogicalPathFromSharePath(string WinSharePath)
        {
            string sLogicalPath = string.Empty;
            string[] strPath;
            try
            {
                strPath = WinSharePath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                // Adding a trailing backslash to both sides stops "\\n\data" from matching
                // "\\n\data2\x" while still letting "\\n\data\x" match.
                WinSharePath = WinSharePath + "\\";

                IEnumerable<WindowsClusterShareInfo> ClusterShares = m_WinClusterShareInfo.Where(t => WinSharePath.Contains(t.SharePath + "\\"));
                if(ClusterShares != null)
                {
                    // Only the first match is used; when none matches, reading LocalPath throws,
                    // and the catch logs the error and returns an empty string.
                    sLogicalPath = ClusterShares.FirstOrDefault().LocalPath;
                }

                // For "\\n\data\x\y" the split gives [n, data, x, y], so x and y are appended to
                // the local root.
                if (strPath.Length > 2)
                {
                    for (int i = 2; i < strPath.Length; i++)
                    {
                        sLogicalPath = sLogicalPath.EndsWith(@"\") ? sLogicalPath + strPath[i] : sLogicalPath + @"\" + strPath[i];
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, so callers always get a string back.
                WriteErrorLog("GetLogicalPathFromSharePath : " + ex.Message, "", m_LogFolderpath);
            }

            return sLogicalPath;
        }

        /// <summary>
        /// Counts one processed file and, once more than 1000 have been counted, forces a
        /// collection and schedules a transfer of buffered failure rows. The two ref flags carry
        /// the transfer state between calls: CopyDataTable asks for the live table to be moved, and
        /// TempFailedDT marks rows still waiting to be flushed. objFileInfo, Tags and
        /// ObjErrorDetails are not read here, and all exceptions are swallowed.
        /// </summary>
        private void InsertFailedData(FileInfo objFileInfo, string Tags, bool bIsFirst, ref bool TempFailedDT, ref bool CopyDataTable, ErrorDetail ObjErrorDetails)
        {
            try
            {
                lock (Locker_ScannedFilesCount)
                {
                    if (bIsFirst)
                    {
                        // Only first-pass files add to the scanned total; iTempCount advances on
                        // every call.
                        m_ScannedFilesCount++;
                    }
                    iTempCount++;

                    // On the 1001st call since the last reset, the counter returns to zero and the
                    // table copy is requested.
                    if (iTempCount > 1000)
                    {
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        iTempCount = 0;
                        CopyDataTable = true;

                        // Reconnecting to the central database is attempted at most once per 180
                        // minutes, tracked through dLastWriteTime.
                        if (CheckTimeIntervalInMin(180, ref dLastWriteTime))
                        {
                            // Both paths end in break, so the body runs at most once and acts as a
                            // single reconnect attempt while the database is marked as down.
                            while (!m_bIsCentralMainSQLRunning)
                            {

                                // Reconnecting needs the connection details read from dbinfo.dat,
                                // a working connection and an existing error table; all three must
                                // succeed.
                                bool RestoreResult = ReadCentralDBInfo(m_DllFolderPath + @"\dbinfo.dat");
                                bool ConResult = MakeSQLConnectionCentralDB(m_CentralDBInfo);

                                bool TableResult = CheckErrorTableExistance();

                                if (RestoreResult && ConResult && TableResult)
                                {
                                    m_bIsCentralMainSQLRunning = true;
                                    // After a successful reconnect, rows held in SQLite are moved
                                    // into the main database if that has not been done yet.
                                    if (!m_bSQLiteToMainDB)
                                    {
                                        SQLiteToMainDB();
                                    }
                                    break;
                                }
                                m_bIsCentralMainSQLRunning = false;
                                break;
                            }
                        }
                    }
                   
                }

                // Failure rows that were added to m_FailedDataTable, under
                // Locker_FailedFilesCount, by other threads are moved into the staging table here.
                if (CopyDataTable)
                {
                    lock (Locker_FailedFilesCount)
                    {
                        if (m_FailedDataTable.Rows.Count > 0)
                        {

                            // Merging first keeps rows still left in the staging table from an
                            // earlier failed flush; the staging table is then replaced by a copy,
                            // and the live table is emptied for new rows.
                            m_FailedDataTable.Merge(m_TempFailedDataTable);
                            m_TempFailedDataTable = m_FailedDataTable.Copy();
                            m_FailedDataTable.Clear();
                            TempFailedDT = true;
                            CopyDataTable = false;

                        }
                    }
                }

                // The staging table is flushed under its own lock, so writers to the live table
                // are not blocked by the database call.
                if (TempFailedDT)
                {
                    lock (Locker_FailedDataTable)
                    {
                        if (m_TempFailedDataTable.Rows.Count > 0)
                        {
                            // While m_bSQLiteToMainDB is set, rows go straight to SQLite, and the
                            // staging table is cleared only if that insert succeeds.
                            if (m_bSQLiteToMainDB)
                            {
                                if (InsertRowInSQLite(m_TempFailedDataTable))
                                {
                                    m_TempFailedDataTable.Clear();
                                    TempFailedDT = false;
                                }
                            }
                            else
                            {
                                // Otherwise a bulk insert into the main database is tried, and
                                // SQLite is used only when that insert fails.
                                if (!BulkErrorInfoInsertInMainDB(m_TempFailedDataTable))
                                {
                                    if (InsertRowInSQLite(m_TempFailedDataTable))
                                    {
                                        m_TempFailedDataTable.Clear();
                                        TempFailedDT = false;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
        }


        /// <summary>
        /// Does the same work as the counting overload, but without counting a file or waiting for
        /// the 1000-call threshold: the collection and the copy request happen on every call, and
        /// the 180-minute reconnect window and the flush rules are the same.
        /// </summary>
        private void InsertFailedData(ref bool TempFailedDT, ref bool CopyDataTable)
        {
            try
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                CopyDataTable = true;

                if (CheckTimeIntervalInMin(180, ref dLastWriteTime))
                {
                    while (!m_bIsCentralMainSQLRunning)
                    {

                        bool RestoreResult = ReadCentralDBInfo(m_DllFolderPath + @"\dbinfo.dat");
                        bool ConResult = MakeSQLConnectionCentralDB(m_CentralDBInfo);

                        bool TableResult = CheckErrorTableExistance();

                        if (RestoreResult && ConResult && TableResult)
                        {
                            m_bIsCentralMainSQLRunning = true;
                            if (!m_bSQLiteToMainDB)
                            {
                                SQLiteToMainDB();
                            }
                            break;
                        }
                        m_bIsCentralMainSQLRunning = false;
                        break;
                    }
                }


                if (CopyDataTable)
                {
                    lock (Locker_FailedFilesCount)
                    {
                        if (m_FailedDataTable.Rows.Count > 0)
                        {

                            m_FailedDataTable.Merge(m_TempFailedDataTable);
                            m_TempFailedDataTable = m_FailedDataTable.Copy();
                            m_FailedDataTable.Clear();
                            TempFailedDT = true;
                            CopyDataTable = false;

                        }
                    }
                }

                if (TempFailedDT)
                {
                    lock (Locker_FailedDataTable)
                    {
                        if (m_TempFailedDataTable.Rows.Count > 0)
                        {
                            if (m_bSQLiteToMainDB)
                            {
                                if (InsertRowInSQLite(m_TempFailedDataTable))
                                {
                                    m_TempFailedDataTable.Clear();
                                    TempFailedDT = false;
                                }
                            }
                            else
                            {
                                if (!BulkErrorInfoInsertInMainDB(m_TempFailedDataTable))
                                {
                                    if (InsertRowInSQLite(m_TempFailedDataTable))
                                    {
                                        m_TempFailedDataTable.Clear();
                                        TempFailedDT = false;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns false only when the file's "DATE_SIZE" alternate data stream equals a stamp
        /// built from the profile checksum, the last write time and the length; in that case the
        /// file is counted as scanned on a first pass. Every other outcome, including an exception,
        /// returns true, so the file is classified again.
        /// </summary>
        public bool checkNewOrModified(Profile ObjProfile, FSADataCollection ObjFileInfo, string ProfileCheckSum, bool bIsFirst, string FileServer, int ProfileId)
        {
            bool bIsNewOrModified = true;
            try
            {
                long FileLength = ObjFileInfo.ObjFileInfo.Length;
                // Each part is formatted separately and joined with literal separators, giving
                // MM/dd/yyyy HH:mm:ss no matter which separators the current culture uses.
                string LastWriteTime = ObjFileInfo.ObjFileInfo.LastWriteTime.ToString("MM") + "/" + ObjFileInfo.ObjFileInfo.LastWriteTime.ToString("dd") + "/" + ObjFileInfo.ObjFileInfo.LastWriteTime.ToString("yyyy") + " " + ObjFileInfo.ObjFileInfo.LastWriteTime.ToString("HH") + ":" + ObjFileInfo.ObjFileInfo.LastWriteTime.ToString("mm") + ":" + ObjFileInfo.ObjFileInfo.LastWriteTime.ToString("ss");
                // For checksum "abc" and a 2048-byte file the stamp is
                // "<PCHK>abc</PCHK><DATE>…</DATE><SIZE>2048</SIZE>", so a change to the profile
                // checksum, the write time or the size breaks the match.
                string CheckSumWithDateTimeAndSize = "<PCHK>" + ProfileCheckSum + "</PCHK><DATE>" + LastWriteTime + "</DATE><SIZE>" + FileLength.ToString() + "</SIZE>";

                string ADS = PInvokeWin32Api.ReadAlternateStream(ObjFileInfo.ObjFileInfo.FullName, "DATE_SIZE");

                // An empty file with no stored stamp returns true at once; in every other case the
                // comparison below decides.
                if (ADS != "" || FileLength != 0)
                {
                    if (CheckSumWithDateTimeAndSize == ADS)
                    {
                        lock (Locker_ScannedFilesCount)
                        {
                            if (bIsFirst)
                            {
                                m_ScannedFilesCount++;
                            }
                        }
                        return false;
                    }
                }
                else
                    return true;
            }
            catch (Exception ex)
            {
                // A file whose stamp cannot be read is recorded as failed the same way as in
                // GetSensitive, and it still returns true.
                if (bIsFirst)
                {
                    lock (Locker_FailedFilesCount)
                    {
                        if (!FailedFiles.Contains(ObjFileInfo))
                        {
                            FailedFiles.Add(ObjFileInfo);
                        }
                    }
                }
                else
                {
                    lock (Locker_FailedFilesCount)
                    {
                        InsertRowInDataTable("RTC", ObjProfile.DistributedClassifier, ObjFileInfo.ObjFileInfo.FullName, ex.Message, DateTime.Now, "", FileServer, ProfileId);
                    }
                }

            }
            return bIsNewOrModified;
        }

        /// <summary>
        /// Scans a spreadsheet package: every worksheet part under "xl/worksheets" is read for its
        /// raw cell values, and then the single part named by loc is read for its "t" text
        /// elements. Each block of text is given to ReadData separately. Parse errors are stored in
        /// ObjErrorDetails instead of being thrown.
        /// </summary>
        private void ParseDataXl(string filePath, string loc, List<Pattern> IRegexProfileCollection, List<Pattern> IStringProfileCollection, List<Pattern> ICaseStringProfileCollection, ref int[] iMatchCount, ref ErrorDetail ObjErrorDetails)
        {
            // The archive is opened outside the try, so a missing or unreadable file throws to the
            // caller rather than into ObjErrorDetails.
            ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(filePath);
            IEnumerable<ZipArchiveEntry> entries = archive.Entries.Where(b => b.FullName.Contains("xl/worksheets") && b.FullName.EndsWith(".xml"));
            try
            {
                foreach (ZipArchiveEntry entry in entries)
                {
                    using (Stream stream = entry.Open())
                    {
                        XmlTextReader xtr = new XmlTextReader(stream);
                        // Prohibiting DTDs makes a part that declares one throw, which ends up as
                        // an error detail.
                        xtr.DtdProcessing = DtdProcessing.Prohibit;
                        XDocument sheetDoc = XDocument.Load(xtr, LoadOptions.SetBaseUri);
                        XNamespace ns = sheetDoc.Root.Name.Namespace;

                        // Only "v" values of cells without a "t" attribute are taken; in
                        // SpreadsheetML a typed cell holds, for example, a shared-string index
                        // instead of the text itself.
                        IEnumerable<string> sArr = sheetDoc.Descendants(ns + "v")
                            .Where(x => x.Parent.Attribute("t") == null)
                            .Select(s => Environment.NewLine + s.Value);

                        // Every value already starts with a newline and Join adds another, so
                        // consecutive values are separated by two line breaks.
                        string LookedupData = string.Join(Environment.NewLine, sArr);
                        ReadData(LookedupData, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref ObjErrorDetails);
                    }
                }

                // The archive is closed and opened again before the loc part is read.
                archive.Dispose();
                archive = System.IO.Compression.ZipFile.OpenRead(filePath);
                entries = archive.Entries.Where(a =>
                {
                    return a.FullName == loc;
                });

                // The loc part is read only when exactly one entry has that name; otherwise no
                // second call to ReadData is made.
                if (entries.Count() == 1)
                {
                    using (Stream stream = entries.First().Open())
                    {
                        XmlTextReader xtr = new XmlTextReader(stream);
                        xtr.DtdProcessing = DtdProcessing.Prohibit;
                        XDocument sheetDoc = XDocument.Load(xtr, LoadOptions.SetBaseUri);
                        XNamespace ns = sheetDoc.Root.Name.Namespace;

                        IEnumerable<string> sArr = sheetDoc.Descendants(ns + "t")
                            .Select(s => Environment.NewLine + s.Value);

                        string LookedupData = string.Join(Environment.NewLine, sArr);
                        ReadData(LookedupData, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref ObjErrorDetails);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception message is kept for the caller, and the archive is still disposed
                // after the catch.
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }
            archive.Dispose();
        }

        /// <summary>
        /// Reads the one zip entry whose full name equals loc and passes the text of all its "t"
        /// elements to ReadData. Nothing is read when zero or several entries match, and parse
        /// errors set bIsSuccess to false together with the message.
        /// </summary>
        private void ParseData(string filePath, string loc, List<Pattern> IRegexProfileCollection, List<Pattern> IStringProfileCollection, List<Pattern> ICaseStringProfileCollection, ref int[] iMatchCount, ref ErrorDetail ObjErrorDetails)
        {
            ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(filePath);
            IEnumerable<ZipArchiveEntry> entries = archive.Entries.Where(a =>
            {
                return a.FullName == loc;
            });
            try
            {
                if (entries.Count() == 1)
                {
                    using (Stream stream = entries.First().Open())
                    {
                        XmlTextReader xtr = new XmlTextReader(stream);
                        xtr.DtdProcessing = DtdProcessing.Prohibit;
                        XDocument sheetDoc = XDocument.Load(xtr, LoadOptions.SetBaseUri);
                        XNamespace ns = sheetDoc.Root.Name.Namespace;

                        // Elements are searched in the root element's namespace, so "t" elements
                        // in any other namespace are not picked up.
                        IEnumerable<string> sArr = sheetDoc.Descendants(ns + "t")
                            .Select(s => Environment.NewLine + s.Value);
                        string LookedupData = string.Join(Environment.NewLine, sArr);
                        ReadData(LookedupData, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref ObjErrorDetails);
                    }
                }
            }
            catch (Exception ex)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }
            archive.Dispose();
            return;
        }

        /// <summary>
        /// Does the same as ParseData for a word-processing package: the "t" elements of the loc
        /// part, in the root's namespace, are joined with blank lines and passed to ReadData.
        /// </summary>
        private void ParseDataDocx(string filePath, string loc, List<Pattern> IRegexProfileCollection, List<Pattern> IStringProfileCollection, List<Pattern> ICaseStringProfileCollection, ref int[] iMatchCount, ref ErrorDetail ObjErrorDetails)
        {
            ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(filePath);
            IEnumerable<ZipArchiveEntry> entries = archive.Entries.Where(a =>
            {
                return a.FullName == loc;
            });
            try
            {
                if (entries.Count() == 1)
                {
                    using (Stream stream = entries.First().Open())
                    {
                        XmlTextReader xtr = new XmlTextReader(stream);
                        xtr.DtdProcessing = DtdProcessing.Prohibit;
                        XDocument sheetDoc = XDocument.Load(xtr, LoadOptions.SetBaseUri);
                        XNamespace ns = sheetDoc.Root.Name.Namespace;

                        IEnumerable<string> sArr = sheetDoc.Descendants(ns + "t")
                            .Select(s => Environment.NewLine + s.Value);
                        string LookedupData = string.Join(Environment.NewLine, sArr);
                        ReadData(LookedupData, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref ObjErrorDetails);
                    }
                }
            }
            catch (Exception ex)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }
            archive.Dispose();
            return;
        }

        /// <summary>
        /// Reads the loc part of an OpenDocument package and passes the text of its paragraph
        /// elements to ReadData; failures are reported through ObjErrorDetails.
        /// </summary>
        private void ParseDataOds(string filePath, string loc, List<Pattern> IRegexProfileCollection, List<Pattern> IStringProfileCollection, List<Pattern> ICaseStringProfileCollection, ref int[] iMatchCount, ref ErrorDetail ObjErrorDetails)
        {
            ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(filePath);
            IEnumerable<ZipArchiveEntry> entries = archive.Entries.Where(a =>
            {
                return a.FullName == loc;
            });
            try
            {
                if (entries.Count() == 1)
                {
                    using (Stream stream = entries.First().Open())
                    {
                        XmlTextReader xtr = new XmlTextReader(stream);
                        xtr.DtdProcessing = DtdProcessing.Prohibit;
                        XDocument sheetDoc = XDocument.Load(xtr, LoadOptions.SetBaseUri);
                        // The namespace is fixed to the OpenDocument text namespace instead of the
                        // root's, because text:p paragraphs sit in a different namespace from the
                        // document root.
                        XNamespace ns = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";

                        // The Value of each paragraph joins the text of all its nested elements,
                        // so spans inside a paragraph are included.
                        IEnumerable<string> sArr = sheetDoc.Descendants(ns + "p")
                            .Select(s => Environment.NewLine + s.Value);
                        string LookedupData = string.Join(Environment.NewLine, sArr);
                        ReadData(LookedupData, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref ObjErrorDetails);
                    }
                }
            }
            catch (Exception ex)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }
            archive.Dispose();
            return;
        }
    }
}
