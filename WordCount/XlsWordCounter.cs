/*
 * Extracts countable text from spreadsheets with Aspose.Cells, sheet by sheet. It takes cell
 * values, text box text, chart axis labels and chart titles, plus the OCR text of pictures when
 * doOCR is on. getAxisText gathers axis labels into the same builder. The number of worksheets
 * becomes the page count. Once loaded, the workbook is disposed on every path.
 */
using Aspose.Cells;
using Aspose.Cells.Drawing;
using Aspose.Cells.Rendering;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Text;
using WordCount.Tools;

namespace WordCount
{
    class XlsWordCounter: AbstractWordCounter
    {
        public override String extractContent(CountObject countObject, Progressor<String> progressWatcher)
        {
            StringBuilder stringBuilder = new StringBuilder();
            Workbook workBook = null;
            try
            { 
                workBook = new Workbook(countObject.FullPathName);
            }
            catch (Exception)
            {
                if (workBook != null)
                {
                    workBook.Dispose();
                }
                // A load failure returns empty text after a 3-second pause; no counts are cleared
                // here.
                countObject.StatusText = "正被别的程序编辑,已跳过";
                progressWatcher.Report("正被别的程序编辑,已跳过");
                System.Threading.Thread.Sleep(3000);
                return "";
            } 
            try
            {
                for (int i=0;i< workBook.Worksheets.Count;i++)
                {
                    Worksheet sheet = workBook.Worksheets[i];
                    String status = "正在读取文档中工作表里的文字 " + (i+1) + " / " + workBook.Worksheets.Count;
                    countObject.StatusText = status;
                    progressWatcher.Report(status);

                    //getting content from cells
                    IEnumerator cells=sheet.Cells.GetEnumerator();
                    // Each non-null cell value is turned into a string followed by a space, so
                    // values of neighbouring cells stay separate words. For example, cells 12 and
                    // abc give "12 abc ".
                    while (cells.MoveNext())
                    {
                        Cell cell = (Cell)cells.Current;
                        if (cell.Value != null)
                        {
                            stringBuilder.Append(cell.Value.ToString()).Append(" ");
                        } 
                    } 

                    //getting content from textboxs
                    IEnumerator texts = sheet.TextBoxes.GetEnumerator();
                    while (texts.MoveNext())
                    {
                        TextBox textBox = (TextBox)texts.Current;
                        stringBuilder.Append(textBox.Text).Append("\n");
                    }

                    //getting content from chart 
                    IEnumerator charts = sheet.Charts.GetEnumerator();
                    while (charts.MoveNext())
                    {
                        Aspose.Cells.Charts.Chart chart = (Aspose.Cells.Charts.Chart)charts.Current;
                        // Calculate runs before the axis labels are read, so AxisLabels holds the
                        // labels the chart shows.
                        chart.Calculate();

                        // All five axes are read; an axis whose AxisLabels is null adds nothing.
                        getAxisText(chart.ValueAxis, stringBuilder);
                        getAxisText(chart.SecondValueAxis, stringBuilder);
                        getAxisText(chart.CategoryAxis, stringBuilder);
                        getAxisText(chart.SecondCategoryAxis, stringBuilder);
                        getAxisText(chart.SeriesAxis, stringBuilder);

                        stringBuilder.Append(chart.Title.Text).Append("\n");
                    }

                    //OCR for pictures
                    if (IniHelper.GetValue("COUNT_TYPE", "doOCR").Equals("yes"))
                    {
                        for (int j = 0; j < sheet.Pictures.Count; j++)
                        {
                            Picture image = sheet.Pictures[j];
                            status = "正在识别文档中" +"第"+ (i + 1) + "个工作表里图片的文字 " + (j + 1) + " / " + sheet.Pictures.Count;
                            countObject.StatusText = status;
                            progressWatcher.Report(status);
                            Image img = null;
                            // A picture that can't be rendered is skipped, and OCR goes on with
                            // the next picture.
                            try
                            {
                                img = image.ToImage(new ImageOrPrintOptions());
                            }
                            catch (Exception)
                            {
                                continue;
                            }
                            String ocrResult = OcrManager.getInstance().doOCR(img, progressWatcher, countObject.FullPathName);
                            img.Dispose();
                            if (ocrResult != null && !ocrResult.Equals(""))
                            {
                                stringBuilder.Append(ocrResult).Append("\n");
                                countObject.OcrText = countObject.OcrText + ocrResult + "\n";
                            }
                        }
                        // With OCR on, wordCount runs on all text gathered so far at the end of
                        // each sheet, not only after the last one.
                        wordCount(countObject, stringBuilder.ToString(), progressWatcher);
                    } 
                }
                countObject.PageCount = workBook.Worksheets.Count;
                return stringBuilder.ToString();
            }
            catch (Exception e)
            {
                // Any failure while reading clears counts and returns empty text. The status
                // includes the exception's message.
                countObject.clearState();
                countObject.StatusText = "读取文件遇到错误:"+e.Message;
                progressWatcher.Report("读取文件遇到错误:" + e.Message);
                stringBuilder.Clear();
                return stringBuilder.ToString();
            }
            finally
            {
                // Runs after the return value is built, on both the success path and the failure
                // path.
                workBook.Dispose();
            }
        }
        //get axis labels
        private String getAxisText(Aspose.Cells.Charts.Axis axis, StringBuilder stringBuilder)
        {
            // Appends each label of the axis as its own line to the shared builder. It returns the
            // builder's whole text so far, not just this axis's labels.
            ArrayList labelList = axis.AxisLabels;
            if (labelList != null)
            {
                IEnumerator labels = labelList.GetEnumerator();
                while (labels.MoveNext())
                {
                    // Each label is turned into text with ToString, so numeric labels are counted
                    // as their printed form.
                    stringBuilder.Append(labels.Current.ToString()).Append("\n");
                }
            } 
            return stringBuilder.ToString();
        }
    }
}
