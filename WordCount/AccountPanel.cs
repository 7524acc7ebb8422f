/*
 * Shows an account tab that swaps between a login form and an account-details view in the same
 * area. Reload picks the view from LicenseService.IsLoggedIn and fills it. The constructor builds
 * both views and a shared status label, then calls Reload. Login and refresh run their
 * LicenseService call on a background thread and return through InvokeIfOpen. That callback calls
 * Reload first and then writes a result-specific status message. Logout confirms with the user,
 * calls LicenseService.Logout and reloads; the links and the renew button open LicenseService URLs
 * through UrlDialog.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using CommonTools;

namespace WordCount
{
    /// <summary>
    /// 「账号」标签页：登录 / 账号信息两套界面复用同一个页面区域，
    /// 登录状态由 CommonTools.LicenseService 持有。
    /// </summary>
    public class AccountPanel : Panel
    {
        /// <summary>
        /// Status colours: ErrorColor marks failed input, failed results and the expired state;
        /// HintColor is neutral; OkColor marks a valid pro licence.
        /// </summary>
        private static readonly Color ErrorColor = Color.FromArgb(200, 50, 50);
        private static readonly Color WarnColor = Color.FromArgb(190, 110, 0);       //能到账号页、但登录已失效的提示
        private static readonly Color HintColor = Color.FromArgb(110, 110, 110);
        private static readonly Color OkColor = Color.FromArgb(22, 140, 70);
        /// <summary>
        /// Both sub-panels and every centred label span this width, so changing it moves all
        /// centred titles.
        /// </summary>
        private const int W = 424;                                                   //账号页内容宽度

        /// <summary>
        /// The panel owns these fonts and every child control uses them, so they are disposed only
        /// in Dispose, after the controls are gone.
        /// </summary>
        private readonly Font titleFont = new Font("微软雅黑", 14F, FontStyle.Bold);
        private readonly Font bodyFont = new Font("微软雅黑", 10.5F);
        private readonly Font hintFont = new Font("微软雅黑", 9F);
        /// <summary>
        /// Both panels sit at (0,0) and overlap; Reload keeps exactly one of them visible.
        /// </summary>
        private readonly Panel loginPanel = new Panel();
        private readonly Panel infoPanel = new Panel();
        private Label statusLbl;                                                     //登录 / 账号页共用的底部状态提示，随用户说明高度调整位置
        private TextBox emailBox, passwordBox;
        private Button loginBtn;
        private LinkLabel registerLink, forgotLink;
        private Label accountValueLbl, productValueLbl, periodValueLbl, stateValueLbl, loginTierLbl, infoTierLbl;
        /// <summary>
        /// Four reusable labels for the tier description; ShowTierHints always takes exactly four
        /// strings to match this length.
        /// </summary>
        private readonly Label[] tierHintLbls = new Label[4];
        private Button refreshBtn, renewBtn, logoutBtn;

        public AccountPanel()
        {
            // The panels are built before statusLbl and Reload runs last, because Reload writes to
            // controls created by all three steps.
            Dock = DockStyle.Fill;
            BuildLogin();
            BuildInfo();
            // At y=402 the status label starts below the login panel (396 tall) and the info panel
            // (376 tall); ApplyTierHelp moves it when fewer hint lines are shown.
            statusLbl = new Label
            {
                Font = hintFont,
                AutoSize = false,
                Location = new Point(24, 402),
                Size = new Size(376, 46),
                TextAlign = ContentAlignment.TopLeft
            };
            Controls.Add(loginPanel);
            Controls.Add(infoPanel);
            Controls.Add(statusLbl);
            Reload();
        }

        /// <summary>
        /// AutoSize lets the label's width follow its text, so only the top-left corner is fixed.
        /// </summary>
        private Label MakeLabel(string text, int x, int y, Font font, Color color)
        {
            return new Label { Text = text, Font = font, ForeColor = color, AutoSize = true, Location = new Point(x, y) };
        }

        /// <summary>
        /// Spanning the full width W from x=0 is what lets MiddleCenter centre the text within the
        /// panel.
        /// </summary>
        private Label MakeCenteredLabel(string text, int y, Font font, Color color, int height)
        {
            return new Label
            {
                Text = text, Font = font, ForeColor = color, AutoSize = false,
                Location = new Point(0, y), Size = new Size(W, height), TextAlign = ContentAlignment.MiddleCenter
            };
        }

        //自绘灰色提示文字：用覆盖在输入框上的标签显示，点击提示文字即获得输入框焦点
        private void AddHint(TextBox box, string text)
        {
            // The hint is placed 5px inside the box and 10px narrower than it, so the box must
            // already have its final location and size when AddHint is called.
            Label hint = new Label
            {
                Text = text, Font = hintFont, ForeColor = Color.FromArgb(160, 160, 160), BackColor = Color.White,
                AutoSize = false,
                Location = new Point(box.Left + 5, box.Top + 5),
                Size = new Size(box.Width - 10, 17),
                TextAlign = ContentAlignment.MiddleLeft,
                Cursor = Cursors.IBeam
            };
            // The label covers the box and would otherwise take the click, so the click is
            // forwarded as focus.
            hint.Click += delegate
            {
                box.Focus();
            };
            // Text changes, Enter and Leave all recompute visibility, so the hint hides as soon as
            // the box gets focus, even while it is still empty.
            box.TextChanged += delegate
            {
                UpdateHint(box, hint);
            };
            box.Enter += delegate
            {
                UpdateHint(box, hint);
            };
            box.Leave += delegate
            {
                UpdateHint(box, hint);
            };
            // The hint goes into loginPanel and uses the box's coordinates, so AddHint only works
            // for boxes that are themselves on loginPanel.
            loginPanel.Controls.Add(hint);
            hint.BringToFront();       //盖在输入框之上
            // Sets the starting visibility for the box's current text.
            UpdateHint(box, hint);
        }

        private static void UpdateHint(TextBox box, Label hint)
        {
            // The hint is shown only when the box is empty and unfocused. For example, clearing
            // the text while typing keeps it hidden until Leave.
            hint.Visible = box.Text.Length == 0 && !box.Focused;
        }

        //登录界面：顶部大字「登录账号」+ 输入框 + 注册 / 忘记密码
        private void BuildLogin()
        {
            loginPanel.Location = new Point(0, 0);
            loginPanel.Size = new Size(W, 396);
            loginPanel.Controls.Add(MakeCenteredLabel("登录账号", 10, titleFont, Color.Black, 30));

            // Boxes start at x=62 and are 300 wide, so they end at 362 and leave 62px on each side
            // of the 424-wide panel, centring them.
            emailBox = new TextBox { Font = bodyFont, Location = new Point(62, 58), Size = new Size(300, 27) };
            loginPanel.Controls.Add(emailBox);
            AddHint(emailBox, "邮箱地址");

            passwordBox = new TextBox { Font = bodyFont, Location = new Point(62, 106), Size = new Size(300, 27), PasswordChar = '●' };
            loginPanel.Controls.Add(passwordBox);
            AddHint(passwordBox, "密码");

            loginBtn = new Button { Text = "登录", Font = bodyFont, Location = new Point(62, 156), Size = new Size(300, 38), UseVisualStyleBackColor = true };
            loginBtn.Click += loginBtn_Click;
            loginPanel.Controls.Add(loginBtn);

            //「注册 / 忘记密码」用 FlowLayoutPanel 按子控件自身宽度排布，保证两个链接整体水平居中（不写死左边距）
            FlowLayoutPanel linkRow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Location = new Point(0, 208),
                Margin = Padding.Empty
            };
            // Each link asks LicenseService for its URL at click time rather than storing one.
            registerLink = new LinkLabel { Text = "注册账号", Font = bodyFont, AutoSize = true };
            registerLink.LinkClicked += delegate
            {
                OpenUrl(LicenseService.RegisterUrl());
            };
            linkRow.Controls.Add(registerLink);
            // The 32px left margin is the gap between the two links inside the flow row.
            forgotLink = new LinkLabel { Text = "忘记密码？", Font = bodyFont, AutoSize = true, Margin = new Padding(32, 0, 0, 0) };
            forgotLink.LinkClicked += delegate
            {
                OpenUrl(LicenseService.ForgotUrl());
            };
            linkRow.Controls.Add(forgotLink);
            loginPanel.Controls.Add(linkRow);
            // Recentres the row on every layout pass; Math.Max keeps it at 0 if the row is ever
            // wider than the panel. For example, a 180px row gives (424 - 180) / 2 = 122.
            loginPanel.Layout += delegate
            {
                linkRow.Left = Math.Max(0, (loginPanel.ClientSize.Width - linkRow.Width) / 2);
            };

            //分割线
            Panel divider = new Panel { BackColor = Color.FromArgb(225, 225, 225), Location = new Point(62, 240), Size = new Size(300, 1) };
            loginPanel.Controls.Add(divider);

            //版本说明区：顶部一行「您正在使用：xxx」+ 下面的说明列表
            loginTierLbl = MakeCenteredLabel("", 250, titleFont, Color.Black, 34);
            loginPanel.Controls.Add(loginTierLbl);
            // These starting texts and their 26px spacing match the free-tier branch of
            // ApplyTierHelp, which rewrites them on every logged-out Reload.
            tierHintLbls[0] = MakeLabel("· 免费使用", 62, 296, bodyFont, HintColor);
            tierHintLbls[1] = MakeLabel("· 免注册，免登录，打开即用", 62, 322, bodyFont, HintColor);
            tierHintLbls[2] = MakeLabel("· 不限次数与文件数量（文档中的图片不计入）", 62, 348, bodyFont, HintColor);
            tierHintLbls[3] = MakeLabel("· 如需要专业版服务，请注册账号", 62, 374, bodyFont, HintColor);
            for (int i = 0; i < tierHintLbls.Length; i++)
            {
                loginPanel.Controls.Add(tierHintLbls[i]);
            }

            //常见交互：在密码框按回车就触发登录；邮箱框按回车聚焦到密码框
            passwordBox.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Return starts a login only while the button is enabled, so a request already in
                // flight is not sent twice.
                if (e.KeyCode == Keys.Return && loginBtn.Enabled)
                {
                    loginBtn_Click(s, EventArgs.Empty);
                }
            };
            emailBox.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                {
                    passwordBox.Focus();
                }
            };
        }

        //账号信息界面：标题 + 字段列表 + 底部三个按钮
        private void BuildInfo()
        {
            // Starts hidden; Reload decides which panel is visible.
            infoPanel.Location = new Point(0, 0);
            infoPanel.Size = new Size(W, 376);
            infoPanel.Visible = false;

            infoPanel.Controls.Add(MakeCenteredLabel("我的账号", 6, titleFont, Color.Black, 30));
            infoTierLbl = MakeCenteredLabel("", 38, bodyFont, Color.Black, 22);
            infoPanel.Controls.Add(infoTierLbl);

            //字段行：右对齐的字段名 + 紧跟其后的值
            int rowY = 64;
            string[] names = { "账\u3000\u3000号", "产\u3000\u3000品", "有效期至", "当前状态" };
            // Rows sit at y = 64, 100, 136 and 172 (36 apart). The 84-wide name labels end at
            // x=108, and the values start at 118.
            for (int i = 0; i < names.Length; i++)
            {
                Label nameLbl = new Label
                {
                    Text = names[i], Font = bodyFont, AutoSize = false, Size = new Size(84, 26),
                    TextAlign = ContentAlignment.MiddleRight, Location = new Point(24, rowY + i * 36)
                };
                infoPanel.Controls.Add(nameLbl);
            }
            // The value labels must use the same rowY + i*36 offsets as the name loop to stay on
            // their rows.
            accountValueLbl = MakeLabel("", 118, rowY, bodyFont, Color.Black);
            productValueLbl = MakeLabel("", 118, rowY + 36, bodyFont, Color.Black);
            periodValueLbl = MakeLabel("", 118, rowY + 72, bodyFont, Color.Black);
            stateValueLbl = MakeLabel("", 118, rowY + 108, bodyFont, Color.Black);
            infoPanel.Controls.Add(accountValueLbl);
            infoPanel.Controls.Add(productValueLbl);
            infoPanel.Controls.Add(periodValueLbl);
            infoPanel.Controls.Add(stateValueLbl);

            // Three 120-wide buttons at x = 24, 152 and 280 leave 8px gaps, and the last one ends
            // at 400.
            refreshBtn = MakeButton("刷新授权", 24, 216, 120, 34, refreshBtn_Click);
            renewBtn = MakeButton("前往官网续费", 152, 216, 120, 34, delegate
            {
                OpenUrl(LicenseService.RenewUrl());
            });
            logoutBtn = MakeButton("退出登录", 280, 216, 120, 34, logoutBtn_Click);
            infoPanel.Controls.Add(refreshBtn);
            infoPanel.Controls.Add(renewBtn);
            infoPanel.Controls.Add(logoutBtn);

            infoPanel.Controls.Add(MakeLabel("续费后在客户端点击「刷新授权」即可", 24, 258, hintFont, HintColor));
        }

        private Button MakeButton(string text, int x, int y, int w, int h, EventHandler onClick)
        {
            Button btn = new Button { Text = text, Font = bodyFont, Location = new Point(x, y), Size = new Size(w, h) };
            btn.Click += onClick;
            return btn;
        }

        /// <summary>按当前登录状态切换登录界面 / 账号信息界面（切换到本页时调用，也用来把上次的状态清干净）</summary>
        public void Reload()
        {
            // Exactly one panel is shown, chosen from this single read of the login state.
            bool loggedIn = LicenseService.IsLoggedIn;
            loginPanel.Visible = !loggedIn;
            infoPanel.Visible = loggedIn;
            if (loggedIn)
            {
                statusLbl.Location = new Point(24, 402);          //账号页没有版本说明区，回到原位
                infoTierLbl.Text = "您正在使用：" + TierText();
                accountValueLbl.Text = LicenseService.Email;
                // An empty Product is shown as "未购买" rather than left blank.
                productValueLbl.Text = LicenseService.Product.Length > 0 ? LicenseService.Product : "未购买";
                // With an expiry date the period shows the date, plus the plan in full-width
                // brackets if PlanText is non-empty; with no expiry it shows a dash.
                if (LicenseService.ExpireAt.Length > 0)
                {
                    periodValueLbl.Text = LicenseService.PlanText.Length > 0
                        ? LicenseService.ExpireDateText + "（" + LicenseService.PlanText + "）"
                        : LicenseService.ExpireDateText;
                }
                else
                {
                    periodValueLbl.Text = "—";
                }
                stateValueLbl.Text = StateText();
                // HasPro is tested first, so a valid pro licence is always green. Otherwise the
                // text is red if expired and black for any other state.
                stateValueLbl.ForeColor = LicenseService.HasPro() ? OkColor : (LicenseService.IsExpired ? ErrorColor : Color.Black);
            }
            else
            {
                loginTierLbl.Text = "您正在使用：" + TierText();
                // The password is cleared on every logged-out Reload, so no typed password
                // survives a logout or a return to this tab.
                passwordBox.Text = "";
                // ApplyTierHelp also moves statusLbl, which depends on how many hint lines are
                // visible.
                ApplyTierHelp();
                //本机有未到期的授权但登录已失效时，提示重新登录
                if (LicenseService.Status == "active" && !LicenseService.IsExpired)
                {
                    // This branch covers a local licence whose status is "active" and not expired
                    // while no one is logged in; the senior flag picks the wording.
                    bool senior = LicenseService.HasSenior();
                    ShowStatus("本机已有" + (senior ? "高级专业版" : "专业版") + "授权（有效期至 "
                        + LicenseService.ExpireDateText + "），但登录已失效。重新登录后"
                        + (senior ? "导出、复制与 OCR 接口" : "导出与复制功能") + "即可继续使用。", WarnColor);
                }
                else
                {
                    // Otherwise any status text left from an earlier action is cleared.
                    ShowStatus("", HintColor);
                }
            }
        }

        //按授权级别显示对应版本说明：未登录 / 标准版 4 条，专业版与高级专业版 2 条（说明区下移，状态提示上移）
        private void ApplyTierHelp()
        {
            // With pro, two lines are drawn at y = 348 and 374, and the empty third and fourth
            // labels are hidden. The status label moves up to 290 into the freed space. Without
            // pro, four lines fill y = 296 to 374 and the status label returns to 402.
            if (LicenseService.HasPro())
            {
                ShowTierHints(348, 62,
                    "· 已解锁：不限次数与文件数量，可导出、复制",
                    LicenseService.HasSenior() ? "· 已解锁：OCR 接口（文档与图片中的文字）" : "· 升级高级专业版可开启 OCR 接口",
                    "", "");
                statusLbl.Location = new Point(24, 290);
            }
            else
            {
                ShowTierHints(296, 62,
                    "· 免费使用",
                    "· 免注册，免登录，打开即用",
                    "· 不限次数与文件数量（文档中的图片不计入）",
                    "· 如需要专业版服务，请注册账号");
                statusLbl.Location = new Point(24, 402);
            }
        }

        private void ShowTierHints(int startY, int x, string a, string b, string c, string d)
        {
            string[] texts = { a, b, c, d };
            for (int i = 0; i < tierHintLbls.Length; i++)
            {
                // Each label i goes to startY + 26*i. For example, startY 348 places them at 348,
                // 374, 400 and 426, but labels with empty text are hidden.
                tierHintLbls[i].Location = new Point(x, startY + i * 26);
                tierHintLbls[i].Text = texts[i];
                tierHintLbls[i].Visible = texts[i].Length > 0;
            }
        }

        private static string TierText()
        {
            // The first match wins, so senior is checked before pro. For an expired licence, only
            // Plan "senior_year" gets the senior wording.
            if (LicenseService.HasSenior())
            {
                return "高级专业版";
            }
            if (LicenseService.HasPro())
            {
                return "专业版";
            }
            if (LicenseService.IsExpired)
            {
                return LicenseService.Plan == "senior_year" ? "高级专业版（已到期）" : "专业版（已到期）";
            }
            return "标准版";
        }

        private static string StateText()
        {
            if (LicenseService.HasSenior())
            {
                return "高级专业版 · 可导出、复制与 OCR 接口";
            }
            if (LicenseService.HasPro())
            {
                return "专业版 · 可导出与复制";
            }
            if (LicenseService.IsExpired)
            {
                return LicenseService.Plan == "senior_year" ? "高级专业版已到期，续费后恢复" : "专业版已到期，续费后恢复";
            }
            // An "active" status that none of the checks above accepted asks the user to refresh
            // instead of calling the account standard.
            if (LicenseService.Status == "active")
            {
                return "需要联网校验，请点「刷新授权」";
            }
            return "标准版 · 未开通专业版";
        }

        private void ShowStatus(string text, Color color)
        {
            statusLbl.Text = text;
            statusLbl.ForeColor = color;
        }

        private void loginBtn_Click(object sender, EventArgs e)
        {
            // The email is trimmed but the password is used exactly as typed.
            string email = emailBox.Text.Trim();
            string password = passwordBox.Text;
            // Empty fields are rejected locally, without a network call.
            if (email.Length == 0 || password.Length == 0)
            {
                ShowStatus("请填写邮箱和密码", ErrorColor);
                return;
            }
            // The button stays disabled and the cursor stays busy until the callback restores
            // them; the Return key handler also checks Enabled.
            loginBtn.Enabled = false;
            Cursor = Cursors.WaitCursor;
            ShowStatus("正在登录…", HintColor);
            //登录请求放到后台线程执行，避免阻塞界面
            new Thread(delegate()
            {
                // Runs on the worker thread and reads only the captured email and password
                // strings, not any control.
                LicenseResult r = LicenseService.Login(email, password);
                InvokeIfOpen(new Action(delegate()
                {
                    loginBtn.Enabled = true;
                    Cursor = Cursors.Default;
                    // Reload runs first because its logged-out branch overwrites the status label;
                    // messages set afterwards are the ones the user sees.
                    Reload();
                    if (!r.Ok)
                    {
                        ShowStatus(r.Message, ErrorColor);
                        // Only the "device_limit" code offers to open the account page, and only
                        // if the user answers Yes.
                        if (r.Code == "device_limit"
                            && MsgBox.Show(r.Message + "\n\n是否现在打开官网「我的账号」页面？",
                                "设备数量已达上限", MsgBox.MyButtons.YesNo, MsgBox.MyIcon.Question) == DialogResult.Yes)
                        {
                            OpenUrl(LicenseService.AccountUrl());
                        }
                        passwordBox.Focus();
                        passwordBox.SelectAll();
                        return;
                    }
                    //登录成功：有专业版直接切到账号信息界面，没有则说明原因
                    if (LicenseService.HasPro())
                    {
                        ShowStatus("", HintColor);
                        return;
                    }
                    // A successful login without pro explains why: expired gets a warning,
                    // anything else gets the standard-tier hint.
                    if (LicenseService.IsExpired)
                    {
                        ShowStatus("专业版已到期，续费后即可导出与复制。", WarnColor);
                        return;
                    }
                    ShowStatus("当前为标准版，在官网升级专业版后即可导出与复制。", HintColor);
                }));
            }) { IsBackground = true }.Start();
        }

        private void refreshBtn_Click(object sender, EventArgs e)
        {
            refreshBtn.Enabled = false;
            Cursor = Cursors.WaitCursor;
            ShowStatus("正在校验授权…", HintColor);
            new Thread(delegate()
            {
                LicenseResult r = LicenseService.Refresh();
                InvokeIfOpen(new Action(delegate()
                {
                    refreshBtn.Enabled = true;
                    Cursor = Cursors.Default;
                    // Reload first, as in login, so the verification message is not overwritten.
                    Reload();
                    if (!r.Ok)
                    {
                        ShowStatus(r.Message, ErrorColor);
                        return;
                    }
                    // Senior is checked before pro so that the more specific message is chosen.
                    if (LicenseService.HasSenior())
                    {
                        ShowStatus("校验完成，高级专业版授权有效。", OkColor);
                        return;
                    }
                    if (LicenseService.HasPro())
                    {
                        ShowStatus("校验完成，专业版授权有效。", OkColor);
                        return;
                    }
                    ShowStatus("校验完成，当前账号没有有效的专业版授权。", HintColor);
                }));
            }) { IsBackground = true }.Start();
        }

        //后台请求结束时回到界面线程；窗口已关闭（面板已释放）则不再更新界面
        private void InvokeIfOpen(Action action)
        {
            try
            {
                // Invoke blocks the worker until the delegate has run on the UI thread. If the
                // panel is already disposed, the resulting InvalidOperationException (or a
                // subclass) is swallowed; with IsDisposed false, it still propagates.
                Invoke(action);
            }
            catch (InvalidOperationException) when (IsDisposed)
            {
            }
        }

        private void logoutBtn_Click(object sender, EventArgs e)
        {
            // Any answer other than Yes cancels, and login state is left unchanged.
            if (MsgBox.Show("确定要退出登录吗？\n退出后导出 Excel、复制统计结果都将不可用。",
                "退出登录", MsgBox.MyButtons.YesNo, MsgBox.MyIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            LicenseService.Logout();
            // Reload switches to the login view and clears the status, so the logout message is
            // set afterwards.
            Reload();
            ShowStatus("已退出登录。", HintColor);
        }

        //打开链接（注册 / 续费 / 忘记密码 / 我的账号）
        private static void OpenUrl(string url)
        {
            UrlDialog.OpenOrShow(url);
        }

        protected override void Dispose(bool disposing)
        {
            // Fonts are released only on explicit disposal; base.Dispose then disposes the child
            // controls.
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
