namespace CaldaRen.Code
{
    internal partial class Explorer
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button _buttonOK;
        private Aga.Controls.Tree.TreeColumn _columnElement;
        private Aga.Controls.Tree.TreeColumn _columnLocation;
        private Aga.Controls.Tree.TreeColumn _columnValue;
        private Aga.Controls.Tree.NodeControls.NodeTextBox _element;
        private Aga.Controls.Tree.NodeControls.NodeTextBox _location;
        private Aga.Controls.Tree.NodeControls.NodeTextBox _value;
        private System.Windows.Forms.SplitContainer _split;
        private Aga.Controls.Tree.TreeViewAdv _treeView;
        private System.Windows.Forms.CheckBox _preciseBox;
        private Aga.Controls.Tree.TreeColumn _columnInfo;
        private Aga.Controls.Tree.NodeControls.NodeTextBox _info;
        private System.Windows.Forms.RichTextBox _textBox;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this._buttonOK = new System.Windows.Forms.Button();
            this._split = new System.Windows.Forms.SplitContainer();
            this._treeView = new Aga.Controls.Tree.TreeViewAdv();
            this._columnElement = new Aga.Controls.Tree.TreeColumn();
            this._columnInfo = new Aga.Controls.Tree.TreeColumn();
            this._columnValue = new Aga.Controls.Tree.TreeColumn();
            this._columnLocation = new Aga.Controls.Tree.TreeColumn();
            this._element = new Aga.Controls.Tree.NodeControls.NodeTextBox();
            this._info = new Aga.Controls.Tree.NodeControls.NodeTextBox();
            this._location = new Aga.Controls.Tree.NodeControls.NodeTextBox();
            this._value = new Aga.Controls.Tree.NodeControls.NodeTextBox();
            this._textBox = new System.Windows.Forms.RichTextBox();
            this._preciseBox = new System.Windows.Forms.CheckBox();
            ((System.ComponentModel.ISupportInitialize)(this._split)).BeginInit();
            this._split.Panel1.SuspendLayout();
            this._split.Panel2.SuspendLayout();
            this._split.SuspendLayout();
            this.SuspendLayout();
            // 
            // _buttonOK
            // 
            this._buttonOK.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this._buttonOK.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._buttonOK.Location = new System.Drawing.Point(439, 265);
            this._buttonOK.Name = "_buttonOK";
            this._buttonOK.Size = new System.Drawing.Size(75, 23);
            this._buttonOK.TabIndex = 2;
            this._buttonOK.Text = "OK";
            this._buttonOK.UseVisualStyleBackColor = true;
            this._buttonOK.Click += new System.EventHandler(this._buttonOK_Click);
            // 
            // _split
            // 
            this._split.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom
                | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this._split.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._split.Location = new System.Drawing.Point(6, 12);
            this._split.Name = "_split";
            this._split.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this._split.Panel1.Controls.Add(this._treeView);
            this._split.Panel2.Controls.Add(this._textBox);
            this._split.Size = new System.Drawing.Size(508, 247);
            this._split.SplitterDistance = 175;
            this._split.TabIndex = 0;
            this._split.TabStop = false;
            // 
            // _treeView
            // 
            this._treeView.AllowColumnReorder = true;
            this._treeView.BackColor = System.Drawing.SystemColors.Window;
            this._treeView.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this._treeView.CausesValidation = false;
            this._treeView.Columns.Add(this._columnElement);
            this._treeView.Columns.Add(this._columnInfo);
            this._treeView.Columns.Add(this._columnValue);
            this._treeView.Columns.Add(this._columnLocation);
            this._treeView.DefaultToolTipProvider = null;
            this._treeView.Dock = System.Windows.Forms.DockStyle.Fill;
            this._treeView.DragDropMarkColor = System.Drawing.Color.Black;
            this._treeView.FullRowSelect = true;
            this._treeView.LineColor = System.Drawing.SystemColors.ControlDark;
            this._treeView.Location = new System.Drawing.Point(0, 0);
            this._treeView.Model = null;
            this._treeView.Name = "_treeView";
            this._treeView.NodeControls.Add(this._element);
            this._treeView.NodeControls.Add(this._info);
            this._treeView.NodeControls.Add(this._location);
            this._treeView.NodeControls.Add(this._value);
            this._treeView.SelectedNode = null;
            this._treeView.ShowNodeToolTips = true;
            this._treeView.Size = new System.Drawing.Size(506, 173);
            this._treeView.TabIndex = 0;
            this._treeView.UseColumns = true;
            this._treeView.SelectionChanged += new System.EventHandler(this._treeView_SelectionChanged);
            this._treeView.DrawControl += new System.EventHandler<Aga.Controls.Tree.NodeControls.DrawEventArgs>(this._treeView_DrawControl);
            this._treeView.DoubleClick += new System.EventHandler(this._treeView_DoubleClick);
            this._treeView.KeyDown += new System.Windows.Forms.KeyEventHandler(this._treeView_KeyDown);
            // 
            // _columnElement
            // 
            this._columnElement.Header = "Element";
            this._columnElement.MinColumnWidth = 30;
            this._columnElement.SortOrder = System.Windows.Forms.SortOrder.None;
            this._columnElement.TooltipText = null;
            this._columnElement.Width = 180;
            // 
            // _columnInfo
            // 
            this._columnInfo.Header = "Info";
            this._columnInfo.SortOrder = System.Windows.Forms.SortOrder.None;
            this._columnInfo.TooltipText = null;
            this._columnInfo.Width = 100;
            // 
            // _columnValue
            // 
            this._columnValue.Header = "Value";
            this._columnValue.SortOrder = System.Windows.Forms.SortOrder.None;
            this._columnValue.TooltipText = null;
            this._columnValue.Width = 120;
            // 
            // _columnLocation
            // 
            this._columnLocation.Header = "Location";
            this._columnLocation.SortOrder = System.Windows.Forms.SortOrder.None;
            this._columnLocation.TooltipText = null;
            this._columnLocation.Width = 100;
            // 
            // _element
            // 
            this._element.DataPropertyName = "DisplayElement";
            this._element.IncrementalSearchEnabled = true;
            this._element.LeftMargin = 0;
            this._element.ParentColumn = this._columnElement;
            this._element.Trimming = System.Drawing.StringTrimming.EllipsisCharacter;
            // 
            // _info
            // 
            this._info.DataPropertyName = "DisplayInfo";
            this._info.IncrementalSearchEnabled = true;
            this._info.LeftMargin = 3;
            this._info.ParentColumn = this._columnInfo;
            this._info.Trimming = System.Drawing.StringTrimming.EllipsisCharacter;
            // 
            // _location
            // 
            this._location.DataPropertyName = "DisplayLocation";
            this._location.IncrementalSearchEnabled = true;
            this._location.LeftMargin = 2;
            this._location.ParentColumn = this._columnLocation;
            this._location.Trimming = System.Drawing.StringTrimming.EllipsisCharacter;
            // 
            // _value
            // 
            this._value.DataPropertyName = "DisplayValue";
            this._value.IncrementalSearchEnabled = true;
            this._value.LeftMargin = 2;
            this._value.ParentColumn = this._columnValue;
            this._value.Trimming = System.Drawing.StringTrimming.EllipsisCharacter;
            // 
            // _textBox
            // 
            this._textBox.BackColor = System.Drawing.SystemColors.Window;
            this._textBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this._textBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this._textBox.Location = new System.Drawing.Point(0, 0);
            this._textBox.Name = "_textBox";
            this._textBox.ReadOnly = true;
            this._textBox.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Vertical;
            this._textBox.Size = new System.Drawing.Size(506, 66);
            this._textBox.TabIndex = 1;
            this._textBox.Text = "";
            this._textBox.SelectionChanged += new System.EventHandler(this._textBox_SelectionChanged);
            this._textBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this._treeView_KeyDown);
            // 
            // _preciseBox
            // 
            this._preciseBox.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this._preciseBox.AutoSize = true;
            this._preciseBox.Location = new System.Drawing.Point(6, 269);
            this._preciseBox.Name = "_preciseBox";
            this._preciseBox.Size = new System.Drawing.Size(113, 17);
            this._preciseBox.TabIndex = 1;
            this._preciseBox.Text = "&Precise evaluation";
            this._preciseBox.UseVisualStyleBackColor = true;
            this._preciseBox.CheckedChanged += new System.EventHandler(this._preciseBox_CheckedChanged);
            // 
            // Explorer
            // 
            this.AcceptButton = this._buttonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this._buttonOK;
            this.ClientSize = new System.Drawing.Size(518, 293);
            this.Controls.Add(this._preciseBox);
            this.Controls.Add(this._split);
            this.Controls.Add(this._buttonOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(220, 117);
            this.Name = "Explorer";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Lormevia Explorer 2.0 Beta";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.ExplorerForm_FormClosed);
            this.Load += new System.EventHandler(this.Explorer_Load);
            this._split.Panel1.ResumeLayout(false);
            this._split.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._split)).EndInit();
            this._split.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
