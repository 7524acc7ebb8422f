/*
 * Shows a list of announcements in a status-bar label and rotates through them. Apply swaps in a
 * new list when its revision changes. Render shows the current item and turns the marquee timer on
 * only when there are two or more items. Next steps to the following item, wrapping back to the
 * first. The owner supplies the two labels and the timer, and index and rev are the state shared
 * across calls.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CommonTools
{
    // 公告栏：在主窗体状态栏里以走马灯方式轮播公告。
    public class AnnouncementBar
    {
        public const int MaxTitleChars = 36;

        private readonly ToolStripStatusLabel adLbl;
        private readonly ToolStripStatusLabel fileCountLabel;
        private readonly Timer marquee;

        private List<Announcement> items = new List<Announcement>();
        /// <summary>
        /// Position in items. The modulo in Render and Next keeps it in range, and Apply resets it
        /// to 0 whenever a new list arrives.
        /// </summary>
        private int index;
        private string rev = "";

        public AnnouncementBar(ToolStripStatusLabel adLbl, ToolStripStatusLabel fileCountLabel, Timer marquee)
        {
            this.adLbl = adLbl;
            this.fileCountLabel = fileCountLabel;
            this.marquee = marquee;
            ApplyLayout();
            Render();
        }

        public List<Announcement> Items => items;
        public int Index => items.Count == 0 ? 0 : index;

        // 公告栏撑开并靠右对齐，文件计数标签保持原宽度。
        public void ApplyLayout()
        {
            fileCountLabel.Spring = false;
            fileCountLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            adLbl.Spring = true;                                 // 公告栏撑开，从而整段贴右
            adLbl.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            adLbl.BackColor = fileCountLabel.BackColor;          // 与文件计数标签底色一致
        }

        // 仅公告内容真的变化时才重排，避免状态栏闪动；返回是否有变化。
        public bool Apply(AnnouncementResult r)
        {
            if (r == null || !r.Ok) return false;
            // Skips only when the revision matches and something is already shown, so an unchanged
            // revision with an empty list is applied again.
            if (r.Rev == rev && items.Count > 0) return false;   // 内容未变
            rev = r.Rev;
            items = r.Items ?? new List<Announcement>();
            index = 0;
            Render();
            return true;
        }

        public void Render()
        {
            if (items.Count == 0)
            {
                marquee.Enabled = false;
                adLbl.Text = "";
                adLbl.ToolTipText = "";
                adLbl.Visible = true;          // 公告栏作为状态栏刚需，始终占位
                adLbl.IsLink = false;
                return;
            }
            // Wraps an index left over from a longer list; for example, index 5 with 3 items shows
            // item 2.
            index = index % items.Count;
            adLbl.Visible = true;
            SetText(items[index]);
            marquee.Enabled = items.Count > 1;
        }

        public void Next()
        {
            if (items.Count == 0) return;
            index = (index + 1) % items.Count;
            SetText(items[index]);
        }

        private void SetText(Announcement a)
        {
            adLbl.Text = ShortTitle(a.Title);
            adLbl.ToolTipText = a.Title;          // 悬停显示完整标题
            adLbl.IsLink = true;
        }

        public static string ShortTitle(string title)
        {
            if (string.IsNullOrEmpty(title)) return "";
            // A 40-character title becomes its first 36 characters plus an ellipsis, while the
            // full title stays in the tooltip.
            return title.Length > MaxTitleChars ? title.Substring(0, MaxTitleChars) + "…" : title;
        }
    }
}
