/*
 * Shared helpers for size formatting, logging, image encoding and HTTP. Every request helper
 * passes its URL through MapUrl first and logs failures instead of throwing. The image helper
 * shrinks and recompresses a picture until it fits the recognition service's size limits.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;

namespace WordCount.Tools
{
    public static class CommonHelper
    {
        //识别接口对图片的限制：最长边与编码后的大小
        private const int OcrMaxSide = 4096;
        /// <summary>
        /// Three megabytes, checked against the encoded JPEG length in ImgToOcrBytes.
        /// </summary>
        private const int OcrMaxBytes = 3 * 1024 * 1024;

        /// <summary>文件大小列显示的文字。</summary>
        public static string GetFileSize(long size)
        {
            // Each tier divides by 1024 per step and keeps up to two decimals, e.g. 1536 gives
            // "1.5 KB" and 5242880 gives "5 MB".
            if (size < 1024) return size + " B";
            if (size < 1024L * 1024) return (size / 1024.0).ToString("0.##") + " KB";
            if (size < 1024L * 1024 * 1024) return (size / 1024.0 / 1024).ToString("0.##") + " MB";
            return (size / 1024.0 / 1024 / 1024).ToString("0.##") + " GB";
        }

        public static void AddLog(string message)
        {
            Log.getInstance().record(message, Log.LEVEL.INFO);
        }

        /// <summary>
        /// ini 里 [debug] serverBase 有值时，把外部地址的协议、主机和端口换成它，路径和参数不变。
        /// 程序发出的每个请求都经过这里。
        /// </summary>
        public static string MapUrl(string url)
        {
            string serverBase = IniHelper.GetValue("debug", "serverBase");
            Uri uri;
            // Relative or malformed URLs are returned unchanged, as are all URLs when no override
            // is configured.
            if (serverBase.Length == 0 || !Uri.TryCreate(url, UriKind.Absolute, out uri)) return url;
            return serverBase.TrimEnd('/') + uri.PathAndQuery;
        }

        public static byte[] ImgToBytes(Image img)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Copying into a new Bitmap lets any Image be encoded as JPEG regardless of its
                // source format.
                using (Bitmap bmp = new Bitmap(img))
                {
                    bmp.Save(ms, ImageFormat.Jpeg);
                }
                return ms.ToArray();
            }
        }

        /// <summary>按识别接口的限制缩小并压缩图片，失败时返回 null。</summary>
        public static byte[] ImgToOcrBytes(Image img)
        {
            try
            {
                // Scale is capped at 1 so small images are never enlarged; an 8000×2000 image
                // gives 4096/8000 = 0.512, producing 4096×1024.
                double scale = Math.Min(1.0, (double)OcrMaxSide / Math.Max(img.Width, img.Height));
                // Each side is kept at least 15 pixels, so a very thin image is stretched on its
                // short side.
                int w = Math.Max(15, (int)(img.Width * scale));
                int h = Math.Max(15, (int)(img.Height * scale));
                using (Bitmap bmp = new Bitmap(w, h))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        // JPEG has no transparency, so transparent regions are painted white
                        // before drawing instead of turning black.
                        g.Clear(Color.White);
                        g.DrawImage(img, 0, 0, w, h);
                    }
                    ImageCodecInfo jpeg = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.FormatID == ImageFormat.Jpeg.Guid);
                    // Tries qualities 90, 70, 50 and 30 in turn and returns the first encoding
                    // within OcrMaxBytes; if all four exceed it, the loop ends and null is
                    // returned without a log entry.
                    for (long quality = 90; quality >= 30; quality -= 20)
                    {
                        using (MemoryStream ms = new MemoryStream())
                        using (EncoderParameters ps = new EncoderParameters(1))
                        {
                            ps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                            bmp.Save(ms, jpeg, ps);
                            if (ms.Length <= OcrMaxBytes) return ms.ToArray();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AddLog("图片压缩失败：" + e.Message);
            }
            return null;
        }

        public static HttpResult GetHtmlContent(string url)
        {
            return GetHtmlContent(url, 0, null);
        }

        /// <summary>GET 请求；timeout 为毫秒（0 用默认值），cookie 随请求发送。</summary>
        public static HttpResult GetHtmlContent(string url, int timeout, string cookie)
        {
            // On any failure this object is returned with Html and Cookie left unset, so callers
            // must check for that.
            HttpResult result = new HttpResult();
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(MapUrl(url));
                if (timeout > 0) req.Timeout = timeout;
                if (!string.IsNullOrEmpty(cookie)) req.Headers[HttpRequestHeader.Cookie] = cookie;
                // A CookieContainer is required for the response's Cookies collection to be filled
                // from Set-Cookie headers.
                req.CookieContainer = new CookieContainer();
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    result.Html = sr.ReadToEnd();
                    StringBuilder sb = new StringBuilder();
                    foreach (Cookie c in resp.Cookies)
                    {
                        if (sb.Length > 0) sb.Append("; ");
                        sb.Append(c.Name).Append('=').Append(c.Value);
                    }
                    // Cookies are joined as "name=value; name2=value2", the same shape as a Cookie
                    // header, so the result can be passed back as the cookie argument.
                    result.Cookie = sb.ToString();
                }
            }
            catch (Exception e)
            {
                AddLog("请求失败 " + url + "：" + e.Message);
            }
            return result;
        }

        /// <summary>以表单方式 POST，返回响应文本（服务器报错时返回其错误正文），连不上时返回空串。</summary>
        public static string PostStrData(string url, string data, string cookies, string referer)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(MapUrl(url));
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                if (!string.IsNullOrEmpty(cookies)) req.Headers[HttpRequestHeader.Cookie] = cookies;
                if (!string.IsNullOrEmpty(referer)) req.Referer = referer;
                // A null body is sent as an empty form, with ContentLength 0.
                byte[] bytes = Encoding.UTF8.GetBytes(data ?? "");
                req.ContentLength = bytes.Length;
                using (Stream s = req.GetRequestStream())
                {
                    s.Write(bytes, 0, bytes.Length);
                }
                WebResponse resp;
                try
                {
                    resp = req.GetResponse();
                }
                catch (WebException we) when (we.Response != null)
                {
                    resp = we.Response;
                }
                using (resp)
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                AddLog("请求失败 " + url + "：" + e.Message);
                // Returning an empty string means callers cannot tell a connection failure from a
                // server that replied with an empty body.
                return "";
            }
        }

        /// <summary>下载文件到 path，文件完整到达时返回 true。</summary>
        public static bool downloadFile(string url, string path)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(MapUrl(url), path);
                }
                // A zero-length file is treated as a failed download even if the request
                // succeeded.
                return File.Exists(path) && new FileInfo(path).Length > 0;
            }
            catch (Exception e)
            {
                AddLog("下载失败 " + url + "：" + e.Message);
                // Removes a partly written file so a later check does not mistake it for a
                // complete download; errors during the delete are ignored.
                try { File.Delete(path); } catch { }
                return false;
            }
        }
    }
}
