using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Xml;
using Xunit;

namespace Quaneren.Tests.Digitizer
{
	// 003's App.xaml, read as WPF reads it, against the pages that the built PlotterDigitizer.exe holds.
	public class AppTests
	{
		[Fact]
		public void StartupUriNamesAPageTheProgramHoldsAndClosingItEndsTheProgram()
		{
			XmlDocument app = new XmlDocument();
			using (Stream s = typeof(AppTests).Assembly.GetManifestResourceStream("Quaneren.Tests.Digitizer.App.xaml"))
				app.Load(s);
			// Closing the main window must end the program.
			Assert.Equal("OnMainWindowClose", app.DocumentElement.GetAttribute("ShutdownMode"));

			// StartupUri, resolved against the application's root, names the window's page.
			string page = new Uri(new Uri("file:///"), app.DocumentElement.GetAttribute("StartupUri")).AbsolutePath.TrimStart('/');
			// Compiled pages are stored as .baml under lower-case keys, so the expected key is
			// shaped the same way.
			page = Path.ChangeExtension(page, ".baml").ToLowerInvariant();
			Assembly exe = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PlotterDigitizer.exe"));
			using (ResourceReader pages = new ResourceReader(exe.GetManifestResourceStream("PlotterDigitizer.g.resources")))
				Assert.Contains(page, pages.Cast<DictionaryEntry>().Select(e => (string)e.Key));
		}
	}
}
