/*
 * Provides wildcard pattern matching built on the .NET regex engine, and declares the kernel32
 * short and long path name functions for use elsewhere.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Security;
using System.Linq.Expressions;
using System.IO.Compression;


namespace RealTimeServer
{
    /// <summary>
    /// A Regex whose pattern is a file-style wildcard, translated by WildcardToRegex before the
    /// base constructor compiles it.
    /// </summary>
    public class Wildcard : Regex
    {
        public Wildcard(string pattern)
            : base(WildcardToRegex(pattern))
        {
        }

        public Wildcard(string pattern, RegexOptions options)
            : base(WildcardToRegex(pattern), options)
        {
        }

        public static string WildcardToRegex(string pattern)
        {
            // Escaping first makes every other regex character literal, then only * and ? are
            // reopened, and the anchors force a whole-string match: *.txt becomes ^.*\.txt$ and
            // a?c becomes ^a.c$.
            return "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
        }
    }

    public class LongShotPath
    {
        // Methods
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern int GetShortPathName([MarshalAs(UnmanagedType.LPTStr)] string path, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder shortPath, int shortPathLength);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern int GetLongPathName([MarshalAs(UnmanagedType.LPTStr)] string path, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder longPath, int longPathLength);
    }
}
