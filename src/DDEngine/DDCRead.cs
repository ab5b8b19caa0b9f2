/*
 * Extracts the plain text of a PDF held in memory, one line per page with that page's words joined
 * by single spaces. It reports the text or the exception message through its ref arguments.
 */
using System;
using System.Linq;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace DDEngine
{
    /// <summary>
    /// Reads the text of PDF documents.
    /// </summary>
    public class DDCRead
    {
        public void GetTextFromPDF(byte[] FileBytes, ref string Content, ref string Error, bool IsRunning)
        {
            try
            {
                StringBuilder text = new StringBuilder();
                using (PdfDocument document = PdfDocument.Open(FileBytes))
                {
                    foreach (Page page in document.GetPages())
                    {
                        // IsRunning is a copy taken at the call, so when it is false the loop ends
                        // before the first page and Content becomes empty.
                        if (!IsRunning)
                            break;
                        text.AppendLine(string.Join(" ", page.GetWords().Select(word => word.Text)));
                    }
                }
                // Content is assigned only after every page is read; on an exception it keeps the
                // caller's value and only Error is set.
                Content = text.ToString();
            }
            catch (Exception ex)
            {
                Error = ex.Message;
            }
        }
    }
}
