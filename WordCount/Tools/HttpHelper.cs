/*
 * Sends a form POST through CommonHelper.PostStrData, passing null for its last two arguments.
 */
namespace WordCount.Tools
{
    public static class HttpHelper
    {
        /// <summary>以表单方式 POST，返回响应文本；失败时返回空串。</summary>
        public static string HttpPost(string url, string formData)
        {
            return CommonHelper.PostStrData(url, formData, null, null);
        }
    }
}
