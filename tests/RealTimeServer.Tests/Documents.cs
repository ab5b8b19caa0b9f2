using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace RealTimeServer.Tests
{
    /// <summary>
    /// Writes small documents of each type the classifier reads, holding the given text.
    /// </summary>
    internal static class Documents
    {
        public static string Write(string folder, string name, string text)
        {
            string path = Path.Combine(folder, name);
            switch (Path.GetExtension(name))
            {
                case ".docx":
                    Zip(path, "word/document.xml", "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>" + text + "</w:t></w:r></w:p></w:body></w:document>");
                    break;
                case ".xlsx":
                    Zip(path, "xl/sharedStrings.xml", "<sst xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><si><t>" + text + "</t></si></sst>");
                    break;
                case ".pptx":
                    Zip(path, "ppt/slides/slide1.xml", "<p:sld xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><a:p><a:r><a:t>" + text + "</a:t></a:r></a:p></p:sld>");
                    break;
                case ".odt":
                    Zip(path, "content.xml", "<office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\"><text:p>" + text + "</text:p></office:document-content>");
                    break;
                case ".pdf":
                    PdfDocumentBuilder builder = new PdfDocumentBuilder();
                    PdfPageBuilder page = builder.AddPage(PageSize.A4);
                    page.AddText(text, 12, new PdfPoint(40, 700), builder.AddStandard14Font(Standard14Font.Helvetica));
                    File.WriteAllBytes(path, builder.Build());
                    break;
                case ".png":
                    using (Bitmap image = new Bitmap(900, 120))
                    using (Graphics graphics = Graphics.FromImage(image))
                    using (Font font = new Font(FontFamily.GenericSansSerif, 36))
                    {
                        graphics.Clear(Color.White);
                        graphics.DrawString(text, font, Brushes.Black, 20, 30);
                        image.Save(path);
                    }
                    break;
                default:
                    File.WriteAllText(path, text);
                    break;
            }
            return path;
        }

        private static void Zip(string path, string entryName, string xml)
        {
            using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry(entryName).Open(), new UTF8Encoding(false)))
            {
                writer.Write(xml);
            }
        }
    }
}
