// 替身：Aspose.Words（付费库，此处不可得）。只含 DocWordCounter 调用的成员。
// .docx 经 DocumentFormat.OpenXml 读取；.doc 先经 Debian 的 LibreOffice 转成 .docx 再同样读取。
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose
{
    // 三个替身共用的小工具
    internal static class Helper
    {
        // 用 LibreOffice 把旧格式文件转成 format（docx/pptx），放在临时文件夹里交给 read；
        // 配置也放在这个文件夹里，两次运行不共用；转不出文件时抛出异常
        internal static void Convert(string path, string format, Action<string> read)
        {
            string dir = Path.Combine(Path.GetTempPath(), "soffice-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                var psi = new ProcessStartInfo("soffice", "-env:UserInstallation=" + new Uri(Path.Combine(dir, "profile")).AbsoluteUri
                    + " --headless --convert-to " + format + " --outdir \"" + dir + "\" \"" + path + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                using (var p = Process.Start(psi))
                {
                    p.StandardOutput.ReadToEnd();
                    string err = p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    string output = Path.Combine(dir, Path.GetFileNameWithoutExtension(path) + "." + format);
                    if (!File.Exists(output)) throw new IOException("soffice: " + err);
                    read(output);
                }
            }
            finally { Directory.Delete(dir, true); }
        }
        // DrawingML 文本：段落之间换行
        internal static string Text(OpenXmlElement e) =>
            string.Join("\n", e.Descendants<A.Paragraph>().Select(p => string.Concat(p.Descendants<A.Text>().Select(t => t.Text))));
        internal static byte[] Bytes(OpenXmlPart part)
        {
            using (var s = part.GetStream())
            using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
        }
        internal static Image ToImage(byte[] bytes) => Image.FromStream(new MemoryStream(bytes));
    }
}

namespace Aspose.Words
{
    public enum NodeType { Shape }
    public class Node { }
    public class NodeCollection
    {
        private readonly List<Node> nodes;
        internal NodeCollection(List<Node> nodes) { this.nodes = nodes; }
        public int Count => nodes.Count;
        public Node this[int index] => nodes[index];
    }
    public class Range
    {
        public List<Aspose.Words.Fields.Field> Fields { get; } = new List<Aspose.Words.Fields.Field>();
    }

    public class Document
    {
        // 正文文字片段；属于域结果的片段记下其域，域被删除后不再计入 GetText
        private readonly List<(Fields.Field field, string text)> parts = new List<(Fields.Field, string)>();
        private readonly List<Node> shapes = new List<Node>();
        public Range Range { get; } = new Range();
        public int PageCount { get; private set; }

        public Document(string path)
        {
            if (Path.GetExtension(path).ToLower() == ".doc") Helper.Convert(path, "docx", Load);
            else Load(path);
        }

        private void Load(string path)
        {
            using (var doc = WordprocessingDocument.Open(path, false))
            {
                var main = doc.MainDocumentPart;
                var simple = new Dictionary<W.SimpleField, Fields.Field>();
                var open = new Stack<Fields.Field>();// 复杂域：begin 入栈，separate 之后为结果，end 出栈
                foreach (var p in main.Document.Body.Descendants<W.Paragraph>())
                {
                    foreach (var e in p.Descendants().Where(e => e.Ancestors<W.Paragraph>().First() == p))
                    {
                        if (e is W.FieldChar fc)
                        {
                            var type = fc.FieldCharType.Value;
                            if (type == W.FieldCharValues.Begin) { open.Push(new Fields.Field()); Range.Fields.Add(open.Peek()); }
                            else if (open.Count == 0) continue;
                            else if (type == W.FieldCharValues.Separate) open.Peek().Separated = true;
                            else if (type == W.FieldCharValues.End) open.Pop();
                        }
                        else if (e is W.SimpleField sf) Range.Fields.Add(simple[sf] = new Fields.Field { Separated = true });
                        else if (e is A.Blip blip && blip.Embed != null && main.GetPartById(blip.Embed) is ImagePart img)
                            shapes.Add(new Drawing.Shape(Helper.Bytes(img)));
                        string s = e is W.Text ? e.InnerText : e is W.TabChar ? "\t" : e is W.Break || e is W.CarriageReturn ? "\n" : null;
                        if (s == null) continue;
                        var sfa = e.Ancestors<W.SimpleField>().FirstOrDefault();
                        var f = open.Count > 0 ? open.Peek() : sfa != null ? simple[sfa] : null;
                        if (f != null && !f.Separated) continue;// 域代码不计
                        if (f != null) f.Result += s;
                        parts.Add((f, s));
                    }
                    parts.Add((null, "\r"));
                }
                // 页数取文档自存的扩展属性（docProps/app.xml 的 Pages）；没有时为 1 加正文里的分页符与分节符
                var body = main.Document.Body;
                if (int.TryParse(doc.ExtendedFilePropertiesPart?.Properties?.Pages?.Text, out int pages)) PageCount = pages;
                else PageCount = 1 + body.Descendants<W.Break>().Count(b => b.Type?.Value == W.BreakValues.Page)
                    + body.Descendants<W.PageBreakBefore>().Count(b => b.Val == null || b.Val.Value)
                    + body.Descendants<W.ParagraphProperties>().Count(pp => pp.SectionProperties != null);
            }
        }

        /// <summary>
        /// Both arguments are ignored, and the result always holds just the image shapes found in
        /// Load. Aspose filters by node type and depth.
        /// </summary>
        public NodeCollection GetChildNodes(NodeType type, bool isDeep) => new NodeCollection(shapes);
        /// <summary>
        /// Field codes and field start, separator and end characters are left out here. Aspose's
        /// GetText includes them.
        /// </summary>
        public string GetText() => string.Concat(parts.Where(p => p.field == null || !p.field.Removed).Select(p => p.text));
    }
}

namespace Aspose.Words.Drawing
{
    public class ImageData
    {
        private readonly byte[] bytes;
        internal ImageData(byte[] bytes) { this.bytes = bytes; }
        public Image ToImage() => Helper.ToImage(bytes);
    }
    public class Shape : Node
    {
        internal Shape(byte[] image) { ImageData = new ImageData(image); }
        public bool HasImage => true;// 只收录带图片的形状
        public ImageData ImageData { get; }
    }
}

namespace Aspose.Words.Fields
{
    public class Field
    {
        internal bool Separated, Removed;
        public string Result { get; internal set; } = "";
        /// <summary>
        /// This only flags the field: it stays in Range.Fields, and GetText drops its result text.
        /// Aspose removes the field from the document.
        /// </summary>
        public void Remove() { Removed = true; }
    }
}
