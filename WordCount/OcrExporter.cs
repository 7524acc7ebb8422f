/*
 * Loads the recognition results saved for a source file from OcrResultStore and writes them as a
 * DOCX through DocxDocument, one page per stored image. For an image with a table, the lines
 * outside the table's bounding box come first, then its header text, then the grid. For an image
 * without a table, lines are grouped into rows by vertical overlap and become indented paragraphs.
 * With neither, the stored text is split into one paragraph per line. Pixel measures become points
 * by a fixed factor of 0.37. Failures come back as an error string rather than an exception, and
 * ExportToCache retries with numbered file names.
 */
using CommonTools;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using WordCount.Tools;

namespace WordCount
{
    /// <summary>
    /// 把识别结果重新排版导出成 Word。
    /// 按坐标重建：有表格的图导出成真表格，其余的图导出成按行和缩进排好的段落。
    /// </summary>
    public static class OcrExporter
    {
        /// <summary>这个文件有没有可导出的识别结果。</summary>
        public static bool HasResults(string sourcePath)
        {
            return OcrResultStore.Has(sourcePath);
        }

        /// <summary>默认文件名：源文件名加 _OCR。</summary>
        public static string DefaultFileName(string sourcePath)
        {
            string name = "OCR结果";
            try
            {
                name = Path.GetFileNameWithoutExtension(sourcePath);
                // A path with no file name, or one that Path rejects, keeps the default name.
                if (string.IsNullOrEmpty(name)) name = "OCR结果";
            }
            catch { }
            // For example, "scan.pdf" gives "scan_OCR.docx".
            return name + "_OCR.docx";
        }

        /// <summary>
        /// 按已保存的识别结果重建一份 Word 文档。
        /// </summary>
        public static bool Export(string sourcePath, string outPath, out string error)
        {
            error = "";
            try
            {
                List<OcrStoredImage> results = OcrResultStore.Load(sourcePath);
                if (results.Count == 0)
                {
                    error = "这个文件还没有识别结果。请先用高级专业版打开 OCR 接口统计一次，识别过的图片会存在本地，之后可以随时导出。";
                    return false;
                }

                DocxDocument doc = new DocxDocument();
                bool first = true;
                foreach (OcrStoredImage item in results)
                {
                    // A page break goes before every image except the first, so each image starts
                    // on its own page.
                    if (!first) doc.PageBreak();
                    first = false;

                    bool added = false;
                    if (item.Table != null)
                    {
                        //表格外面的文字先按段落排出来，不然会丢。
                        List<OcrLine> outside = OutsideTable(item.Lines, item.Table);
                        if (outside.Count > 0)
                        {
                            AddLines(doc, outside);
                            added = true;
                        }

                        AddHeaderText(doc, item.Table);
                        // If the table has no rows or columns, added can stay false even after
                        // header text is written, and the plain-text fallback below then also
                        // runs.
                        if (AddTable(doc, item.Table)) added = true;
                    }
                    else if (item.Lines.Count > 0)
                    {
                        AddLines(doc, item.Lines);
                        added = true;
                    }

                    //什么都没排出来的时候，退回成分行段落，别丢。
                    if (!added) AddPlainText(doc, item.Text);
                }

                // The document can still be empty when every record's text is blank or whitespace.
                if (doc.Blocks.Count == 0)
                {
                    error = "识别结果里没有可导出的文字。";
                    return false;
                }

                doc.Save(outPath);
                return true;
            }
            catch (Exception e)
            {
                // A failure while logging is swallowed, so the caller still gets false and the
                // message.
                error = "导出失败：" + e.Message;
                try
                {
                    CommonHelper.AddLog("导出 Word 失败：" + e);
                }
                catch { }
                return false;
            }
        }

        //------------------------------------------------------------
        //预览

        /// <summary>
        /// 预览用的 Word 文件路径，放在这个文件的 OCR 结果目录里。
        /// </summary>
        public static string PreviewPath(string sourcePath)
        {
            try
            {
                string folder = OcrResultStore.DocDir(sourcePath);
                // An empty folder means there is nowhere to put the preview, and ExportToCache
                // turns that into an error.
                if (folder.Length == 0) return "";
                string name = Path.GetFileNameWithoutExtension(sourcePath);
                if (string.IsNullOrEmpty(name)) name = "OCR结果";
                return Path.Combine(folder, name + "_OCR.docx");
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// 按已保存的识别结果重建一份给预览用的 Word，放在这个文件的 OCR 结果目录里。
        /// 成功就把路径给 outPath，让调用方直接去打开那份文档。
        /// </summary>
        public static bool ExportToCache(string sourcePath, out string outPath, out string error)
        {
            outPath = PreviewPath(sourcePath);
            error = "";
            if (outPath.Length == 0)
            {
                error = "找不到这个文件的 OCR 结果目录。";
                return false;
            }
            // Export rebuilds the file from the stored results on every call; nothing is reused
            // from an earlier preview.
            if (Export(sourcePath, outPath, out error)) return true;

            //写不进去的时候，换个带序号的文件名再试。
            for (int n = 2; n <= 9; n++)
            {
                // For example, scan_OCR.docx becomes scan_OCR(2).docx, and so on up to (9). If
                // every attempt fails, error holds the last attempt's message.
                string alt = Path.Combine(Path.GetDirectoryName(outPath), Path.GetFileNameWithoutExtension(outPath) + "(" + n + ").docx");
                if (Export(sourcePath, alt, out error))
                {
                    outPath = alt;
                    return true;
                }
            }
            return false;
        }

        //------------------------------------------------------------
        //坐标矩阵重建

        /// <summary>中心点落在表格框之外的识别行。</summary>
        private static List<OcrLine> OutsideTable(List<OcrLine> lines, OcrTableResult table)
        {
            List<OcrLine> result = new List<OcrLine>();
            if (lines == null) return result;

            // The table's extent is the smallest and largest X and Y over every cell's corner
            // points.
            int left = int.MaxValue, top = int.MaxValue, right = int.MinValue, bottom = int.MinValue;
            bool any = false;
            foreach (OcrCell cell in table.Cells)
            {
                foreach (Point p in cell.Points)
                {
                    any = true;
                    if (p.X < left) left = p.X;
                    if (p.Y < top) top = p.Y;
                    if (p.X > right) right = p.X;
                    if (p.Y > bottom) bottom = p.Y;
                }
            }
            // A table with no points has no extent, so every line counts as outside.
            if (!any) return new List<OcrLine>(lines);

            foreach (OcrLine line in lines)
            {
                // Integer centre: Left 10 with Width 5 gives cx 12. A centre lying exactly on an
                // edge counts as inside.
                int cx = line.Left + line.Width / 2;
                int cy = line.Top + line.Height / 2;
                if (cx < left || cx > right || cy < top || cy > bottom) result.Add(line);
            }
            return result;
        }

        /// <summary>
        /// 按行和缩进重建图里原本的排版。
        /// 纵向重叠的算同一行，行距原样留出来（空行也会恢复），
        /// 同一行里离开得远的几段文字之间用空格隔开，相当于对齐到大致的栏位。
        /// </summary>
        private static void AddLines(DocxDocument doc, List<OcrLine> lines)
        {
            // Works on a copy, so the caller's list keeps its order.
            List<OcrLine> sorted = new List<OcrLine>(lines);
            // Sorting by top, then left, makes the first line of each row its topmost one, and
            // FindRow compares new lines against that first line.
            sorted.Sort(delegate (OcrLine a, OcrLine b)
            {
                int c = a.Top.CompareTo(b.Top);
                return c != 0 ? c : a.Left.CompareTo(b.Left);
            });

            //先按纵坐标归行。
            List<List<OcrLine>> rows = new List<List<OcrLine>>();
            foreach (OcrLine line in sorted)
            {
                List<OcrLine> row = FindRow(rows, line);
                if (row == null)
                {
                    row = new List<OcrLine>();
                    rows.Add(row);
                }
                row.Add(line);
            }

            //行按纵坐标排，行内按横坐标排。
            rows.Sort(delegate (List<OcrLine> a, List<OcrLine> b) { return MinTop(a).CompareTo(MinTop(b)); });
            int previousBottom = -1;
            foreach (List<OcrLine> row in rows)
            {
                row.Sort(delegate (OcrLine a, OcrLine b) { return a.Left.CompareTo(b.Left); });
                DocxParagraph paragraph = new DocxParagraph();
                paragraph.Text = JoinRow(row);
                paragraph.FontSize = FontSizeOf(row);
                paragraph.LeftIndent = IndentOf(MinLeft(row));

                //这一行和上一行之间的空白换算成段前距，空行就这么恢复出来，24 磅封顶。
                if (previousBottom >= 0)
                {
                    // For example, a gap of 30 px gives 11.1 pt of space before, and 100 px gives
                    // 37 pt, which is capped at 24. Overlapping rows give a negative gap and no
                    // extra space.
                    int gap = MinTop(row) - previousBottom;
                    if (gap > 0) paragraph.SpaceBefore = Math.Min(24, gap * 0.37);
                }
                doc.Add(paragraph);
                // The next row's gap is measured from the lowest bottom of this row.
                previousBottom = MaxBottom(row);
            }
        }

        /// <summary>
        /// 找这一行应该归到哪一行里：纵向上有足够的重叠就算同一行。
        /// </summary>
        private static List<OcrLine> FindRow(List<List<OcrLine>> rows, OcrLine line)
        {
            List<OcrLine> best = null;
            int bestOverlap = 0;
            foreach (List<OcrLine> row in rows)
            {
                OcrLine anchor = row[0];
                // Each row is compared only through its first line, not through all its members.
                int overlap = Math.Min(line.Bottom, anchor.Bottom) - Math.Max(line.Top, anchor.Top);
                if (overlap <= 0) continue;

                //重叠部分要超过较矮那行高度的一半，才算在同一行。
                int small = Math.Min(Math.Max(1, line.Height), Math.Max(1, anchor.Height));
                // The overlap must be at least half the shorter height. With heights 20 and 30, an
                // overlap of 10 joins the row and 9 does not.
                if (overlap * 2 < small) continue;

                //同一层叠着有多行的时候，取重叠最多的那一行。
                if (overlap > bestOverlap)
                {
                    bestOverlap = overlap;
                    best = row;
                }
            }
            return best;
        }

        /// <summary>一行里的文字。相邻两段离得远，就用空格撑开，把原来的栏位大致还原出来。</summary>
        private static string JoinRow(List<OcrLine> row)
        {
            StringBuilder sb = new StringBuilder();
            OcrLine previous = null;
            foreach (OcrLine line in row)
            {
                if (previous != null)
                {
                    // The gap is measured from the previous piece's right edge. The character
                    // width is guessed as half the current line's height.
                    int gap = line.Left - previous.Right;
                    int charWidth = Math.Max(1, line.Height / 2);
                    //离开很远就当成另一栏，用空格顶开；近的就是一个词挨着一个词，留一个空格。
                    if (gap > charWidth * 2) sb.Append("    ");
                    else sb.Append(" ");
                }
                sb.Append(line.Text);
                previous = line;
            }
            return sb.ToString();
        }

        /// <summary>这一行的字号，取识别框的平均高度折算成磅。</summary>
        private static double FontSizeOf(List<OcrLine> row)
        {
            int total = 0;
            foreach (OcrLine line in row) total += Math.Max(1, line.Height);
            // For example, heights 30 and 40 average 35, which gives 12.95 pt. After clamping to 8
            // to 28 it rounds to the nearest half point, 13.
            double pt = total / (double)Math.Max(1, row.Count) * 0.37;
            if (pt < 8) pt = 8;
            if (pt > 28) pt = 28;
            return Math.Round(pt * 2) / 2;
        }

        /// <summary>把识别出来的横坐标换成磅数的左缩进。离页左边很近就算顶格，不缩进。</summary>
        private static double IndentOf(int left)
        {
            // For example, left 10 gives 3.7 pt, which is under 6 and so becomes 0. Left 100 gives
            // 37 pt. The indent is capped at 200 pt.
            double pt = left * 0.37;
            if (pt < 6) return 0;
            if (pt > 200) pt = 200;
            return pt;
        }

        private static int MinTop(List<OcrLine> row)
        {
            int value = int.MaxValue;
            foreach (OcrLine line in row) if (line.Top < value) value = line.Top;
            // An empty row gives 0 instead of int.MaxValue.
            return value == int.MaxValue ? 0 : value;
        }

        private static int MaxBottom(List<OcrLine> row)
        {
            int value = 0;
            // Starts from 0, so a row whose bottoms are all negative reports 0.
            foreach (OcrLine line in row) if (line.Bottom > value) value = line.Bottom;
            return value;
        }

        private static int MinLeft(List<OcrLine> row)
        {
            int value = int.MaxValue;
            foreach (OcrLine line in row) if (line.Left < value) value = line.Left;
            return value == int.MaxValue ? 0 : value;
        }

        /// <summary>
        /// 表格的表头文字不在网格里，作为段落导出，不然会丢失。
        /// </summary>
        private static void AddHeaderText(DocxDocument doc, OcrTableResult table)
        {
            foreach (OcrLine line in table.Header)
            {
                if (string.IsNullOrEmpty(line.Text)) continue;
                DocxParagraph paragraph = new DocxParagraph();
                paragraph.Text = line.Text;
                paragraph.FontSize = 10.5;
                doc.Add(paragraph);
            }
        }

        /// <summary>把识别出来的表格矩阵搬成一张真表格（跨行跨列照用）。</summary>
        private static bool AddTable(DocxDocument doc, OcrTableResult table)
        {
            int rows = table.RowCount;
            int cols = table.ColCount;
            // Returns false so the caller knows no table was written.
            if (rows <= 0 || cols <= 0) return false;

            DocxCell[,] grid = new DocxCell[rows, cols];
            foreach (OcrCell cell in table.Cells)
            {
                // Start and span are both clamped into the grid. For example, RowStart 1 and
                // RowEnd 3 in 4 rows give r 1 and a span of 2. A span is at least 1 and is cut so
                // it never runs past the last row or column.
                int r = Clamp(cell.RowStart, 0, rows - 1);
                int c = Clamp(cell.ColStart, 0, cols - 1);
                int rSpan = Clamp(cell.RowEnd - cell.RowStart, 1, rows - r);
                int cSpan = Clamp(cell.ColEnd - cell.ColStart, 1, cols - c);

                DocxCell real = new DocxCell(cell.Text);
                real.ColSpan = cSpan;
                real.RowSpan = rSpan;
                // Cells are placed in list order, so a later cell covering the same slot replaces
                // what is already there.
                grid[r, c] = real;

                //跨行跨列记得占格，不然列数对不上。
                for (int rr = r; rr < r + rSpan; rr++)
                {
                    for (int cc = c; cc < c + cSpan; cc++)
                    {
                        if (rr == r && cc == c) continue;
                        DocxCell placeholder = new DocxCell("");
                        // A RowSpan of 0 marks a slot covered by the merged cell above or to the
                        // left.
                        placeholder.RowSpan = 0;
                        grid[rr, cc] = placeholder;
                    }
                }
            }

            DocxTable t = new DocxTable();
            t.Columns = cols;
            for (int r = 0; r < rows; r++)
            {
                DocxRow row = new DocxRow();
                for (int c = 0; c < cols; c++)
                {
                    // Slots that no cell covers get empty cells, so every row has exactly cols
                    // cells.
                    row.Cells.Add(grid[r, c] ?? new DocxCell(""));
                }
                t.Rows.Add(row);
            }
            doc.Add(t);
            return true;
        }

        private static int Clamp(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>排不出表格和行的记录，直接一行一个段落把识别文字导出来。</summary>
        private static void AddPlainText(DocxDocument doc, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            // CRLF and lone CR are turned into LF first, so any line-ending style splits the same
            // way.
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                DocxParagraph paragraph = new DocxParagraph();
                paragraph.Text = line;
                paragraph.FontSize = 10.5;
                doc.Add(paragraph);
            }
        }
    }
}
