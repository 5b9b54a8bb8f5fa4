/*
 * Parses the formula in one Excel cell into a tree of Element objects and serves that tree to a
 * tree view through ITreeModel. The constructor builds and pre-processes the root element and
 * flattens the tree into DeepList, and Process then processes and post-processes the tree and
 * raises NodesChanged. EvaluateFormula in precise mode writes each formula into the root cell
 * itself and reads the value back. The nested ExcelState saves the cell and application settings
 * once before the first write, and Process restores them afterwards. Defined-name lookups are
 * cached per formula string.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using System.Collections;
using Aga.Controls.Tree;
using CaldaRen.Code;

using log4net;

namespace CaldaRen
{
	class Parser : ITreeModel
	{
		Workbook _workbook;
		Worksheet _worksheet;
		Range _rootCell;
		Range _rootArray;
		Manager _manager;
		Element _rootElement;
		ExcelState _excelState;

		List<Element> _rootList = new List<Element>();
		List<Element> _deepList = new List<Element>();
		/// <summary>
		/// Keyed by the raw formula text; a null value records a failed lookup, so that formula is
		/// never looked up again.
		/// </summary>
		Dictionary<string, Name> _definedNames = new Dictionary<string, Name>();

		public Element RootElement { get { return _rootElement; } }
		public List<Element> DeepList {get { return _deepList; }}

		public Application ExcelApplication
		{
			get { return _manager.ExcelApplication; }
		}

		public Workbook ExcelWorkbook
		{
			get { return _workbook; }
		}

		public Worksheet ExcelWorksheet
		{
			get { return _worksheet; }
		}

		/// <summary>
		/// For an array formula this is the whole array block, otherwise just the cell.
		/// </summary>
		public Range RootRange
		{
			get 
			{ 
				if (_rootArray != null)
				{
					return _rootArray;
				}
				else
				{
					return _rootCell;
				}
			}
		}

		public bool IsArrayFormula
		{
			get { return _rootArray != null;}
		}

		public bool IsSingleCellArrayFormula { get; private set; }

		public FunctionDictionary FunctionDictionary { get { return _manager.FunctionDictionary; } }

		public Parser(Range cell, Explorer form)
		{
			_rootCell = cell;

			// If CurrentArray throws, the cell itself serves as a one-cell array range.
			if (cell.HasArray)
			{
				// sometimes we don't have array not sure why?
				
				try
				{
					_rootArray = cell.CurrentArray;
					IsSingleCellArrayFormula = (_rootArray.Rows.CountLarge == 1 && _rootArray.Columns.CountLarge == 1);
				}
				catch
				{
					_rootArray = cell;
					IsSingleCellArrayFormula = true;
				}
			}

			_worksheet = cell.Worksheet;
			_workbook = _worksheet.Parent as Workbook;
			_manager = form.Manager;
			_excelState = new ExcelState(this);

			_rootElement = new Element(this, null, _rootCell.Formula, true, 0);
			_rootElement.PreProcess();

			_rootList.Add(_rootElement);
			_rootElement.DeepAddToList(_deepList);
		}

		/// <summary>
		/// Restore sits in finally so the cell's formula, its number format, the calculation mode
		/// and screen updating go back to their saved values even when processing throws.
		/// </summary>
		public void Process()
		{
			try
			{
				_rootElement.Process();
				_rootElement.PostProcess();
			}
			finally
			{
				_excelState.Restore();
			}

			OnNodesChanged(new TreeModelEventArgs(TreePath.Empty, new object[]{_rootElement}));
		}

		/// <summary>
		/// Formulas containing '$' are never looked up and cache null. Formulas containing '!' skip
		/// the worksheet names and try only workbook names. For "=Rate", the text "Rate" is tried
		/// on the sheet first, then on the workbook.
		/// </summary>
		public Name GetDefinedName(string formula)
		{
			if (_definedNames.ContainsKey(formula) == false)
			{
				// The null entry is stored before the lookup, so a failed lookup is also cached.
				_definedNames[formula] = null;
				
				var defName =  formula[0] == '=' ? formula.Substring(1) : formula;

				if (Helper.FindOneOfCharaters(formula, "$", 0) < 0)
				{
					if (Helper.FindOneOfCharaters(formula, "!", 0) < 0)
					{
						try
						{
							_definedNames[formula] = _rootCell.Worksheet.Names.Item(defName, Type.Missing, Type.Missing);
						}
						catch
						{ }
					}

					if (_definedNames[formula] == null)
					{
						try
						{
							_definedNames[formula] = (_rootCell.Worksheet.Parent as Workbook).Names.Item(defName, Type.Missing, Type.Missing);
						}
						catch
						{ }
					}
				}
			}
			return _definedNames[formula];
		}

		public object EvaluateFormula(string formula, bool forceSimpleEvaluation, out bool unevaluatedArray, bool takeSameRowColumnValue)
		{
			unevaluatedArray = false;
			object result = null;

			bool preciseEvaluationResult = Settings.PreciseEvaluation && !forceSimpleEvaluation;

			if (preciseEvaluationResult)
			{
				// Save only takes effect the first time, so it captures the state from before any
				// evaluation wrote to the cell.
				_excelState.Save();

				if (formula[0] != '=')
					formula = '=' + formula;

				try
				{
					// Resets the cell's format before the value is read back, since Excel can
					// return a differently typed value for a formatted cell, such as a date.
					_rootCell.NumberFormat = "General";
				}
				catch { }

				try
				{
					if (IsArrayFormula)
					{
						_rootCell.FormulaArray = formula;
					}
					else
					{
						_rootCell.Formula = formula;
					}
				}
				catch
				{
					// If writing the formula fails, precise evaluation is switched off in
					// Settings, so this call and every later one use Application.Evaluate.
					preciseEvaluationResult = false;
				}

				if (preciseEvaluationResult)
				{
					result = _rootCell.Value;
				}
				else
				{
					Settings.PreciseEvaluation = false;
				}
			}

			if (preciseEvaluationResult == false)
			{
				if (formula == "1")
				{
					result = 1;
				}
				else
				{
					result = ExcelApplication.Evaluate(formula);
				}

				// A reference result is reduced to a value, possibly a single cell from the range.
				if (result is Range)
				{
					var range = (Range)result;
					result = EvaluateValueFromRange(ref range, out unevaluatedArray, takeSameRowColumnValue);
				}
			}

			return result;
		}

		/// <summary>
		/// A single cell returns its value. For example, with the root in row 5 and range A3:A10,
		/// row 5 lies in 3..10, so Cells[5-3+1, 1] is A5, and range is replaced by A5. If the
		/// root's row or column falls outside the range, a #VALUE! error code is returned. With
		/// takeSameRowColumnValue false, a multi-cell range yields null and sets unevaluatedArray.
		/// </summary>
		public object EvaluateValueFromRange(ref Range range, out bool unevaluatedArray, bool takeSameRowColumnValue)
		{
			unevaluatedArray = false;
			if (range.Columns.Count == 1 && range.Rows.Count == 1)
			{
				return range.Value;
			}
			else if (takeSameRowColumnValue)
			{
				if (range.Columns.Count == 1 && _rootCell.Row >= range.Row && _rootCell.Row <= range.Row + range.Rows.Count - 1)
				{
					range = range.Cells[_rootCell.Row - range.Row + 1, 1];
					return range.Value;
				}
				else if (range.Rows.Count == 1 && _rootCell.Column >= range.Column && _rootCell.Column <= range.Column + range.Columns.Count - 1)
				{
					range = range.Cells[1, _rootCell.Column - range.Column + 1];
					return range.Value;
				}
				else
				{
					return Helper.CVErrorToInt32(CVErr.ErrValue);
				}
			}
			else
			{
				unevaluatedArray = true;
			}

			return null;
		}



		class ExcelState
		{
			Parser _owner;
			Application _app;
			string _formula;
			string _numberFormat;
			bool _screenUpdating;
			bool _saved;

			XlCalculation _calculation;

			public ExcelState(Parser owner)
			{
				_owner = owner;
				_app = owner.ExcelApplication;
				_saved = false;
			}

			public void Save()
			{
				if (_saved == false)
				{
					_calculation = _app.Calculation;
					_screenUpdating = _app.ScreenUpdating;

					_app.Calculation = XlCalculation.xlCalculationManual;
					_app.ScreenUpdating = false;

					_formula = _owner._rootCell.Formula;
					_numberFormat = _owner._rootCell.NumberFormat as string;

					_saved = true;
				}
			}

			public void Restore()
			{
				if (_saved)
				{
					_app.Calculation = _calculation;

					// The formula is written back only if it changed, through FormulaArray for
					// array roots.
					if (_owner._rootCell.Formula != _formula)
					{
						if (_owner.IsArrayFormula)
						{
							_owner._rootCell.FormulaArray = _formula;
						}
						else
						{
							_owner._rootCell.Formula = _formula;
						}
					}

					// restore number format
					var currentNumberFormat = _owner._rootCell.NumberFormat as string;
					if (currentNumberFormat != _numberFormat)
					{
						// The format is restored only when both the saved and the current format
						// read as strings.
						if (currentNumberFormat != null && _numberFormat != null)
						{
							_owner._rootCell.NumberFormat = _numberFormat;
						}
					}

					_app.ScreenUpdating = _screenUpdating;

					// Clearing the flag lets the next Save capture fresh state.
					_saved = false;
				}
			}
		}

		#region ITreeModel Members

		/// <summary>
		/// An empty path yields the one-item root list; any other path yields the last element's
		/// children.
		/// </summary>
		public IEnumerable GetChildren(TreePath treePath)
		{
			if (treePath.IsEmpty())
				return _rootList;
			else
				return (treePath.LastNode as Element).Children;
		}

		public bool IsLeaf(TreePath treePath)
		{
			return (treePath.LastNode as Element).Children.Count == 0;
		}

		#endregion

		#region ITreeModel events

		public event EventHandler<TreeModelEventArgs> NodesChanged;
		protected void OnNodesChanged(TreeModelEventArgs args)
		{
			if (NodesChanged != null)
				NodesChanged(this, args);
		}

		public event EventHandler<TreeModelEventArgs> NodesInserted;

		public event EventHandler<TreeModelEventArgs> NodesRemoved;

		public event EventHandler<TreePathEventArgs> StructureChanged;
		protected void OnStructureChanged(TreePathEventArgs args)
		{
			if (StructureChanged != null)
				StructureChanged(this, args);
		}

		#endregion
	}
}
