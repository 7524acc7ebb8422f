// 替身：Aspose.Cells（付费库，此处不可得）。只含 XlsWordCounter 调用的成员。
// .xlsx 经 DocumentFormat.OpenXml 读取；.xls 经 ExcelDataReader 读取（只有单元格的值，没有文本框、图表和图片）。
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using ExcelDataReader;
using A = DocumentFormat.OpenXml.Drawing;
using C = DocumentFormat.OpenXml.Drawing.Charts;
using S = DocumentFormat.OpenXml.Spreadsheet;
using Xdr = DocumentFormat.OpenXml.Drawing.Spreadsheet;

namespace Aspose.Cells
{
    public class Cell
    {
        internal Cell(object value) { Value = value; }
        public object Value { get; }
    }

    public class Worksheet
    {
        public List<Cell> Cells { get; } = new List<Cell>();
        public List<Drawing.TextBox> TextBoxes { get; } = new List<Drawing.TextBox>();
        public List<Charts.Chart> Charts { get; } = new List<Charts.Chart>();
        public List<Drawing.Picture> Pictures { get; } = new List<Drawing.Picture>();
    }

    public class Workbook : IDisposable
    {
        public List<Worksheet> Worksheets { get; } = new List<Worksheet>();

        public Workbook(string path)
        {
            if (Path.GetExtension(path).ToLower() == ".xls") ReadXls(path); else ReadXlsx(path);
        }
        /// <summary>
        /// Dispose does nothing here, because each reader has already closed the file before the
        /// constructor returns. Aspose's Workbook.Dispose releases the workbook's resources.
        /// </summary>
        public void Dispose() { }

        private void ReadXls(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var reader = ExcelReaderFactory.CreateBinaryReader(stream))
                do
                {
                    var sheet = new Worksheet();
                    while (reader.Read())
                        for (int i = 0; i < reader.FieldCount; i++)
                            if (reader.GetValue(i) != null) sheet.Cells.Add(new Cell(reader.GetValue(i)));
                    Worksheets.Add(sheet);
                } while (reader.NextResult());
        }

        private void ReadXlsx(string path)
        {
            using (var doc = SpreadsheetDocument.Open(path, false))
            {
                var book = doc.WorkbookPart;
                var strings = book.SharedStringTablePart?.SharedStringTable.Elements<S.SharedStringItem>().Select(Rich).ToList();
                foreach (var s in book.Workbook.Sheets.Elements<S.Sheet>())
                {
                    var part = book.GetPartById(s.Id);
                    var sheet = new Worksheet();
                    foreach (var c in part.RootElement.Descendants<S.Cell>())
                    {
                        object value = Value(c, strings);
                        if (value != null) sheet.Cells.Add(new Cell(value));
                    }
                    var drawing = part.GetPartsOfType<DrawingsPart>().FirstOrDefault();
                    if (drawing != null)
                        foreach (var e in drawing.WorksheetDrawing.Descendants())
                        {
                            if (e is Xdr.Shape sp && sp.TextBody != null) sheet.TextBoxes.Add(new Drawing.TextBox(Helper.Text(sp.TextBody)));
                            else if (e is A.Blip b && b.Embed != null && drawing.GetPartById(b.Embed) is ImagePart img)
                                sheet.Pictures.Add(new Drawing.Picture(Helper.Bytes(img)));
                            else if (e is C.ChartReference cr) sheet.Charts.Add(new Charts.Chart((ChartPart)drawing.GetPartById(cr.Id)));
                        }
                    Worksheets.Add(sheet);
                }
            }
        }

        private static string Rich(S.RstType r) => r.Text != null ? r.Text.Text : string.Concat(r.Elements<S.Run>().Select(x => x.Text?.Text));

        private static object Value(S.Cell c, List<string> strings)
        {
            var type = c.DataType?.Value;
            if (type == S.CellValues.InlineString) return c.InlineString == null ? null : Rich(c.InlineString);
            string v = c.CellValue?.Text;
            if (v == null) return null;
            if (type == S.CellValues.SharedString) return strings[int.Parse(v)];
            if (type == S.CellValues.Boolean) return v == "1";
            // A date stored as a number comes back here as its serial double, where Aspose's
            // Cell.Value gives a DateTime.
            if (type == null || type == S.CellValues.Number) return double.Parse(v, CultureInfo.InvariantCulture);
            return v;
        }
    }
}

namespace Aspose.Cells.Drawing
{
    public class TextBox
    {
        internal TextBox(string text) { Text = text; }
        public string Text { get; }
    }
    public class Picture
    {
        private readonly byte[] bytes;
        internal Picture(byte[] bytes) { this.bytes = bytes; }
        /// <summary>
        /// The options argument is ignored, and the stored image bytes are decoded as they are.
        /// </summary>
        public Image ToImage(Rendering.ImageOrPrintOptions options) => Helper.ToImage(bytes);
    }
}

namespace Aspose.Cells.Rendering
{
    public class ImageOrPrintOptions { }
}

namespace Aspose.Cells.Charts
{
    public class Title { public string Text { get; internal set; } }
    public class Axis { public ArrayList AxisLabels { get; internal set; } }

    public class Chart
    {
        public Title Title { get; } = new Title();
        public Axis ValueAxis { get; } = new Axis();
        public Axis SecondValueAxis { get; } = new Axis();
        public Axis CategoryAxis { get; } = new Axis();
        public Axis SecondCategoryAxis { get; } = new Axis();
        public Axis SeriesAxis { get; } = new Axis();

        // 标题与分类轴标签取自图表部件（分类取第一个系列的缓存值）；数值轴的刻度不计算，其标签为空
        internal Chart(ChartPart part)
        {
            var chart = part.ChartSpace.GetFirstChild<C.Chart>();
            var title = chart?.Title;
            if (title != null) Title.Text = Helper.Text(title) + string.Concat(title.Descendants<C.NumericValue>().Select(v => v.Text));
            var cat = chart?.Descendants<C.CategoryAxisData>().FirstOrDefault();
            if (cat != null) CategoryAxis.AxisLabels = new ArrayList(cat.Descendants<C.NumericValue>().Select(v => v.Text).ToList());
        }
        /// <summary>
        /// Calculate does nothing, so the value-axis labels stay null. In Aspose, Calculate
        /// computes the chart's data and axis labels.
        /// </summary>
        public void Calculate() { }
    }
}
