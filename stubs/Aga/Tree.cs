// 替身：代替 Aga.Controls（TreeViewAdv 树形列表控件库），此处不提供该库。
// 按 FileListModel、AbstractListItem 与主窗体的调用写成：树模型、节点、列，以及一个基于 ListView（详细信息模式）的视图。
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Forms;

namespace Aga.Controls.Tree
{
    public class Node
    {
        public Node() { Nodes = new NodeCollection(this); }

        public Collection<Node> Nodes { get; }
        public Node Parent { get; private set; }
        public bool IsLeaf => Nodes.Count == 0;

        // 子节点集合：同一节点只放一次；插入已在其中的节点不变，按下标赋值则替换该位置的节点
        private class NodeCollection : Collection<Node>
        {
            private readonly Node owner;
            public NodeCollection(Node owner) { this.owner = owner; }

            protected override void InsertItem(int index, Node item)
            {
                if (item.Parent == owner) return;
                item.Parent = owner;
                base.InsertItem(index, item);
            }

            protected override void SetItem(int index, Node item)
            {
                RemoveItem(index);
                InsertItem(index, item);
            }

            protected override void RemoveItem(int index)
            {
                this[index].Parent = null;
                base.RemoveItem(index);
            }

            protected override void ClearItems()
            {
                foreach (Node n in this) n.Parent = null;
                base.ClearItems();
            }
        }
    }

    public class TreePath
    {
        public TreePath(Node lastNode) { LastNode = lastNode; }
        public Node LastNode { get; }
    }

    public class TreePathEventArgs : EventArgs
    {
    }

    public class TreeModel
    {
        public Node Root { get; } = new Node();
        public event EventHandler<TreePathEventArgs> StructureChanged;

        public void OnStructureChanged(TreePathEventArgs args)
        {
            StructureChanged?.Invoke(this, args);
        }
    }

    public class TreeColumn
    {
        public TreeColumn(string header, int width) { Header = header; Width = width; }
        public string Header { get; set; }
        public int Width { get; set; }
        public SortOrder SortOrder { get; set; }
    }

    // 树视图：每个节点一行，子节点缩进排在父节点下面；模型结构变化时整表刷新；点表头触发 ColumnClick
    public class TreeViewAdv : ListView
    {
        private TreeModel model;

        /// <summary>
        /// Rows come from a ListView in Details view, which is cleared and refilled on every
        /// structure change. Aga's TreeViewAdv derives from Control and draws its rows itself.
        /// </summary>
        public TreeViewAdv()
        {
            View = View.Details;
            FullRowSelect = true;
            HideSelection = false;
        }

        public List<TreeColumn> TreeColumns { get; } = new List<TreeColumn>();
        // 单元格文字：由使用者按节点与列给出
        public Func<Node, TreeColumn, string> CellText { get; set; }

        public TreeModel Model
        {
            get { return model; }
            set
            {
                if (model != null) model.StructureChanged -= OnStructureChanged;
                model = value;
                if (model != null) model.StructureChanged += OnStructureChanged;
                FullUpdate();
            }
        }

        public Node SelectedNode => SelectedItems.Count > 0 ? (Node)SelectedItems[0].Tag : null;

        private void OnStructureChanged(object sender, TreePathEventArgs e) { FullUpdate(); }

        public void FullUpdate()
        {
            BeginUpdate();
            Items.Clear();
            if (Columns.Count != TreeColumns.Count)
            {
                Columns.Clear();
                foreach (TreeColumn c in TreeColumns) Columns.Add(c.Header, c.Width);
            }
            if (model != null) AddRows(model.Root, 0);
            EndUpdate();
        }

        private void AddRows(Node parent, int level)
        {
            foreach (Node n in parent.Nodes)
            {
                ListViewItem item = new ListViewItem { Tag = n };
                for (int i = 0; i < TreeColumns.Count; i++)
                {
                    // Cell text comes only from the CellText delegate, and nesting shows as four
                    // spaces per level. Every row is always shown, with no expanding or collapsing
                    // as in Aga.
                    string s = CellText?.Invoke(n, TreeColumns[i]) ?? "";
                    if (i == 0) item.Text = new string(' ', level * 4) + s;
                    else item.SubItems.Add(s);
                }
                Items.Add(item);
                AddRows(n, level + 1);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && model != null) model.StructureChanged -= OnStructureChanged;
            base.Dispose(disposing);
        }
    }
}
