using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace DecodePDF {
	/// <summary>
	/// Writes every stream of a PDF file, decoded, one after another into one file.
	/// Illustrator 9+ files keep their PostScript program in these streams.
	/// </summary>
	public class DecodePDF {
		public void DecodeAllToFile(BinaryReader br, string strPath) {
			MemoryStream ms = new MemoryStream();
			br.BaseStream.CopyTo(ms);
			byte[] data = ms.ToArray();
			// Latin-1 keeps one char a byte, so string offsets are byte offsets.
			string text = Encoding.GetEncoding(28591).GetString(data);

			using(FileStream fsOut = new FileStream(strPath, FileMode.Create)) {
				int nObj = 0;
				foreach(Match m in Regex.Matches(text, @"\bstream\r?\n")) {
					// Skips "stream" text that lies inside the data of the stream already written.
					if(m.Index < nObj) {
						continue;
					}
					int nStart = m.Index + m.Length;
					// Never reaches back before the last endstream, and with no "obj" found the
					// dictionary starts there.
					int nDict = Math.Max(nObj, text.LastIndexOf("obj", m.Index, StringComparison.Ordinal));
					string strDict = text.Substring(nDict, m.Index - nDict);
					int nEnd = text.IndexOf("endstream", nStart, StringComparison.Ordinal);
					if(nEnd < 0) {
						break;
					}
					nObj = nEnd;
					// The lookahead rejects indirect lengths such as "12 0 R", which fall back to
					// the distance to endstream.
					Match len = Regex.Match(strDict, @"/Length\s+(\d+)(?![\d\s]*R)");
					int nLength = len.Success ? int.Parse(len.Groups[1].Value) : nEnd - nStart;
					// A Length that runs past endstream is clipped to it.
					if(nStart + nLength > nEnd) {
						nLength = nEnd - nStart;
					}
					if(strDict.Contains("/FlateDecode") && nLength > 2) {
						// past the 2-byte zlib header
						using(DeflateStream ds = new DeflateStream(new MemoryStream(data, nStart + 2, nLength - 2), CompressionMode.Decompress)) {
							ds.CopyTo(fsOut);
						}
					} else {
						fsOut.Write(data, nStart, nLength);
					}
				}
			}
		}
	}
}
