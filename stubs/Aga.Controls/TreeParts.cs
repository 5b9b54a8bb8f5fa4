// A stand-in for the TreeViewAdv control library (Aga.Controls), written from its callers in src/:
// the model interface, paths, nodes, columns and the node controls that TreeViewAdv draws.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Windows.Forms;
using Aga.Controls.Tree.NodeControls;

namespace Aga.Controls.Tree
{
	public interface ITreeModel
	{
		IEnumerable GetChildren(TreePath treePath);
		bool IsLeaf(TreePath treePath);
		event EventHandler<TreeModelEventArgs> NodesChanged;
		event EventHandler<TreeModelEventArgs> NodesInserted;
		event EventHandler<TreeModelEventArgs> NodesRemoved;
		event EventHandler<TreePathEventArgs> StructureChanged;
	}

	// Gives a node's tool tip instead of the cut text when set as TreeViewAdv.DefaultToolTipProvider.
	public interface IToolTipProvider
	{
		string GetToolTip(TreeNodeAdv node, NodeControl nodeControl);
	}

	// The objects from the model's root down to a node; empty for the root.
	public class TreePath
	{
		public static readonly TreePath Empty = new TreePath(new object[0]);
		public TreePath(object[] path) { FullPath = path; }
		public object[] FullPath { get; private set; }
		public object LastNode { get { return FullPath.Length > 0 ? FullPath[FullPath.Length - 1] : null; } }
		public bool IsEmpty() { return FullPath.Length == 0; }
	}

	public class TreePathEventArgs : EventArgs
	{
		public TreePathEventArgs(TreePath path) { Path = path ?? TreePath.Empty; }
		public TreePath Path { get; private set; }
	}

	public class TreeModelEventArgs : TreePathEventArgs
	{
		/// <summary>
		/// Holds only the parent path and the children; the library's event arguments also carry
		/// the children's indices, which its TreeViewAdv uses to place inserted and removed nodes.
		/// </summary>
		public TreeModelEventArgs(TreePath parent, object[] children) : base(parent) { Children = children; }
		public object[] Children { get; private set; }
	}

	public class TreeNodeAdv
	{
		readonly TreeViewAdv _tree;
		internal List<TreeNodeAdv> _children; // null until loaded from the model
		internal bool _leaf;

		internal TreeNodeAdv(TreeViewAdv tree, TreeNodeAdv parent, object tag)
		{
			_tree = tree;
			Parent = parent;
			Tag = tag;
		}

		public object Tag { get; private set; }
		public TreeNodeAdv Parent { get; internal set; }
		public bool IsExpanded { get; internal set; }
		public bool IsLeaf { get { return _leaf; } }

		public ReadOnlyCollection<TreeNodeAdv> Children
		{
			get { _tree.Load(this); return _children.AsReadOnly(); }
		}

		internal int Level
		{
			get { int l = -1; for (var p = Parent; p != null; p = p.Parent) l++; return l; }
		}

		internal TreePath Path
		{
			get
			{
				var list = new List<object>();
				for (var n = this; n.Parent != null; n = n.Parent)
					list.Insert(0, n.Tag);
				return new TreePath(list.ToArray());
			}
		}

		public void Expand()
		{
			if (IsExpanded || _leaf)
				return;
			_tree.Load(this);
			IsExpanded = true;
			_tree.UpdateRows();
		}

		public void Collapse()
		{
			if (!IsExpanded)
				return;
			IsExpanded = false;
			for (var p = _tree.SelectedNode; p != null; p = p.Parent)
				if (p.Parent == this)
				{
					_tree.SelectedNode = this;
					break;
				}
			_tree.UpdateRows();
		}
	}

	public class TreeColumn
	{
		int _width = 50, _min;
		internal TreeViewAdv Owner;

		public string Header { get; set; }
		public string TooltipText { get; set; }
		public SortOrder SortOrder { get; set; }

		public int MinColumnWidth
		{
			get { return _min; }
			set { _min = Math.Max(0, value); Width = _width; }
		}

		public int Width
		{
			get { return _width; }
			set
			{
				_width = Math.Max(value, _min);
				if (Owner != null)
					Owner.Invalidate();
			}
		}
	}

	public class TreeColumnCollection : Collection<TreeColumn>
	{
		readonly TreeViewAdv _tree;
		internal TreeColumnCollection(TreeViewAdv tree) { _tree = tree; }

		protected override void InsertItem(int index, TreeColumn item)
		{
			base.InsertItem(index, item);
			item.Owner = _tree;
			_tree.Invalidate();
		}

		protected override void SetItem(int index, TreeColumn item)
		{
			this[index].Owner = null;
			base.SetItem(index, item);
			item.Owner = _tree;
			_tree.Invalidate();
		}

		protected override void RemoveItem(int index)
		{
			this[index].Owner = null;
			base.RemoveItem(index);
			_tree.Invalidate();
		}

		protected override void ClearItems()
		{
			foreach (TreeColumn c in this)
				c.Owner = null;
			base.ClearItems();
			_tree.Invalidate();
		}
	}
}

namespace Aga.Controls.Tree.NodeControls
{
	// Draws one value of a node in the cell of its ParentColumn.
	public abstract class NodeControl
	{
		public TreeColumn ParentColumn { get; set; }
		public int LeftMargin { get; set; }
		internal abstract void Draw(Graphics g, Rectangle cell, TreeNodeAdv node, Font font, Color color);
	}

	public class NodeTextBox : NodeControl
	{
		public NodeTextBox() { Trimming = StringTrimming.EllipsisCharacter; }

		// The property of node.Tag that gives the text.
		public string DataPropertyName { get; set; }
		public bool IncrementalSearchEnabled { get; set; }
		public StringTrimming Trimming { get; set; }

		internal string GetLabel(TreeNodeAdv node)
		{
			if (node.Tag == null || string.IsNullOrEmpty(DataPropertyName))
				return "";
			var p = node.Tag.GetType().GetProperty(DataPropertyName);
			object v = p == null ? null : p.GetValue(node.Tag, null);
			return v == null ? "" : v.ToString();
		}

		internal static readonly StringFormat Format = new StringFormat(StringFormatFlags.NoWrap) { LineAlignment = StringAlignment.Center };

		// The longest start of text that fits in width, ending with an ellipsis when cut.
		internal static string Fit(Graphics g, string text, Font font, int width)
		{
			if (g.MeasureString(text, font, PointF.Empty, Format).Width <= width)
				return text;
			int lo = 0, hi = text.Length - 1;
			while (lo < hi)
			{
				int mid = (lo + hi + 1) / 2;
				if (g.MeasureString(text.Substring(0, mid) + "\u2026", font, PointF.Empty, Format).Width <= width)
					lo = mid;
				else
					hi = mid - 1;
			}
			return text.Substring(0, lo) + "\u2026";
		}

		internal override void Draw(Graphics g, Rectangle cell, TreeNodeAdv node, Font font, Color color)
		{
			string text = GetLabel(node);
			if (Trimming != StringTrimming.None)
				text = Fit(g, text, font, cell.Width - LeftMargin);
			using (var b = new SolidBrush(color))
				g.DrawString(text, font, b, new RectangleF(cell.X + LeftMargin, cell.Y, Math.Max(0, cell.Width - LeftMargin), cell.Height), Format);
		}
	}

	// Raised by TreeViewAdv.DrawControl before a node control draws; the handler may change Font.
	public class DrawEventArgs : EventArgs
	{
		public DrawEventArgs(TreeNodeAdv node, Font font)
		{
			Node = node;
			Font = font;
		}

		public TreeNodeAdv Node { get; private set; }
		public Font Font { get; set; }
	}
}
