/*
 * Holds one logged file-system event as a flat set of settable properties, plus the file it
 * concerns as a FileInfo; the class has no logic of its own.
 */
using System.IO;

namespace RealTimeServer
{
    /// <summary>
    /// One file event that the File System Auditor logged, with the file it names.
    /// </summary>
    public class FSADataCollection
    {
        public int Num { get; set; }
        public string LOG_TIME_STAMP { get; set; }
        public string USER_NAME { get; set; }
        public string PATH_NAME { get; set; }
        public string RENAME_PATH { get; set; }
        public string EVENT_INFO { get; set; }
        public string EventStatusTitle { get; set; }
        public string OperationTitle { get; set; }
        public string PROCESS_NAME { get; set; }
        public string CLIENTHOST_NAME { get; set; }
        public string ContentStream { get; set; }
        public string RiskLevelStream { get; set; }
        public string LogicalPath { get; set; }
        public string UNCPath { get; set; }
        /// <summary>
        /// Set independently of PATH_NAME; nothing here keeps the two in step.
        /// </summary>
        public FileInfo ObjFileInfo { get; set; }
    }
}
