using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Aga.Controls.Tree;
using CaldaRen.Code;
using Microsoft.Office.Interop.Excel;
using Xunit;

namespace CaldaRen.Tests
{
	/// <summary>
	/// One test for each feature of the add-in, each run through Connect and the stand-in Excel.
	/// </summary>
	public class AddinTests
	{
		[Fact]
		public void Load_ConnectStartsTheAddin()
		{
			using (var host = new Host())
			{
				using (var key = GL.RegistryKeyApplication)
					Assert.Equal("2.0", key.GetValue("Version"));
				// The connect step must have logged the program version and the Go Back binding
				// %q, which is Alt+Q in SendKeys notation.
				string log = File.ReadAllText(Path.Combine(GL.InstallationPath, "CaldaRen.log"));
				Assert.Contains("Program version: Lormevia Explorer 2.0", log);
				Assert.Contains("Setting up shortcut key to Go Back: key: %q", log);
				Assert.NotNull(host.Manager.Ribbon);
				Assert.True(host.App.IsRibbonButtonVisible("aex2Activate"));
				Assert.True(host.App.IsRibbonButtonVisible("aex22Explore"));
				Assert.NotEqual(EActivationStatus.Activated, Activation.ActivationStatus);
			}
		}

		[Fact]
		public void Explore_ShowsTheTreeWithValues_AndErrorsAreShown()
		{
			using (var host = new Host())
			{
				// Worked value: SUM(A1:A3) is 1+2+3 = 6, times 2 gives 12. B2 holds 5, which is
				// greater than 0, so IF returns Rate, 0.05, and the root shows 12.05.
				Explorer explorer = host.Explore(host.Set("B1", "=SUM(A1:A3)*2+IF(B2>0,Rate,\"x\")"));
				Element root = Host.Field<Parser>(explorer, "_parser").RootElement;
				Assert.Equal("12.05", root.DisplayValue);
				Assert.Equal("formula", root.DisplayInfo);
				// Host.Find takes the first element in the parser's DeepList whose text matches.
				// As SUM's first argument, the range is named number1.
				Element range = Host.Find(explorer, "A1:A3");
				Assert.Equal("number1", range.DisplayInfo);
				Assert.Equal("{1;2;3}", range.DisplayValue);
				Assert.Equal("A1:A3", range.DisplayLocation);
				Assert.Equal("value_if_true", Host.Find(explorer, "Rate").DisplayInfo);
				Assert.Equal("0.05", Host.Find(explorer, "Rate").DisplayValue);

				// Closing the only workbook leaves nothing to explore. The handler takes no form,
				// so the message box is recorded in Messages and cancelled. The test sends ^q
				// directly, relying on that being the Explore shortcut.
				Dialogs.Messages.Clear();
				host.Book.Close();
				using (Dialogs.Answer(f => false))
					host.App.SendKeys("^q");
				Assert.Equal(new[] { "Nothing to explore. Select a cell first." }, Dialogs.Messages);
			}
		}

		[Fact]
		public void SelectingAnElement_SelectsAndColoursItsCells()
		{
			using (var host = new Host())
			{
				Range a1 = host.Sheet(1).get_Range("A1");
				// The original fill of A1 is kept so the test can see the highlight appear when
				// A1:A3 is selected in the tree, and vanish once the explorer closes.
				object colour = a1.Interior.Color;
				Explorer explorer = host.Explore(host.Sheet(1).get_Range("B1"));
				Host.SelectElement(explorer, "A1:A3");
				Assert.Equal("$A$1:$A$3", ((Range)host.App.Selection).get_Address());
				Assert.NotEqual(colour, a1.Interior.Color);
				explorer.Close();
				Assert.Equal(colour, a1.Interior.Color);
			}
		}

		[Fact]
		public void ClickingInTheFormula_SelectsItsElement()
		{
			using (var host = new Host())
			{
				Explorer explorer = host.Explore(host.Sheet(1).get_Range("B1"));
				var text = Host.Field<RichTextBox>(explorer, "_textBox");
				// Putting the caret one character inside Rate must select the tree node whose tag
				// is the Rate element.
				text.Select(text.Text.IndexOf("Rate") + 1, 0);
				Assert.Same(Host.Find(explorer, "Rate"), Host.Tree(explorer).SelectedNode.Tag);
			}
		}

		[Fact]
		public void DoubleClick_OpensAChildExplorerOnTheElementsCells()
		{
			using (var host = new Host())
			{
				Explorer parent = host.Explore(host.Sheet(1).get_Range("B1"));
				Host.SelectElement(parent, "A1:A3");
				// OnDoubleClick is protected, so it is invoked by reflection on the tree to act as
				// a double click on the selected A1:A3 node.
				typeof(Control).GetMethod("OnDoubleClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
					.Invoke(Host.Tree(parent), new object[] { EventArgs.Empty });
				// The new explorer is the last visible one. It must explore A1, the first cell of
				// the range, whose formula is 1, and sit 18 pixels lower than its parent.
				Explorer child = host.Manager.VisibleExplorers.Last();
				Assert.NotSame(parent, child);
				Assert.Equal("1", Host.Field<RichTextBox>(child, "_textBox").Text);
				Assert.Equal(parent.DesktopLocation.Y + 18, child.DesktopLocation.Y);
			}
		}

		[Fact]
		public void PreciseEvaluation_ReevaluatesAndRestoresTheCell()
		{
			using (var host = new Host())
			{
				Range b1 = host.Sheet(1).get_Range("B1");
				// The number format and automatic calculation are set before exploring. The
				// asserts after the toggles can then show that precise evaluation put back the
				// formula, the format, the calculation mode and screen updating.
				b1.NumberFormat = "0.00";
				host.App.Calculation = XlCalculation.xlCalculationAutomatic;
				Explorer explorer = host.Explore(b1);
				var precise = Host.Field<CheckBox>(explorer, "_preciseBox");
				// Toggling twice ends in the box's first state. The setting must then be on, and
				// values are recomputed: SUM(A1:A3) is 6 and the root is 12.05.
				precise.Checked = !precise.Checked;
				precise.Checked = !precise.Checked;
				Assert.True(Settings.PreciseEvaluation);
				Assert.Equal("12.05", Host.Field<Parser>(explorer, "_parser").RootElement.DisplayValue);
				Assert.Equal("6", Host.Find(explorer, "SUM(A1:A3)").DisplayValue);
				Assert.Equal("=SUM(A1:A3)*2+IF(B2>0,Rate,\"x\")", b1.Formula);
				Assert.Equal("0.00", b1.NumberFormat);
				Assert.Equal(XlCalculation.xlCalculationAutomatic, host.App.Calculation);
				Assert.True(host.App.ScreenUpdating);
			}
		}

		[Fact]
		public void ExplorerLayout_IsSavedAndRestored()
		{
			using (var host = new Host())
			{
				Explorer first = host.Explore(host.Sheet(1).get_Range("B1"));
				// Size, splitter and column width are changed, and the columns are rebuilt in the
				// order 2, 0, 1, 3, moving the widened third column to the front. Closing the
				// explorer then saves this layout.
				first.Size = new Size(600, 400);
				Host.Field<SplitContainer>(first, "_split").SplitterDistance = 200;
				TreeViewAdv tree = Host.Tree(first);
				var columns = tree.Columns.ToList();
				columns[2].Width = 150;
				tree.Columns.Clear();
				foreach (int i in new[] { 2, 0, 1, 3 })
					tree.Columns.Add(columns[i]);
				first.Close();

				// A second explorer on the same cell must open with that layout, with the Value
				// column first and 150 wide.
				Explorer second = host.Explore(host.Sheet(1).get_Range("B1"));
				Assert.Equal(new Size(600, 400), second.Size);
				Assert.Equal(200, Host.Field<SplitContainer>(second, "_split").SplitterDistance);
				Assert.Equal("Value", Host.Tree(second).Columns[0].Header);
				Assert.Equal(150, Host.Tree(second).Columns[0].Width);
			}
		}

		[Fact]
		public void GoBack_WalksBackThroughTheExploredCells()
		{
			using (var host = new Host())
			{
				// B1 is explored, then C5 on Sheet2, and A3 is selected. Each Alt+Q must step back
				// newest first, activating the right sheet: first C5, then B1. A third press finds
				// nothing left and shows exactly one message.
				host.Explore(host.Sheet(1).get_Range("B1")).Close();
				host.Explore(host.Sheet(2).get_Range("C5")).Close();
				host.Select(host.Sheet(1).get_Range("A3"));
				Dialogs.Messages.Clear();
				using (Dialogs.Answer(f => false))
				{
					host.App.SendKeys("%q");
					Assert.Equal("Sheet2!$C$5", host.App.ActiveCell.Worksheet.Name + "!" + host.App.ActiveCell.get_Address());
					host.App.SendKeys("%q");
					Assert.Equal("Sheet1!$B$1", host.App.ActiveCell.Worksheet.Name + "!" + host.App.ActiveCell.get_Address());
					Assert.Empty(Dialogs.Messages);
					host.App.SendKeys("%q");
				}
				Assert.Single(Dialogs.Messages);
			}
		}

		[Fact]
		public void SettingsDialog_SavesAndRebindsTheShortcut()
		{
			using (var host = new Host())
			{
				// The handler ignores every form but Settings, types e into the Explore key box
				// and presses OK. The shortcut then becomes ^e, both in Settings and in the
				// registry. Host.Explore sends Settings.ShortcutExplore, so it must open an
				// explorer through the new binding.
				using (Dialogs.Answer(f =>
				{
					if (!(f is Settings))
						return false;
					Dialogs.All(f).OfType<TextBox>().First(t => t.Name == "_textExplore").Text = "e";
					return Dialogs.Click(f, "OK");
				}))
					host.App.ClickRibbonButton("aex2Options");
				Assert.Equal("^e", Settings.ShortcutExplore);
				using (var key = GL.RegistryKeySettings)
					Assert.Equal("^e", key.GetValue("ShortcutExplore"));
				Assert.NotNull(host.Explore(host.Sheet(1).get_Range("B1")));
			}
		}

		[Fact]
		public void AboutDialog_ShowsNameVersionAndState()
		{
			using (var host = new Host())
			{
				string text = null;
				using (Dialogs.Answer(f =>
				{
					if (!(f is About))
						return false;
					// Joins the text of every control in the About dialog, nested ones included,
					// before closing it with OK.
					text = string.Join("\n", Dialogs.All(f).Select(c => c.Text));
					return Dialogs.Click(f, "OK");
				}))
					host.App.ClickRibbonButton("aex2About");
				Assert.Contains("Lormevia Explorer", text);
				Assert.Contains("2.0", text);
				Assert.Contains("Check for updates", text);
			}
		}

		[Fact]
		public void UpdateCheck_OnTheFirstExplore_OffersANewerVersion()
		{
			// The server answers 2.1, and Host(0) stores an update date of 0, long past, so the
			// check is due on the first explore. The next check is then stored about five days
			// after now, in OLE Automation days.
			using (new VersionServer("2.1"))
			using (var host = new Host(0))
			{
				Dialogs.Messages.Clear();
				Assert.NotNull(host.Explore(host.Sheet(1).get_Range("B1")));
				Assert.Contains("(2.1) is available", Dialogs.Messages.Single());
				using (var key = GL.RegistryKeyApplication)
					Assert.InRange(double.Parse((string)key.GetValue("UpdateCheck"), System.Globalization.CultureInfo.InvariantCulture) - DateTime.Now.ToOADate(), 4.9, 5.1);
			}
		}

		[Fact]
		public void ActivateDialog_RefusesCodesAndStaysOpen()
		{
			using (var host = new Host())
			{
				Dialogs.Messages.Clear();
				int step = 0;
				// The handler runs each time the Activate form is offered. On the first offer it
				// types a code into the last editable box and presses OK; after that it presses
				// Cancel. A step count of at least 2 shows the form was still open after the code
				// was refused.
				using (Dialogs.Answer(f =>
				{
					if (!(f is Activate))
						return false;
					if (step++ == 0)
					{
						Dialogs.All(f).OfType<TextBox>().Last(t => !t.ReadOnly).Text = "1234-5678-9012";
						return Dialogs.Click(f, "OK");
					}
					return Dialogs.Click(f, "Cancel");
				}))
					host.App.ClickRibbonButton("aex2Activate");
				Assert.True(step >= 2);
				Assert.Single(Dialogs.Messages);
				Assert.NotEqual(EActivationStatus.Activated, Activation.ActivationStatus);
				Assert.True(host.App.IsRibbonButtonVisible("aex2Activate"));
			}
		}

		[Fact]
		public void Help_OpensTheHelpFileInTheViewer()
		{
			using (var host = new Host())
			{
				// A shell script named hh.exe goes first on PATH so that launching the help viewer
				// writes its arguments to a file. The test polls up to 100 times at 50 ms, about
				// five seconds, for an argument containing chm. PATH is restored in finally so
				// later tests see the original.
				string folder = Path.Combine(Path.GetTempPath(), "hh" + Guid.NewGuid().ToString("N"));
				Directory.CreateDirectory(folder);
				string output = Path.Combine(folder, "args");
				File.WriteAllText(Path.Combine(folder, "hh.exe"), "#!/bin/sh\necho \"$@\" > " + output + "\n");
				System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(folder, "hh.exe")).WaitForExit();
				string path = Environment.GetEnvironmentVariable("PATH");
				Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
				try
				{
					host.App.ClickRibbonButton("aex2Help");
					for (int i = 0; i < 100 && !(File.Exists(output) && File.ReadAllText(output).Contains("chm")); i++)
						System.Threading.Thread.Sleep(50);
					Assert.Contains(Path.Combine(GL.InstallationPath, "CaldaRen.chm"), File.ReadAllText(output));
				}
				finally
				{
					Environment.SetEnvironmentVariable("PATH", path);
				}
			}
		}
	}
}
