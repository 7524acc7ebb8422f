/*
 * Runs OCR against the StandInServer's OCR handlers with images drawn in memory. The tests cover
 * per-document caching, table-only recognition, the local table detector, Youdao signature checks,
 * token errors, and export of stored results to a Word document. UseBaidu writes the vendor,
 * credentials, endpoint and the text and table switches into OcrSettings. OcrResultStore keeps one
 * directory per document with numbered image and JSON files; changing the document makes it stale,
 * and Reset clears it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using CommonTools;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;
using Newtonsoft.Json.Linq;
using WordCount;
using WordCount.Tools;
using Xunit;

namespace WordCount.Tests
{
    public class OcrTests
    {
        /// <summary>
        /// Discards all progress messages.
        /// </summary>
        private static readonly Progressor<string> Quiet = new Progressor<string>(s => { });

        //替身服务 ocr.json 里的凭据。
        private static void UseBaidu(bool text, bool table)
        {
            OcrSettings.SaveVendor(OcrSettings.VendorBaidu);
            OcrSettings.SaveBaidu("standin-baidu-id", "standin-baidu-secret");
            OcrSettings.SaveBaiduEndpoint("accurate");
            OcrSettings.SaveBaiduText(text);
            OcrSettings.SaveBaiduTable(table);
        }

        private static Bitmap TextImage(string line1, string line2)
        {
            // A 700 × 160 white canvas with lines at y 20 and 90 leaves the vertical gap that the
            // positioned Youdao test checks.
            Bitmap b = new Bitmap(700, 160);
            using (Graphics g = Graphics.FromImage(b))
            using (Font f = new Font("WenQuanYi Zen Hei", 20))
            {
                g.Clear(Color.White);
                g.DrawString(line1, f, Brushes.Black, 20, 20);
                g.DrawString(line2, f, Brushes.Black, 20, 90);
            }
            return b;
        }

        private static Bitmap GridImage()
        {
            Bitmap b = new Bitmap(600, 200);
            string[,] s = { { "名称", "单价", "数量" }, { "苹果", "5.5", "10" }, { "Pear", "3", "20" } };
            using (Graphics g = Graphics.FromImage(b))
            using (Font f = new Font("WenQuanYi Zen Hei", 20))
            {
                g.Clear(Color.White);
                // Four horizontal rules at y 10, 70, 130 and 190 and four vertical rules at x 10,
                // 203, 396 and 589 form a 3 × 3 grid.
                for (int i = 0; i <= 3; i++)
                {
                    g.DrawLine(Pens.Black, 10, 10 + i * 60, 590, 10 + i * 60);
                    g.DrawLine(Pens.Black, 10 + i * 193, 10, 10 + i * 193, 190);
                }
                for (int r = 0; r < 3; r++)
                    for (int c = 0; c < 3; c++) g.DrawString(s[r, c], f, Brushes.Black, 30 + c * 193, 25 + r * 60);
            }
            return b;
        }

        [Fact]
        public void DoOcrRecognisesCachesAndDropsChangedDocument()
        {
            string doc = ToolsTests.TempFile("扫描件.txt", "原文");
            UseBaidu(true, false);
            using (Bitmap img = TextImage("Hello World", "字数统计"))
            using (StandInServer server = new StandInServer())
            {
                //没有高级专业版：不识别、不请求。
                Assert.Equal("", OcrManager.getInstance().doOCR(img, Quiet, doc));

                // Recognize is called directly and does reach the service, and its result is
                // cached as img-0001.png plus a JSON file with one entry per recognised line.
                string text = OcrManager.getInstance().Recognize(img, Quiet, doc);
                Assert.Contains("Hello World", text);
                Assert.Contains("字数统计", text);
                string dir = OcrResultStore.DocDir(doc);
                Assert.True(File.Exists(Path.Combine(dir, "img-0001.png")));
                JObject stored = JObject.Parse(File.ReadAllText(Path.Combine(dir, "img-0001.json")));
                // Two drawn lines give two stored lines.
                Assert.Equal(2, ((JArray)stored["lines"]).Count);

                //服务停了，同一张图从缓存里来。
                server.Stop();
                Assert.Equal(text, OcrManager.getInstance().Recognize(img, Quiet, doc));

                //文档改了，缓存作废，只能再去请求（服务已停，识别失败）。
                File.AppendAllText(doc, "改动");
                Assert.True(OcrResultStore.DocumentChanged(doc));
                // A failed request gives null, while the empty string elsewhere in these tests
                // means nothing was requested.
                Assert.Null(OcrManager.getInstance().Recognize(img, Quiet, doc));
                // Reset records the document's current state, so it no longer counts as changed,
                // and deletes the stored results.
                OcrResultStore.Reset(doc);
                Assert.False(OcrResultStore.DocumentChanged(doc));
                Assert.False(File.Exists(Path.Combine(dir, "img-0001.json")));
            }
        }

        [Fact]
        public void TableSwitchSendsOnlyTablesToTableRecognition()
        {
            string doc = ToolsTests.TempFile("表格扫描.txt", "原文");
            UseBaidu(false, true);
            using (Bitmap grid = GridImage())
            using (Bitmap plain = TextImage("Hello World", "字数统计"))
            using (new StandInServer())
            {
                //只开表格：表格图的文字来自表格识别，普通图不请求。
                Assert.Contains("单价", OcrManager.getInstance().Recognize(grid, Quiet, doc));
                // With text recognition off, the plain image yields an empty string and nothing is
                // stored, hence a single stored image.
                Assert.Equal("", OcrManager.getInstance().Recognize(plain, Quiet, doc));
                List<OcrStoredImage> stored = OcrResultStore.Load(doc);
                Assert.Single(stored);
                // ToGrid lays the cells out by row and column: cells[0, 1] is the header 单价 and
                // cells[2, 0] is Pear, as drawn by GridImage.
                string[,] cells = stored[0].Table.ToGrid();
                Assert.Equal(3, cells.GetLength(0));
                Assert.Equal("单价", cells[0, 1]);
                Assert.Equal("Pear", cells[2, 0]);
            }
        }

        [Fact]
        public void LooksLikeTableOnGridNotOnText()
        {
            using (Bitmap grid = GridImage())
            using (Bitmap plain = TextImage("Hello World", "字数统计"))
            {
                // Detection runs locally without the service: the ruled grid counts as a table,
                // and two lines of text do not.
                Assert.True(OcrTableDetector.LooksLikeTable(grid));
                Assert.False(OcrTableDetector.LooksLikeTable(plain));
            }
        }

        [Fact]
        public void YoudaoPositionedChecksSign()
        {
            OcrSettings.SaveVendor(OcrSettings.VendorYoudao);
            OcrSettings.SaveYoudaoText(true);
            using (Bitmap img = TextImage("Hello World", "字数统计"))
            using (new StandInServer())
            {
                string error;
                OcrSettings.SaveYoudao("standin-youdao-key", "standin-youdao-secret");
                List<OcrLine> lines = OcrStructured.RecognizePositioned(img, out error);
                Assert.Equal(2, lines.Count);
                Assert.Equal("Hello World", lines[0].Text);
                // Lines carry positions: the first is over 100 px wide, and the second starts
                // below where the first ends.
                Assert.True(lines[0].Width > 100 && lines[1].Top > lines[0].Bottom);

                OcrSettings.SaveYoudao("standin-youdao-key", "错的密钥");
                Assert.Null(OcrStructured.RecognizePositioned(img, out error));
                Assert.Equal("有道错误码 202", error);
            }
        }

        [Fact]
        public void RefusedTokenGivesLastError()
        {
            using (new StandInServer())
            {
                // A refused token returns false and leaves the service's error text in the static
                // LastError.
                Assert.False(BaiduAcurRealOcr.getAccessToken("standin-baidu-id", "错的密钥"));
                Assert.Equal("Client authentication failed", BaiduAcurRealOcr.LastError);
            }
        }

        [Fact]
        public void ExportRebuildsLinesAndTable()
        {
            string doc = ToolsTests.TempFile("导出.txt", "原文");
            // Reset comes first so results left on this path by earlier runs cannot make the
            // export succeed.
            OcrResultStore.Reset(doc);
            string error;
            Assert.False(OcrExporter.Export(doc, Path.Combine(Path.GetTempPath(), "none.docx"), out error));
            Assert.StartsWith("这个文件还没有识别结果", error);

            List<OcrLine> lines = new List<OcrLine>
            {
                new OcrLine { Text = "标题", Left = 0, Top = 0, Width = 200, Height = 40 },
                new OcrLine { Text = "缩进的一行", Left = 100, Top = 80, Width = 300, Height = 30 }
            };
            //表格：第一行两列合并，左列下两行合并。
            OcrTableResult table = new OcrTableResult();
            table.Cells.Add(new OcrCell { Text = "表头", RowStart = 0, RowEnd = 1, ColStart = 0, ColEnd = 2 });
            table.Cells.Add(new OcrCell { Text = "竖", RowStart = 1, RowEnd = 3, ColStart = 0, ColEnd = 1 });
            table.Cells.Add(new OcrCell { Text = "甲", RowStart = 1, RowEnd = 2, ColStart = 1, ColEnd = 2 });
            table.Cells.Add(new OcrCell { Text = "乙", RowStart = 2, RowEnd = 3, ColStart = 1, ColEnd = 2 });
            using (Bitmap a = new Bitmap(50, 40))
            using (Bitmap b = new Bitmap(60, 40))
            {
                // The first stored image has lines and no table, the second only a table; the
                // export starts the second one on a new page.
                OcrResultStore.Append(doc, a, "标题 缩进的一行", lines, null);
                OcrResultStore.Append(doc, b, "表头 竖 甲 乙", new List<OcrLine>(), table);
            }
            string outPath = Path.Combine(Path.GetDirectoryName(doc), "out.docx");
            Assert.True(OcrExporter.Export(doc, outPath, out error), error);

            using (WordprocessingDocument w = WordprocessingDocument.Open(outPath, false))
            {
                W.Body body = w.MainDocumentPart.Document.Body;
                W.Paragraph[] ps = body.Elements<W.Paragraph>().ToArray();
                Assert.Equal("标题", ps[0].InnerText);
                Assert.Null(ps[0].ParagraphProperties.Indentation);
                Assert.Equal("缩进的一行", ps[1].InnerText);
                // Both numbers fit a scale of 7.4 twips per pixel: a 100 px left offset gives 740,
                // and the 40 px gap from the first line's bottom at 40 to the second's top at 80
                // gives 296.
                Assert.Equal("740", ps[1].ParagraphProperties.Indentation.Left.Value);
                Assert.Equal("296", ps[1].ParagraphProperties.SpacingBetweenLines.Before.Value);
                Assert.NotNull(ps[2].ParagraphProperties.PageBreakBefore);

                W.TableRow[] rows = body.Elements<W.Table>().Single().Elements<W.TableRow>().ToArray();
                Assert.Equal(3, rows.Length);
                // The header spans columns 0 to 2, so row 0 holds a single cell with GridSpan 2.
                W.TableCell head = rows[0].Elements<W.TableCell>().Single();
                Assert.Equal("表头", head.InnerText);
                Assert.Equal(2, head.TableCellProperties.GridSpan.Val.Value);
                W.TableCell[] r1 = rows[1].Elements<W.TableCell>().ToArray();
                W.TableCell[] r2 = rows[2].Elements<W.TableCell>().ToArray();
                // 竖 spans rows 1 to 3. Its first row starts a vertical merge, and the row below
                // holds an empty continuation cell whose VerticalMerge has no Val.
                Assert.Equal(W.MergedCellValues.Restart, r1[0].TableCellProperties.VerticalMerge.Val.Value);
                Assert.Equal("甲", r1[1].InnerText);
                Assert.Null(r2[0].TableCellProperties.VerticalMerge.Val);
                Assert.Equal("", r2[0].InnerText);
                Assert.Equal("乙", r2[1].InnerText);
            }
        }
    }
}
