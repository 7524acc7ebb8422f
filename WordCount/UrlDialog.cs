/*
 * Tries to open a web address and falls back to a modal dialog when that fails. OpenOrShow calls
 * UrlOpener.TryOpen first and logs the result. Only on failure does it show a UrlDialog holding
 * the address and the failure reason. Render copies the fixed url and the changeable reason into
 * the controls, once at build time and again after each failed retry. Copying briefly turns the
 * copy button into a confirmation driven by a one-shot timer. A successful retry closes the
 * dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CommonTools;

namespace WordCount {
    /// <summary>
    /// 打不开浏览器时的兜底：显示可复制的网址 + 「复制链接」/「重试打开」。
    /// 用普通 Form（而非 MsgBox）——需要复制、重试等交互，MsgBox 只有固定几种按钮组合。
    /// </summary>
    public class UrlDialog : Form {
        /// <summary>
        /// Every control width is W - 48, which leaves a 24-pixel margin on each side, and the
        /// close button's x position is taken from W as well.
        /// </summary>
        const int W = 520;

        readonly string url;
        /// <summary>
        /// Not readonly because Retry replaces it with the latest failure text before re-rendering.
        /// </summary>
        string reason;

        readonly Font bodyFont = new Font("微软雅黑", 10f);
        readonly Font hintFont = new Font("微软雅黑", 9f);

        TextBox urlBox;
        Label reasonLbl;
        Button copyBtn, retryBtn, closeBtn;
        /// <summary>
        /// Holds a timer only while the "copied" state is showing; both the Tick handler and
        /// Dispose set it back to null.
        /// </summary>
        System.Windows.Forms.Timer copiedTimer;

        public UrlDialog(string url, string reason) {
            // Null inputs become empty strings, so Render can use url.Length and reason.Length
            // without checks.
            this.url = url ?? "";
            this.reason = reason ?? "";
            Text = "打开官网";
            Font = bodyFont;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(W, 196);
            BuildUi();
        }

        void BuildUi() {
            Label hint = new Label();
            hint.Font = bodyFont;
            hint.AutoSize = false;
            hint.Location = new Point(24, 18);
            hint.Size = new Size(W - 48, 40);
            hint.Text = "无法自动打开浏览器。请复制下面的网址，粘贴到浏览器地址栏访问：";

            urlBox = new TextBox();
            urlBox.Font = bodyFont;
            urlBox.ReadOnly = true;
            urlBox.BackColor = Color.White;
            urlBox.BorderStyle = BorderStyle.FixedSingle;
            urlBox.Location = new Point(24, 62);
            urlBox.Size = new Size(W - 48, 28);

            reasonLbl = new Label();
            reasonLbl.Font = hintFont;
            reasonLbl.ForeColor = HintColor;
            reasonLbl.AutoSize = false;
            reasonLbl.Location = new Point(24, 96);
            reasonLbl.Size = new Size(W - 48, 20);

            copyBtn = MakeButton("复制链接", 24, 130, 120);
            copyBtn.Click += delegate { CopyUrl(); };

            retryBtn = MakeButton("重试打开", 156, 130, 120);
            retryBtn.Click += delegate { Retry(); };

            // 520 - 24 - 90 = 406, so the button's right edge sits 24 pixels from the border,
            // matching the left margin.
            closeBtn = MakeButton("关闭", W - 24 - 90, 130, 90);
            // A button with DialogResult set closes the modal dialog without a click handler, and
            // as CancelButton it also answers the Esc key.
            closeBtn.DialogResult = DialogResult.Cancel;

            Controls.Add(hint);
            Controls.Add(urlBox);
            Controls.Add(reasonLbl);
            Controls.Add(copyBtn);
            Controls.Add(retryBtn);
            Controls.Add(closeBtn);

            CancelButton = closeBtn;
            // Render writes into urlBox and reasonLbl, so it has to run after both are created.
            Render();
        }

        Button MakeButton(string text, int x, int y, int w) {
            Button b = new Button();
            b.Text = text;
            b.Font = bodyFont;
            b.Location = new Point(x, y);
            b.Size = new Size(w, 32);
            return b;
        }

        void Render() {
            urlBox.Text = url;
            // 选中整段，对话框一打开用户按一下 Ctrl+C 就能复制
            urlBox.SelectionStart = 0;
            urlBox.SelectionLength = url.Length;
            urlBox.Focus();
            // An empty reason leaves the label blank instead of showing the prefix on its own.
            reasonLbl.Text = reason.Length > 0 ? "原因：" + reason : "";
        }

        void CopyUrl() {
            try {
                Clipboard.SetText(url);
            } catch (Exception ex) {
                Log.getInstance().record("写入剪贴板失败：" + ex.Message, Log.LEVEL.ERROR);
                MsgBox.Show("复制失败，请用鼠标选中上面的网址后按 Ctrl+C。");
                return;
            }
            copyBtn.Text = "已复制";
            // The button stays disabled for the 1500 ms confirmation, so a second click cannot
            // start another timer while one is pending.
            copyBtn.Enabled = false;
            copiedTimer = new System.Windows.Forms.Timer();
            copiedTimer.Interval = 1500;
            // The timer stops and disposes itself and clears the field before the button text is
            // restored, so each copy uses exactly one tick.
            copiedTimer.Tick += delegate {
                copiedTimer.Stop();
                copiedTimer.Dispose();
                copiedTimer = null;
                copyBtn.Text = "复制链接";
                copyBtn.Enabled = true;
            };
            copiedTimer.Start();
        }

        void Retry() {
            String way, why;
            if (CommonTools.UrlOpener.TryOpen(url, out way, out why)) {
                Close();
                return;
            }
            // The new failure reason replaces the old one, and Render refreshes the label and
            // selects the url again.
            reason = why;
            Render();
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (copiedTimer != null) { copiedTimer.Stop(); copiedTimer.Dispose(); copiedTimer = null; }
                bodyFont.Dispose();
                hintFont.Dispose();
            }
            base.Dispose(disposing);
        }

        static readonly Color HintColor = Color.FromArgb(110, 110, 110);

        /// <summary>打开官网的统一入口：先试系统调用，失败就弹这个对话框兜底。</summary>
        public static void OpenOrShow(string url) {
            String way, why;
            if (CommonTools.UrlOpener.TryOpen(url, out way, out why)) {
                // 系统默认浏览器没打开、退回其他浏览器成功的情况值得记一笔，便于事后排查
                if (way != "系统关联") {
                    Log.getInstance().record("系统默认浏览器打不开网址，已改用 " + way + " 打开：" + url, Log.LEVEL.WARNING);
                }
                return;
            }
            Log.getInstance().record("打开网址失败：" + url + " " + why, Log.LEVEL.ERROR);
            // The using block disposes the dialog after the modal loop returns, and the Dispose
            // override also releases the fonts and any pending timer.
            using (UrlDialog dlg = new UrlDialog(url, why)) {
                dlg.ShowDialog();
            }
        }
    }
}
