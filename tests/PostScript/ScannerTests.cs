/*
 * Checks the scanner and input filters: ASCII85, ASCIIHex and SubFileDecode, octal escapes, number
 * reading under any culture, and closing the stream after PDF decoding. Draw turns a string's
 * first four bytes and its length into a path, so byte values can be read as inch coordinates.
 */
using System.IO;
using Quaneren.IO.PostScript;
using Xunit;

namespace Quaneren.Tests.PostScript
{
	[Collection("PostScript")]
	public class ScannerTests
	{
		// draw takes a string: a line from (byte 0, byte 1) to (byte 2, byte 3) to (length, 0), in inches
		static string Draw(string ps)
		{
			bool ok;
			// With 72 72 scale, each unit is one inch, so a byte value appears in the output
			// unchanged.
			PS2Psxml conv = PSFiles.Load("%!PS\n72 72 scale\n"
				+ "/draw { /s exch def newpath s 0 get s 1 get moveto s 2 get s 3 get lineto s length 0 lineto stroke } def\n" + ps, out ok);
			Assert.True(ok);
			return string.Join("; ", PSFiles.Points(PSFiles.Xml(conv)));
		}

		[Theory]
		[InlineData("currentfile /ASCII85Decode", "!<N\n?+\"U4~>\n", "1,2 3,4 6,0")]
		[InlineData("currentfile /ASCII85Decode", "!<N?+\n\"U4\n~>\n", "1,2 3,4 6,0")]
		[InlineData("currentfile /ASCII85Decode", "!<N?+!~>\n", "1,2 3,4 4,0")]
		[InlineData("currentfile /ASCIIHexDecode", "010203 4>\nnewpath 0 0 moveto 1 1 lineto stroke\n", "1,2 3,64 4,0; 0,0 1,1")]
		[InlineData("(\\001\\002\\003\\004\\005\\006) 4 () /SubFileDecode", "", "1,2 3,4 4,0")]
		[InlineData("currentfile 0 (%%EndData) /SubFileDecode", "ABCD\n%%EndData\n", "65,66 67,68 5,0")]
		[InlineData("currentfile 0 () /SubFileDecode", "AB\n\nCD", "65,66 10,10 6,0")]
		public void FiltersDeliverTheirDataAndStopAtItsEnd(string source, string data, string points)
		{
			// readstring asks for 8 bytes, and a shorter result shows where the filter ended.
			// After the end marker the filter stops, and the following text is run as ordinary
			// PostScript, as the ASCIIHex row's second path shows.
			Assert.Equal(points, Draw("{ " + source + " filter 8 string readstring pop draw } exec\n" + data));
		}

		[Fact]
		public void OctalEscapesTakeOneToThreeDigits()
		{
			// Escapes \1, \02, \003 and \4 each make one byte, and x is a fifth, so the length is
			// 5.
			Assert.Equal("1,2 3,4 5,0", Draw("(\\1\\02\\003\\4x) draw\n"));
		}

		[Fact]
		public void NumbersAreReadInAnyCultureAndPastTheIntegerRange()
		{
			bool ok = false;
			PS2Psxml conv = null;
			// cvs and cvr must round-trip 0.5 under de-DE. 3000000000 exceeds the 32-bit integer
			// range, yet it still divides to 3.
			PSFiles.InCommaCulture(() => conv = PSFiles.Load("%!PS\n72 72 scale\nnewpath 0 0 moveto 1.5 2.25 lineto 0.5 5 string cvs cvr 0 lineto "
				+ "3000000000 1000000000 div 0 lineto stroke\n", out ok));
			Assert.True(ok);
			Assert.Equal("0,0 1.5,2.25 0.5,0 3,0", PSFiles.Points(PSFiles.Xml(conv))[0]);
		}

		[Fact]
		public void PdfFileIsClosedOnceDecoded()
		{
			PS2Psxml conv = new PS2Psxml(false, true, true, true, 1000, true);
			using(FileStream fs = File.OpenRead(PSFiles.Data("shapes.pdf"))) {
				Assert.True(conv.Load(fs));
				// CanRead is false because Load has closed the stream it was given once the PDF
				// was decoded.
				Assert.False(fs.CanRead);
			}
		}
	}
}
