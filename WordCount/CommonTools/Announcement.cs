using System.Collections.Generic;

namespace CommonTools
{
    // 一条公告：各字段都不为 null
    public class Announcement
    {
        public string Title = "";
        public string Body = "";
        public string LinkUrl = "";
        public string LinkText = "";
    }

    // 一次公告拉取的结果：Rev 随公告内容变化
    public class AnnouncementResult
    {
        public bool Ok;
        public string Rev = "";
        public List<Announcement> Items = new List<Announcement>();
    }
}
