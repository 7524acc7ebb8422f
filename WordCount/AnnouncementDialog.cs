/*
 * Shows a list of Announcement items one at a time in a fixed-size dialog. The constructor checks
 * the list, brings the starting index into range, builds the controls once and calls Render.
 * Previous and next go through Step, which wraps the index and re-renders. The link button opens
 * the current item's LinkUrl through UrlDialog, and the close button or Esc sets
 * DialogResult.Cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CommonTools;

namespace WordCount
{
    /// <summary>
    /// 公告弹窗：逐条展示公告，多条时支持「上一条」「下一条」循环切换（首条再点上一条回到末条）；
    /// 有附加链接的公告显示「查看详情」按钮。
    /// 正文用只读多行文本框展示，多余的文字靠滚动条看，不会撑大弹窗。
    /// </summary>
    public class AnnouncementDialog : Form
    {
        private static readonly Color HintColor = Color.FromArgb(110, 110, 110);
        private const int W = 520;

        private readonly List<Announcement> items;
        private int index;
        private Label titleLbl;
        private TextBox bodyBox;
        private Label posLbl;
        private Button prevBtn, nextBtn, linkBtn, closeBtn;
        private readonly Font titleFont = new Font("微软雅黑", 13F, FontStyle.Bold);
        private readonly Font bodyFont = new Font("微软雅黑", 10F);
        private readonly Font hintFont = new Font("微软雅黑", 9F);

        public AnnouncementDialog(List<Announcement> items, int index)
        {
            // At least one item is required, because the index is taken modulo Count and Render
            // reads items[index].
            if (items == null || items.Count == 0)
            {
                throw new ArgumentException("公告列表为空", "items");
            }
            this.items = items;
            // The double modulo maps any int, including a negative one, into range. For example,
            // with 3 items, -1 becomes (-1 + 3) % 3 = 2, and 7 becomes 1.
            this.index = ((index % items.Count) + items.Count) % items.Count;
            Text = "公告";
            Font = bodyFont;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(W, 366);
            BuildUi();
            Render();
        }

        private void BuildUi()
        {
            titleLbl = new Label
            {
                Font = titleFont,
                AutoSize = false,
                Location = new Point(24, 18),
                Size = new Size(472, 44)
            };

            bodyBox = new TextBox
            {
                Font = bodyFont,
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(24, 70),
                Size = new Size(472, 200)
            };

            posLbl = new Label
            {
                Font = hintFont,
                ForeColor = HintColor,
                AutoSize = true,
                Location = new Point(24, 278)
            };

            prevBtn = MakeButton("上一条", 24, 306, 86);
            prevBtn.Click += delegate
            {
                Step(-1);
            };
            nextBtn = MakeButton("下一条", 116, 306, 86);
            nextBtn.Click += delegate
            {
                Step(1);
            };

            linkBtn = MakeButton("查看详情", 252, 306, 150);
            linkBtn.Click += delegate
            {
                OpenCurrentLink();
            };

            closeBtn = MakeButton("关闭", 410, 306, 86);
            // Setting DialogResult on the button makes a click close a dialog shown with
            // ShowDialog.
            closeBtn.DialogResult = DialogResult.Cancel;

            Controls.Add(titleLbl);
            Controls.Add(bodyBox);
            Controls.Add(posLbl);
            Controls.Add(prevBtn);
            Controls.Add(nextBtn);
            Controls.Add(linkBtn);
            Controls.Add(closeBtn);
            CancelButton = closeBtn;        //Esc 关闭弹窗
        }

        private Button MakeButton(string text, int x, int y, int w)
        {
            return new Button { Text = text, Font = bodyFont, Location = new Point(x, y), Size = new Size(w, 32) };
        }

        private void Render()
        {
            Announcement cur = items[index];
            titleLbl.Text = cur.Title;
            bodyBox.Text = cur.Body;
            // An empty body is replaced with a placeholder; Body and the link fields are read with
            // .Length, so they are expected to be non-null.
            if (cur.Body.Length == 0)
            {
                bodyBox.Text = "（这条公告没有正文）";
            }
            bodyBox.SelectionStart = 0;          //切换条目时把光标放回开头
            bodyBox.SelectionLength = 0;

            // The position text and the navigation buttons appear only when there is more than one
            // item.
            bool multi = items.Count > 1;
            posLbl.Text = multi ? (index + 1) + " / " + items.Count : "";
            prevBtn.Visible = multi;
            nextBtn.Visible = multi;
            // The link button is shown only when the item has a URL, and its caption falls back to
            // "查看详情" when LinkText is empty.
            linkBtn.Visible = cur.LinkUrl.Length > 0;
            linkBtn.Text = cur.LinkText.Length > 0 ? cur.LinkText : "查看详情";
        }

        private void Step(int delta)
        {
            // Wraps in both directions. For example, with 3 items, index 0 with delta -1 gives 2,
            // and index 2 with +1 gives 0.
            index = ((index + delta) % items.Count + items.Count) % items.Count;
            Render();
        }

        private void OpenCurrentLink()
        {
            string url = items[index].LinkUrl;
            // An empty URL is ignored here as well as hidden by Render.
            if (url.Length == 0)
            {
                return;
            }
            UrlDialog.OpenOrShow(url);
        }

        protected override void Dispose(bool disposing)
        {
            // The dialog owns its three fonts and releases them only on explicit disposal.
            if (disposing)
            {
                titleFont.Dispose();
                bodyFont.Dispose();
                hintFont.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
