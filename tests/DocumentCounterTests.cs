/*
 * Counts sample documents from the data folder beside the test assembly through CountObject.count
 * and checks characters, Asian and non-Asian words, pages and status. Another theory switches on
 * the doOCR setting to check that each sample's picture reaches OCR with a progress report, and it
 * switches the setting back off in finally. Files that are not real documents must end up skipped
 * with a status message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using WordCount.Tools;
using Xunit;

namespace WordCount.Tests
{
    public class DocumentCounterTests
    {
        private static CountObject Count(string path)
        {
            CountObject co = new CountObject(path);
            // A Progressor with a null callback counts without progress reports; the asserts right
            // after rely on count having finished when it returns.
            co.count(new Progressor<string>(null));
            return co;
        }

        private static string Data(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
        }

        [Theory]
        //docx：正文 "Hello world 你好世界"，"作者 " 加域结果 "Alice 李"（域代码 AUTHOR 不计），一张图片，分页后 "第二页 second page"；文档自存 2 页
        [InlineData("docx_mixed.docx", 35, 10, 5, 2)]
        //LibreOffice 存的 docx：不存页数，按一个分页符算 2 页
        [InlineData("docx_pagebreak.docx", 25, 6, 4, 2)]
        //doc（LibreOffice 由上面的 docx_mixed 转成）：与 docx 相同
        [InlineData("doc_mixed.doc", 35, 10, 5, 2)]
        //xlsx：两张表的单元格（共享字符串与数字）、文本框 "文本框 text box"、图表标题 "销售 Sales" 与分类 "一月" "Feb"
        [InlineData("xlsx_mixed.xlsx", 60, 18, 12, 2)]
        //xls：只有两张表的单元格
        [InlineData("xls_mixed.xls", 38, 11, 8, 2)]
        //pptx：两页；第一页的备注 "备注 notes here"、两个文本框、图表标题 "图表 Chart"；第二页 "第二页 second"
        [InlineData("pptx_mixed.pptx", 47, 12, 7, 2)]
        //ppt（LibreOffice 由上面的 pptx 转成）：与 pptx 相同
        [InlineData("ppt_mixed.ppt", 47, 12, 7, 2)]
        public void DocumentCounted(string name, int chars, int asian, int nonAsian, int pages)
        {
            CountObject co = Count(Data(name));
            Assert.Equal("已统计", co.StatusText);
            Assert.Equal(chars, co.CharacterCount);
            Assert.Equal(asian, co.AsianWordCount);
            Assert.Equal(nonAsian, co.NonAsianWordCount);
            // The total must be exactly the sum of the other two, for example 10 + 5 = 15 for
            // docx_mixed.
            Assert.Equal(asian + nonAsian, co.TotalWordCount);
            Assert.Equal(pages, co.PageCount);
        }

        [Theory]
        [InlineData("docx_mixed.docx")]
        [InlineData("doc_mixed.doc")]
        [InlineData("xlsx_mixed.xlsx")]
        [InlineData("pptx_mixed.pptx")]
        public void PicturesHandedToOcr(string name)
        {
            //开启图片识别：每个文件里的一张图片交给 OCR，进度里报出图片的 "1 / 1"；未开通高级版时识别结果为空，不记入
            IniHelper.SetValue("COUNT_TYPE", "doOCR", "yes");
            try
            {
                List<string> reports = new List<string>();
                CountObject co = new CountObject(Data(name));
                co.count(new Progressor<string>(r => { lock (reports) reports.Add(r); }));
                // The picture report may arrive late, so this polls for up to 5 s (50 × 100 ms).
                for (int i = 0; i < 50 && !HasPictureReport(reports); i++) Thread.Sleep(100);
                Assert.True(HasPictureReport(reports));
                Assert.Equal("已统计", co.StatusText);
                Assert.Equal("", co.OcrText);
            }
            finally
            {
                IniHelper.SetValue("COUNT_TYPE", "doOCR", "no");
            }
        }

        private static bool HasPictureReport(List<string> reports)
        {
            // Matches a report that mentions a picture and ends with the 1 / 1 suffix, the only
            // picture in each sample.
            lock (reports) return reports.Exists(r => r.Contains("图片") && r.EndsWith("的文字 1 / 1"));
        }

        [Theory]
        [InlineData("bad.docx", "文档正被别的程序编辑,已跳过")]
        [InlineData("bad.xlsx", "正被别的程序编辑,已跳过")]
        [InlineData("bad.ppt", "文档正被别的程序编辑,已跳过")]
        public void UnopenableFileSkipped(string name, string status)
        {
            // The content is plain text under an Office extension, so opening fails; the xlsx
            // status is expected to be shorter than the docx and ppt ones.
            Assert.Equal(status, Count(ToolsTests.TempFile(name, "不是文档 not a document")).StatusText);
        }
    }
}
