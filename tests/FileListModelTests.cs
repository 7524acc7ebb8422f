/*
 * Builds temp directories and fills the FileListModel singleton to check three things: how folders
 * become FolderNode and CountObject nodes, how columns sort, and how counting state is cleared.
 * Each test starts from EmptyModel because the singleton's root keeps its nodes between tests.
 * MakeDir and Names are also used by MainWindowTests.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Aga.Controls.Tree;
using Xunit;

namespace WordCount.Tests
{
    public class FileListModelTests
    {
        //造一个临时目录，文件大小等于内容长度
        internal static string MakeDir(params string[] nameAndText)
        {
            // The root directory is created only as the parent of some file, so an empty argument
            // list returns a path that does not exist.
            string dir = Path.Combine(Path.GetTempPath(), "wc-" + Guid.NewGuid().ToString("N"));
            // Arguments come as name and content pairs, so i steps by two; an odd count makes
            // nameAndText[i + 1] throw.
            for (int i = 0; i < nameAndText.Length; i += 2)
            {
                string path = Path.Combine(dir, nameAndText[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, nameAndText[i + 1]);
            }
            return dir;
        }

        //单例：每个测试先清空列表
        internal static FileListModel EmptyModel()
        {
            FileListModel model = FileListModel.getInstance();
            model.getRootNode().Nodes.Clear();
            return model;
        }

        [Fact]
        public void AddItemsByFolderBuildsFolderAndFileNodes()
        {
            // The expected result implies that .txt, .pdf and .pptx count while .bin does not: sub
            // keeps three files, and none, which holds only skip.bin, is dropped.
            string dir = MakeDir("top.txt", "12345", "sub/a.txt", "abc", "sub/b.pdf", "wxyz", "sub/c.pptx", "1", "sub/skip.bin", "0", "none/skip.bin", "0");
            FileListModel model = EmptyModel();
            Assert.True(model.addItemsByFolder(model.getRootNode(), dir));

            Node root = model.getRootNode();
            Assert.Equal(2, root.Nodes.Count);                 //没有可统计文件的文件夹不加入
            FolderNode folder = root.Nodes.OfType<FolderNode>().Single();
            Assert.Equal(Path.Combine(dir, "sub"), folder.FullPathName);
            Assert.Equal(new[] { "a.txt", "b.pdf", "c.pptx" }, folder.Nodes.Cast<CountObject>().Select(c => c.FileName).OrderBy(n => n));
            // abc, wxyz and 1 give 3 + 4 + 1 = 8 bytes; skip.bin is not part of the folder.
            Assert.Equal(8, folder.FileSize);                  //文件夹大小是其中文件之和
            Assert.Equal("top.txt", root.Nodes.OfType<CountObject>().Single().FileName);
            // Four files means top.txt plus the three in sub, so the list includes files nested in
            // folders.
            Assert.Equal(4, model.getLatestCountObjects().Count);
        }

        [Fact]
        public void SortColumnByNameAndSize()
        {
            string dir = MakeDir("b.txt", "12345", "a10.txt", "1", "c.txt", "12", "a2.txt", "1234", "a1.txt", "123");
            FileListModel model = EmptyModel();
            foreach (string name in new[] { "b.txt", "a10.txt", "c.txt", "a2.txt", "a1.txt" })
                model.addItemToRoot(new CountObject(Path.Combine(dir, name)));

            TreeColumn nameColumn = new TreeColumn("文件名", 100) { SortOrder = SortOrder.Ascending };
            model.SortColumn(nameColumn);
            // a2 sorts before a10 because digit runs compare as numbers; an ordinal comparison
            // would put a10 first.
            Assert.Equal(new[] { "a1.txt", "a2.txt", "a10.txt", "b.txt", "c.txt" }, Names(model));
            nameColumn.SortOrder = SortOrder.Descending;
            model.SortColumn(nameColumn);
            // Descending is the exact reverse of the ascending natural order.
            Assert.Equal(new[] { "c.txt", "b.txt", "a10.txt", "a2.txt", "a1.txt" }, Names(model));
            model.SortColumn(new TreeColumn("文件大小", 100) { SortOrder = SortOrder.Ascending });
            // Sizes are a10 1, c 2, a1 3, a2 4 and b 5 bytes, giving this ascending order.
            Assert.Equal(new[] { "a10.txt", "c.txt", "a1.txt", "a2.txt", "b.txt" }, Names(model));
        }

        [Fact]
        public void FolderSortsAfterFiles()
        {
            //先添加文件，再添加文件夹：按文件名升序排，文件夹垫底
            string file = ToolsTests.TempFile("b.txt", "1");
            string dir = MakeDir("sub/a.txt", "12");
            FileListModel model = EmptyModel();
            model.addItemToRoot(new CountObject(file));
            model.addItemsByFolder(model.getRootNode(), dir);
            model.SortColumn(new TreeColumn("文件名", 100) { SortOrder = SortOrder.Ascending });
            Assert.IsType<CountObject>(model.getRootNode().Nodes[0]);
            Assert.IsType<FolderNode>(model.getRootNode().Nodes[1]);
        }

        [Fact]
        public void ClearAllStatStateClearsRowsInsideFolders()
        {
            // Files sit at three depths, including sub/deep, so clearing has to reach nested
            // folders.
            string dir = MakeDir("a.txt", "one two 三四", "sub/b2.txt", "one two three 四五六", "sub/deep/b10.txt", "alpha beta");
            FileListModel model = EmptyModel();
            model.addItemsByFolder(model.getRootNode(), dir);
            foreach (CountObject co in model.getLatestCountObjects()) co.count(new WordCount.Tools.Progressor<string>(null));
            Assert.All(model.getLatestCountObjects(), co => Assert.Equal("已统计", co.StatusText));

            model.clearAllStatState();
            Assert.Equal(3, model.getLatestCountObjects().Count);
            // Clearing empties the status and zeroes the counts but keeps all three rows.
            Assert.All(model.getLatestCountObjects(), co => { Assert.Equal("", co.StatusText); Assert.Equal(0, co.TotalWordCount); });
        }

        internal static string[] Names(FileListModel model)
        {
            // Cast throws if a FolderNode sits at the root, so this is only used when the root
            // holds files alone.
            return model.getRootNode().Nodes.Cast<CountObject>().Select(c => c.FileName).ToArray();
        }
    }
}
