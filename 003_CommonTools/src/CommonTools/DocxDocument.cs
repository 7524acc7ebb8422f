using System.Collections.Generic;

namespace CommonTools
{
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
