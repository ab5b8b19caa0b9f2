/*
 * Starts real-time classification for a profile and strips temporary tag segments from strings.
 * The start method first builds the image and OCR extension lists and merges them into one
 * combined list, then sets the OCR flag from the profile's file mask. It then picks a start path
 * from the dataset component. A "wincluster" component gets every database info and file server;
 * any other value gets only the first database info.
 */
namespace RealTimeServer
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.IO.Compression;
    using System.Runtime.InteropServices;
    using DataAccessLayer;
    using System.Linq.Expressions;
    using XMLManager;

    public partial class RealTimeClassification
    {
        private static Dictionary<string, string> UNCToLogicalPath = new Dictionary<string, string>();
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        /// <summary>
        /// SetLastError lets a failed logon's Win32 code be read afterwards with
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("advapi32.DLL", EntryPoint = "LogonUser", SetLastError = true)]
        public static extern int LogonUser(String lpszUsername, String lpszDomain, String lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

        /// <summary>
        /// Returns the string with every "&lt;t&gt;…&lt;/t&gt;" segment removed, e.g.
        /// "a&lt;t&gt;x&lt;/t&gt;b" becomes "ab". Any exception, such as an end tag before the
        /// start tag, is swallowed, and the string as trimmed so far is returned.
        /// </summary>
        private string removeTempTag(string ctag)
        {
            try
            {
                string startTag = "<t>";
                string endTag = "</t>";
                int cutStart = ctag.IndexOf(startTag) + startTag.Length;
                int cutEnd = ctag.IndexOf(endTag);

                // An absent start tag gives -1 + 3 = 2, which ends the loop. An end tag at index 0
                // also stops it.
                while (cutEnd > 0 && cutStart >= startTag.Length)
                {
                    string innerString = ctag.Substring(cutStart, cutEnd - cutStart);
                    // Replace drops every identical copy of the segment in one pass.
                    ctag = ctag.Replace(startTag + innerString + endTag, "");
                    cutStart = ctag.IndexOf(startTag) + startTag.Length;
                    cutEnd = ctag.IndexOf(endTag);
                }
            }
            catch (Exception)
            {
            }

            return ctag;
        }


        public bool StartRealTimeServer(Profile ObjProfile, List<DataAccessLayer.DatabaseInfo> p_FSADBInfo, List<string> pFileServerCollection, int ProfileID = 0)
        {
            bool bReturnValue = true;
            FillImageExtention();
            FillOCRExtention();
            OCRImageFileExtention.AddRange(OCRFileExtention);
            OCRImageFileExtention.AddRange(ImageFileExtention);
            if (ObjProfile.FileMask.OCREnabled == 1)
            {
                m_bOCREnable = true;
            }
            try
            {

                if (!string.IsNullOrEmpty(ObjProfile.Dataset.Component))
                {
                    m_ComponentType = ObjProfile.Dataset.Component.ToLower();
                }

                // A blank component leaves m_ComponentType at its earlier value. Lowercasing makes
                // the match case-insensitive.
                if (m_ComponentType == "wincluster")
                {
                    bReturnValue = StartWinClusterRealTimeServer(ObjProfile, p_FSADBInfo, pFileServerCollection, ProfileID);
                }
                else
                {
                    // An empty database list throws here, which is logged and returns false.
                    bReturnValue = StartRealTimeServer(ObjProfile, p_FSADBInfo[0], ProfileID);
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("StartRealTimeServer Error: " + ex.Message, "", m_LogFolderpath);
                bReturnValue = false;
            }

            return bReturnValue;
        }

    }
}
