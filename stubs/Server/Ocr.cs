// 替身：百度文字识别（token、文字接口、表格接口、演示页）与有道智云（ocrapi、ocr_table、演示接口）的服务端。
// 上传的图片交给 Debian 的 tesseract（chi_sim+eng）识别；表格结构没有现成的包：行取 tesseract 的行，列按词间的大空隙切开。
// 接受的凭据写在同目录的 ocr.json（百度 id/secret，有道 key/secret）。
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

/// <summary>
/// Answers HTTP requests on the OCR service paths. Each request re-reads ocr.json, merges the query
/// string and body into one form, checks the credentials its path needs, runs the posted image
/// through the tesseract command line, and shapes the recognised lines and words into that
/// service's JSON. String answers go out as HTML and objects as compact JSON. Handle returns false
/// for paths it does not serve.
/// </summary>
static class OcrHandlers
{
    private static readonly string[] BaiduText = { "general_basic", "general", "accurate_basic", "accurate", "handwriting" };

    class Word { public string Text; public int L, T, W, H; }
    class Line { public int L, T, W, H; public List<Word> Words = new List<Word>(); public string Text = ""; }

    public static bool Handle(HttpListenerContext ctx)
    {
        string path = ctx.Request.Url.AbsolutePath;
        Dictionary<string, string> form = ReadForm(ctx.Request);
        JObject settings = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ocr.json")));
        JToken answer;
        if (path == "/oauth/2.0/token") answer = BaiduToken(form, settings);
        else if (path == "/rest/2.0/ocr/v1/table" || Array.IndexOf(BaiduText, path.Replace("/rest/2.0/ocr/v1/", "")) >= 0)
            answer = Baidu(path.Substring(path.LastIndexOf('/') + 1), form, settings);
        else if (path == "/ocrapi" || path == "/ocr_table") answer = Youdao(path == "/ocr_table", form, settings);
        else if (path == "/tech/ocr/general" || path == "/index/seccode")
        {
            //演示页只发一个 cookie，识别请求要带上它。
            ctx.Response.AppendHeader("Set-Cookie", (path == "/index/seccode" ? "demo_code" : "demo_page") + "=1; Path=/");
            answer = "<html><body>OCR 演示</body></html>";
        }
        else if (path == "/aidemo")
        {
            string cookie = ctx.Request.Headers["Cookie"] ?? "";
            answer = !cookie.Contains("demo_page=1") ? new JObject { ["errno"] = 1, ["msg"] = "请先打开演示页面" }
                : new JObject { ["errno"] = 0, ["msg"] = "success", ["data"] = BaiduWords(Recognize(Image(form, "image")), false) };
        }
        else if (path == "/ocrapi1")
        {
            JArray lines = new JArray();
            foreach (Line l in Recognize(Image(form, "imgBase"))) lines.Add(new JObject { ["words"] = l.Text });
            answer = new JObject { ["lines"] = lines };
        }
        else return false;
        bool page = answer.Type == JTokenType.String;
        Program.Reply(ctx, 200, page ? "text/html" : "application/json", page ? answer.ToString() : answer.ToString(Newtonsoft.Json.Formatting.None));
        return true;
    }

    //表单与查询串合在一起（百度的 access_token 两处都可能带）。
    private static Dictionary<string, string> ReadForm(HttpListenerRequest req)
    {
        string text = req.Url.Query.TrimStart('?');
        if (req.HasEntityBody)
            using (StreamReader sr = new StreamReader(req.InputStream, Encoding.UTF8)) text += "&" + sr.ReadToEnd();
        Dictionary<string, string> form = new Dictionary<string, string>();
        foreach (string pair in text.Split('&'))
        {
            int i = pair.IndexOf('=');
            if (i > 0) form[pair.Substring(0, i)] = Uri.UnescapeDataString(pair.Substring(i + 1).Replace('+', ' '));
        }
        return form;
    }

    private static string Get(Dictionary<string, string> form, string key)
    {
        string v;
        return form.TryGetValue(key, out v) ? v : "";
    }

    //图片参数：base64，演示接口前面带 data:image/...;base64, 。
    private static byte[] Image(Dictionary<string, string> form, string key)
    {
        string v = Get(form, key);
        int comma = v.StartsWith("data:") ? v.IndexOf(',') : -1;
        try { return Convert.FromBase64String(v.Substring(comma + 1).Replace(' ', '+')); }
        catch { return new byte[0]; }
    }

    private static string Hex(string text)
    {
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
    }

    //token 由 id 和 secret 算出，服务重启后照样认。
    private static string TokenOf(JObject settings)
    {
        // In this stub the token is derived from id and secret alone, so it never lapses whatever
        // expires_in says, unlike Baidu, where an issued token stops working after its expiry
        // period.
        return "24." + Hex((string)settings["baidu"]["id"] + ":" + (string)settings["baidu"]["secret"]).Substring(0, 32).ToLowerInvariant();
    }

    private static JObject BaiduToken(Dictionary<string, string> form, JObject settings)
    {
        if (Get(form, "client_id") != (string)settings["baidu"]["id"])
            return new JObject { ["error"] = "invalid_client", ["error_description"] = "unknown client id" };
        if (Get(form, "client_secret") != (string)settings["baidu"]["secret"])
            return new JObject { ["error"] = "invalid_client", ["error_description"] = "Client authentication failed" };
        return new JObject { ["access_token"] = TokenOf(settings), ["expires_in"] = 2592000 };
    }

    private static JObject Baidu(string endpoint, Dictionary<string, string> form, JObject settings)
    {
        if (Get(form, "access_token") != TokenOf(settings))
            return new JObject { ["error_code"] = 110, ["error_msg"] = "Access token invalid or no longer valid" };
        List<Line> lines = Recognize(Image(form, "image"));
        if (endpoint != "table")
        {
            // Every text endpoint shares one tesseract pass, so here they differ only in whether
            // location is returned, unlike Baidu, whose general, accurate and handwriting
            // endpoints use different recognition models.
            JObject r = BaiduWords(lines, !endpoint.EndsWith("_basic"));
            r["log_id"] = DateTime.Now.Ticks;
            return r;
        }
        // In this stub a table request always yields exactly one table with empty header and
        // footer, whatever the image holds, unlike Baidu, which reports the tables and header or
        // footer rows it finds.
        JArray tables = new JArray(new JObject { ["header"] = new JArray(), ["body"] = TableCells(lines), ["footer"] = new JArray() });
        return new JObject { ["log_id"] = DateTime.Now.Ticks, ["table_num"] = 1, ["tables_result"] = tables };
    }

    private static JObject BaiduWords(List<Line> lines, bool withLocation)
    {
        JArray words = new JArray();
        foreach (Line l in lines)
        {
            JObject w = new JObject { ["words"] = l.Text };
            if (withLocation) w["location"] = new JObject { ["left"] = l.L, ["top"] = l.T, ["width"] = l.W, ["height"] = l.H };
            words.Add(w);
        }
        return new JObject { ["words_result_num"] = lines.Count, ["words_result"] = words };
    }

    //有道：签名 = SHA256(appKey + 截断的图片 base64 + salt + curtime + 密钥)。
    private static JObject Youdao(bool table, Dictionary<string, string> form, JObject settings)
    {
        string key = Get(form, "appKey");
        if (key != (string)settings["youdao"]["key"]) return new JObject { ["errorCode"] = "108" };
        string img = Get(form, table ? "q" : "img").Replace(' ', '+');
        string q = img.Length > 20 ? img.Substring(0, 10) + img.Length + img.Substring(img.Length - 10) : img;
        if (Get(form, "sign") != Hex(key + q + Get(form, "salt") + Get(form, "curtime") + (string)settings["youdao"]["secret"]))
            return new JObject { ["errorCode"] = "202" };
        List<Line> lines = Recognize(Image(form, table ? "q" : "img"));
        if (table) return new JObject { ["errorCode"] = "0", ["tables_result"] = new JArray(new JObject { ["body"] = TableCells(lines) }) };
        JArray jl = new JArray();
        foreach (Line l in lines)
        {
            JArray jw = new JArray();
            foreach (Word w in l.Words) jw.Add(new JObject { ["word"] = w.Text, ["boundingBox"] = Box(w.L, w.T, w.W, w.H) });
            jl.Add(new JObject { ["text"] = l.Text, ["boundingBox"] = Box(l.L, l.T, l.W, l.H), ["words"] = jw });
        }
        JArray regions = new JArray();
        // All lines go into a single region whose box is fixed at zero in this stub, unlike
        // Youdao, which splits text into regions with their real bounding boxes.
        if (lines.Count > 0) regions.Add(new JObject { ["boundingBox"] = Box(0, 0, 0, 0), ["dir"] = "h", ["lines"] = jl });
        return new JObject { ["errorCode"] = "0", ["Result"] = new JObject { ["orientation"] = "UP", ["regions"] = regions } };
    }

    //四个角：左上、右上、右下、左下。
    private static string Box(int l, int t, int w, int h)
    {
        return string.Join(",", l, t, l + w, t, l + w, t + h, l, t + h);
    }

    //tesseract 的 tsv：第 4 级是行，第 5 级是词。
    private static List<Line> Recognize(byte[] image)
    {
        List<Line> lines = new List<Line>();
        if (image.Length == 0) return lines;
        string file = Path.GetTempFileName();
        File.WriteAllBytes(file, image);
        string tsv;
        ProcessStartInfo psi = new ProcessStartInfo("tesseract", "\"" + file + "\" stdout -l chi_sim+eng tsv")
        { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
        using (Process p = Process.Start(psi))
        {
            tsv = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
        }
        File.Delete(file);
        foreach (string row in tsv.Split('\n'))
        {
            string[] c = row.TrimEnd('\r').Split('\t');
            if (c.Length < 12 || (c[0] != "4" && c[0] != "5")) continue;
            int l = int.Parse(c[6]), t = int.Parse(c[7]), w = int.Parse(c[8]), h = int.Parse(c[9]);
            if (c[0] == "4") lines.Add(new Line { L = l, T = t, W = w, H = h });
            else if (c[11].Trim().Length > 0 && lines.Count > 0) lines[lines.Count - 1].Words.Add(new Word { Text = c[11].Trim(), L = l, T = t, W = w, H = h });
        }
        lines.RemoveAll(x => x.Words.Count == 0);
        foreach (Line x in lines) x.Text = Join(x.Words, 0, x.Words.Count);
        return lines;
    }

    //中文字之间不加空格，西文词之间和隔得远的词之间加一个。
    private static string Join(List<Word> words, int from, int to)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = from; i < to; i++)
        {
            Word w = words[i];
            if (i > from && (sb[sb.Length - 1] < 128 && w.Text[0] < 128 || w.L - words[i - 1].L - words[i - 1].W > w.H)) sb.Append(' ');
            sb.Append(w.Text);
        }
        return sb.ToString();
    }

    //表格：每行按大空隙（超过行高）切成段，各行横向重叠的段并成一列。
    private static JArray TableCells(List<Line> lines)
    {
        List<List<int[]>> rows = new List<List<int[]>>();   //段：起词、止词、左、右
        List<int[]> cols = new List<int[]>();
        foreach (Line line in lines)
        {
            List<int[]> segs = new List<int[]>();
            for (int i = 0; i < line.Words.Count; i++)
            {
                Word w = line.Words[i];
                if (i == 0 || w.L - segs[segs.Count - 1][3] > line.H) segs.Add(new[] { i, i + 1, w.L, w.L + w.W });
                else { segs[segs.Count - 1][1] = i + 1; segs[segs.Count - 1][3] = w.L + w.W; }
            }
            rows.Add(segs);
            foreach (int[] s in segs) cols.Add(new[] { s[2], s[3] });
        }
        cols.Sort((a, b) => a[0].CompareTo(b[0]));
        for (int i = 1; i < cols.Count; i++)
            if (cols[i][0] <= cols[i - 1][1]) { cols[i - 1][1] = Math.Max(cols[i - 1][1], cols[i][1]); cols.RemoveAt(i--); }

        JArray cells = new JArray();
        for (int r = 0; r < rows.Count; r++)
        {
            Line line = lines[r];
            string[] texts = new string[cols.Count];
            foreach (int[] s in rows[r])
            {
                int c = cols.FindIndex(x => s[2] >= x[0] && s[2] <= x[1]);
                string t = Join(line.Words, s[0], s[1]);
                texts[c] = texts[c] == null ? t : texts[c] + " " + t;
            }
            for (int c = 0; c < cols.Count; c++)
            {
                if (texts[c] == null) continue;
                JArray pts = new JArray();
                foreach (int[] p in new[] { new[] { cols[c][0], line.T }, new[] { cols[c][1], line.T }, new[] { cols[c][1], line.T + line.H }, new[] { cols[c][0], line.T + line.H } })
                    pts.Add(new JObject { ["x"] = p[0], ["y"] = p[1] });
                cells.Add(new JObject { ["words"] = texts[c], ["row_start"] = r, ["row_end"] = r + 1, ["col_start"] = c, ["col_end"] = c + 1, ["cell_location"] = pts });
            }
        }
        return cells;
    }
}
