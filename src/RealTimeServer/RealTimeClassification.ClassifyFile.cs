/*
 * Classifies one file per call of a parallel loop: it pulls text from the file by extension and
 * passes that text, with one shared match-count array, to Classifier.ReadData, then turns the
 * counts into tagging XML with PrepareTaggingString. Office Open XML and OpenDocument files go to
 * dedicated parsers, plain text is read whole or in chunks, PDFs and images can go through OCR,
 * and every other type goes through FilterReader. A file with tags gets named streams written
 * through the PInvokeWin32Api helpers, and its timestamps are put back afterwards; it also adds
 * one line to a buffer that is flushed after more than 100 such files. Failed files either go into
 * Classifier.FailedFiles or become a row in the failure table, chosen by bIsFirst. Shared
 * Classifier state is only changed inside the named locker objects, and the context's own counter
 * and buffer are changed only under Locker_Tags.
 */
using DistributionServer;
using EPocalipse.IFilter;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.XPath;
using System.Timers;

namespace RealTimeServer
{
    public partial class RealTimeClassification
    {
        
        #region Parrallel Loop For Loop

        private sealed partial class ClassificationLoopContext
        {
            /// <summary>
            /// Start file classification in .net 4.0
            /// </summary>
            public void ClassifyFile(FSADataCollection objFileInfo, ParallelLoopState state)
            {
                // This text acts as a marker: later steps compare the error message against it by
                // value to decide that a file with some extracted content still counts as
                // classified.
                const string strPartialMessage = "One or more content failed, File is partially classified.";
                try
                {
                    // These three are filled by PrepareTaggingString through ref parameters and
                    // are read only after tagging succeeds.
                    string strComplianceString = string.Empty;
                    List<string> tagList = new List<string>();
                    List<string> tagDisplayNames = new List<string>();

                    // When the run has been asked to stop, the loop is told to break and the call
                    // still goes on with the current file. The counter is shared across
                    // iterations, so the eleventh call that sees the flag cleared resets it to 0
                    // and calls Stop. Calling Stop after Break throws, and the outer catch skips
                    // that message so it is never logged as a file failure.
                    if (!Classifier.m_bIsThreadRunning)
                    {
                        Classifier.iLoopCount++;
                        Classifier.ErrorString = "Last scan stopped before completion ";
                        Classifier.WriteErrorLog("Stop Working ! ", "", Classifier.m_LogFolderpath, false);
                        state.Break();
                        Classifier.bParallelLoopBreak = true;
                        if (Classifier.iLoopCount > 10)
                        {
                            Classifier.iLoopCount = 0;
                            state.Stop();
                        }
                    }

                    // A file that no longer exists gets a failure row with no classification
                    // attempt, and the method returns at once.
                    var fileInfo = objFileInfo.ObjFileInfo;
                    if (!fileInfo.Exists)
                    {
                        // Locker_FailedFilesCount guards both the failure table and the lazy copy
                        // of the server name into FileServer; the same pattern appears on each
                        // failure path below.
                        lock (Classifier.Locker_FailedFilesCount)
                        {
                            if (FileServer == "")
                            {
                                FileServer = Classifier.m_FileServer;
                            }
                            bool bIsReclassification = Assembly.GetExecutingAssembly().Location.EndsWith("SysazoDDCExt.exe");
                            string strPath = objFileInfo.LogicalPath;
                            // This turns a logical path that holds a doubled separator after a
                            // drive letter back into a drive path, so a path written as C followed
                            // by two backslashes and Data becomes C:\Data. Paths that start with
                            // two backslashes (UNC) are left unchanged.
                            if (strPath.Contains("\\\\") && !strPath.StartsWith("\\\\"))
                            {
                                strPath = strPath.Replace("\\\\", ":\\");
                            }
                            // The failure row's type code and message depend only on whether the
                            // executing assembly's location ends with the checked executable name.
                            if (bIsReclassification)
                            {
                                Classifier.InsertRowInDataTable("RC", ObjProfile.DistributedClassifier, strPath, "Could not reclassify file. Selected file could not be found.", DateTime.Now, "", FileServer, ProfileID, 0, 0, "", "");
                            }
                            else
                            {
                                Classifier.InsertRowInDataTable("RTC", ObjProfile.DistributedClassifier, strPath, "Selected file(s) could not be found.", DateTime.Now, "", FileServer, ProfileID, 0, 0, "", "");
                            }
                        }
                        return;
                    }

                    // The size is converted in floats, then added to the shared gigabyte total, so
                    // 5,242,880 bytes gives 5 MB and adds about 0.00488. Every existing file is
                    // counted here, including ones later rejected as unsupported.
                    lock (Classifier.Locker_FileSizeCount)
                    {
                        double dFileSizeInMB = fileInfo.Length / 1024f / 1024f;
                        Classifier.dScannedFileInGB = Classifier.dScannedFileInGB + dFileSizeInMB / 1024d;
                    }

                    // NotSupportedFileExtention grows at run time when FilterReader has no filter
                    // for an extension, so later files with that extension stop here without
                    // another attempt.
                    if (Classifier.NotSupportedFileExtention.Contains(fileInfo.Extension))
                    {
                        lock (Classifier.Locker_FailedFilesCount)
                        {
                            if (FileServer == "")
                            {
                                FileServer = Classifier.m_FileServer;
                            }
                            Classifier.InsertRowInDataTable("RTC", ObjProfile.DistributedClassifier, fileInfo.FullName, "File type is not supported.", DateTime.Now, "", FileServer, ProfileID, 0, 0, "", "");
                        }
                        return;
                    }

                    // The times are taken before any read or stream write so they can be restored
                    // on the file after tagging.
                    DateTime dtLastWriteTime = fileInfo.LastWriteTime;
                    DateTime dtLastAccessTime = fileInfo.LastAccessTime;
                    ErrorDetail objErrorDetail = new ErrorDetail();
                    // There is one slot per pattern across the three collections in order, so 3
                    // regex, 2 string and 1 case-sensitive pattern give 6 slots. Every ReadData
                    // call below gets the same array by ref, which is how chunked text adds up
                    // into one result.
                    int[] matchCounts = new int[IRegexProfileCollection.Count() + IStringProfileCollection.Count() + ICaseStringProfileCollection.Count()];
                    string strExtension = fileInfo.Extension;
                    string strContent;

                    // These comparisons are exact and case-sensitive, unlike the PDF and image
                    // checks, so an extension in upper case skips this branch and is handled by a
                    // later one.
                    if (strExtension == ".docx" || strExtension == ".xlsx" || strExtension == ".pptx" || strExtension == ".odt" || strExtension == ".ods" || strExtension == ".odp" || strExtension == ".pptm" || strExtension == ".docm" || strExtension == ".xlsm")
                    {
                        if (strExtension == ".docx" || strExtension == ".docm")
                        {
                            // A zero-length .docx or .docm is not parsed at all: matchCounts stays
                            // all zero and objErrorDetail stays as newly created.
                            if (fileInfo.Length > 0L)
                            {
                                // The parser is given the archive entry name of the main document
                                // part and reports problems through objErrorDetail; ReadData gets
                                // that same error object afterwards.
                                strContent = Classifier.ParseDataDocx(fileInfo.FullName, "word/document.xml", ref objErrorDetail);
                                Classifier.ReadData(strContent, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref matchCounts, ref objErrorDetail);
                            }
                        }
                        else if (strExtension == ".xlsx" || strExtension == ".xlsm")
                        {
                            // Spreadsheets are scanned through their shared-strings part only, and
                            // unlike .docx and .pptx there is no zero-length check before parsing.
                            strContent = Classifier.ParseDataXl(fileInfo, "xl/sharedStrings.xml", ref objErrorDetail);
                            Classifier.ReadData(strContent, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref matchCounts, ref objErrorDetail);
                        }
                        else if (strExtension == ".pptx" || strExtension == ".pptm")
                        {
                            if (fileInfo.Length > 0L)
                            {
                                strContent = Classifier.ParsePPT(fileInfo, ref objErrorDetail);
                                Classifier.ReadData(strContent, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref matchCounts, ref objErrorDetail);
                            }
                        }
                        else if (strExtension == ".ods" || strExtension == ".odp" || strExtension == ".odt")
                        {
                            // All three OpenDocument types read the single content.xml entry.
                            strContent = Classifier.ParseDataOds(fileInfo, "content.xml", ref objErrorDetail);
                            Classifier.ReadData(strContent, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref matchCounts, ref objErrorDetail);
                        }
                    }
                    else if (strExtension == ".txt")
                    {
                        string strText = "";
                        // Below this byte count the whole file is read into one string and scanned
                        // once. At or above it the file is read line by line, and the text is
                        // handed to ReadData each time the gathered text goes past that many
                        // characters. For example, a 50,000,000-byte file takes one ReadData call.
                        if (fileInfo.Length < 105730000L)
                        {
                            // FileShare.ReadWrite lets the file be opened even while another
                            // process holds it open for writing.
                            using (FileStream fileStream = File.Open(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            using (BufferedStream bufferedStream = new BufferedStream(fileStream))
                            using (StreamReader reader = new StreamReader(bufferedStream))
                            {
                                strText = reader.ReadToEnd();
                            }
                            Classifier.ReadData(strText, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref matchCounts, ref objErrorDetail);
                        }
                        else
                        {
                            using (FileStream fileStream = File.Open(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            using (BufferedStream bufferedStream = new BufferedStream(fileStream))
                            using (StreamReader reader = new StreamReader(bufferedStream))
                            {
                                // ReadLine drops line breaks, so lines are joined with nothing
                                // between them. A match that would span two lines, or the border
                                // between two chunks, is seen differently than in the single-read
                                // path.
                                string strLine = "";
                                while ((strLine = reader.ReadLine()) != null)
                                {
                                    strText += strLine;
                                    if (strText.Length > 105730000)
                                    {
                                        Classifier.ReadData(strText, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref matchCounts, ref objErrorDetail);
                                        strText = "";
                                    }
                                }
                            }
                            // Whatever is left after the last full chunk is scanned here; an empty
                            // remainder triggers no call.
                            if (strText != "")
                            {
                                Classifier.ReadData(strText, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref matchCounts, ref objErrorDetail);
                            }
                        }
                    }
                    else if (strExtension.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        string strPdfError = "";
                        strContent = "";
                        string strOcrText = "";
                        // The whole PDF is loaded into memory. Text extraction reports failure
                        // through strPdfError rather than throwing, and that is copied into
                        // objErrorDetail.
                        Classifier.ObjScanPDF.GetTextFromPDF(File.ReadAllBytes(fileInfo.FullName), ref strContent, ref strPdfError, Classifier.m_bIsThreadRunning);
                        if (!string.IsNullOrEmpty(strPdfError))
                        {
                            objErrorDetail.bIsSuccess = false;
                            objErrorDetail.strErrorMessage = strPdfError;
                        }
                        if (Classifier.m_bOCREnable)
                        {
                            // OCR runs on PDFs only when it is enabled globally and ".pdf" is in
                            // OCRFileExtention, compared without regard to case.
                            if (Classifier.OCRFileExtention.Contains(strExtension, StringComparer.OrdinalIgnoreCase))
                            {
                                DistributionServer.ErrorDetail objOcrError = new DistributionServer.ErrorDetail();
                                List<Stream> images;
                                // The images are pulled out while the file is open, and the file
                                // stream is closed before any OCR runs.
                                using (FileStream fileStream = File.OpenRead(fileInfo.FullName))
                                {
                                    images = Classifier.ObjOCR.GetImageFromPDF(fileStream);
                                }
                                foreach (Stream image in images)
                                {
                                    // Each image's recognised text is appended after a newline,
                                    // and all images share one error object, so its final state
                                    // comes from the last OCR call.
                                    strOcrText = string.Concat(strOcrText, Environment.NewLine, Classifier.ObjOCR.OCRTesseract(image, ref objOcrError));
                                }
                                // The OCR outcome replaces whatever the text extraction set, so a
                                // PDF text error followed by successful OCR ends as a success.
                                objErrorDetail.bIsSuccess = objOcrError.bIsSuccess;
                                objErrorDetail.strErrorMessage = objOcrError.strErrorMessage;
                            }
                            // When some text was recovered despite a failure, the message becomes
                            // the partial marker. With OCR enabled, that marker is later treated
                            // as success, so the file is still tagged.
                            if (!objErrorDetail.bIsSuccess && strContent != "")
                            {
                                objErrorDetail.strErrorMessage = strPartialMessage;
                            }
                        }
                        // The OCR text is appended even when OCR did not run, in which case only
                        // an empty line is added to the PDF text.
                        strContent = string.Concat(strContent, Environment.NewLine, strOcrText);
                        Classifier.ReadData(strContent, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref matchCounts, ref objErrorDetail);
                    }
                    else if (Classifier.ImageFileExtention.Contains(strExtension, StringComparer.OrdinalIgnoreCase))
                    {
                        DistributionServer.ErrorDetail objOcrError = new DistributionServer.ErrorDetail();
                        string strText = Classifier.ObjOCR.OCRTesseract(fileInfo.FullName, ref objOcrError);
                        objErrorDetail.bIsSuccess = objOcrError.bIsSuccess;
                        objErrorDetail.strErrorMessage = objOcrError.strErrorMessage;
                        Classifier.ReadData(strText, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref matchCounts, ref objErrorDetail);
                    }
                    else
                    {
                        try
                        {
                            // This lock allows only one iteration at a time to run FilterReader
                            // extraction, and it is the same lock that guards the tagging block
                            // below, so the two exclude each other.
                            lock (Classifier.Locker_Tags)
                            {
                                if (Classifier.m_bOCREnable)
                                {
                                    strContent = "";
                                    string strOcrText = "";
                                    // FilterReader picks a text filter by file type; when none is
                                    // registered it throws, and the catch below relies on that
                                    // exception's message.
                                    using (TextReader reader = new FilterReader(fileInfo.FullName))
                                    {
                                        strContent = reader.ReadToEnd();
                                        reader.Close();
                                    }
                                    // For OCR-listed types the embedded images are pulled out with
                                    // an extractor chosen by extension; any listed extension not
                                    // named here falls back to the word-document extractor.
                                    if (Classifier.OCRFileExtention.Contains(strExtension, StringComparer.OrdinalIgnoreCase))
                                    {
                                        List<Stream> images;
                                        using (FileStream fileStream = File.OpenRead(fileInfo.FullName))
                                        {
                                            if (strExtension.Equals(".doc", StringComparison.OrdinalIgnoreCase) || strExtension.Equals(".odg", StringComparison.OrdinalIgnoreCase) || strExtension.Equals(".ott", StringComparison.OrdinalIgnoreCase) || strExtension.Equals(".rtf", StringComparison.OrdinalIgnoreCase) || strExtension.Equals(".xml", StringComparison.OrdinalIgnoreCase))
                                            {
                                                images = Classifier.ObjOCR.GetImageFromWords(fileStream);
                                            }
                                            else if (strExtension.Equals(".ppt", StringComparison.OrdinalIgnoreCase))
                                            {
                                                images = Classifier.ObjOCR.GetImageFromSlides(fileStream);
                                            }
                                            else if (strExtension.Equals(".xls", StringComparison.OrdinalIgnoreCase))
                                            {
                                                images = Classifier.ObjOCR.GetImageFromCells(fileStream);
                                            }
                                            else if (strExtension.Equals(".xps", StringComparison.OrdinalIgnoreCase))
                                            {
                                                images = Classifier.ObjOCR.GetImageFromXps(fileStream);
                                            }
                                            else
                                            {
                                                images = Classifier.ObjOCR.GetImageFromWords(fileStream);
                                            }
                                        }
                                        DistributionServer.ErrorDetail objOcrError = new DistributionServer.ErrorDetail();
                                        foreach (Stream image in images)
                                        {
                                            // Here image texts are joined with two spaces, not
                                            // newlines as in the PDF branch.
                                            strOcrText = string.Concat(strOcrText, "  ", Classifier.ObjOCR.OCRTesseract(image, ref objOcrError));
                                        }
                                        objErrorDetail.bIsSuccess = objOcrError.bIsSuccess;
                                        objErrorDetail.strErrorMessage = objOcrError.strErrorMessage;
                                    }
                                    // Same partial rule as for PDFs: text from the filter plus
                                    // failed OCR still counts as classified once the marker is
                                    // seen later.
                                    if (!objErrorDetail.bIsSuccess && strContent != "")
                                    {
                                        objErrorDetail.strErrorMessage = strPartialMessage;
                                    }
                                    strContent = string.Concat(strContent, Environment.NewLine, strOcrText);
                                    Classifier.ReadData(strContent, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref matchCounts, ref objErrorDetail);
                                }
                                else
                                {
                                    // Without OCR, the filter text is passed straight to ReadData,
                                    // and only an exception can mark the file as failed.
                                    using (TextReader reader = new FilterReader(fileInfo.FullName))
                                    {
                                        Classifier.ReadData(reader.ReadToEnd(), IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref matchCounts, ref objErrorDetail);
                                        reader.Close();
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A missing filter is the only exception that triggers the fallback
                            // below. The extension is added to the unsupported list, so later
                            // files of this type stop at the early check. The file's existence is
                            // checked again, because the exception may come from the file having
                            // been removed.
                            if (ex.Message.Contains("No IFilter defined for"))
                            {
                                if (File.Exists(fileInfo.FullName))
                                {
                                    objErrorDetail.bIsSuccess = false;
                                    objErrorDetail.strErrorMessage = ex.Message;
                                    Classifier.NotSupportedFileExtention.Add(strExtension);
                                    lock (Classifier.Locker_FailedFilesCount)
                                    {
                                        if (FileServer == "")
                                        {
                                            FileServer = Classifier.m_FileServer;
                                        }
                                        // This second check includes a trailing space. A message
                                        // that matches it gets the fixed "not supported" text, and
                                        // any other message that passed the first check is logged
                                        // as raised.
                                        if (ex.Message.Contains("No IFilter defined for "))
                                        {
                                            Classifier.InsertRowInDataTable("RTC", ObjProfile.DistributedClassifier, fileInfo.FullName, "File type is not supported.", DateTime.Now, "", FileServer, ProfileID, 0, 0, "", "");
                                        }
                                        else
                                        {
                                            Classifier.InsertRowInDataTable("RTC", ObjProfile.DistributedClassifier, fileInfo.FullName, ex.Message, DateTime.Now, "", FileServer, ProfileID, 0, 0, "", "");
                                        }
                                    }
                                    lock (Classifier.Locker_Tags)
                                    {
                                        // OCR is the only fallback for a type with no filter. When
                                        // OCR is off, nothing is read, the file stays failed with
                                        // the no-filter message, and the failure branch at the end
                                        // skips it because the row above already records it.
                                        strContent = "";
                                        if (Classifier.m_bOCREnable)
                                        {
                                            // Unlike the branch above, there is no .xps case here,
                                            // so .xps files use the word-document extractor.
                                            if (Classifier.OCRFileExtention.Contains(strExtension, StringComparer.OrdinalIgnoreCase))
                                            {
                                                List<Stream> images;
                                                using (FileStream fileStream = File.OpenRead(fileInfo.FullName))
                                                {
                                                    if (strExtension.Equals(".doc", StringComparison.OrdinalIgnoreCase) || strExtension.Equals(".odg", StringComparison.OrdinalIgnoreCase) || strExtension.Equals(".ott", StringComparison.OrdinalIgnoreCase) || strExtension.Equals(".rtf", StringComparison.OrdinalIgnoreCase) || strExtension.Equals(".xml", StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        images = Classifier.ObjOCR.GetImageFromWords(fileStream);
                                                    }
                                                    else if (strExtension.Equals(".ppt", StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        images = Classifier.ObjOCR.GetImageFromSlides(fileStream);
                                                    }
                                                    else if (strExtension.Equals(".xls", StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        images = Classifier.ObjOCR.GetImageFromCells(fileStream);
                                                    }
                                                    else
                                                    {
                                                        images = Classifier.ObjOCR.GetImageFromWords(fileStream);
                                                    }
                                                }
                                                DistributionServer.ErrorDetail objOcrError = new DistributionServer.ErrorDetail();
                                                foreach (Stream image in images)
                                                {
                                                    strContent = string.Concat(strContent, "  ", Classifier.ObjOCR.OCRTesseract(image, ref objOcrError));
                                                }
                                                // Successful OCR turns the failed no-filter result
                                                // into a success, so a file whose type has no filter
                                                // can still be tagged from its images.
                                                objErrorDetail.bIsSuccess = objOcrError.bIsSuccess;
                                                objErrorDetail.strErrorMessage = objOcrError.strErrorMessage;
                                            }
                                            Classifier.ReadData(strContent, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref matchCounts, ref objErrorDetail);
                                        }
                                    }
                                }
                                else
                                {
                                    // The file disappeared during extraction, so a failure row is
                                    // written and the method returns without tagging.
                                    objErrorDetail.bIsSuccess = false;
                                    objErrorDetail.strErrorMessage = string.Concat("File not found ", fileInfo.FullName);
                                    lock (Classifier.Locker_FailedFilesCount)
                                    {
                                        if (FileServer == "")
                                        {
                                            FileServer = Classifier.m_FileServer;
                                        }
                                        Classifier.InsertRowInDataTable("RTC", ObjProfile.DistributedClassifier, fileInfo.FullName, string.Concat("File not found ", fileInfo.FullName), DateTime.Now, "", FileServer, ProfileID, 0, 0, "", "");
                                    }
                                    return;
                                }
                            }
                            else if (ex.Message == "Unsupported file format: Unknown")
                            {
                                objErrorDetail.bIsSuccess = false;
                                objErrorDetail.strErrorMessage = strPartialMessage;
                            }
                            else
                            {
                                objErrorDetail.bIsSuccess = false;
                                objErrorDetail.strErrorMessage = ex.Message;
                            }
                        }
                    }

                    // The partial marker counts as success only when OCR is enabled; with OCR off
                    // it stays a failure and reaches the failure branch below.
                    if (Classifier.m_bOCREnable && objErrorDetail.strErrorMessage == strPartialMessage)
                    {
                        objErrorDetail.bIsSuccess = true;
                    }

                    if (objErrorDetail.bIsSuccess)
                    {
                        // Everything below, including the stream writes, the buffer and the
                        // periodic flush, runs under Locker_Tags, because iLocalFileCount and
                        // strInterimFileContent are shared across iterations.
                        lock (Classifier.Locker_Tags)
                        {
                            FilePathScope pathScope = new FilePathScope();
                            pathScope.Parent = this;
                            // The counter goes up for every successful file, whether or not it
                            // ends up with tags, and it drives the flush below.
                            iLocalFileCount++;
                            string strTagList = "";
                            string strPatternList = "";
                            string strTemplateList = "";
                            // A long-path UNC prefix is cut back to a plain UNC prefix, so
                            // \\?\UNC\srv\share\a.txt becomes \\srv\share\a.txt.
                            pathScope.strFileLogicalPath = fileInfo.FullName.Replace("\\\\?\\UNC\\", "\\\\");
                            if (Classifier.m_ComponentType == "windows")
                            {
                                // For the windows component, the share's physical path inside the
                                // file path is replaced by the share's logical path. For example,
                                // with a share path of D:\Shares\Fin and a logical path of
                                // \\srv\Fin, D:\Shares\Fin\a.txt becomes \\srv\Fin\a.txt. If no
                                // share matches, First throws and the empty catch keeps the path
                                // unchanged.
                                IEnumerable<FSAShareInfo> matchingShares = Classifier.m_IFSAShareInfo.Where(pathScope.IsFileOnShare);
                                try
                                {
                                    string strSharePath = matchingShares.First().SharePath;
                                    string strShareLogicalPath = matchingShares.First().LogicalPath;
                                    int iIndex = pathScope.strFileLogicalPath.IndexOf(strSharePath, StringComparison.OrdinalIgnoreCase);
                                    pathScope.strFileLogicalPath = pathScope.strFileLogicalPath.Remove(iIndex, strSharePath.Length);
                                    pathScope.strFileLogicalPath = pathScope.strFileLogicalPath.Insert(iIndex, strShareLogicalPath);
                                }
                                catch
                                {
                                }
                            }
                            // This handles a path that still starts with "?" after the earlier
                            // replacement by turning its ?\UNC\ part into a UNC prefix.
                            if (pathScope.strFileLogicalPath.StartsWith("?"))
                            {
                                pathScope.strFileLogicalPath = pathScope.strFileLogicalPath.Replace("?\\UNC\\", "\\\\");
                            }

                            // The tag, pattern, template, compliance and display-name outputs all
                            // come back through the ref parameters set up at the top of the
                            // method.
                            string strTaggingXml = Classifier.PrepareTaggingString(ObjProfile.Templates, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, matchCounts, ref strTagList, ref strPatternList, ref strTemplateList, ref tagList, ref strComplianceString, ref tagDisplayNames);
                            // Tagging XML shorter than 10 characters means the file has no tags.
                            // Its path is queued in m_DeleteRecord and its classification streams
                            // are removed. lp_ddc is read before it is deleted, because lp_comp is
                            // removed only when the old lp_ddc held an <mv> element.
                            if (strTaggingXml.Length < 10)
                            {
                                Classifier.m_DeleteRecord.Add(pathScope.strFileLogicalPath);
                                if (PInvokeWin32Api.ReadAlternateStream(fileInfo.FullName, "lp_ddc").Contains("<mv>"))
                                {
                                    Classifier.m_PInvokeWin32Api.DeleteAlternateStream(fileInfo.FullName, "lp_comp");
                                }
                                Classifier.m_PInvokeWin32Api.DeleteAlternateStream(fileInfo.FullName, "lp_ddc");
                                Classifier.m_PInvokeWin32Api.DeleteAlternateStream(fileInfo.FullName, "pi");
                                Classifier.m_PInvokeWin32Api.DeleteAlternateStream(fileInfo.FullName, "DATE_SIZE");
                                Classifier.m_PInvokeWin32Api.DeleteAlternateStream(fileInfo.FullName, "ct");
                            }
                            else
                            {
                                // The full XML is kept because the file stream gets the version
                                // with removeTempTag applied, while the later records use the full
                                // version restored below.
                                string strFullTaggingXml = strTaggingXml;
                                strTaggingXml = Classifier.removeTempTag(strTaggingXml);
                                // The old tags are read and compared by GetRemovableTag before
                                // lp_ddc is overwritten a few lines later, so this order must
                                // stay.
                                string strExistingTags = PInvokeWin32Api.ReadAlternateStream(fileInfo.FullName, "lp_ddc");
                                Classifier.GetRemovableTag(pathScope.strFileLogicalPath, strExistingTags, strTaggingXml);

                                // This builds MM/dd/yyyy HH:mm:ss piece by piece from the last
                                // write time captured before extraction.
                                string strModifiedDate = dtLastWriteTime.ToString("MM") + "/" + dtLastWriteTime.ToString("dd") + "/" + dtLastWriteTime.ToString("yyyy") + " " + dtLastWriteTime.ToString("HH") + ":" + dtLastWriteTime.ToString("mm") + ":" + dtLastWriteTime.ToString("ss");
                                // The profile checksum, modified time and byte size are packed
                                // into one small XML fragment, for example
                                // <PCHK>…</PCHK><DATE>…</DATE><SIZE>2048</SIZE>.
                                string strDateSize = "<PCHK>" + ObjProfile.ProfileChecksum + "</PCHK><DATE>" + strModifiedDate + "</DATE><SIZE>" + fileInfo.Length.ToString() + "</SIZE>";

                                Classifier.m_PInvokeWin32Api.WriteAlternateStream(fileInfo.FullName, "lp_ddc", strTaggingXml);
                                Classifier.m_PInvokeWin32Api.WriteAlternateStream(fileInfo.FullName, "pi", ProfileID.ToString());
                                Classifier.m_PInvokeWin32Api.WriteAlternateStream(fileInfo.FullName, "DATE_SIZE", strDateSize);
                                Classifier.m_PInvokeWin32Api.WriteAlternateStream(fileInfo.FullName, "lp_comp", strComplianceString);
                                strTaggingXml = strFullTaggingXml;

                                DateTime dtNow = DateTime.Now;
                                string strClassifiedTime = dtNow.ToString("MM") + "/" + dtNow.ToString("dd") + "/" + dtNow.ToString("yyyy") + " " + dtNow.ToString("HH") + ":" + dtNow.ToString("mm") + ":" + dtNow.ToString("ss");
                                Classifier.m_PInvokeWin32Api.WriteAlternateStream(fileInfo.FullName, "ct", strClassifiedTime);

                                // The write and access times saved before extraction are restored,
                                // so reading the file and writing its streams leave its visible
                                // timestamps as they were.
                                File.SetLastWriteTime(fileInfo.FullName, dtLastWriteTime);
                                File.SetLastAccessTime(fileInfo.FullName, dtLastAccessTime);

                                // With OCR enabled, a partially classified file gets an
                                // informational row, and the error is then reset to a clean
                                // success before InsertFailedData sees it.
                                if (Classifier.m_bOCREnable)
                                {
                                    if (objErrorDetail.strErrorMessage == strPartialMessage)
                                    {
                                        Classifier.InsertRowInDataTable("RTC", ObjProfile.DistributedClassifier, fileInfo.FullName, objErrorDetail.strErrorMessage, DateTime.Now, "", FileServer, ProfileID, 0, 0, "", "");
                                    }
                                    objErrorDetail.bIsSuccess = true;
                                    objErrorDetail.strErrorMessage = "";
                                }
                                // InsertFailedData gets the full tagging XML and the error state,
                                // along with both shared tables by ref.
                                Classifier.InsertFailedData(fileInfo, strTaggingXml, bIsFirst, ref Classifier.m_TempFailedDT, ref Classifier.m_CopyDataTable, objErrorDetail);
                                if (strTaggingXml != "")
                                {
                                    Classifier.InsertDataInRealTimeTable(objFileInfo.Num, strTagList, strPatternList, strTemplateList);
                                }

                                // This gives yyyy_MM_dd_HH_mm_ss followed by the AM/PM designator,
                                // even though the hour is already in 24-hour form.
                                string strClassifiedOn = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}", dtNow.ToString("yyyy"), dtNow.ToString("MM"), dtNow.ToString("dd"), dtNow.ToString("HH"), dtNow.ToString("mm"), dtNow.ToString("ss"), dtNow.ToString("tt"));
                                string strLastAccessed = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}", dtLastAccessTime.ToString("yyyy"), dtLastAccessTime.ToString("MM"), dtLastAccessTime.ToString("dd"), dtLastAccessTime.ToString("HH"), dtLastAccessTime.ToString("mm"), dtLastAccessTime.ToString("ss"), dtLastAccessTime.ToString("tt"));
                                // The logical path is XML-escaped, so a "&" becomes "&amp;". The
                                // block replaces the <ps> marker in the tagging XML with the path,
                                // times, server and profile.
                                string strPathInfo = string.Format("<ps><fp>{0}</fp><lmdt>{1}</lmdt><lat>{2}</lat><srv>{3}</srv><pr>{4}</pr>", System.Security.SecurityElement.Escape(pathScope.strFileLogicalPath), strClassifiedOn, strLastAccessed, FileServer, ProfileID);

                                // Display names appear without spaces in the XML text, so each
                                // ">CreditCard<" is changed back to ">Credit Card<" for a display
                                // name "Credit Card".
                                for (int iTag = 0; iTag < tagDisplayNames.Count(); iTag++)
                                {
                                    string strTagWithoutSpace = tagDisplayNames[iTag].Replace(" ", "");
                                    string strTagName = tagDisplayNames[iTag];
                                    strTaggingXml = strTaggingXml.Replace(string.Concat(">", strTagWithoutSpace, "<"), string.Concat(">", strTagName, "<"));
                                }
                                // One line per tagged file is added to the shared buffer; files
                                // without tags add nothing.
                                strInterimFileContent = string.Concat(strInterimFileContent, strTaggingXml.Replace("<ps>", strPathInfo), Environment.NewLine);
                            }

                            // The flush runs when the counter goes past 100, so on the 101st
                            // successful file since the last flush. It writes the buffer through
                            // SqlHelper.CommitToFile, clears it, resets the counter, and then runs
                            // the update and cleanup calls. Files after the last flush stay in the
                            // buffer.
                            if (iLocalFileCount != 0 && iLocalFileCount > 100)
                            {
                                Classifier.WriteErrorLog("Insert Data in Waiting List : ", "", Classifier.m_LogFolderpath, false);
                                iLocalFileCount = 0;
                                SqlHelper.CommitToFile(strInterimFileContent);
                                strInterimFileContent = string.Empty;
                                Classifier.UpdateRealTimeData();
                                GC.Collect();
                                Classifier.DeleteInsensitiveFile();
                                Classifier.DeletePartialInsensitiveFile();
                            }
                        }
                    }
                    else if (!objErrorDetail.strErrorMessage.Contains("No IFilter defined for"))
                    {
                        // On the first pass a failed file is added once to FailedFiles, kept
                        // unique by the Contains check. On later passes a row with the error
                        // message is written instead.
                        if (bIsFirst)
                        {
                            lock (Classifier.Locker_FailedFilesCount)
                            {
                                if (!Classifier.FailedFiles.Contains(objFileInfo))
                                {
                                    Classifier.FailedFiles.Add(objFileInfo);
                                }
                            }
                        }
                        else
                        {
                            lock (Classifier.Locker_FailedFilesCount)
                            {
                                if (FileServer == "")
                                {
                                    FileServer = Classifier.m_FileServer;
                                }
                                Classifier.InsertRowInDataTable("RTC", ObjProfile.DistributedClassifier, fileInfo.FullName, objErrorDetail.strErrorMessage, DateTime.Now, "", FileServer, ProfileID, 0, 0, "", "");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This message comes from the loop state when Stop follows Break, as in the
                    // stop check at the top; it is not a file error, so it is ignored. Any other
                    // exception goes through the same first-pass and later-pass handling as a
                    // failed extraction.
                    if (!ex.Message.Contains("Stop was called after Break was called"))
                    {
                        if (bIsFirst)
                        {
                            lock (Classifier.Locker_FailedFilesCount)
                            {
                                if (!Classifier.FailedFiles.Contains(objFileInfo))
                                {
                                    Classifier.FailedFiles.Add(objFileInfo);
                                }
                            }
                        }
                        else
                        {
                            lock (Classifier.Locker_FailedFilesCount)
                            {
                                if (FileServer == "")
                                {
                                    FileServer = Classifier.m_FileServer;
                                }
                                // The name comes from objFileInfo again, because the local
                                // fileInfo is declared inside the try block and cannot be reached
                                // here.
                                Classifier.InsertRowInDataTable("RTC", ObjProfile.DistributedClassifier, objFileInfo.ObjFileInfo.FullName, ex.Message, DateTime.Now, "", FileServer, ProfileID, 0, 0, "", "");
                            }
                        }
                    }
                }
            }
        }

        #endregion
    }
}
