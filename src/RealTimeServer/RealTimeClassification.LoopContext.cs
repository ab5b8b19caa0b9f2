using System;
using System.Collections.Generic;
using XMLManager;

namespace RealTimeServer
{
    public partial class RealTimeClassification
    {
        /// <summary>
        /// What one run of GetSensitive hands to the classification of each of its files.
        /// </summary>
        private sealed partial class ClassificationLoopContext
        {
            public RealTimeClassification Classifier;
            public Profile ObjProfile;
            public List<Pattern> IRegexProfileCollection;
            public List<Pattern> IStringProfileCollection;
            public List<Pattern> ICaseStringProfileCollection;
            public string FileServer;
            public int ProfileID;
            public bool bIsFirst;
            public int iLocalFileCount;
            /// <summary>
            /// Starts empty rather than null, so text can be appended to it without a null check.
            /// </summary>
            public string strInterimFileContent = string.Empty;

            /// <summary>
            /// The logical path of the file being tagged.
            /// </summary>
            private sealed class FilePathScope
            {
                public ClassificationLoopContext Parent;
                public string strFileLogicalPath;

                public bool IsFileOnShare(FSAShareInfo ObjShareInfo)
                {
                    // Ordinal, case-insensitive prefix test, so \\srv\Share\a.txt counts as on
                    // share \\SRV\share.
                    return strFileLogicalPath.StartsWith(ObjShareInfo.SharePath, StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        /// <summary>
        /// A file mask that holds a wildcard character.
        /// </summary>
        private bool CheckForWildCard(string FileType)
        {
            // Any one of these characters marks a wildcard, so a mask such as "a-b.txt" counts as
            // one too.
            return FileType.IndexOfAny(@"&?[]!-#*%".ToCharArray()) >= 0;
        }

        /// <summary>
        /// A path as the system gives it (\\?\UNC\server\share) back as a UNC path (\\server\share).
        /// </summary>
        private string ConvertSystemPath(string FilePath)
        {
            // Every occurrence is replaced, and a path without the prefix comes back unchanged.
            return FilePath.Replace(@"\\?\UNC\", @"\\");
        }
    }
}
