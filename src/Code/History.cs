using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;

namespace CaldaRen.Code
{
	/// <summary>
	/// The explored top-level cells, newest last, for the Go Back command.
	/// </summary>
	internal class History
	{
		private Manager _manager;
		private List<Excel.Range> _ranges = new List<Excel.Range>();

		public History(Manager manager)
		{
			_manager = manager;
		}

		public void AddRange(Excel.Range range)
		{
			if (_ranges.Count > 0 && SameCell(_ranges[_ranges.Count - 1], range))
				return;
			_ranges.Add(range);
			if (_ranges.Count > Settings.HistoryLength)
				_ranges.RemoveAt(0);
		}

		/// <summary>
		/// Goes to the newest cell that is not the active one and drops the newer entries, so
		/// each call walks one cell further back. Cells of closed workbooks are passed over.
		/// </summary>
		public void GoBack()
		{
			Excel.Range active = _manager.ExcelApplication.ActiveCell;
			while (_ranges.Count > 0)
			{
				Excel.Range range = _ranges[_ranges.Count - 1];
				if (!SameCell(range, active))
				{
					try
					{
						((Excel.Workbook)range.Worksheet.Parent).Activate();
						range.Worksheet.Activate();
						range.Select();
						return;
					}
					catch (COMException)
					{
						// Its workbook has been closed.
					}
				}
				_ranges.RemoveAt(_ranges.Count - 1);
			}
			throw new MessageException("There is no previously explored cell to go back to.");
		}

		private static bool SameCell(Excel.Range a, Excel.Range b)
		{
			try
			{
				// The external address names the workbook and the sheet too.
				return a != null && b != null
					&& a.get_Address(External: true) == b.get_Address(External: true);
			}
			catch (COMException)
			{
				return false;
			}
		}
	}
}
