/*
 * Holds the OCR interface catalogue and the cloud calls behind it. OcrStructured turns the current
 * OcrSettings into an interface id, looks it up in a table built once by its static constructor,
 * and sends positioned-text or table recognition to Baidu or Youdao. It converts their JSON into
 * OcrLine and OcrTableResult, and on failure returns null with a reason in the out error.
 * OcrTableDetector guesses from long straight dark lines whether an image is a table.
 * YoudaoRealOcr builds the signed form posts that OcrStructured also reuses through PostApi; the
 * vendor classes keep static LastError text between calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Text;
using WordCount.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web;
using CommonTools;

namespace WordCount
{
    /// <summary>
    /// 全部 OCR 接口的说明表。
    /// 价格仅供参考，实际以控制台为准。
    /// </summary>
    public static class OcrStructured
    {
        /// <summary>
        /// Ids follow a "vendor:name" form. Find compares them exactly, and CurrentTextId and
        /// CurrentTableId return these constants.
        /// </summary>
        public const string YoudaoOcr = "youdao:ocr";
        public const string BaiduGeneral = "baidu:general_basic";
        public const string BaiduGeneralBox = "baidu:general";
        public const string BaiduAccurate = "baidu:accurate_basic";
        public const string BaiduAccurateBox = "baidu:accurate";
        public const string BaiduTable = "baidu:table";
        public const string YoudaoTable = "youdao:table";

        /// <summary>文字识别接口列表。</summary>
        public static readonly OcrInterfaceInfo[] TextInterfaces;
        /// <summary>
        /// Holds the five text entries followed by the two table entries, seven in total.
        /// </summary>
        public static readonly OcrInterfaceInfo[] All;

        static OcrStructured()
        {
            // Make takes: id, vendor, name, capability, console hint, Baidu endpoint path, price,
            // hasPosition, hasTable. The Youdao entry's empty endpoint keeps it out of the
            // settings list and out of the Baidu path in RecognizePositioned.
            TextInterfaces = new[]
            {
                Make(YoudaoOcr,       "有道", "通用文字识别", "文字+位置", "视觉智能服务 → 通用文字识别", "", "", true,  false),
                Make(BaiduGeneral,    "百度", "标准版",       "文字",     "通用文字识别（标准版）",       "general_basic", "0.005 元/次", false, false),
                Make(BaiduGeneralBox, "百度", "标准含位置版", "文字+位置","通用文字识别（标准含位置版）", "general",       "0.01 元/次",  true,  false),
                Make(BaiduAccurate,   "百度", "高精度版",     "文字",     "通用文字识别（高精度版）",     "accurate_basic","0.03 元/次",  false, false),
                Make(BaiduAccurateBox,"百度", "高精度含位置版","文字+位置","通用文字识别（高精度含位置版）","accurate",      "0.04 元/次",  true,  false)
            };
            // Two extra slots are reserved for the table entries. The text entries are copied
            // first, so they keep the same indices in All as in TextInterfaces.
            All = new OcrInterfaceInfo[TextInterfaces.Length + 2];
            Array.Copy(TextInterfaces, All, TextInterfaces.Length);
            All[TextInterfaces.Length] = Make(BaiduTable,  "百度", "表格文字识别", "表格", "表格文字识别", "", "0.12 元/次", false, true);
            All[TextInterfaces.Length + 1] = Make(YoudaoTable, "有道", "表格识别", "表格", "视觉智能服务 → 表格识别", "", "", false, true);
        }

        /// <summary>
        /// Builds one catalogue entry from positional arguments; the price and endpoint may be
        /// empty strings.
        /// </summary>
        private static OcrInterfaceInfo Make(string id, string vendor, string name, string capability,
            string hint, string endpoint, string price, bool pos, bool table)
        {
            return new OcrInterfaceInfo
            {
                Id = id, Vendor = vendor, Name = name, Capability = capability,
                ConsoleHint = hint, Endpoint = endpoint, Price = price,
                HasPosition = pos, HasTable = table
            };
        }

        /// <summary>当前文字识别选用哪个接口。</summary>
        public static string CurrentTextId()
        {
            // An empty string means "off"; callers test Length == 0 rather than null.
            if (!OcrSettings.TextEnabled)
                return "";
            if (OcrSettings.IsYoudao)
                return YoudaoOcr;
            // Any endpoint that matches none of the three named constants, including an unknown
            // one, falls through to BaiduAccurate.
            switch (OcrSettings.BaiduEndpoint)
            {
                case BaiduAcurRealOcr.EndpointStandard: return BaiduGeneral;
                case BaiduAcurRealOcr.EndpointStandardBox: return BaiduGeneralBox;
                case BaiduAcurRealOcr.EndpointHighAccuracyBox: return BaiduAccurateBox;
                default: return BaiduAccurate;
            }
        }

        /// <summary>当前表格识别选用哪个接口。</summary>
        public static string CurrentTableId()
        {
            // With tables enabled, the vendor alone decides; Baidu is the default whenever
            // IsYoudao is false.
            if (!OcrSettings.TableEnabled)
                return "";
            return OcrSettings.IsYoudao ? YoudaoTable : BaiduTable;
        }

        /// <summary>
        /// Linear scan over All where the first exact match wins; returns null when no id matches.
        /// </summary>
        public static OcrInterfaceInfo Find(string id)
        {
            foreach (var it in All)
                if (it.Id == id)
                    return it;
            return null;
        }

        // ---------------------------------------------------------------
        // 带位置的文字识别
        // ---------------------------------------------------------------

        /// <summary>返回每一行的文字与坐标；返回 null 表示此次没有可用结果。</summary>
        public static List<OcrLine> RecognizePositioned(Image pic, out string error)
        {
            // error starts as "" so a successful call hands back an empty reason.
            error = "";
            var id = CurrentTextId();
            if (id.Length == 0)
            {
                error = "当前没有开启文字识别";
                return null;
            }
            if (pic == null)
            {
                error = "图片为空";
                return null;
            }
            // Youdao is dispatched before Find, because its empty Endpoint would otherwise be
            // rejected by the check below.
            if (id == YoudaoOcr)
                return YoudaoPositioned(pic, out error);
            var def = Find(id);
            // Catches ids missing from the table and table entries without a Baidu path.
            if (def == null || def.Endpoint.Length == 0)
            {
                error = "不认识的文字接口：" + id;
                return null;
            }
            return BaiduPositioned(pic, def.Endpoint, out error);
        }

        /// <summary>
        /// Gets a token, posts the image to the chosen Baidu endpoint, and turns each words_result
        /// item that has a location into an OcrLine.
        /// </summary>
        private static List<OcrLine> BaiduPositioned(Image pic, string endpoint, out string error)
        {
            error = "";
            var token = BaiduAcurRealOcr.Token();
            if (token == null || token.Length == 0)
            {
                error = "百度 Token 获取失败：" + BaiduAcurRealOcr.LastError;
                return null;
            }

            // The OCR-specific encoding is preferred; the plain encoding is used only when
            // ImgToOcrBytes returns null.
            var bytes = CommonHelper.ImgToOcrBytes(pic) ?? CommonHelper.ImgToBytes(pic);
            // The Base64 text is URL-encoded so '+', '/' and '=' survive inside the form body.
            var img = HttpUtility.UrlEncode(Convert.ToBase64String(bytes));
            var response = HttpHelper.HttpPost(
                "https://aip.baidubce.com/rest/2.0/ocr/v1/" + endpoint,
                "access_token=" + token + "&image=" + img + "&language_type=CHN_ENG");

            // The `as` cast yields null for any JSON root that is not an object, such as an array.
            var root = JsonConvert.DeserializeObject(response) as JObject;
            if (root == null)
            {
                error = "返回内容无法解析";
                return null;
            }
            // A reply without words_result is treated as an error. ErrorText builds the message
            // from error_code and error_msg, and the message is also logged.
            var words = root["words_result"];
            if (words == null)
            {
                error = ErrorText(root);
                Log.getInstance().record("百度OCR(含位置):" + error, Log.LEVEL.ERROR);
                return null;
            }
            var lines = new List<OcrLine>();
            foreach (var item in words)
            {
                var loc = item["location"];
                if (loc == null)
                    continue;   // 标准版没有 location，就无法生成选区
                var line = new OcrLine();
                line.Text = item["words"] == null ? "" : item["words"].ToString();
                // Int gives 0 for a missing or non-integer field, so a partial location produces
                // zeros instead of failing.
                line.Left = Int(loc, "left");
                line.Top = Int(loc, "top");
                line.Width = Int(loc, "width");
                line.Height = Int(loc, "height");
                lines.Add(line);
            }
            // The list can be empty but not null, for example when the endpoint is general_basic
            // and no item carries a location.
            return lines;
        }

        /// <summary>
        /// 有道的带位置识别：返回的 boundingBox 是四个角的坐标，
        /// 轴对齐外接矩形取四个角坐标的最大最小即可。
        /// </summary>
        private static List<OcrLine> YoudaoPositioned(Image pic, out string error)
        {
            error = "";
            string errText;
            // Uses the text form of PostApi ("img" field, no type), so transport and credential
            // errors arrive through errText.
            var response = YoudaoRealOcr.PostApi(pic, "https://openapi.youdao.com/ocrapi", out errText);
            if (response == null)
            {
                error = errText;
                return null;
            }
            var root = JsonConvert.DeserializeObject(response) as JObject;
            if (root == null)
            {
                error = "返回内容无法解析";
                return null;
            }
            // The Youdao success shape is Result.regions[].lines[]. Without Result, the error
            // reports errorCode, or "?" if that is absent too.
            var result = root["Result"];
            if (result == null)
            {
                error = "有道错误码 " + (root["errorCode"] == null ? "?" : root["errorCode"].ToString());
                return null;
            }
            var lines = new List<OcrLine>();
            var regions = result["regions"];
            // A result without regions counts as "no text": the empty list is returned, not null.
            if (regions == null)
                return lines;
            foreach (var region in regions)
            {
                var tokenLines = region["lines"];
                if (tokenLines == null)
                    continue;
                foreach (var tokenLine in tokenLines)
                {
                    var line = new OcrLine();
                    line.Text = tokenLine["text"] == null ? "" : tokenLine["text"].ToString();
                    var box = ParseBox(tokenLine["boundingBox"]);
                    // With fewer than eight numbers, or an unparsable box, the line is still added
                    // with zero bounds. Example: "10,20,110,20,110,50,10,50" gives Left 10, Top
                    // 20, Width 100, Height 30.
                    if (box != null && box.Length >= 8)
                    {
                        var minX = Math.Min(Math.Min(box[0], box[2]), Math.Min(box[4], box[6]));
                        var maxX = Math.Max(Math.Max(box[0], box[2]), Math.Max(box[4], box[6]));
                        var minY = Math.Min(Math.Min(box[1], box[3]), Math.Min(box[5], box[7]));
                        var maxY = Math.Max(Math.Max(box[1], box[3]), Math.Max(box[5], box[7]));
                        line.Left = minX;
                        line.Top = minY;
                        line.Width = maxX - minX;
                        line.Height = maxY - minY;
                    }
                    lines.Add(line);
                }
            }
            return lines;
        }

        // ---------------------------------------------------------------
        // 表格识别
        // ---------------------------------------------------------------

        /// <summary>表格结果：表头各行与表体各单元格。</summary>
        public static OcrTableResult RecognizeTable(Image pic, out string error)
        {
            error = "";
            // Checks in order: table recognition switched off, then a null image, then dispatch by
            // id.
            var id = CurrentTableId();
            if (id.Length == 0)
            {
                error = "当前选择的厂商没有开启表格识别";
                return null;
            }
            if (pic == null)
            {
                error = "图片为空";
                return null;
            }
            if (id == BaiduTable)
                return BaiduTableRecognize(pic, out error);
            if (id == YoudaoTable)
                return YoudaoTableRecognize(pic, out error);
            error = "不认识的表格接口：" + id;
            return null;
        }

        /// <summary>
        /// 百度表格识别。
        ///   POST https://aip.baidubce.com/rest/2.0/ocr/v1/table
        ///   表头叫 header（坐标字段 location），表体叫 body（坐标字段 cell_location）。
        /// </summary>
        private static OcrTableResult BaiduTableRecognize(Image pic, out string error)
        {
            // Follows the same token, encode and post sequence as BaiduPositioned, but the form
            // has no language_type parameter.
            error = "";
            var token = BaiduAcurRealOcr.Token();
            if (token == null || token.Length == 0)
            {
                error = "百度 Token 获取失败：" + BaiduAcurRealOcr.LastError;
                return null;
            }
            var bytes = CommonHelper.ImgToOcrBytes(pic) ?? CommonHelper.ImgToBytes(pic);
            var img = HttpUtility.UrlEncode(Convert.ToBase64String(bytes));
            var response = HttpHelper.HttpPost(
                "https://aip.baidubce.com/rest/2.0/ocr/v1/table",
                "access_token=" + token + "&image=" + img);

            var root = JsonConvert.DeserializeObject(response) as JObject;
            if (root == null)
            {
                error = "返回内容无法解析";
                return null;
            }
            // A missing tables_result is reported through ErrorText and logged, like the text
            // path.
            var tables = root["tables_result"];
            if (tables == null)
            {
                error = ErrorText(root);
                Log.getInstance().record("百度表格识别:" + error, Log.LEVEL.ERROR);
                return null;
            }

            // Every table in the reply is merged into one result, so row and column indices from
            // different tables can repeat in Cells.
            var result = new OcrTableResult();
            foreach (var table in tables)
            {
                var header = table["header"];
                if (header != null)
                    foreach (var h in header)
                    {
                        var line = new OcrLine();
                        line.Text = h["words"] == null ? "" : h["words"].ToString();
                        var loc = h["location"];
                        // A header location is an array of points reduced to a bounding rectangle
                        // by SetBounds; any other shape leaves the bounds at zero.
                        if (loc != null && loc.Type == JTokenType.Array)
                        {
                            var pts = new List<Point>();
                            foreach (var p in loc)
                                pts.Add(new Point(Int(p, "x"), Int(p, "y")));
                            SetBounds(line, pts);
                        }
                        result.Header.Add(line);
                    }

                var body = table["body"];
                if (body != null)
                    foreach (var b in body)
                    {
                        // 表格 body 是单元格列表，记下每格的行列跨度与坐标点。
                        var cell = new OcrCell();
                        cell.Text = b["words"] == null ? "" : b["words"].ToString();
                        // Spans are read with Int, so a missing row_start, row_end, col_start or
                        // col_end becomes 0.
                        cell.RowStart = Int(b, "row_start");
                        cell.RowEnd = Int(b, "row_end");
                        cell.ColStart = Int(b, "col_start");
                        cell.ColEnd = Int(b, "col_end");
                        var cl = b["cell_location"];
                        // Body cells keep the raw corner points rather than a rectangle.
                        if (cl != null && cl.Type == JTokenType.Array)
                            foreach (var p in cl)
                                cell.Points.Add(new Point(Int(p, "x"), Int(p, "y")));
                        result.Cells.Add(cell);
                    }
            }
            return result;
        }

        /// <summary>
        /// 有道表格识别：
        ///   POST https://openapi.youdao.com/ocr_table
        ///   参数：q=图片 base64、type=1；鉴权沿用「通用文字识别」的 appKey/salt/sign 公式。
        /// 该接口需控制台单独开通，未开通时返回 13301 错误。
        /// </summary>
        private static OcrTableResult YoudaoTableRecognize(Image pic, out string error)
        {
            error = "";
            // Uses the table form ("q" field plus type=1). The out error is passed straight
            // through, so a null response already carries its reason.
            var response = YoudaoRealOcr.PostApi(pic, "https://openapi.youdao.com/ocr_table", out error, "q", true);
            if (response == null)
                return null;
            var root = JsonConvert.DeserializeObject(response) as JObject;
            if (root == null)
            {
                error = "返回内容无法解析";
                return null;
            }
            // Only an errorCode of exactly "0" counts as success; a missing errorCode becomes ""
            // and is treated as a failure.
            var code = root["errorCode"] == null ? "" : root["errorCode"].ToString();
            if (code != "0")
            {
                error = code == "13301"
                    ? "有道表格识别失败（13301）：请在控制台确认应用已开通「表格识别」，或改用百度表格"
                    : "有道错误码 " + code;
                Log.getInstance().record("有道表格识别:" + error, Log.LEVEL.ERROR);
                return null;
            }

            var result = new OcrTableResult();
            // 字段 tables_result；个别接口形态把它置于 Result 内。
            var tables = root["tables_result"] ?? root["Result"];
            // A success reply without table data yields an empty result, not null.
            if (tables == null)
                return result;
            // From an array only the first table is read; an object is used directly.
            var first = tables.Type == JTokenType.Array && tables.HasValues ? tables[0] : tables;
            var body = first["body"] ?? first["cells"];
            if (body == null)
                return result;
            // nextRow places cells that lack row fields one after another. Three such cells get
            // rows 0–1, 1–2 and 2–3, while their ColStart defaults to 0 through Int.
            var nextRow = 0;
            foreach (var item in body)
            {
                var cell = new OcrCell();
                cell.Text = item["words"] != null ? item["words"].ToString()
                    : (item["text"] != null ? item["text"].ToString() : "");
                cell.RowStart = item["row_start"] != null ? Int(item, "row_start") : nextRow;
                cell.RowEnd = item["row_end"] != null ? Int(item, "row_end") : cell.RowStart + 1;
                cell.ColStart = Int(item, "col_start");
                cell.ColEnd = item["col_end"] != null ? Int(item, "col_end") : cell.ColStart + 1;
                result.Cells.Add(cell);
                nextRow = cell.RowEnd;
            }
            return result;
        }

        /// <summary>
        /// Reduces corner points to an axis-aligned box. Points (5,8), (40,8), (40,20) give Left 5,
        /// Top 8, Width 35, Height 12. An empty list leaves the line unchanged.
        /// </summary>
        private static void SetBounds(OcrLine line, List<Point> pts)
        {
            if (pts.Count == 0)
                return;
            var minX = int.MaxValue;
            var minY = int.MaxValue;
            var maxX = int.MinValue;
            var maxY = int.MinValue;
            foreach (var p in pts)
            {
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.X > maxX) maxX = p.X;
                if (p.Y > maxY) maxY = p.Y;
            }
            line.Left = minX;
            line.Top = minY;
            line.Width = maxX - minX;
            line.Height = maxY - minY;
        }

        /// <summary>
        /// Splits a comma-separated string and parses each part. Any non-integer part makes the
        /// whole result null. The count is not checked here, so callers require at least 8 numbers.
        /// </summary>
        private static int[] ParseBox(Newtonsoft.Json.Linq.JToken token)
        {
            if (token == null)
                return null;
            var texts = token.ToString().Split(',');
            var nums = new int[texts.Length];
            for (var i = 0; i < texts.Length; i++)
                if (!int.TryParse(texts[i].Trim(), out nums[i]))
                    return null;
            return nums;
        }

        /// <summary>
        /// Parses the field's string form, so both JSON numbers and numeric strings work. A decimal
        /// such as 12.5 fails to parse and gives 0.
        /// </summary>
        private static int Int(Newtonsoft.Json.Linq.JToken token, string name)
        {
            var v = token[name];
            if (v == null)
                return 0;
            int n;
            return int.TryParse(v.ToString(), out n) ? n : 0;
        }

        /// <summary>
        /// Returns "错误 code msg" when either field is present, and the generic no-result text when
        /// both are absent.
        /// </summary>
        private static string ErrorText(JObject root)
        {
            var code = root["error_code"] == null ? "" : root["error_code"].ToString();
            var msg = root["error_msg"] == null ? "" : root["error_msg"].ToString();
            return code.Length == 0 && msg.Length == 0 ? "返回里没有识别结果"
                : "错误 " + code + " " + msg;
        }
    }

    /// <summary>
    /// 根据图片中的长直线粗略判断一块图片是不是表格。
    /// 判定规则（在最长边不超过 800 的缩略图上做、统一阈值）：
    ///   · 横向存在至少 2 条「跨图片 40% 以上」的连续深色线段；
    ///   · 或纵向存在至少 2 条这样的线段。
    /// </summary>
    public static class OcrTableDetector
    {
        /// <summary>
        /// Images are scaled down so the longer side is at most 800 pixels; smaller images are
        /// never enlarged.
        /// </summary>
        private const int MaxSide = 800;
        private const int DarkThreshold = 150;      // 灰度阈值
        private const double MinLineRatio = 0.4;    // 线段长度 = 跨图片的 40%

        /// <summary>
        /// Shrinks the image, rejects results smaller than 20 pixels on a side, binarizes, then
        /// counts horizontal and vertical line groups. Any exception makes the answer false.
        /// </summary>
        public static bool LooksLikeTable(Image img)
        {
            if (img == null)
                return false;
            try
            {
                using (var bmp = Shrink(img))
                {
                    var w = bmp.Width;
                    var h = bmp.Height;
                    if (w < 20 || h < 20)
                        return false;
                    var dark = Binarize(bmp, w, h);
                    var hLines = CountLines(dark, w, h, true);
                    var vLines = CountLines(dark, w, h, false);
                    return hLines >= 2 || vLines >= 2;
                }
            }
            catch
            {
                return false;
            }
        }

        private static Bitmap Shrink(Image img)
        {
            var srcW = img.Width;
            var srcH = img.Height;
            // For example, 1600×1200 gets scale 0.5 and becomes 800×600, while 400×300 keeps scale
            // 1.0.
            var scale = Math.Min(1.0, MaxSide / (double)Math.Max(srcW, srcH));
            var w = Math.Max(1, (int)Math.Round(srcW * scale));
            var h = Math.Max(1, (int)Math.Round(srcH * scale));
            // The fixed 24bpp format is what lets Binarize read 3 bytes per pixel. Clearing to
            // white first makes transparent areas count as background.
            var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(img, 0, 0, w, h);
            }
            return bmp;
        }

        /// <summary>二值化：灰度暗于阈值的当作墨线，其余视为背景。只读 B、G、R 三字节。</summary>
        private static bool[,] Binarize(Bitmap bmp, int w, int h)
        {
            var dark = new bool[w, h];
            var rect = new Rectangle(0, 0, w, h);
            var data = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            try
            {
                // Rows are copied one stride at a time because the stride can include padding
                // beyond w×3 bytes.
                var buf = new byte[data.Stride];
                for (var y = 0; y < h; y++)
                {
                    System.Runtime.InteropServices.Marshal.Copy(
                        IntPtr.Add(data.Scan0, y * data.Stride), buf, 0, data.Stride);
                    for (var x = 0; x < w; x++)
                    {
                        var p = x * 3;
                        // Format24bppRgb stores bytes as B, G, R, so the weights are 11, 59 and
                        // 30. Pure red gives 255×30/100 = 76, which is dark; pure green gives
                        // exactly 150, which is not below the threshold.
                        var gray = (buf[p] * 11 + buf[p + 1] * 59 + buf[p + 2] * 30) / 100;
                        dark[x, y] = gray < DarkThreshold;
                    }
                }
            }
            finally
            {
                bmp.UnlockBits(data);
            }
            return dark;
        }

        /// <summary>
        /// 数出「长度达到阈值的连续深色线段」的条数，
        /// 相邻几行（列）连续出现的线段只计一次。
        /// 短段、噪点、文字笔画的长度都达不到 40%。
        /// </summary>
        private static int CountLines(bool[,] dark, int w, int h, bool horizontal)
        {
            // The run must cover 40% of the span, with a minimum of 2. A width of 800 needs a run
            // of 320 dark pixels in one row.
            var need = (int)((horizontal ? w : h) * MinLineRatio);
            if (need < 2)
                need = 2;
            var outer = horizontal ? h : w;
            var inner = horizontal ? w : h;
            var count = 0;
            // onSegment records whether the previous row qualified, so a border 3 pixels thick
            // across rows 10–12 counts once. Only the longest run in each row is checked, not
            // where it lies.
            var onSegment = false;
            for (var o = 0; o < outer; o++)
            {
                var run = 0;
                var best = 0;
                for (var i = 0; i < inner; i++)
                {
                    var isDark = horizontal ? dark[i, o] : dark[o, i];
                    if (isDark)
                    {
                        run++;
                        if (run > best)
                            best = run;
                    }
                    else
                    {
                        run = 0;
                    }
                }
                var has = best >= need;
                if (has && !onSegment)
                    count++;
                onSegment = has;
            }
            return count;
        }
    }


    /// <summary>
    /// A demo-page engine that is marked unavailable when constructed.
    /// </summary>
    public class YoudaoDemoOcr : AbstractOcr
    {
        public YoudaoDemoOcr()
        {
            isAvailable = false;

        }
        public override string doRecognize(Image pic, Progressor<string> progressWatcher)
        {
            try
            {
                byte[] picBytes = CommonHelper.ImgToBytes(pic);
                // The data-URI tail is URL-encoded together with the Base64 body and placed after
                // the literal "data"; lang is auto and company is empty.
                string param = "imgBase=data" + HttpUtility.UrlEncode(":image/jpeg;base64," + Convert.ToBase64String(picBytes)) +
                  "&lang=" + "auto" +
               "&company=";

                string strResult = CommonHelper.PostStrData("http://aidemo.youdao.com/ocrapi1", param, "",
                  "http://aidemo.youdao.com/ocrdemo");
                string output = "";

                var root = (JObject)JsonConvert.DeserializeObject(strResult);
                if (root != null)
                {
                    // Joins each entry of the reply's lines array with a trailing space. Any
                    // exception, such as a missing field, is logged and gives null.
                    foreach (var item in root["lines"])
                    {
                        output += item["words"].ToString() + " ";
                    }
                }

                return output;

            }
            catch (Exception e)
            {
                Log.getInstance().record("YoudaoDemo_OCR:" + e.Message + ":" + e.Source, Log.LEVEL.ERROR);
                return null;
            }


        }

        public override string getID()
        {
            return "g7wBERW2";
        }

        public override string getName()
        {
            return "有道演示OCR";
        }
    }

    public class YoudaoRealOcr : AbstractOcr
    {
        public YoudaoRealOcr()
        {

        }
        /// <summary>
        /// Checks a key and secret taken as arguments, not the saved settings. LastError is reset
        /// first, and blank values fail before any request. Success means errorCode is exactly "0";
        /// an exception is logged and gives false with LastError left empty.
        /// </summary>
        public static bool testAvailability(string key, string secret)
        {
            LastError = "";
            if (key == null || secret == null || key.Trim().Length == 0 || secret.Trim().Length == 0)
            {
                LastError = "请填写应用 ID 和应用密钥";
                return false;
            }
            try
            {
                using (Bitmap testPic = new Bitmap(200, 60))
                {
                    using (Graphics g = Graphics.FromImage(testPic))
                    {
                        // A blank white 200×60 bitmap is sent, so the call only needs a success
                        // code back, not any recognized text.
                        g.Clear(System.Drawing.Color.White);

                    }
                    var paramDic = BuildParams(key, secret, testPic);
                    var resTest = (JObject)JsonConvert.DeserializeObject(Post("https://openapi.youdao.com/ocrapi", paramDic));
                    if (resTest == null || resTest["errorCode"] == null)
                    {
                        LastError = "返回内容无法解析";
                        return false;
                    }
                    var errorCode = resTest["errorCode"].ToString();
                    if (errorCode == "0")
                        return true;
                    LastError = "错误码 " + errorCode;
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.getInstance().record("YoudaoReal_OCR test:" + e.Message + ":" + e.Source, Log.LEVEL.ERROR);
                return false;
            }
        }

        /// <summary>
        /// 按给定的接口地址（url）发一次请求，拿到原始 JSON。
        /// errorMsg 返回具体原因（没有 ID、接口报错、无法解析），界面上才知道该怎么改。
        /// </summary>
        public static string PostApi(Image pic, string url, out string error)
        {
            // The text-recognition form: image in "img", no type field.
            return PostApi(pic, url, out error, "img", false);
        }

        /// <summary>
        /// POST 到给定的接口地址，取 JSON 原文。
        /// imageParam / withType 对应不同接口的字段名：
        ///   · 文字：img，不带 type；
        ///   · 表格识别：q，带 type=1。
        /// </summary>
        public static string PostApi(Image pic, string url, out string error,
            string imageParam, bool withType)
        {
            error = "";
            // Reads the saved credentials from OcrSettings, so results follow what was last saved,
            // not what is in the dialog.
            var APP_KEY = OcrSettings.YoudaoClientID;
            var APP_SECRET = OcrSettings.YoudaoClientSecret;
            if (APP_KEY.Trim().Length == 0 || APP_SECRET.Trim().Length == 0)
            {
                error = "没有填写有道应用 ID / 密钥";
                return null;
            }
            try
            {
                var paramDic = BuildParams(APP_KEY, APP_SECRET, pic, imageParam, withType);
                var response = Post(url, paramDic);
                // The reply is parsed only to reject non-object JSON; errorCode is not checked
                // here, and the raw text is returned.
                var root = JsonConvert.DeserializeObject(response) as JObject;
                if (root == null)
                {
                    error = "返回内容无法解析";
                    return null;
                }
                // 各接口的错误判断不一样，这里不替调用方下结论，只返回原文，
                // 由调用方对照报错码处理。
                return response;
            }
            catch (Exception e)
            {
                error = e.Message;
                Log.getInstance().record("YoudaoReal_OCR PostApi:" + e.Message + ":" + e.Source, Log.LEVEL.ERROR);
                return null;
            }
        }

        private static Dictionary<string, string> BuildParams(string APP_KEY, string APP_SECRET, System.Drawing.Image pic)
        {
            return BuildParams(APP_KEY, APP_SECRET, pic, "img", false);
        }

        private static Dictionary<string, string> BuildParams(string APP_KEY, string APP_SECRET, System.Drawing.Image pic,
            string imageParam, bool withType)
        {
            var paramsDic = new Dictionary<string, string>();
            // The salt is the millisecond part of the current time, a value from 0 to 999, sent as
            // text.
            var salt = System.DateTime.Now.Millisecond.ToString();
            var imgBase64 = Convert.ToBase64String(CommonHelper.ImgToOcrBytes(pic) ?? CommonHelper.ImgToBytes(pic));
            paramsDic.Add("detectType", "10012");
            paramsDic.Add("imageType", "1");
            paramsDic.Add("langType", "auto");
            paramsDic.Add("docType", "json");
            paramsDic.Add("signType", "v3");
            paramsDic.Add("angle", "1");
            if (withType)
                paramsDic.Add("type", "1");
            // The value is URL-encoded here because Post joins keys and values without any
            // encoding.
            paramsDic.Add(imageParam, HttpUtility.UrlEncode(imgBase64));
            // curtime is whole seconds since the Unix epoch in UTC.
            var millisTime = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            var curtime = Convert.ToString((long)millisTime / 1000);
            paramsDic.Add("curtime", curtime);
            // The signature input is appKey + Truncate(raw Base64, before URL encoding) + salt +
            // curtime + secret, hashed with SHA-256 into hex.
            var signStr = APP_KEY + Truncate(imgBase64) + salt + curtime + APP_SECRET;
            string sign = ComputeHash(signStr, new System.Security.Cryptography.SHA256CryptoServiceProvider());
            paramsDic.Add("appKey", APP_KEY);
            paramsDic.Add("salt", salt);
            paramsDic.Add("sign", sign);

            return paramsDic;
        }
        // 最近一次检测的错误原因
        public static string LastError = "";
        /// <summary>
        /// Clears LastLines first so it holds only this call's lines. Text is joined with spaces. A
        /// reply without Result returns "", and any exception is logged and returns null.
        /// </summary>
        public override string doRecognize(Image pic, Progressor<string> progressWatcher)
        {
            // 从设置界面取应用 ID / 密钥
            var APP_KEY = OcrSettings.YoudaoClientID;
            var APP_SECRET = OcrSettings.YoudaoClientSecret;
            var output = "";
            try
            {
                LastLines.Clear();
                var paramDic = BuildParams(APP_KEY, APP_SECRET, pic);
                var res = Post("https://openapi.youdao.com/ocrapi", paramDic);
                var resOcr = (JObject)JsonConvert.DeserializeObject(res);
                if (resOcr != null && resOcr["Result"] != null)
                {
                    foreach (var item in resOcr["Result"]["regions"])
                        foreach (var line in item["lines"])
                        {
                            output += line["text"].ToString() + " ";
                            var objLine = new OcrLine();
                            objLine.Text = line["text"] == null ? "" : line["text"].ToString();
                            SetBox(objLine, line["boundingBox"]);
                            LastLines.Add(objLine);
                        }
                }
                return output;
            }

            catch (Exception e)
            {
                Log.getInstance().record("YoudaoReal_OCR:" + e.Message + ":" + e.Source, Log.LEVEL.ERROR);
                return null;
            }
        }

        /// <summary>
        /// 有道返回的 boundingBox 是四个角的坐标（x1,y1,x2,y2,x3,y3,x4,y4），
        /// 统一取四个角坐标的外接矩形。
        /// </summary>
        private static void SetBox(OcrLine line, Newtonsoft.Json.Linq.JToken boxToken)
        {
            // Needs at least eight comma-separated parts and uses the first eight. Any non-integer
            // part leaves the line's bounds unchanged.
            if (boxToken == null)
                return;
            var texts = boxToken.ToString().Split(',');
            if (texts.Length < 8)
                return;
            var nums = new int[8];
            for (var i = 0; i < 8; i++)
                if (!int.TryParse(texts[i].Trim(), out nums[i]))
                    return;
            var minX = Math.Min(Math.Min(nums[0], nums[2]), Math.Min(nums[4], nums[6]));
            var maxX = Math.Max(Math.Max(nums[0], nums[2]), Math.Max(nums[4], nums[6]));
            var minY = Math.Min(Math.Min(nums[1], nums[3]), Math.Min(nums[5], nums[7]));
            var maxY = Math.Max(Math.Max(nums[1], nums[3]), Math.Max(nums[5], nums[7]));
            line.Left = minX;
            line.Top = minY;
            line.Width = maxX - minX;
            line.Height = maxY - minY;
        }
        /// <summary>
        /// Hashes the UTF-8 bytes and removes the dashes from BitConverter's uppercase hex, so the
        /// bytes AB 01 become "AB01".
        /// </summary>
        protected static string ComputeHash(string input, System.Security.Cryptography.HashAlgorithm algorithm)
        {
            byte[] hashedBytes = algorithm.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));
            return BitConverter.ToString(hashedBytes).Replace("-", "");
        }
        /// <summary>
        /// A string longer than 20 characters becomes its first 10 characters, its length, then its
        /// last 10. A 30-character input gives first10 + "30" + last10. Shorter input is returned
        /// as is, and null as null.
        /// </summary>
        protected static string Truncate(string q)
        {
            if (q == null)
            {
                return null;
            }

            int len = q.Length;
            if (len > 20)
            {
                return q.Substring(0, 10) + len + q.Substring(len - 10, 10);
            }

            return q;
        }
        /// <summary>
        /// Joins the pairs with "&amp;" in dictionary order, sends them as UTF-8 form data to the
        /// mapped URL, and reads the reply as UTF-8. Request failures surface as exceptions for the
        /// callers to catch.
        /// </summary>
        protected static string Post(string url, Dictionary<string, string> dic)
        {
            var result = "";

            var req = (HttpWebRequest)WebRequest.Create(CommonHelper.MapUrl(url));
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            //拼接POST请求中的数据
            var builder = new StringBuilder();
            var i = 0;
            foreach (var item in dic)
            {
                if (i > 0)
                    builder.Append("&");
                builder.AppendFormat("{0}={1}", item.Key, item.Value);
                i++;
            }
            var data = Encoding.UTF8.GetBytes(builder.ToString());
            req.ContentLength = data.Length;
            using (var _stream = req.GetRequestStream())
            {
                _stream.Write(data, 0, data.Length);
                _stream.Close();
            }

            using (var sr = new System.IO.StreamReader(((HttpWebResponse)req.GetResponse()).GetResponseStream(), System.Text.Encoding.UTF8))
            {
                result = sr.ReadToEnd();
            }

            return result;
        }
        public override string getID()
        {
            return "xxYEU2Li";
        }

        public override string getName()
        {
            return "有道OCR";
        }
    }

    /// <summary>
    /// Engine contract; because it extends IComparable, every implementation must also provide
    /// CompareTo.
    /// </summary>
    public interface InterfaceOcr : IComparable
    {

        bool isAvailable { get; set; }
        string getID();

        string getName();



        /// <summary>
        /// 图片识别，可能比较慢可能新开线程，用progressWatcher表示进度
        /// </summary>
        /// <param name="pic"></param>
        /// <param name="progressWatcher"></param>
        /// <returns></returns>
        string recognize(Image pic, Progressor<string> progressWatcher);

        /// <summary>
        /// 优先级越大越好
        /// </summary>
        /// <returns>返回OCR自身的优先级，0最低</returns>
        int getPriority();
        /// <summary>
        /// 设置OCR自身的优先级
        /// </summary>
        /// <param name="priority"></param>
        void setPriority(int priority);
    }

}
