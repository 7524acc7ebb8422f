// 替身服务器：代替软件官网（授权接口、公告、版本检查与更新包下载，见 Vendor.cs）和 OCR 服务（见 Ocr.cs），
// 只在本机 127.0.0.1 上监听。用法：mono Server.exe [端口，默认 18080] [数据目录，默认程序所在目录]
using System;
using System.Net;
using System.Text;
using System.Threading;

static class Program
{
    public static string DataDir;

    //这些路径属于 OCR 服务
    private static readonly string[] OcrPrefixes = { "/oauth/", "/rest/", "/ocrapi", "/ocr_table", "/aidemo", "/tech/", "/index/" };

    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 18080;
        DataDir = args.Length > 1 ? args[1] : AppDomain.CurrentDomain.BaseDirectory;
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("替身服务器已启动：http://127.0.0.1:" + port + "/ 数据目录：" + DataDir);
        while (true)
        {
            HttpListenerContext ctx = listener.GetContext();
            ThreadPool.QueueUserWorkItem(delegate { Serve(ctx); });
        }
    }

    private static void Serve(HttpListenerContext ctx)
    {
        string path = ctx.Request.Url.AbsolutePath;
        try
        {
            bool done = Array.Exists(OcrPrefixes, p => path.StartsWith(p)) ? OcrHandlers.Handle(ctx) : Vendor.Handle(ctx);
            if (!done) Reply(ctx, 404, "text/plain", "not found: " + path);
        }
        catch (Exception e)
        {
            Console.WriteLine(path + "：" + e);
            try { Reply(ctx, 500, "text/plain", e.Message); } catch { }
        }
    }

    public static void Reply(HttpListenerContext ctx, int status, string type, string text)
    {
        Reply(ctx, status, type + "; charset=utf-8", Encoding.UTF8.GetBytes(text));
    }

    public static void Reply(HttpListenerContext ctx, int status, string type, byte[] body)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = body.Length;
        ctx.Response.OutputStream.Write(body, 0, body.Length);
        ctx.Response.Close();
    }
}
