/*
 * Buffers failed-file records, copies queued error rows from a local SQLite store into the central
 * SQL Server, and provides the file, folder and profile helpers that classification uses.
 * InsertRowInDataTable cleans each failure message, drops duplicates and adds the row to
 * m_FailedDataTable. The SQLiteToMainDB loop drains tblErrorInfo in batches through
 * BulkErrorInfoInsertInMainDB, which writes over the shared m_CentralSqlConnection.
 * ReadCentralDBInfo and ReadFSADBInfo parse UTF-16 info files into DatabaseInfo objects, and the
 * MakeSQLConnection methods turn such objects into the two shared connections that the bulk copy
 * and the schema checks need. m_bIsThreadRunning is the flag that StopRealTimeClassification
 * clears to end the background loop.
 */
using System;
using System.Data;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using SysazoDDCPro;
using System.Threading;
using DistributionServer;
using System.Data.SqlClient;
using System.Linq;
using System.Net;

using XMLManager;
using System.Data.SQLite;
using System.Text;
using DataAccessLayer;

namespace RealTimeServer
{
    public partial class RealTimeClassification
    {
        /// <summary>
        /// Builds one failure row and adds it to m_FailedDataTable unless an equal row is already
        /// there. It then counts the failure and flushes the batch once the table grows past 100
        /// rows. EnumerateFiles calls it inside lock Locker_FailedFilesCount, because it changes
        /// both the shared table and m_FailedFilesCount. Exceptions are swallowed, so a bad input
        /// such as a null ErrorMessage silently drops the row.
        /// </summary>
        private void InsertRowInDataTable(string ClassifierType, string AgentServer, string FilePath, string ErrorMessage, DateTime ErrorTime, string Criticality, string FileServer, int ProfileId, int Reserve0 = 0, int Reserve1 = 0, string Reserve2 = "", string Reserve3 = "")
        {
            try
            {
                // Quotes are removed from the message, and the long-path prefix is folded back to
                // a plain UNC form, for example \\?\UNC\srv\share\a.txt becomes \\srv\share\a.txt.
                // This lets the share mapping below match on the plain prefix.
                ErrorMessage = ErrorMessage.Replace("'", "").Replace("\\\\?\\UNC\\", "\\\\");
                FilePath = FilePath.Replace("\\\\?\\UNC\\", "\\\\");
                if (m_ComponentType == "windows")
                {
                    // Only the first share whose SharePath prefixes the file path is used, and the
                    // match ignores case. For example, with SharePath \\srv\share and LogicalPath
                    // D:\Data, the path \\srv\share\x\y.doc becomes D:\Data\x\y.doc, and the same
                    // swap is applied inside the message.
                    var extractedSharedPaths = m_IFSAShareInfo.Where(it => FilePath.StartsWith(it.SharePath, StringComparison.OrdinalIgnoreCase));
                    if (extractedSharedPaths.Count() > 0)
                    {
                        string sharePath = extractedSharedPaths.First().SharePath;
                        string logicalPath = extractedSharedPaths.First().LogicalPath;
                        FilePath = logicalPath + FilePath.Substring(sharePath.Length);
                        ErrorMessage = ErrorMessage.Replace(sharePath, logicalPath);
                    }
                }

                // Known low-level parser exception texts are replaced with short user-facing
                // messages. Any other message is stored as it is after the cleanup above.
                if (ErrorMessage.StartsWith("End of Central", StringComparison.OrdinalIgnoreCase) || ErrorMessage.StartsWith("Offset to Central", StringComparison.OrdinalIgnoreCase))
                {
                    ErrorMessage = "File cannot be processed.";
                }
                else if (ErrorMessage.StartsWith("Index was outside", StringComparison.OrdinalIgnoreCase))
                {
                    ErrorMessage = "File type is not supported.";
                }
                else if (ErrorMessage.StartsWith("Invalid character in the given encoding", StringComparison.OrdinalIgnoreCase))
                {
                    ErrorMessage = "File is failed to be classified.";
                }

                DataRow row = m_FailedDataTable.NewRow();
                row["ClassifierType"] = ClassifierType;
                row["AgentServer"] = AgentServer;
                row["FilePath"] = FilePath;
                row["ErrorMessage"] = ErrorMessage;
                row["ErrorTime"] = ErrorTime;
                row["Criticality"] = Criticality;
                row["FileServer"] = FileServer;
                row["ProfileId"] = ProfileId;
                row["Reserve0"] = Reserve0;
                row["Reserve1"] = Reserve1;
                row["Reserve2"] = Reserve2;
                row["Reserve3"] = Reserve3;

                // Duplicates are detected by comparing column positions 1, 2, 3, 7 and 8. The
                // check therefore depends on the column order m_FailedDataTable was built with,
                // not on the names assigned above. Position 8 is compared as an integer, so boxed
                // numbers of different types still match.
                bool IsExist = false;
                if (m_FailedDataTable.Rows.Count > 0)
                {
                    foreach (DataRow dr in m_FailedDataTable.AsEnumerable())
                    {
                        if (dr[1].Equals(row[1]) && dr[2].Equals(row[2]) && dr[3].Equals(row[3]) && dr[7].Equals(row[7]) && Convert.ToInt32(dr[8]) == Convert.ToInt32(row[8]))
                        {
                            IsExist = true;
                            break;
                        }
                    }
                }
                if (!IsExist)
                {
                    // The counter only counts rows that were actually added, so a repeated failure
                    // for the same file is not counted twice.
                    m_FailedFilesCount++;
                    m_FailedDataTable.Rows.Add(row);
                }

                // The threshold is strict, so the hand-off to InsertFailedData happens when the
                // 101st distinct row is added.
                if (m_FailedDataTable.Rows.Count > 100)
                {
                    InsertFailedData(ref m_TempFailedDT, ref m_CopyDataTable);
                }
            }
            catch (Exception ex)
            {
                var error = ex.Message;
            }
        }
        /// <summary>
        /// Moves error rows from the local SQLite tblErrorInfo into the central database, 1000 rows
        /// per batch, and returns true when a batch was transferred. After each successful batch it
        /// deletes the moved rows and calls itself with the same Start to fetch the next batch.
        /// This works because the deletion shifts the remaining rows forward.
        /// </summary>
        private bool InsertDataSQLiteToMainDB(int Start, int Range)
        {
            bool IsDone = false;
            try
            {
                // The using statement covers the whole if, so the reader stays open while the
                // recursive call below reads the next batch.
                using (SQLiteDataReader sqReader = ObjSQLiteHelper.GetDataFromSQLite("tblErrorInfo", Start, 1000, "limit"))
                if (sqReader.HasRows)
                {
                    m_FailedSQLiteTOMainDBDataTable.Clear();
                    m_FailedSQLiteTOMainDBDataTable.Load(sqReader);
                    int count = m_FailedSQLiteTOMainDBDataTable.Rows.Count;
                    if (count > 0)
                    {
                        // count is read before this call because BulkErrorInfoInsertInMainDB
                        // clears the table on success. The SQLite rows are deleted only when the
                        // copy reports success, so a failed copy leaves them queued for the next
                        // pass.
                        if (BulkErrorInfoInsertInMainDB(m_FailedSQLiteTOMainDBDataTable))
                        {
                            ObjSQLiteHelper.DeleteDataFromSQLite("tblErrorInfo", count);
                            InsertDataSQLiteToMainDB(Start, 1000);
                            IsDone = true;
                        }
                    }
                    else
                    {
                        ErrorDetail ObjErrorInfo = new ErrorDetail();
                        string dbPath = m_DllFolderPath + "\\SQLite";
                        if (!Directory.Exists(dbPath))
                        {
                            Directory.CreateDirectory(dbPath);
                        }

                        // Rebuilds the local store when it has grown too large. The length is
                        // divided by 1024 three times, so 2,147,483,648 bytes gives 2.0, which is
                        // above 1, and the file is deleted and recreated empty through
                        // CreateDataBase.
                        FileInfo SQLiteFile = new FileInfo(dbPath + "\\" + m_ProfileName + ".sqlite");
                        double filesize = (SQLiteFile.Length / 1024f) / 1024f;
                        filesize = filesize / 1024;
                        if (filesize > 1)
                        {
                            System.IO.File.Delete(SQLiteFile.FullName);
                            ObjSQLiteHelper.CreateDataBase(dbPath, m_ProfileName, ref ObjErrorInfo);
                        }

                        return IsDone = true;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("InsertDataSQLiteToMainDB : " + ex.Message, "", m_LogFolderpath);
            }
            return IsDone;
        }
        /// <summary>
        /// Bulk-copies a DataTable into the central SQL Server table whose name equals the
        /// DataTable's TableName. No column mappings are set, so SqlBulkCopy matches source and
        /// destination columns by position. The method returns false without touching the
        /// connection when m_bIsCentralMainSQLRunning is false.
        /// </summary>
        private bool BulkErrorInfoInsertInMainDB(DataTable FailedDataTable)
        {
            bool IsDone = false;
            try
            {
                if (!m_bIsCentralMainSQLRunning)
                {
                    return IsDone;
                }

                // The shared central connection is reopened only when its state reads Closed. It
                // is then left open for later callers.
                if (m_CentralSqlConnection.State.ToString() == "Closed")
                {
                    this.m_CentralSqlConnection.Open();
                }

                using (SqlBulkCopy bulkCopy = new SqlBulkCopy(m_CentralSqlConnection))
                {
                    bulkCopy.DestinationTableName = FailedDataTable.TableName;
                    try
                    {
                        bulkCopy.WriteToServer(FailedDataTable);
                        IsDone = true;
                        // The caller's table is emptied only after WriteToServer succeeds. On
                        // failure the rows stay in place and the error is logged.
                        FailedDataTable.Clear();
                    }
                    catch (Exception ex)
                    {
                        WriteErrorLog("Bulk Insertion Failed : " + ex.Message, "", m_LogFolderpath);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("BulkErrorInfoInsertInMainDB : " + ex.Message, "", m_LogFolderpath);
            }
            return IsDone;
        }

        /// <summary>
        /// Returns true when more than iTimeIntervalInMin minutes have passed since dLastWriteTime,
        /// and resets that time to now in the same step. For example, with an interval of 5, a last
        /// write at 10:00 and the time now 10:05:30, the gap is 5.5 minutes, so the method returns
        /// true and dLastWriteTime becomes 10:05:30. Exactly 5.0 minutes returns false and leaves
        /// the time unchanged.
        /// </summary>
        private bool CheckTimeIntervalInMin(int iTimeIntervalInMin, ref DateTime dLastWriteTime)
        {
            bool isDelayCleared = false;
            try
            {
                if ((DateTime.Now - dLastWriteTime).TotalMinutes > iTimeIntervalInMin)
                {
                    isDelayCleared = true;
                    dLastWriteTime = DateTime.Now;
                }
            }
            catch (Exception ex)
            {

            }
            return isDelayCleared;
        }
        /// <summary>
        /// Maps the Win32 network and disk error codes listed below to readable text. Any code not
        /// listed falls back to a generic folder-scan message, so the result is never empty.
        /// </summary>
        private string WindowsErrorCode(int ErrorCode)
        {
            string ErrorString = "";
            try
            {
                switch (ErrorCode)
                {
                    case 53:
                        ErrorString = "The network path was not found.";
                        break;
                    case 54:
                        ErrorString = "The network is busy.";
                        break;
                    case 64:
                        ErrorString = "The specified network name is no longer available.";
                        break;
                    case 65:
                        ErrorString = "Network access is denied.";
                        break;
                    case 66:
                        ErrorString = "The network resource type is not correct.";
                        break;
                    case 67:
                        ErrorString = "The network name cannot be found.";
                        break;
                    case 71:
                        ErrorString = "No more connections can be made to this remote computer at this time because there are already as many connections as the computer can accept.";
                        break;
                    case 85:
                        ErrorString = "The local device name is already in use.";
                        break;
                    case 86:
                        ErrorString = "The specified network password is not correct.";
                        break;
                    case 87:
                        ErrorString = "The parameter is incorrect.";
                        break;
                    case 112:
                        ErrorString = "There is not enough space on the disk.";
                        break;
                    default:
                        ErrorString = "One or more folders failed to scan.";
                        break;
                }
            }
            catch (Exception ex)
            {
            }
            return ErrorString;
        }
        /// <summary>
        /// Returns a lazy, top-level-only list of the files in FolderPath, excluding listed
        /// extensions and, when FileSizeLimit is not 0, files larger than that many megabytes. If
        /// the folder cannot be opened, the failure is recorded as an "RTC" row and null is
        /// returned, so callers must check for null.
        /// </summary>
        private IEnumerable<FileInfo> EnumerateFiles(Profile ObjProfile, string FolderPath, List<string> NotSupportedFileExtention, double FileSizeLimit, string FileServer, int ProfileId)
        {
            IEnumerable<FileInfo> FileList = null;
            try
            {
                try
                {
                    DirectoryInfo ObjDirectoryInfo = new DirectoryInfo(FolderPath);
                    if (FileSizeLimit != 0)
                    {
                        // The filters run only as the caller iterates, so GetFileSizeInMB is
                        // called once per file at that time. FileInfo.Extension includes the
                        // leading dot and is lowercased here, so the exclusion list must hold
                        // entries such as ".exe". A file whose size cannot be read measures 0 and
                        // passes the limit.
                        FileList = ObjDirectoryInfo.EnumerateFiles("*", SearchOption.TopDirectoryOnly).Where(it => !NotSupportedFileExtention.Contains(it.Extension.ToLower()) && GetFileSizeInMB(it.FullName) <= FileSizeLimit);
                    }
                    else
                    {
                        FileList = ObjDirectoryInfo.EnumerateFiles("*", SearchOption.TopDirectoryOnly).Where(it => !NotSupportedFileExtention.Contains(it.Extension.ToLower()));
                    }
                }
                catch (Exception ex)
                {
                    // Taken because InsertRowInDataTable changes m_FailedDataTable and
                    // m_FailedFilesCount, which other scanning threads share.
                    lock (Locker_FailedFilesCount)
                    {
                        InsertRowInDataTable("RTC", ObjProfile.DistributedClassifier, FolderPath, ex.Message, DateTime.Now, "", FileServer, ProfileId, 0, 0, "", "");
                    }
                }
            }
            catch (Exception)
            {
            }
            return FileList;
        }
        /// <summary>
        /// Walks every folder below RootDir depth-first, adding each one to DirectoryList before
        /// descending into it, and returns that same list. An error inside one folder stops only
        /// that folder's loop, and entries already added are kept.
        /// </summary>
        private List<string> DirSearch(Profile ObjProfile, string RootDir, ref List<string> DirectoryList)
        {
            try
            {
                foreach (string strDir in Directory.EnumerateDirectories(RootDir))
                {
                    DirectoryList.Add(strDir);
                    DirSearch(ObjProfile, strDir, ref DirectoryList);
                }
            }
            catch (Exception)
            {
            }
            return DirectoryList;
        }

        /// <summary>
        /// Collects every subdirectory below FolderPath in one recursive pass, then probes each one
        /// with GetDirectories and ignores the result and any failure.
        /// </summary>
        public IEnumerable<string> EnumerateDirectory(string FolderPath, string searchPattern, SearchOption searchOpt)
        {
            List<string> directories = new List<string>();
            try
            {
                // The list is replaced only after the whole enumeration finishes. If access is
                // denied or a path is too long during enumeration, the method returns the empty
                // list created above, and any other exception reaches the caller.
                directories = new List<string>(Directory.EnumerateDirectories(FolderPath, "*", System.IO.SearchOption.AllDirectories));
                for (int k = 0; k < directories.Count(); k++)
                {
                    try
                    {
                        Directory.GetDirectories(directories[k]);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                return directories;
            }
            catch (PathTooLongException)
            {
                return directories;
            }
            return directories;
        }


        /// <summary>
        /// Converts a UNC path to the long-path form by replacing each double backslash. For
        /// example, \\srv\share\f.txt becomes \\?\UNC\srv\share\f.txt. A local path such as C:\x
        /// has no double backslash and is returned unchanged, and a path that already has the
        /// prefix is left alone.
        /// </summary>
        private string GetWin32LongPath(string path)
        {
            //NOTE: This routine expects fully qualified path as arguement

            try
            {
                if (!path.StartsWith(@"\\?\UNC\"))
                {
                    path = path.Replace(@"\\", @"\\?\UNC\");
                }
            }
            catch (Exception ex)
            {

            }

            return path;
        }

        /// <summary>
        /// Returns the file length in megabytes, dividing by 1024 twice as floats, so 5,242,880
        /// bytes gives 5.0. Any failure, such as a missing file, returns 0.
        /// </summary>
        private double GetFileSizeInMB(string str_FilePath)
        {
            double FileSize = 0;
            try
            {
                FileInfo firstFile = new FileInfo(str_FilePath);
                long bytes = firstFile.Length;
                FileSize = (bytes / 1024f) / 1024f;
            }
            catch (Exception ex)
            {

            }
            return FileSize;
        }
        private bool ReadFSADBInfo(string FSASQLInfoFilePath)
        {
            bool IsSuccess = false;
            try
            {
                string[] FSADBInfo = System.IO.File.ReadAllLines(FSASQLInfoFilePath, Encoding.Unicode);
                if (FSADBInfo.Length > 5)
                {
                    m_FSADBInfo = new DatabaseInfo();
                    m_FSADBInfo.ServerName = FSADBInfo[1];
                    m_FSADBInfo.WindowsAuthentication = true;
                    if (int.Parse(FSADBInfo[2]) == 0)
                    {
                        m_FSADBInfo.WindowsAuthentication = false;
                        m_FSADBInfo.UserName = FSADBInfo[3];
                        m_FSADBInfo.Password = SysazoEncryption.DecryptString(FSADBInfo[4]);
                    }

                    m_FSADBInfo.DatabaseName = FSADBInfo[5];
                    IsSuccess = true;
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("Error ReadDBInfo : " + ex.Message, "", m_LogFolderpath);
            }
            return IsSuccess;
        }

        /// <summary>
        /// Parses the central database settings file with the same six-line UTF-16 layout and flag
        /// rule as ReadFSADBInfo. The password is stored in m_CentralDBInfo already decrypted, and
        /// MakeSQLConnectionCentralDB uses it as it is.
        /// </summary>
        private bool ReadCentralDBInfo(string SQLInfoFilePath)
        {
            bool IsSuccess = false;
            try
            {
                string[] CentralDBInfo = System.IO.File.ReadAllLines(SQLInfoFilePath, Encoding.Unicode);
                if (CentralDBInfo.Length > 5)
                {
                    m_CentralDBInfo = new DatabaseInfo();
                    m_CentralDBInfo.ServerName = CentralDBInfo[1];
                    m_CentralDBInfo.WindowsAuthentication = true;
                    if (int.Parse(CentralDBInfo[2]) == 0)
                    {
                        m_CentralDBInfo.WindowsAuthentication = false;
                        m_CentralDBInfo.UserName = CentralDBInfo[3];
                        m_CentralDBInfo.Password = SysazoEncryption.DecryptString(CentralDBInfo[4]);
                    }
                    m_CentralDBInfo.DatabaseName = CentralDBInfo[5];
                    IsSuccess = true;
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("Error ReadDBInfo : " + ex.Message, "", m_LogFolderpath);
            }
            return IsSuccess;
        }

        /// <summary>
        /// Builds a connection string from the given settings, replaces m_CentralSqlConnection with
        /// a new connection and opens it. It returns false and logs the error if building or
        /// opening fails. The server and database names are written to the log on each call.
        /// </summary>
        private bool MakeSQLConnectionCentralDB(DatabaseInfo ObjDatabaseInfo)
        {
            bool IsDone = false;
            try
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
                builder.InitialCatalog = ObjDatabaseInfo.DatabaseName;
                builder.DataSource = ObjDatabaseInfo.ServerName;
                // ConnectTimeout is in seconds, so opening may block for up to five minutes before
                // failing.
                builder.ConnectTimeout = 300;

                WriteErrorLog("Central Database IP : " + ObjDatabaseInfo.ServerName, "", m_LogFolderpath);
                WriteErrorLog("Central Database Name  : " + ObjDatabaseInfo.DatabaseName, "", m_LogFolderpath);

                // This ORs protocol flags into the process-wide ServicePointManager setting. It
                // affects every later .NET network call in the process, and any protocols already
                // enabled stay enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Ssl3 |
                        SecurityProtocolType.Tls |
                        SecurityProtocolType.Tls11 |
                        SecurityProtocolType.Tls12;

                if (ObjDatabaseInfo.WindowsAuthentication)
                {
                    builder.IntegratedSecurity = true;
                }
                else
                {
                    builder.UserID = ObjDatabaseInfo.UserName;
                    builder.Password = ObjDatabaseInfo.Password;
                }

                string connectionString = builder.ConnectionString;
                // The SqlClient builder writes Integrated Security=True, and SqlClient accepts
                // SSPI as an equivalent keyword for Windows authentication.
                if (ObjDatabaseInfo.WindowsAuthentication)
                {
                    connectionString = connectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");
                }

                m_CentralSqlConnection = new SqlConnection(connectionString);
                m_CentralSqlConnection.Open();

                IsDone = true;
            }
            catch (Exception ex)
            {
                WriteErrorLog("MakeSQLConnectionCentralDB  : " + ex.Message, "", m_LogFolderpath);
            }
            return IsDone;
        }

        /// <summary>
        /// Opens m_FSASqlConnection the same way MakeSQLConnectionCentralDB opens the central
        /// connection. On success it also clears any error string stored in the profile XML.
        /// </summary>
        private bool MakeSQLConnectionToFSADB(DatabaseInfo ObjDatabaseInfo)
        {
            bool IsDone = false;
            try
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
                builder.InitialCatalog = ObjDatabaseInfo.DatabaseName;
                builder.DataSource = ObjDatabaseInfo.ServerName;
                builder.ConnectTimeout = 300;

                WriteErrorLog("FSA Database IP : " + ObjDatabaseInfo.ServerName, "", m_LogFolderpath);
                WriteErrorLog("FSA Database Name  : " + ObjDatabaseInfo.DatabaseName, "", m_LogFolderpath);

                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Ssl3 |
                        SecurityProtocolType.Tls |
                        SecurityProtocolType.Tls11 |
                        SecurityProtocolType.Tls12;

                if (ObjDatabaseInfo.WindowsAuthentication)
                {
                    builder.IntegratedSecurity = true;
                }
                else
                {
                    builder.UserID = ObjDatabaseInfo.UserName;
                    builder.Password = SysazoEncryption.DecryptString(ObjDatabaseInfo.Password);
                }

                string connectionString = builder.ConnectionString;

                if (ObjDatabaseInfo.WindowsAuthentication)
                {
                    connectionString = connectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");
                }
                m_FSASqlConnection = new SqlConnection(connectionString);
                m_FSASqlConnection.Open();
                IsDone = true;
                // UpdateOTFErrorToProfile may save the profile and then sleep 30 seconds, so a
                // successful connect can block the caller for that long.
                UpdateOTFErrorToProfile("", m_ProfileID.ToString());
            }
            catch (Exception ex)
            {
                WriteErrorLog("MakeSQLConnectionToFSADB  : " + ex.Message, "", m_LogFolderpath, false);
            }
            return IsDone;
        }

        /// <summary>
        /// Tests the central connection by counting rows in tblErrorInfo. Any failure, whether a
        /// missing table, a closed connection or a timeout, returns false.
        /// </summary>
        private bool CheckErrorTableExistance()
        {
            bool IsDone = false;
            try
            {
                string CheckTableQuery = "SELECT COUNT(*) FROM tblErrorInfo";
                using (SqlCommand CommandCheckTable = new SqlCommand(CheckTableQuery, m_CentralSqlConnection))
                {
                    CommandCheckTable.ExecuteScalar();
                    IsDone = true;
                }
            }
            catch
            {
                IsDone = false;
            }

            return IsDone;
        }

        /// <summary>
        /// Checks the FSA database catalog for a table with this name. ExecuteScalar returns null
        /// when the query yields no row, which means the table does not exist. A null name is sent
        /// as an empty string, and any exception returns false.
        /// </summary>
        private bool CheckErrorTableExistance(string TableName)
        {
            bool IsDone = false;
            string CheckTableQuery = "SELECT * FROM sys.tables WHERE name = @TableName";
            try
            {
                using (SqlCommand CommandCheckTable = new SqlCommand(CheckTableQuery, m_FSASqlConnection))
                {
                    CommandCheckTable.Parameters.AddWithValue("@TableName", TableName ?? "");
                    object objScalar = CommandCheckTable.ExecuteScalar();
                    if (objScalar != null)
                    {
                        IsDone = true;
                    }
                    else
                    {
                        IsDone = false;
                    }
                }
            }
            catch
            {
                IsDone = false;
            }

            return IsDone;
        }
        /// <summary>
        /// Checks the FSA database schema views for a column with this name in this table, using
        /// the same null-means-absent rule as the table check.
        /// </summary>
        private bool CheckErrorColumnExistance(string TableName, string ColumnName)
        {
            bool isDone = false;
            string CheckTableQuery = "SELECT * FROM  INFORMATION_SCHEMA.COLUMNS WHERE table_name = @TableName AND column_name = @ColumnName";
            try
            {
                using (SqlCommand CommandCheckTable = new SqlCommand(CheckTableQuery, m_FSASqlConnection))
                {
                    CommandCheckTable.Parameters.AddWithValue("@TableName", TableName ?? "");
                    CommandCheckTable.Parameters.AddWithValue("@ColumnName", ColumnName ?? "");
                    object objScalar = CommandCheckTable.ExecuteScalar();
                    if (objScalar != null)
                    {
                        isDone = true;
                    }
                    else
                    {
                        isDone = false;
                    }
                }
            }
            catch
            {
                isDone = false;
            }
            return isDone;
        }
        /// <summary>
        /// Background loop that keeps moving queued SQLite error rows to the central database while
        /// m_bIsThreadRunning is true.
        /// </summary>
        private void SQLiteToMainDB()
        {
            try
            {
                while (m_bIsThreadRunning)
                {
                    // The wait comes before the work and the flag is checked only after it, so a
                    // stop request can take up to five minutes to end the loop.
                    Thread.Sleep(5 * 60 * 1000);
                    InsertDataSQLiteToMainDB(0, 1000);
                    // Committing and then beginning a new transaction makes each pass's SQLite
                    // changes durable and leaves a transaction open for the writes of the next
                    // interval.
                    ObjSQLiteHelper.CommitTransaction();
                    ObjSQLiteHelper.BeginTransaction();
                }
            }
            catch (Exception ex)
            {
                // An aborted thread is expected when the server shuts down, so only other errors
                // are logged.
                if (!ex.Message.Contains("Thread was being aborted"))
                {
                    WriteErrorLog("SQLiteToMainDB : " + ex.Message, "", m_LogFolderpath);
                }
            }
        }
        /// <summary>
        /// Compares the classification stored before with the one now read from the file's
        /// alternate data stream. A value that disappeared yields Declassify, and a value that
        /// appeared yields Classify. Every other case yields Reclassify, including both values
        /// empty or both unchanged. For example, an old value "A" with an empty new value gives
        /// Declassify. Any exception gives None.
        /// </summary>
        public EClassificationStatus GetClassificationStatus(string OldClassificationData, FileInfo ObjFileInfo, string[] RegexType)
        {
            EClassificationStatus ClassificationStatus;
            try
            {
                string NewClassificationData = PInvokeWin32Api.ReadAlternateStream(ObjFileInfo.FullName, "SYSAZO_FSRM");

                if (NewClassificationData == "" && OldClassificationData != "")
                {
                    ClassificationStatus = EClassificationStatus.Declassify;
                }
                else if (OldClassificationData == "" && NewClassificationData != "")
                {

                    ClassificationStatus = EClassificationStatus.Classify;
                }
                else
                {
                    ClassificationStatus = EClassificationStatus.Reclassify;
                }
            }
            catch (Exception ex)
            {

                ClassificationStatus = EClassificationStatus.None;
            }

            return ClassificationStatus;
        }
        /// <summary>
        /// Asks the background work to stop by clearing m_bIsThreadRunning after deleting the
        /// record stamp file. When bFSADBChange is set, it first leaves an empty marker file. Both
        /// paths are built by plain concatenation, with no separator added.
        /// </summary>
        public void StopRealTimeClassification(bool bFSADBChange = false)
        {
            try
            {
                if (File.Exists(m_ProfileFolderpath + m_RecordStamp))
                {
                    File.Delete(m_ProfileFolderpath + m_RecordStamp);
                }

                if (bFSADBChange)
                {
                    // Dispose releases the handle that File.Create returns, so the empty marker
                    // file is not left open.
                    File.Create(m_ProfileFolderpath + m_FSADBChange).Dispose();
                    WriteErrorLog("bFSADBChange : " + bFSADBChange.ToString(), "", m_LogFolderpath);
                }

                WriteErrorLog("Enter in  StopRealTimeClassification : ", "", m_LogFolderpath);

                m_bIsThreadRunning = false;
            }
            catch (Exception ex)
            {

            }
        }
        /// <summary>
        /// Writes the profile's settings, shared folders and search patterns to the log between two
        /// separator lines. A null property throws inside the block, and that exception is
        /// swallowed, so logging simply stops partway.
        /// </summary>
        public void WriteParameters(Profile ObjProfile)
        {
            try
            {

                WriteErrorLog("******************************************************************************** : " + ObjProfile.AgentHost.ToString(), "", m_LogFolderpath);
                WriteErrorLog("AgentHost : " + ObjProfile.AgentHost.ToString(), "", m_LogFolderpath);
                WriteErrorLog("Checksum : " + ObjProfile.Checksum.ToString(), "", m_LogFolderpath);
                WriteErrorLog("ClassifyNow : " + ObjProfile.ClassifyNow.ToString(), "", m_LogFolderpath);

                WriteErrorLog("Dataset Start : ", "", m_LogFolderpath);
                for (int a = 0; a < ObjProfile.Dataset.Sharefolders.Count(); a++)
                {

                    WriteErrorLog("Server : " + ObjProfile.Dataset.Sharefolders[a].Server, "", m_LogFolderpath);
                    WriteErrorLog("FolderPath : " + ObjProfile.Dataset.Sharefolders[a].FolderPath, "", m_LogFolderpath);
                }
                WriteErrorLog("Dataset End : ", "", m_LogFolderpath);

                WriteErrorLog("Description : " + ObjProfile.Description.ToString(), "", m_LogFolderpath);
                WriteErrorLog("DistributedClassifier : " + ObjProfile.DistributedClassifier.ToString(), "", m_LogFolderpath);
                WriteErrorLog("LastScanEndTime : " + ObjProfile.LastScanEndTime.ToString(), "", m_LogFolderpath);
                WriteErrorLog("LastScanError : " + ObjProfile.LastScanError.ToString(), "", m_LogFolderpath);
                WriteErrorLog("LastScanStartTime : " + ObjProfile.LastScanStartTime.ToString(), "", m_LogFolderpath);
                WriteErrorLog("LastScanStatus : " + ObjProfile.LastScanStatus.ToString(), "", m_LogFolderpath);
                WriteErrorLog("Name : " + ObjProfile.Name.ToString(), "", m_LogFolderpath);
                WriteErrorLog("ProfileChecksum : " + ObjProfile.ProfileChecksum.ToString(), "", m_LogFolderpath);
                WriteErrorLog("Templates : " + ObjProfile.Templates.ToString(), "", m_LogFolderpath);
                // Each pattern of each tag of each template is labelled by its Type. Types other
                // than the two named strings are logged as "String".
                for (int i = 0; i < ObjProfile.Templates.TemplateList.Count(); i++)
                {
                    for (int j = 0; j < ObjProfile.Templates.TemplateList[i].Tags.TagList.Count(); j++)
                    {
                        for (int k = 0; k < ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList.Count(); k++)
                        {
                            if (ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].Type == "Regular Expression")
                            {
                                WriteErrorLog("Regex : " + ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor, "", m_LogFolderpath);
                            }
                            else if (ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].Type == "Case Sensitive String")
                            {
                                WriteErrorLog("CaseString : " + ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor, "", m_LogFolderpath);
                            }
                            else
                            {
                                WriteErrorLog("String : " + ObjProfile.Templates.TemplateList[i].Tags.TagList[j].Patterns.PatternList[k].SearchFor, "", m_LogFolderpath);
                            }
                        }
                    }
                }
                WriteErrorLog("******************************************************************************** : " + ObjProfile.AgentHost.ToString(), "", m_LogFolderpath);
                WriteErrorLog(Environment.NewLine, "", m_LogFolderpath);
                WriteErrorLog(Environment.NewLine, "", m_LogFolderpath);
                WriteErrorLog(Environment.NewLine, "", m_LogFolderpath);
                WriteErrorLog(Environment.NewLine, "", m_LogFolderpath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes one trailing occurrence of value from source, for example "a.b.b" with ".b"
        /// gives "a.b". If source does not end with value, it is returned unchanged. A null source
        /// or value throws.
        /// </summary>
        public string TrimEnd(string source, string value)
        {
            if (!source.EndsWith(value))
                return source;
            else
                return source.Remove(source.LastIndexOf(value));
        }
        /// <summary>
        /// Sets the name and the four columns of m_RealTimeDataTable: an integer record id and
        /// three object columns. A second call throws on the duplicate column name, and that
        /// exception is caught, so the method returns false.
        /// </summary>
        private bool CreateColumnInRealTimeDataTable()
        {
            bool IsDone = false;
            try
            {
                m_RealTimeDataTable.TableName = "SysazoSensitiveDataInformation";
                DataColumn dataColomn = new DataColumn("Record_id");
                dataColomn.DataType = typeof(System.Int32);
                m_RealTimeDataTable.Columns.Add(dataColomn);

                dataColomn = new DataColumn("ContentStream");
                dataColomn.DataType = typeof(System.Object);
                m_RealTimeDataTable.Columns.Add(dataColomn);

                dataColomn = new DataColumn("RiskLevelStream");
                dataColomn.DataType = typeof(System.Object);
                m_RealTimeDataTable.Columns.Add(dataColomn);

                dataColomn = new DataColumn("Confidence");
                dataColomn.DataType = typeof(System.Object);
                m_RealTimeDataTable.Columns.Add(dataColomn);
                IsDone = true;
            }
            catch
            {

            }
            return IsDone;
        }

        /// <summary>
        /// Appends every row of m_RealTimeDataTable to a new randomly named .rtc file in the cache
        /// folder, one line per row.
        /// </summary>
        private void DumpRealTimeData()
        {
            // GetRandomFileName gives a name like abcdefgh.ijk; removing the dot gives
            // abcdefghijk, and the extension becomes .rtc.
            string strRtcDataFileName = Path.GetRandomFileName().Replace(".", "") + ".rtc";
            try
            {
                if (!Directory.Exists(m_CacheFolderPath))
                {
                    Directory.CreateDirectory(m_CacheFolderPath);
                }

                foreach (DataRow row in m_RealTimeDataTable.Rows)
                {
                    string RecordId = row["Record_id"].ToString(), ContentStream = row["ContentStream"].ToString();
                    string RiskLevelStream = row["RiskLevelStream"].ToString(), Confidence = row["Confidence"].ToString();

                    // The four fields are joined with a fixed separator token and ended with a
                    // newline. AppendAllText opens and closes the file once for each row.
                    System.IO.File.AppendAllText(m_CacheFolderPath + "\\" + strRtcDataFileName, RecordId + "<LEP_RTC_SEP>" + ContentStream + "<LEP_RTC_SEP>" + RiskLevelStream + "<LEP_RTC_SEP>" + Confidence + Environment.NewLine);
                }

                // The table is cleared only after every row has been written. If an error occurs,
                // the table keeps its rows and the exception is swallowed.
                m_RealTimeDataTable.Clear();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stores ErrorMSG as the error string in the profile XML and stamps OTFErrorChecksum with
        /// the current ticks. If the profile folder is unset, it falls back to a Profiles folder
        /// next to the executing assembly.
        /// </summary>
        private void UpdateOTFErrorToProfile(string ErrorMSG, string ProfileID)
        {
            try
            {
                if (string.IsNullOrEmpty(m_ProfileFolderpath))
                {
                    string dllFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    m_ProfileFolderpath = dllFolderPath.TrimEnd('\\') + "\\Profiles";
                }

                if (System.IO.File.Exists(m_ProfileFolderpath + "\\" + m_ProfileName + ".xml"))
                {
                    Profile ObjTempProfile;
                    // With an empty message, a stored error is cleared and saved first. The second
                    // pass below then finds the strings equal, so it saves nothing more.
                    if (ErrorMSG == "")
                    {
                        ObjTempProfile = (Profile)XMLParser.ParseXML(m_ProfileFolderpath + "\\" + m_ProfileName + ".xml", typeof(Profile));
                        if (!string.IsNullOrEmpty(ObjTempProfile.OTFErrorString))
                        {
                            ObjTempProfile.OTFErrorChecksum = DateTime.Now.Ticks;
                            if (ObjTempProfile.OTFErrorString != ErrorMSG)
                            {
                                ObjTempProfile.OTFErrorString = "";
                                XMLGenerator.SaveXML(m_ProfileFolderpath + "\\" + m_ProfileName + ".xml", ObjTempProfile, typeof(Profile));
                                WriteErrorLog("Update Error in XML . Name : " + m_ProfileName + ".xml", "", m_LogFolderpath);
                            }
                        }
                    }
                    // The profile is re-read so this pass sees any change saved above. The new
                    // checksum is written to disk only when a save follows.
                    ObjTempProfile = (Profile)XMLParser.ParseXML(m_ProfileFolderpath + "\\" + m_ProfileName + ".xml", typeof(Profile));
                    ObjTempProfile.OTFErrorChecksum = DateTime.Now.Ticks;


                    if (ObjTempProfile.OTFErrorString != ErrorMSG)
                    {
                        ObjTempProfile.OTFErrorString = ErrorMSG;
                        XMLGenerator.SaveXML(m_ProfileFolderpath + "\\" + m_ProfileName + ".xml", ObjTempProfile, typeof(Profile));
                        // After each save the caller is blocked for 30 seconds (30,000 ms).
                        Thread.Sleep(30000);
                        WriteErrorLog("Update Error in XML . Name : " + m_ProfileName + ".xml", "", m_LogFolderpath);
                    }
                }
                else
                {
                    WriteErrorLog("Profile XML not exist . Name : " + m_ProfileName + ".xml", "", m_LogFolderpath);
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("Error in UpdateOTFErrorToProfile : " + ex.Message, "", m_LogFolderpath);
            }
        }
    }
}
