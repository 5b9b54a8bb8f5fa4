/*
 * Turns a cell's formula into a tree of elements and evaluates each node in Excel, in three passes
 * that must run in order. PreProcess splits text recursively: first the level-zero binary
 * operators of lowest precedence, then a leading sign, a trailing percent, range expressions,
 * function calls with one child per argument, and constants. Remaining text becomes a defined
 * name, expanded into an implicit child holding the name's formula, or else a reference. Process
 * evaluates every node through the Parser and adds an implicit-intersection child where a
 * multi-cell range must give one value. PostProcess then fills the display strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Excel;

namespace CaldaRen.Code
{
	/// <summary>
	/// SetKind gives each element exactly one of these values; they are powers of two so that
	/// HasFlag tests work.
	/// </summary>
	[Flags]
	public enum ParseFlags
	{
		None = 0,
		Constant = 1,
		Reference = 2,
		DefinedName = 4,
		Function = 8,
		Operator = 16,
		RangeExpressionRange = 32,
		ImplicitIntersection = 64
	}

	/// <summary>
	/// One node of the formula tree. Its text is a piece of its parent's text starting at _position,
	/// except for implicit elements (a defined name's formula, an implicit intersection), whose text
	/// is not in the cell's formula.
	/// </summary>
	class Element
	{
		const string White = " \r\n";
		const string OperatorChars = "=<>&+-*/^";
		// Binary operators, lowest precedence first
		static readonly string[] Precedence = { "=<>", "&", "+-", "*/", "^" };

		/// <summary>
		/// Matches an optional sheet qualifier ending in '!': either a quoted name with doubled
		/// quotes, or a name with an optional [book] before it and an optional :name span after it.
		/// </summary>
		const string SheetPrefix = @"(?:'(?:[^']|'')+'|(?:\[[^\]]+\])?[\w\.]+(?::[\w\.]+)?)!";
		const string Cell = @"\$?[A-Za-z]{1,3}\$?\d+";
		/// <summary>
		/// Accepts a cell, cell:cell, whole columns such as A:C or whole rows such as 1:3, each
		/// optionally sheet-qualified. Such text is a reference, so its ':' is not split and it is
		/// never looked up as a defined name.
		/// </summary>
		static readonly Regex AreaRegex = new Regex("^(?:" + SheetPrefix + ")?(?:" + Cell + "(?::" + Cell + @")?|\$?[A-Za-z]{1,3}:\$?[A-Za-z]{1,3}|\$?\d+:\$?\d+)$");
		/// <summary>
		/// Captures the name before '('. The caller still checks that the matching ')' ends the
		/// text, so something like F(1)(2) is not taken as one call.
		/// </summary>
		static readonly Regex FunctionRegex = new Regex(@"^([A-Za-z_\\][\w\.]*)\(");
		/// <summary>
		/// Matches unsigned numbers with an optional exponent, such as 12, 1.5, .5 or 3E-4; a sign
		/// has already become its own element.
		/// </summary>
		static readonly Regex NumberRegex = new Regex(@"^(\d+\.?\d*|\.\d+)(E[+-]?\d+)?$", RegexOptions.IgnoreCase);

		Parser _parser;
		string _formula;
		bool _isExplicit;
		int _position;

		// The text that is evaluated: without the formula's '=' and surrounding spaces; null for a constant cell
		string _expression;
		string _kind = "";
		string _name;
		FunctionArgument _argument;
		ExcelFunction _function;
		/// <summary>
		/// Tells whether the context wants a single value, so that a multi-cell result must go
		/// through implicit intersection. It is set in Process from the parent or from the function
		/// argument.
		/// </summary>
		bool _oneValue;
		object _value;
		Exception _error;
		/// <summary>
		/// The implicit-intersection child. Evaluate creates it lazily and it is kept across
		/// Process runs; Process does not recurse into it because Evaluate sets its range and value
		/// directly.
		/// </summary>
		Element _intersection;

		public Element(Parser parser, Element parent, string formula, bool isExplicit, int position)
		{
			_parser = parser;
			Parent = parent;
			_formula = formula ?? "";
			_isExplicit = isExplicit;
			_position = position;
			Children = new List<Element>();
		}

		public List<Element> Children { get; private set; }
		public Element Parent { get; private set; }
		public Range Range { get; private set; }
		public ParseFlags ParseFlags { get; private set; }

		/// <summary>
		/// Climbs to the nearest element whose text appears in the cell's formula, so an implicit
		/// node maps to a visible piece.
		/// </summary>
		public Element ExplicitElement
		{
			get { return _isExplicit || Parent == null ? this : Parent.ExplicitElement; }
		}

		/// <summary>
		/// Sums the offsets up the chain. For example, in =SUM(A1,B1) the argument text starts at 5
		/// and B1 sits 3 into it, giving 8, the index of 'B'.
		/// </summary>
		public int PositionInRoot
		{
			get { return Parent == null ? 0 : Parent.PositionInRoot + _position; }
		}

		/// <summary>
		/// An implicit element reports zero length because its text is not in the cell's formula.
		/// </summary>
		public int LengthInRoot
		{
			get { return _isExplicit ? _formula.Length : 0; }
		}

		public bool DisplayBold { get; private set; }
		public string DisplayElement { get { return _formula; } }
		public string DisplayValue { get; private set; }
		public string DisplayLocation { get; private set; }

		public string DisplayInfo
		{
			get
			{
				if (_argument != null)
					return _argument.Name;
				if (Parent == null && _expression != null)
					return _parser.IsArrayFormula ? "array formula" : "formula";
				return _kind;
			}
		}

		/// <summary>
		/// True for any element at any depth below a defined-name element; Evaluate evaluates such
		/// text directly.
		/// </summary>
		bool InDefinedName
		{
			get { return Parent != null && (Parent.ParseFlags.HasFlag(ParseFlags.DefinedName) || Parent.InDefinedName); }
		}

		#region PreProcess

		/// <summary>
		/// A leading '=' is stripped only for the root and for a defined name's formula child. A
		/// root without '=' is a constant cell and gets no expression, which tells Evaluate to read
		/// the cell's value instead.
		/// </summary>
		public void PreProcess()
		{
			int start = 0;
			int end = _formula.Length;
			if (_formula.StartsWith("=") && (Parent == null || Parent.ParseFlags.HasFlag(ParseFlags.DefinedName)))
			{
				start = 1;
			}
			else if (Parent == null)
			{
				// A cell holding a constant
				SetKind(ParseFlags.Constant, "constant");
				return;
			}

			TrimWhite(_formula, ref start, ref end);
			// The expression keeps any outer brackets, so evaluation sees the text as written,
			// while parsing goes on inside them. For example, (A1+B1) is parsed as A1+B1.
			_expression = _formula.Substring(start, end - start);

			// Brackets around the whole element are looked through
			while (start < end && _formula[start] == '(' && Helper.FindClosingBracket(_formula, start) == end - 1)
			{
				start++;
				end--;
				TrimWhite(_formula, ref start, ref end);
			}

			Parse(_formula.Substring(start, end - start), start);

			foreach (Element child in Children)
				child.PreProcess();
		}

		// s is the element's text without surrounding spaces and brackets; it starts at offset in _formula
		void Parse(string s, int offset)
		{
			// Empty text, such as "()" or an empty argument, leaves the element with no kind and
			// no children.
			if (s.Length == 0)
				return;

			// Binary operators come first, since the lowest-precedence ones at level zero form the
			// top of the tree. For example, 1+2*3 splits at '+' into 1 and 2*3, and 1-2+3 splits
			// at both operators into three children.
			List<int[]> operators = FindOperators(s);
			if (operators.Count > 0)
			{
				SetKind(ParseFlags.Operator, "operator " + string.Join(" ", operators.Select(o => s.Substring(o[0], o[1])).Distinct()));
				int from = 0;
				foreach (int[] o in operators)
				{
					AddChild(s, offset, from, o[0]);
					from = o[0] + o[1];
				}
				AddChild(s, offset, from, s.Length);
				return;
			}

			// This is reached only when there is no level-zero binary operator, so a leading sign
			// applies to all of the rest, as in -A1.
			if (s[0] == '+' || s[0] == '-')
			{
				SetKind(ParseFlags.Operator, "sign " + s[0]);
				AddChild(s, offset, 1, s.Length);
				return;
			}

			if (s[s.Length - 1] == '%')
			{
				SetKind(ParseFlags.Operator, "operator %");
				AddChild(s, offset, 0, s.Length - 1);
				return;
			}

			// Union ',' is split first, then intersection ' ', then ':' only when the whole text
			// is not a plain area. So A1:B2 stays one reference, while Start:End is split into two
			// names.
			bool isArea = AreaRegex.IsMatch(s);
			if (SplitRangeExpression(s, offset, ',') || SplitRangeExpression(s, offset, ' ') || (!isArea && SplitRangeExpression(s, offset, ':')))
				return;

			Match function = FunctionRegex.Match(s);
			// The call must span the whole text. Any _xl prefixes such as _xlfn. are removed and
			// the name is upper-cased before lookup; an unknown name gets the dictionary's default
			// function.
			if (function.Success && Helper.FindClosingBracket(s, function.Length - 1) == s.Length - 1)
			{
				SetKind(ParseFlags.Function, "function");
				_function = _parser.FunctionDictionary.GetFunction(Regex.Replace(function.Groups[1].Value, @"^(_xl\w+\.)+", "").ToUpperInvariant());

				string arguments = s.Substring(function.Length, s.Length - function.Length - 1);
				if (arguments.Trim(White.ToCharArray()).Length == 0)
					return;

				var bounds = new List<int[]>();
				// All argument bounds are collected before any child is made, so the total count
				// is known when each argument's name is taken from the matching syntax.
				for (int from = 0; from <= arguments.Length; )
				{
					int to = Helper.FindComma(arguments, from);
					bounds.Add(new[] { from, to });
					from = to + 1;
				}
				for (int k = 0; k < bounds.Count; k++)
					AddChild(arguments, offset + function.Length, bounds[k][0], bounds[k][1])._argument = _function.GetArgument(k, bounds.Count);
				return;
			}

			// Array constants, strings and error values are recognised by their first character;
			// numbers and TRUE/FALSE are recognised by the whole text.
			if ("{\"#".IndexOf(s[0]) >= 0 || NumberRegex.IsMatch(s)
				|| string.Equals(s, "TRUE", StringComparison.OrdinalIgnoreCase) || string.Equals(s, "FALSE", StringComparison.OrdinalIgnoreCase))
			{
				SetKind(ParseFlags.Constant, "constant");
				return;
			}

			// Areas are never looked up as names. A name that is already being expanded higher up
			// stays a plain reference; otherwise its RefersTo text becomes a single implicit
			// child, whose leading '=' PreProcess strips.
			Name name = isArea ? null : _parser.GetDefinedName(s);
			if (name != null && !IsNameBeingExpanded(s))
			{
				SetKind(ParseFlags.DefinedName, "defined name");
				_name = s;
				Children.Add(new Element(_parser, this, name.RefersTo as string, false, 0));
			}
			else
			{
				SetKind(ParseFlags.Reference, "reference");
			}
		}

		void SetKind(ParseFlags flags, string kind)
		{
			ParseFlags = flags;
			_kind = kind;
		}

		// Adds the child whose text is s[from, to) without surrounding spaces; s starts at offset in _formula
		Element AddChild(string s, int offset, int from, int to)
		{
			TrimWhite(s, ref from, ref to);
			// The child inherits _isExplicit, so everything under an implicit element is implicit
			// too.
			var child = new Element(_parser, this, s.Substring(from, to - from), _isExplicit, offset + from);
			Children.Add(child);
			return child;
		}

		static void TrimWhite(string s, ref int from, ref int to)
		{
			while (from < to && White.IndexOf(s[from]) >= 0)
				from++;
			while (to > from && White.IndexOf(s[to - 1]) >= 0)
				to--;
		}

		// A name whose formula refers to itself is not expanded again
		bool IsNameBeingExpanded(string name)
		{
			for (Element e = Parent; e != null; e = e.Parent)
			{
				if (e._name == name)
					return true;
			}
			return false;
		}

		// Level-zero binary operators of the lowest precedence found in s, as { position, length }
		static List<int[]> FindOperators(string s)
		{
			var operators = new List<int[]>();
			// best starts past the highest level, so the first binary operator found always sets
			// it, and a lower level found later clears the list.
			int best = Precedence.Length;
			for (int i = Helper.FindOneOfCharaters(s, OperatorChars, 0); i >= 0; )
			{
				// The two-character operators <=, <> and >= are read as one, and the scan resumes
				// after both characters.
				int length = i + 1 < s.Length && ((s[i] == '<' && (s[i + 1] == '=' || s[i + 1] == '>')) || (s[i] == '>' && s[i + 1] == '=')) ? 2 : 1;
				char c = s[i];
				int level = Array.FindIndex(Precedence, p => p.IndexOf(c) >= 0);
				if (level <= best && IsBinary(s, i))
				{
					if (level < best)
						operators.Clear();
					best = level;
					operators.Add(new[] { i, length });
				}
				i = Helper.FindOneOfCharaters(s, OperatorChars, i + length);
			}
			return operators;
		}

		// A sign, the exponent of a number (1E+5) or the '/' of #DIV/0! or #N/A is no binary operator
		static bool IsBinary(string s, int i)
		{
			int previous = i - 1;
			while (previous >= 0 && White.IndexOf(s[previous]) >= 0)
				previous--;
			// An operator at the start, or right after another operator, a comma, a semicolon, '('
			// or ':', is a sign. For example, in 2*-3 only '*' splits, giving 2 and -3.
			if (previous < 0 || "=<>&+-*/^,;(:".IndexOf(s[previous]) >= 0)
				return false;

			if (s[i] == '/')
			{
				string head = s.Substring(0, i).ToUpperInvariant();
				return !head.EndsWith("#DIV") && !head.EndsWith("#N");
			}

			// Digits and dots before the E are scanned back. The sign belongs to the number only
			// if such digits exist and nothing name-like precedes them: in 1E+5 it is part of the
			// number, while in X1E+5 it is a binary '+'.
			if ((s[i] == '+' || s[i] == '-') && i >= 2 && (s[i - 1] == 'E' || s[i - 1] == 'e'))
			{
				int k = i - 2;
				while (k >= 0 && (char.IsDigit(s[k]) || s[k] == '.'))
					k--;
				if (k < i - 2 && (k < 0 || !(char.IsLetterOrDigit(s[k]) || "_.$!\\'".IndexOf(s[k]) >= 0)))
					return false;
			}
			return true;
		}

		// Union (','), intersection (' ') or range (':') at level zero: one child per part
		bool SplitRangeExpression(string s, int offset, char separator)
		{
			var cuts = new List<int>();
			for (int i = Helper.FindOneOfCharaters(s, separator.ToString(), 0); i >= 0; i = Helper.FindOneOfCharaters(s, separator.ToString(), i + 1))
			{
				// A space cuts only between operands: not after white space, ':' or ',', and not
				// when the next non-white character is ':' or ','. So a run of spaces makes a
				// single cut at its first space.
				if (separator == ' ')
				{
					int next = i;
					while (next < s.Length && White.IndexOf(s[next]) >= 0)
						next++;
					if ((White + ":,").IndexOf(s[i - 1]) >= 0 || ":,".IndexOf(s[next]) >= 0)
						continue;
				}
				cuts.Add(i);
			}
			if (cuts.Count == 0)
				return false;

			SetKind(ParseFlags.RangeExpressionRange, "range expression");
			int from = 0;
			foreach (int cut in cuts)
			{
				AddChild(s, offset, from, cut);
				from = cut + 1;
			}
			AddChild(s, offset, from, s.Length);
			return true;
		}

		/// <summary>
		/// Lists the tree in pre-order, each element before its children.
		/// </summary>
		public void DeepAddToList(List<Element> list)
		{
			list.Add(this);
			foreach (Element child in Children)
				child.DeepAddToList(list);
		}

		#endregion

		#region Process

		/// <summary>
		/// The root wants one value unless the formula is an array formula. A SingleValue argument
		/// follows the same rule, an Inherited one takes the parent's setting, and Array and
		/// CanBeArray arguments want none. Any other child takes the parent's setting, except under
		/// a range expression. A SingleValueFunction always wants one value.
		/// </summary>
		public void Process()
		{
			if (Parent == null)
				_oneValue = !_parser.IsArrayFormula;
			else if (_argument != null)
				_oneValue = _argument.Type == FunctionArgumentType.SingleValue ? !_parser.IsArrayFormula
					: _argument.Type == FunctionArgumentType.Inherited && Parent._oneValue;
			else
				_oneValue = Parent._oneValue && !Parent.ParseFlags.HasFlag(ParseFlags.RangeExpressionRange);
			if (_function != null && _function.SingleValueFunction)
				_oneValue = true;

			_value = null;
			_error = null;
			// Any evaluation failure is stored in _error, so the remaining nodes are still
			// processed and PostProcess can show the message.
			try
			{
				Evaluate();
			}
			catch (Exception ex)
			{
				_error = ex;
			}

			foreach (Element child in Children.ToList())
			{
				// The intersection child is skipped because Evaluate has already set its range and
				// value.
				if (child != _intersection)
					child.Process();
			}
		}

		void Evaluate()
		{
			// Only the root has a range before evaluation; any other node gets one only when its
			// text evaluates to a Range.
			Range = Parent == null ? _parser.RootRange : null;
			if (_expression == null)
			{
				_value = Range.Value;
				return;
			}
			if (_expression.Length == 0)
				return;

			bool simple = ParseFlags.HasFlag(ParseFlags.Reference) || ParseFlags.HasFlag(ParseFlags.DefinedName) || InDefinedName;
			Range evaluated = simple ? _parser.ExcelApplication.Evaluate(_expression) as Range : null;
			if (Parent != null)
				Range = evaluated;

			bool unevaluatedArray;
			_value = _parser.EvaluateFormula(_expression, simple, out unevaluatedArray, _oneValue);
			// When EvaluateFormula reports an unevaluated array, the value comes from the range
			// evaluated above, or from a fresh Evaluate of the text.
			if (unevaluatedArray)
				_value = (evaluated ?? (Range)_parser.ExcelApplication.Evaluate(_expression)).Value;

			// A range of several cells where one value is wanted gets an implicit-intersection
			// child. For example, A1:A10 in a single-value argument shows the value the parser
			// picks, and the child shows the picked cell when it differs from the range.
			if (Parent != null && evaluated != null && _oneValue && evaluated.CountLarge > 1)
			{
				Range cell = evaluated;
				object value = _parser.EvaluateValueFromRange(ref cell, out unevaluatedArray, true);
				if (_intersection == null)
				{
					_intersection = new Element(_parser, this, "@" + _expression, false, 0);
					_intersection.SetKind(ParseFlags.ImplicitIntersection, "implicit intersection");
					Children.Add(_intersection);
				}
				_intersection.Range = cell == evaluated ? null : cell;
				_intersection._value = value;
			}
			else if (_intersection != null)
			{
				Children.Remove(_intersection);
				_intersection = null;
			}
		}

		#endregion

		#region PostProcess

		public void PostProcess()
		{
			// Bold marks an Excel error value as the result, not an exception thrown while
			// evaluating.
			DisplayBold = _error == null && Helper.CVError(_value) != CVErr.None;
			DisplayValue = _error != null ? _error.Message : FormatValue(_value, false);
			DisplayLocation = Range != null ? FormatLocation(Range) : "";

			foreach (Element child in Children)
				child.PostProcess();
		}

		// As Excel shows it: General number format, an array as an array constant
		static string FormatValue(object value, bool inArray)
		{
			if (value == null)
				return "";
			// G15 with the invariant culture keeps at most 15 significant digits, so 0.1+0.2 shows
			// as 0.3.
			if (value is double)
				return ((double)value).ToString("G15", CultureInfo.InvariantCulture);
			if (value is bool)
				return (bool)value ? "TRUE" : "FALSE";
			if (value is string)
				return inArray ? "\"" + ((string)value).Replace("\"", "\"\"") + "\"" : (string)value;
			if (Helper.CVError(value) != CVErr.None)
				return Helper.CVErrorToString(Helper.CVError(value));

			var array = value as Array;
			// A 2-D array is written row by row, with ';' between rows and ',' between columns,
			// for example {1,2;3,4}. Its lower bounds are read from the array rather than assumed.
			if (array != null && array.Rank == 2)
			{
				var text = new StringBuilder("{");
				for (int row = array.GetLowerBound(0); row <= array.GetUpperBound(0); row++)
				{
					if (row > array.GetLowerBound(0))
						text.Append(';');
					for (int column = array.GetLowerBound(1); column <= array.GetUpperBound(1); column++)
					{
						if (column > array.GetLowerBound(1))
							text.Append(',');
						text.Append(FormatValue(array.GetValue(row, column), true));
					}
				}
				return text.Append('}').ToString();
			}
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		// The address, with the sheet's name when it is another sheet and the workbook's when it is another workbook
		string FormatLocation(Range range)
		{
			Worksheet sheet = range.Worksheet;
			if ((sheet.Parent as Workbook).Name != _parser.ExcelWorkbook.Name)
				return range.get_Address(false, false, XlReferenceStyle.xlA1, true);

			string address = range.get_Address(false, false, XlReferenceStyle.xlA1);
			if (sheet.Name == _parser.ExcelWorksheet.Name)
				return address;
			// A sheet name made only of letters, digits, '_' and '.', and not starting with a
			// digit, is left unquoted. Any other name is quoted with its quotes doubled, as in 'My
			// Sheet'!A1.
			if (Regex.IsMatch(sheet.Name, @"^[A-Za-z_][\w\.]*$"))
				return sheet.Name + "!" + address;
			return "'" + sheet.Name.Replace("'", "''") + "'!" + address;
		}

		#endregion
	}
}
