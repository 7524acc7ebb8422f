/*
 * Builds a simple Word document from an ordered list of paragraphs and tables and writes it as
 * .docx with the Open XML SDK. Callers Add blocks and may call PageBreak between them, which
 * leaves a pending flag that the next Add consumes. Save converts each block in order, puts an
 * empty paragraph after every table, then appends page size and margins and creates the package at
 * the path. Sizes are kept in points and converted to twips or half-points during Save.
 */
using System;
using System.Collections.Generic;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace CommonTools
{
    /// <summary>
    /// 简单的 Word 文档：按顺序放段落和表格，保存成 .docx。
    /// </summary>
    public class DocxDocument
    {
        public List<DocxBlock> Blocks = new List<DocxBlock>();
        /// <summary>
        /// Pending break set by PageBreak and cleared by the next Add. Repeated calls before an Add
        /// give one break, and a break with no later Add is dropped. Blocks appended to the public
        /// list directly bypass it.
        /// </summary>
        private bool pageBreak;

        public void Add(DocxBlock block)
        {
            //分页落在下一个块前面；表格前面垫一个空段落来分页。
            if (pageBreak)
            {
                if (block is DocxParagraph p) p.PageBreakBefore = true;
                else Blocks.Add(new DocxParagraph { PageBreakBefore = true });
                pageBreak = false;
            }
            Blocks.Add(block);
        }

        public void PageBreak()
        {
            pageBreak = true;
        }

        public void Save(string path)
        {
            Body body = new Body();
            foreach (DocxBlock block in Blocks)
            {
                // Every block that is not a DocxTable must be a DocxParagraph, otherwise the cast
                // in the else branch throws.
                if (block is DocxTable t)
                {
                    body.Append(MakeTable(t));
                    body.Append(new Paragraph()); //相邻两张表不粘在一起
                }
                else body.Append(MakeParagraph((DocxParagraph)block));
            }
            // Appended after all blocks so the section properties are the body's last child, as
            // WordprocessingML expects.
            body.Append(new SectionProperties(new PageSize { Width = 11906U, Height = 16838U },
                new PageMargin { Top = 1440, Bottom = 1440, Left = 1800U, Right = 1800U }));
            using (WordprocessingDocument doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
            {
                doc.AddMainDocumentPart().Document = new Document(body);
            }
        }

        //磅换算成缇（1 磅 = 20 缇）。
        private static string Twips(double pt)
        {
            // Rounds to whole twips; for example, 10.5 pt gives "210".
            return ((int)Math.Round(pt * 20)).ToString();
        }

        private static Paragraph MakeParagraph(DocxParagraph p)
        {
            ParagraphProperties pp = new ParagraphProperties();
            if (p.PageBreakBefore) pp.Append(new PageBreakBefore());
            pp.Append(new SpacingBetweenLines { Before = Twips(p.SpaceBefore), After = "0" });
            if (p.LeftIndent > 0) pp.Append(new Indentation { Left = Twips(p.LeftIndent) });
            if (p.Center) pp.Append(new Justification { Val = JustificationValues.Center });
            return new Paragraph(pp, MakeRun(p.Text, p.FontSize, p.Bold));
        }

        private static Run MakeRun(string text, double size, bool bold)
        {
            RunProperties rp = new RunProperties();
            if (bold) rp.Append(new Bold());
            // Font size is written in half-points, so 10.5 pt becomes "21".
            rp.Append(new FontSize { Val = ((int)Math.Round(size * 2)).ToString() });
            return new Run(rp, new Text(text ?? "") { Space = SpaceProcessingModeValues.Preserve });
        }

        private static Table MakeTable(DocxTable t)
        {
            int cols = Math.Max(1, t.Columns);
            // 8306 is the page width minus the left and right margins set in Save. With 3 columns
            // each gets 2768, and the table is 8304 wide because the remainder is dropped.
            int width = 8306 / cols;
            TableProperties tp = new TableProperties(new TableWidth { Width = (width * cols).ToString(), Type = TableWidthUnitValues.Dxa });
            if (t.Border)
                tp.Append(new TableBorders(new TopBorder { Val = BorderValues.Single, Size = 4U }, new LeftBorder { Val = BorderValues.Single, Size = 4U },
                    new BottomBorder { Val = BorderValues.Single, Size = 4U }, new RightBorder { Val = BorderValues.Single, Size = 4U },
                    new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4U }, new InsideVerticalBorder { Val = BorderValues.Single, Size = 4U }));
            Table table = new Table(tp);
            TableGrid grid = new TableGrid();
            for (int i = 0; i < cols; i++) grid.Append(new GridColumn { Width = width.ToString() });
            table.Append(grid);

            //above[c]：从第 c 列起、上面还在往下合并的那一格跨几列。
            int[] above = new int[cols];
            foreach (DocxRow row in t.Rows)
            {
                TableRow tr = new TableRow();
                if (row.Header) tr.Append(new TableRowProperties(new TableHeader()));
                // Cells is indexed by grid column. After a cell spanning n columns, the next n-1
                // entries are skipped, and entries at or past Columns are ignored. For example,
                // with 3 columns, [A ColSpan 2, X, B] puts A over columns 0-1 and B in column 2.
                for (int c = 0; c < row.Cells.Count && c < cols;)
                {
                    DocxCell cell = row.Cells[c];
                    bool continuesMerge = cell.RowSpan == 0;
                    // A RowSpan of 0 marks a continuation cell that reuses the width recorded in
                    // above[c] by the cell above. Spans are clamped to the columns left, so
                    // ColSpan 5 at column 1 of 3 becomes 2.
                    int span = Math.Min(cols - c, Math.Max(1, continuesMerge ? above[c] : cell.ColSpan));
                    if (!continuesMerge) above[c] = span;
                    TableCellProperties cp = new TableCellProperties(new TableCellWidth { Width = (width * span).ToString(), Type = TableWidthUnitValues.Dxa });
                    if (span > 1) cp.Append(new GridSpan { Val = span });
                    // A row whose cell at column 0 has RowSpan 2 and ColSpan 2 starts the merge.
                    // The next row's RowSpan 0 cell there continues it, spans 2 columns and is
                    // written with empty text.
                    if (continuesMerge) cp.Append(new VerticalMerge());
                    else if (cell.RowSpan > 1) cp.Append(new VerticalMerge { Val = MergedCellValues.Restart });
                    tr.Append(new TableCell(cp, new Paragraph(MakeRun(continuesMerge ? "" : cell.Text, cell.FontSize, cell.Bold))));
                    c += span;
                }
                table.Append(tr);
            }
            return table;
        }
    }

    /// <summary>块级元素：段落或表格，按文档顺序排列。</summary>
    public abstract class DocxBlock { }

    /// <summary>
    /// 段落。
    /// </summary>
    public class DocxParagraph : DocxBlock
    {
        public string Text = "";
        public double FontSize = 12;
        public bool Bold;
        public bool Center;
        public double LeftIndent;
        public double SpaceBefore;
        public bool PageBreakBefore;
    }

    /// <summary>
    /// 表格单元格。
    /// </summary>
    public class DocxCell
    {
        public string Text = "";
        public double FontSize = 10.5;
        public bool Bold;
        public int ColSpan = 1;
        public int RowSpan = 1;

        public DocxCell() { }

        public DocxCell(string text)
        {
            Text = text ?? "";
        }
    }

    public class DocxRow
    {
        /// <summary>表头行。</summary>
        public bool Header;

        public List<DocxCell> Cells = new List<DocxCell>();
    }

    public class DocxTable : DocxBlock
    {
        /// <summary>总列数。</summary>
        public int Columns = 1;

        public bool Border = true;
        public List<DocxRow> Rows = new List<DocxRow>();
    }
}
