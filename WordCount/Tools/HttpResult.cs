namespace WordCount.Tools
{
    /// <summary>一次 GET 请求的结果：页面内容与服务器下发的 Cookie。</summary>
    public class HttpResult
    {
        public string Html = "";
        public string Cookie = "";
    }
}
