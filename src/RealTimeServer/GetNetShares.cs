using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Net.Sockets;



namespace RealTimeServer
{
    /// <summary>
    /// Wrappers over netapi32 calls that list a server's shares, open files and sessions.
    /// </summary>
    public class GetNetShares
    {
        //Constants
        protected const int MAX_PREFERRED_LENGTH = -1;
        /// <summary>
        /// NERR_BASE offsets: for example, NERR_BufTooSmall is 2100 + 23 = 2123.
        /// </summary>
        public enum NERR
        {
            NERR_Success = 0,
            ERROR_MORE_DATA = 234,
            ERROR_NO_BROWSER_SERVERS_FOUND = 6118,
            ERROR_INVALID_LEVEL = 124,
            ERROR_ACCESS_DENIED = 5,
            ERROR_INVALID_PARAMETER = 0x57,
            ERROR_NOT_ENOUGH_MEMORY = 8,
            ERROR_NETWORK_BUSY = 54,
            ERROR_BAD_NETPATH = 53,
            ERROR_NO_NETWORK = 1222,
            ERROR_INVALID_HANDLE_STATE = 1609,
            ERROR_EXTENDED_ERROR = 1208,
            NERR_BASE = 2100,
            NERR_UnknownDevDir = (NERR_BASE + 16),
            NERR_DuplicateShare = (NERR_BASE + 18),
            NERR_BufTooSmall = (NERR_BASE + 23),
        }
        // Structures
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHARE_INFO_2
        {

            /// <summary>
            /// Field order and types must match the native SHARE_INFO_2, because entries are read
            /// at a stride of Marshal.SizeOf.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string NetName;
            public int ShareType;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Remark;
            public int Permissions;
            public int MaxUsers;
            public int CurrentUsers;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Path;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Password;
        }

        // Methods
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int NetFileEnum(string servername, string basepath, string username, int level, ref IntPtr bufptr, int prefmaxlen, out int entriesread, out int totalentries, IntPtr resume_handle);

        /// <summary>
        /// The string fields are marked LPWStr explicitly, so they are read as Unicode regardless
        /// of CharSet.Auto.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct FILE_INFO_3
        {
            public int fi3_id;
            public int fi3_permission;
            public int fi3_num_locks;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string fi3_pathname;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string fi3_username;
        };

        [DllImport("netapi32", CharSet = CharSet.Unicode)]
        protected static extern int NetShareEnum(string lpServerName, int dwLevel, out IntPtr lpBuffer, int dwPrefMaxLen, out int entriesRead, out int totalEntries, ref int hResume);

        /// <summary>
        /// id is the fi3_id of an entry from BuildNetFileEnumList.
        /// </summary>
        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int NetFileClose(string servername, int id);

        /// <summary>
        /// Backed by uint; callers cast the members to int to compare them with the int return
        /// codes.
        /// </summary>
        public enum NET_API_STATUS : uint
        {
            NERR_Success = 0,

            // Invalid computername.
            NERR_InvalidComputer = 2351,

            // Operation only allowed on primary dc.
            NERR_NotPrimary = 2226,

            // Invalid operation on a special group (i.e. Admins, Account, Guest, or Users).data.
            NERR_SpeGroupOp = 2234,

            // User cannot be deleted; user is a member of the lastadmin group.
            NERR_LastAdmin = 2452,

            // The user name or password is invalid.
            NERR_BadPassword = 2203,

            // The password does not meet the password policy requirements. Check the minimum
            // password length, password complexity and password history requirements.
            NERR_PasswordTooShort = 2245,

            // The user name could not be found.
            NERR_UserNotFound = 2221,

            // Access is denied.
            ERROR_ACCESS_DENIED = 5,

            // Not enough storage is available to complete this operation.
            ERROR_NOT_ENOUGH_MEMORY = 8,

            // The parameter is incorrect.
            ERROR_INVALID_PARAMETER = 87,

            // The filename, directory name, or volume label syntax is incorrect.
            ERROR_INVALID_NAME = 123,

            // The value for parameter 'level' is not supported.
            ERROR_INVALID_LEVEL = 124,

            // More data is available.
            ERROR_MORE_DATA = 234,

            //An Existing connection(Session) conflit
            ERROR_SESSION_CREDENTIAL_CONFLICT = 1219

        }
        //Get Enum Connection List
        [DllImport("netapi32.dll", SetLastError = true)]
        public static extern int NetSessionEnum(
            [In, MarshalAs(UnmanagedType.LPWStr)] string ServerName,
            [In, MarshalAs(UnmanagedType.LPWStr)] string UncClientName,
            [In, MarshalAs(UnmanagedType.LPWStr)] string UserName,
            Int32 Level,
            out IntPtr bufptr,
            int prefmaxlen,
            ref int entriesread,
            ref int totalentries,
            ref int resume_handle);
        /// <summary>
        /// Must run only after every entry has been marshalled, because the string fields point
        /// into this buffer.
        /// </summary>
        [DllImport("Netapi32.dll", SetLastError = true)]
        public static extern int NetApiBufferFree(IntPtr Buffer);

        // Structure definition for SESSION_INFO_502
        // http://msdn.microsoft.com/en-us/library/windows/desktop/bb525396(v=vs.85).aspx
        public struct SESSION_INFO_502
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string si502_cname;                    // Computer name.
            [MarshalAs(UnmanagedType.LPWStr)]
            public string si502_username;					// User name.
            public uint si502_num_opens;                  // Number of open files or devices.
            public uint si502_time;                       // Seconds the session has been active.
            public uint si502_idle_time;                  // Seconds the session has been idle.
            public uint si502_user_flags;                 // User flags.
            [MarshalAs(UnmanagedType.LPWStr)]
            public string si502_cltype_name;              // Client operating system type string.
            [MarshalAs(UnmanagedType.LPWStr)]
            public string si502_transport;                // Names of the transport protocols that have sessions with the
            // server for this client; separates by CR LF.
        };

        /// <summary>
        /// Reads one batch of level-502 sessions, with the API sizing the buffer itself. Any other
        /// status than success or ERROR_MORE_DATA gives an empty list.
        /// </summary>
        public static List<SESSION_INFO_502> BuildNetSessionEnumList(string server)
        {
            List<SESSION_INFO_502> results = new List<SESSION_INFO_502>();

            IntPtr BufPtr;
            int res = 0;
            int EntriesRead = 0;
            int TotalEntries = 0;
            int resume_handle = 0;

            // Call the NetSessionEnum function.
            res = NetSessionEnum(server, null, null, 502, out BufPtr, MAX_PREFERRED_LENGTH, ref EntriesRead, ref TotalEntries, ref resume_handle);
            // If the call succeeds
            if ((res == (int)NET_API_STATUS.ERROR_MORE_DATA) || (res == (int)NET_API_STATUS.NERR_Success))
            {
                // Walks the buffer through a long so 64-bit addresses are kept. One entry is 48
                // bytes on 64-bit (4 pointers plus 4 uints) and 32 bytes on 32-bit.
                long p = (long)BufPtr;

                for (int i = 0; i < EntriesRead; i++)
                {
                    SESSION_INFO_502 stlocal =
                               (SESSION_INFO_502)Marshal.PtrToStructure(new System.IntPtr(p),
                           typeof(SESSION_INFO_502));
                    p += Marshal.SizeOf(typeof(SESSION_INFO_502));
                    results.Add(stlocal);
                }

            }
            // Freed whether or not the call succeeded.
            NetApiBufferFree(BufPtr);

            return results;
        }


        /// <summary>
        /// Lists files open on the server at level 3. Only full success yields entries; any other
        /// code, ERROR_MORE_DATA included, gives an empty list.
        /// </summary>
        public static List<FILE_INFO_3> BuildNetFileEnumList(string server)
        {
            List<FILE_INFO_3> results = new List<FILE_INFO_3>();
            int entriesRead;
            int totalEntries;
            IntPtr buffer = IntPtr.Zero;
            FILE_INFO_3 fileinfo = new FILE_INFO_3();

            int ret = NetFileEnum(server, null, null, 3, ref buffer, MAX_PREFERRED_LENGTH, out entriesRead, out totalEntries, IntPtr.Zero);
            if (ret == (int)NET_API_STATUS.NERR_Success)
            {
                for (int i = 0; i < entriesRead; i++)
                {
                    // One entry is 32 bytes on 64-bit (3 ints, 4 bytes padding, 2 pointers) and 20
                    // bytes on 32-bit.
                    IntPtr current = new IntPtr((long)buffer + (i * Marshal.SizeOf(fileinfo)));
                    fileinfo = (FILE_INFO_3)Marshal.PtrToStructure(current, typeof(FILE_INFO_3));
                    // Add each one to the list that will be returned.
                    results.Add(fileinfo);
                }
                NetApiBufferFree(buffer);
            }

            return results;
        }


        /// <summary>
        /// Lists level-2 shares, repeating with resumeHandle while the API reports ERROR_MORE_DATA,
        /// so every batch is collected.
        /// </summary>
        public static List<SHARE_INFO_2> BuildNetShareEnumList(string server)
        {
            List<SHARE_INFO_2> results = new List<SHARE_INFO_2>();


            int entriesRead;
            int totalRead;
            int lret;
            int resumeHandle = 0;


            do
            {
                // Reset on each pass so each batch is freed and the next one allocated separately.
                IntPtr bufPtr = IntPtr.Zero;
                lret = NetShareEnum(server, 2, out bufPtr, MAX_PREFERRED_LENGTH, out entriesRead, out totalRead, ref resumeHandle);

                if (entriesRead > 0)
                {
                    Type t = typeof(SHARE_INFO_2);
                    // 56 bytes on 64-bit (4 pointers, 4 ints, 8 bytes padding), 32 bytes on
                    // 32-bit.
                    int offset = Marshal.SizeOf(t);
                    for (long i = 0, ofs = (long)bufPtr; i < entriesRead; i++, ofs += offset)
                    {
                        IntPtr newBufPtr = new IntPtr(ofs);
                        SHARE_INFO_2 si = (SHARE_INFO_2)Marshal.PtrToStructure(newBufPtr, t);

                        results.Add(si);
                    }
                }
                NetApiBufferFree(bufPtr);
            } while (lret == (int)NET_API_STATUS.ERROR_MORE_DATA);
            return results;
        }

    }
}
