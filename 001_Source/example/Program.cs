using System;
using System.IO;
using Quaneren.Psxml.Interop;

// Does the COM host's part: creates EvteVia, converts the file given and prints the PSXML.
class Program
{
	[STAThread]
	static int Main(string[] args)
	{
		if(args.Length != 1) {
			Console.Error.WriteLine("usage: EvteViaExample FILE.ps|.eps|.ai|.pdf");
			return 2;
		}
		string strPath = Path.GetFullPath(args[0]);
		// The host runs from its install folder; under Mono the common program files folder is "",
		// so EvteVia finds its scripts in Quaneren/PS2Psxml below the current directory.
		Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;

		IAMXCOMFile2Psxml conv = new EvteVia();
		string strXml;
		conv.ConvertFile(strPath, out strXml);
		if(strXml.Length == 0) {
			Console.Error.WriteLine("no PSXML (cancelled, no such file, or nothing imported)");
			return 1;
		}
		Console.WriteLine(strXml);
		return 0;
	}
}
