/*
 * Opens authenticated connections to remote Windows shares through the Windows networking API and
 * checks that the share path can be reached afterwards. CheckOrCreateConnection drives the work:
 * it may resolve a second server form with GetIPorHost, calls ConnectIPCWNetAddConnection3 with up
 * to three user name forms per path, and calls CloseConnection to clear a conflicting session
 * before retrying. Failures are not thrown to callers; they go into the caller's ErrorDetail or,
 * in CloseConnection and WriteErrorLog, are swallowed. CheckNetAvailability and WriteErrorLog
 * stand apart as a ping probe and a text-file logger.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Net;
using System.Threading;
using System.Runtime.Remoting.Messaging;
using System.Reflection;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Net.Sockets;


namespace RealTimeServer
{
    public class Connection
    {
        #region Enum


        // Enumeration fo ResourceScope
        private enum ResourceScope : int
        {
            RESOURCE_CONNECTED = 1,    // e.g. don't show existing connections 
            RESOURCE_GLOBALNET = 2,    // e.g. show all Global network 
            RESOURCE_REMEMBERED = 3,   // e.g. show only remembered connections 
            RESOURCE_RECENT = 4,       // recently used resources 
            RESOURCE_CONTEXT = 5       // e.g. show resources in user's Network Neighborhood only 
        }

        //Enumeration of ResourceType
        private enum ResourceType : int
        {
            RESOURCETYPE_ANY = 0,     // e.g. show all shared resources 
            RESOURCETYPE_DISK = 1,    // e.g.show shared disk resources 
            RESOURCETYPE_PRINT = 2,   // e.g. show only shared print resources 
            RESOURCETYPE_RESERVED = 3 // Reserved. 

        }

        // Enumeration of ResourceDisplayType
        private enum ResourceDisplayType : int
        {
            RESOURCEDISPLAYTYPE_GENERIC = 0,      // e.g. no particular display preference 
            RESOURCEDISPLAYTYPE_DOMAIN = 1,       // e.g. show this resource as a domain 
            RESOURCEDISPLAYTYPE_SERVER = 2,       // e.g. show this resource as a server 
            RESOURCEDISPLAYTYPE_SHARE = 3,        // e.g. show this resource as a share 
            RESOURCEDISPLAYTYPE_FILE = 4,         // e.g. show this resource as a file 
            RESOURCEDISPLAYTYPE_GROUP = 5,        // e.g. show this resource as a group 
            RESOURCEDISPLAYTYPE_NETWORK = 6,      // e.g. show this resource as a network 
            RESOURCEDISPLAYTYPE_ROOT = 7,
            RESOURCEDISPLAYTYPE_SHAREADMIN = 8,   // e.g. ADMIN Share
            RESOURCEDISPLAYTYPE_DIRECTORY = 9,    // e.g. show tree directoty
            RESOURCEDISPLAYTYPE_TREE = 10,
            RESOURCEDISPLAYTYPE_NDSCONTAINER = 11 // e.g. show tree container. 

        }

        // Enumeration of ResouorceUsage
        private enum ResourceUsage : int
        {
            RESOURCEUSAGE_CONNECTABLE = 0x00000001,
            RESOURCEUSAGE_CONTAINER = 0x00000002,
            RESOURCEUSAGE_NOLOCALDEVICE = 0x00000004,
            RESOURCEUSAGE_SIBLING = 0x00000008,
            RESOURCEUSAGE_ATTACHED = 0x00000010

        }



        #endregion
        #region import
        internal const int RESOURCETYPE_ANY = 0;
        /// <summary>
        /// Mirrors the Win32 NETRESOURCE structure in sequential Unicode layout, so the field order
        /// and types must stay as they are for the native calls to read it correctly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NETRESOURCE
        {

            // Resource scope
            internal int dwScope;
            // Resource type
            internal int dwType;
            // Resource display type
            internal int dwDisplayType;
            // Resource usage
            internal int dwUsage;
            // Resource local name
            internal string LocalName;
            // Resource remote name -- Share/server name
            internal string RemoteName;
            // Resource Comment
            internal string Comment;
            // Resource Provider
            internal string Provider;
        }
        [DllImport("mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int WNetAddConnection2(
                ref NETRESOURCE oNetworkResource,
                string sPassword,
                string sUserName,
                int iFlags);
        /// <summary>
        /// The second argument is the update-profile flag and the third forces cancellation even
        /// when files are open.
        /// </summary>
        [DllImport("Mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int WNetCancelConnection2(string sLocalName, uint iFlags, int iForce);

        /// <summary>
        /// Connects to a remote resource and returns 0 on success or a Win32 error code, such as
        /// 1219 when a session to the same server already exists under other credentials.
        /// </summary>
        [DllImport("Mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int WNetAddConnection3(IntPtr hWndOwner, ref NETRESOURCE lpNetResource, string lpPassword, string lpUserName, int dwFlags);

        internal const int CONNECT_PROFILE_UPDATE = 1;
        internal const int CONNECT_INTERACTIVE = 8;
        internal const int CONNECT_PROMPT = 16;

        #endregion
        #region Methods


        /// <summary>
        /// Connects to the remote computer andauthenticates using the provided credentials.
        /// </summary>
        public bool CheckOrCreateConnection(string strDomainName, string strUserName, string strPassword,
            string strServerAddedbName, ref string strServerNameOrIp, string strShareFolderName, ref int nLogonstatus, ref ErrorDetail ObjErrorDetail)
        {

            // Never set to true: the method returns true only from the two early returns after a
            // successful directory check, and every other path returns false.
            bool bIsConnected = false;
            try
            {
                // Alternate user name forms tried when the plain name fails, e.g. user svc and
                // domain CORP give svc@CORP and CORP\svc.
                string strUserName1 = strUserName + "@" + strDomainName;
                string strUserName2 = strDomainName + "\\" + strUserName;

                //First try using Server Address Field Data
                if (string.IsNullOrEmpty(strServerNameOrIp))
                {
                    // When the caller has no second address, one is derived from the stored server
                    // name: an IP becomes its host name and a host name becomes its first resolved
                    // address; on lookup failure the stored name comes back unchanged.
                    strServerNameOrIp = GetIPorHost(strServerAddedbName, ref ObjErrorDetail);
                }

                // Server backslashes are trimmed on both ends and the share's leading backslash is
                // trimmed, e.g. \\srv\ and \data give srv\data, which is later checked as the UNC
                // path \\srv\data.
                string strServerIp = (strServerAddedbName.TrimStart('\\').TrimEnd('\\') + "\\" + strShareFolderName.TrimStart('\\'));
                // The second path uses the caller-supplied or resolved name or IP and is tried
                // only if it differs from the first.
                string strServerOldNameOrIp = (strServerNameOrIp.TrimStart('\\').TrimEnd('\\') + "\\" + strShareFolderName.TrimStart('\\'));

                //Add User Connection Using NetAdd Connection
                int iLogonstatus = ConnectIPCWNetAddConnection3(strServerIp, strUserName, strPassword);

                //If the Logon status code is 1219, then close the connection & again  add the user connction
                if (iLogonstatus == (int)GetNetShares.NET_API_STATUS.ERROR_SESSION_CREDENTIAL_CONFLICT)
                {
                    // Clears this machine's connections to the server before retrying with the
                    // same credentials; CloseConnection also pauses one second.
                    CloseConnection(strServerAddedbName, strShareFolderName);
                    iLogonstatus = ConnectIPCWNetAddConnection3(strServerIp, strUserName, strPassword);
                }

                // Status 1219 counts as connected throughout, so the alternate user name forms are
                // tried only for other failures.
                if (iLogonstatus != 0 && iLogonstatus != (int)GetNetShares.NET_API_STATUS.ERROR_SESSION_CREDENTIAL_CONFLICT)
                {
                    iLogonstatus = ConnectIPCWNetAddConnection3(strServerIp, strUserName1, strPassword);
                }
                if (iLogonstatus != 0 && iLogonstatus != (int)GetNetShares.NET_API_STATUS.ERROR_SESSION_CREDENTIAL_CONFLICT)
                {
                    iLogonstatus = ConnectIPCWNetAddConnection3(strServerIp, strUserName2, strPassword);
                }

                //Check user connection is success and also check the network file path is exist
                bool direxist = false;
                // A successful status is not enough on its own: the share directory must also be
                // visible over UNC before true is returned, and nLogonstatus then carries the
                // winning status.
                if (iLogonstatus == 0 || iLogonstatus == (int)GetNetShares.NET_API_STATUS.ERROR_SESSION_CREDENTIAL_CONFLICT)
                {
                    if (Directory.Exists("\\\\" + strServerIp))
                    {
                        nLogonstatus = iLogonstatus;
                        direxist = true;
                        return true;
                    }
                    else
                        direxist = false;
                }
   
                // Reached only when the first path gave no visible directory; the second path then
                // gets the same three user name forms and the same conflict handling.
                if (strServerIp != strServerOldNameOrIp)
                {
                    
                    if (iLogonstatus != 0 || !direxist)
                    {
                        // If older name or ip is different with new name or ip then try to connect from beginning
                        iLogonstatus = ConnectIPCWNetAddConnection3(strServerOldNameOrIp, strUserName, strPassword);

                        if (iLogonstatus == (int)GetNetShares.NET_API_STATUS.ERROR_SESSION_CREDENTIAL_CONFLICT)
                        {
                            // Closes connections keyed by the second server form, since that is
                            // the path being retried.
                            CloseConnection(strServerNameOrIp, strShareFolderName);
                            iLogonstatus = ConnectIPCWNetAddConnection3(strServerOldNameOrIp, strUserName, strPassword);
                        }

                        if (iLogonstatus != 0 && iLogonstatus != (int)GetNetShares.NET_API_STATUS.ERROR_SESSION_CREDENTIAL_CONFLICT)
                        {
                            iLogonstatus = ConnectIPCWNetAddConnection3(strServerOldNameOrIp, strUserName1, strPassword);
                        }
                        if (iLogonstatus != 0 && iLogonstatus != (int)GetNetShares.NET_API_STATUS.ERROR_SESSION_CREDENTIAL_CONFLICT)
                        {
                            iLogonstatus = ConnectIPCWNetAddConnection3(strServerOldNameOrIp, strUserName2, strPassword);
                        }

                        if (iLogonstatus == 0 || iLogonstatus == (int)GetNetShares.NET_API_STATUS.ERROR_SESSION_CREDENTIAL_CONFLICT)
                        {
                            if (Directory.Exists("\\\\" + strServerOldNameOrIp))
                            {
                                nLogonstatus = iLogonstatus;
                                direxist = true;
                                return true;
                            }
                            else
                                direxist = false;
                        }
                        else
                            bIsConnected = false;

                    }
                }

                if (!direxist && iLogonstatus == 0)
                {
                    bIsConnected = false;
                }

                // On the false path the caller still gets the last Win32 status, so a rejected
                // logon can be told apart from status 0 with no visible directory.
                nLogonstatus = iLogonstatus;

            }
            catch (Exception ex)
            {
                ObjErrorDetail.bIsSuccess = false;
                // nLogonstatus here is still the caller's input, since the working status is
                // copied into it only just before returning.
                ObjErrorDetail.strErrorMessage = "Logon Status Code : " + nLogonstatus.ToString() + "  Error : " + ex.Message;
            }

            return bIsConnected;
        }

        /// <summary>
        /// Closes a connection to a remote computer.
        /// </summary>
        public void CloseConnection(string strFileServerIP, string Folderpath)
        {
            try
            {
                string strFileServerIPFilePath = "";
                // Accepts the server with or without a leading \\ and normalises it to UNC form.
                if (!strFileServerIP.StartsWith(@"\\"))
                {
                    strFileServerIPFilePath = "\\\\" + strFileServerIP;
                }
                else
                    strFileServerIPFilePath = strFileServerIP;

                //Try to cancel the connecion with the file server
                WNetCancelConnection2(strFileServerIPFilePath, 0, 1);
                // After the server root, also cancels the IPC$ session and the share path, the
                // share twice with flags 0 and then 1 (update profile); every cancel is forced and
                // its result ignored.
                WNetCancelConnection2(strFileServerIPFilePath + @"\IPC$", 0, 1);
                WNetCancelConnection2(strFileServerIPFilePath + Folderpath, 0, 1);
                WNetCancelConnection2(strFileServerIPFilePath + Folderpath, 1, 1);
                System.GC.SuppressFinalize(this);
                // Fixed one-second pause before callers retry a connection; any exception in this
                // method is swallowed.
                Thread.Sleep(1000);
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Pings the server named in a path with a five-second timeout and returns true only on a
        /// successful reply.
        /// </summary>
        public bool CheckNetAvailability(string str_SystemPath, ref ErrorDetail ObjErrorDetail)
        {
            bool bIsAvailable = false;
            try
            {
                string strServerName = "";

                #region Get The Server Name and IP address
                if (str_SystemPath.StartsWith(@"\\"))
                {
                    // Splitting \\srv\share on backslashes gives empty, empty, srv, share, so the
                    // name is at index 2; one leading backslash puts it at index 1, and any other
                    // input is taken as a bare server name.
                    strServerName = str_SystemPath.Split('\\')[2];
                }
                else if (str_SystemPath.StartsWith(@"\"))
                {
                    strServerName = str_SystemPath.Split('\\')[1];
                }
                else
                {
                    strServerName = str_SystemPath;

                }

                #endregion

                //check Server RAESPOND
                System.Net.NetworkInformation.PingReply pr;
                using (System.Net.NetworkInformation.Ping p = new System.Net.NetworkInformation.Ping())
                    pr = p.Send(strServerName, 5000);
                if (pr.Status == System.Net.NetworkInformation.IPStatus.Success)
                {
                    bIsAvailable = true;
                }
            }
            catch (Exception ex)
            {
                // Lookup or ping failures, such as an unresolvable name, land here and leave the
                // result false.
                ObjErrorDetail.bIsSuccess = false;
                ObjErrorDetail.strErrorMessage = ex.Message;
            }
            return bIsAvailable;
        }

        /// <summary>
        /// Swaps the form of a host: an IP address is reverse-resolved to its host name and a name
        /// is resolved to its first address; on any failure the input is returned unchanged and
        /// ObjErrorDetail is marked failed.
        /// </summary>
        public string GetIPorHost(string strHost, ref ErrorDetail ObjErrorDetail)
        {
            //Get IP Address Based on Provided Host name
            string Ip_HostName = strHost;
            try
            {
                if (bIsIPAddress(strHost, ref ObjErrorDetail))
                {
                    IPHostEntry IP = System.Net.Dns.GetHostByAddress(strHost);
                    Ip_HostName = IP.HostName;
                }
                else
                {
                    var addresslist = System.Net.Dns.GetHostAddresses(strHost);
                    if (addresslist.Count() > 0)
                    {
                        // Takes the first address in resolver order, which may be IPv6.
                        Ip_HostName = addresslist[0].ToString();
                    }

                }
            }
            catch (Exception ex)
            {
                ObjErrorDetail.bIsSuccess = false;
                ObjErrorDetail.strErrorMessage = ex.Message;
            }


            return Ip_HostName;
        }

        /// <summary>
        /// Returns true exactly when IPAddress.Parse accepts the text; the parse exception is the
        /// only signal used.
        /// </summary>
        public bool bIsIPAddress(string strHost, ref ErrorDetail ObjErrorDetail)
        {
            bool bStatus = false;
            try
            {
                IPAddress.Parse(strHost);
                bStatus = true;
            }
            catch
            {
                bStatus = false;
            }

            return bStatus;
        }


        /// <summary>
        /// Appends one line per call, with local timestamp, path and error separated by three
        /// spaces, to one of three files in LogFolderpath, which defaults to a Logs folder beside
        /// the running assembly.
        /// </summary>
        public void WriteErrorLog(string FilePath, string Error, string LogFolderpath = "", bool bIsFailed = false, bool bIsSQL = false)
        {
            // All I/O errors are swallowed, so a failed log write never reaches the caller.
            try
            {
                if (string.IsNullOrEmpty(LogFolderpath))
                {
                    string ExcutingPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    LogFolderpath = ExcutingPath.TrimEnd('\\') + @"\Logs";
                }

                if (!Directory.Exists(LogFolderpath))
                {
                    Directory.CreateDirectory(LogFolderpath);
                }
                // bIsFailed takes precedence over bIsSQL; with neither set the line goes to the
                // connection log.
                if (bIsFailed)
                {
                    string FailedPath = LogFolderpath + @"\FailedFile.txt";
                    File.AppendAllText(FailedPath,  DateTime.Now.ToString() + "   " + FilePath + "   " + Error + Environment.NewLine);
                }
              else  if (bIsSQL)
                {
                    string SQLPath = LogFolderpath + @"\SQLInsertionLog.txt";
                    File.AppendAllText(SQLPath, DateTime.Now.ToString() + "   " + FilePath + "   " + Error + Environment.NewLine);
                }
              
                else
                {
                    string FolderPath = LogFolderpath + @"\DCLogs_Connection.txt";
                    File.AppendAllText(FolderPath, DateTime.Now.ToString() + "   " + FilePath + "   " + Error + Environment.NewLine);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Connects to the remote computer andauthenticates using the provided credentials.
        /// </summary>
        public static int ConnectIPCWNetAddConnection3(string Hostname, string UserName, string Password)
        {
            // The resource has no local name, so the connection is made to the UNC path without
            // mapping a drive; a null owner window and flags 0 mean no interactive prompt.
            NETRESOURCE resource = new NETRESOURCE();
            resource.dwType = RESOURCETYPE_ANY;
            resource.RemoteName = @"\\" + Hostname;
            // WNetAddConnection3 takes the password before the user name; its status is returned
            // unchanged.
            return WNetAddConnection3(IntPtr.Zero, ref resource, Password, UserName, 0);
        }
        #endregion
    }
}
