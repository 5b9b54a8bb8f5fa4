using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;

namespace CaldaRen.Code
{
	/// <summary>
	/// Selects an element's cells in Excel for an explorer and, while they are selected, colours
	/// them; Deselect puts each cell's own colour back.
	/// </summary>
	internal class Selector
	{
		// Light orange, as Excel's BGR colour value.
		private const int HighlightColor = 0x99E6FF;
		// Larger ranges, such as whole columns, are selected but not coloured.
		private const int MaxHighlightCells = 10000;

		private Manager _manager;
		private Excel.Range _range;
		// Each coloured cell with its own colour; null stands for no fill.
		private List<KeyValuePair<Excel.Range, object>> _colors = new List<KeyValuePair<Excel.Range, object>>();

		public Excel.Range Range
		{
			get { return _range; }
		}

		public Selector(Manager manager)
		{
			_manager = manager;
		}

		public void Select(Excel.Range range, bool highlight)
		{
			Deselect();
			// Asked while Range is still null, so this explorer does not find itself. Cells that
			// another explorer holds are left to that explorer's selector to put back.
			bool colour = highlight && Settings.HighlightCells && range.CountLarge <= MaxHighlightCells
				&& !_manager.IsRangeAlreadySelected(range);
			_range = range;

			// Excel selects only on the active sheet of the active workbook.
			((Excel.Workbook)range.Worksheet.Parent).Activate();
			range.Worksheet.Activate();
			range.Select();

			if (colour)
			{
				foreach (Excel.Range cell in range)
				{
					Excel.Interior interior = cell.Interior;
					bool noFill = Convert.ToInt32(interior.ColorIndex) == (int)Excel.XlColorIndex.xlColorIndexNone;
					_colors.Add(new KeyValuePair<Excel.Range, object>(cell, noFill ? null : interior.Color));
					interior.Color = HighlightColor;
				}
			}
		}

		public void Deselect()
		{
			try
			{
				foreach (KeyValuePair<Excel.Range, object> pair in _colors)
				{
					if (pair.Value == null)
						pair.Key.Interior.ColorIndex = (int)Excel.XlColorIndex.xlColorIndexNone;
					else
						pair.Key.Interior.Color = pair.Value;
				}
			}
			catch (COMException)
			{
				// The cells' workbook has been closed: there is nothing left to put back.
			}
			_colors.Clear();
			_range = null;
		}
	}
}
