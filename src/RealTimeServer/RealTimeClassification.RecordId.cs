/*
 * Looks up a record number in a report log table over a shared SQL connection and returns a flag,
 * logging any failure rather than throwing it.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using System.Data;
using System.IO.Compression;
using System.Data.SqlClient;
using System.CodeDom.Compiler;
namespace RealTimeServer
{
    /// <summary>
    /// Class used to perform Real-time classification.
    /// </summary>
    public partial class RealTimeClassification
    {
        private bool CheckRecordID(int RecordID)
        {
            // The result stays false when no row comes back, when the row's number equals
            // RecordID, or when an exception is caught.
            bool flag = false;
            try
            {

                // The shared connection is opened only when Closed and is left open afterward for
                // later calls.
                if (m_FSASqlConnection.State == ConnectionState.Closed)
                    m_FSASqlConnection.Open();

                using (SqlCommand objCommand = m_FSASqlConnection.CreateCommand())
                {
                    objCommand.CommandText = "select  TOP 1 NUM from tblSysazoReportLogs where Num = @RecordID";
                    objCommand.Parameters.AddWithValue("@RecordID", RecordID);
                    using (SqlDataReader reader = objCommand.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            if (reader.Read())
                            {
                                // An empty Num becomes 0; DBNull.ToString() gives an empty string,
                                // so a null column also yields 0.
                                Int32 ReturnedID = Convert.ToInt32(string.IsNullOrEmpty(reader["Num"].ToString()) ? "0" : reader["Num"].ToString());
                                // The result becomes true only when the returned number differs
                                // from the requested RecordID.
                                if (RecordID != ReturnedID)
                                {
                                    flag = true;
                                }
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // The error is written to the log folder, and the method returns false.
                WriteErrorLog("CheckRecordID : " + ex.Message, "", m_LogFolderpath);
            }
            return flag;
        }
    }
}
