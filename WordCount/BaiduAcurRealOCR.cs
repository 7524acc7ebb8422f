/*
 * Calls the Baidu OCR REST API using an OAuth client-credentials access token kept in a static
 * field, so every instance shares it. The constructor, Token and doRecognize fetch a token from
 * the configured client ID and secret when none is held. A recognition error with code 110 or 111
 * clears the token, so a later call fetches a new one. The endpoint comes from settings and falls
 * back to accurate_basic when the setting is not one of the five known names. Recognition returns
 * the words joined by spaces and fills LastLines with boxes where the response has locations.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Web;
using WordCount.Tools;
using CommonTools;

namespace WordCount
{
    public class BaiduAcurRealOcr : AbstractOcr
    {
        /// <summary>
        /// Null means no token is held. Token also treats an empty string as missing, but
        /// doRecognize checks only for null.
        /// </summary>
        private static string accessToken;

        /// <summary>
        /// These five names are the only endpoints UrlFor accepts.
        /// </summary>
        public const string EndpointHighAccuracy = "accurate_basic";
        public const string EndpointStandard = "general_basic";
        public const string EndpointHighAccuracyBox = "accurate";
        public const string EndpointStandardBox = "general";
        public const string EndpointHandwriting = "handwriting";

        public BaiduAcurRealOcr()
        {
            getAccessToken();
        }

        //当前使用的识别接口通道，由设置决定。
        public static string CurrentEndpoint()
        {
            string endpoint = OcrSettings.BaiduEndpoint;
            // An empty or unknown setting makes UrlFor return null, so the high-accuracy endpoint
            // is used instead.
            if (UrlFor(endpoint) != null) return endpoint;
            return EndpointHighAccuracy;
        }

        //按通道拼出请求地址。
        public static string UrlFor(string endpoint)
        {
            if (endpoint == EndpointStandard || endpoint == EndpointHighAccuracy
                || endpoint == EndpointHighAccuracyBox || endpoint == EndpointStandardBox
                || endpoint == EndpointHandwriting)
            {
                return "https://aip.baidubce.com/rest/2.0/ocr/v1/" + endpoint;
            }
            return null;
        }

        public static string Token()
        {
            if (accessToken == null || accessToken.Length == 0) getAccessToken();
            return accessToken;
        }

        public static bool getAccessToken(string baiduClientID, string baiduClientSecret)
        {
            // LastError is reset on every attempt. Blank credentials skip the request, return
            // false, and leave both LastError empty and the current token unchanged.
            LastError = "";
            if (baiduClientID != null && !baiduClientID.Equals("") && baiduClientSecret != null && !baiduClientSecret.Equals(""))
            {
                try
                {
                    string path = "https://aip.baidubce.com/oauth/2.0/token";
                    using HttpClient client = new HttpClient();
                    List<KeyValuePair<string, string>> param = new List<KeyValuePair<string, string>>();
                    param.Add(new KeyValuePair<string, string>("grant_type", "client_credentials"));
                    param.Add(new KeyValuePair<string, string>("client_id", baiduClientID));
                    param.Add(new KeyValuePair<string, string>("client_secret", baiduClientSecret));
                    // Blocks on Result, which makes the fetch synchronous. The URL goes through
                    // CommonHelper.MapUrl before the post.
                    using var result = client.PostAsync(CommonHelper.MapUrl(path), new FormUrlEncodedContent(param)).Result;
                    string json = result.Content.ReadAsStringAsync().Result;
                    JObject obj = JsonConvert.DeserializeObject(json) as JObject;
                    if (obj == null)
                    {
                        accessToken = null;
                        LastError = "返回内容无法解析";
                        return false;
                    }
                    JToken token = obj["access_token"];
                    // A missing or blank access_token counts as failure. The reason is taken from
                    // error_description, then error, then error_msg, whichever is found first.
                    if (token == null || token.ToString().Trim().Length == 0)
                    {
                        accessToken = null;
                        JToken err = obj["error_description"];
                        if (err == null) err = obj["error"];
                        if (err == null) err = obj["error_msg"];
                        LastError = err == null ? "没有返回 access_token" : err.ToString();
                        CommonHelper.AddLog("百度OCR 获取 token 失败：" + LastError);
                        return false;
                    }
                    accessToken = token.ToString();
                    return true;
                }
                catch (Exception e)
                {
                    // Any exception, including a network failure, clears the token and keeps its
                    // message for the UI.
                    accessToken = null;
                    LastError = e.Message;
                    CommonHelper.AddLog("百度OCR 获取 token 异常：" + e.Message);
                }
            }
            return false;
        }

        public static bool getAccessToken()
        {
            return getAccessToken(OcrSettings.BaiduClientID, OcrSettings.BaiduClientSecret);
        }

        public override string doRecognize(System.Drawing.Image pic, Progressor<string> progressWatcher)
        {
            try
            {
                //每次识别前清掉上一次的文字框。
                LastLines.Clear();
                if (accessToken == null)
                {
                    getAccessToken();
                }
                // Sends nothing unless a token is held and the watcher has not asked to stop.
                if (accessToken != null && !progressWatcher.NeedStop)
                {
                    //先用压过的图片，压不出来就用原图。
                    byte[] bytes = CommonHelper.ImgToOcrBytes(pic) ?? CommonHelper.ImgToBytes(pic);
                    // The base64 text is URL-encoded here because the body below is built by hand,
                    // not by a form encoder.
                    string imgStr = HttpUtility.UrlEncode(Convert.ToBase64String(bytes));
                    string url = UrlFor(CurrentEndpoint());
                    List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
                    list.Add(new KeyValuePair<string, string>("access_token", accessToken));
                    list.Add(new KeyValuePair<string, string>("image", imgStr));
                    list.Add(new KeyValuePair<string, string>("language_type", "CHN_ENG"));
                    List<string> parameters = new List<string>();
                    foreach (KeyValuePair<string, string> pair in list)
                    {
                        parameters.Add(pair.Key + "=" + pair.Value);
                    }
                    // The body is built as key=value pairs joined by "&". The token and language
                    // values are added without encoding.
                    string result = HttpHelper.HttpPost(url, string.Join("&", parameters.ToArray()));
                    StringBuilder builder = new StringBuilder();

                    JObject obj = JsonConvert.DeserializeObject(result) as JObject;
                    if (obj == null)
                    {
                        Log.getInstance().record("BaiduReal_OCR:识别响应无法解析", Log.LEVEL.ERROR);
                        return null;
                    }
                    JToken words_result = obj["words_result"];
                    // A response without words_result is treated as an API error.
                    if (words_result == null)
                    {
                        //token 失效就清掉，下次会重新换。
                        string code = obj["error_code"] == null ? "" : obj["error_code"].ToString();
                        string msg = obj["error_msg"] == null ? "" : obj["error_msg"].ToString();
                        Log.getInstance().record("BaiduReal_OCR:识别失败 " + code + " " + msg, Log.LEVEL.ERROR);
                        // Only codes 110 and 111 drop the token. Any other error keeps it for the
                        // next call.
                        if (code == "110" || code == "111") accessToken = null;
                        return null;
                    }
                    foreach (JToken it in words_result)
                    {
                        builder.Append(it["words"].ToString() + " ");
                        JToken loc = it["location"];
                        // Items without a location add their text to the result but no box to
                        // LastLines.
                        if (loc != null)
                        {
                            OcrLine line = new OcrLine();
                            line.Text = it["words"] == null ? "" : it["words"].ToString();
                            line.Left = Int(loc, "left");
                            line.Top = Int(loc, "top");
                            line.Width = Int(loc, "width");
                            line.Height = Int(loc, "height");
                            LastLines.Add(line);
                        }
                    }
                    return builder.ToString();
                }
                else
                {
                    Log.getInstance().record("BaiduReal_OCR:获取accessToken失败", Log.LEVEL.ERROR);
                }
            }
            catch (Exception e)
            {
                Log.getInstance().record("BaiduReal_OCR:" + (e.Message) + ":" + (e.Source), Log.LEVEL.ERROR);
            }
            return null;
        }

        /// <summary>
        /// A missing or non-integer field reads as 0; for example, "12.5" fails int.TryParse and
        /// gives 0.
        /// </summary>
        private static int Int(JToken token, string name)
        {
            JToken t = token[name];
            if (t == null) return 0;
            int v;
            return int.TryParse(t.ToString(), out v) ? v : 0;
        }

        public override string getID()
        {
            return "KrI0oAWm";
        }

        public override string getName()
        {
            return "百度高精度OCR";
        }

        /// <summary>最近一次 token 出错的原因，给界面显示用。</summary>
        public static string LastError = "";
    }
}
