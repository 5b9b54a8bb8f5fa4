// EXCEL.exe, the Excel stand-in's host program: `mono EXCEL.exe <add-in dll> [book.xlsx]` loads the add-in as
// Excel loads a COM add-in and shows one window: ribbon buttons, a sheet chooser, a formula bar and the sheet.
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ClosedXML.Excel;
using Extensibility;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelStandIn
{
	/// <summary>
	/// Hosts the add-in in one window. Main opens the named workbook or adds one, then loads the
	/// first public, non-abstract IDTExtensibility2 class from the add-in assembly. It calls
	/// OnConnection and OnStartupComplete on that class, and on closing calls OnBeginShutdown and
	/// OnDisconnection. HostForm shows the active sheet's first 30 rows and 12 columns in a grid
	/// and writes edits back as formulas. It also lists every workbook's sheets, shows the add-in's
	/// ribbon buttons, and passes Ctrl or Alt letter and digit keys bound with OnKey to SendKeys.
	/// </summary>
	static class Program
	{
		[STAThread]
		static int Main(string[] args)
		{
			if (args.Length == 0)
			{
				Console.Error.WriteLine("usage: EXCEL.exe <path of add-in dll> [book.xlsx]");
				return 2;
			}
			Application.EnableVisualStyles();
			var app = new Excel.Application();
			if (args.Length > 1)
				app.Workbooks.Open(args[1]);
			else
				app.Workbooks.Add();
			var form = new HostForm(app);
			app.Hwnd = (int)form.Handle;
			IDTExtensibility2 addin = null;
			Array custom = new object[0];
			try
			{
				var type = Assembly.LoadFrom(args[0]).GetTypes().FirstOrDefault(t => t.IsPublic && !t.IsAbstract && typeof(IDTExtensibility2).IsAssignableFrom(t));
				if (type == null)
					Console.Error.WriteLine("No public class implements IDTExtensibility2 in " + args[0]);
				else
				{
					addin = (IDTExtensibility2)Activator.CreateInstance(type);
					// Excel passes the add-in's COMAddIn object as AddInInst, but this host passes
					// null.
					addin.OnConnection(app, ext_ConnectMode.ext_cm_Startup, null, ref custom);
					addin.OnStartupComplete(ref custom);
				}
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("Add-in failed to load: " + e);
			}
			form.FormClosing += (s, e) =>
			{
				if (addin == null)
					return;
				addin.OnBeginShutdown(ref custom);
				addin.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
				addin = null;
			};
			Application.Run(form);
			return 0;
		}
	}

	class HostForm : Form
	{
		const int RowCount = 30, ColumnCount = 12;
		Excel.Application app;
		FlowLayoutPanel ribbon = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
		ComboBox sheets = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
		TextBox formulaBar = new TextBox { Dock = DockStyle.Top };
		DataGridView grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersWidth = 50 };
		bool busy, pending;

		public HostForm(Excel.Application app)
		{
			this.app = app;
			ClientSize = new Size(1000, 700);
			for (int c = 1; c <= ColumnCount; c++)
				grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = XLHelper.GetColumnLetterFromNumber(c), SortMode = DataGridViewColumnSortMode.NotSortable, Width = 75 });
			grid.Rows.Add(RowCount);
			foreach (DataGridViewRow row in grid.Rows)
				row.HeaderCell.Value = (row.Index + 1).ToString();
			Controls.AddRange(new Control[] { grid, formulaBar, sheets, ribbon });

			grid.CellBeginEdit += (s, e) => grid[e.ColumnIndex, e.RowIndex].Value = Sheet.Cells[e.RowIndex + 1, e.ColumnIndex + 1].Formula;
			grid.CellEndEdit += (s, e) => Write(Sheet.Cells[e.RowIndex + 1, e.ColumnIndex + 1], grid[e.ColumnIndex, e.RowIndex].Value as string);
			grid.SelectionChanged += (s, e) => SelectFromGrid();
			formulaBar.KeyDown += (s, e) =>
			{
				if (e.KeyCode == Keys.Enter && app.ActiveCell != null)
					Write(app.ActiveCell, formulaBar.Text);
			};
			sheets.SelectedIndexChanged += (s, e) =>
			{
				if (!busy && sheets.SelectedItem is string item)
				{
					int i = item.LastIndexOf('!');
					((Excel.Worksheet)app.Workbooks[item.Substring(0, i)].Worksheets[item.Substring(i + 1)]).Activate();
				}
			};
			app.Changed += (s, e) =>
			{
				if (!pending && IsHandleCreated)
					BeginInvoke((Action)(() => { pending = false; RefreshSheet(); }));
				pending = true;
			};
			app.RibbonChanged += (s, e) => BeginInvoke((Action)RefreshRibbon);
			Shown += (s, e) => { RefreshRibbon(); RefreshSheet(); };
		}

		Excel.Worksheet Sheet { get { return (Excel.Worksheet)app.ActiveSheet; } }

		void Write(Excel.Range cell, string text)
		{
			if (cell.Formula != (text ?? ""))
				Run(() => cell.Formula = text ?? "");
		}

		static void Run(Action action)
		{
			try { action(); }
			catch (Exception e) { MessageBox.Show(e.Message, "Excel (stand-in)"); }
		}

		void SelectFromGrid()
		{
			if (busy || Sheet == null || grid.SelectedCells.Count == 0)
				return;
			busy = true;
			GridSelection().Select();
			busy = false;
			formulaBar.Text = app.ActiveCell.Formula;
		}

		Excel.Range GridSelection()
		{
			var cells = grid.SelectedCells.Cast<DataGridViewCell>().ToList();
			return cells.Count == 0 ? null : Sheet.get_Range(Sheet.Cells[cells.Min(c => c.RowIndex) + 1, cells.Min(c => c.ColumnIndex) + 1],
				Sheet.Cells[cells.Max(c => c.RowIndex) + 1, cells.Max(c => c.ColumnIndex) + 1]);
		}

		void RefreshRibbon()
		{
			ribbon.Controls.Clear();
			foreach (var button in app.Buttons)
			{
				string id = (string)button.Attribute("id");
				bool visible = true;
				try { visible = app.IsRibbonButtonVisible(id); }
				catch (Exception e) { Console.Error.WriteLine(e.Message); }
				if (visible)
				{
					var b = new Button { Text = (string)button.Attribute("label") ?? id, AutoSize = true };
					b.Click += (s, e) => Run(() => app.ClickRibbonButton(id));
					ribbon.Controls.Add(b);
				}
			}
		}

		void RefreshSheet()
		{
			if (busy || IsDisposed)
				return;
			busy = true;
			var sheet = Sheet;
			Text = (app.ActiveWorkbook?.Name ?? "") + " - Excel (stand-in)";
			sheets.Items.Clear();
			foreach (Excel.Workbook book in app.Workbooks)
				foreach (Excel.Worksheet ws in book.Worksheets)
					sheets.Items.Add(book.Name + "!" + ws.Name);
			if (sheet != null)
			{
				sheets.SelectedItem = ((Excel.Workbook)sheet.Parent).Name + "!" + sheet.Name;
				foreach (DataGridViewRow row in grid.Rows)
					foreach (DataGridViewCell cell in row.Cells)
					{
						var range = sheet.Cells[row.Index + 1, cell.ColumnIndex + 1];
						cell.Value = range.Text;
						int bgr = Convert.ToInt32(range.Interior.Color);
						cell.Style.BackColor = bgr == 16777215 ? Color.Empty : Color.FromArgb(bgr & 255, bgr >> 8 & 255, bgr >> 16 & 255);
					}
				var selection = (Excel.Range)app.Selection;
				var active = app.ActiveCell;
				if (GridSelection()?.get_Address() != selection.get_Address())
				{
					if (active.Row <= RowCount && active.Column <= ColumnCount)
						grid.CurrentCell = grid[active.Column - 1, active.Row - 1];
					grid.ClearSelection();
				}
				for (int r = selection.Row; r < selection.Row + selection.Rows.Count && r <= RowCount; r++)
					for (int c = selection.Column; c < selection.Column + selection.Columns.Count && c <= ColumnCount; c++)
						grid[c - 1, r - 1].Selected = true;
				formulaBar.Text = active.Formula;
			}
			busy = false;
		}

		// Keys bound with OnKey run their macro, wherever the focus is in the window.
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			var code = keyData & Keys.KeyCode;
			if ((keyData & (Keys.Control | Keys.Alt)) != 0 && (code >= Keys.A && code <= Keys.Z || code >= Keys.D0 && code <= Keys.D9))
			{
				string key = ((keyData & Keys.Control) != 0 ? "^" : "") + ((keyData & Keys.Alt) != 0 ? "%" : "") + ((keyData & Keys.Shift) != 0 ? "+" : "") + char.ToLowerInvariant((char)code);
				if (app.HasKey(key))
				{
					Run(() => app.SendKeys(key));
					return true;
				}
			}
			return base.ProcessCmdKey(ref msg, keyData);
		}
	}
}
