// 替身：代替软件官网的授权接口（一律拒绝登录与刷新）、公告、版本检查和更新包下载。
// 数据都放在数据目录里：announcements.json（公告数组）、version_std.txt / version_wps.txt（各通道最新版本）、updates/（更新包）。
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Serves the licence, announcement, version and update paths from files in Program.DataDir. Login
/// and refresh are always refused, and rev is the first 12 hex digits of the file's SHA-1. A
/// missing file gives false, which leads to a 404.
/// </summary>
static class Vendor
{
    public static bool Handle(HttpListenerContext ctx)
    {
        switch (ctx.Request.Url.AbsolutePath)
        {
            case "/api/license/login":
                return Refuse(ctx, "login_refused", "这是授权服务器的替身，不受理登录：专业版只能由官网的授权服务器开通。");
            case "/api/license/refresh":
                return Refuse(ctx, "token_invalid", "这是授权服务器的替身，不确认任何授权：登录已失效，请重新登录。");
            case "/api/announcements":
                //Rev 取公告文件内容的哈希，文件一改就变
                string text = Read("announcements.json") ?? "[]";
                string rev = BitConverter.ToString(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").Substring(0, 12);
                Program.Reply(ctx, 200, "application/json", "{\"rev\":\"" + rev + "\",\"items\":" + text + "}");
                return true;
            case "/CheckVersion.php":
                return Version(ctx, "version_std.txt");
            case "/CheckVersion_WPS.php":
                return Version(ctx, "version_wps.txt");
            case "/GetFile.php":
                string name = Path.GetFileName(ctx.Request.QueryString["name"] ?? "");
                string file = Path.Combine(Program.DataDir, "updates", name);
                if (name.Length == 0 || !File.Exists(file)) return false;
                Program.Reply(ctx, 200, "application/zip", File.ReadAllBytes(file));
                return true;
        }
        return false;
    }

    private static bool Refuse(HttpListenerContext ctx, string code, string message)
    {
        Program.Reply(ctx, 200, "application/json", "{\"ok\":false,\"code\":\"" + code + "\",\"message\":\"" + message + "\"}");
        return true;
    }

    //版本文件不在时答 404，程序当作没有新版本
    private static bool Version(HttpListenerContext ctx, string fileName)
    {
        string ver = Read(fileName);
        if (ver == null) return false;
        Program.Reply(ctx, 200, "text/plain", ver.Trim());
        return true;
    }

    private static string Read(string fileName)
    {
        string path = Path.Combine(Program.DataDir, fileName);
        return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null;
    }
}
