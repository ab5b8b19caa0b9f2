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
                using (Bitmap image = new Bitmap(ImageStream))
                using (TesseractEngine engine = new TesseractEngine(TessDataPath, "eng", EngineMode.Default))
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
        /// The images of a zip-based document (Office Open XML, OpenDocument, XPS); none for other formats.
        /// </summary>
        private List<Stream> GetImageFromPackage(Stream FileStream)
        {
            List<Stream> images = new List<Stream>();
            try
            {
                using (ZipArchive archive = new ZipArchive(FileStream, ZipArchiveMode.Read, true))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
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
            }
            return images;
        }
    }
}
