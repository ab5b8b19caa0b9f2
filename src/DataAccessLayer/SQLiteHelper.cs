/*
 * Keeps one SQLite connection open on a file named after the database and stores failed files as
 * rows of the single table tblErrorInfo. CreateDataBase has to run first, because every other
 * method uses the connection it opens. Inserts can be grouped between BeginTransaction and
 * CommitTransaction. Rows are read in rowid order and deleted from the lowest rowid up, so a
 * caller can read a page and then delete that many rows. Each statement is built by joining the
 * caller's table name and values into the SQL text.
 */
using System;
using System.Data.SQLite;
using System.IO;
using RealTimeServer;

namespace DataAccessLayer
{
    /// <summary>
    /// The local SQLite store of failed files, kept while the central database cannot take them.
    /// </summary>
    public class SQLiteHelper
    {
        /// <summary>
        /// Null until CreateDataBase succeeds and again after CloseConnection.
        /// </summary>
        private SQLiteConnection m_Connection;
        /// <summary>
        /// Null while no transaction is open; BeginTransaction keeps at most one.
        /// </summary>
        private SQLiteTransaction m_Transaction;

        /// <summary>
        /// Returns the flag of ObjErrorDetail, which this method only ever sets to false, so a
        /// detail that comes in already failed stays false even when the file opens.
        /// </summary>
        public bool CreateDataBase(string FolderPath, string DataBaseName, ref ErrorDetail ObjErrorDetail)
        {
            try
            {
                // Commits and closes any earlier file first, so a second call moves the helper to
                // the new file.
                CloseConnection();
                // For example, FolderPath "/tmp" and DataBaseName "failed" give
                // "/tmp\failed.sqlite", which becomes "/tmp/failed.sqlite" where the separator is
                // '/'.
                string strFilePath = (FolderPath + "\\" + DataBaseName + ".sqlite").Replace('\\', Path.DirectorySeparatorChar);
                m_Connection = new SQLiteConnection("Data Source=" + strFilePath + ";Version=3;");
                m_Connection.Open();
                using (SQLiteCommand cmd = m_Connection.CreateCommand())
                {
                    // IF NOT EXISTS keeps the rows of an existing file. InsertIntoDb gives no
                    // column list, so its FieldValues must supply all 13 values in this order.
                    cmd.CommandText = "CREATE TABLE IF NOT EXISTS tblErrorInfo (Id INTEGER, ClassifierType TEXT, AgentServer TEXT, FilePath TEXT, ErrorMessage TEXT, ErrorTime TEXT, Criticality TEXT, FileServer TEXT, ProfileId INTEGER, Reserve0 INTEGER, Reserve1 INTEGER, Reserve2 TEXT, Reserve3 TEXT)";
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                ObjErrorDetail.bIsSuccess = false;
                ObjErrorDetail.strErrorMessage = ex.Message;
            }
            return ObjErrorDetail.bIsSuccess;
        }

        public void BeginTransaction()
        {
            try
            {
                // A second call while a transaction is open does nothing. Any exception, such as
                // the one raised when no connection is open, is swallowed.
                if (m_Transaction == null)
                    m_Transaction = m_Connection.BeginTransaction();
            }
            catch (Exception)
            {
            }
        }

        public void CommitTransaction()
        {
            try
            {
                if (m_Transaction != null)
                    m_Transaction.Commit();
                // Reached only when Commit did not throw; otherwise the old transaction stays set
                // and BeginTransaction will not start another one.
                m_Transaction = null;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Exceptions from SQLite reach the caller here, unlike in the transaction methods. Returns
        /// true when at least one row went in.
        /// </summary>
        public bool InsertIntoDb(string TableName, string FieldValues)
        {
            using (SQLiteCommand cmd = m_Connection.CreateCommand())
            {
                cmd.CommandText = "INSERT INTO " + TableName + " VALUES (" + FieldValues + ")";
                return cmd.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Mode must be the limit keyword: Mode "LIMIT", Count 50 and Start 100 give "ORDER BY
        /// rowid LIMIT 50 OFFSET 100", which is rows 101 to 150 in insert order. The caller owns
        /// the returned reader.
        /// </summary>
        public SQLiteDataReader GetDataFromSQLite(string TableName, int Start, int Count, string Mode)
        {
            SQLiteCommand cmd = m_Connection.CreateCommand();
            cmd.CommandText = "SELECT * FROM " + TableName + " ORDER BY rowid " + Mode + " " + Count + " OFFSET " + Start;
            return cmd.ExecuteReader();
        }

        public bool DeleteDataFromSQLite(string TableName, int Count)
        {
            using (SQLiteCommand cmd = m_Connection.CreateCommand())
            {
                // Removes the Count lowest rowids, which are the rows GetDataFromSQLite returns
                // with Start 0. Returns false on an empty table.
                cmd.CommandText = "DELETE FROM " + TableName + " WHERE rowid IN (SELECT rowid FROM " + TableName + " ORDER BY rowid LIMIT " + Count + ")";
                return cmd.ExecuteNonQuery() > 0;
            }
        }

        public void CloseConnection()
        {
            // Committing before the close keeps inserts that are still pending.
            CommitTransaction();
            if (m_Connection != null)
            {
                m_Connection.Close();
                m_Connection = null;
                m_Transaction = null;
            }
        }
    }
}
