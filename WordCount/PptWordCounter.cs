/*
 * Extracts countable text from presentations with Aspose.Slides. For each slide it takes the
 * speaker notes, the text of shapes and text boxes, and chart titles that have an overriding text
 * frame. If OCR is on, it then reads every image in the presentation's image collection. The slide
 * count becomes the page count. An open failure, a parse failure or an OCR failure each end with
 * empty or cleared text and a status message.
 */
using System;
using System.Linq;
using System.Text;
using WordCount.Tools;
using Aspose.Slides;
using Aspose.Slides.Util;
using Aspose.Slides.Charts;
using System.Drawing.Imaging;

namespace WordCount
{
    class PptWordCounter: AbstractWordCounter
    {
        
        public override String extractContent(CountObject countObject, Progressor<String> progressWatcher)
        {
            StringBuilder result = new StringBuilder();
            Presentation ppt = null; 
            try
            {
                countObject.StatusText = "正在打开文档";
                progressWatcher.Report("正在打开文档");
                ppt = new Presentation(countObject.FullPathName);
            }
            catch (Exception)
            {
                if (ppt != null)
                {
                    ppt.Dispose();
                }
                countObject.StatusText = "文档正被别的程序编辑,已跳过";
                progressWatcher.Report("文档正被别的程序编辑,已跳过");
                System.Threading.Thread.Sleep(3000);
                return "";
            }
            try
            {
                for (int i = 0; i < ppt.Slides.Count; i++)
                {
                    ISlide slide = ppt.Slides[i]; 
                    countObject.StatusText = "正在读取";
                    progressWatcher.Report("正在读取");
                    //将演讲者备注转文字
                    var notesSlide = slide.NotesSlideManager.NotesSlide;
                    if (notesSlide!=null)
                    {
                        result.Append(notesSlide.NotesTextFrame.Text).Append("\n");
                    }
                    //获得图形和文本框里的文字 
                    foreach (ITextFrame textFrame in SlideUtil.GetAllTextBoxes(slide))
                    {
                        // Each text frame returned by GetAllTextBoxes is appended as its own line.
                        result.Append(textFrame.Text).Append("\n");
                    }
                    //获得图表标题中的文字
                    foreach (IShape shape in slide.Shapes)
                    {
                        // A chart title adds text only when HasTitle is set and a
                        // TextFrameForOverriding exists.
                        if (shape is Aspose.Slides.Charts.Chart)
                        {
                            Chart chart = (Chart)shape;
                            if (chart.HasTitle)
                            {
                                ITextFrame tf = chart.ChartTitle.TextFrameForOverriding;
                                if(tf!=null)
                                    result.Append(tf.Text).Append("\n");
                            }
                        }
                    } 
                }
                // The page count is set only after every slide has been read.
                countObject.PageCount = ppt.Slides.Count;
            }
            catch (Exception)
            {
                // A failure while reading slides clears counts and returns empty text. The
                // presentation is disposed here because the disposal at the end is not reached.
                countObject.clearState();
                countObject.StatusText = "文档解析失败";
                progressWatcher.Report("文档解析失败");
                ppt.Dispose();
                return "";
            }
            //获得图片中的文字
            if (IniHelper.GetValue("COUNT_TYPE", "doOCR").Equals("yes"))
            {
                try
                {
                    // Images come from the presentation-wide collection, after all slides, so the
                    // status counts images across the whole file.
                    IImageCollection Images = ppt.Images;
                    for (int i = 0; i < Images.Count; i++)
                    {
                        IPPImage img = Images[i];
                        String status = "正在读取文档中图片里的文字 " + (i + 1) + " / " + Images.Count;
                        countObject.StatusText = status;
                        progressWatcher.Report(status);
                        String ocrResult = OcrManager.getInstance().doOCR(img.SystemImage, progressWatcher, countObject.FullPathName);
                        if (ocrResult != null && !ocrResult.Equals(""))
                        {
                            result.Append(ocrResult).Append("\n");
                            countObject.OcrText = countObject.OcrText + ocrResult + "\n";
                        }
                    } 
                }
                catch(Exception)
                {
                    // An OCR failure clears the whole result, including the slide text read above,
                    // so the file counts as empty.
                    countObject.clearState();
                    countObject.StatusText = "文档中图片识别失败";
                    progressWatcher.Report("文档中图片识别失败");
                    result.Clear();
                }
                
            } 
            ppt.Dispose();
            return result.ToString();
        }
    }
}
