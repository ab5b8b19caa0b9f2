// Stand-in for the Tesseract .NET wrapper, which no registry here serves. Only the members that
// RealTimeServer calls: TesseractEngine, Process(Bitmap or Pix) -> Page.GetText(), Pix.LoadFromFile.
// The OCR itself is done by the tesseract program (Debian's tesseract-ocr), run on the image file.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Tesseract
{
    public enum EngineMode
    {
        TesseractOnly = 0,
        LstmOnly = 1,
        TesseractAndLstm = 2,
        Default = 3
    }

    public class TesseractEngine : IDisposable
    {
        private readonly string m_DataPath;
        private readonly string m_Language;

        /// <summary>
        /// The engine mode is ignored here, unlike the real wrapper, which starts the OCR engine in
        /// that mode; a data path that does not exist is also skipped rather than failing.
        /// </summary>
        public TesseractEngine(string datapath, string language, EngineMode engineMode)
        {
            m_DataPath = datapath;
            m_Language = language;
        }

        public Page Process(Bitmap image)
        {
            string strTempFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            try
            {
                image.Save(strTempFile, ImageFormat.Png);
                return new Page(Run(strTempFile));
            }
            finally
            {
                File.Delete(strTempFile);
            }
        }

        public Page Process(Pix image)
        {
            return new Page(Run(image.FilePath));
        }

        private string Run(string strImagePath)
        {
            string strArguments = "\"" + strImagePath + "\" stdout -l " + m_Language;
            if (!string.IsNullOrEmpty(m_DataPath) && Directory.Exists(m_DataPath))
                strArguments += " --tessdata-dir \"" + new DirectoryInfo(m_DataPath).FullName + "\"";
            ProcessStartInfo startInfo = new ProcessStartInfo("tesseract", strArguments);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(startInfo))
            {
                var error = process.StandardError.ReadToEndAsync();
                string strText = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("Failed to process image: " + error.Result.Trim());
                return strText;
            }
        }

        public void Dispose()
        {
        }
    }

    public class Pix : IDisposable
    {
        internal string FilePath { get; private set; }

        /// <summary>
        /// Only the full path is kept, and the file is read later when Process runs; the real Pix
        /// decodes the image into memory when it is loaded.
        /// </summary>
        public static Pix LoadFromFile(string filename)
        {
            FileInfo file = new FileInfo(filename);
            if (!file.Exists)
                throw new IOException("Failed to load image from file " + filename);
            return new Pix { FilePath = file.FullName };
        }

        public void Dispose()
        {
        }
    }

    public class Page : IDisposable
    {
        private readonly string m_Text;

        internal Page(string text)
        {
            m_Text = text;
        }

        public string GetText()
        {
            return m_Text;
        }

        public void Dispose()
        {
        }
    }
}
