/*
 * Unit tests for the shared tools: progress reporting and the stop flag, ini reads and writes,
 * mixed-text word counting, natural file-name ordering and the custom message box. The assembly
 * attribute runs every test in sequence, because tests share the ini, ocr.dat and singleton lists
 * in the program folder. TempFile and Find are also used by other test classes to create input
 * files and to locate buttons in a form's control tree.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using WordCount;
using WordCount.Tools;
using Xunit;

//测试共用程序目录下的 ini、ocr.dat 与单例列表，按顺序执行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WordCount.Tests
{
    public class ToolsTests
    {
        /// <summary>
        /// Returns the path of a file named name inside the folder that FileListModelTests.MakeDir
        /// creates for it.
        /// </summary>
        internal static string TempFile(string name, string text)
        {
            return Path.Combine(FileListModelTests.MakeDir(name, text), name);
        }

        [Fact]
        public void ProgressorReportsAndCarriesStop()
        {
            string seen = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                // The callback may run after Report returns, so the test waits up to 5 seconds on
                // the event before reading seen.
                Progressor<string> p = new Progressor<string>(s => { seen = s; done.Set(); });
                p.Report("正在读取");
                Assert.True(done.Wait(5000));
            }
            Assert.Equal("正在读取", seen);
            ProgressDlg dlg = new ProgressDlg();
            dlg.Show();
            Assert.False(dlg.progressor.NeedStop);
            // Clicking the dialog's stop button is what sets NeedStop on its progressor.
            Find(dlg, "停止").PerformClick();
            Assert.True(dlg.progressor.NeedStop);
            dlg.Close();
            Assert.False(dlg.progressor.NeedStop);      //关闭后复位，可再次使用
        }

        [Fact]
        public void IniRoundTripAndAbsentKey()
        {
            IniHelper.SetValue("测试节", "key1", "值1");
            IniHelper.SetValue("测试节", "key2", "b");
            // Writing key1 again replaces its value instead of adding a second entry.
            IniHelper.SetValue("测试节", "key1", "值2");
            Assert.Equal("值2", IniHelper.GetValue("测试节", "key1"));
            // Key lookup ignores case: KEY2 finds key2.
            Assert.Equal("b", IniHelper.GetValue("测试节", "KEY2"));
            // A missing key or a missing section both read as an empty string, not null.
            Assert.Equal("", IniHelper.GetValue("测试节", "missing"));
            Assert.Equal("", IniHelper.GetValue("没有的节", "key1"));
            // Repeated writes to one section must leave exactly one [测试节] header in the file.
            Assert.Equal(1, File.ReadAllLines(IniHelper.IniPath()).Count(l => l.Trim() == "[测试节]"));
        }

        [Fact]
        public void WordCountOnMixedText()
        {
            CountObject co = new CountObject(TempFile("mixed.txt", "x"));
            new TxtWordCounter().wordCount(co, "Hello world, 你好世界！", new Progressor<string>(null));
            Assert.Equal(4, co.AsianWordCount);           //全角叹号不在中朝文字范围内
            Assert.Equal(3, co.NonAsianWordCount);        //以空白分隔的段
            Assert.Equal(7, co.TotalWordCount);
            // 16 is the 18 characters of the input minus its two spaces.
            Assert.Equal(16, co.CharacterCount);
        }

        [Fact]
        public void TxtFileCountedThroughCountObject()
        {
            CountObject co = new CountObject(TempFile("a.txt", "one two three\n四五六"));
            co.count(new Progressor<string>(null));
            Assert.Equal("已统计", co.StatusText);
            Assert.Equal(3, co.AsianWordCount);
            Assert.Equal(3, co.NonAsianWordCount);        //"四五六" 已按字计入，不再算一个词
            Assert.Equal(6, co.TotalWordCount);
            // A plain text file reports one page.
            Assert.Equal(1, co.PageCount);
        }

        [Fact]
        public void NameOrderIsNatural()
        {
            string dir = Path.GetDirectoryName(TempFile("a2.txt", "x"));
            File.WriteAllText(Path.Combine(dir, "A10.txt"), "x");
            CountObject a2 = new CountObject(Path.Combine(dir, "a2.txt"));
            CountObject a10 = new CountObject(Path.Combine(dir, "A10.txt"));
            // a2 sorts before A10 because the digits compare as numbers (2 < 10) and case is
            // ignored; a plain ordinal comparison would put A10 first.
            Assert.True(a2.compareNode(a10, AbstractListItem.FIELD_FILE_NAME) < 0);
            Assert.True(a10.compareNode(a2, AbstractListItem.FIELD_FILE_NAME) > 0);
            // Comparing an item with itself must give 0.
            Assert.Equal(0, a2.compareNode(a2, AbstractListItem.FIELD_FILE_NAME));
        }

        [Fact]
        public void MsgBoxYesNoReturnsClickedButton()
        {
            // MsgBox caches its large icon in the private static field largeIcon, read here by
            // reflection.
            FieldInfo icons = typeof(MsgBox).GetField("largeIcon", BindingFlags.NonPublic | BindingFlags.Static);
            using (Form owner = new Form())
            {
                // The owner must be shown and active so that MsgBox opens over it and disables it
                // while the dialog is up.
                owner.Show();
                owner.Activate();
                Assert.Equal(DialogResult.No, ShowAndClick("否"));
                Assert.True(owner.Enabled);               //关闭后打开它的窗口恢复可用
                object extracted = icons.GetValue(null);
                Assert.Equal(DialogResult.Yes, ShowAndClick("是"));
                Assert.True(owner.Enabled);
                Assert.Same(extracted, icons.GetValue(null));     //图标只提取一次
                // Closing without a button must give Cancel, not the Yes left from the previous
                // call.
                Assert.Equal(DialogResult.Cancel, ShowAndClick(null));   //标题栏关闭：不沿用上一次的 是
            }
        }

        //弹出带图标的是/否对话框，由计时器点击指定按钮；caption 为 null 时直接关闭对话框
        private static DialogResult ShowAndClick(string caption)
        {
            // A Windows Forms timer ticks on the UI thread, so it keeps firing while MsgBox.Show
            // runs its modal loop.
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                timer.Tick += delegate
                {
                    // A copy of OpenForms is looped over because closing a form or clicking a
                    // button changes that collection.
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    {
                        if (caption == null && f is MsgBox)
                        {
                            // The timer is stopped before acting, so a later tick cannot click or
                            // close a second dialog.
                            timer.Stop();
                            f.Close();
                            return;
                        }
                        Button b = Find(f, caption);
                        if (b != null)
                        {
                            timer.Stop();
                            b.PerformClick();
                            return;
                        }
                    }
                };
                timer.Start();
                return MsgBox.Show("继续吗？", "提示", MsgBox.MyButtons.YesNo, MsgBox.MyIcon.Question);
            }
        }

        internal static Button Find(Control parent, string text)
        {
            // Searches depth-first through nested containers and returns the first button whose
            // text matches exactly, or null if none does.
            foreach (Control c in parent.Controls)
            {
                if (c is Button b && b.Text == text) return b;
                Button inner = Find(c, text);
                if (inner != null) return inner;
            }
            return null;
        }
    }
}
