/*
 * Holds one clustered share's names and paths, letting GetNetworkFolderFromClusterShare turn a UNC
 * path under the share into a path on the cluster node.
 */
namespace RealTimeServer
{
    public class WindowsClusterShareInfo
    {

        string _ClusterName;
        string _ShareName;
        /// <summary>
        /// Matched as a prefix followed by a backslash; the remainder after it is appended to
        /// LocalPath to form the node-local file path.
        /// </summary>
        string _SharePath;
        string _SharePathWithOutClusterName;
        string _LocalPath;

        public string ClusterName
        {
            get { return _ClusterName; }
            set { _ClusterName = value; }
        }
        public string ShareName
        {
            get { return _ShareName; }
            set { _ShareName = value; }
        }
        public string SharePath
        {
            get { return _SharePath; }
            set { _SharePath = value; }
        }
        public string SharePathWithOutClusterName
        {
            get { return _SharePathWithOutClusterName; }
            set { _SharePathWithOutClusterName = value; }
        }
        public string LocalPath
        {
            get { return _LocalPath; }
            set { _LocalPath = value; }
        }
    }



}
