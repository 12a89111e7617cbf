using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Quaneren.IO.PostScript;
using Xunit;

namespace Quaneren.Tests.PostScript
{
	// The PostScript tests share ImportLog (static) and the current directory: one collection runs them in turn.
	[CollectionDefinition("PostScript", DisableParallelization = true)]
	public class PostScriptCollection { }

	/// <summary>
	/// Helpers shared by the PostScript tests.
	/// </summary>
	static class PSFiles
	{
		public static string Data(string name)
		{
			// The test data sits next to the test assembly, under a PostScript folder.
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PostScript", name);
		}

		public static string TempFile(string text)
		{
			string path = Path.GetTempFileName();
			File.WriteAllText(path, text);
			return path;
		}

		public static PS2Psxml Load(string ps, out bool ok, bool all = false, bool clip = true, bool stroke = true, bool fill = true, double dpi = 1000)
		{
			PS2Psxml conv = new PS2Psxml(all, clip, stroke, fill, dpi, true);
			// Encoding.ASCII turns characters above 127 into '?', so scripts must give such bytes
			// as escapes.
			ok = conv.Load(new MemoryStream(Encoding.ASCII.GetBytes(ps)));
			return conv;
		}

		public static string Xml(PS2Psxml conv)
		{
			StringWriter sw = new StringWriter();
			conv.WriteXml(new XmlTextWriter(sw));
			return sw.ToString();
		}

		// Runs f under a culture whose decimal separator is a comma.
		public static void InCommaCulture(Action f)
		{
			// Kept and restored in finally, so later tests don't run under a comma culture even if
			// f throws.
			CultureInfo culture = CultureInfo.CurrentCulture;
			CultureInfo.CurrentCulture = new CultureInfo("de-DE");
			try {
				f();
			} finally {
				CultureInfo.CurrentCulture = culture;
			}
		}

		// The points of each entity ("x,y x,y ..."), rounded to 4 places.
		public static string[] Points(string xml)
		{
			// Parsing and printing follow the current culture, so call this outside
			// InCommaCulture. Rounding hides float error from the scale, e.g. 1.50000001 becomes
			// "1.5", and 3.0 prints as "3".
			return Regex.Matches(xml, "<va d=\"([^\"]*)\"").Cast<Match>()
				.Select(m => string.Join(" ", m.Groups[1].Value.Split(' ').Select(pt =>
					string.Join(",", pt.Split(',').Select(v => Math.Round(double.Parse(v), 4).ToString())))))
				.ToArray();
		}
	}
}
