/*
 * Declares the user32 and kernel32 functions and constants the add-in calls directly, plus one
 * managed wrapper that turns a window's screen rectangle into a Rectangle.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace CaldaRen.Code.WindowsAPI
{
	static class WinAPI
	{
		public enum GWLParameter
		{
			GWL_EXSTYLE = -20,
			GWL_HINSTANCE = -6,
			GWL_HWNDPARENT = -8,
			GWL_ID = -12,
			GWL_STYLE = -16,
			GWL_USERDATA = -21,
			GWL_WNDPROC = -4
		}

		public enum BinaryType : uint
		{
			SCS_32BIT_BINARY = 0,
			SCS_64BIT_BINARY = 6,
			SCS_DOS_BINARY = 1,
			SCS_OS216_BINARY = 5,
			SCS_PIF_BINARY = 3,
			SCS_POSIX_BINARY = 4,
			SCS_WOW_BINARY = 2
		}

		/// <summary>
		/// Sequential layout keeps the four fields in the order Win32 writes them.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct RECT
		{
			public int Left, Top, Right, Bottom;
		}

		[DllImport("user32.dll")]
		public static extern IntPtr SetWindowLong(IntPtr hWnd, GWLParameter nIndex, IntPtr dwNewLong);

		[DllImport("user32.dll")]
		private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

		/// <summary>
		/// A failed call gives Rectangle.Empty instead of throwing. RECT holds edges, not a size,
		/// so FromLTRB turns 10,20,110,70 into a 100 by 50 rectangle at (10,20).
		/// </summary>
		public static Rectangle GetWindowRectangle(IntPtr hWnd)
		{
			RECT r;
			if (!GetWindowRect(hWnd, out r))
				return Rectangle.Empty;
			return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
		}

		[DllImport("user32.dll")]
		public static extern bool LockWindowUpdate(IntPtr hWndLock);

		[DllImport("user32.dll")]
		public static extern bool SetForegroundWindow(IntPtr hWnd);

		[DllImport("user32.dll")]
		public static extern int MapVirtualKey(int uCode, int uMapType);

		/// <summary>
		/// Returns false when the file is not an executable Windows can classify; the out value is
		/// then not meaningful.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		public static extern bool GetBinaryType(string lpApplicationName, out BinaryType lpBinaryType);
	}
}
