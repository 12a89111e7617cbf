/*
 * Drives the PostScript options dialog and the EvteVia import entry point through real Windows
 * Forms objects, reaching private controls by reflection and clicking or setting them as a user
 * would. PSOptionsDlgTests checks how the include checkboxes enable one another, how the
 * resolution text box colours bad input, and what OK does with it. EvteViaTests runs ConvertFile
 * while a 50 ms timer answers each form that opens. Both classes join the "PostScript" collection
 * so they run one at a time. EvteViaTests changes the current directory in its constructor and
 * restores it in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Quaneren.IO.PostScript;
using Quaneren.Psxml.Interop;
using Xunit;

namespace Quaneren.Tests.PostScript
{
	// Windows Forms under Mono with Xvfb: the dialog is driven through its own controls and handlers.
	[Collection("PostScript")]
	public class PSOptionsDlgTests
	{
		/// <summary>
		/// Reads a private instance field of the form by name and casts it. An unknown name makes
		/// GetField return null, so GetValue throws; a field of another type throws
		/// InvalidCastException.
		/// </summary>
		internal static T Control<T>(Form form, string name)
		{
			return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		[Fact]
		public void IncludeAllPathsDisablesTheOtherThree()
		{
			using(PSOptionsDlg dlg = new PSOptionsDlg()) {
				// The defaults are asserted after Show, so anything the form does on showing is
				// part of what is checked: 1000 dpi, with clip, stroke and fill on and all paths
				// off.
				dlg.Show();
				Assert.Equal(1000, dlg.DeviceResolution);
				Assert.True(dlg.IncludeClipPaths && dlg.IncludeStroke && dlg.IncludeFill && !dlg.IncludeAllPaths);
				// These are the dialog's private field names for the clip, stroke and fill boxes.
				// Renaming them in the form breaks this test at run time, not at compile time.
				string[] others = { "checkBox1", "checkBox2", "checkBox3" };
				dlg.IncludeAllPaths = true;
				Assert.All(others, n => Assert.False(Control<CheckBox>(dlg, n).Enabled));
				dlg.IncludeAllPaths = false;
				Assert.All(others, n => Assert.True(Control<CheckBox>(dlg, n).Enabled));
			}
		}

		[Fact]
		public void InvalidDpiTurnsRedAndOkBeepsAndKeepsTheDialogOpen()
		{
			using(PSOptionsDlg dlg = new PSOptionsDlg()) {
				dlg.Show();
				TextBox dpi = Control<TextBox>(dlg, "textBox1");
				Button ok = Control<Button>(dlg, "btnOK");
				// "12x" is not a number, and the text-changed handling must turn it red at once,
				// before OK is pressed.
				dpi.Text = "12x";
				Assert.Equal(Color.Red, dpi.ForeColor);
				// With invalid text, OK must leave the form shown, keep DialogResult at None and
				// select the whole bad entry, which is why SelectedText equals the full text.
				ok.PerformClick();
				Assert.True(dlg.Visible);
				Assert.Equal(DialogResult.None, dlg.DialogResult);
				Assert.Equal("12x", dpi.SelectedText);

				dpi.Text = "600";
				Assert.Equal(Color.Black, dpi.ForeColor);
				// Once the text is valid again, OK sets DialogResult.OK, which hides this modeless
				// form. DeviceResolution then reports the parsed 600.
				ok.PerformClick();
				Assert.Equal(DialogResult.OK, dlg.DialogResult);
				Assert.False(dlg.Visible);
				Assert.Equal(600, dlg.DeviceResolution);
			}
		}

		[Fact]
		public void ResolutionSetBeforeShowingIsKept()
		{
			using(PSOptionsDlg dlg = new PSOptionsDlg()) {
				// Setting the value before Show checks that showing does not reset the text box to
				// the 1000 default.
				dlg.DeviceResolution = 600;
				dlg.Show();
				Assert.Equal(600, dlg.DeviceResolution);
				Assert.Equal("600", Control<TextBox>(dlg, "textBox1").Text);
			}
		}
	}

	[Collection("PostScript")]
	public class EvteViaTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so each test saves the directory it started
		/// in and Dispose puts that directory back.
		/// </summary>
		readonly string _cwd = Environment.CurrentDirectory;

		// Like the host, run from the install folder, where Quaneren/PS2Psxml holds the scripts.
		public EvteViaTests()
		{
			Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
		}

		public void Dispose()
		{
			Environment.CurrentDirectory = _cwd;
		}

		// Answers the options dialog with OK or Cancel and each message box with messageAnswer, noting its caption.
		static string Convert(string path, bool ok, DialogResult messageAnswer, List<string> captions)
		{
			// The timer fires every 50 ms while a form may still be open, so seen makes sure each
			// form is answered only once.
			HashSet<Form> seen = new HashSet<Form>();
			Stopwatch sw = Stopwatch.StartNew();
			// A Windows Forms timer ticks through the message loop. The modal dialogs that
			// ConvertFile opens pump that loop, which is how the handler runs while ConvertFile is
			// blocked.
			Timer timer = new Timer();
			timer.Interval = 50;
			timer.Tick += delegate {
				// ToArray takes a snapshot, because answering a form can close it and change
				// OpenForms during the loop.
				foreach(Form f in Application.OpenForms.Cast<Form>().ToArray()) {
					// After 20 seconds every open form is cancelled on each tick, so a dialog that
					// was never answered ends the test instead of blocking it.
					if(sw.Elapsed > TimeSpan.FromSeconds(20)) {
						f.DialogResult = DialogResult.Cancel;
					} else if(f.Visible && seen.Add(f)) {
						if(f is PSOptionsDlg) {
							// The options dialog is answered through its own button, so its click
							// handling, validation included, runs as it would for a user.
							PSOptionsDlgTests.Control<Button>(f, ok ? "btnOK" : "btnCancel").PerformClick();
						} else {
							captions.Add(f.Text);
							// Any other form is treated as a message box. With DialogResult.None
							// it stays open until the 20-second cutoff, which is why tests passing
							// None expect no captions.
							f.DialogResult = messageAnswer;
						}
					}
				}
			};
			timer.Start();
			try {
				string xml;
				new EvteVia().ConvertFile(path, out xml);
				return xml;
			} finally {
				// Disposing the timer stops it from answering forms that later tests open.
				timer.Dispose();
			}
		}

		[Fact]
		public void OkReturnsTheConversionsXml()
		{
			List<string> captions = new List<string>();
			string xml = Convert(PSFiles.Data("square.ps"), true, DialogResult.None, captions);
			// Each closed shape yields two entities, an open polyline and the closing segment back
			// to its start, giving four entities in inches.
			Assert.Equal(new[] { "1,1 2,1 2,2 1,2", "1,2 1,1", "3,1 4,1 3.5,2", "3.5,2 3,1" }, PSFiles.Points(xml));
			Assert.Empty(captions);
		}

		[Fact]
		public void CancelReturnsNothing()
		{
			// Cancel on the options dialog makes ConvertFile give an empty string rather than
			// partial XML.
			Assert.Equal("", Convert(PSFiles.Data("square.ps"), false, DialogResult.None, new List<string>()));
		}

		[Fact]
		public void MissingFileReturnsNothing()
		{
			List<string> captions = new List<string>();
			// A missing file also gives an empty string, and no message box is shown.
			Assert.Equal("", Convert(PSFiles.Data("nosuchfile.ps"), true, DialogResult.None, captions));
			Assert.Empty(captions);
		}

		/// <summary>
		/// broken.ps fails after two paths. Yes imports those two paths, No imports none, and
		/// either way exactly one box captioned "PS import" is shown.
		/// </summary>
		[Theory]
		[InlineData(DialogResult.Yes, 2)]
		[InlineData(DialogResult.No, 0)]
		public void FailurePartWayAsksToImportThePartialFile(DialogResult answer, int paths)
		{
			List<string> captions = new List<string>();
			string xml = Convert(PSFiles.Data("broken.ps"), true, answer, captions);
			Assert.Equal(new[] { "PS import" }, captions);
			Assert.Equal(paths, PSFiles.Points(xml).Length);
		}

		[Fact]
		public void FileWithoutPathsShowsTheWarning()
		{
			List<string> captions = new List<string>();
			// This program runs without drawing anything, so the no-paths warning appears. Its
			// caption "PS Import" differs in case from the failure box's caption, and the
			// comparison is exact.
			string path = PSFiles.TempFile("%!PS\n1 2 add pop\n");
			Assert.Equal("", Convert(path, true, DialogResult.OK, captions));
			System.IO.File.Delete(path);
			Assert.Equal(new[] { "PS Import" }, captions);
		}
	}
}
