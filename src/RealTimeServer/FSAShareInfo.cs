using System;
using DataAccessLayer;

namespace RealTimeServer
{
    /// <summary>
    /// A watched share: its FSA database, its paths, the credentials to reach it and the last record id read.
    /// </summary>
    public class FSAShareInfo
    {
        public DatabaseInfo FSADBInfo { get; set; }
        public string ClusterName { get; set; }
        public string ClusterNodeIP { get; set; }
        public string DomainNameWithUserName { get; set; }
        public string Password { get; set; }
        public string LogicalPath { get; set; }
        public string SharePath { get; set; }
        public string ServerIP { get; set; }
        public string ServerName { get; set; }
        public int RecordID { get; set; }
        public int DataAssetID { get; set; }
        public Guid DataAssetUID { get; set; }
        public int RootFolderID { get; set; }
        public Guid FolderUID { get; set; }
        public string Domain { get; set; }
        public string Username { get; set; }
        public string ConnectionString { get; set; }
        public string DataSourceName { get; set; }
    }
}
