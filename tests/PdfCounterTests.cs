/*
 * Checks PDF counting end to end: each test builds a CountObject for a PDF under the test output's
 * data folder, runs count with a Progressor that has no callback, and compares the status text and
 * counts it reports.
 */
using System;
using System.IO;
using WordCount.Tools;
using Xunit;

namespace WordCount.Tests
{
    public class PdfCounterTests
    {
        private static CountObject Count(string name)
        {
            CountObject co = new CountObject(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name));
            co.count(new Progressor<string>(null));
            return co;
        }

        [Fact]
        public void MixedPdfCounted()
        {
            //第1页 "Hello world 你好世界"，第2页 "字数统计 test"
            CountObject co = Count("pdf_mixed.pdf");
            Assert.Equal("已统计", co.StatusText);
            Assert.Equal(2, co.PageCount);
            // The 8 Asian words are the 4 characters of 你好世界 plus the 4 of 字数统计.
            Assert.Equal(8, co.AsianWordCount);
            Assert.Equal(3, co.NonAsianWordCount);    //中文按字计入，不再算进英文词
            Assert.Equal(11, co.TotalWordCount);
            // 22 matches the non-whitespace characters: 14 on page one plus 8 on page two.
            Assert.Equal(22, co.CharacterCount);
        }

        [Fact]
        public void UnopenablePdfSkipped()
        {
            // A PDF that cannot be opened must not throw; count reports it through StatusText
            // instead.
            Assert.Equal("正被别的程序编辑或有密码保护,已跳过", Count("pdf_broken.pdf").StatusText);
        }

        [Fact]
        public void LineBreakAndSpaceRules()
        {
            //同一行：Hello 与 World 隔开（没有空格字形）补空格，foo 与 bar 紧挨不补；Next 在下一行，前面换行；
            //第二页的 Last 与上一页的 Next 分开
            CountObject co = Count("pdf_lines.pdf");
            // 5 words are Hello, World, foobar, Next and Last, since no space is inserted between
            // foo and bar.
            Assert.Equal(5, co.NonAsianWordCount);
            // 24 is 5 + 5 + 6 + 4 + 4 letters, so the inserted spaces and line breaks are not
            // counted as characters.
            Assert.Equal(24, co.CharacterCount);
        }
    }
}
