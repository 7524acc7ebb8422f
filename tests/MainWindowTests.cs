/*
 * Opens MainForm and OcrSettingsDialog in the test process and drives them through their
 * accessible fields and methods. The tests cover tab and column layout, sorting by header clicks,
 * the Pro check on copy and export, the tab-separated result text and its file, and settings that
 * round-trip through OcrSettings and the ini. CloseDialog shuts modal dialogs from a WinForms
 * timer, which lets a test capture their text while the action that opened them is blocked. The
 * file list is filled through the shared FileListModel singleton.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using CommonTools;
using WordCount.Tools;
using Xunit;

namespace WordCount.Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void MainWindowOpensWithListAndTabs()
        {
            string dir = FileListModelTests.MakeDir("a10.txt", "1", "a2.txt", "2");
            FileListModel model = FileListModelTests.EmptyModel();
            using (MainForm form = new MainForm())
            {
                form.Show();
                Application.DoEvents();
                Assert.Equal(new[] { "文件列表", "账号" }, form.tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
                Assert.Equal(10, form.fileList.Columns.Count);
                Assert.Equal("文件名", form.fileList.Columns[0].Text);

                //模型变化后列表刷新；点表头先升序再降序
                model.addItemToRoot(new CountObject(Path.Combine(dir, "a10.txt")));
                model.addItemToRoot(new CountObject(Path.Combine(dir, "a2.txt")));
                // The list view picks up the model's additions without any explicit refresh call.
                Assert.Equal(2, form.fileList.Items.Count);
                // Ascending puts a2.txt before a10.txt, the natural order also checked in
                // FileListModelTests.
                form.fileList_ColumnClick(null, new ColumnClickEventArgs(0));
                Assert.Equal(new[] { "a2.txt", "a10.txt" }, Rows(form));
                form.fileList_ColumnClick(null, new ColumnClickEventArgs(0));
                Assert.Equal(new[] { "a10.txt", "a2.txt" }, Rows(form));
            }
        }

        [Fact]
        public void CopyAndExportRefuseWithoutPro()
        {
            // Precondition: no Pro rights are active, otherwise copy and export would not show the
            // refusal.
            Assert.False(LicenseService.HasPro());
            using (MainForm form = new MainForm())
            {
                form.Show();
                // The refusal comes as a modal dialog, so CloseDialog closes it and returns its
                // text.
                Assert.Contains("需要专业版", CloseDialog(form, () => form.copyItem.PerformClick()));
                Assert.Contains("需要专业版", CloseDialog(form, () => form.exportItem.PerformClick()));
            }
        }

        [Fact]
        public void ResultRowsHaveHeaderAndEachFile()
        {
            string dir = FileListModelTests.MakeDir("a.txt", "one two 三四", "sub/b.txt", "x");
            FileListModel model = FileListModelTests.EmptyModel();
            model.addItemsByFolder(model.getRootNode(), dir);
            CountObject a = model.getLatestCountObjects().Single(c => c.FileName == "a.txt");
            a.count(new Progressor<string>(null));

            // Rows are CRLF-separated; RemoveEmptyEntries drops empty pieces such as the one after
            // a final line break.
            string[] lines = MainForm.ResultText().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(3, lines.Length);                               //表头 + 两个文件（含子文件夹里的）
            Assert.StartsWith("文件名\t文件大小\t字数", lines[0]);
            Assert.Contains(a.ToString(), lines);
            // The uncounted b.txt still gets a row, and the counted row carries its status between
            // tabs.
            Assert.Contains("\t已统计\t", a.ToString());

            string path = Path.Combine(dir, "结果.xls");
            MainForm.WriteResult(path);
            byte[] bytes = File.ReadAllBytes(path);
            Assert.Equal(new byte[] { 0xFF, 0xFE }, bytes.Take(2));      //Unicode 带 BOM
            // The file holds exactly ResultText in UTF-16 little-endian; ReadAllText with
            // Encoding.Unicode skips the BOM.
            Assert.Equal(MainForm.ResultText(), File.ReadAllText(path, Encoding.Unicode));
        }

        [Fact]
        public void SettingsDialogChoicesReachSettings()
        {
            using (OcrSettingsDialog dlg = new OcrSettingsDialog())
            {
                // Index 1 selects Youdao, as the IsYoudao assert below shows; index 0 selects
                // Baidu.
                dlg.vendorBox.SelectedIndex = 1;
                dlg.baiduId.Text = "bid";
                dlg.baiduSecret.Text = "bsecret";
                // Empty Youdao credentials make HasYoudao false and make the Youdao test button
                // fail with a reason.
                dlg.youdaoId.Text = "";
                dlg.youdaoSecret.Text = "";
                dlg.endpointBox.SelectedItem = OcrStructured.TextInterfaces.Single(t => t.Endpoint == "general");
                dlg.baiduText.Checked = false;
                dlg.baiduTable.Checked = true;
                dlg.youdaoText.Checked = true;
                dlg.youdaoTable.Checked = false;
                dlg.countImages.Checked = true;
                // The choices reach OcrSettings and the ini only through Save, and they are
                // checked after the dialog is disposed.
                dlg.Save();

                //测试按钮：失败时显示原因
                dlg.Show();
                // Find locates the button captioned 测试 inside the Youdao group box.
                Button youdaoTest = ToolsTests.Find(dlg.Controls.OfType<GroupBox>().Single(g => g.Text == "有道"), "测试");
                Assert.Contains("请填写应用 ID 和应用密钥", CloseDialog(dlg, () => youdaoTest.PerformClick()));
            }
            Assert.True(OcrSettings.IsYoudao);
            Assert.Equal("bid", OcrSettings.BaiduClientID);
            Assert.Equal("bsecret", OcrSettings.BaiduClientSecret);
            Assert.False(OcrSettings.HasYoudao);
            Assert.Equal("general", OcrSettings.BaiduEndpoint);
            Assert.False(OcrSettings.BaiduTextEnabled);
            Assert.True(OcrSettings.BaiduTableEnabled);
            Assert.True(OcrSettings.YoudaoTextEnabled);
            Assert.False(OcrSettings.YoudaoTableEnabled);
            Assert.Equal("yes", IniHelper.GetValue("COUNT_TYPE", "doOCR"));

            //再次打开读回保存的设置；关掉图片文字统计
            using (OcrSettingsDialog dlg = new OcrSettingsDialog())
            {
                // A new dialog has to read the values back from storage, which proves that Save
                // persisted them.
                Assert.Equal(1, dlg.vendorBox.SelectedIndex);
                Assert.Equal("general", ((OcrInterfaceInfo)dlg.endpointBox.SelectedItem).Endpoint);
                Assert.True(dlg.countImages.Checked);
                dlg.vendorBox.SelectedIndex = 0;
                dlg.countImages.Checked = false;
                dlg.Save();
            }
            Assert.True(OcrSettings.IsBaidu);
            Assert.Equal("no", IniHelper.GetValue("COUNT_TYPE", "doOCR"));
        }

        private static string[] Rows(MainForm form)
        {
            return form.fileList.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
        }

        //执行 action，由计时器关掉期间弹出的对话框，返回对话框里的文字
        private static string CloseDialog(Form owner, Action action)
        {
            // text stays null if no modal dialog appears while action runs.
            string text = null;
            // Every 200 ms a tick looks for a visible modal form other than owner. ShowDialog runs
            // its own message loop, so the timer keeps firing while action is blocked inside it.
            using (Timer timer = new Timer { Interval = 200 })
            {
                timer.Tick += delegate
                {
                    Form dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != owner && f.Visible && f.Modal);
                    if (dlg == null) return;
                    // The timer stops before the dialog closes, so a later tick cannot capture a
                    // second dialog.
                    timer.Stop();
                    // The title and the text of every nested control are joined with |, so a
                    // Contains check can match text anywhere in the dialog.
                    text = dlg.Text + "|" + Texts(dlg);
                    dlg.Close();
                };
                timer.Start();
                action();
            }
            return text;
        }

        private static string Texts(Control parent)
        {
            // Recurses depth first, adding each control's text followed by its children's.
            return string.Concat(parent.Controls.Cast<Control>().Select(c => c.Text + "|" + Texts(c)));
        }
    }
}
