/*
 * Exercises PS2Psxml as a PostScript interpreter, covering loading by path and by stream, the
 * include options, device resolution, and coordinate, number, dictionary and file operators. It
 * also covers errors, quit, subpaths and the geometry classes behind the output: arcs, transforms,
 * splines and polys. Most tests feed a short program through PSFiles.Load and compare
 * PSFiles.Points, where 72 units come out as 1.
 */
using System;
using System.IO;
using System.Linq;
using Quaneren.IO.PostScript;
using Xunit;

namespace Quaneren.Tests.PostScript
{
	[Collection("PostScript")]
	public class PS2PsxmlTests
	{
		[Fact]
		public void PsFileBecomesPsxmlThroughFileAndStream()
		{
			PS2Psxml conv = new PS2Psxml(false, true, true, true, 1000, true);
			Assert.True(conv.LoadFile(PSFiles.Data("square.ps")));
			Assert.Equal(4, conv.Entities.Count);
			string path = Path.GetTempFileName();
			conv.WriteXmlToFile(path);
			string fromFile = File.ReadAllText(path);
			File.Delete(path);
			Assert.Equal(new[] { "1,1 2,1 2,2 1,2", "1,2 1,1", "3,1 4,1 3.5,2", "3.5,2 3,1" }, PSFiles.Points(fromFile));

			PS2Psxml again = new PS2Psxml(false, true, true, true, 1000, true);
			using(FileStream fs = File.OpenRead(PSFiles.Data("square.ps"))) {
				// Loading from an open stream must give the same points as loading by path.
				Assert.True(again.Load(fs));
			}
			Assert.Equal(PSFiles.Points(fromFile), PSFiles.Points(PSFiles.Xml(again)));
		}

		/// <summary>
		/// The four paths lie at y = 0 (stroked), 72 (filled), 216 (clipped, then discarded) and
		/// 288 (never painted). In inches these are 0, 1, 3 and 4.
		/// </summary>
		const string FourPaths =
			"%!PS\n" +
			"newpath 0 0 moveto 72 0 lineto stroke\n" +
			"newpath 0 72 moveto 72 72 lineto fill\n" +
			"newpath 0 216 moveto 72 216 lineto clip newpath\n" +
			"newpath 0 288 moveto 72 288 lineto newpath\n";

		/// <summary>
		/// all keeps every path, the unpainted one at 4 included. Each of the other flags alone
		/// keeps only its own kind: clip 3, stroke 0, fill 1.
		/// </summary>
		[Theory]
		[InlineData(true, false, false, false, "0 1 3 4")]
		[InlineData(false, true, false, false, "3")]
		[InlineData(false, false, true, false, "0")]
		[InlineData(false, false, false, true, "1")]
		public void IncludeOptionsChooseWhichPathsAreKept(bool all, bool clip, bool stroke, bool fill, string ys)
		{
			bool ok;
			PS2Psxml conv = PSFiles.Load(FourPaths, out ok, all, clip, stroke, fill);
			Assert.True(ok);
			// Takes the y of each entity's first point, so "0 1 3 4" lists the kept paths in
			// drawing order.
			Assert.Equal(ys, string.Join(" ", PSFiles.Points(PSFiles.Xml(conv)).Select(p => p.Split(' ')[0].Split(',')[1])));
		}

		[Fact]
		public void ClipPathsArePlottedAsReference()
		{
			bool ok;
			string xml = PSFiles.Xml(PSFiles.Load(FourPaths, out ok, false, true, false, false));
			// A kept clip path is marked pt="2" in the XML.
			Assert.Contains("pt=\"2\"", xml);
		}

		[Fact]
		public void DeviceResolutionIsTheDeviceThePostScriptSees()
		{
			// one device unit to the right: 1/dpi inch
			bool ok;
			// 1 0 idtransform gives the user-space length of one device unit. At 500 dpi that is
			// 72/500 units, which is 1/500 inch, or 0.002.
			PS2Psxml conv = PSFiles.Load("%!PS\nnewpath 0 0 moveto 1 0 idtransform rlineto stroke\n", out ok, dpi: 500);
			Assert.True(ok);
			Assert.Equal("0,0 0.002,0", PSFiles.Points(PSFiles.Xml(conv)).Single());
		}

		/// <summary>
		/// Each expected value is in inches: 300/72 = 4.1667, 310/72 = 4.3056 and 350/72 = 4.8611.
		/// In the concatmatrix row, scaling by 2 is applied before the 72 shift, so 0..36 maps to
		/// 72..144, which is 1..2, plus 1.
		/// </summary>
		[Theory]
		[InlineData("300 300 translate 0 0 moveto 10 0 lineto stroke", "4.1667,4.1667 4.3056,4.1667")]
		[InlineData("300 300 translate 0 0 moveto 50 0 rlineto stroke", "4.1667,4.1667 4.8611,4.1667")]
		[InlineData("72 72 translate 0 0 moveto 72 0 rmoveto 0 72 rlineto stroke", "2,1 2,2")]
		[InlineData("72 72 translate 0 0 moveto 0 72 72 72 72 0 rcurveto stroke", "1,1 1,2 2,2 2,1")]
		[InlineData("72 72 translate 2 2 scale 0 0 moveto 36 0 lineto stroke", "1,1 2,1")]
		[InlineData("72 72 translate 90 rotate 0 0 moveto 72 0 lineto stroke", "1,1 1,2")]
		[InlineData("[2 0 0 2 72 0] concat 0 0 moveto 36 0 lineto stroke", "1,0 2,0")]
		[InlineData("[1 0 0 1 72 0] [2 0 0 2 0 0] matrix concatmatrix concat 0 0 moveto 36 0 lineto stroke", "2,0 3,0")]
		public void CoordinateOperatorsWorkInUserSpace(string ps, string points)
		{
			bool ok;
			PS2Psxml conv = PSFiles.Load("%!PS\nnewpath " + ps + "\n", out ok);
			Assert.True(ok);
			Assert.Equal(points, PSFiles.Points(PSFiles.Xml(conv)).Single());
		}

		[Fact]
		public void EqAndNeCompareNumbersAndBooleansByValue()
		{
			bool ok;
			// Each true test shifts the origin by one inch: eq adds (1,0), ne adds (0,1), 3 3 ne
			// is false and is skipped, and true true eq adds (1,1). The line therefore starts at
			// 2,2.
			PS2Psxml conv = PSFiles.Load("%!PS\n72 72 scale\n3 3 eq { 1 0 translate } if\n3 4 ne { 0 1 translate } if\n"
				+ "3 3 ne { 10 10 translate } if\ntrue true eq { 1 1 translate } if\nnewpath 0 0 moveto 1 0 lineto stroke\nshowpage\n", out ok);
			Assert.True(ok);
			Assert.Equal("2,2 3,2", PSFiles.Points(PSFiles.Xml(conv)).Single());
		}

		// The one path drawn by a program that runs to its end.
		static string OnlyPath(string ps)
		{
			bool ok;
			PS2Psxml conv = PSFiles.Load(ps, out ok);
			Assert.True(ok);
			return PSFiles.Points(PSFiles.Xml(conv)).Single();
		}

		/// <summary>
		/// -1 0 atan gives 270, -7 2 idiv gives -3, and 2.5 round gives 3. Had the for loop run, 0
		/// lineto would have added a third point.
		/// </summary>
		[Fact]
		public void NumberOperatorsFollowPostScript()
		{
			// atan in degrees 0..360, idiv truncates, round takes the greater at .5, cvr takes a real, for may run zero times
			Assert.Equal("270,-3 3,2.5", OnlyPath("%!PS\n72 72 scale\nnewpath -1 0 atan -7 2 idiv moveto 2.5 round 2.5 cvr lineto\n"
				+ "1 1 0 { 0 lineto } for stroke\n"));
		}

		[Fact]
		public void SetmatrixSetsTheGivenMatrix()
		{
			// setmatrix restores the matrix saved after the first translate, which drops the 144
			// shift, so the line runs from 1,1 to 2,1.
			Assert.Equal("1,1 2,1", OnlyPath("%!PS\n72 72 translate matrix currentmatrix 144 0 translate setmatrix\n"
				+ "newpath 0 0 moveto 72 0 lineto stroke\n"));
		}

		[Fact]
		public void DictionariesAndCopiesKeepTheirKeysAndKinds()
		{
			// a name and an integer key in one dictionary; copy into a new one; a copied literal name stays literal
			Assert.Equal("1,3 5,0", OnlyPath("%!PS\n72 72 scale\n/d 2 dict def d /x 1 put d 2 3 put\n/e d 2 dict copy def d /x 7 put\n"
				+ "newpath e /x get e 2 get moveto /y 0 index xcheck { 9 } { 5 } ifelse 0 lineto pop stroke\n"));
		}

		/// <summary>
		/// rd discards the rest of its own line, then reads "abcd", whose length 4 sets x.
		/// readhexstring supplies the third point's two bytes. After the LZWDecode filter is made,
		/// the remaining text is never run, and the load still succeeds.
		/// </summary>
		[Fact]
		public void FilesReadCrLfLinesHexStringsAndLzwData()
		{
			PSTextFile file = new PSTextFile(new StringReader("%!PS\r\nnext\r\n"));
			Assert.Equal("%!PS", file.ReadLine());
			Assert.Equal("next", file.ReadLine());

			// readline, readhexstring and the LZWDecode filter (which drains its data) on the current file
			Assert.Equal("0,0 4,0 3,4", OnlyPath("%!PS\r\n/buf 8 string def\r\n/rd { currentfile buf readline pop pop currentfile buf readline pop } def\r\n"
				+ "72 72 scale newpath 0 0 moveto rd\r\nabcd\r\nlength 0 lineto currentfile 2 string readhexstring\r\n0304\r\n"
				+ "pop dup 0 get exch 1 get lineto stroke currentfile /LZWDecode filter pop\r\nnot PostScript\r\n"));
		}

		[Fact]
		public void ErrorKeepsEarlierPathsAndLogsTheHalt()
		{
			string log = Path.GetTempFileName();
			PS2Psxml conv = new PS2Psxml(false, true, true, true, 1000, true);
			conv.SetLogFile(log);
			// LoadFile reports false on the unknown operator, yet the two paths stroked before it
			// stay in the output.
			Assert.False(conv.LoadFile(PSFiles.Data("broken.ps")));
			Assert.Equal(new[] { "1,1 2,1", "1,2 2,2" }, PSFiles.Points(PSFiles.Xml(conv)));
			string text = File.ReadAllText(log);
			Assert.Contains("HALT: Unknown command: nosuchop", text);
			Assert.Contains("Line: ", text);
			// The log lists the most recent tokens, ending with the one that failed.
			Assert.Contains("Recent Tokens:  144 moveto 144 144 lineto stroke 72 216 moveto nosuchop", text);
		}

		[Fact]
		public void QuitEndsTheFileEarly()
		{
			bool ok;
			// quit stops reading, so the second line never draws, and the load still counts as
			// successful.
			PS2Psxml conv = PSFiles.Load("%!PS\nnewpath 0 0 moveto 72 0 lineto stroke quit\nnewpath 0 72 moveto 72 72 lineto stroke\n", out ok);
			Assert.True(ok);
			Assert.Equal("0,0 1,0", PSFiles.Points(PSFiles.Xml(conv)).Single());
		}

		[Fact]
		public void MovetoStartsASubpathAndClosepathClosesIt()
		{
			bool ok;
			// A moveto ends the current subpath as its own entity. closepath adds the closing
			// segment 1,2 → 0,1 as a separate entity, and the later stroke draws its own path.
			PS2Psxml conv = PSFiles.Load("%!PS\n72 72 scale\nnewpath 0 0 moveto 1 0 lineto 0 1 moveto 1 1 lineto 1 2 lineto closepath stroke\n"
				+ "0 3 moveto 1 3 lineto stroke\n", out ok);
			Assert.True(ok);
			Assert.Equal(new[] { "0,0 1,0", "0,1 1,1 1,2", "1,2 0,1", "0,3 1,3" }, PSFiles.Points(PSFiles.Xml(conv)));
		}

		// after newpath there is no current point: an arc starts the path without a line to it
		[Fact]
		public void ArcnRunsClockwiseAndArcCounterClockwise()
		{
			bool ok;
			// Both arcs have their centre at 1,1 inch and radius 1, and each is written as an sa
			// element. Neither has a va line leading to it.
			string xml = PSFiles.Xml(PSFiles.Load("%!PS\nnewpath 72 72 72 0 90 arcn stroke\nnewpath 72 72 72 90 0 arc stroke\n", out ok));
			Assert.True(ok);
			Assert.Contains("<sa d=\"1 0 270\" />", xml);
			Assert.Contains("<sa d=\"1 90 -270\" />", xml);
			Assert.Empty(PSFiles.Points(xml));
		}

		[Fact]
		public void ArcKeepsAFullTurnThroughATransform()
		{
			// The arc runs from 90 to 450, a full turn. After scaling by 0.5 its sweep must still
			// be 360 and not fold to 0.
			PsxmlArc arc = new PsxmlArc(0, 0, 1, 90, 450);
			Transform2d half = new Transform2d();
			half.Scale(0.5);
			arc.XForm(half);
			Assert.Equal(360, arc.ThetaEnd - arc.ThetaStart, 6);

			// a circle off the origin, through the page's matrix
			bool ok;
			// A radius of 10 units is 10/72 = 0.138888… inch, and the full circle is written with
			// a sweep of -360.
			Assert.Contains("<sa d=\"0.138888888888889 0 -360\" />", PSFiles.Xml(PSFiles.Load("%!PS\nnewpath 100 100 10 0 360 arc stroke\n", out ok)));
		}

		[Fact]
		public void InverseOfACopyLeavesTheOriginal()
		{
			// After scaling by 2 and inverting, tm holds 0.5. Inverting a copy must leave tm
			// alone, so inverting tm again brings back 2, and (1,0) maps to (2,0).
			Transform2d tm = new Transform2d();
			tm.Scale(2);
			tm.Inverse();
			new Transform2d(tm).Inverse();
			tm.Inverse();
			Assert.Equal(new Point2d(2, 0), tm.Transform(new Point2d(1, 0)));
		}

		[Fact]
		public void SplineFollowsNewPoints()
		{
			PsxmlSpline spline = new PsxmlSpline(false);
			// Assigning Vals again must recompute SplinePoints, so End follows the new last point.
			spline.Vals = new Poly2d(new Point2d(0, 0), new Point2d(1, 1), new Point2d(2, 0), new Point2d(3, 1));
			Assert.Equal(new Point2d(3, 1), spline.SplinePoints.End);
			spline.Vals = new Poly2d(new Point2d(0, 0), new Point2d(1, 1), new Point2d(2, 0), new Point2d(3, 1), new Point2d(4, 0));
			Assert.Equal(new Point2d(4, 0), spline.SplinePoints.End);
		}

		[Fact]
		public void EmptyPolyPrintsAsNothing()
		{
			Assert.Equal("", new Poly2d().ToString());
		}

		// each operator takes its own operands and data (image data from the file), so the line after it is drawn from the origin
		[Theory]
		[InlineData("16 1 1 [16 0 0 1 0 0] currentfile image\nAB\n")]
		[InlineData("8 8 true [8 0 0 8 0 0] currentfile imagemask\nABCDEFGH\n")]
		[InlineData("/uappend { exec } def\n{ 0 72 moveto 72 72 lineto } ustroke\n")]
		[InlineData("[/DeviceRGB] setcolorspace 0 0 1 setcolor\n")]
		[InlineData("[/ICCBased << /N 3 >>] setcolorspace 0 0 1 setcolor\n")]
		public void OperatorsTakeTheirOwnOperandsAndData(string ps)
		{
			bool ok;
			// count puts the stack depth in x, so an operator that leaves operands behind moves
			// the last line away from 0,0. Image data not consumed by its operator would be read
			// as tokens.
			PS2Psxml conv = PSFiles.Load("%!PS\n" + ps + "newpath count 0 moveto 72 0 lineto stroke\n", out ok);
			Assert.True(ok);
			Assert.Equal("0,0 1,0", PSFiles.Points(PSFiles.Xml(conv)).Last());
		}

		/// <summary>
		/// Overrides SetRGBColor to record the three components as text, with no drawing.
		/// </summary>
		class ColorGraphics : PSGraphicsPsxml
		{
			public string Rgb;
			public ColorGraphics() : base(false, true, true, true, 1000) { }
			public override void SetRGBColor(double r, double g, double b) { Rgb = r + " " + g + " " + b; }
		}

		[Theory]
		[InlineData("1 0 0.5 setrgbcolor", "1 0 0.5")]
		[InlineData("0.5 1 1 sethsbcolor", "0 1 1")]
		public void ColorOperatorsGiveRedGreenBlue(string ps, string rgb)
		{
			PS2Psxml conv = new PS2Psxml(false, true, true, true, 1000, true);
			ColorGraphics g = new ColorGraphics();
			// With ContextGraphics set to the recorder, the converter's colour calls land in g.
			conv.ContextGraphics = g;
			Assert.True(conv.Load(new MemoryStream(System.Text.Encoding.ASCII.GetBytes("%!PS\n" + ps + "\n"))));
			Assert.Equal(rgb, g.Rgb);
		}

		// coordinates are written with a decimal point whatever the culture
		[Fact]
		public void PsxmlNumbersDoNotFollowTheCulture()
		{
			bool ok;
			string xml = null;
			// 36 units is 0.5 inch. The arc has centre 0.5,0.5 and radius 0.25, and the line to
			// its start adds 0.75,0.5. Everything runs under a comma culture.
			PSFiles.InCommaCulture(() => xml = PSFiles.Xml(PSFiles.Load("%!PS\nnewpath 0 0 moveto 36 0 lineto 36 36 18 0 90 arc stroke\n", out ok)));
			Assert.Contains("<va d=\"0,0 0.5,0 0.75,0.5\" />", xml);
			Assert.Contains("<sa d=\"0.25 0 -90\" />", xml);
		}

		// The scripts are found in Quaneren/PS2Psxml below the current directory (the common program files folder is "" under Mono).
		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void CommonFilesScriptsGiveArrays(bool inInstallFolder)
		{
			string cwd = Environment.CurrentDirectory;
			// In the temporary folder the scripts are absent, so the array program fails and the
			// log says "Script File Not Found".
			Environment.CurrentDirectory = inInstallFolder ? AppDomain.CurrentDomain.BaseDirectory : Path.GetTempPath();
			try {
				PS2Psxml conv = new PS2Psxml(false, true, true, true, 1000);
				string log = Path.GetTempFileName();
				conv.SetLogFile(log);
				Assert.Equal(inInstallFolder, conv.Load(new MemoryStream(System.Text.Encoding.ASCII.GetBytes("%!PS\n[1 2] pop\n"))));
				Assert.Equal(!inInstallFolder, File.ReadAllText(log).Contains("Script File Not Found"));
			} finally {
				Environment.CurrentDirectory = cwd;
			}
		}
	}
}
