using Microsoft.Win32;
using Quaneren.Plotting;
using Xunit;

namespace Quaneren.Tests.M8
{
	/// <summary>
	/// The plotter setup that CommonServer.Connect reads (Mono keeps a registry of its own). The test
	/// writes under PatternSmith 2000, the same code path as the servers' PatternSmith 2005v76.
	/// </summary>
	public class PlotterSetupTests
	{
		const string Product = @"Software\Quaneren\PatternSmith 2000";
		const string Root = Product + @"\Plotter";

		[Fact]
		public void TheHostTypePicksTheKeyAndEachValueIsReadOnlyInItsKind()
		{
			// Remember whether the product key existed, so that cleanup removes only what this
			// test created.
			bool hadProduct;
			using (var key = Registry.CurrentUser.OpenSubKey(Product))
				hadProduct = key != null;
			// Start with no Plotter key, so the default host name shows.
			Registry.CurrentUser.DeleteSubKeyTree(Root, false);
			try
			{
				var info = new PlotterRegistryInformation(PlotterRegistryInformation.LegacyPlotterSource.PatternSmith2000);
				// The same instance is read again after each write, so the values are not cached.
				// With no "host type" the host is Quaneren M8, and 3005 picks Quaneren M3.
				Assert.Equal("Quaneren M8", info.CurrentHostName);
				using (var key = Registry.CurrentUser.CreateSubKey(Root))
					key.SetValue("host type", 3005, RegistryValueKind.DWord);
				Assert.Equal("Quaneren M3", info.CurrentHostName);

				using (var key = Registry.CurrentUser.CreateSubKey(Root + @"\Quaneren M3"))
				{
					key.SetValue("port", 4, RegistryValueKind.DWord);
					key.SetValue("tool ip", "127.0.4.7");
					key.SetValue("tool name", "M8");
					key.SetValue("table len", "96.5");
				}
				Assert.Equal(4, info.Port);
				Assert.Equal("127.0.4.7", info.ToolIP);
				Assert.Equal("M8", info.ToolName);
				Assert.Equal(96.5, info.TableLength);
				// "table width" is not written, so 60 is the default. "table len" is stored as a
				// string and still read as 96.5.
				Assert.Equal(60, info.TableWidth);

				using (var key = Registry.CurrentUser.CreateSubKey(Root + @"\Quaneren M3"))
				{
					// A string port reads as 0 and a DWord IP reads as "": a value of the wrong
					// kind gives the default.
					key.SetValue("port", "4");
					key.SetValue("tool ip", 4, RegistryValueKind.DWord);
				}
				Assert.Equal(0, info.Port);
				Assert.Equal("", info.ToolIP);
			}
			finally
			{
				// an empty product key would make PlotterRegistryInformation() pick PatternSmith 2000
				Registry.CurrentUser.DeleteSubKeyTree(hadProduct ? Root : Product, false);
			}
		}
	}
}
