/*
 * Maps a file path to the configured share or cluster share that contains it and builds a
 * NetworkFolder carrying that location's asset identifiers, credentials and data-source settings.
 * Each lookup is a prefix match over a list supplied by the caller, takes the first match in list
 * order, and returns null when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Runtime.InteropServices;
using System.IO.Compression;
using DataAccessLayer;
using XMLManager;

namespace RealTimeServer
{
    public partial class RealTimeClassification
    {
       
        private NetworkFolder GetNetworkFolder(string FilePath, List<FSAShareInfo> ShareInfoFSA)
        {
             
            // Prefix matching is case-sensitive with no separator check, so with overlapping
            // shares the earlier list entry wins.
            string strFileLogicalPath = ConvertSystemPath(FilePath);

            
            var LocalFile = ShareInfoFSA.Where(file => strFileLogicalPath.StartsWith(file.SharePath)).FirstOrDefault();
            
            if (LocalFile != null)
            {
                NetworkFolder oFolder = new NetworkFolder();
                oFolder.DataAssetID = LocalFile.DataAssetID;
                oFolder.DataAssetUID = LocalFile.DataAssetUID;
                oFolder.RootFolderID = LocalFile.RootFolderID;
                oFolder.RootFolderPath = LocalFile.SharePath ;
                oFolder.RootFolderUID = LocalFile.FolderUID;
                oFolder.FolderType = "SharePoint";
                oFolder.DomainName = LocalFile.Domain;
                oFolder.UserName = LocalFile.Username;

                oFolder.Password = LocalFile.Password;
                oFolder.IsShare = true;
                oFolder.ConnectionString = LocalFile.ConnectionString;
                oFolder.DataSourceName = LocalFile.DataSourceName;

                return oFolder;
            }
            else
            {
                return null;
            }
           

        }
        private NetworkFolder GetNetworkFolderFromClusterShare(string WinSharePath, List<WindowsClusterShareInfo> ClusterShareInfo,string Noderemotename, Cluster oCluster)
        {

           
            // Case-insensitive match that requires a backslash after the share path, so
            // \\clus\data2\x does not match share \\clus\data, and the bare share path itself
            // matches nothing.
            var LocalFile = ClusterShareInfo.Where(file => WinSharePath.StartsWith(file.SharePath + "\\", System.StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

            if (LocalFile != null)
            {
                string Physicalpath = LocalFile.LocalPath + WinSharePath.Substring(LocalFile.SharePath.Length);
                NetworkFolder FolderInfo = new NetworkFolder();

                FolderInfo.DataAssetID = oCluster.DataAssetID;
                FolderInfo.DataAssetUID = oCluster.DataAssetUID;
                FolderInfo.RootFolderPath = Physicalpath;
                // A fresh identifier on every call, unlike the share lookup, which copies a stored
                // folder identifier.
                FolderInfo.RootFolderUID = Guid.NewGuid();
                FolderInfo.FolderType = "SharePoint";
                FolderInfo.DomainName = oCluster.Domain;
                FolderInfo.UserName = oCluster.InstanceUser;
                FolderInfo.Password = oCluster.InstancePassword;
                FolderInfo.IsShare = true;
                FolderInfo.ConnectionString = oCluster.ConnectionString;
                FolderInfo.DataSourceName = oCluster.DataSourceName;


                return FolderInfo;
            }
            else
            {
                return null;
            }
           


        }
    }
}
