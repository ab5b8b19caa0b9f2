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
             
            string strFileLogicalPath = ConvertSystemPath(FilePath);

            
            var ObjShareInfo = ShareInfoFSA.Where(file => strFileLogicalPath.StartsWith(file.SharePath)).FirstOrDefault();
            
            if (ObjShareInfo != null)
            {
                NetworkFolder oFolder = new NetworkFolder();
                oFolder.DataAssetID = ObjShareInfo.DataAssetID;
                oFolder.DataAssetUID = ObjShareInfo.DataAssetUID;
                oFolder.RootFolderID = ObjShareInfo.RootFolderID;
                oFolder.RootFolderPath = ObjShareInfo.SharePath ;
                oFolder.RootFolderUID = ObjShareInfo.FolderUID;
                oFolder.FolderType = "SharePoint";
                oFolder.DomainName = ObjShareInfo.Domain;
                oFolder.UserName = ObjShareInfo.Username;

                oFolder.Password = ObjShareInfo.Password;
                oFolder.IsShare = true;
                oFolder.ConnectionString = ObjShareInfo.ConnectionString;
                oFolder.DataSourceName = ObjShareInfo.DataSourceName;

                return oFolder;
            }
            else
            {
                return null;
            }
           

        }
        private NetworkFolder GetNetworkFolderFromClusterShare(string WinSharePath, List<WindowsClusterShareInfo> ClusterShareInfo,string Noderemotename, Cluster oCluster)
        {

           
            var ObjShareInfo = ClusterShareInfo.Where(file => WinSharePath.StartsWith(file.SharePath + "\\", System.StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

            if (ObjShareInfo != null)
            {
                string Physicalpath = ObjShareInfo.LocalPath + WinSharePath.Substring(ObjShareInfo.SharePath.Length);
                NetworkFolder FolderInfo = new NetworkFolder();

                FolderInfo.DataAssetID = oCluster.DataAssetID;
                FolderInfo.DataAssetUID = oCluster.DataAssetUID;
                FolderInfo.RootFolderPath = Physicalpath;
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
