/*
 * Creates minimal files of several formats, each holding a given text, so the classifier's readers
 * meet real files. Write picks the format by extension. Office Open XML and OpenDocument files are
 * zip archives with one XML part, PDF comes from PdfPig, PNG from a rendered bitmap, and RTF and
 * any other extension are written as text. A .ppt wraps the rendered picture in records inside a
 * compound file built byte by byte.
 */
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
        /// <summary>
        /// Picks the format from the extension of name and returns the full path of the written
        /// file.
        /// </summary>
        public static string Write(string folder, string name, string text)
        {
            string path = Path.Combine(folder, name);
            switch (Path.GetExtension(name))
            {
                // Each zip holds only the one XML part, with the text in a single run.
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
                    // One A4 page with the text in 12-point Helvetica near the top left.
                    PdfDocumentBuilder builder = new PdfDocumentBuilder();
                    PdfPageBuilder page = builder.AddPage(PageSize.A4);
                    page.AddText(text, 12, new PdfPoint(40, 700), builder.AddStandard14Font(Standard14Font.Helvetica));
                    File.WriteAllBytes(path, builder.Build());
                    break;
                case ".png":
                    File.WriteAllBytes(path, Picture(text));
                    break;
                case ".rtf":
                    File.WriteAllText(path, @"{\rtf1\ansi{\fonttbl\f0\fswiss Helvetica;}\f0 " + text + @"\par}");
                    break;
                case ".ppt":
                    // A slide whose text is in its picture only, in a compound file of one stream.
                    byte[] picture = Picture(text);
                    MemoryStream slides = new MemoryStream();
                    BinaryWriter records = new BinaryWriter(slides);
                    // Each record is an 8-byte header, a 32-bit value followed by the length, then
                    // its bytes: first the five ASCII bytes of "Chart", then the PNG.
                    records.Write(0x0FA80000);
                    records.Write(5);
                    records.Write(Encoding.ASCII.GetBytes("Chart"));
                    records.Write(0xF01E0000);
                    records.Write(picture.Length);
                    records.Write(picture);
                    // The records become the only stream of the compound file.
                    File.WriteAllBytes(path, CompoundFile("PowerPoint Document", slides.ToArray()));
                    break;
                default:
                    File.WriteAllText(path, text);
                    break;
            }
            return path;
        }

        /// <summary>
        /// Draws the text in black 36-point sans serif on a white 900×120 bitmap and returns PNG
        /// bytes. Text past the right edge is cut off.
        /// </summary>
        private static byte[] Picture(string text)
        {
            using (Bitmap image = new Bitmap(900, 120))
            using (Graphics graphics = Graphics.FromImage(image))
            using (Font font = new Font(FontFamily.GenericSansSerif, 36))
            using (MemoryStream png = new MemoryStream())
            {
                graphics.Clear(Color.White);
                graphics.DrawString(text, font, Brushes.Black, 20, 30);
                image.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                return png.ToArray();
            }
        }

        // An OLE compound file (version 3, 512-byte sectors): header, one FAT sector, one directory sector, the stream.
        private static byte[] CompoundFile(string streamName, byte[] stream)
        {
            // The stream fills whole 512-byte sectors and is padded to at least 4096 bytes, the
            // cutoff written below, so it sits in regular sectors and not in a mini stream. For
            // 5000 bytes, (5000 + 511) / 512 = 10 sectors.
            int sectors = (System.Math.Max(stream.Length, 4096) + 511) / 512;
            MemoryStream file = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(file);
            // The compound file signature, followed by a zero class id.
            writer.Write(0xE11AB1A1E011CFD0UL);
            writer.Write(new byte[16]);
            // Minor version, major version 3, byte order mark, sector shift 9 (512 bytes), mini
            // sector shift 6, then reserved zeros.
            foreach (ushort value in new ushort[] { 0x3E, 3, 0xFFFE, 9, 6, 0, 0, 0 })
                writer.Write(value);
            // No directory-sector count and one FAT sector. The directory is at sector 1 and the
            // cutoff is 4096. There are no mini FAT or DIFAT sectors, and the first DIFAT entry
            // places the FAT at sector 0.
            foreach (uint value in new uint[] { 0, 1, 1, 0, 4096, 0xFFFFFFFE, 0, 0xFFFFFFFE, 0, 0 })
                writer.Write(value);
            // The other 108 DIFAT entries in the header are free.
            for (int i = 1; i < 109; i++)
                writer.Write(0xFFFFFFFF);
            // Entry 0 marks the FAT's own sector, and entry 1 ends the one-sector directory chain.
            // The stream runs from sector 2, each entry naming the next, until entry sectors + 1
            // ends it. For 10 sectors, entries 2 to 10 point to 3 to 11, and entry 11 ends the
            // chain. The 128 entries allow at most 126 stream sectors.
            for (int i = 0; i < 128; i++)
                writer.Write(i == 0 ? 0xFFFFFFFD : i == 1 || i == sectors + 1 ? 0xFFFFFFFE : i <= sectors ? (uint)i + 1 : 0xFFFFFFFF);
            // The root entry has entry 1 as its child and no mini stream. Entry 1 is the stream
            // starting at sector 2, and 256 zero bytes fill the sector's two unused slots.
            DirectoryEntry(writer, "Root Entry", 5, 1, 0xFFFFFFFE, 0);
            DirectoryEntry(writer, streamName, 2, 0xFFFFFFFF, 2, stream.Length);
            writer.Write(new byte[256]);
            writer.Write(stream);
            // Zero padding to the end of the stream's last sector.
            writer.Write(new byte[sectors * 512 - stream.Length]);
            return file.ToArray();
        }

        /// <summary>
        /// Writes one 128-byte entry. It holds a 64-byte UTF-16 name with terminator and byte
        /// length, then type, a color byte, no siblings and the given child, then 36 zero bytes,
        /// the start sector and an 8-byte size. Names must be at most 31 characters.
        /// </summary>
        private static void DirectoryEntry(BinaryWriter writer, string name, byte type, uint child, uint start, long size)
        {
            byte[] utf16 = Encoding.Unicode.GetBytes(name + "\0");
            writer.Write(utf16);
            writer.Write(new byte[64 - utf16.Length]);
            writer.Write((ushort)utf16.Length);
            writer.Write(type);
            writer.Write((byte)1);
            foreach (uint link in new uint[] { 0xFFFFFFFF, 0xFFFFFFFF, child })
                writer.Write(link);
            writer.Write(new byte[36]);
            writer.Write(start);
            writer.Write(size);
        }

        /// <summary>
        /// Creates the archive with one entry holding the XML as UTF-8 without a byte order mark.
        /// The inner using disposes the writer, flushing the entry, before the archive closes.
        /// </summary>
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
