/*
 * Exercises the account panel, licence service, announcement bar, update manager and URL opener,
 * reaching private controls through reflection. Tests that need the network scope a StandInServer
 * to a using block. Two of them point the server at a fresh temp data directory holding the files
 * Vendor reads: announcements.json, version_std.txt and updates/. Tests that depend on being
 * logged out call Logout first. The update dialog hook and PATH are swapped for a test and
 * restored in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CommonTools;
using Xunit;

namespace WordCount.Tests
{
    public class AccountTests
    {
        /// <summary>
        /// Reads a private instance field by name. A wrong name makes GetField return null and the
        /// cast line throw NullReferenceException, so a renamed control fails the test here.
        /// </summary>
        private static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        private static string TempDir()
        {
            // A GUID-named directory keeps tests from sharing data files; updates/ is created
            // because GetFile.php looks for packages there.
            string dir = Path.Combine(Path.GetTempPath(), "wc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "updates"));
            return dir;
        }

        [Fact]
        public void LoginWithEmptyFieldKeepsPanelMessage()
        {
            LicenseService.Logout();
            using (Form form = new Form())
            {
                AccountPanel panel = new AccountPanel();
                form.Controls.Add(panel);
                form.Show();
                // Only the email is set, and the test expects the panel to stop with its own
                // message before any request because the other field is empty.
                Field<TextBox>(panel, "emailBox").Text = "user@example.com";
                Field<Button>(panel, "loginBtn").PerformClick();
                // Pumps messages for about 400 ms (20 × 20 ms), so any asynchronous login work
                // would have had time to change the label or the button before the asserts.
                for (int i = 0; i < 20; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                //没有发出请求：仍是面板自己的提示，登录按钮没有进入等待
                Assert.Equal("请填写邮箱和密码", Field<Label>(panel, "statusLbl").Text);
                Assert.True(Field<Button>(panel, "loginBtn").Enabled);
            }
        }

        [Fact]
        public void StandInRefusesLoginAndRefresh()
        {
            LicenseService.Logout();
            using (new StandInServer())
            {
                // Refuse answers with ok false and code login_refused; the asserts check that this
                // reaches LicenseResult and grants neither Pro nor Senior.
                LicenseResult r = LicenseService.Login("user@example.com", "secret");
                Assert.False(r.Ok);
                Assert.Equal("login_refused", r.Code);
                Assert.StartsWith("这是授权服务器的替身", r.Message);
                Assert.False(LicenseService.IsLoggedIn);
                Assert.False(LicenseService.HasPro());
                Assert.False(LicenseService.HasSenior());
                Assert.False(LicenseService.Refresh().Ok);
            }
        }

        [Fact]
        public void AnnouncementsReachBar()
        {
            string dir = TempDir(), file = Path.Combine(dir, "announcements.json");
            // The assert below expects this 40-character title to be longer than MaxTitleChars, so
            // it is cut and ends with an ellipsis.
            string longTitle = new string('公', 40);
            File.WriteAllText(file, "[{\"title\":\"" + longTitle + "\",\"body\":\"正文\"},{\"title\":\"第二条\"}]");
            using (StandInServer server = new StandInServer(dir))
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer())
            {
                ToolStripStatusLabel ad = new ToolStripStatusLabel();
                AnnouncementBar bar = new AnnouncementBar(ad, new ToolStripStatusLabel(), timer);
                AnnouncementResult r = LicenseService.FetchAnnouncements();
                Assert.True(bar.Apply(r));
                Assert.Equal(longTitle.Substring(0, AnnouncementBar.MaxTitleChars) + "…", ad.Text);
                // The second item has no link in the JSON, and the test expects LinkUrl to be an
                // empty string rather than null.
                Assert.Equal("", r.Items[1].LinkUrl);
                bar.Next();
                Assert.Equal("第二条", ad.Text);
                //内容没变（Rev 相同）：不重排，仍停在第二条
                Assert.False(bar.Apply(LicenseService.FetchAnnouncements()));
                Assert.Equal("第二条", ad.Text);
                bar.Next();
                // Next wraps from the last item back to the first, and the first is shown through
                // ShortTitle.
                Assert.Equal(AnnouncementBar.ShortTitle(longTitle), ad.Text);

                // Rewriting the file changes its SHA-1 prefix, so rev differs, Apply accepts the
                // new list and shows its first item.
                File.WriteAllText(file, "[{\"title\":\"新公告\"}]");
                Assert.True(bar.Apply(LicenseService.FetchAnnouncements()));
                Assert.Equal("新公告", ad.Text);

                // Once the server is stopped, the fetch must report failure rather than return the
                // old items.
                server.Stop();
                Assert.False(LicenseService.FetchAnnouncements().Ok);
            }
        }

        [Fact]
        public void CheckUpdateDownloadsNewerAndSaysNewest()
        {
            string dir = TempDir(), version = Path.Combine(dir, "version_std.txt");
            string zip = Path.Combine(dir, "updates", "ElmetecCount_Update.zip");
            using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (StreamWriter w = new StreamWriter(z.CreateEntry("elmetec_main.txt").Open()))
            {
                w.Write("exe=");        //清单说包里没有主程序：安装在写 .bat 之前中止，测试进程不会退出
            }
            // The test expects 1.10 to be newer than the 1.9 passed to init, which a plain string
            // comparison would get wrong because '1' sorts before '9' at the third character.
            File.WriteAllText(version, "1.10");
            List<string> shown = new List<string>();
            Func<string, string, bool, DialogResult> old = UpdateManager.ShowUpdateDialog;
            // The dialog is replaced by a recorder that answers Yes, so the update goes on to
            // download. shown is locked because messages may arrive from another thread.
            UpdateManager.ShowUpdateDialog = (msg, title, yesNo) =>
            {
                lock (shown) shown.Add(msg);
                return DialogResult.Yes;
            };
            try
            {
                using (new StandInServer(dir))
                {
                    UpdateManager.getInstance().init("1.9");
                    UpdateManager.getInstance().CheckUpdate(false);
                    // Waits up to 10 s (100 × 100 ms) for both the new-version prompt and the
                    // failure message.
                    for (int i = 0; i < 100 && shown.Count < 2; i++) Thread.Sleep(100);
                    Assert.StartsWith("发现新版本 v1.10", shown[0]);
                    Assert.StartsWith("更新失败", shown[1]);
                    string got = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ElmetecCount_Update.zip");
                    // The package is downloaded into the test's base directory and must match the
                    // file in updates/ byte for byte.
                    Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(got));

                    File.WriteAllText(version, "1.9");
                    // This check is asserted without waiting, so the newest-version message is
                    // expected to be shown synchronously, and the earlier download is expected to
                    // be gone.
                    UpdateManager.getInstance().CheckUpdate(false);
                    Assert.Equal("已经是最新版本 v1.9", shown[2]);
                    Assert.False(File.Exists(got));
                }
            }
            finally
            {
                UpdateManager.ShowUpdateDialog = old;
            }
        }

        [Fact]
        public void UrlOpenerFailsWithReasonWithoutBrowser()
        {
            //PATH 指向新建的空目录，使本机的启动器和浏览器都找不到
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", TempDir());
            try
            {
                string way, why;
                // The call returns false and gives its reason through why, which must begin with
                // the system-association reason.
                Assert.False(UrlOpener.TryOpen("https://www.update-server.example/register", out way, out why));
                Assert.StartsWith("系统关联：", why);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
