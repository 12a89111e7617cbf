using Microsoft.Win32;

using System;
using System.IO;
using System.Security;

namespace Quaneren.Plotting
{
    /// <summary>
    /// Provides run-time information about registered plotters.
    /// </summary>
    public class PlotterRegistryInformation
    {
        /// <summary>
        /// An enumeration of supported plotter variants.
        /// </summary>
        public enum LegacyPlotterSource
        {
            /// <summary>
            /// No legacy plotters were found in the registry.
            /// </summary>
            None,
            /// <summary>
            /// Indicates PatternSmith 2000.
            /// </summary>
            PatternSmith2000,
            /// <summary>
            /// Indicates PatternSmith 2003.
            /// </summary>
            PatternSmith2003,
            /// <summary>
            /// Indicates PatternSmith 2005.
            /// </summary>
            PatternSmith2005,
            /// <summary>
            /// Indicates PatternSmith 2005 versions up to 5.2. In the registry the patch level determines if Quaneren 4000S or older uses the same PatternSmith executable.
            /// </summary>
            PatternSmith2005v76,
        }

        /// <summary>
        /// Stored as the DWORD "host type". GetCurrentHostId accepts only Dumb..QuanerenAdvantage
        /// (3000..3023), so new ids must stay inside that range or the check must move.
        /// </summary>
        enum HostId
        {
            Invalid = 0,

			//                      Test Code  Notes
			Dumb = 3000,			//  No       Testing Aide
			Hpgl = 3001,            //  No       HPGL /2 Device
			Gerber = 3002,          //  No       PostScript Output Device
			QuanerenSE = 3003,    //  8        HPGL /2 4000SE
			Quaneren5_7k = 3004,  //  17       HPGL /2 5100 - 7000
			QuanerenM3 = 3005,    //  501      HPGL /2 M3 Special Protocol
			QuanerenM3a = 3006,   //  506      HPGL /2 M3 Special Protocol
			QuanerenM4 = 3007,    //  502      HPGL /2 M4 Special Protocol 500S
			QuanerenX5 = 3008,    //  507      HPGL /2 X5 Special Protocol 500S
			QuanerenX5g = 3009,   //  508      HPGL /2 X5g Special Protocol 5200
			QuanerenGC = 3010,    //  7        Special Protocol (GerberCut 1000)
			GenericMicroCito = 3011,    //  4        Special Protocol Backlit Table Version (Durkupt Bolt)
			CuttingEdge = 3012,     //  5        Special Protocol (Cutting Edge Serial)
			UnitedSewing = 3013,    //  3        Special Protocol (Binar Step File)
			Ioline = 3014,          //  2000     Special Protocol (HPGL/2)
			PlotterTech = 3015,     //  2001     Special Protocol (HPGL/2)
			GenesisStringer = 3016, //  2010     Special Protocol (Tape File Format)
			MultiCam = 3017,
			Graphtec = 3018,        //  2002     Special Protocol (Graphtec 9000) MCU-FC5100 with PlotMaster v2.65 firmware only
			Anagraph = 3019,        //  2003     Special Protocol (Anagraph 1000) PSE
			Roland = 3020,
			ExactTech = 3021,       //  3        Special Protocol (EXACT Tech. M-Serries)
			QuanerenM8 = 3022,   
			QuanerenAdvantage = 3023,  
        }


		/// <summary>
		/// The parameterless constructor always overwrites this default.
		/// </summary>
		LegacyPlotterSource _source = LegacyPlotterSource.PatternSmith2005v76;

		/// <summary>
		/// Initializes a new instance of the PlotterRegistryInformation class.
		/// </summary>
		public PlotterRegistryInformation()
		{
			// Newest first: the first PatternSmith subkey found under HKCU wins when several
			// versions are installed.
			LegacyPlotterSource[] sources = 
			{
				LegacyPlotterSource.PatternSmith2005v76,
				LegacyPlotterSource.PatternSmith2005,
				LegacyPlotterSource.PatternSmith2003,
				LegacyPlotterSource.PatternSmith2000
			};

			foreach (var test in sources)
			{
				// Source must be set before opening, because LagacyPlottingRoot reads it.
				Source = test;
				using (var lagacyRoot = Registry.CurrentUser.OpenSubKey(LagacyPlottingRoot))
				{
					// if pattern smith is found in the registry this plotter has pass the litmus test and is done
					if (lagacyRoot != null)
						return;
				}
            }

			// With None, LagacyPlottingRoot still falls to its default branch and yields the
			// 2005v76 path.
			Source = LegacyPlotterSource.None;
        }

        /// <summary>
        /// Initializes a new instance of the PlotterRegistryInformation class.
        /// </summary>
        /// <param name="source">Selects the subkey to search.</param>
        public PlotterRegistryInformation(LegacyPlotterSource source)
		{
			_source = source;
		}

		/// <summary>
		/// Gets the name of the selected host.
		/// </summary>
		public string CurrentHostName
		{
			get
			{
				return GetHostName(GetCurrentHostId());
			}
		}

		string GetHostName(HostId id)
		{
			switch (id)
			{
				case HostId.Hpgl: return "Generic HP-GL2";
				case HostId.Gerber: return "Generic Gerber";
				case HostId.Ioline: return "IoLine Plotter (HP-GL2)";
				case HostId.Graphtec: return "Graphtec CE2000-FC5100";
				case HostId.Anagraph: return "Anagraph";
				case HostId.Roland: return "Roland CX-500-400-300";
				case HostId.MultiCam: return "MultiCam";
                case HostId.ExactTech: return "EXACT Technology";
                case HostId.QuanerenSE: return "Quaneren 4000 - 5000s";
                case HostId.Quaneren5_7k: return "Quaneren 5100 - 7000s";
                case HostId.QuanerenM3:  return "Quaneren M3";
                case HostId.QuanerenM3a: return "Quaneren M3A";
                case HostId.QuanerenM4: return "Quaneren M4";
                case HostId.QuanerenX5: return "Quaneren X5";
                case HostId.QuanerenX5g: return "Quaneren X5(G)";
                case HostId.QuanerenM8: return "Quaneren M8";
                case HostId.QuanerenGC: return "Quaneren GC";
                case HostId.GenericMicroCito: return "Generic MicroCito";
				case HostId.CuttingEdge: return "Generic Cutting Edge";
				case HostId.UnitedSewing: return "United Cutting";
				case HostId.PlotterTech: return "Plotter Tech (HP-GL2)";
				case HostId.GenesisStringer: return "Genisis Stringer";
				default: return "Unknown";
			}
		}

		HostId GetCurrentHostId()
		{
			// Kept when the key or value is missing, the value is not a DWORD, it is out of range,
			// or access fails. GetValueKind throws IOException for a missing value, which lands in
			// the catch below.
			HostId hostId = HostId.QuanerenM8;

			try
			{
				using (var hostRoot = Registry.CurrentUser.OpenSubKey(LagacyPlottingRoot + "Plotter"))
				{
					if (hostRoot != null && hostRoot.GetValueKind("host type") == RegistryValueKind.DWord)
					{
						// The unboxing cast is sound only because the kind was checked as DWord
						// just above.
						int value = (int)hostRoot.GetValue("host type", (int)hostId);

						if ((value >= (int)HostId.Dumb) && (value <= (int)HostId.QuanerenAdvantage))
							hostId = (HostId)value;
					}
				}
			}
			catch (IOException)
			{ }
			catch (SecurityException)
			{ }
			catch (UnauthorizedAccessException)
			{ }

			return hostId;
		}

		/// <summary>
		/// Gets or sets the selected PatternSmith type.
		/// </summary>
		public LegacyPlotterSource Source
		{
			get { return _source; }
			set { _source = value; }
		}

		/// <summary>
		/// Each path ends in a backslash so callers can append a subkey name directly.
		/// </summary>
		string LagacyPlottingRoot
		{
			get
			{
				switch (Source)
				{
					case LegacyPlotterSource.PatternSmith2000: return @"Software\Quaneren\PatternSmith 2000\";
					case LegacyPlotterSource.PatternSmith2003: return @"Software\Quaneren\PatternSmith 2003\";
					case LegacyPlotterSource.PatternSmith2005: return @"Software\Quaneren\PatternSmith 2005\";
					default: return @"Software\Quaneren\PatternSmith 2005v76\";
				}
			}
		}

		/// <summary>
		/// Returns def when the host key is absent or opening or reading it throws one of the
		/// caught exceptions. act must handle wrong value kinds itself.
		/// </summary>
		T RegBracket<T>(Func<RegistryKey, T> act, T def)
		{
			try
			{
				using (var key = GetHostKey())
				{
					if (key != null)
						return act(key);
				}
			}
			catch (IOException)
			{ }
			catch (SecurityException)
			{ }
			catch (UnauthorizedAccessException)
			{ }

			return def;
		}

		RegistryKey GetHostKey()
		{
			// The subkey is named by the display string from GetHostName, so editing those strings
			// changes which key is read. Ids without a case, such as Dumb or QuanerenAdvantage,
			// read "...\Plotter\Unknown". Every property read re-reads "host type".
			return Registry.CurrentUser.OpenSubKey(LagacyPlottingRoot + @"Plotter" + @"\" + CurrentHostName);
		}

		double GetDouble(string name, double def)
		{
			return RegBracket(
					key =>
					{
						// Numbers are stored as REG_SZ. A DWORD or other kind yields def rather
						// than a conversion.
						if (key.GetValueKind(name) == RegistryValueKind.String)
						{
							string svalue = key.GetValue(name) as string;
							double lvalue;

							// This TryParse overload uses the current culture, so "144.5" does not
							// parse as 144.5 where the decimal separator is a comma.
							if ((svalue != null) && double.TryParse(svalue, out lvalue))
								return lvalue;
						}

						return def;
					}, def);
		}

		int GetInt(string name, int def)
		{
			// Only REG_DWORD is read; a QWORD or string value gives def.
			return RegBracket(
					key => (key.GetValueKind(name) != RegistryValueKind.DWord) ? def : (int)key.GetValue(name),
					def
			);
		}

		string GetString(string name, string def)
		{
			return RegBracket(
					key =>
					{
						if (key.GetValueKind(name) == RegistryValueKind.String)
						{
							// A null value falls back to def, but an empty string is returned as
							// stored.
							return (key.GetValue(name) as string) ?? def;
						}

						return def;
					}, def);
		}

		/// <summary>
		/// Gets the length of the table.
		/// </summary>
		public double TableLength { get { return GetDouble("table len", 144); } }

		/// <summary>
		/// Gets the width of the table.
		/// </summary>
		public double TableWidth { get { return GetDouble("table width", 60); } }

		/// <summary>
		/// Gets the configured network connection port.
		/// </summary>
		public int Port { get { return GetInt("port", 0); } }

		/// <summary>
		/// Gets the IP address to use for network connections.
		/// </summary>
		public string ToolIP { get { return GetString("tool ip", ""); } }

		/// <summary>
		/// Gets the name of the configured connection port.
		/// </summary>
		public string ToolName { get { return GetString("tool name", ""); } }
	}
}
