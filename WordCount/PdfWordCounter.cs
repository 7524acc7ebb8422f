/*
 * Extracts PDF text page by page with iText, acting as its own text-extraction strategy.
 * extractContent walks the pages, and iText calls EventOccurred for each text chunk and, when OCR
 * is enabled, for each image. Text chunks are joined into lines using their baseline positions.
 * Images go to OcrManager, and their text is appended to the page text and to countObject.OcrText.
 * The per-page buffer and last-baseline fields are reset before each page. An OCR failure or a
 * parse error marks the run as failed, and null is returned instead of the text.
 */
using iText.Kernel.Geom;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Data;
using iText.Kernel.Pdf.Canvas.Parser.Listener;
using WordCount.Tools;
using iText.Kernel.Pdf.Xobject;


namespace WordCount
{
    class PdfWordCounter: AbstractWordCounter, ITextExtractionStrategy
    {
        private readonly StringBuilder result = new StringBuilder();
        private CountObject co;
        /// <summary>
        /// Set when OCR returns null or page parsing throws. It stops the page loop and makes
        /// extractContent return null; only the constructor sets it back to false.
        /// </summary>
        private bool errorOccurred;
        private Progressor<String> progressWatcher;
        /// <summary>
        /// Event types this strategy asks iText for. Image events are included only when doOCR was
        /// yes at the moment this counter was constructed.
        /// </summary>
        private List<EventType> supportList = new List<EventType>();
        /// <summary>
        /// Baseline ends of the previous text chunk on the current page; null marks the start of a
        /// page.
        /// </summary>
        private iText.Kernel.Geom.Vector lastStart;
        private iText.Kernel.Geom.Vector lastEnd;
        public PdfWordCounter()
        {
            supportList.Add(EventType.RENDER_TEXT);
            if (IniHelper.GetValue("COUNT_TYPE", "doOCR").Equals("yes"))
            {
                supportList.Add(EventType.RENDER_IMAGE);
            }
            errorOccurred = false;
        }
        /// <summary>
        /// Returns the joined text of all pages, separated by newlines. Returns an empty string
        /// when the file can't be opened, for example when it is in use or password-protected, and
        /// null when extraction failed partway.
        /// </summary>
        public override String extractContent(CountObject countObject, Progressor<String> progressWatcher)
        {
            this.progressWatcher = progressWatcher;
            co = countObject;
            PdfDocument pdf = null;
            PdfReader reader = null;
            try
            {
                reader = new PdfReader(countObject.FullPathName);
                pdf = new PdfDocument(reader);
            }catch(Exception)
            {
                // Closing the document also closes its reader, so only one of the two is closed.
                if (pdf != null)
                {
                    pdf.Close();
                }
                else if (reader != null)
                {
                    reader.Close();
                }
                countObject.StatusText = "正被别的程序编辑或有密码保护,已跳过";
                progressWatcher.Report("正被别的程序编辑或有密码保护,已跳过");
                System.Threading.Thread.Sleep(3000);
                return "";
            }
            int numberOfPageInDocument = pdf.GetNumberOfPages();
            StringBuilder sb = new StringBuilder();
            //try once, if have error( caused by the iText.Kernel bug), ignore ocr
            try
            {
                // Besides reaching the last page, the loop stops as soon as EventOccurred sets
                // errorOccurred after an OCR failure.
                for (int i = 0; i < numberOfPageInDocument && !errorOccurred; i++)
                {
                    String status = "正在识别文档中的普通文字及图片中文字 " + (i + 1) + " / " + numberOfPageInDocument;
                    countObject.StatusText = status;
                    progressWatcher.Report(status);
                    // Clears the strategy's buffer so GetResultantText returns only this page's
                    // text. iText numbers pages from 1, hence i + 1.
                    result.Clear();
                    lastStart = null;
                    lastEnd = null;
                    sb.Append(PdfTextExtractor.GetTextFromPage(pdf.GetPage(i + 1), this)).Append("\n");
                }
            }catch(Exception)
            {
                // Any exception discards the text of all pages and clears earlier counts.
                countObject.clearState();
                countObject.StatusText = "内嵌图片解析故障";
                progressWatcher.Report("内嵌图片解析故障");
                sb.Clear();
                errorOccurred = true;
            }
            finally
            {
                pdf.Close();
            }
            // The page count is set even when extraction failed.
            countObject.PageCount = numberOfPageInDocument;
            return errorOccurred?null:sb.ToString();
        }
        #region override
        /// <summary>
        /// Called by iText for each render event. For text it decides whether the chunk starts a
        /// new line, needs a separating space, or joins the previous chunk directly, then records
        /// its baseline for the next chunk.
        /// </summary>
        public virtual void EventOccurred(IEventData data, EventType type)
        {
            if (type.Equals(EventType.RENDER_TEXT))
            {
                TextRenderInfo renderInfo = (TextRenderInfo)data;
                // The first chunk of a page is appended with no separator, since there is no
                // previous baseline to compare against.
                bool firstRender = result.Length == 0 || lastStart == null;
                bool hardReturn = false;
                LineSegment baseline = renderInfo.GetBaseline();
                Vector start = baseline.GetStartPoint();
                Vector end = baseline.GetEndPoint();

                if (!firstRender)
                {
                    
                    Vector x0 = start;
                    Vector x1 = lastStart;
                    Vector x2 = lastEnd;

                    // see http://mathworld.wolfram.com/Point-LineDistance2-Dimensional.html
                    float dist = (x2.Subtract(x1)).Cross((x1.Subtract(x0))).LengthSquared() / x2.Subtract(x1).LengthSquared();


                    // dist is the squared perpendicular distance of the new start point from the
                    // line of the previous baseline. Example: a previous baseline from (0,700) to
                    // (100,700) and a new start at (0,688) give a cross product of 100*12 = 1200,
                    // squared 1,440,000, over 10,000 = 144 > 1, so a newline is added.
                    float sameLineThreshold = 1f; // we should probably base this on the current font metrics, but 1 pt seems to be sufficient for the time being
                    if (dist > sameLineThreshold)
                        hardReturn = true;
                    
                     
                }
                if (hardReturn)
                {
                    result.Append("\n");
                }
                else if (!firstRender)
                {

                    if (result[result.Length - 1] != ' ' && renderInfo.GetText().Length > 0 && renderInfo.GetText()[0] != ' '
                         )
                    {
                        // we only insert a blank space if the trailing character of the previous string wasn't a space, and the leading character of the current string isn't a space

                        float spacing = lastEnd.Subtract(start).Length();
                        // A space is added only when the gap from the previous chunk's end is more
                        // than half a space width. For example, with a space width of 4 and a gap
                        // of 3, 3 > 2, so a space is added.
                        if (spacing > renderInfo.GetSingleSpaceWidth() / 2f)
                           result.Append(' ');//space
                    }
                }
                result.Append(renderInfo.GetText());
                lastStart = start;
                lastEnd = end;
            } 
            else if (type.Equals(EventType.RENDER_IMAGE))
            {
                ImageRenderInfo imageInfo=(ImageRenderInfo)data;
                // The raw image bytes are decoded by System.Drawing. A format it can't decode
                // throws, which ends extraction in the catch block of extractContent.
                Stream memStream = new MemoryStream(imageInfo.GetImage().GetImageBytes());
                Image image = Image.FromStream(memStream);
                string resultOcr=OcrManager.getInstance().doOCR(image, progressWatcher, co==null?null:co.FullPathName);
                // A null OCR result marks the run as failed and stops the page loop; any other
                // result, including an empty one, is appended.
                if (resultOcr == null)//ocr fail
                {
                    errorOccurred = true;
                    Console.WriteLine("ocr failed/n");
                }
                else
                {
                    result.Append(resultOcr);
                    if (co != null)
                    {
                        
                        co.OcrText = co.OcrText + resultOcr + "\n";
                    }
                }
                memStream.Close();
                image.Dispose();
            }
        }

        public virtual ICollection<EventType> GetSupportedEvents()
        {
            return supportList;
        }

        /// <summary>
        /// This is what PdfTextExtractor.GetTextFromPage returns: the buffer built for the current
        /// page.
        /// </summary>
        public virtual String GetResultantText()
        {
            return result.ToString();
        }
        #endregion

    }
}
