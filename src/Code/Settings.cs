/*
 * Keeps the add-in's user options in static fields. The static constructor loads them from the
 * registry key GL.RegistryKeySettings, so the static properties give stored values before any
 * dialog opens. Each dialog copies the fields into its controls and rechecks the two shortcut
 * entries on every edit. On OK it copies the controls back and writes them to the registry only if
 * the manager accepts the shortcuts; otherwise it reloads the fields from the registry and stays
 * open. A shortcut is a modifier prefix (^ for Ctrl, % for Alt, ^% for both) followed by one
 * character.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

using Microsoft.Win32;

namespace CaldaRen.Code
{
	internal class Settings : Form
	{
		#region Properties
		
		public static bool DefaultPreciseEvaluation
		{
			get { return _defaultPreciseEvaluation; }
		}

		public static bool HighlightCells
		{
			get
			{
				return _highlightCells;
			}
		}

		public static bool IconInRibbonGroup
		{
			get
			{
				return _iconInRibbonGroup;
			}
		}

		public static string ShortcutExplore
		{
			get
			{
				return _shortcutExplore;
			}
		}

		public static string ShortcutGoBack
		{
			get
			{
				return _shortcutGoBack;
			}
		}

		/// <summary>
		/// Can be changed for the session, but every ReadRegistry call sets it back to the stored
		/// default.
		/// </summary>
		public static bool PreciseEvaluation { get; set; }
		public static int HistoryLength
		{
			get { return 100; }
		}

		#endregion Properties

		#region Variables

		private IContainer components;
		private GroupBox groupBox1;
		private Button _buttonCancel;
		private Button _buttonOK;
		private TextBox _textGoBack;
		private ComboBox _comboGoBack;
		private TextBox _textExplore;
		private Label label2;
		private ComboBox _comboExplore;
		private Label label1;
		private GroupBox groupBox2;
		private CheckBox _checkPreciseEvaluation;
		private GroupBox groupBox3;
		private CheckBox _checkHighlightCells;
		private CheckBox _checkIconInRibbonGroup;
		private ErrorProvider errMain;

		private Manager _manager;

		private static bool _defaultPreciseEvaluation;
		private static bool _highlightCells;
		private static bool _iconInRibbonGroup;
		private static string _shortcutExplore;
		private static string _shortcutGoBack;

		#endregion Variables

		#region Constructors

		static Settings()
		{
			ReadRegistry();
		}

		public Settings(Manager manager)
		{
			InitializeComponent();
			this.Text = "Lormevia Explorer Settings";

			_manager = manager;

			string[] comboStrings = new string[] { "Ctrl +", "Alt +", "Ctrl+Alt +" };
			_comboExplore.DataSource = comboStrings;
			// Clone gives the second combo its own array, so its selection is not tied to the
			// first combo's through a shared data binding.
			_comboGoBack.DataSource = comboStrings.Clone();

			// Reloads so the form shows the stored values rather than any in-memory ones, and
			// resets PreciseEvaluation to its default.
			ReadRegistry();
			UpdateForm();
		}
		#endregion Constructors

		#region Designer

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new Container();
			ComponentResourceManager resources = new ComponentResourceManager(typeof(Settings));
			this.groupBox1 = new GroupBox();
			this._textGoBack = new TextBox();
			this._comboGoBack = new ComboBox();
			this._textExplore = new TextBox();
			this.label2 = new Label();
			this._comboExplore = new ComboBox();
			this.label1 = new Label();
			this._buttonCancel = new Button();
			this._buttonOK = new Button();
			this.groupBox2 = new GroupBox();
			this._checkPreciseEvaluation = new CheckBox();
			this.groupBox3 = new GroupBox();
			this._checkHighlightCells = new CheckBox();
			this._checkIconInRibbonGroup = new CheckBox();
			this.errMain = new ErrorProvider(this.components);
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.groupBox3.SuspendLayout();
			((ISupportInitialize)this.errMain).BeginInit();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.groupBox1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.groupBox1.Controls.Add(this._textGoBack);
			this.groupBox1.Controls.Add(this._comboGoBack);
			this.groupBox1.Controls.Add(this._textExplore);
			this.groupBox1.Controls.Add(this.label2);
			this.groupBox1.Controls.Add(this._comboExplore);
			this.groupBox1.Controls.Add(this.label1);
			this.groupBox1.Location = new Point(6, 9);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new Size(258, 81);
			this.groupBox1.TabIndex = 0;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Keyboard shortcuts";
			// 
			// _textGoBack
			// 
			this._textGoBack.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this._textGoBack.Location = new Point(228, 45);
			this._textGoBack.MaxLength = 1;
			this._textGoBack.Name = "_textGoBack";
			this._textGoBack.Size = new Size(21, 20);
			this._textGoBack.TabIndex = 3;
			this._textGoBack.TextChanged += new EventHandler(this.CheckShortcuts);
			// 
			// _comboGoBack
			// 
			this._comboGoBack.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this._comboGoBack.DropDownStyle = ComboBoxStyle.DropDownList;
			this._comboGoBack.FormattingEnabled = true;
			this._comboGoBack.Location = new Point(147, 45);
			this._comboGoBack.Name = "_comboGoBack";
			this._comboGoBack.Size = new Size(75, 21);
			this._comboGoBack.TabIndex = 2;
			this._comboGoBack.SelectedIndexChanged += new EventHandler(this.CheckShortcuts);
			// 
			// _textExplore
			// 
			this._textExplore.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this._textExplore.Location = new Point(228, 19);
			this._textExplore.MaxLength = 1;
			this._textExplore.Name = "_textExplore";
			this._textExplore.Size = new Size(21, 20);
			this._textExplore.TabIndex = 1;
			this._textExplore.TextChanged += new EventHandler(this.CheckShortcuts);
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new Point(6, 48);
			this.label2.Name = "label2";
			this.label2.Size = new Size(117, 13);
			this.label2.TabIndex = 0;
			this.label2.Text = "Go to last explored cell:";
			// 
			// _comboExplore
			// 
			this._comboExplore.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this._comboExplore.DropDownStyle = ComboBoxStyle.DropDownList;
			this._comboExplore.FormattingEnabled = true;
			this._comboExplore.Location = new Point(147, 18);
			this._comboExplore.Name = "_comboExplore";
			this._comboExplore.Size = new Size(75, 21);
			this._comboExplore.TabIndex = 0;
			this._comboExplore.SelectedIndexChanged += new EventHandler(this.CheckShortcuts);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new Point(6, 22);
			this.label1.Name = "label1";
			this.label1.Size = new Size(96, 13);
			this.label1.TabIndex = 0;
			this.label1.Text = "Explore active cell:";
			// 
			// _buttonCancel
			// 
			this._buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this._buttonCancel.DialogResult = DialogResult.Cancel;
			this._buttonCancel.Location = new Point(190, 229);
			this._buttonCancel.Name = "_buttonCancel";
			this._buttonCancel.Size = new Size(74, 24);
			this._buttonCancel.TabIndex = 4;
			this._buttonCancel.Text = "Cancel";
			this._buttonCancel.UseVisualStyleBackColor = true;
			// 
			// _buttonOK
			// 
			this._buttonOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this._buttonOK.DialogResult = DialogResult.OK;
			this._buttonOK.Location = new Point(110, 229);
			this._buttonOK.Name = "_buttonOK";
			this._buttonOK.Size = new Size(74, 24);
			this._buttonOK.TabIndex = 3;
			this._buttonOK.Text = "OK";
			this._buttonOK.UseVisualStyleBackColor = true;
			this._buttonOK.Click += new EventHandler(this._buttonOK_Click);
			// 
			// groupBox2
			// 
			this.groupBox2.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.groupBox2.Controls.Add(this._checkPreciseEvaluation);
			this.groupBox2.Location = new Point(6, 96);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new Size(258, 45);
			this.groupBox2.TabIndex = 1;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Evaluation mode";
			// 
			// _checkPreciseEvaluation
			// 
			this._checkPreciseEvaluation.AutoSize = true;
			this._checkPreciseEvaluation.Location = new Point(10, 19);
			this._checkPreciseEvaluation.Name = "_checkPreciseEvaluation";
			this._checkPreciseEvaluation.Size = new Size(217, 17);
			this._checkPreciseEvaluation.TabIndex = 0;
			this._checkPreciseEvaluation.Text = "Precise formula evaluation (may be slow)";
			this._checkPreciseEvaluation.UseVisualStyleBackColor = true;
			// 
			// groupBox3
			// 
			this.groupBox3.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.groupBox3.Controls.Add(this._checkHighlightCells);
			this.groupBox3.Controls.Add(this._checkIconInRibbonGroup);
			this.groupBox3.Location = new Point(6, 148);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new Size(258, 70);
			this.groupBox3.TabIndex = 2;
			this.groupBox3.TabStop = false;
			this.groupBox3.Text = "Other options";
			// 
			// _checkHighlightCells
			// 
			this._checkHighlightCells.AutoSize = true;
			this._checkHighlightCells.Location = new Point(10, 42);
			this._checkHighlightCells.Name = "_checkHighlightCells";
			this._checkHighlightCells.Size = new Size(188, 17);
			this._checkHighlightCells.TabIndex = 1;
			this._checkHighlightCells.Text = "Highlight selected cells with colour";
			this._checkHighlightCells.UseVisualStyleBackColor = true;
			// 
			// _checkIconInRibbonGroup
			// 
			this._checkIconInRibbonGroup.AutoSize = true;
			this._checkIconInRibbonGroup.Location = new Point(10, 19);
			this._checkIconInRibbonGroup.Margin = new Padding(3, 3, 0, 3);
			this._checkIconInRibbonGroup.Name = "_checkIconInRibbonGroup";
			this._checkIconInRibbonGroup.Size = new Size(230, 17);
			this._checkIconInRibbonGroup.TabIndex = 0;
			this._checkIconInRibbonGroup.Text = "Show icon in Formula Auditing ribbon group";
			this._checkIconInRibbonGroup.UseVisualStyleBackColor = true;
			// 
			// errMain
			// 
			this.errMain.BlinkStyle = ErrorBlinkStyle.NeverBlink;
			this.errMain.ContainerControl = this;
			// 
			// Settings
			// 
			this.AcceptButton = this._buttonOK;
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.CancelButton = this._buttonCancel;
			this.ClientSize = new Size(271, 261);
			this.Controls.Add(this.groupBox3);
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this._buttonCancel);
			this.Controls.Add(this._buttonOK);
			this.Controls.Add(this.groupBox1);
			this.FormBorderStyle = FormBorderStyle.FixedSingle;
			this.Icon = (Icon)resources.GetObject("$this.Icon");
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Settings";
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Lormevia Explorer Settings";
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.groupBox2.ResumeLayout(false);
			this.groupBox2.PerformLayout();
			this.groupBox3.ResumeLayout(false);
			this.groupBox3.PerformLayout();
			((ISupportInitialize)this.errMain).EndInit();
			this.ResumeLayout(false);
		}

		#endregion Designer

		#region Form Management

		private static void ReadRegistry()
		{
			using (RegistryKey key = GL.RegistryKeySettings)
			{
				// Flags are expected as integer values, 0 or 1; a missing value defaults to 1, so
				// each option starts enabled.
				_defaultPreciseEvaluation = Convert.ToBoolean((int)key.GetValue("PreciseEvaluation", 1));
				_highlightCells = Convert.ToBoolean((int)key.GetValue("HighlightCells", 1));
				_iconInRibbonGroup = Convert.ToBoolean((int)key.GetValue("IconInRibbonGroup", 1));
				_shortcutExplore = (string)key.GetValue("ShortcutExplore", "^q");
				_shortcutGoBack = (string)key.GetValue("ShortcutGoBack", "%q");

				PreciseEvaluation = _defaultPreciseEvaluation;
			}
		}

		private void UpdateRegistry()
		{
			using (RegistryKey key = GL.RegistryKeySettings)
			{
				key.SetValue("PreciseEvaluation", Convert.ToInt32(_defaultPreciseEvaluation));
				key.SetValue("HighlightCells", Convert.ToInt32(_highlightCells));
				key.SetValue("IconInRibbonGroup", Convert.ToInt32(_iconInRibbonGroup));
				key.SetValue("ShortcutExplore", _shortcutExplore);
				key.SetValue("ShortcutGoBack", _shortcutGoBack);
			}
		}

		private void ReadForm()
		{
			_defaultPreciseEvaluation = _checkPreciseEvaluation.Checked;
			_highlightCells = _checkHighlightCells.Checked;
			_iconInRibbonGroup = _checkIconInRibbonGroup.Checked;
			_shortcutExplore = ReadShortcutControls(_comboExplore, _textExplore);
			_shortcutGoBack = ReadShortcutControls(_comboGoBack, _textGoBack);
		}

		private void UpdateForm()
		{
			_checkPreciseEvaluation.Checked = _defaultPreciseEvaluation;
			_checkHighlightCells.Checked = _highlightCells;
			_checkIconInRibbonGroup.Checked = _iconInRibbonGroup;
			UpdateShortcutControls(_comboExplore, _textExplore, _shortcutExplore);
			UpdateShortcutControls(_comboGoBack, _textGoBack, _shortcutGoBack);
		}

		private void _buttonOK_Click(object sender, EventArgs e)
		{
			// The old state is kept so the ribbon control is refreshed only when this option
			// actually changed.
			bool iconState = _iconInRibbonGroup;

			ReadForm();

			// Runs after ReadForm, so the static shortcut fields already hold the new entries.
			if (_manager.SetupExcelShortcuts())
			{
				UpdateRegistry();
				if (_iconInRibbonGroup != iconState)
				{
					_manager.Ribbon.InvalidateControl(GL.CommandExploreFormula);
				}
			}
			else
			{
				// Keeps the dialog open when the shortcuts cannot be applied, and nothing is
				// written to the registry; the settings in memory go back to the stored ones.
				ReadRegistry();
				this.DialogResult = DialogResult.None;
			}
		}

		#endregion Form Management

		#region Shortcuts

		/// <summary>
		/// Maps the combo index to a prefix, for example index 2 with text "q" gives "^%q". Empty
		/// text or no selection gives "".
		/// </summary>
		private string ReadShortcutControls(ComboBox combo, TextBox textBox)
		{
			if (textBox.Text.Length > 0)
			{
				switch (combo.SelectedIndex)
				{
					case 0: return "^" + textBox.Text;
					case 1: return "%" + textBox.Text;
					case 2: return "^%" + textBox.Text;
				}
			}
			return "";
		}

		private void UpdateShortcutControls(ComboBox combo, TextBox textBox, string shortcut)
		{
			// Only the two-character prefix "^%" gives length 3; otherwise the first character
			// picks Alt or Ctrl. For example "%q" selects index 1 and puts "q" in the box. The
			// shortcut must not be empty.
			if (shortcut.Length == 3)
			{
				combo.SelectedIndex = 2;
			}
			else if (shortcut[0] == '%')
			{
				combo.SelectedIndex = 1;
			}
			else
			{
				combo.SelectedIndex = 0;
			}
			textBox.Text = shortcut.Substring(shortcut.Length - 1);
		}

		private void CheckShortcuts(object sender, EventArgs e)
		{
			// Check for illegal entries.
			List<Control> errorControls = new List<Control>();
			// Both empty entries also compare equal, but the length checks below flag them anyway.
			bool sameEntry = ReadShortcutControls(_comboExplore, _textExplore) == ReadShortcutControls(_comboGoBack, _textGoBack);

			// Errors sit on the combos, not the text boxes. A duplicate flags both combos, for
			// example Ctrl + q entered twice.
			if (_textExplore.Text.Length != 1 || sameEntry)
				errorControls.Add(_comboExplore);
			if (_textGoBack.Text.Length != 1 || sameEntry)
				errorControls.Add(_comboGoBack);

			// A control that is now valid loses an error icon from an earlier check.
			errMain.SetError(_comboExplore, "");
			errMain.SetError(_comboGoBack, "");

			if (errorControls.Count > 0)
			{
				foreach (Control control in errorControls)
				{
					errMain.SetIconAlignment(control, ErrorIconAlignment.TopLeft);
					errMain.SetError(control, "Please enter a valid and unique shortcut key");
				}
				// OK stays disabled while any error stands, so ReadForm never gets an empty or
				// duplicate shortcut.
				_buttonOK.Enabled = false;
			}
			else
			{
				_buttonOK.Enabled = true;
			}
		}
		#endregion Shortcuts
	}
}
