/*
 * Counts words in Word documents by one of two paths, chosen from the COUNT_TYPE settings. count
 * either hands the file to microsoftWordCount, which takes statistics from an installed Microsoft
 * Word through COM, or to extractContent, which pulls text with Aspose.Words and passes it to the
 * inherited wordCount. On both paths, when OCR is switched on, images in the document are rendered
 * and read by the shared OcrManager. Their text goes both into the counted text and into
 * countObject.OcrText. Progress and failures are written to countObject.StatusText and reported
 * through the progress watcher, and a file whose status already marks it as counted is left alone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Text;
using WordCount.Tools;
using Word = Microsoft.Office.Interop.Word;
using System.Reflection;
using System.Runtime.InteropServices;
using Aspose.Words;

namespace WordCount
{
    class DocWordCounter: AbstractWordCounter
    {
        /// <summary>
        /// Word application shared by every DocWordCounter through this static field.
        /// GetWordAppInstance creates it on first use, and it is then reused for later files
        /// instead of being started for each document.
        /// </summary>
        static Microsoft.Office.Interop.Word.Application wordAppInstance;
        #region the methods using Aspose
        /// <summary>
        /// Aspose path. Returns OCR text first, then field results, then the body text. Returns
        /// null when the file can't be loaded, which count treats as a skipped file and does not
        /// pass to wordCount.
        /// </summary>
        public override String extractContent(CountObject countObject, Progressor<String> progressWatcher)
        {
            StringBuilder content = new StringBuilder();
            Document doc = null;
            try { 
                doc = new Document(countObject.FullPathName);
            }catch(Exception)
            {
                // Any load failure is reported as the file being edited by another program,
                // followed by a 3-second pause before giving up on this file.
                countObject.StatusText = "文档正被别的程序编辑,已跳过";
                progressWatcher.Report("文档正被别的程序编辑,已跳过");
                System.Threading.Thread.Sleep(3000);
                return null;
            }
            //OCR for pictures, the difference between Aspose.Words and wps is that we have to do the ocr first
            if (IniHelper.GetValue("COUNT_TYPE", "doOCR").Equals("yes"))
            {
                // The true argument collects shapes at every depth, so images nested inside groups
                // or other nodes are found too; only shapes with image data are sent to OCR.
                NodeCollection shapeNodes = doc.GetChildNodes(NodeType.Shape, true);
                for (int i = 0; i < shapeNodes.Count; i++)
                {
                    Aspose.Words.Drawing.Shape shape = (Aspose.Words.Drawing.Shape)shapeNodes[i];
                    if (shape.HasImage)
                    {
                        // The position is among all shapes, not among images only: the third of
                        // ten shapes shows 3 / 10 even when it is the first image.
                        String status = "正在识别文档中图片里的文字 " + (i+1) + " / " + shapeNodes.Count;
                        countObject.StatusText = status;
                        progressWatcher.Report(status);
                        System.Drawing.Image img = shape.ImageData.ToImage();
                        String ocrResult = OcrManager.getInstance().doOCR(img, progressWatcher, countObject.FullPathName);
                        // The rendered image is disposed as soon as OCR returns, so only one image
                        // at a time is held in memory.
                        img.Dispose();
                        // Null or empty OCR results add nothing; each non-empty result ends with a
                        // newline so neighbouring results don't merge into one word.
                        if (ocrResult != null && !ocrResult.Equals(""))
                        {
                            content.Append(ocrResult).Append("\n");
                            countObject.OcrText = countObject.OcrText + ocrResult + "\n";
                        }
                    }
                }
            }
            //get the content from fields and the document body
            countObject.StatusText = "正在读取文档中的文字";
            progressWatcher.Report("正在读取文档中的文字");
            // Each field's displayed result is appended and the field is then removed, so the
            // doc.GetText call below no longer carries that field.
            IEnumerator fields = doc.Range.Fields.GetEnumerator();
            while (fields.MoveNext())
            {
                Aspose.Words.Fields.Field field = (Aspose.Words.Fields.Field)fields.Current;
                content.Append(" " + field.Result);
                field.Remove();
            }
            // The leading space keeps the last field result from running into the first word of
            // the body.
            content.Append(" " + doc.GetText());

            //get the page count
            countObject.PageCount = doc.PageCount;
            return content.ToString();
        }
        #endregion

        #region the methods using microsoft word api
        /// <summary>
        /// Word-engine path. Returns true when Word produced the statistics and false on any
        /// failure, after setting an error status. Aspose still loads the file here, to run OCR and
        /// to supply the page count.
        /// </summary>
        public bool microsoftWordCount(CountObject countObject, Progressor<String> progressWatcher)
        {
            StringBuilder content = new StringBuilder();
            Document doc = null;
            try
            {
                doc = new Document(countObject.FullPathName);
                if (IniHelper.GetValue("COUNT_TYPE", "doOCR").Equals("yes"))
                {
                    NodeCollection shapeNodes = doc.GetChildNodes(NodeType.Shape, true);
                    for (int i = 0; i < shapeNodes.Count; i++)
                    {
                        Aspose.Words.Drawing.Shape shape = (Aspose.Words.Drawing.Shape)shapeNodes[i];
                        if (shape.HasImage)
                        {
                            String status = "正在识别文档中图片里的文字 " + (i+1) + " / " + shapeNodes.Count;
                            countObject.StatusText = status;
                            progressWatcher.Report(status);
                            System.Drawing.Image img = shape.ImageData.ToImage();
                            String ocrResult = OcrManager.getInstance().doOCR(img, progressWatcher, countObject.FullPathName);
                            img.Dispose();
                            if (ocrResult != null && !ocrResult.Equals(""))
                            {
                                content.Append(ocrResult).Append("\n");
                                countObject.OcrText = countObject.OcrText + ocrResult + "\n";
                            }
                        }
                    }
                    // OCR text is counted here, before Word's own statistics are added onto
                    // countObject below.
                    wordCount(countObject, content.ToString(), progressWatcher);
                }
            }catch(Exception)
            {
                // Any failure while loading or during OCR is reported as the file being held open
                // by another program.
                countObject.StatusText = "文件已被占用，请先关闭其他程序";
                progressWatcher.Report("文件已被占用，请先关闭其他程序");
                return false;
            }


            //count the words with the Word engine
            countObject.StatusText = "正在读取文档中的文字";
            progressWatcher.Report("正在读取文档中的文字");
            try
            {
                // Missing.Value fills every optional COM argument that is passed by ref but not
                // given a value.
                object Nothing = Missing.Value;
                Word.Application oWord = GetWordAppInstance();
                oWord.Documents.Add(ref Nothing, ref Nothing, ref Nothing, ref Nothing);
                object openpath = countObject.FullPathName;
                // The document is opened read-only and hidden. The ref arguments follow the
                // positional parameter order of Documents.Open: FileName first, ReadOnly third,
                // Visible twelfth.
                object readOnly = true;
                object visible = false;

                Word._Document oDoc = oWord.Documents.Open(
                    ref openpath, ref Nothing, ref readOnly, ref Nothing, 
                    ref Nothing, ref Nothing, ref Nothing, ref Nothing, 
                    ref Nothing, ref Nothing, ref Nothing, ref visible, 
                    ref Nothing, ref Nothing, ref Nothing, ref Nothing);
                
                
                countObject.StatusText = "正在统计字数";
                progressWatcher.Report("正在统计字数");
                // The true argument makes Word include footnotes and endnotes. Each statistic is
                // added to the value already on countObject instead of replacing it.
                int CharacterCount = oDoc.ComputeStatistics(Word.WdStatistic.wdStatisticCharacters, true);
                countObject.CharacterCount = countObject.CharacterCount + CharacterCount;
                //单词
                int TotalWordCount = oDoc.ComputeStatistics(Word.WdStatistic.wdStatisticWords, true);
                countObject.TotalWordCount = countObject.TotalWordCount + TotalWordCount;
                //东亚文字
                int AsianWordCount = oDoc.ComputeStatistics(Word.WdStatistic.wdStatisticFarEastCharacters, true);
                // The non-Asian count below is derived, not asked of Word: 120 words in total with
                // 80 East Asian characters gives 40.
                countObject.AsianWordCount = countObject.AsianWordCount + AsianWordCount;
                //非东亚文字
                countObject.NonAsianWordCount = countObject.TotalWordCount - countObject.AsianWordCount;
                // The page count comes from the Aspose document loaded above, not from Word.
                countObject.PageCount = doc.PageCount;
                object doNotSaveChanges = false;
                object originalFormat = Type.Missing;
                object routeDocument = Type.Missing;
                // Passing false closes the document without saving. The Word application itself
                // keeps running for the next file.
                oDoc.Close(ref doNotSaveChanges, ref originalFormat, ref routeDocument);

                return true;
            }
            catch (Exception)
            {
                // Any COM failure clears partial counts and is reported as the Word engine failing
                // to open.
                countObject.clearState();
                countObject.StatusText = "Word引擎打开失败，请重新安装Microsoft Office";
                progressWatcher.Report("Word引擎打开失败，请重新安装Microsoft Office");
                return false;
            }
        }

        /// <summary>
        /// Returns the shared Word instance. On the first call it creates the COM object for this
        /// class ID and casts it to Word.Application; later calls return the same object.
        /// </summary>
        private Word.Application GetWordAppInstance()
        {

            if (wordAppInstance == null)
            {
                Type fType = Marshal.GetTypeFromCLSID(
                     new Guid("000209FF-0000-0000-C000-000000000046"));
                wordAppInstance = (Word.Application)Activator.CreateInstance(fType);
            }
            return wordAppInstance;
        }
        #endregion
        /// <summary>
        /// Does nothing when the status already equals the counted marker 已统计. Otherwise it clears
        /// earlier state and picks the path from the doc key, where native means the Word engine.
        /// The counted status is set only when that path succeeds, so a failed file is tried again
        /// on a later call.
        /// </summary>
        public override void count(CountObject countObject, Progressor<String> progressWatcher)
        {
            if (!countObject.StatusText.Equals("已统计"))
            {
                countObject.clearState();
                if (IniHelper.GetValue("COUNT_TYPE", "doc").Equals("native"))
                {
                    if (microsoftWordCount(countObject, progressWatcher))
                    {
                        countObject.StatusText = "已统计";
                        progressWatcher.Report("已统计");
                    }
                }
                else
                {
                    String content = extractContent(countObject, progressWatcher);
                    // null means the file was skipped, so nothing is counted and no counted status
                    // is set.
                    if (content != null)
                    {
                        wordCount(countObject, content, progressWatcher);
                        countObject.StatusText = "已统计";
                        progressWatcher.Report("已统计");
                    }
                }
            }
        }
    }
}
