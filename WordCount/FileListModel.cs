/*
 * Holds the single tree model behind the file list, builds it from folders on disk and reorders it
 * when a column header is clicked. addItemsByFolder walks a directory recursively. It adds a
 * FolderNode only when that folder's subtree holds a supported file, and it rolls sizes and dates
 * up into the folder. getLatestCountObjects flattens the tree back into the CountObject list used
 * for counting. SortColumn turns the header caption into a FIELD_ code and sorts each level in
 * place with CompareNodes, which needs sortColumn and sortColumnType to be set first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Aga.Controls.Tree;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Collections.ObjectModel;
namespace WordCount
{
    public class FileListModel : TreeModel
    {
        /// <summary>
        /// Created lazily by getInstance; because the constructor is private, getInstance is the
        /// only way to obtain the model.
        /// </summary>
        private static FileListModel instance = null;

        /// <summary>
        /// A snapshot that only RefreshCachedCountObjects fills; it stays null until that method is
        /// first called.
        /// </summary>
        private List<CountObject> cachedCountObjects;//最近一次统计对象
        private int sortColumnType;
        private TreeColumn sortColumn = null;
        //shlwapi.dll中函数，利用windows自然排序法则

        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int StrCmpLogicalW(String psz1, String psz2);

        /// <summary>
        /// 这个页面实现单例
        /// </summary>

        public static FileListModel getInstance()
        {
            if (instance == null)
            {
                instance = new FileListModel();
            }
            return instance;
        }

        private FileListModel()
        {
        }

        //清除统计内容
        public void clearAllStatState()
        {
            //遍历root找到集合才行，然后完成这个结构
            foreach (Node n in Root.Nodes)
            {
                // Only the direct children of Root are visited here.
                if (n is IClearableNode)
                {
                    ((IClearableNode)n).clearState();
                }
            }
        }
        //获取树的根节点
        public Node getRootNode()
        {
            return Root;
        }

        public List<CountObject> getCachedCountObjects()
        {
            return cachedCountObjects;
        }

        /// <summary>
        /// 刷新当前的
        /// </summary>
        public void RefreshCachedCountObjects()
        {
            cachedCountObjects = getLatestCountObjects();
        }

        /// <summary>
        /// 获取表格中的稿件信息
        /// </summary>
        /// <returns></returns>
        public List<CountObject> getLatestCountObjects()
        {
            List<CountObject> countObjects = new List<CountObject>();
            getCountObjects(Root, countObjects);
            return countObjects;
        }

        /// <summary>
        /// 通过一个返回值来得到我的所有计数对象，使得文件夹可以递归向下放回计数对象，如此一来List<CountObject> counObjects?
        /// 这里是个简洁的递归函数
        /// </summary>
        /// <returns></returns>
        public void getCountObjects(Node fatherNode, List<CountObject> countObjects)
        {
            // Depth-first walk: a folder's contents are appended where the folder stands, so the
            // list follows tree order with the folders flattened out.
            foreach (Node n in fatherNode.Nodes)
            {
                if (n is FolderNode)
                {
                    getCountObjects(n, countObjects);
                }
                else if (n is CountObject)
                {
                    countObjects.Add((CountObject)n);
                }

            }


        }
        // 表头单击排序

        public void SortColumn(TreeColumn column)
        {
            sortColumnType = CountObject.getTypeByLabel(column.Header);//获取当前点击column对应的排序方式
            // Captions that getTypeByLabel does not know give 0, which leaves the tree and the
            // previous sort column untouched.
            if (sortColumnType == 0) return;//指向一个不能排序的列
            this.sortColumn = column;//获取当前排序的列
            insertionSort(Root.Nodes);
        }

        private void insertionSort(Collection<Node> nodes)//老师的方法
        {
            for (int i = 0; i < nodes.Count; i++)
            {
                if (i > 0 && CompareNodes(nodes[i], (nodes[i - 1])) < 0)
                {

                    Node current = nodes[i];
                    int j = 0;
                    for (j = i - 1; j >= 0 && CompareNodes(current, nodes[j]) < 0; j--)
                    {
                        Node tmp = nodes[j + 1];
                        nodes[j + 1] = nodes[j];
                        nodes.Insert(j, tmp);
                    }
                    nodes[j + 1] = current;

                }
                //继续递归
                if (!nodes[i].IsLeaf)
                {
                    // Each child level is sorted on its own once its position at this level is
                    // handled, so files never move between folders.
                    insertionSort(nodes[i].Nodes);
                }

            }

        }

        private int Division(Collection<Node> list, int left, int right)//单侧哨兵划分
        {

            while (left < right)
            {
                //存储当前轴
                Node privot = list[left];
                //先从左方向移动
                if (CompareNodes(privot, (list[left + 1])) > 0)
                {
                    list[left] = list[left + 1];
                    list.Insert(left + 1, privot);//退一步才是这个left
                    left++;
                    continue;
                }


                //再从右方向移动，顺便将轴移动到压在右边界上
                Node temp = list[right];
                list[right] = list[left + 1];
                list.Insert(left + 1, temp);
                right--;

            }
            return left;//哨兵就是left或者右right

        }

        /// <summary>
        /// 比较函数
        /// </summary>
        /// <param name="node1"></param>
        /// <param name="node2"></param>
        /// <returns></returns>

        private int CompareNodes(Node node1, Node node2)
        {
            int result = 0;

            //自然排序相关函数：
            //目标效果：三个未统计 --（已经统计过，统计中，未统计）--（200，300，400）--（减序--》逆序逆的是数据本身而非--》显示结果
            if (node1 == null || node2 == null)
                return -1;
            // Two folders are compared with FolderNode.compareNode, and the result is flipped for
            // descending order. If exactly one side is a folder, it compares greater, so folders
            // end up after files whatever the sort direction.
            if (node1 is FolderNode && node2 is FolderNode)//两个都是文件夹
            {
                FolderNode n1 = ((FolderNode)node1);
                FolderNode n2 = ((FolderNode)node2);
                result = n1.compareNode(n2, sortColumnType);//比较的表头对象
                if (sortColumn.SortOrder.Equals(SortOrder.Descending)) { result *= -1; }
                return result;
            }
            else
                if (node1 is FolderNode ^ node2 is FolderNode)
                return node1 is FolderNode ? 1 : -1;//只有一个是文件夹，文件夹垫底

            //排除掉文件夹与文件互相碰撞的情况，默认向上传递的都是真的文件节点对象

            CountObject countObject1 = (CountObject)node1;
            CountObject countObject2 = (CountObject)node2;
            // Anything that is neither null nor a folder is cast to CountObject here, so any other
            // node type would throw.
            result = countObject1.compareNode(countObject2, sortColumnType); //this对象与countObject2它们的比较行为
            // Descending order comes from negating the result: sizes 200 and 300 compare as
            // negative and then positive, which puts 300 first.
            if (sortColumn.SortOrder.Equals(SortOrder.Descending)) { result *= -1; }//实现向下
            return result;


        }


        public void addItemToRoot(Node item)
        {
            Root.Nodes.Add(item);
            // Notifies listeners that the shape of the tree changed so that views can rebuild.
            OnStructureChanged(new TreePathEventArgs());
        }

        /// <summary>
        /// 判断TreeModel中是否有节点
        /// </summary>
        /// <returns></returns>
        public bool hasNodes()
        {
            return Root.Nodes.Count > 0 ? true : false;
        }
        /// <summary>
        /// 是不是末端的文件节点
        /// </summary>
        /// <param name="treePath"></param>
        /// <returns></returns>

        public bool IsLeaf(TreePath treePath)
        {
            // Only file entries are leaves; a folder is not a leaf, even when it is empty.
            return treePath.LastNode is CountObject ? true : false;
        }


        /// <summary>
        /// 递归加入文件夹与文件
        /// </summary>
        /// <param name="parentNode"></param>
        /// <param name="folderPath"></param>

        public bool addItemsByFolder(Node parentNode, String folderPath)
        {
            Boolean hasOffice = false;
            // Subfolders are built first. A subfolder is attached, and its size added to the
            // parent folder, only if the recursive call found a supported file somewhere below it.
            foreach (string directory in Directory.GetDirectories(folderPath))
            {
                FolderNode folderNode = new FolderNode(directory);
                if (addItemsByFolder(folderNode, directory))
                {
                    folderNode.FullPathName = directory;
                    hasOffice = true;
                    parentNode.Nodes.Add(folderNode);
                    if (parentNode is FolderNode)
                        ((FolderNode)parentNode).FileSize += folderNode.FileSize;
                }

            }

            // Splitting on ',' or '|' yields ten patterns; .jpeg and .gif files are not collected,
            // even though CountObject recognizes them.
            String[] extensions = "*.pdf|*.doc|*.docx|*.xls|*.xlsx|*.ppt|*.pptx|*.jpg|*.png|*.txt".Split(new char[] { ',', '|' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < extensions.Length; i++)
            {
                string pattern = extensions[i];
                // Directory.GetFiles with a three-letter pattern such as "*.doc" also returns
                // .docx files. The case-insensitive EndsWith check on ".doc" drops them, so each
                // file is added only once.
                foreach (String item in Directory.GetFiles(folderPath, pattern).Where(t => t.ToLower().EndsWith(pattern.Substring(1))).ToList())
                {
                    CountObject countObject = new CountObject(item);
                    parentNode.Nodes.Add(countObject);
                    hasOffice = true;
                    if (parentNode is FolderNode)
                    {
                        FolderNode folderNode = (FolderNode)parentNode;
                        folderNode.FileSize += countObject.FileSize;
                        // A folder's creation time becomes the earliest among its direct files,
                        // and its modification time the latest.
                        if (folderNode.FileCreateDatetime > countObject.FileCreateDatetime)
                            folderNode.FileCreateDatetime = countObject.FileCreateDatetime;
                        if (folderNode.FileRevDatetime < countObject.FileRevDatetime)
                            folderNode.FileRevDatetime = countObject.FileRevDatetime;

                    }
                }
            }



            // Raised once for each call, including each recursive call.
            OnStructureChanged(new TreePathEventArgs());
            // True when this folder or any of its subfolders contained a supported file.
            return hasOffice;
        }

    }
}
