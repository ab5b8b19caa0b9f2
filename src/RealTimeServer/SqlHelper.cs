using System;
using System.IO;
using System.Reflection;

namespace RealTimeServer
{
    /// <summary>
    /// The waiting list of tagging records that the DDC module takes up: a file beside the assembly.
    /// </summary>
    public static class SqlHelper
    {
        private static readonly object Locker_WaitingList = new object();

        public static string CommitToFile(string Content)
        {
            try
            {
                string strFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\DDCWaitingList.txt";
                lock (Locker_WaitingList)
                {
                    File.AppendAllText(strFilePath, Content);
                }
                return "Success";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
