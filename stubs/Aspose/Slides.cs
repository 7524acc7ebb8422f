// 替身：Aspose.Slides（付费库，此处不可得）。只含 PptWordCounter 调用的成员。
// .pptx 经 DocumentFormat.OpenXml 读取；.ppt 先经 Debian 的 LibreOffice 转成 .pptx 再同样读取。
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using C = DocumentFormat.OpenXml.Drawing.Charts;
using P = DocumentFormat.OpenXml.Presentation;

namespace Aspose.Slides
{
    public interface ITextFrame { string Text { get; } }
    public interface IShape { }
    public interface IPPImage { Image SystemImage { get; } }
    public interface IImageCollection { int Count { get; } IPPImage this[int index] { get; } }
    public interface ISlide { NotesSlideManager NotesSlideManager { get; } List<IShape> Shapes { get; } }

    public class TextFrame : ITextFrame
    {
        internal TextFrame(string text) { Text = text; }
        public string Text { get; }
    }
    public class NotesSlide { public ITextFrame NotesTextFrame { get; internal set; } }
    public class NotesSlideManager { public NotesSlide NotesSlide { get; internal set; } }

    internal class Slide : ISlide
    {
        public NotesSlideManager NotesSlideManager { get; } = new NotesSlideManager();
        public List<IShape> Shapes { get; } = new List<IShape>();// 只收录图表：调用方只认图表
        internal List<ITextFrame> Frames = new List<ITextFrame>();
    }
    internal class PPImage : IPPImage
    {
        private readonly byte[] bytes;
        internal PPImage(byte[] bytes) { this.bytes = bytes; }
        public Image SystemImage => Helper.ToImage(bytes);
    }
    internal class ImageCollection : List<IPPImage>, IImageCollection { }

    public class Presentation : IDisposable
    {
        public List<ISlide> Slides { get; } = new List<ISlide>();
        public IImageCollection Images { get; } = new ImageCollection();

        public Presentation(string path)
        {
            // Aspose reads .ppt directly. Here a .ppt needs soffice to run, and the load throws
            // when no converted file appears.
            if (Path.GetExtension(path).ToLower() == ".ppt") Helper.Convert(path, "pptx", Load);
            else Load(path);
        }

        private void Load(string path)
        {
            using (var doc = PresentationDocument.Open(path, false))
            {
                var pres = doc.PresentationPart;
                foreach (var id in pres.Presentation.SlideIdList.Elements<P.SlideId>())
                {
                    var part = (SlidePart)pres.GetPartById(id.RelationshipId);
                    var slide = new Slide();
                    foreach (var e in part.Slide.Descendants())
                        if (e is P.TextBody || e is A.TextBody) slide.Frames.Add(new TextFrame(Helper.Text(e)));
                        else if (e is C.ChartReference cr) slide.Shapes.Add(new Charts.Chart((ChartPart)part.GetPartById(cr.Id)));
                    var notes = part.NotesSlidePart?.NotesSlide;
                    if (notes != null)
                    {
                        // 备注页的正文占位符
                        var body = notes.Descendants<P.Shape>().FirstOrDefault(s =>
                            s.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties?.PlaceholderShape?.Type?.Value == P.PlaceholderValues.Body);
                        slide.NotesSlideManager.NotesSlide = new NotesSlide { NotesTextFrame = new TextFrame(body?.TextBody == null ? "" : Helper.Text(body.TextBody)) };
                    }
                    Slides.Add(slide);
                }
                foreach (var img in doc.GetAllParts().OfType<ImagePart>().Distinct())
                    ((ImageCollection)Images).Add(new PPImage(Helper.Bytes(img)));
            }
        }
        /// <summary>
        /// Dispose does nothing here, because Load's using block has already closed the package.
        /// Aspose's Dispose releases the presentation's resources.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Aspose.Slides.Util
{
    public static class SlideUtil
    {
        public static ITextFrame[] GetAllTextBoxes(ISlide slide) => ((Slide)slide).Frames.ToArray();
    }
}

namespace Aspose.Slides.Charts
{
    public class ChartTitle { public ITextFrame TextFrameForOverriding { get; internal set; } }

    public class Chart : IShape
    {
        internal Chart(ChartPart part)
        {
            var chart = part.ChartSpace.GetFirstChild<C.Chart>();
            HasTitle = chart?.Title != null && chart.AutoTitleDeleted?.Val?.Value != true;
            var rich = chart?.Title?.ChartText?.RichText;
            ChartTitle.TextFrameForOverriding = rich == null ? null : new TextFrame(Helper.Text(rich));
        }
        public bool HasTitle { get; }
        public ChartTitle ChartTitle { get; } = new ChartTitle();
    }
}
