// A stand-in for the TreeViewAdv control (Aga.Controls), written from its callers in src/: a
// multi-column tree that draws its header and rows itself and reads its nodes from an ITreeModel.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Aga.Controls.Tree.NodeControls;

namespace Aga.Controls.Tree
{
	public class TreeViewAdv : Control
	{
		const int Indent = 16;
		ITreeModel _model;
		TreeNodeAdv _root, _selected;
		readonly List<TreeNodeAdv> _rows = new List<TreeNodeAdv>();
		readonly VScrollBar _scroll = new VScrollBar { Visible = false, TabStop = false };
		readonly ToolTip _tip = new ToolTip { ShowAlways = true };
		string _tipText, _search = "";
		DateTime _lastKey;
		int _top, _dragStart, _startWidth, _dragX;
		TreeColumn _resizing, _dragged;
		bool _dragging;
		BorderStyle _border = BorderStyle.Fixed3D;

		public TreeViewAdv()
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
				| ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
			BackColor = SystemColors.Window;
			Columns = new TreeColumnCollection(this);
			NodeControls = new Collection<NodeControl>();
			LineColor = SystemColors.ControlDark;
			DragDropMarkColor = Color.Black;
			// Columns and the header are on by default here, unlike the library, where UseColumns
			// defaults to false.
			UseColumns = true;
			_root = NewRoot();
			_scroll.ValueChanged += delegate { _top = _scroll.Value; Invalidate(); };
			Controls.Add(_scroll);
		}

		public event EventHandler SelectionChanged;
		public event EventHandler<DrawEventArgs> DrawControl;

		public TreeColumnCollection Columns { get; private set; }
		public Collection<NodeControl> NodeControls { get; private set; }
		public bool AllowColumnReorder { get; set; }
		public bool FullRowSelect { get; set; }
		public bool ShowNodeToolTips { get; set; }
		public IToolTipProvider DefaultToolTipProvider { get; set; }
		public Color DragDropMarkColor { get; set; }
		public Color LineColor { get; set; }

		bool _useColumns;
		public bool UseColumns
		{
			get { return _useColumns; }
			set { _useColumns = value; UpdateScroll(); }
		}

		public BorderStyle BorderStyle
		{
			get { return _border; }
			set { _border = value; UpdateScroll(); }
		}

		public ITreeModel Model
		{
			get { return _model; }
			set
			{
				if (_model != null)
				{
					_model.NodesChanged -= OnModelNodes;
					_model.NodesInserted -= OnModelNodes;
					_model.NodesRemoved -= OnModelNodes;
					_model.StructureChanged -= OnModelStructure;
				}
				_model = value;
				if (_model != null)
				{
					_model.NodesChanged += OnModelNodes;
					_model.NodesInserted += OnModelNodes;
					_model.NodesRemoved += OnModelNodes;
					_model.StructureChanged += OnModelStructure;
				}
				_root = NewRoot();
				SelectedNode = null;
				UpdateRows();
			}
		}

		public TreeNodeAdv SelectedNode
		{
			get { return _selected; }
			set
			{
				if (value == _selected)
					return;
				_selected = value;
				if (value != null)
				{
					for (var p = value.Parent; p != null; p = p.Parent)
						p.IsExpanded = true;
					UpdateRows();
					EnsureVisible(value);
				}
				Invalidate();
				if (SelectionChanged != null)
					SelectionChanged(this, EventArgs.Empty);
			}
		}

		// Searches the loaded nodes first, then loads (without expanding) the rest of the tree.
		public TreeNodeAdv FindNodeByTag(object tag)
		{
			return Find(_root, tag, false) ?? Find(_root, tag, true);
		}

		TreeNodeAdv Find(TreeNodeAdv node, object tag, bool load)
		{
			if (node != _root && Equals(node.Tag, tag))
				return node;
			if (node._children == null && (!load || node.IsLeaf))
				return null;
			foreach (var c in node.Children)
			{
				var found = Find(c, tag, load);
				if (found != null)
					return found;
			}
			return null;
		}

		// ==================== Nodes ====================

		TreeNodeAdv NewRoot()
		{
			var root = new TreeNodeAdv(this, null, null) { IsExpanded = true };
			Load(root);
			return root;
		}

		internal void Load(TreeNodeAdv node)
		{
			if (node._children != null)
				return;
			node._children = new List<TreeNodeAdv>();
			if (_model != null)
				foreach (object o in _model.GetChildren(node.Path))
					node._children.Add(NewNode(node, o));
		}

		TreeNodeAdv NewNode(TreeNodeAdv parent, object tag)
		{
			var n = new TreeNodeAdv(this, parent, tag);
			n._leaf = _model.IsLeaf(n.Path);
			return n;
		}

		// Re-reads the loaded children below node, keeping the nodes (and so their expanded state
		// and the selection) whose Tag is still there.
		void Reload(TreeNodeAdv node)
		{
			if (node._children == null)
				return;
			var old = node._children;
			node._children = new List<TreeNodeAdv>();
			foreach (object o in _model.GetChildren(node.Path))
			{
				var n = old.Find(c => Equals(c.Tag, o));
				if (n == null)
					n = NewNode(node, o);
				else
				{
					old.Remove(n);
					n._leaf = _model.IsLeaf(n.Path);
					if (n._leaf)
					{
						n._children = null;
						n.IsExpanded = false;
					}
					Reload(n);
				}
				node._children.Add(n);
			}
			foreach (var n in old)
				n.Parent = null;
		}

		/// <summary>
		/// Here each of the three node events only re-reads the loaded children below e.Path and
		/// ignores e.Children. The library instead adds, removes or updates the given nodes one by
		/// one.
		/// </summary>
		void OnModelNodes(object sender, TreeModelEventArgs e) { Refresh(e.Path); }
		void OnModelStructure(object sender, TreePathEventArgs e) { Refresh(e.Path); }

		void Refresh(TreePath path)
		{
			var node = _root;
			foreach (object o in path.FullPath)
				if (node != null)
					node = node._children == null ? null : node._children.Find(c => Equals(c.Tag, o));
			if (node == null)
				return;
			Reload(node);
			var p = _selected;
			while (p != null && p != _root)
				p = p.Parent;
			if (p == null)
				SelectedNode = null;
			UpdateRows();
		}

		internal void UpdateRows()
		{
			_rows.Clear();
			AddRows(_root);
			UpdateScroll();
		}

		void AddRows(TreeNodeAdv node)
		{
			if (node.IsExpanded && node._children != null)
				foreach (var c in node._children)
				{
					_rows.Add(c);
					AddRows(c);
				}
		}

		// ==================== Layout ====================

		int Border { get { return _border == BorderStyle.None ? 0 : _border == BorderStyle.FixedSingle ? 1 : 2; } }
		int RowHeight { get { return Font.Height + 3; } }
		int HeaderHeight { get { return _useColumns ? Font.Height + 7 : 0; } }
		int RowsTop { get { return Border + HeaderHeight; } }
		int VisibleRows { get { return Math.Max(1, (ClientSize.Height - 2 * Border - HeaderHeight) / RowHeight); } }

		Rectangle Content
		{
			get
			{
				var r = Rectangle.Inflate(ClientRectangle, -Border, -Border);
				if (_scroll.Visible)
					r.Width -= _scroll.Width;
				return r;
			}
		}

		void UpdateScroll()
		{
			int b = Border, visible = VisibleRows;
			bool need = _rows.Count > visible;
			_scroll.SetBounds(ClientSize.Width - b - _scroll.Width, b, _scroll.Width, Math.Max(0, ClientSize.Height - 2 * b));
			_top = need ? Math.Max(0, Math.Min(_top, _rows.Count - visible)) : 0;
			if (need)
			{
				_scroll.Maximum = _rows.Count - 1;
				_scroll.LargeChange = visible;
				_scroll.Value = _top;
			}
			_scroll.Visible = need;
			Invalidate();
		}

		void EnsureVisible(TreeNodeAdv node)
		{
			int i = _rows.IndexOf(node), visible = VisibleRows;
			if (i < 0)
				return;
			if (i < _top)
				_top = i;
			else if (i >= _top + visible)
				_top = i - visible + 1;
			UpdateScroll();
		}

		int ColumnLeft(int index)
		{
			int x = Content.X;
			for (int i = 0; i < index; i++)
				x += Columns[i].Width;
			return x;
		}

		int ColumnAt(int x)
		{
			for (int i = 0; i < Columns.Count; i++)
				if (x < ColumnLeft(i + 1))
					return x >= ColumnLeft(i) ? i : -1;
			return -1;
		}

		// The column whose right edge is under x, for resizing.
		int EdgeAt(int x)
		{
			for (int i = Columns.Count - 1; i >= 0; i--)
				if (Math.Abs(ColumnLeft(i + 1) - x) <= 3)
					return i;
			return -1;
		}

		int RowAt(int y)
		{
			if (y < RowsTop)
				return -1;
			int r = _top + (y - RowsTop) / RowHeight;
			return r < _rows.Count ? r : -1;
		}

		int RowY(int row) { return RowsTop + (row - _top) * RowHeight; }

		// The text area of a node's cell: in the first column it starts after the indentation
		// and the +/- glyph.
		Rectangle CellBounds(TreeNodeAdv node, int col, int y)
		{
			int x = ColumnLeft(col), w = Columns[col].Width;
			int indent = col == 0 ? (node.Level + 1) * Indent : 0;
			return new Rectangle(x + indent, y, w - indent, RowHeight);
		}

		int DropIndex(int x)
		{
			int i = ColumnAt(x);
			return i >= 0 ? i : x < Content.X ? 0 : Columns.Count - 1;
		}

		// ==================== Painting ====================

		Font NodeFont(TreeNodeAdv node)
		{
			var args = new DrawEventArgs(node, Font);
			if (DrawControl != null)
				DrawControl(this, args);
			return args.Font ?? Font;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			var g = e.Graphics;
			var content = Content;
			var rowsArea = new Rectangle(content.X, RowsTop, content.Width, content.Bottom - RowsTop);
			g.Clear(BackColor);
			bool focused = Focused;
			var selBrush = focused ? SystemBrushes.Highlight : SystemBrushes.Control;
			for (int r = _top; r < _rows.Count && RowY(r) < content.Bottom; r++)
			{
				var node = _rows[r];
				int y = RowY(r);
				bool sel = node == _selected;
				Color color = sel && focused ? SystemColors.HighlightText : ForeColor;
				g.SetClip(rowsArea);
				if (sel && FullRowSelect)
					g.FillRectangle(selBrush, content.X, y, Math.Max(content.Width, ColumnLeft(Columns.Count)), RowHeight);
				for (int i = 0; i < Columns.Count; i++)
				{
				var col = Columns[i];
					var cell = CellBounds(node, i, y);
					g.SetClip(Rectangle.Intersect(rowsArea, new Rectangle(ColumnLeft(i), y, col.Width, RowHeight)));
					if (i == 0)
					{
						DrawLines(g, node, ColumnLeft(0), y);
						if (sel && !FullRowSelect)
							g.FillRectangle(selBrush, cell);
					}
					foreach (var nc in NodeControls)
						if (nc.ParentColumn == col)
							nc.Draw(g, cell, node, NodeFont(node), color);
				}
			}
			g.ResetClip();
			if (_useColumns)
				DrawHeader(g, content);
			if (_border == BorderStyle.FixedSingle)
				ControlPaint.DrawBorder(g, ClientRectangle, SystemColors.ControlDark, ButtonBorderStyle.Solid);
			else if (_border == BorderStyle.Fixed3D)
				ControlPaint.DrawBorder3D(g, ClientRectangle, Border3DStyle.Sunken);
		}

		void DrawLines(Graphics g, TreeNodeAdv node, int x, int y)
		{
			int level = node.Level, h = RowHeight, cx = x + level * Indent + Indent / 2, my = y + h / 2;
			using (var pen = new Pen(LineColor) { DashStyle = DashStyle.Dot })
			{
				g.DrawLine(pen, cx, my, cx + Indent / 2, my);
				var siblings = node.Parent._children;
				bool first = node.Parent == _root && siblings.IndexOf(node) == 0;
				g.DrawLine(pen, cx, first ? my : y, cx, HasNext(node) ? y + h : my);
				int k = level - 1;
				for (var a = node.Parent; a != _root; a = a.Parent, k--)
					if (HasNext(a))
						g.DrawLine(pen, x + k * Indent + Indent / 2, y, x + k * Indent + Indent / 2, y + h);
			}
			if (!node.IsLeaf)
			{
				var box = new Rectangle(cx - 4, my - 4, 8, 8);
				g.FillRectangle(SystemBrushes.Window, box);
				g.DrawRectangle(SystemPens.ControlDarkDark, box);
				g.DrawLine(SystemPens.ControlText, cx - 2, my, cx + 2, my);
				if (!node.IsExpanded)
					g.DrawLine(SystemPens.ControlText, cx, my - 2, cx, my + 2);
			}
		}

		static bool HasNext(TreeNodeAdv node)
		{
			var siblings = node.Parent._children;
			return siblings.IndexOf(node) < siblings.Count - 1;
		}

		void DrawHeader(Graphics g, Rectangle content)
		{
			int h = HeaderHeight;
			g.FillRectangle(SystemBrushes.Control, content.X, content.Y, content.Width, h);
			for (int i = 0; i < Columns.Count; i++)
			{
				var col = Columns[i];
				var r = new Rectangle(ColumnLeft(i), content.Y, col.Width, h);
				if (_dragging && col == _dragged)
					g.FillRectangle(SystemBrushes.ControlDark, r);
				g.DrawLine(SystemPens.ControlDark, r.Right - 1, r.Top + 2, r.Right - 1, r.Bottom - 3);
				int arrow = col.SortOrder == SortOrder.None ? 0 : 10;
				g.DrawString(NodeTextBox.Fit(g, col.Header ?? "", Font, r.Width - 6 - arrow), Font, SystemBrushes.ControlText, new RectangleF(r.X + 3, r.Y, Math.Max(0, r.Width - 6), h), NodeTextBox.Format);
				if (arrow > 0)
				{
					int ax = r.Right - 12, ay = r.Y + h / 2;
					g.FillPolygon(SystemBrushes.ControlDark, col.SortOrder == SortOrder.Ascending
						? new[] { new Point(ax, ay + 2), new Point(ax + 8, ay + 2), new Point(ax + 4, ay - 2) }
						: new[] { new Point(ax, ay - 2), new Point(ax + 8, ay - 2), new Point(ax + 4, ay + 2) });
				}
			}
			g.DrawLine(SystemPens.ControlDark, content.X, content.Y + h - 1, content.Right, content.Y + h - 1);
			if (_dragging)
			{
				int to = DropIndex(_dragX);
				int x = to <= Columns.IndexOf(_dragged) ? ColumnLeft(to) : ColumnLeft(to + 1);
				using (var pen = new Pen(DragDropMarkColor, 3))
					g.DrawLine(pen, x, content.Y, x, content.Y + h);
			}
		}

		// ==================== Mouse ====================

		protected override void OnMouseDown(MouseEventArgs e)
		{
			Focus();
			base.OnMouseDown(e);
			if (e.Y < RowsTop)
			{
				if (e.Button != MouseButtons.Left)
					return;
				int i = EdgeAt(e.X);
				if (i >= 0)
				{
					_resizing = Columns[i];
					_startWidth = _resizing.Width;
				}
				else if (AllowColumnReorder && (i = ColumnAt(e.X)) >= 0)
					_dragged = Columns[i];
				_dragStart = e.X;
				return;
			}
			int row = RowAt(e.Y);
			if (row < 0)
				return;
			var node = _rows[row];
			int glyph = ColumnLeft(0) + node.Level * Indent;
			if (e.Button == MouseButtons.Left && Columns.Count > 0 && !node.IsLeaf && e.X >= glyph && e.X < glyph + Indent)
			{
				if (node.IsExpanded)
					node.Collapse();
				else
					node.Expand();
			}
			else
				SelectedNode = node;
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if (_resizing != null)
				_resizing.Width = _startWidth + e.X - _dragStart;
			else if (_dragged != null)
			{
				_dragging |= Math.Abs(e.X - _dragStart) > 4;
				_dragX = e.X;
				Invalidate();
			}
			else
			{
				Cursor = e.Y < RowsTop && EdgeAt(e.X) >= 0 ? Cursors.VSplit : Cursors.Default;
				UpdateToolTip(e.Location);
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			if (_dragging)
			{
				int to = DropIndex(e.X);
				if (to != Columns.IndexOf(_dragged))
				{
					Columns.Remove(_dragged);
					Columns.Insert(to, _dragged);
				}
			}
			_resizing = _dragged = null;
			_dragging = false;
			Invalidate();
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			base.OnMouseWheel(e);
			_top -= e.Delta / 40;
			UpdateScroll();
		}

		void UpdateToolTip(Point p)
		{
			string text = null;
			int col = ColumnAt(p.X), row = RowAt(p.Y);
			if (col >= 0 && p.Y < RowsTop)
				text = Columns[col].TooltipText;
			else if (col >= 0 && row >= 0 && ShowNodeToolTips)
				text = CellToolTip(_rows[row], col, RowY(row));
			if (text == _tipText)
				return;
			_tipText = text;
			_tip.SetToolTip(this, text);
		}

		string CellToolTip(TreeNodeAdv node, int col, int y)
		{
			var cell = CellBounds(node, col, y);
			foreach (var nc in NodeControls)
			{
				if (nc.ParentColumn != Columns[col])
					continue;
				if (DefaultToolTipProvider != null)
					return DefaultToolTipProvider.GetToolTip(node, nc);
				var tb = nc as NodeTextBox;
				if (tb == null)
					continue;
				string text = tb.GetLabel(node);
				using (var g = CreateGraphics())
					if (NodeTextBox.Fit(g, text, NodeFont(node), cell.Width - tb.LeftMargin) != text)
						return text;
			}
			return null;
		}

		// ==================== Keys ====================

		protected override bool IsInputKey(Keys keyData)
		{
			switch (keyData & Keys.KeyCode)
			{
				case Keys.Up: case Keys.Down: case Keys.Left: case Keys.Right:
				case Keys.Home: case Keys.End: case Keys.PageUp: case Keys.PageDown:
					return true;
			}
			return base.IsInputKey(keyData);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			if (e.Handled || _rows.Count == 0)
				return;
			var node = _selected;
			int i = _rows.IndexOf(node), last = _rows.Count - 1;
			switch (e.KeyCode)
			{
				case Keys.Up: i = Math.Max(i - 1, 0); break;
				case Keys.Down: i = Math.Min(i + 1, last); break;
				case Keys.PageUp: i = Math.Max(i - VisibleRows, 0); break;
				case Keys.PageDown: i = Math.Min(Math.Max(i, 0) + VisibleRows, last); break;
				case Keys.Home: i = 0; break;
				case Keys.End: i = last; break;
				case Keys.Left:
					if (node == null)
						return;
					if (node.IsExpanded)
						node.Collapse();
					else if (node.Parent != _root)
						SelectedNode = node.Parent;
					e.Handled = true;
					return;
				case Keys.Right:
					if (node == null || node.IsLeaf)
						return;
					if (!node.IsExpanded)
						node.Expand();
					else if (node._children.Count > 0)
						SelectedNode = node._children[0];
					e.Handled = true;
					return;
				default:
					return;
			}
			SelectedNode = _rows[i];
			e.Handled = true;
		}

		// Incremental search: the typed text (reset after a second) selects the next row whose
		// text in the first column starts with it.
		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			base.OnKeyPress(e);
			if (e.Handled || char.IsControl(e.KeyChar) || Columns.Count == 0)
				return;
			NodeTextBox tb = null;
			foreach (var nc in NodeControls)
				if (nc.ParentColumn == Columns[0] && nc is NodeTextBox && ((NodeTextBox)nc).IncrementalSearchEnabled)
					tb = (NodeTextBox)nc;
			if (tb == null)
				return;
			if (DateTime.Now - _lastKey > TimeSpan.FromSeconds(1))
				_search = "";
			_lastKey = DateTime.Now;
			_search += e.KeyChar;
			int start = _rows.IndexOf(_selected) + (_search.Length == 1 ? 1 : 0);
			for (int k = 0; k < _rows.Count; k++)
			{
				var node = _rows[(Math.Max(start, 0) + k) % _rows.Count];
				if (tb.GetLabel(node).StartsWith(_search, StringComparison.CurrentCultureIgnoreCase))
				{
					SelectedNode = node;
					break;
				}
			}
			e.Handled = true;
		}

		// ==================== Other ====================

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			UpdateScroll();
		}

		protected override void OnFontChanged(EventArgs e)
		{
			base.OnFontChanged(e);
			UpdateScroll();
		}

		protected override void OnGotFocus(EventArgs e)
		{
			base.OnGotFocus(e);
			Invalidate();
		}

		protected override void OnLostFocus(EventArgs e)
		{
			base.OnLostFocus(e);
			Invalidate();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				_tip.Dispose();
			base.Dispose(disposing);
		}
	}
}
