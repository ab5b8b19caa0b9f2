/*
 * Holds the shared state of the real-time classifier and moves its results into SQL Server.
 * UpdateRealTimeData first reloads rows cached in .rtc files, bulk-copies all pending rows into a
 * scratch table, then copies them into the report table with one joined UPDATE. File paths and
 * per-file tags queued in m_DeleteRecord and m_RemovableRecord are deleted from RiskAnalysis in
 * batches under Locker_Tags; GetRemovableTag fills the second queue. The rest enumerates cluster
 * shares, logs on and impersonates a user for share access, fills extension lists, disposes, and
 * runs Tesseract OCR on image files.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using System.Xml.Linq;
using EPocalipse.IFilter;
using System.Security.Principal;
using System.Runtime.CompilerServices;
using System.Data.SQLite;
using DDEngine;
using DistributionServer;
using System.Management;
using System.Drawing;
using DataAccessLayer;
using System.Drawing.Imaging;

namespace RealTimeServer
{
    public partial class RealTimeClassification
    {
        //declared keyword to use for multithread setting
        public int THREADCOUNT = 20;
        private object Locker_TextReader = new object();
        private object Locker_ScannedFilesCount = new object();
        private object Locker_FileSizeCount = new object();
        private object Locker_FailedFilesCount = new object();
        private object Locker_FailedDataTable = new object();
        /// <summary>
        /// Guards the two delete queues while a batch is built, sent and reset.
        /// </summary>
        private object Locker_Tags = new object();
        private object Locker_ReadToEnd = new object();
        private SqlConnection m_CentralSqlConnection = new SqlConnection();
        private SqlConnection m_FSASqlConnection = new SqlConnection();
        private DataTable m_FailedDataTable = new DataTable();
        /// <summary>
        /// Pending real-time results; columns must exist as Record_id, ContentStream,
        /// RiskLevelStream, Confidence in that order, because the bulk copy maps columns by
        /// position.
        /// </summary>
        private DataTable m_RealTimeDataTable = new DataTable();
        private DataTable m_FailedSQLiteTOMainDBDataTable = new DataTable("tblErrorInfo");
        private DataTable m_TempFailedDataTable = new DataTable();
        private bool[] bMatchCount = null;
        private bool m_bIsThreadRunning = true;
        private int iTempCount = 0;
        private int m_ScannedFilesCount = 0;
        private int m_FailedFilesCount = 0;
        private string m_DllFolderPath = "";
        public bool bIsGetAllCount = false;
        /// <summary>
        /// Gates both RiskAnalysis delete batches; while false, queued records are kept.
        /// </summary>
        private bool m_bIsCentralMainSQLRunning = false;
        /// <summary>
        /// Gates UpdateRealTimeData, and is cleared when a transfer to the database fails.
        /// </summary>
        private bool m_bIsFSAMainSQLRunning = false;
        private bool m_bSQLiteToMainDB = true;
        private List<FSADataCollection> FailedFiles = new List<FSADataCollection>();
        private List<string> NotSupportedFileExtention = new List<string>();
        public string m_LogFolderpath = "";
        public string m_ProfileFolderpath = "";
        /// <summary>
        /// Folder scanned for .rtc cache files, which are read oldest first and deleted once
        /// parsed.
        /// </summary>
        public string m_CacheFolderPath = "";
        double dScannedFileInGB = 0;
        public string ErrorString = "";
        private SQLiteHelper ObjSQLiteHelper = new SQLiteHelper();
        private DatabaseInfo m_CentralDBInfo = new DatabaseInfo();
        private DatabaseInfo m_FSADBInfo = new DatabaseInfo();
        private DateTime dLastWriteTime = DateTime.Now;
        private string m_ProfileName = "";
        private bool m_TempFailedDT = false;
        private bool m_CopyDataTable = false;
        private PInvokeWin32Api m_PInvokeWin32Api = new PInvokeWin32Api();

        public int iLoopCount = 0;
        private bool bParallelLoopBreak = false;
        private List<FSAShareInfo> m_IFSAShareInfo = new List<FSAShareInfo>();
        private string m_RecordStamp = "";
        private string m_FSADBChange = "";
        private bool m_bFSADBChange = false;
        private int m_ProfileID = 0;
        public string m_ComponentType = "windows";
        public string m_FileServer = "";
        public List<WindowsClusterShareInfo> m_WinClusterList = new List<WindowsClusterShareInfo>();

        /// <summary>
        /// Impersonation context left active by a successful MakeTempConnection; callers use it to
        /// revert.
        /// </summary>
        public WindowsImpersonationContext m_wic = null;
        /// <summary>
        /// Accumulates across calls to GetWinClusterShareInfo; nothing here clears it.
        /// </summary>
        private List<WindowsClusterShareInfo> m_WinClusterShareInfo = new List<WindowsClusterShareInfo>();
        /// <summary>
        /// File paths whose RiskAnalysis rows are all deleted by the next DeleteInsensitiveFile.
        /// </summary>
        private List<string> m_DeleteRecord = new List<string>();
        /// <summary>
        /// File path and tag pairs whose RiskAnalysis rows are deleted by the next
        /// DeletePartialInsensitiveFile.
        /// </summary>
        private List<DeClassifyFiles> m_RemovableRecord = new List<DeClassifyFiles>();
        /// <summary>
        /// The only managed resource Dispose(true) releases.
        /// </summary>
        private Component component = new Component();
        private bool disposed = false;

        private void UpdateRealTimeData()
        {
            try
            {
                if (m_bIsFSAMainSQLRunning)
                {
                    // Cached rows are loaded first so they go out in the same bulk copy as rows
                    // already in memory.
                    ReadRealTimeDumpData();
                    using (SqlCommand cmd = new SqlCommand("", m_FSASqlConnection))
                    {
                        try
                        {
                            cmd.CommandText = "CREATE TABLE TmpTable(Record_id int,ContentStream nvarchar(MAX),RiskLevelStream nvarchar(MAX),Confidence nvarchar(MAX))";
                            // A creation error is ignored so the transfer still proceeds when
                            // TmpTable is left over from an earlier attempt.
                            try
                            {
                                cmd.ExecuteNonQuery();
                            }
                            catch
                            {
                            }

                            using (SqlBulkCopy objbulk = new SqlBulkCopy(m_FSASqlConnection))
                            {
                                // Timeout in seconds for the bulk copy; the UPDATE below gets 300
                                // seconds.
                                objbulk.BulkCopyTimeout = 660;
                                objbulk.DestinationTableName = "TmpTable";
                                objbulk.WriteToServer(m_RealTimeDataTable);
                                objbulk.Close();
                            }

                            cmd.CommandTimeout = 300;
                            // With both sensitive columns present, the report-log table is
                            // updated, matched on Num; otherwise the separate sensitive-data
                            // table, matched on Record_id. Both statements drop TmpTable
                            // afterwards.
                            if (m_bSensitiveColumnCSExist && m_bSensitiveColumnRLSExist)
                                cmd.CommandText = "UPDATE T SET T.ContentStream=Temp.ContentStream,T.RiskLevelStream=Temp.RiskLevelStream FROM tblSysazoReportLogs T INNER JOIN TmpTable Temp ON T.Num = Temp.Record_id; DROP TABLE TmpTable;";
                            else
                                cmd.CommandText = "UPDATE T SET T.ContentStream=Temp.ContentStream,T.RiskLevelStream=Temp.RiskLevelStream FROM SysazoSensitiveDataInformation T INNER JOIN TmpTable Temp ON T.Record_id = Temp.Record_id; DROP TABLE TmpTable;";
                            cmd.ExecuteNonQuery();
                            // Rows are cleared only after the UPDATE succeeds, so on failure they
                            // stay in memory for DumpRealTimeData.
                            m_RealTimeDataTable.Clear();
                        }
                        catch (Exception ex)
                        {
                            // Clearing the flag stops later calls from trying the database until
                            // something sets it again.
                            m_bIsFSAMainSQLRunning = false;
                            DumpRealTimeData();
                        }
                    }

                }
            }
            catch
            { }
        }

        private void ReadRealTimeDumpData()
        {
            try
            {
                if (Directory.Exists(m_CacheFolderPath))
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(m_CacheFolderPath);
                    FileInfo[] files = dirInfo.GetFiles("*.rtc");
                    // Oldest files first, so rows enter the table in the order they were cached.
                    List<System.IO.FileInfo> filesSorted = files.OrderBy(file => file.CreationTime).ToList();
                    foreach (System.IO.FileInfo file in filesSorted)
                    {
                        string str = File.ReadAllText(file.FullName);
                        // Each line is one record; blank lines are skipped.
                        var list = Regex.Split(str, Environment.NewLine);

                        for (int i = 0; i < list.Count(); i++)
                        {
                            if (list[i] != "")
                            {
                                var result = Regex.Split(list[i], "<LEP_RTC_SEP>");
                                int id;
                                // A line is kept only if it splits into exactly four fields and
                                // the first parses as an int; for example "42", text, risk, level
                                // gives Record_id 42. Other lines are dropped without notice.
                                if (result.Length == 4 && int.TryParse(result.First(), out id))
                                    InsertDataInRealTimeTable(id, result[1], result[2], result.Last());
                            }
                        }
                        // The file is deleted after its lines are parsed, even if some were
                        // skipped; an exception stops the loop and leaves later files for the next
                        // call.
                        File.Delete(file.FullName);
                    }
                }
            }
            catch
            { }
        }

        private void InsertDataInRealTimeTable(int RecordId, string ContentStream, string RiskLevelStream, string Confidence)
        {
            try
            {
                // If the table lacks any of these columns, the indexer throws and the row is
                // silently lost.
                DataRow dataRow = m_RealTimeDataTable.NewRow();

                dataRow["Record_id"] = RecordId;
                dataRow["ContentStream"] = ContentStream;
                dataRow["RiskLevelStream"] = RiskLevelStream;
                dataRow["Confidence"] = Confidence;

                m_RealTimeDataTable.Rows.Add(dataRow);
            }
            catch
            { }
        }

        public void DeleteInsensitiveFile()
        {
            try
            {
                lock (Locker_Tags)
                {
                    // Nothing is sent while the queue is empty or the central database is marked
                    // down.
                    if (m_DeleteRecord.Count() > 0 && m_bIsCentralMainSQLRunning)
                    {
                        string strCondition = "";
                        for (int i = 0; i < m_DeleteRecord.Count(); i++)
                        {
                            // Quotes are doubled for SQL literals and null becomes an empty
                            // string. For "a" and "b'c", the list grows to ",'a','b''c'" and the
                            // trim below removes the leading comma.
                            strCondition = strCondition + ",'" + (m_DeleteRecord[i] ?? "").Replace("'", "''") + "'";
                        }
                        strCondition = strCondition.Trim(',');
                        string sqlQuery = "delete from RiskAnalysis where FilePath in (" + strCondition + ")";

                        using (SqlCommand cmd = new SqlCommand(sqlQuery, m_CentralSqlConnection))
                        {
                            // The central connection is opened on first use and kept open.
                            if (!(m_CentralSqlConnection.State == ConnectionState.Open)) m_CentralSqlConnection.Open();
                            cmd.ExecuteNonQuery();
                        }
                        // The queue is reset only after the DELETE succeeds; on an exception it is
                        // kept and resent on the next call.
                        m_DeleteRecord = new List<string>();
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
        public void DeletePartialInsensitiveFile()
        {
            try
            {
                lock (Locker_Tags)
                {
                    if (m_RemovableRecord.Count() > 0 && m_bIsCentralMainSQLRunning)
                    {
                        string strCondition = "";
                        for (int i = 0; i < m_RemovableRecord.Count(); i++)
                        {
                            // Each pair becomes one OR clause that matches both path and tag.
                            strCondition = strCondition + " OR (FilePath = '" + m_RemovableRecord[i].FilePath.Replace("'", "''") + "' and ClassificationType = '" + m_RemovableRecord[i].Tag.Replace("'", "''") + "') ";
                        }
                        // Trimming the characters O, R and space from both ends removes the
                        // leading " OR " and the trailing space. The closing parenthesis stops the
                        // trim at the end, so a single pair yields "((FilePath = 'x' and
                        // ClassificationType = 'T'))".
                        strCondition = "(" + strCondition.Trim(new char[] { 'O', 'R', ' ' }) + ")";
                        string sqlQuery = "delete from RiskAnalysis where " + strCondition;

                        using (SqlCommand cmd = new SqlCommand(sqlQuery, m_CentralSqlConnection))
                        {
                            if (!(m_CentralSqlConnection.State == ConnectionState.Open)) m_CentralSqlConnection.Open();
                            cmd.ExecuteNonQuery();
                        }
                        // A null FilePath or Tag throws above, so the whole batch stays queued for
                        // retry.
                        m_RemovableRecord = new List<DeClassifyFiles>();
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        public void GetRemovableTag(string FilePath, string OldTag, string NewTag)
        {
            List<DeClassifyFiles> RemoveDetails = new List<DeClassifyFiles>();
            try
            {
                List<DeClassifyFiles> oldTagDeClassifyFiles;
                oldTagDeClassifyFiles = new List<DeClassifyFiles>();
                // Tags are stored as <n>tag</n> runs. Splitting on "<n>" leaves a leading piece
                // before the first tag, so both loops start at index 1.
                var OldTagArray = Regex.Split(OldTag, "<n>");
                for (int i = 1; i < OldTagArray.Count(); i++)
                {
                    var singleData = new DeClassifyFiles();
                    singleData.FilePath = FilePath;
                    singleData.Tag = Regex.Split(OldTagArray[i], "</n>").First();
                    oldTagDeClassifyFiles.Add(singleData);
                }

                List<DeClassifyFiles> newTagDeClassifyFiles;
                newTagDeClassifyFiles = new List<DeClassifyFiles>();
                var NewTagArray = Regex.Split(NewTag, "<n>");
                for (int i = 1; i < NewTagArray.Count(); i++)
                {
                    var singleData = new DeClassifyFiles();
                    singleData.FilePath = FilePath;
                    singleData.Tag = Regex.Split(NewTagArray[i], "</n>").First();
                    newTagDeClassifyFiles.Add(singleData);
                }

                // Old tags missing from the new set are queued for removal. Old "<n>A</n><n>B</n>"
                // and new "<n>B</n>" queue only A. This runs outside Locker_Tags.
                RemoveDetails = oldTagDeClassifyFiles.Where(s => !newTagDeClassifyFiles.Select(a => a.Tag).Contains(s.Tag)).ToList();
                m_RemovableRecord.AddRange(RemoveDetails);
            }
            catch
            {
            }
        }

        private void FillImageExtention()
        {
            try
            {
                // The list is replaced rather than appended to, so repeated calls leave no
                // duplicates.
                ImageFileExtention = new List<string>();
                ImageFileExtention.Add(".png");
                ImageFileExtention.Add(".jpg");
                ImageFileExtention.Add(".bmp");
                ImageFileExtention.Add(".tif");
                ImageFileExtention.Add(".gif");
                ImageFileExtention.Add(".ico");
                ImageFileExtention.Add(".tga");
                ImageFileExtention.Add(".pcx");
                ImageFileExtention.Add(".wbmp");
                ImageFileExtention.Add(".wmf");
                ImageFileExtention.Add(".jp2");
                ImageFileExtention.Add(".jpc");
                ImageFileExtention.Add(".pgx");
                ImageFileExtention.Add(".pnm");
                ImageFileExtention.Add(".ras");
                ImageFileExtention.Add(".mng");
                ImageFileExtention.Add(".ska");
                ImageFileExtention.Add(".raw");
                ImageFileExtention.Add(".psd");
                ImageFileExtention.Add(".TIFF"); // The All caps file extensions should not be listed. they have been included to keep backward compatibility.
                ImageFileExtention.Add(".JPEG");
                ImageFileExtention.Add(".PCX");
                ImageFileExtention.Add(".SKA");
                ImageFileExtention.Add(".emf");
            }
            catch (Exception ex)
            {

            }
        }

        private void FillOCRExtention()
        {
            try
            {
                // Replaced on each call, like the image list.
                OCRFileExtention = new List<string>();
                OCRFileExtention.Add(".dot");
                OCRFileExtention.Add(".doc");
                OCRFileExtention.Add(".docx");
                OCRFileExtention.Add(".dotx");
                OCRFileExtention.Add(".dotm");
                OCRFileExtention.Add(".docm");
                OCRFileExtention.Add(".dif");
                OCRFileExtention.Add(".dbf");
                //###Microsoft
                OCRFileExtention.Add(".pot");
                OCRFileExtention.Add(".ppa");
                OCRFileExtention.Add(".ppam");
                OCRFileExtention.Add(".pps");
                OCRFileExtention.Add(".ppsm");
                OCRFileExtention.Add(".potx");
                OCRFileExtention.Add(".pdf");
                OCRFileExtention.Add(".ppt");
                OCRFileExtention.Add(".pptx");
                OCRFileExtention.Add(".pptm");
                OCRFileExtention.Add(".mht");
                OCRFileExtention.Add(".mhtml");
                //###Open Office
                OCRFileExtention.Add(".odg");
                OCRFileExtention.Add(".otg");
                OCRFileExtention.Add(".ott");
                OCRFileExtention.Add(".otp");
                OCRFileExtention.Add(".ots");
                OCRFileExtention.Add(".odt");
                OCRFileExtention.Add(".odp");
                //###StarOffice
                OCRFileExtention.Add(".sxw");
                OCRFileExtention.Add(".stw");
                OCRFileExtention.Add(".uot");
                OCRFileExtention.Add(".sxi");
                OCRFileExtention.Add(".sti");
                OCRFileExtention.Add(".sxc");
                OCRFileExtention.Add(".stc");
                //###Microsoft
                OCRFileExtention.Add(".xlm");
                OCRFileExtention.Add(".xml");
                OCRFileExtention.Add(".xlr");
                OCRFileExtention.Add(".xlsm");
                OCRFileExtention.Add(".xps");
                OCRFileExtention.Add(".xls");
                //-------TEX
                OCRFileExtention.Add(".tex");
                OCRFileExtention.Add(".rtf");
                OCRFileExtention.Add(".wks");
                OCRFileExtention.Add(".wps");
                OCRFileExtention.Add(".wpd");
            }
            catch (Exception ex)
            {

            }
        }

        public void GetWinClusterShareInfo(string strClusterName)
        {
            try
            {
                List<GetNetShares.SHARE_INFO_2> shareList = GetNetShares.BuildNetShareEnumList(strClusterName);

                foreach (GetNetShares.SHARE_INFO_2 share in shareList)
                {
                    WindowsClusterShareInfo winClusterInfo = new WindowsClusterShareInfo();
                    // Drive-root shares, empty paths and paths ending in "/" are skipped.
                    if (share.Path.EndsWith(@":\") || share.Path == "" || share.Path.EndsWith(@"/"))
                    {
                        continue;
                    }
                    int colonidx = share.Path.IndexOf(@":\");
                    int slashidx = share.Path.IndexOf("/");
                    // "D:\Data\Fin" has the colon at index 1 and gives "Data\Fin"; "/vol/x" starts
                    // with a slash and gives "vol/x". Any other form leaves
                    // SharePathWithOutClusterName unset.
                    if (colonidx > 0)
                    {
                        winClusterInfo.SharePathWithOutClusterName = share.Path.Substring(colonidx + 2);
                    }
                    else if (slashidx == 0)
                    {
                        winClusterInfo.SharePathWithOutClusterName = share.Path.Substring(slashidx + 1);
                    }
                    winClusterInfo.LocalPath = share.Path;
                    winClusterInfo.ShareName = share.NetName;
                    // UNC form of the share, built from the cluster name and share name, for
                    // example \\name\share.
                    winClusterInfo.SharePath = "\\\\" + strClusterName + "\\" + share.NetName;

                    m_WinClusterShareInfo.Add(winClusterInfo);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Logs on with the given credentials, impersonates that user and then connects to the
        /// server. It returns true only if logon succeeds and the connection result is 0 or one of
        /// the two accepted codes.
        /// </summary>
        public bool MakeTempConnection(string ServerIP, string DomainNameWithUserName, string Password)
        {
            bool bReturn = false;
            try
            {
                WindowsIdentity originalIdentity = WindowsIdentity.GetCurrent();
                IntPtr userHandle = new IntPtr();
                Connection objConnection = new Connection();
                ErrorDetail objErrorDetail = new ErrorDetail();
                string Drive = "";
                int ret = 0;

                // Without a backslash, the first and last parts are the same string, so the whole
                // value serves as both domain and user.
                string[] userNameSplit = DomainNameWithUserName.Split('\\');
                string strDomain = "";
                if (userNameSplit.First().Contains("."))
                {
                    // A dotted domain loses its last label, so "ab.cd.ef" becomes "ab.cd".
                    strDomain = userNameSplit.First().Remove(userNameSplit.First().LastIndexOf(userNameSplit.First().Split('.').Last())).TrimEnd('.');
                }
                else
                    strDomain = userNameSplit.First();

                // A nonzero return is treated as a successful logon; only then is impersonation
                // started.
                if (LogonUser(userNameSplit.Last(), strDomain.TrimEnd('.'), Password, 9, LOGON32_PROVIDER_DEFAULT, ref userHandle) != 0)
                {
                    WindowsIdentity impersonatedUser = new WindowsIdentity(userHandle);
                    // Impersonation stays active and m_wic stays set even if the connection step
                    // below fails and false is returned.
                    m_wic = impersonatedUser.Impersonate();
                    bReturn = true;
                    objConnection.CheckOrCreateConnection(userNameSplit.First(), userNameSplit.Last(), Password, ServerIP, ref Drive, "", ref ret, ref objErrorDetail);

                    if (ret != 0)
                    {
                        // The credential-conflict status and code 71 are accepted and leave the
                        // result true; any other nonzero code makes it false.
                        if (ret == (int)GetNetShares.NET_API_STATUS.ERROR_SESSION_CREDENTIAL_CONFLICT)
                        {
                        }
                        else if (ret == 71)
                        { }
                        else
                        {
                            lock (Locker_FailedFilesCount)
                            {
                                bReturn = false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                bReturn = false;
                // Logon or connection exceptions are logged to the log folder and reported as
                // false.
                WriteErrorLog(ex.Message, "", m_LogFolderpath, false);
            }
            return bReturn;
        }

        public void Dispose()
        {
            try
            {
                // Forces a full collection after release, which blocks until pending finalizers
                // run.
                Dispose(true);
                GC.SuppressFinalize(this);
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch
            { }
        }

        // Dispose(bool disposing) executes in two distinct scenarios.
        // If disposing equals true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.
        // If disposing equals false, the method has been called by the
        // runtime from inside the finalizer and you should not reference
        // other objects. Only unmanaged resources can be disposed.
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!this.disposed)
            {
                // If disposing equals true, dispose all managed
                // and unmanaged resources.
                if (disposing)
                {
                    // Dispose managed resources.
                    component.Dispose();
                }

                // Note disposing has been done.
                disposed = true;



            }
        }

        public DistributionServer.OCR ObjOCR = new DistributionServer.OCR();
        DDEngine.DDCRead ObjScanPDF = new DDEngine.DDCRead();

        /// <summary>
        /// Tessdata folder handed to every Tesseract engine; empty until set elsewhere.
        /// </summary>
        string TessDataPath = "";

        /// <summary>
        /// Recognises English text in an image file and returns it, or an empty string on error.
        /// Success is never set in ObjErrorDetails, so callers must initialise it.
        /// </summary>
        private string OCRTesseract(string FilePath, ref ErrorDetail ObjErrorDetails)
        {
            string strContent = "";
            try
            {
                // The image is decoded with System.Drawing; undecodable files raise exceptions
                // that are mapped to messages below.
                using (System.Drawing.Bitmap image = new System.Drawing.Bitmap(FilePath))
                if (image.PixelFormat.ToString() == "8207")
                {
                    // For this pixel format, the file is reloaded and cloned to 32bpp ARGB before
                    // recognition; other formats go to the engine as loaded.
                    using (System.Drawing.Bitmap img = new System.Drawing.Bitmap(FilePath))
                    using (System.Drawing.Bitmap clone = new Bitmap(img))
                    using (System.Drawing.Bitmap aux = clone.Clone(new Rectangle(0, 0, clone.Width, clone.Height), PixelFormat.Format32bppArgb))
                    {
                        // A new engine is created for each call and released with the page.
                        using (var engine = new Tesseract.TesseractEngine(TessDataPath, "eng", Tesseract.EngineMode.Default))
                        using (var page = engine.Process(aux))
                        strContent = page.GetText();
                    }

                }
                else
                {
                    using (var engine = new Tesseract.TesseractEngine(TessDataPath, "eng", Tesseract.EngineMode.Default))
                    using (var page = engine.Process(image))
                    strContent = page.GetText();
                }
            }
            catch (Exception ex)
            {
                // Exception messages are matched by prefix to give shorter error texts; any other
                // message is passed through unchanged.
                if (ex.Message.StartsWith("Failed to load image"))
                {
                    ObjErrorDetails.bIsSuccess = false;
                    ObjErrorDetails.strErrorMessage = "Failed to load image.";
                }
                else if (ex.Message.StartsWith("Parameter is not"))
                {
                    ObjErrorDetails.bIsSuccess = false;
                    ObjErrorDetails.strErrorMessage = "File type is not supported.";
                }
                else
                {
                    ObjErrorDetails.bIsSuccess = false;
                    ObjErrorDetails.strErrorMessage = ex.Message;
                }
            }
            return strContent;
        }

        /// <summary>
        /// Same recognition as OCRTesseract, but the image is loaded by Tesseract itself with no
        /// pixel-format conversion.
        /// </summary>
        private string OCRTesseractOld(string FilePath, ref ErrorDetail ObjErrorDetails)
        {
            string strContent = "";
            try
            {
                using (var engine = new Tesseract.TesseractEngine(TessDataPath, "eng", Tesseract.EngineMode.Default))
                {
                    using (var image = Tesseract.Pix.LoadFromFile(FilePath))
                    {
                        {
                            using (var page = engine.Process(image))
                            {
                                strContent = page.GetText();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.StartsWith("Failed to load image"))
                {
                    ObjErrorDetails.bIsSuccess = false;
                    ObjErrorDetails.strErrorMessage = "Failed to load image.";
                }
                else
                {
                    ObjErrorDetails.bIsSuccess = false;
                    ObjErrorDetails.strErrorMessage = ex.Message;
                }
            }
            return strContent;
        }

        #region OCR
        /// <summary>
        /// Filled by FillImageExtention.
        /// </summary>
        private List<string> ImageFileExtention = new List<string>();
        /// <summary>
        /// Filled by FillOCRExtention.
        /// </summary>
        private List<string> OCRFileExtention = new List<string>();
        private List<string> OCRImageFileExtention = new List<string>();

        private bool m_bOCREnable = false;
        #endregion

        #region Report Tables Name
        private bool m_bSensitiveTableExist = false;
        /// <summary>
        /// This flag and the next select the target table in UpdateRealTimeData; both must be true
        /// to update the report-log table.
        /// </summary>
        private bool m_bSensitiveColumnCSExist = false;
        private bool m_bSensitiveColumnRLSExist = false;
        List<TempVsPattern> mappedList = new List<TempVsPattern>();

        #endregion
    }
}
