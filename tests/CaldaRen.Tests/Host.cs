using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CaldaRen.Code;
using Extensibility;
using Microsoft.Office.Interop.Excel;
using Microsoft.Win32;
using Xunit;
using Application = Microsoft.Office.Interop.Excel.Application;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CaldaRen.Tests
{
	/// <summary>
	/// The stand-in Excel with a workbook, and the add-in loaded into it as Excel loads it (Connect).
	/// </summary>
	sealed class Host : IDisposable
	{
		public readonly Application App = new Application();
		public readonly Workbook Book;
		public readonly Manager Manager;
		readonly Connect _connect = new Connect();
		/// <summary>
		/// This handler is held for the whole life of the Host. Any message box that no other
		/// handler takes is therefore recorded and cancelled instead of blocking.
		/// </summary>
		readonly IDisposable _messages = Dialogs.Answer(f => false);

		public Host(double nextUpdateCheck = 1e6)
		{
			// The tree is removed, with no error if it is absent, so each Host starts from an
			// empty registry. UpdateCheck is then written as an OLE Automation date; the default
			// is far later than now, so no automatic check is due.
			Registry.CurrentUser.DeleteSubKeyTree(@"Software\Lormevia", false);
			using (var key = GL.RegistryKeyApplication)
				key.SetValue("UpdateCheck", nextUpdateCheck.ToString(System.Globalization.CultureInfo.InvariantCulture));
			// Settings keeps its values in static fields, so ReadRegistry is invoked by reflection
			// to reload them from the cleared registry.
			typeof(Settings).GetMethod("ReadRegistry", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
			Book = App.Workbooks.Add();
			// A second sheet is needed for the Sheet2 C5 cell set below.
			if (Book.Worksheets.Count < 2)
				Book.Worksheets.Add();
			Set("A1", "1");
			Set("A2", "2");
			Set("A3", "3");
			Set("B2", "5");
			Set("B1", "=SUM(A1:A3)*2+IF(B2>0,Rate,\"x\")");
			Book.Names.Add("Rate", "=0.05");
			Sheet(2).get_Range("C5").Formula = "=Sheet1!A2*10";
			Array custom = new object[0];
			// OnConnection must set App.AddinObject to the Manager, which the tests read right
			// after.
			_connect.OnConnection(App, ext_ConnectMode.ext_cm_Startup, null, ref custom);
			Manager = (Manager)App.AddinObject;
		}

		public Worksheet Sheet(int index)
		{
			return (Worksheet)Book.Worksheets[index];
		}

		public Range Set(string address, string formula)
		{
			Range cell = Sheet(1).get_Range(address);
			cell.Formula = formula;
			return cell;
		}

		public void Select(Range range)
		{
			((Workbook)range.Worksheet.Parent).Activate();
			range.Worksheet.Activate();
			range.Select();
		}

		/// <summary>Selects the cell and presses the Explore shortcut; returns the explorer it opened.</summary>
		public Explorer Explore(Range cell)
		{
			Select(cell);
			// Counting explorers before and after shows whether the shortcut opened one. Null is
			// returned when none opened. Any nag that appears is answered with Continue.
			int count = Manager.VisibleExplorers.Count;
			using (Dialogs.Answer(f => f is Nag && Dialogs.Click(f, "Continue")))
				App.SendKeys(Settings.ShortcutExplore);
			return Manager.VisibleExplorers.Count > count ? Manager.VisibleExplorers.Last() : null;
		}

		public void Dispose()
		{
			// A copy is enumerated, so closing explorers cannot disturb the loop.
			foreach (var explorer in Manager.VisibleExplorers.ToList())
				explorer.Close();
			Array custom = new object[0];
			_connect.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
			_messages.Dispose();
		}

		public static Aga.Controls.Tree.TreeViewAdv Tree(Explorer explorer)
		{
			return Field<Aga.Controls.Tree.TreeViewAdv>(explorer, "_treeView");
		}

		public static Element Find(Explorer explorer, string text)
		{
			return Field<Parser>(explorer, "_parser").DeepList.First(e => e.DisplayElement == text);
		}

		/// <summary>Selects the element in the explorer's tree, as a click on it does.</summary>
		public static void SelectElement(Explorer explorer, string text)
		{
			Tree(explorer).SelectedNode = Tree(explorer).FindNodeByTag(Find(explorer, text));
		}

		public static T Field<T>(object target, string name)
		{
			// Reads a private instance field by name. A wrong name makes GetField return null, and
			// the call then throws.
			return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
		}
	}

	/// <summary>
	/// Answers modal dialogs from a timer while a test runs, as a user would.
	/// </summary>
	static class Dialogs
	{
		public static readonly List<string> Messages = new List<string>();
		static readonly HashSet<Form> seen = new HashSet<Form>();

		/// <summary>
		/// Until disposed, every open form is offered to the handler; message boxes are noted in
		/// Messages and closed with their first button unless the handler takes them.
		/// </summary>
		public static IDisposable Answer(Func<Form, bool> handler)
		{
			// Disposing the returned timer stops it, which ends this handler's turn.
			var timer = new Timer { Interval = 50 };
			timer.Tick += (s, e) =>
			{
				foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList())
				{
					// A form the handler takes is not marked seen, so it is offered again on every
					// tick until it is hidden or closed.
					if (!form.Visible || seen.Contains(form) || handler(form))
						continue;
					// A form counts as a message box only if its type has a private field
					// msgbox_text. Its text is recorded once, and setting DialogResult closes it.
					var text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
					if (text != null)
					{
						seen.Add(form);
						Messages.Add((string)text.GetValue(form));
						form.DialogResult = DialogResult.Cancel;
					}
				}
			};
			timer.Start();
			return timer;
		}

		public static bool Click(Form form, string text)
		{
			// Compares the caption with & mnemonic marks removed, by prefix, among enabled buttons
			// only, and reports whether one was clicked.
			var button = All(form).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "").StartsWith(text) && b.Enabled);
			if (button != null)
				button.PerformClick();
			return button != null;
		}

		/// <summary>
		/// Depth first: each control is yielded before its own children.
		/// </summary>
		public static IEnumerable<Control> All(Control parent)
		{
			foreach (Control c in parent.Controls)
			{
				yield return c;
				foreach (Control child in All(c))
					yield return child;
			}
		}
	}
}
