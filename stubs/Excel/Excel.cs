// A stand-in for Excel's object model (Microsoft.Office.Interop.Excel), written from its callers in src/.
// Cells, formulas and calculation are handed to ClosedXML; wrappers are cached (one sheet = one Worksheet).
// It runs no VBA. Its one rule for add-in workbooks, <prefix> being the workbook's name without extension:
// - Run("<Book>!<prefix>Init", obj, ...) keeps obj as the add-in's object (AddinObject), then delivers the
//   ribbon's onLoad: the public method named by customUI's onLoad is called on obj with an IRibbonUI;
// - Run("<Book>!<prefix><Name>") calls the public method <Name> (no arguments) on that object;
// - a ribbon button's onAction / getVisible calls the same-named public method on it with an IRibbonControl.
// Exceptions of the called method surface unwrapped. That is what the add-in's VBA module does in Excel.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ClosedXML.Excel;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
	public enum XlCalculation { xlCalculationAutomatic = -4105, xlCalculationManual = -4135, xlCalculationSemiautomatic = 2 }
	public enum XlReferenceStyle { xlA1 = 1, xlR1C1 = -4150 }
	public enum XlColorIndex { xlColorIndexAutomatic = -4105, xlColorIndexNone = -4142 }

	public class Application
	{
		internal List<Workbook> Books = new List<Workbook>();
		internal Workbook ActiveBook;
		internal event EventHandler Changed;
		Dictionary<string, string> keys = new Dictionary<string, string>();
		bool screenUpdating = true;

		public Application() { Workbooks = new Workbooks(this); }

		internal void Touch() { if (screenUpdating) Changed?.Invoke(this, EventArgs.Empty); }
		internal static COMException Com(string message) { return new COMException(message, unchecked((int)0x800A03EC)); }

		public Workbooks Workbooks { get; }
		public Workbook ActiveWorkbook { get { return ActiveBook; } }
		public object ActiveSheet { get { return ActiveBook?.Active; } }
		public Range ActiveCell { get { return ActiveBook?.Active?.Selected[1, 1]; } }
		public object Selection { get { return ActiveBook?.Active?.Selected; } }
		public XlCalculation Calculation { get; set; } = XlCalculation.xlCalculationAutomatic;
		public bool ScreenUpdating { get { return screenUpdating; } set { screenUpdating = value; Touch(); } }
		/// <summary>
		/// Always "16.0" here, whatever is installed, while Excel reports its own version string.
		/// </summary>
		public string Version { get { return "16.0"; } }
		/// <summary>
		/// A fixed number in this stub, while Excel reports the build it is running.
		/// </summary>
		public int Build { get { return 17328; } }
		/// <summary>
		/// The folder of the assembly holding this class, not Excel's install folder as in Excel.
		/// </summary>
		public string Path { get { return System.IO.Path.GetDirectoryName(typeof(Application).Assembly.Location); } }
		public int Hwnd { get; internal set; }
		public string Name { get { return "Microsoft Excel"; } }
		public object AddinObject { get; private set; }

		public object Evaluate(object Name)
		{
			return ActiveBook?.Active == null ? Range.ErrCode(XLError.NameNotRecognized) : ActiveBook.Active.Evaluate(Name);
		}

		public Range Intersect(Range Arg1, Range Arg2)
		{
			int r1 = Math.Max(Arg1.R1, Arg2.R1), c1 = Math.Max(Arg1.C1, Arg2.C1), r2 = Math.Min(Arg1.R2, Arg2.R2), c2 = Math.Min(Arg1.C2, Arg2.C2);
			return Arg1.Sheet != Arg2.Sheet || r1 > r2 || c1 > c2 ? null : new Range(Arg1.Sheet, r1, c1, r2, c2);
		}

		static readonly Regex RefRx = new Regex(@"^(?:(?:'(?:\[(?<b>[^\]]+)\])?(?<s>(?:[^']|'')+)'|(?:\[(?<b>[^\]]+)\])?(?<s>[\w.]+))!)?(?<a>\$?[A-Z]{1,3}\$?\d+(?::\$?[A-Z]{1,3}\$?\d+)?|\$?[A-Z]{1,3}:\$?[A-Z]{1,3}|\$?\d+:\$?\d+)$", RegexOptions.IgnoreCase);

		// A reference or the name of a range, seen from the sheet ws; null when the text is neither.
		internal Range Reference(string text, Worksheet ws, bool names = true)
		{
			var m = RefRx.Match(text.Trim());
			if (m.Success)
			{
				var book = m.Groups["b"].Success ? Books.FirstOrDefault(b => b.Name.Equals(m.Groups["b"].Value, StringComparison.OrdinalIgnoreCase)) : ws.Book;
				var sheet = !m.Groups["s"].Success ? ws : book?.Sheets.Find(m.Groups["s"].Value.Replace("''", "'"));
				return sheet?.get_Range(m.Groups["a"].Value);
			}
			var name = names ? ws.Names.Find(text) ?? ws.Book.Names.Find(text) : null;
			return name == null ? null : Reference(name.D.RefersTo, ws, false);
		}

		public object Run(object Macro, params object[] args)
		{
			string macro = Macro.ToString();
			int i = macro.LastIndexOf('!');
			var book = Workbooks[macro.Substring(0, Math.Max(i, 0))];
			string prefix = System.IO.Path.GetFileNameWithoutExtension(book.Name), name = macro.Substring(i + 1);
			if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				throw Com("Cannot run the macro '" + macro + "'.");
			name = name.Substring(prefix.Length);
			if (!name.Equals("Init", StringComparison.OrdinalIgnoreCase))
				return Call(name);
			AddinObject = args[0];
			if (book.OnLoad != null)
				Call(book.OnLoad, new Ribbon { App = this });
			RibbonChanged?.Invoke(this, EventArgs.Empty);
			return null;
		}

		object Call(string method, params object[] args)
		{
			var m = AddinObject?.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
			if (m == null)
				throw Com("Cannot run the macro '" + method + "'.");
			try { return m.Invoke(AddinObject, args); }
			catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
		}

		static string KeyOf(string key)
		{
			int n = key.Length - key.TrimStart('^', '%', '+').Length;
			string mods = key.Substring(0, n);
			return (mods.Contains("^") ? "^" : "") + (mods.Contains("%") ? "%" : "") + (mods.Contains("+") ? "+" : "") + key.Substring(n).ToLowerInvariant();
		}

		public void OnKey(string Key, object Procedure)
		{
			if (Procedure is string p && p != "")
				keys[KeyOf(Key)] = p;
			else
				keys.Remove(KeyOf(Key));
		}

		internal bool HasKey(string key) { return keys.ContainsKey(KeyOf(key)); }

		/// <summary>
		/// Sends no keystrokes and ignores Wait: only a key bound through OnKey has an effect, by
		/// running its macro. Excel sends the keys to the active window.
		/// </summary>
		public void SendKeys(object Keys, object Wait = null)
		{
			if (keys.TryGetValue(KeyOf(Keys.ToString()), out string macro))
				Run(macro);
		}

		// The ribbon: the button elements of the open add-in workbooks' customUI.xml.
		internal IEnumerable<XElement> Buttons { get { return Books.SelectMany(b => b.Buttons); } }
		XElement Button(string id) { return Buttons.First(b => (string)b.Attribute("id") == id); }
		public IEnumerable<string> RibbonButtonIds { get { return Buttons.Select(b => (string)b.Attribute("id")).ToList(); } }
		public event EventHandler RibbonChanged;
		internal void RaiseRibbonChanged() { RibbonChanged?.Invoke(this, EventArgs.Empty); }

		public void ClickRibbonButton(string id)
		{
			Call((string)Button(id).Attribute("onAction"), new Control { Button = Button(id) });
		}

		public bool IsRibbonButtonVisible(string id)
		{
			var button = Button(id);
			var getVisible = (string)button.Attribute("getVisible");
			return getVisible == null || AddinObject == null ? (string)button.Attribute("visible") != "false" : (bool)Call(getVisible, new Control { Button = button });
		}

		class Ribbon : IRibbonUI
		{
			internal Application App;
			public void Invalidate() { App.RaiseRibbonChanged(); }
			public void InvalidateControl(string ControlID) { App.RaiseRibbonChanged(); }
		}

		class Control : IRibbonControl
		{
			internal XElement Button;
			public string Id { get { return (string)Button.Attribute("id"); } }
			/// <summary>
			/// Always null here, while Excel gives the window the ribbon control sits in.
			/// </summary>
			public object Context { get { return null; } }
			public string Tag { get { return (string)Button.Attribute("tag") ?? ""; } }
		}
	}

	public class Workbooks : IEnumerable
	{
		Application app;
		int added;
		internal Workbooks(Application app) { this.app = app; }

		public int Count { get { return app.Books.Count; } }
		public IEnumerator GetEnumerator() { return app.Books.ToList().GetEnumerator(); }

		public Workbook this[object Index]
		{
			get
			{
				var book = Index is string name ? app.Books.FirstOrDefault(b => b.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
					: app.Books.ElementAtOrDefault(Convert.ToInt32(Index) - 1);
				return book ?? throw Application.Com("Subscript out of range");
			}
		}

		public Workbook Open(string Filename)
		{
			string path = System.IO.Path.GetFullPath(Filename);
			var book = app.Books.FirstOrDefault(b => b.FullName == path);
			if (book != null)
				return book;
			if (!System.IO.File.Exists(path))
				throw Application.Com("'" + Filename + "' could not be found.");
			book = new Workbook(app, path, null);
			if (path.EndsWith(".xlam", StringComparison.OrdinalIgnoreCase))
			{
				using (var zip = ZipFile.OpenRead(path))
				{
					var entry = zip.GetEntry("customUI/customUI.xml");
					if (entry != null)
						using (var stream = entry.Open())
						{
							var ui = XDocument.Load(stream).Root;
							book.OnLoad = (string)ui.Attribute("onLoad");
							book.Buttons = ui.Descendants().Where(e => e.Name.LocalName == "button").ToList();
						}
				}
				// The add-in is listed with no sheets and never becomes active here, so its Sheets
				// and Names are empty, while Excel loads an add-in's hidden sheets.
				app.Books.Add(book);
				app.RaiseRibbonChanged();
				return book;
			}
			book.X = new XLWorkbook(path);
			book.X.RecalculateAllFormulas();
			app.Books.Add(book);
			book.Activate();
			return book;
		}

		public Workbook Add()
		{
			var book = new Workbook(app, null, "Book" + ++added) { X = new XLWorkbook() };
			book.X.AddWorksheet("Sheet1");
			app.Books.Add(book);
			book.Activate();
			return book;
		}
	}

	public class Workbook
	{
		internal Application App;
		internal XLWorkbook X;
		internal Worksheet Active;
		internal bool Closed;
		internal string OnLoad;
		internal List<XElement> Buttons = new List<XElement>();
		internal Dictionary<IXLWorksheet, Worksheet> Wrappers = new Dictionary<IXLWorksheet, Worksheet>();
		string path, name;

		internal Workbook(Application app, string path, string name) { App = app; this.path = path; this.name = name; }

		internal Worksheet Wrap(IXLWorksheet ws)
		{
			if (!Wrappers.TryGetValue(ws, out var w))
				Wrappers[ws] = w = new Worksheet { X = ws, Book = this };
			return w;
		}

		public string Name { get { return name ?? System.IO.Path.GetFileName(path); } }
		public string FullName { get { return path ?? name; } }
		public Sheets Worksheets { get { return new Sheets { Book = this }; } }
		public Sheets Sheets { get { return Worksheets; } }
		public Names Names { get { return new Names { Book = this }; } }
		public Application Application { get { return App; } }

		public void Activate()
		{
			if (Closed)
				throw Application.Com("Activate method of Workbook class failed");
			if (X == null)
				return;
			Active = Active ?? Wrap(X.Worksheets.First());
			App.ActiveBook = this;
			App.Touch();
		}

		/// <summary>
		/// SaveChanges is ignored and nothing is saved or asked, while Excel saves the workbook
		/// when SaveChanges is true.
		/// </summary>
		public void Close(object SaveChanges = null)
		{
			Closed = true;
			App.Books.Remove(this);
			if (App.ActiveBook == this)
				App.ActiveBook = App.Books.LastOrDefault(b => b.X != null);
			App.RaiseRibbonChanged();
			App.Touch();
		}

		public void SaveAs(object Filename)
		{
			path = System.IO.Path.GetFullPath(Filename.ToString());
			name = null;
			X.SaveAs(path);
		}
	}

	public class Sheets : IEnumerable
	{
		internal Workbook Book;
		IEnumerable<Worksheet> All { get { return Book.X == null ? new Worksheet[0] : Book.X.Worksheets.Select(Book.Wrap); } }
		internal Worksheet Find(string name) { return All.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); }

		public int Count { get { return All.Count(); } }
		public IEnumerator GetEnumerator() { return All.ToList().GetEnumerator(); }
		public object this[object Index] { get { return (Index is string name ? Find(name) : All.ElementAtOrDefault(Convert.ToInt32(Index) - 1)) ?? throw Application.Com("Subscript out of range"); } }

		public Worksheet Add()
		{
			var ws = Book.Wrap(Book.X.AddWorksheet());
			ws.Activate();
			return ws;
		}
	}

	public class Worksheet
	{
		internal IXLWorksheet X;
		internal Workbook Book;
		Range selected;

		internal IXLWorksheet Open { get { return Book.Closed ? throw Application.Com("The object has been deleted.") : X; } }
		internal Range Selected { get { return selected ?? (selected = new Range(this, 1, 1, 1, 1)); } set { selected = value; } }

		public string Name { get { return X.Name; } }
		public object Parent { get { return Book; } }
		public Names Names { get { return new Names { Book = Book, Sheet = this }; } }
		public Range Cells { get { return new Range(this, 1, 1, XLHelper.MaxRowNumber, XLHelper.MaxColumnNumber); } }
		public Application Application { get { return Book.App; } }

		public Range UsedRange
		{
			get
			{
				var a = Open.RangeUsed()?.RangeAddress;
				return a == null ? new Range(this, 1, 1, 1, 1) : new Range(this, a.FirstAddress.RowNumber, a.FirstAddress.ColumnNumber, a.LastAddress.RowNumber, a.LastAddress.ColumnNumber);
			}
		}

		public Range get_Range(object Cell1, object Cell2 = null)
		{
			var first = Cell1 as Range ?? At(Cell1.ToString());
			var last = Cell2 == null || Cell2 == Type.Missing ? first : Cell2 as Range ?? At(Cell2.ToString());
			return new Range(this, Math.Min(first.R1, last.R1), Math.Min(first.C1, last.C1), Math.Max(first.R2, last.R2), Math.Max(first.C2, last.C2));
		}

		Range At(string address)
		{
			var a = X.Range(address.Replace("$", "")).RangeAddress;
			return new Range(this, a.FirstAddress.RowNumber, a.FirstAddress.ColumnNumber, a.LastAddress.RowNumber, a.LastAddress.ColumnNumber);
		}

		public void Activate()
		{
			Book.Active = this;
			Book.Activate();
		}

		// A Range for a reference or a range name, else the formula's value at this sheet's active cell.
		public object Evaluate(object Name)
		{
			string text = Name.ToString().Trim().TrimStart('=');
			var range = Book.App.Reference(text, this);
			if (range != null)
				return range;
			try { return Range.Convert(Open.Evaluate(text, Selected[1, 1].get_Address(false, false))); }
			catch (COMException) { throw; }
			catch (Exception) { return Range.ErrCode(XLError.IncompatibleValue); }
		}
	}

	public class Range : IEnumerable
	{
		internal Worksheet Sheet;
		internal int R1, C1, R2, C2;
		int kind; // 0 cells, 1 rows, 2 columns

		internal Range(Worksheet sheet, int r1, int c1, int r2, int c2) { Sheet = sheet; R1 = r1; C1 = c1; R2 = r2; C2 = c2; }

		internal IXLCell First { get { return Sheet.Open.Cell(R1, C1); } }
		internal IXLRange X { get { return Sheet.Open.Range(R1, C1, R2, C2); } }

		IEnumerable<IXLCell> All()
		{
			for (int r = R1; r <= R2; r++)
				for (int c = C1; c <= C2; c++)
					yield return Sheet.Open.Cell(r, c);
		}

		public IEnumerator GetEnumerator()
		{
			for (int r = R1; r <= R2; r++)
				for (int c = C1; c <= C2; c++)
					yield return new Range(Sheet, r, c, r, c);
		}

		internal static int ErrCode(XLError error) { return -2146828288 + new[] { 2000, 2007, 2015, 2023, 2029, 2036, 2042 }[(int)error]; }

		internal static object Convert(XLCellValue v)
		{
			if (v.IsBlank)
				return null;
			if (v.IsBoolean)
				return v.GetBoolean();
			if (v.IsText)
				return v.GetText();
			return v.IsError ? ErrCode(v.GetError()) : (object)v.GetUnifiedNumber();
		}

		void Write(Action<IXLRange> write)
		{
			// As in Excel, part of a multi-cell array cannot be changed.
			foreach (var a in All().Where(c => c.HasArrayFormula).Select(c => c.FormulaReference))
				if (a.FirstAddress.ToString() != a.LastAddress.ToString() && !X.Contains(a.ToString()))
					throw Application.Com("You can't change part of an array.");
			write(X);
			Sheet.Book.App.Touch();
		}

		public string Formula
		{
			get
			{
				var cell = First;
				if (cell.HasFormula)
					return "=" + cell.FormulaA1;
				var v = cell.Value;
				return v.IsBoolean ? (v.GetBoolean() ? "TRUE" : "FALSE") : v.IsNumber ? v.GetNumber().ToString(CultureInfo.InvariantCulture) : v.ToString(CultureInfo.InvariantCulture);
			}
			set
			{
				Write(x =>
				{
					if (value != null && value.StartsWith("="))
						x.FormulaA1 = value;
					else
						x.Value = Parse(value ?? "");
				});
			}
		}

		static XLCellValue Parse(string text)
		{
			if (text == "")
				return Blank.Value;
			if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
				return d;
			if (text.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || text.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
				return text.Length == 4;
			return text;
		}

		public object FormulaArray
		{
			get { return HasArray ? "=" + First.FormulaA1 : Formula; }
			set { Write(x => x.FormulaArrayA1 = value.ToString()); }
		}

		public bool HasArray { get { return First.HasArrayFormula; } }

		public Range CurrentArray
		{
			get
			{
				var a = First.FormulaReference ?? throw Application.Com("No array at " + get_Address());
				return new Range(Sheet, a.FirstAddress.RowNumber, a.FirstAddress.ColumnNumber, a.LastAddress.RowNumber, a.LastAddress.ColumnNumber);
			}
		}

		public object Value
		{
			get
			{
				if (R1 == R2 && C1 == C2)
					return Convert(First.Value);
				var values = Array.CreateInstance(typeof(object), new[] { R2 - R1 + 1, C2 - C1 + 1 }, new[] { 1, 1 });
				foreach (var cell in All())
					values.SetValue(Convert(cell.Value), cell.Address.RowNumber - R1 + 1, cell.Address.ColumnNumber - C1 + 1);
				return values;
			}
			set
			{
				if (value is string text)
					Formula = text;
				else
					Write(x => x.Value = value == null ? Blank.Value : XLCellValue.FromObject(value, CultureInfo.InvariantCulture));
			}
		}

		/// <summary>
		/// The same as Value here, and Value gives dates and currency as plain numbers through
		/// Convert, while Excel's Value gives them as Date and Currency and only Value2 gives
		/// numbers.
		/// </summary>
		public object Value2 { get { return Value; } set { Value = value; } }
		public object Text { get { return First.GetFormattedString(); } }

		public object NumberFormat
		{
			get { var f = First.Style.NumberFormat; return f.Format == "" && f.NumberFormatId <= 0 ? "General" : f.Format; }
			set { Write(x => x.Style.NumberFormat.Format = value.ToString()); }
		}

		public Range Rows { get { return new Range(Sheet, R1, C1, R2, C2) { kind = 1 }; } }
		public Range Columns { get { return new Range(Sheet, R1, C1, R2, C2) { kind = 2 }; } }
		public int Count { get { return (int)CountLarge; } }
		public long CountLarge { get { return kind == 1 ? R2 - R1 + 1 : kind == 2 ? C2 - C1 + 1 : (long)(R2 - R1 + 1) * (C2 - C1 + 1); } }
		public int Row { get { return R1; } }
		public int Column { get { return C1; } }
		public Range Cells { get { return new Range(Sheet, R1, C1, R2, C2); } }

		public Range this[object RowIndex, object ColumnIndex]
		{
			get
			{
				int r = R1 + System.Convert.ToInt32(RowIndex) - 1, c = C1 + System.Convert.ToInt32(ColumnIndex) - 1;
				return new Range(Sheet, r, c, r, c);
			}
		}

		public Worksheet Worksheet { get { return Sheet; } }
		public Application Application { get { return Sheet.Book.App; } }
		public Interior Interior { get { return new Interior { Range = this }; } }

		public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null)
		{
			bool rowAbs = Flag(RowAbsolute, true), colAbs = Flag(ColumnAbsolute, true);
			var origin = RelativeTo as Range ?? this;
			Func<int, int, string> cell = (r, c) => ReferenceStyle == XlReferenceStyle.xlA1
				? (colAbs ? "$" : "") + XLHelper.GetColumnLetterFromNumber(c) + (rowAbs ? "$" : "") + r
				: "R" + (rowAbs ? r.ToString() : r == origin.R1 ? "" : "[" + (r - origin.R1) + "]") + "C" + (colAbs ? c.ToString() : c == origin.C1 ? "" : "[" + (c - origin.C1) + "]");
			string address = cell(R1, C1) + (R1 == R2 && C1 == C2 ? "" : ":" + cell(R2, C2));
			if (!Flag(External, false))
				return address;
			return Quote("[" + Sheet.Book.Name + "]" + Sheet.Name) + "!" + address;
		}

		internal static string Quote(string sheet) { return Regex.IsMatch(sheet, @"^(\[[\w.]+\])?[\w.]+$") ? sheet : "'" + sheet.Replace("'", "''") + "'"; }

		static bool Flag(object value, bool missing) { return value == null || value == Type.Missing ? missing : System.Convert.ToBoolean(value); }

		public object Select()
		{
			if (Sheet.Book.Closed)
				throw Application.Com("Select method of Range class failed");
			Sheet.Selected = Cells;
			Sheet.Activate();
			return true;
		}

		public object Activate() { return Select(); }
	}

	public class Interior
	{
		internal Range Range;

		public object Color
		{
			get
			{
				var fill = Range.First.Style.Fill;
				if (fill.PatternType == XLFillPatternValues.None)
					return 16777215.0;
				try { var c = fill.BackgroundColor.Color; return (double)(c.R | c.G << 8 | c.B << 16); }
				catch (Exception) { return 16777215.0; }
			}
			set
			{
				int bgr = System.Convert.ToInt32(value);
				Range.X.Style.Fill.BackgroundColor = XLColor.FromArgb(bgr & 255, bgr >> 8 & 255, bgr >> 16 & 255);
				Range.X.Style.Fill.PatternType = XLFillPatternValues.Solid;
				Range.Application.Touch();
			}
		}

		public object ColorIndex
		{
			// Only xlColorIndexNone or xlColorIndexAutomatic comes back here, while Excel gives
			// the palette index of a filled cell.
			get { return (int)(Range.First.Style.Fill.PatternType == XLFillPatternValues.None ? XlColorIndex.xlColorIndexNone : XlColorIndex.xlColorIndexAutomatic); }
			set
			{
				// Every value except xlColorIndexNone is ignored here, while Excel fills the range
				// with that palette colour.
				if (System.Convert.ToInt32(value) != (int)XlColorIndex.xlColorIndexNone)
					return;
				Range.X.Style.Fill.PatternType = XLFillPatternValues.None;
				Range.Application.Touch();
			}
		}
	}

	public class Names : IEnumerable
	{
		internal Workbook Book;
		internal Worksheet Sheet;
		IXLDefinedNames X { get { return Sheet == null ? Book.X.DefinedNames : Sheet.X.DefinedNames; } }
		List<NameItem> All { get { return Book.X == null ? new List<NameItem>() : X.Select(d => new NameItem { D = d, Names = this }).ToList(); } }

		internal NameItem Find(string name)
		{
			if (Sheet != null && name.Contains("!"))
				name = name.Substring(name.LastIndexOf('!') + 1);
			return All.FirstOrDefault(n => n.D.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
		}

		public int Count { get { return All.Count; } }
		public IEnumerator GetEnumerator() { return All.GetEnumerator(); }

		public Name Item(object Index, object IndexLocal = null, object RefersTo = null)
		{
			var name = Index is string text ? Find(text) : All.ElementAtOrDefault(System.Convert.ToInt32(Index) - 1);
			return name ?? throw Application.Com("The name '" + Index + "' does not exist.");
		}

		public Name Add(string Name, object RefersTo)
		{
			var range = RefersTo as Range;
			var text = range != null ? Range.Quote(range.Sheet.Name) + "!" + range.get_Address() : RefersTo.ToString().TrimStart('=');
			X.Add(Name, text);
			Book.App.Touch();
			return Find(Name);
		}
	}

	// An interface, as in Excel's interop, because C# forbids a class member named like its class.
	public interface Name
	{
		string Name { get; }
		object RefersTo { get; }
		Range RefersToRange { get; }
		object Parent { get; }
	}

	class NameItem : Name
	{
		internal IXLDefinedName D;
		internal Names Names;
		Worksheet Sheet { get { return Names.Sheet ?? Names.Book.Active ?? Names.Book.Wrap(Names.Book.X.Worksheets.First()); } }

		public string Name { get { return Names.Sheet == null ? D.Name : Names.Sheet.Name + "!" + D.Name; } }
		public object RefersTo { get { return "=" + D.RefersTo; } }
		public Range RefersToRange { get { return Names.Book.App.Reference(D.RefersTo, Sheet, false) ?? throw Application.Com("The name '" + D.Name + "' is no range."); } }
		public object Parent { get { return (object)Names.Sheet ?? Names.Book; } }
	}
}
