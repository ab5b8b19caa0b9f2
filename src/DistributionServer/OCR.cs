/*
 * Collects the images embedded in documents as in-memory streams and turns an image into text with
 * Tesseract's English data. Word, cell, slide and XPS documents all go through one package reader.
 * It copies each zip entry that has an image extension. When the stream is not a zip, it scans the
 * raw bytes for PNG and JPEG signatures instead. PDFs are read page by page with PdfPig. OCR
 * failures do not throw: they return an empty string and record the message in the ErrorDetail the
 * caller passes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Tesseract;
using UglyToad.PdfPig;

namespace DistributionServer
{
    /// <summary>
    /// Text of images: the images embedded in documents, read through Tesseract.
    /// </summary>
    public class OCR
    {
        private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" };
        /// <summary>
        /// The tessdata folder must sit beside this assembly and hold the eng language data that
        /// both OCRTesseract overloads load.
        /// </summary>
        private string TessDataPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\tessdata";

        public List<Stream> GetImageFromWords(Stream FileStream)
        {
            return GetImageFromPackage(FileStream);
        }

        public List<Stream> GetImageFromCells(Stream FileStream)
        {
            return GetImageFromPackage(FileStream);
        }

        public List<Stream> GetImageFromSlides(Stream FileStream)
        {
            return GetImageFromPackage(FileStream);
        }

        public List<Stream> GetImageFromXps(Stream FileStream)
        {
            return GetImageFromPackage(FileStream);
        }

        public List<Stream> GetImageFromPDF(Stream FileStream)
        {
            List<Stream> images = new List<Stream>();
            using (PdfDocument document = PdfDocument.Open(FileStream))
            {
                foreach (UglyToad.PdfPig.Content.Page page in document.GetPages())
                {
                    foreach (UglyToad.PdfPig.Content.IPdfImage image in page.GetImages())
                    {
                        byte[] bytes;
                        // A PNG is used when PdfPig can produce one; otherwise the image's stored
                        // bytes are kept as they are.
                        if (!image.TryGetPng(out bytes))
                            bytes = image.RawBytes.ToArray();
                        images.Add(new MemoryStream(bytes));
                    }
                }
            }
            return images;
        }

        public string OCRTesseract(Stream ImageStream, ref ErrorDetail ObjErrorDetail)
        {
            try
            {
                // A new engine is built on every call, so each image pays for loading the language
                // data again.
                using (Bitmap image = new Bitmap(ImageStream))
                using (TesseractEngine engine = new TesseractEngine(TessDataPath, "eng", EngineMode.Default))
                using (Page page = engine.Process(image))
                {
                    return page.GetText();
                }
            }
            catch (Exception ex)
            {
                // ObjErrorDetail must not be null; since a failure also returns an empty string,
                // only bIsSuccess tells an error apart from an image with no text.
                ObjErrorDetail.bIsSuccess = false;
                ObjErrorDetail.strErrorMessage = ex.Message;
            }
            return "";
        }

        public string OCRTesseract(string FilePath, ref ErrorDetail ObjErrorDetail)
        {
            try
            {
                using (TesseractEngine engine = new TesseractEngine(TessDataPath, "eng", EngineMode.Default))
                using (Pix image = Pix.LoadFromFile(FilePath))
                using (Page page = engine.Process(image))
                {
                    return page.GetText();
                }
            }
            catch (Exception ex)
            {
                ObjErrorDetail.bIsSuccess = false;
                ObjErrorDetail.strErrorMessage = ex.Message;
            }
            return "";
        }

        /// <summary>
        /// The images of a zip-based document (Office Open XML, OpenDocument, XPS); of another document, those found in its bytes.
        /// </summary>
        private List<Stream> GetImageFromPackage(Stream FileStream)
        {
            List<Stream> images = new List<Stream>();
            try
            {
                // leaveOpen is true so that disposing the archive leaves the caller's stream open
                // for GetImageFromBinary to rescan when the zip is rejected.
                using (ZipArchive archive = new ZipArchive(FileStream, ZipArchiveMode.Read, true))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Only the extension of the entry name decides, in any case;
                        // media/image1.PNG is taken wherever it lies in the package.
                        if (Array.IndexOf(ImageExtensions, Path.GetExtension(entry.Name).ToLower()) < 0)
                            continue;
                        MemoryStream image = new MemoryStream();
                        using (Stream entryStream = entry.Open())
                        {
                            entryStream.CopyTo(image);
                        }
                        image.Position = 0;
                        images.Add(image);
                    }
                }
            }
            catch (InvalidDataException)
            {
                // ZipArchive throws InvalidDataException for bytes that are not a zip; any images
                // gathered before the exception are dropped, and the byte scan's result is
                // returned instead.
                images = GetImageFromBinary(FileStream);
            }
            return images;
        }

        /// <summary>
        /// The PNG and JPEG images of a document that is not a zip (Office 97-2003), found by their signatures in its bytes.
        /// </summary>
        private List<Stream> GetImageFromBinary(Stream FileStream)
        {
            List<Stream> images = new List<Stream>();
            MemoryStream file = new MemoryStream();
            // The stream must be seekable: the zip attempt has already read from it, so it is
            // rewound first.
            FileStream.Position = 0;
            FileStream.CopyTo(file);
            byte[] bytes = file.ToArray();
            // The bound i + 8 <= length keeps the eight-byte PNG signature test inside the array;
            // a JPEG needs only its first three bytes, FF D8 FF.
            for (int i = 0; i + 8 <= bytes.Length; i++)
            {
                int iEnd = -1;
                if (bytes[i] == 0x89 && bytes[i + 1] == 'P' && bytes[i + 2] == 'N' && bytes[i + 3] == 'G' && bytes[i + 4] == 0x0D && bytes[i + 5] == 0x0A && bytes[i + 6] == 0x1A && bytes[i + 7] == 0x0A)
                    iEnd = GetEndOfPng(bytes, i + 8);
                else if (bytes[i] == 0xFF && bytes[i + 1] == 0xD8 && bytes[i + 2] == 0xFF)
                    iEnd = GetEndOfJpeg(bytes, i + 2);
                if (iEnd < 0)
                    continue;
                // The MemoryStream shares the array instead of copying it. The loop's i++ then
                // moves i to iEnd, so the bytes of the found image are not searched again.
                images.Add(new MemoryStream(bytes, i, iEnd - i));
                i = iEnd - 1;
            }
            return images;
        }

        // The end of a PNG: its chunks (length, type, data, CRC) up to and including IEND; -1 if cut short.
        private static int GetEndOfPng(byte[] bytes, int iPosition)
        {
            while (iPosition + 12 <= bytes.Length)
            {
                // Each chunk takes 12 bytes plus its big-endian data length; for example, an IEND
                // chunk of length 0 at position 100 ends at 112. A length with the top bit set
                // comes out negative from the int shift and fails the second check.
                long lNext = iPosition + 12L + ((bytes[iPosition] << 24) | (bytes[iPosition + 1] << 16) | (bytes[iPosition + 2] << 8) | bytes[iPosition + 3]);
                if (lNext > bytes.Length || lNext < iPosition + 12)
                    return -1;
                if (bytes[iPosition + 4] == 'I' && bytes[iPosition + 5] == 'E' && bytes[iPosition + 6] == 'N' && bytes[iPosition + 7] == 'D')
                    return (int)lNext;
                iPosition = (int)lNext;
            }
            return -1;
        }

        // The end of a JPEG: its segments up to the scan, then the scan data up to the EOI marker; -1 if cut short.
        private static int GetEndOfJpeg(byte[] bytes, int iPosition)
        {
            while (iPosition + 4 <= bytes.Length && bytes[iPosition] == 0xFF)
            {
                // A segment's two length bytes count themselves but not the FF marker pair, hence
                // the extra 2.
                int iNext = iPosition + 2 + ((bytes[iPosition + 2] << 8) | bytes[iPosition + 3]);
                // At the start-of-scan marker, entropy-coded data follows, so the end is the first
                // FF D9 after the header, with those two bytes included.
                if (bytes[iPosition + 1] == 0xDA)
                {
                    for (int i = iNext; i + 1 < bytes.Length; i++)
                    {
                        if (bytes[i] == 0xFF && bytes[i + 1] == 0xD9)
                            return i + 2;
                    }
                    return -1;
                }
                iPosition = iNext;
            }
            return -1;
        }
    }
}
