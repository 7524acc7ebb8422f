// 代替 iText 7 的 iText.Kernel.Pdf.Canvas.Parser（及 .Data、.Listener）与 iText.Kernel.Geom，
// 只含 PdfWordCounter 调用的成员：按内容顺序把 PdfPig 读出的每个字、每张图交给提取策略
using System.Collections.Generic;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Parser.Data;
using iText.Kernel.Pdf.Canvas.Parser.Listener;
using iText.Kernel.Pdf.Xobject;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace iText.Kernel.Pdf.Canvas.Parser
{
    public enum EventType { RENDER_TEXT, RENDER_IMAGE }

    public static class PdfTextExtractor
    {
        public static string GetTextFromPage(PdfPage page, ITextExtractionStrategy strategy)
        {
            ICollection<EventType> events = strategy.GetSupportedEvents();
            // Every letter is delivered before any image, whereas iText fires text and image
            // events interleaved in content-stream order.
            if (events.Contains(EventType.RENDER_TEXT))
                foreach (Letter l in page.page.Letters) strategy.EventOccurred(new TextRenderInfo(l), EventType.RENDER_TEXT);
            if (events.Contains(EventType.RENDER_IMAGE))
                foreach (IPdfImage img in page.page.GetImages()) strategy.EventOccurred(new ImageRenderInfo(img), EventType.RENDER_IMAGE);
            return strategy.GetResultantText();
        }
    }
}

namespace iText.Kernel.Pdf.Canvas.Parser.Listener
{
    public interface ITextExtractionStrategy
    {
        void EventOccurred(IEventData data, EventType type);
        ICollection<EventType> GetSupportedEvents();
        string GetResultantText();
    }
}

namespace iText.Kernel.Pdf.Canvas.Parser.Data
{
    public interface IEventData { }

    public class TextRenderInfo : IEventData
    {
        private readonly Letter letter;
        internal TextRenderInfo(Letter letter) { this.letter = letter; }
        public string GetText() => letter.Value;
        public LineSegment GetBaseline() => new LineSegment(V(letter.StartBaseLine), V(letter.EndBaseLine));
        // 空格宽度取字号的四分之一
        public float GetSingleSpaceWidth() => (float)letter.PointSize / 4;
        private static Vector V(PdfPoint p) => new Vector((float)p.X, (float)p.Y, 0);
    }

    public class ImageRenderInfo : IEventData
    {
        private readonly IPdfImage image;
        internal ImageRenderInfo(IPdfImage image) { this.image = image; }
        public PdfImageXObject GetImage() => new PdfImageXObject(image);
    }
}

namespace iText.Kernel.Geom
{
    public class Vector
    {
        private readonly float x, y, z;
        public Vector(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector Subtract(Vector v) => new Vector(x - v.x, y - v.y, z - v.z);
        public Vector Cross(Vector v) => new Vector(y * v.z - z * v.y, z * v.x - x * v.z, x * v.y - y * v.x);
        public float LengthSquared() => x * x + y * y + z * z;
        public float Length() => (float)System.Math.Sqrt(LengthSquared());
    }

    public class LineSegment
    {
        private readonly Vector start, end;
        public LineSegment(Vector start, Vector end) { this.start = start; this.end = end; }
        public Vector GetStartPoint() => start;
        public Vector GetEndPoint() => end;
    }
}
