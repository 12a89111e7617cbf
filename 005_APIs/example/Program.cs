using System;
using System.IO;
using System.Xml;
using Quaneren.IO.PostScript;

// Converts a PostScript, EPS, Illustrator or PDF-wrapped Illustrator file to PSXML.
class Program
{
	static int Main(string[] args)
	{
		if(args.Length < 1 || args.Length > 2) {
			Console.Error.WriteLine("usage: PSXmlExample FILE.ps|.eps|.ai|.pdf [OUT.psxml]");
			return 2;
		}
		if(!File.Exists(args[0])) {
			Console.Error.WriteLine("no such file: " + args[0]);
			return 2;
		}
		// the dialog's defaults: clip, stroked and filled paths at 1000 dpi; scripts beside the assembly
		PS2Psxml ps = new PS2Psxml(false, true, true, true, 1000, true);
		bool bOk = ps.LoadFile(args[0]);
		if(args.Length == 2) {
			ps.WriteXmlToFile(args[1]);
		} else {
			XmlTextWriter xw = new XmlTextWriter(Console.Out);
			ps.WriteXml(xw);
			Console.WriteLine();
		}
		Console.Error.WriteLine("{0} paths; log: {1}", ps.Entities.Count, ImportLog.LogPath);
		if(!bOk) {
			Console.Error.WriteLine("the file stopped with an error; the paths made before it are kept (see the log)");
			return 1;
		}
		return 0;
	}
}
