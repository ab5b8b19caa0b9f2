/*
 * Holds how a data asset is reached. NetworkFolder carries one root folder's path, its identifiers
 * and its login. Cluster carries only the asset's identifiers and its instance credentials, with
 * no folder path. Both carry the DataAssetID and DataAssetUID pair, a connection string and a data
 * source name.
 */
using System;

namespace RealTimeServer
{
    /// <summary>
    /// A root folder of a data asset, as the classifier reaches it.
    /// </summary>
    public class NetworkFolder
    {
        public int DataAssetID { get; set; }
        public Guid DataAssetUID { get; set; }
        public int RootFolderID { get; set; }
        public string RootFolderPath { get; set; }
        public Guid RootFolderUID { get; set; }
        public string FolderType { get; set; }
        public string DomainName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool IsShare { get; set; }
        public string ConnectionString { get; set; }
        public string DataSourceName { get; set; }
    }

    /// <summary>
    /// A Windows cluster data asset.
    /// </summary>
    public class Cluster
    {
        public int DataAssetID { get; set; }
        public Guid DataAssetUID { get; set; }
        public string Domain { get; set; }
        public string InstanceUser { get; set; }
        public string InstancePassword { get; set; }
        public string ConnectionString { get; set; }
        public string DataSourceName { get; set; }
    }
}
