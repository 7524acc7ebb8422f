using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Aga.Controls.Tree;
using CommonTools;

namespace WordCount
{
    /// <summary>
    /// 主窗口：「文件列表」与「账号」两页；菜单里添加文件、统计、复制导出、OCR 结果与设置、检查更新；
    /// 状态栏显示文件数与走马灯公告。
    /// </summary>
    public class MainForm : Form
    {
        //列名须与 CountObject.getTypeByLabel 一致
        private static readonly string[] Labels = { "文件名", "文件大小", "状态", "字数", "字符数(不计空格)", "英文字数", "中朝", "页数", "最后修改时间", "创建时间" };
        private static readonly int[] Widths = { 260, 80, 70, 70, 120, 70, 60, 50, 150, 150 };
        private const string ResultHeader = "文件名\t文件大小\t字数\t字符数(不计空格)\t英文字数\t中朝\t页数\t状态\t最后修改时间";

        private readonly FileListModel model = FileListModel.getInstance();
        internal readonly TreeViewAdv fileList = new TreeViewAdv { Dock = DockStyle.Fill };
        internal readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };
        private readonly TabPage accountPage = new TabPage("账号");
        private readonly AccountPanel accountPanel = new AccountPanel();
        private readonly ToolStripStatusLabel adLbl = new ToolStripStatusLabel();
        private readonly ToolStripStatusLabel fileCountLabel = new ToolStripStatusLabel();
        private readonly System.Windows.Forms.Timer marquee = new System.Windows.Forms.Timer { Interval = 5000 };
        private readonly System.Windows.Forms.Timer announceTimer = new System.Windows.Forms.Timer { Interval = 30 * 60 * 1000 };
        private readonly AnnouncementBar bar;
        internal readonly ToolStripMenuItem copyItem, exportItem;

        public MainForm()
        {
            Text = "字数统计";
            Size = new Size(1120, 640);
            for (int i = 0; i < Labels.Length; i++) fileList.TreeColumns.Add(new TreeColumn(Labels[i], Widths[i]));
            fileList.CellText = (node, col) =>
            {
                int type = CountObject.getTypeByLabel(col.Header);
                if (type == AbstractListItem.FIELD_FILE_SIZE) type = AbstractListItem.FIELD_FILE_SIZE_STR;//大小列显示换算后的文字
                return ((AbstractListItem)node).getFieldStringByType(type);
            };
            fileList.Model = model;
            fileList.ColumnClick += fileList_ColumnClick;
            TabPage listPage = new TabPage("文件列表");
            listPage.Controls.Add(fileList);
            accountPage.Controls.Add(accountPanel);
            tabs.TabPages.Add(listPage);
            tabs.TabPages.Add(accountPage);
            tabs.SelectedIndexChanged += (s, e) => { if (tabs.SelectedTab == accountPage) accountPanel.Reload(); };

            MenuStrip menu = new MenuStrip();
            copyItem = Item("复制结果", CopyResult);
            exportItem = Item("导出到 Excel…", ExportResult);
            menu.Items.Add(SubMenu("文件", Item("添加文件…", AddFiles), Item("添加文件夹…", AddFolder)));
            menu.Items.Add(SubMenu("统计", Item("开始统计", CountAll), Item("清除统计结果", ClearCounts), copyItem, exportItem));
            menu.Items.Add(SubMenu("OCR", Item("导出识别结果到 Word…", ExportOcr), Item("预览识别结果", PreviewOcr),
                Item("OCR 设置…", () => { using (OcrSettingsDialog dlg = new OcrSettingsDialog()) dlg.ShowDialog(this); })));
            menu.Items.Add(SubMenu("帮助", Item("检查更新", () => UpdateManager.getInstance().CheckUpdate(false))));

            StatusStrip status = new StatusStrip();
            status.Items.Add(fileCountLabel);
            status.Items.Add(adLbl);
            bar = new AnnouncementBar(adLbl, fileCountLabel, marquee);
            adLbl.Click += (s, e) =>
            {
                if (bar.Items.Count == 0) return;
                using (AnnouncementDialog dlg = new AnnouncementDialog(bar.Items, bar.Index)) dlg.ShowDialog(this);
            };
            marquee.Tick += (s, e) => bar.Next();
            announceTimer.Tick += (s, e) => FetchAnnouncements();

            Controls.Add(tabs);
            Controls.Add(status);
            Controls.Add(menu);
            MainMenuStrip = menu;
            Load += (s, e) => { RefreshList(); FetchAnnouncements(); announceTimer.Start(); };
            FormClosed += (s, e) => { marquee.Dispose(); announceTimer.Dispose(); };
        }

        private static ToolStripMenuItem Item(string text, Action action)
        {
            return new ToolStripMenuItem(text, null, (s, e) => action());
        }

        private static ToolStripMenuItem SubMenu(string text, params ToolStripItem[] items)
        {
            return new ToolStripMenuItem(text, null, items);
        }

        //公告在后台取，回到界面线程再显示
        private void FetchAnnouncements()
        {
            Thread t = new Thread(() =>
            {
                AnnouncementResult r = LicenseService.FetchAnnouncements();
                try { BeginInvoke(new Action(() => bar.Apply(r))); }
                catch (InvalidOperationException) { }//窗口已关闭
            });
            t.IsBackground = true;
            t.Start();
        }

        private void RefreshList()
        {
            fileList.FullUpdate();
            fileCountLabel.Text = "共 " + model.getLatestCountObjects().Count + " 个文件";
        }

        // 表头单击：切换升降序并排序
        internal void fileList_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            TreeColumn column = fileList.TreeColumns[e.Column];
            column.SortOrder = column.SortOrder == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending;
            model.SortColumn(column);
            fileList.FullUpdate();
        }

        private void AddFiles()
        {
            using (OpenFileDialog dlg = new OpenFileDialog { Multiselect = true, Filter = "可统计的文件|*.doc;*.docx;*.pdf;*.xls;*.xlsx;*.ppt;*.pptx;*.txt;*.jpg;*.jpeg;*.png" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                foreach (string file in dlg.FileNames) model.addItemToRoot(new CountObject(file));
            }
            RefreshList();
        }

        private void AddFolder()
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                model.addItemsByFolder(model.getRootNode(), dlg.SelectedPath);
            }
            RefreshList();
        }

        // 在后台线程逐个统计，进度对话框显示文件名与进度，可停止
        private void CountAll()
        {
            List<CountObject> countObjects = model.getLatestCountObjects();
            if (countObjects.Count == 0) { MsgBox.Show("请先添加要统计的文件", "提示"); return; }
            using (ProgressDlg dlg = new ProgressDlg())
            {
                dlg.progressMaxValue = countObjects.Count;
                Thread worker = new Thread(() =>
                {
                    for (int i = 0; i < countObjects.Count && !dlg.progressor.NeedStop; i++)
                    {
                        dlg.Invoke(new Action(() => { dlg.FileName = countObjects[i].FileName; dlg.ProgressText1 = (i + 1) + "/" + countObjects.Count; dlg.ProgressValue = i; }));
                        countObjects[i].count(dlg.progressor);
                    }
                    dlg.BeginInvoke(new Action(dlg.Close));
                });
                worker.IsBackground = true;
                dlg.Shown += (s, e) => worker.Start();
                dlg.ShowDialog(this);
            }
            model.RefreshCachedCountObjects();
            RefreshList();
        }

        private void ClearCounts()
        {
            model.clearAllStatState();
            RefreshList();
        }

        // 复制、导出需要专业版
        private bool CheckPro()
        {
            if (LicenseService.HasPro()) return true;
            MsgBox.Show("复制与导出统计结果需要专业版，请在「账号」页登录专业版账号。", "需要专业版");
            return false;
        }

        private void CopyResult()
        {
            if (CheckPro()) Clipboard.SetText(ResultText());
        }

        private void ExportResult()
        {
            if (!CheckPro()) return;
            using (SaveFileDialog dlg = new SaveFileDialog { Filter = "Excel 文件(*.xls)|*.xls", FileName = "字数统计.xls" })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK) WriteResult(dlg.FileName);
            }
        }

        // 表头一行，每个文件一行，制表符分隔
        internal static string ResultText()
        {
            StringBuilder sb = new StringBuilder(ResultHeader + "\r\n");
            foreach (CountObject countObject in FileListModel.getInstance().getLatestCountObjects())
                sb.Append(countObject.ToString()).Append("\r\n");
            return sb.ToString();
        }

        // Unicode 制表符文本，Excel 可直接打开
        internal static void WriteResult(string path)
        {
            File.WriteAllText(path, ResultText(), Encoding.Unicode);
        }

        private CountObject SelectedFile()
        {
            CountObject countObject = fileList.SelectedNode as CountObject;
            if (countObject == null) MsgBox.Show("请先在列表里选中一个文件", "提示");
            return countObject;
        }

        private void ExportOcr()
        {
            CountObject countObject = SelectedFile();
            if (countObject == null) return;
            using (SaveFileDialog dlg = new SaveFileDialog { Filter = "Word 文档(*.docx)|*.docx", FileName = OcrExporter.DefaultFileName(countObject.FullPathName) })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string error;
                MsgBox.Show(OcrExporter.Export(countObject.FullPathName, dlg.FileName, out error) ? "已导出到 " + dlg.FileName : error, "导出识别结果");
            }
        }

        private void PreviewOcr()
        {
            CountObject countObject = SelectedFile();
            if (countObject == null) return;
            string path, error;
            if (OcrExporter.ExportToCache(countObject.FullPathName, out path, out error)) UrlDialog.OpenOrShow(path);
            else MsgBox.Show(error, "预览识别结果");
        }
    }
}
