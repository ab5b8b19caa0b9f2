using System.Collections.Generic;

namespace RealTimeServer
{
    /// <summary>
    /// A template and the names of its patterns.
    /// </summary>
    public class TempVsPattern
    {
        public string Temp { get; set; }
        public List<string> Pattern { get; set; }
    }

    /// <summary>
    /// A tag that a file no longer carries.
    /// </summary>
    public class DeClassifyFiles
    {
        public string FilePath { get; set; }
        public string Tag { get; set; }
    }

    public enum EClassificationStatus
    {
        None,
        Classify,
        Declassify,
        Reclassify
    }
}
