/*
 * Extracts text from zipped office files: PowerPoint slide XML, Excel worksheet values and shared
 * strings, Word's main document part, and OpenDocument content.xml. Each method opens the file as
 * a ZipArchive, loads the chosen XML parts with XDocument and joins their text nodes. The
 * string-path ParsePPT overload passes each slide's text straight to ReadData, which updates the
 * caller's match counts; the other methods return the text as a string. Those returning methods,
 * except the Word one, also run OCR when m_bOCREnable is set and the file's extension is in
 * OCRFileExtention: each image ObjOCR pulls from the file goes through ObjOCR.OCRTesseract and the
 * result is appended. Failures are reported through the ref ErrorDetail, except where
 * ZipFile.OpenRead sits outside the try.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using XMLManager;
using EPocalipse.IFilter;
using System.Text;
using DistributionServer;
using System.Drawing.Imaging;
using Tesseract;


namespace RealTimeServer
{
    public partial class RealTimeClassification
    {
        /// <summary>
        /// Slide parts are picked by path: any entry whose name contains ppt/slides and ends in
        /// .xml. Each slide's text goes to ReadData on its own, so iMatchCount accumulates across
        /// slides through the ref parameter. An exception in any slide stops the loop, slides
        /// already read keep their counts, and ObjErrorDetails records the message.
        /// </summary>
        public void ParsePPT(string strFileName, List<Pattern> IRegexProfileCollection, List<Pattern> IStringProfileCollection, List<Pattern> ICaseStringProfileCollection, ref int[] iMatchCount, ref ErrorDetail ObjErrorDetails)
        {
            ZipArchive zipFile = null;
            try
            {
                Stream fileStream = null;
                zipFile = ZipFile.OpenRead(strFileName);
                var entries = zipFile.Entries.Where(b => b.FullName.Contains("ppt/slides") && b.FullName.EndsWith(".xml"));
                foreach (ZipArchiveEntry entry in entries)
                {
                    fileStream = entry.Open();
                    var xmlReader = new XmlTextReader(fileStream);
                    // With no resolver set, the reader does not load external DTDs or entities
                    // referenced by the part.
                    xmlReader.XmlResolver = null;
                    var xmlDocument = XDocument.Load(xmlReader, LoadOptions.SetBaseUri);
                    // In DrawingML, a:t elements hold the text runs inside slide shapes.
                    var aNameSpace = (XNamespace)@"http://schemas.openxmlformats.org/drawingml/2006/main";
                    // Each value gets a leading newline and Join adds another between values. With
                    // NewLine as \n, runs "Hi" and "You" become "\nHi\n\nYou", a blank line
                    // between runs.
                    var lines = xmlDocument.Descendants(aNameSpace + "t")
                      .Select(s => Environment.NewLine + s.Value);
                    string strText = string.Join(Environment.NewLine, lines);
                    ReadData(strText, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref ObjErrorDetails);
                    fileStream.Dispose();
                    xmlReader.Dispose();
                }
            }
            catch (Exception ex)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }
            // zipFile stays null if OpenRead threw, hence the check before disposing.
            if (zipFile != null)
                zipFile.Dispose();
        }

        /// <summary>
        /// Returns worksheet values, shared strings and optional OCR text as one string.
        /// ZipFile.OpenRead runs before the try, so a missing or non-zip file throws to the caller
        /// instead of being recorded in ObjErrorDetails.
        /// </summary>
        private string ParseDataXl(FileInfo objFileInfo, string loc, ref ErrorDetail ObjErrorDetails)
        {
            string returntext = "";
            string strOcrText = "";
            string fullFilePath = objFileInfo.FullName;
            ZipArchive zipFile = ZipFile.OpenRead(fullFilePath);
            var entries = zipFile.Entries.Where(b => b.FullName.Contains("xl/worksheets") && b.FullName.EndsWith(".xml"));
            try
            {
                foreach (ZipArchiveEntry entry in entries)
                {

                    Stream fileStream = entry.Open();
                    var xmlReader = new XmlTextReader(fileStream);
                    xmlReader.XmlResolver = null;
                    var xmlDocument = XDocument.Load(xmlReader, LoadOptions.SetBaseUri);
                    // The namespace comes from the root element rather than a fixed URI, so v and
                    // t are looked up in whatever namespace the part declares.
                    var aNameSpace = xmlDocument.Root.Name.Namespace;
                    var lines = xmlDocument.Descendants(aNameSpace + "v")
                      .Where(x => x.Parent.Attribute("t") == null) // skip cells that are strings, because they are stored seperately
                      .Select(s => Environment.NewLine + s.Value);
                    string strText = string.Join(Environment.NewLine, lines);
                    // Each sheet's text is prefixed with a space, so consecutive sheets stay
                    // separated even when one yields nothing.
                    returntext += " " + strText;


                    fileStream.Dispose();
                    xmlReader.Dispose();

                }

                zipFile.Dispose();
                // The archive is reopened and entries is queried again against it, because the
                // earlier query was bound to the archive just disposed.
                zipFile = ZipFile.OpenRead(fullFilePath);
                entries = zipFile.Entries.Where(b => b.FullName == "xl/sharedStrings.xml");
                // With no sharedStrings part, only the untyped cell values gathered above are
                // returned.
                if (entries.Count() == 1)
                {
                    Stream fileStream = entries.First().Open();
                    var xmlReader = new XmlTextReader(fileStream);
                    xmlReader.XmlResolver = null;
                    var xmlDocument = XDocument.Load(xmlReader, LoadOptions.SetBaseUri);
                    var aNameSpace = xmlDocument.Root.Name.Namespace;
                    // Every t element is taken, including those nested in rich-text runs, so one
                    // formatted string can come out as several lines.
                    var lines = xmlDocument.Descendants(aNameSpace + "t")
                      .Select(s => Environment.NewLine + s.Value);
                    string strText = string.Join(Environment.NewLine, lines);
                    returntext += " " + strText;
                    fileStream.Dispose();
                    xmlReader.Dispose();
                }
                // OCR runs only when it is enabled and the file's extension appears in
                // OCRFileExtention, compared without regard to case, so a listed ".xlsx" would
                // match ".XLSX".
                if (m_bOCREnable == true)
                {
                    if (OCRFileExtention.Contains(objFileInfo.Extension, StringComparer.OrdinalIgnoreCase))
                    {
                        DistributionServer.ErrorDetail objErrorDetails = new DistributionServer.ErrorDetail();
                        // A separate ErrorDetail is shared by ref across all images, so its state
                        // after the last image is what gets copied out.
                        List<System.IO.Stream> imageFileStreamToClassify = ObjOCR.GetImageFromCells(System.IO.File.OpenRead(objFileInfo.FullName));
                        foreach (Stream imgStream in imageFileStreamToClassify)
                        {
                            strOcrText += Environment.NewLine + ObjOCR.OCRTesseract(imgStream, ref objErrorDetails);
                        }
                        // This overwrites whatever ObjErrorDetails held before, so the OCR outcome
                        // replaces any earlier state.
                        ObjErrorDetails.bIsSuccess = objErrorDetails.bIsSuccess;
                        ObjErrorDetails.strErrorMessage = objErrorDetails.strErrorMessage;
                    }
                    // This check also runs when the extension is not eligible for OCR, and then
                    // sees the state the caller passed in. When text was already extracted, the
                    // message is replaced to say the result is partial, while bIsSuccess stays
                    // false.
                    if (!ObjErrorDetails.bIsSuccess)
                    {
                        if (returntext != "")
                        {
                            ObjErrorDetails.strErrorMessage = "One or more content failed, File is partially classified.";
                        }
                    }
                }
                // Appended unconditionally: with OCR off or no images, strOcrText is empty and the
                // result simply ends with one extra newline.
                returntext += Environment.NewLine + strOcrText;
            }
            catch (Exception ex)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }
            // Disposes the reopened archive, or the first one if an exception came before the
            // reopen step.
            zipFile.Dispose();
            return returntext;
        }

        /// <summary>
        /// Same flow as ParseDataXl, but over slide parts with images from GetImageFromWords,
        /// returning slide text followed by any OCR text.
        /// </summary>
        private string ParseData(FileInfo objFileInfo, string loc, ref ErrorDetail ObjErrorDetails)
        {
            string fullFilePath = objFileInfo.FullName;
            ZipArchive zipFile = ZipFile.OpenRead(fullFilePath);
            var entries = zipFile.Entries.Where(b => b.FullName.Contains("ppt/slides") && b.FullName.EndsWith(".xml"));

            string returntext = "";
            String strOcrText = "";


            try
            {
                foreach (ZipArchiveEntry entry in entries)
                {
                    Stream fileStream = entry.Open();
                    var xmlReader = new XmlTextReader(fileStream);
                    xmlReader.XmlResolver = null;
                    var xmlDocument = XDocument.Load(xmlReader, LoadOptions.SetBaseUri);
                    var aNameSpace = (XNamespace)@"http://schemas.openxmlformats.org/drawingml/2006/main";
                    // Selecting a:p paragraphs rather than a:t runs gives one line per paragraph,
                    // because XElement.Value concatenates all descendant text. Runs "Hel" and "lo"
                    // in one paragraph become "Hello".
                    var lines = xmlDocument.Descendants(aNameSpace + "p")
                      .Select(s => Environment.NewLine + s.Value);
                    // Slides are concatenated without the space used elsewhere; the leading
                    // newline on each paragraph still keeps slides apart.
                    returntext += string.Join(Environment.NewLine, lines);
                    fileStream.Dispose();
                    xmlReader.Dispose();
                }
                if (m_bOCREnable == true)
                {
                    if (OCRFileExtention.Contains(objFileInfo.Extension, StringComparer.OrdinalIgnoreCase))
                    {
                        DistributionServer.ErrorDetail objErrorDetails = new DistributionServer.ErrorDetail();
                        List<System.IO.Stream> imageFileStreamToClassify = ObjOCR.GetImageFromWords(System.IO.File.OpenRead(objFileInfo.FullName));
                        foreach (Stream imgStream in imageFileStreamToClassify)
                        {
                            strOcrText +=  Environment.NewLine + ObjOCR.OCRTesseract(imgStream, ref objErrorDetails);
                        }
                        ObjErrorDetails.bIsSuccess = objErrorDetails.bIsSuccess;
                        ObjErrorDetails.strErrorMessage = objErrorDetails.strErrorMessage;
                    }
                    if (!ObjErrorDetails.bIsSuccess)
                    {
                        if (returntext != "")
                        {
                            ObjErrorDetails.strErrorMessage = "One or more content failed, File is partially classified.";
                        }
                    }
                }
                returntext += Environment.NewLine + strOcrText;

            }
            catch (Exception ex)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }

            zipFile.Dispose();
            return returntext;
        }

        /// <summary>
        /// Reads only word/document.xml, so text in separate header, footer, footnote or comment
        /// parts is not included, and no OCR is done. If that part is absent, the method returns an
        /// empty string and leaves ObjErrorDetails as it was.
        /// </summary>
        private string ParseDataDocx(string filePath, string loc, ref ErrorDetail ObjErrorDetails)
        {
            ZipArchive zipFile = ZipFile.OpenRead(filePath);
            var xmlDocFile = zipFile.Entries.Where(b => b.FullName == "word/document.xml");

            string returntext = "";
            try
            {
                if (xmlDocFile.Count() == 1)
                {
                    Stream fileStream = xmlDocFile.First().Open();
                    var xmlReader = new XmlTextReader(fileStream);
                    xmlReader.XmlResolver = null;
                    var xmlDocument = XDocument.Load(xmlReader, LoadOptions.SetBaseUri);
                    var aNameSpace = xmlDocument.Root.Name.Namespace;
                    // w:t elements hold run text. Taking the namespace from the root matches
                    // whatever namespace the document declares.
                    var lines = xmlDocument.Descendants(aNameSpace + "t")
                      .Select(s => Environment.NewLine + s.Value);
                    returntext = string.Join(Environment.NewLine, lines);
                    fileStream.Dispose();
                    xmlReader.Dispose();
                }
            }
            catch (Exception ex)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }
            zipFile.Dispose();
            return returntext;
        }

        /// <summary>
        /// Reads content.xml from an OpenDocument package and collects its paragraphs, then
        /// optionally appends OCR text the same way ParseDataXl does.
        /// </summary>
        private string ParseDataOds(FileInfo objFileInfo, string loc, ref ErrorDetail ObjErrorDetails)
        {
            string fullFilePath = objFileInfo.FullName;
            ZipArchive zipFile = ZipFile.OpenRead(fullFilePath);
            var entries = zipFile.Entries.Where(b => b.FullName == "content.xml");

            string returntext = "";
            String strOcrText = "";

            try
            {
                if (entries.Count() == 1)
                {
                    Stream fileStream = entries.First().Open();
                    var xmlReader = new XmlTextReader(fileStream);
                    xmlReader.XmlResolver = null;
                    var xmlDocument = XDocument.Load(xmlReader, LoadOptions.SetBaseUri);
                    // Only text:p elements in the OpenDocument text namespace are read, and each
                    // paragraph's Value flattens its spans into one line.
                    var aNameSpace = (XNamespace)@"urn:oasis:names:tc:opendocument:xmlns:text:1.0";
                    var lines = xmlDocument.Descendants(aNameSpace + "p")
                      .Select(s => Environment.NewLine + s.Value);
                    returntext = string.Join(Environment.NewLine, lines);
                    fileStream.Dispose();
                    xmlReader.Dispose();
                }
                if (m_bOCREnable == true)
                {
                    if (OCRFileExtention.Contains(objFileInfo.Extension, StringComparer.OrdinalIgnoreCase))
                    {
                        List<System.IO.Stream> imageFileStreamToClassify = ObjOCR.GetImageFromWords(System.IO.File.OpenRead(objFileInfo.FullName));
                        DistributionServer.ErrorDetail objErrorDetails = new DistributionServer.ErrorDetail();
                        foreach (Stream imgStream in imageFileStreamToClassify)
                        {
                            strOcrText += Environment.NewLine + ObjOCR.OCRTesseract(imgStream, ref objErrorDetails);
                        }
                        ObjErrorDetails.bIsSuccess = objErrorDetails.bIsSuccess;
                        ObjErrorDetails.strErrorMessage = objErrorDetails.strErrorMessage;
                    }
                    if (!ObjErrorDetails.bIsSuccess)
                    {
                        if (returntext != "")
                        {
                            ObjErrorDetails.strErrorMessage = "One or more content failed, File is partially classified.";
                        }
                    }
                }
                // As elsewhere, a newline is appended even when no OCR text was produced.
                returntext += Environment.NewLine + strOcrText;

            }
            catch (Exception ex)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }
            zipFile.Dispose();
            return returntext;
        }
        /// <summary>
        /// This overload returns slide text instead of scanning it, and appends OCR over images
        /// from GetImageFromSlides. OpenRead is inside the try here, so a bad path is recorded in
        /// ObjErrorDetails and the method returns an empty string.
        /// </summary>
        public string ParsePPT(FileInfo objFileInfo, ref ErrorDetail ObjErrorDetails)
        {

            Stream fileStream = null;
            string StringForOCR = "", ReturnOCRClassifiedText = "";
            string fullFilePath = objFileInfo.FullName;
            ZipArchive zipFile = null;
            try
            {
                zipFile = ZipFile.OpenRead(fullFilePath);
                var entries = zipFile.Entries.Where(b => b.FullName.Contains("ppt/slides") && b.FullName.EndsWith(".xml"));
                foreach (ZipArchiveEntry entry in entries)
                {
                    fileStream = entry.Open();
                    var xmlReader = new XmlTextReader(fileStream);
                    xmlReader.XmlResolver = null;
                    var xmlDocument = XDocument.Load(xmlReader, LoadOptions.SetBaseUri);
                    var aNameSpace = (XNamespace)@"http://schemas.openxmlformats.org/drawingml/2006/main";
                    var lines = xmlDocument.Descendants(aNameSpace + "t")
                      .Select(s => Environment.NewLine + s.Value);
                    string strText = string.Join(Environment.NewLine, lines);

                    // Each slide's text is prefixed with a space, as in ParseDataXl.
                    StringForOCR += " " + strText;
                    fileStream.Dispose();
                    xmlReader.Dispose();
                }

                if (m_bOCREnable == true)
                {
                    if (OCRFileExtention.Contains(objFileInfo.Extension, StringComparer.OrdinalIgnoreCase))
                    {
                        DistributionServer.ErrorDetail objErrorDetails = new DistributionServer.ErrorDetail();
                        List<System.IO.Stream> imageFileStreamToClassify = ObjOCR.GetImageFromSlides(System.IO.File.OpenRead(objFileInfo.FullName));

                        foreach (Stream imgStreamTemp in imageFileStreamToClassify)
                        {
                            ReturnOCRClassifiedText += Environment.NewLine + ObjOCR.OCRTesseract(imgStreamTemp, ref objErrorDetails);
                        }

                        ObjErrorDetails.bIsSuccess = objErrorDetails.bIsSuccess;
                        ObjErrorDetails.strErrorMessage = objErrorDetails.strErrorMessage;
                    }
                    // At this point StringForOCR holds only the XML text, so the
                    // partial-classification message is set only when the slides gave some text.
                    if (!ObjErrorDetails.bIsSuccess)
                    {
                        if (StringForOCR != "")
                        {
                            ObjErrorDetails.strErrorMessage = "One or more content failed, File is partially classified.";
                        }
                    }
                }
                // The OCR text follows the slide text after one newline; with OCR skipped, that
                // newline alone is added.
                StringForOCR += Environment.NewLine + ReturnOCRClassifiedText;

            }
            catch (Exception ex)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }
            if (zipFile != null)
                zipFile.Dispose();
            return StringForOCR;
        }
    }
}
