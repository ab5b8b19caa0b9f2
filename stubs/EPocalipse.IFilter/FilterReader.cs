// Stand-in for EPocalipse.IFilter, which reads a file's text through the IFilter that Windows has
// registered for its type. This machine has no IFilters: plain-text types are read as text, and any
// other type throws "No IFilter defined for <extension>", as a Windows machine without its filter does.
using System;
using System.IO;

namespace EPocalipse.IFilter
{
    public class FilterReader : TextReader
    {
        private static readonly string[] PlainTextExtensions = { ".txt", ".csv", ".log", ".xml", ".htm", ".html" };
        private readonly StringReader m_Reader;

        public FilterReader(string fileName)
        {
            string strExtension = Path.GetExtension(fileName);
            if (Array.IndexOf(PlainTextExtensions, strExtension.ToLower()) < 0)
                throw new ArgumentException("No IFilter defined for " + strExtension);
            m_Reader = new StringReader(File.ReadAllText(fileName));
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
