// Stand-in for EPocalipse.IFilter, which reads a file's text through the IFilter that Windows has
// registered for its type. This machine has no IFilters: plain-text types are read as text, the types
// that Windows' own filters read (Office 97-2003, RTF) are handed to catdoc, xls2csv and catppt, and any
// other type throws "No IFilter defined for <extension>", as a Windows machine without its filter does.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace EPocalipse.IFilter
{
    public class FilterReader : TextReader
    {
        private static readonly string[] PlainTextExtensions = { ".txt", ".csv", ".log", ".xml", ".htm", ".html" };
        private static readonly string[] CatdocExtensions = { ".doc", ".dot", ".rtf" };
        private static readonly string[] Xls2csvExtensions = { ".xls", ".xlt" };
        private static readonly string[] CatpptExtensions = { ".ppt", ".pps", ".pot" };
        private readonly StringReader m_Reader;

        public FilterReader(string fileName)
        {
            string strExtension = Path.GetExtension(fileName).ToLower();
            if (Array.IndexOf(PlainTextExtensions, strExtension) >= 0)
                m_Reader = new StringReader(File.ReadAllText(fileName));
            else if (Array.IndexOf(CatdocExtensions, strExtension) >= 0)
                m_Reader = new StringReader(ReadWith("catdoc", fileName));
            else if (Array.IndexOf(Xls2csvExtensions, strExtension) >= 0)
                m_Reader = new StringReader(ReadWith("xls2csv", fileName));
            else if (Array.IndexOf(CatpptExtensions, strExtension) >= 0)
                m_Reader = new StringReader(ReadWith("catppt", fileName));
            else
                throw new ArgumentException("No IFilter defined for " + Path.GetExtension(fileName));
        }

        // The text that a converter of Debian's catdoc package prints for the file, in UTF-8.
        private static string ReadWith(string strProgram, string fileName)
        {
            ProcessStartInfo start = new ProcessStartInfo(strProgram, "-d utf-8 \"" + fileName.Replace("\"", "\\\"") + "\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8
            };
            using (Process process = Process.Start(start))
            {
                string strText = process.StandardOutput.ReadToEnd();
                string strError = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new IOException(strProgram + ": " + strError.Trim());
                return strText;
            }
        }

        public override int Peek()
        {
            return m_Reader.Peek();
        }

        public override int Read()
        {
            return m_Reader.Read();
        }

        public override string ReadToEnd()
        {
            return m_Reader.ReadToEnd();
        }
    }
}
