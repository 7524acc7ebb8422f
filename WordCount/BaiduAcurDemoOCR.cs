/*
 * Recognizes text by posting the image to a web demo endpoint as a base64 JPEG data URL. It first
 * collects cookies from two pages and replays them with the post. The text fields of the
 * response's data.words_result array are joined, each followed by a space. Any failure is logged
 * and gives null. The engine starts unavailable.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Threading;
using System.Text;
using System.Web;
using WordCount.Tools;

namespace WordCount
{
    public class BaiduAcurDemoOcr : AbstractOcr
    {
        public BaiduAcurDemoOcr()
        {
            // Disabled from construction, so it stays off until something sets isAvailable to
            // true.
            isAvailable = false;
        }

        public override string doRecognize(System.Drawing.Image pic, Progressor<string> progressor)
        {
            try
            {
                string[] urls = new string[] {
                    "http://ai.baidu.com/tech/ocr/general",
                    "http://ai.baidu.com/index/seccode?action=show"
                };
                StringBuilder cookies = new StringBuilder();
                foreach (string url in urls)
                {
                    // Cookies from both pages go into one header value, separated by "; ".
                    cookies.Append(CommonHelper.GetHtmlContent(url, 0, null).Cookie).Append("; ");
                    // Waits 500 to 600 ms between the two page requests.
                    Thread.Sleep(500 + (int)(100 * new Random().NextDouble()));
                }
                byte[] bytes = CommonHelper.ImgToBytes(pic);
                // Only the part after "data" is URL-encoded, and the two together form the data
                // URL value. The type field names the API path the demo is asked to use.
                var postData = string.Concat("image=data", HttpUtility.UrlEncode(":image/jpeg;base64," + Convert.ToBase64String(bytes)), "&image_url&type=", HttpUtility.UrlEncode("http://aip.baidubce.com/rest/2.0/ocr/v1/accurate_basic"), "&detect_direction=false");

                // If the data or words_result key is missing, the indexing or cast throws, and the
                // catch below handles it.
                var wordsResult = (JArray)((JObject)JsonConvert.DeserializeObject(CommonHelper.PostStrData("https://ai.baidu.com/aidemo",
                    postData, cookies.ToString(), "http://ai.baidu.com/tech/ocr/general")))["data"]["words_result"];
                string result = "";
                for (int i = 0; i < wordsResult.Count; i++)
                {
                    // Every word is followed by a space, so a non-empty result ends with a
                    // trailing space.
                    result += ((JObject)wordsResult[i]).GetValue("words").ToString() + " ";
                }
                return result;
            }
            catch (Exception e)
            {
                // The error is logged with the exception message and source, and the method falls
                // through to return null.
                Log.getInstance().record("baiduDEMO_OCR:" + (e.Message) + ":" + (e.Source), Log.LEVEL.ERROR);
            }
            return null;
        }

        public override string getID()
        {
            return "yhiQHLrT";
        }

        public override string getName()
        {
            return "百度高精度演示OCR";
        }
    }
}
