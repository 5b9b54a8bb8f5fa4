/*
 * Tests the add-in's rules, with two helpers. VersionServer fakes the version download by becoming
 * the default web proxy, and FixedRandom pins the nag checker's random draw. The update check is
 * tested for each server answer and for its next due date, and version strings for their order.
 * Activation is tested for refused codes, and the nag checker for its free calls and forced nag.
 * The settings dialog, cell highlighting and history are tested through Host.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CaldaRen.Code;
using Microsoft.Office.Interop.Excel;
using Xunit;

namespace CaldaRen.Tests
{
	/// <summary>
	/// Stands in for the vendor's version server: the add-in's request reaches it as its proxy.
	/// </summary>
	sealed class VersionServer : IDisposable
	{
		/// <summary>
		/// Port 0 lets the system pick a free loopback port, which is read back when the proxy is
		/// set.
		/// </summary>
		readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
		readonly IWebProxy _proxy = WebRequest.DefaultWebProxy;

		public VersionServer(string version)
		{
			_listener.Start();
			// Web requests that use the default proxy reach this listener, whatever host their URL
			// names. The previous proxy is kept to restore later.
			WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port);
			// A background thread serves one connection at a time and does not keep the test
			// process alive.
			new Thread(() =>
			{
				try
				{
					while (true)
						using (var client = _listener.AcceptTcpClient())
						{
							var stream = client.GetStream();
							var request = new StringBuilder();
							var buffer = new byte[4096];
							// Reads until the blank line that ends the request headers; any body
							// is left unread.
							while (!request.ToString().Contains("\r\n\r\n"))
								request.Append(Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length)));
							// A null version, or a request that does not name aeversion2.txt, gets
							// a 404. Otherwise the version string is the whole body, with its
							// length as Content-Length.
							string answer = version == null || !request.ToString().Contains("aeversion2.txt")
								? "HTTP/1.0 404 Not Found\r\nContent-Length: 0\r\n\r\n"
								: "HTTP/1.0 200 OK\r\nContent-Length: " + version.Length + "\r\n\r\n" + version;
							byte[] bytes = Encoding.ASCII.GetBytes(answer);
							stream.Write(bytes, 0, bytes.Length);
						}
				}
				catch (SocketException) { }
				catch (ObjectDisposedException) { }
			}) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			_listener.Stop();
			WebRequest.DefaultWebProxy = _proxy;
		}
	}

	/// <summary>
	/// Random numbers fixed by the test, for the nag's chance.
	/// </summary>
	class FixedRandom : Random
	{
		public double Next;

		/// <summary>
		/// Every draw returns Next, which is 0 unless the test sets it.
		/// </summary>
		public override double NextDouble()
		{
			return Next;
		}
	}

	public class RuleTests
	{
		[Theory]
		[InlineData("2.1", "(2.1) is available")]
		[InlineData("2.0", "up to date")]
		[InlineData(null, "Error while retrieving version information")]
		public void ManualUpdateCheck_TellsNewerSameOrFailed(string remote, string message)
		{
			// A newer 2.1 must be offered and moves the next check about five days ahead. An equal
			// 2.0, or a failed request (null gives a 404), moves it about two days ahead.
			using (new VersionServer(remote))
			using (var host = new Host())
			{
				Dialogs.Messages.Clear();
				using (Dialogs.Answer(f => false))
					host.Manager.CheckUpdates(true);
				Assert.Contains(message, Dialogs.Messages.Single());
				using (var key = GL.RegistryKeyApplication)
					Assert.InRange(double.Parse((string)key.GetValue("UpdateCheck"), System.Globalization.CultureInfo.InvariantCulture) - DateTime.Now.ToOADate(),
						remote == "2.1" ? 4.9 : 1.9, remote == "2.1" ? 5.1 : 2.1);
			}
		}

		[Fact]
		public void AutomaticUpdateCheck_WaitsForItsDateAndStaysSilentOnErrors()
		{
			using (new VersionServer(null))
			using (var host = new Host())
			{
				Dialogs.Messages.Clear();
				// Host wrote 1e6 as "1000000", so the automatic check is not due and leaves the
				// value alone. Once it is set to 1, the check is due: it fails on the 404 without
				// any message and moves the date.
				host.Manager.CheckUpdates(false);
				using (var key = GL.RegistryKeyApplication)
					Assert.Equal("1000000", key.GetValue("UpdateCheck"));
				using (var key = GL.RegistryKeyApplication)
					key.SetValue("UpdateCheck", "1");
				host.Manager.CheckUpdates(false);
				Assert.Empty(Dialogs.Messages);
				using (var key = GL.RegistryKeyApplication)
					Assert.NotEqual("1", key.GetValue("UpdateCheck"));
			}
		}

		[Fact]
		public void CompareVersions_ComparesPartByPart()
		{
			// Parts are compared as numbers, so 10.0 ranks above 9.5. A version with a build part
			// ranks above the same version without one.
			Assert.Equal(1, GL.CompareVersions("2.1", "2.0"));
			Assert.Equal(-1, GL.CompareVersions("2.0 build 3", "2.0 build 4"));
			Assert.Equal(-1, GL.CompareVersions("2.0", "2.0 build 3"));
			Assert.Equal(1, GL.CompareVersions("2.0 build 3", "2.0"));
			Assert.Equal(0, GL.CompareVersions("2.0", "2.0"));
			Assert.Equal(1, GL.CompareVersions("10.0", "9.5"));
		}

		[Fact]
		public void Activation_RefusesCodes()
		{
			using (new Host())
			{
				// Both an empty code and a well-formed one are refused.
				Assert.False(Activation.ValidateActivationCode(""));
				Assert.False(Activation.ValidateActivationCode("1234-5678-9012"));
				Assert.NotEqual(EActivationStatus.Activated, Activation.ActivationStatus);
			}
		}

		[Fact]
		public void NagChecker_GivesFreeCallsThenNags_AndForcesANagAfterARefusal()
		{
			using (var host = new Host())
			{
				// The private nested checker is built by reflection on the host's Manager, and its
				// _random is replaced with a FixedRandom.
				Type type = typeof(Manager).GetNestedType("NagChecker", BindingFlags.NonPublic);
				object checker = Activator.CreateInstance(type, host.Manager);
				var random = new FixedRandom { Next = 0 };
				type.GetField("_random", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(checker, random);
				Func<bool> check = () => (bool)type.GetMethod("Check").Invoke(checker, null);
				int nags = 0;
				string answer = "Cancel";
				// Every Nag offered is counted and answered with the current value of answer.
				using (Dialogs.Answer(f => f is Nag && ++nags > 0 && Dialogs.Click(f, answer)))
				{
					// Three checks pass without a nag. With a draw of 0 the fourth shows a nag,
					// which Cancel refuses, so the check fails. After that refusal a nag comes
					// even with a draw of 1, and Continue lets it pass. The next check with a draw
					// of 1 passes with no nag.
					Assert.True(check() && check() && check());
					Assert.Equal(0, nags);
					Assert.False(check());
					random.Next = 1;
					answer = "Continue";
					Assert.True(check());
					Assert.Equal(2, nags);
					Assert.True(check());
					Assert.Equal(2, nags);
				}
			}
		}

		[Fact]
		public void Nag_OnTheFourthExplore_ContinueOpensTheExplorer()
		{
			using (var host = new Host())
			{
				object checker = Host.Field<object>(host.Manager, "_nagChecker");
				// A draw of 0 is fixed on the Manager's own checker. The three explores therefore
				// pass free, and the fourth must show one nag, whose Continue still opens the
				// explorer.
				checker.GetType().GetField("_random", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(checker, new FixedRandom());
				for (int i = 0; i < 3; i++)
					host.Explore(host.Sheet(1).get_Range("B1")).Close();
				int nags = 0;
				using (Dialogs.Answer(f => f is Nag && ++nags > 0 && Dialogs.Click(f, "Continue")))
				{
					host.Select(host.Sheet(1).get_Range("B1"));
					host.App.SendKeys("^q");
				}
				Assert.Equal(1, nags);
				Assert.Single(host.Manager.VisibleExplorers);
			}
		}

		[Fact]
		public void Nag_PastMaxNags_EnablesContinueOnlyAfterAWait()
		{
			using (var host = new Host())
			using (var nag = new Nag(host.Manager, true))
			{
				nag.Show();
				Button next = Dialogs.All(nag).OfType<Button>().First(b => b.Text.Contains("Continue"));
				Assert.False(next.Enabled);
				Assert.Contains("5", next.Text);
			}
		}

		[Fact]
		public void SettingsDialog_RefusesEmptyOrDuplicateShortcuts()
		{
			using (var host = new Host())
			using (var settings = new Settings(host.Manager))
			{
				settings.Show();
				var ok = Dialogs.All(settings).OfType<Button>().First(b => b.Text == "OK");
				var explore = Dialogs.All(settings).OfType<TextBox>().First(t => t.Name == "_textExplore");
				// OK is disabled for an empty Explore key and enabled for w. It is disabled again
				// once Go Back is set to the same key with its combo at index 0.
				explore.Text = "";
				Assert.False(ok.Enabled);
				explore.Text = "w";
				Assert.True(ok.Enabled);
				Dialogs.All(settings).OfType<TextBox>().First(t => t.Name == "_textGoBack").Text = "w";
				Dialogs.All(settings).OfType<ComboBox>().First(c => c.Name == "_comboGoBack").SelectedIndex = 0;
				Assert.False(ok.Enabled);
			}
		}
	
		[Fact]
		public void Selector_WithHighlightingOff_SelectsWithoutColour()
		{
			// The private static _highlightCells is set after Host is built, because the Host
			// constructor reloads Settings from the registry.
			FieldInfo highlight = typeof(Settings).GetField("_highlightCells", BindingFlags.NonPublic | BindingFlags.Static);
			using (var host = new Host())
			{
				highlight.SetValue(null, false);
				Range a1 = host.Sheet(1).get_Range("A1");
				object colour = a1.Interior.Color;
				Host.SelectElement(host.Explore(host.Sheet(1).get_Range("B1")), "A1:A3");
				Assert.Equal("$A$1:$A$3", ((Range)host.App.Selection).get_Address());
				Assert.Equal(colour, a1.Interior.Color);
			}
		}

		[Fact]
		public void Selector_CellsHeldByTwoExplorers_GetTheirColourBackWhenBothClose()
		{
			using (var host = new Host())
			{
				Range a1 = host.Sheet(1).get_Range("A1");
				object colour = a1.Interior.Color;
				Explorer parent = host.Explore(host.Sheet(1).get_Range("B1"));
				Host.SelectElement(parent, "A1:A3");
				object highlighted = a1.Interior.Color;
				// Exploring A1 while the parent highlights it keeps the highlight. Closing the
				// parent must restore the original colour, and closing the child must leave it
				// restored.
				Explorer child = host.Explore(a1);
				Assert.Equal(highlighted, a1.Interior.Color);
				parent.Close();
				Assert.Equal(colour, a1.Interior.Color);
				child.Close();
				Assert.Equal(colour, a1.Interior.Color);
			}
		}

		[Fact]
		public void History_PassesOverCellsOfClosedWorkbooks()
		{
			using (var host = new Host())
			{
				host.Explore(host.Sheet(1).get_Range("B1")).Close();
				// A cell in a second workbook is explored, then that workbook is closed. Go Back
				// from A3 must skip that entry and land on B1.
				Workbook other = host.App.Workbooks.Add();
				Range cell = ((Worksheet)other.Worksheets[1]).get_Range("A1");
				cell.Formula = "=1+1";
				host.Explore(cell).Close();
				other.Close();
				host.Select(host.Sheet(1).get_Range("A3"));
				host.App.SendKeys("%q");
				Assert.Equal("$B$1", host.App.ActiveCell.get_Address());
			}
		}
	}
}
