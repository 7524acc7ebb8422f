// 代替 iText 7 的 iText.Kernel.Pdf（PdfReader、PdfDocument、PdfPage）与 iText.Kernel.Pdf.Xobject（PdfImageXObject），
// 只含 PdfWordCounter 调用的成员，交给 PdfPig 读取
using UglyToad.PdfPig.Content;

namespace iText.Kernel.Pdf
{
    public class PdfReader
    {
        internal readonly string path;
        /// <summary>
        /// iText's PdfReader opens the file when it is constructed, while this stub only stores the
        /// path.
        /// </summary>
        public PdfReader(string path) { this.path = path; }
        // 只记路径、不占文件，关闭时无事可做
        public void Close() { }
    }

    public class PdfDocument
    {
        private readonly UglyToad.PdfPig.PdfDocument doc;
        // 打不开（损坏、有密码）时抛出异常
        public PdfDocument(PdfReader reader) { doc = UglyToad.PdfPig.PdfDocument.Open(reader.path); }
        public int GetNumberOfPages() => doc.NumberOfPages;
        public PdfPage GetPage(int n) => new PdfPage(doc.GetPage(n));
        public void Close() => doc.Dispose();
    }

    public class PdfPage
    {
        internal readonly Page page;
        internal PdfPage(Page page) { this.page = page; }
    }
}

namespace iText.Kernel.Pdf.Xobject
{
    public class PdfImageXObject
    {
        private readonly IPdfImage image;
        internal PdfImageXObject(IPdfImage image) { this.image = image; }
        // System.Drawing 能打开的字节：能转 PNG 就转，否则是原始编码（如 JPEG）
        public byte[] GetImageBytes() => image.TryGetPng(out var png) ? png : image.RawMemory.ToArray();
    }
}
