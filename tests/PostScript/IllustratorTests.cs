/*
 * Covers the Illustrator side of the importer. PS2Psxml loads a plain .ai file and a PDF-wrapped
 * one, and AI2Psxml turns Illustrator path operator lines into psxml. Results are compared through
 * PSFiles.Points, where 72 PostScript units become 1.
 */
using System.IO;
using Quaneren.IO.PostScript;
using Xunit;

namespace Quaneren.Tests.PostScript
{
	[Collection("PostScript")]
	public class IllustratorTests
	{
		/// <summary>
		/// Both the .ai and the .pdf tests expect this same list, so the two routes must yield
		/// identical entities in the same order.
		/// </summary>
		static readonly string[] ShapesPoints = {
			"1,1 2,1 2,2 1,2", "1,2 1,1",
			"2.5,1 3.5,1 3,2 2.5,2", "2.5,2 2.5,2 2.5,1.5 3,1.5", "3,1.5 2.5,1",
			"3,0.5 3.5,0.5" };

		[Fact]
		public void IllustratorFileSkipsSetupAndSectionsAndRunsAIOperators()
		{
			string log = Path.GetTempFileName();
			// These are the same arguments PSFiles.Load passes by default: all paths off, clip,
			// stroke and fill on, and 1000 dpi.
			PS2Psxml conv = new PS2Psxml(false, true, true, true, 1000, true);
			// The log is needed because the skipped Setup, pattern and palette sections show up
			// only as "Skipping" lines.
			conv.SetLogFile(log);
			Assert.True(conv.LoadFile(PSFiles.Data("shapes.ai")));
			Assert.Equal(ShapesPoints, PSFiles.Points(PSFiles.Xml(conv)));
			string text = File.ReadAllText(log);
			Assert.Contains("Skipping Setup", text);
			Assert.Contains("Skipping: %AI3_BeginPattern: (Brick)", text);
			Assert.Contains("Skipping: %AI5_BeginPalette", text);
		}

		[Fact]
		public void PdfWrappedIllustratorFileIsDecodedAndRun()
		{
			PS2Psxml conv = new PS2Psxml(false, true, true, true, 1000, true);
			Assert.True(conv.LoadFile(PSFiles.Data("shapes.pdf")));
			Assert.Equal(ShapesPoints, PSFiles.Points(PSFiles.Xml(conv)));

			string dump = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			// DumpFile writes the decoded text the converter ran, and the asserts below check its
			// start, a header line, a curve line and the ending.
			conv.DumpFile(dump);
			string decoded = File.ReadAllText(dump);
			File.Delete(dump);
			// page content (Flate), AIMetaData (unfiltered), then the private data in two Flate blocks
			Assert.StartsWith("q 72 72 m", decoded);
			Assert.Contains("%%Creator: Adobe Illustrator(R) 9.0", decoded);
			Assert.Contains("252 72 216 144 180 144 c", decoded);
			Assert.EndsWith("%%EOF\n", decoded);
		}

		[Fact]
		public void AI2PsxmlTurnsPathLinesIntoPsxml()
		{
			AI2Psxml ai = new AI2Psxml();
			// The output divides coordinates by 25.4, so 25.4 becomes 1 and 101.6 becomes 4. The
			// closing s adds the start point to the line path, and c contributes its two control
			// points and its end point.
			ai.Load(new MemoryStream(System.Text.Encoding.ASCII.GetBytes(
				"%!PS-Adobe-3.0\n0 g\n25.4 25.4 m\n50.8 25.4 l\n50.8 50.8 l\ns\n76.2 25.4 m\n101.6 25.4 101.6 50.8 76.2 50.8 c\nS\n")));
			string path = Path.GetTempFileName();
			ai.WriteXmlToFile(path);
			string xml = File.ReadAllText(path);
			File.Delete(path);
			Assert.Equal(new[] { "1,1 2,1 2,2 1,1", "3,1 4,1 4,2 3,2" }, PSFiles.Points(xml));
			// Each entity is written under bez with layer 1.
			Assert.Contains("<bez><e layer=\"1\" />", xml);
		}

		[Fact]
		public void AI2PsxmlClosesACurveAndLetsGoOfTheFile()
		{
			// A curve closed with s gives a separate closing entity, "3,2 3,1", rather than
			// appending its start point to the curve.
			string path = PSFiles.TempFile("%!PS-Adobe-3.0\n76.2 25.4 m\n101.6 25.4 101.6 50.8 76.2 50.8 c\ns\n");
			AI2Psxml ai = new AI2Psxml();
			ai.LoadFile(path);
			// Opening with FileShare.None succeeds only if LoadFile has released its handle;
			// otherwise it throws IOException.
			using(new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
			ai.WriteXmlToFile(path);
			string xml = File.ReadAllText(path);
			File.Delete(path);
			Assert.Equal(new[] { "3,1 4,1 4,2 3,2", "3,2 3,1" }, PSFiles.Points(xml));
		}

		[Fact]
		public void AI2PsxmlReadsDecimalPointsWhateverTheCulture()
		{
			AI2Psxml ai = new AI2Psxml();
			// de-DE uses a comma as its decimal separator, yet 38.1 must still read as 38.1,
			// giving 38.1 / 25.4 = 1.5.
			PSFiles.InCommaCulture(() => ai.Load(new MemoryStream(System.Text.Encoding.ASCII.GetBytes("%!PS-Adobe-3.0\n25.4 25.4 m\n38.1 25.4 l\nS\n"))));
			string path = Path.GetTempFileName();
			ai.WriteXmlToFile(path);
			string xml = File.ReadAllText(path);
			File.Delete(path);
			Assert.Equal(new[] { "1,1 1.5,1" }, PSFiles.Points(xml));
		}
	}
}
