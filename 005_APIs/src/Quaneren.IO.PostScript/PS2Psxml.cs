using System;
using System.Xml;
using System.Xml.XPath;
using System.IO;
using System.Collections;
using System.Reflection;


namespace Quaneren.IO.PostScript 
{
    ///<summary>
    /// Miniature PostScript Interpreter/Redirector to PSXML.
    ///</summary>
    public class PS2Psxml
    {
        private bool _bIncludeAllPaths;
        private bool _bIncludeClipPaths;
        private bool _bIncludeStroke;
        private bool _bIncludeFill;
        private double _dpi;
        private string[] _strScriptPaths;
        private PSGraphicsPsxml _graphics;
        private PSContext _context;
        private PSScanner _scanner;
        private ArrayList _alEnts = new ArrayList();

        /// <summary>
        /// Defaults: all paths, clip paths, strokes and fills included, 1000 dpi, and the shared
        /// script folder.
        /// </summary>
        public PS2Psxml() : this(true, true, true, true, 1000, false) {}
        public PS2Psxml(bool bIncludeAllPaths, bool bIncludeClipPaths, bool bIncludeStroke, bool bIncludeFill, double dpi)
            : this(bIncludeAllPaths, bIncludeClipPaths, bIncludeStroke, bIncludeFill, dpi, false) { }
		
		/// <summary>
		/// The script order is systeminit.ps, then AIinit.ps. RunLocal takes them from this
		/// assembly's folder, and otherwise from Quaneren\PS2Psxml under Common Program Files.
		/// </summary>
		public PS2Psxml (bool bIncludeAllPaths, bool bIncludeClipPaths, 
		                 bool bIncludeStroke, bool bIncludeFill, double dpi, 
		                 bool RunLocal) {
			 
			String strLocalPath = 
				Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
			strLocalPath = Path.Combine(strLocalPath, "Quaneren" + Path.DirectorySeparatorChar + "PS2Psxml");
			String exeDir = (RunLocal) ? Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) : strLocalPath;
			
			_strScriptPaths = new string[] {
				Path.Combine(exeDir, "systeminit.ps"),
				Path.Combine(exeDir, "AIinit.ps")
			};
			IncludeAllPaths = bIncludeAllPaths;
			IncludeClipPaths = bIncludeClipPaths;
			IncludeStroke = bIncludeStroke;
			IncludeFill = bIncludeFill;
			DeviceResolution = dpi;
			
		}
	
        /// ///////////////////////////////////////////////////////// 
        ///  Settings Properties (For Parsing).
        /// ///////////////////////////////////////////////////////// 
        ///<summary>
        /// If true, imports all lines and paths.
        ///</summary>
        public bool IncludeAllPaths
        {
            set
            {
                _bIncludeAllPaths = value;
            }
            get
            {
                return _bIncludeAllPaths;
            }
        }

        ///<summary>
        /// If true, imports all paths that are intended to define a clip.
        ///</summary>
        public bool IncludeClipPaths {
            set
            {
                _bIncludeClipPaths = value;
            }
            get
            {
                return _bIncludeClipPaths;
            }
        }

        ///<summary>
        /// If true, imports any stroked paths and lines.
        ///</summary>
        public bool IncludeStroke
        {
            set
            {
                _bIncludeStroke = value;
            }
            get
            {
                return _bIncludeStroke;
            }
        }

        ///<summary>
        /// If true, imports any filled paths.
        ///</summary>
        public bool IncludeFill
        {
            set
            {
                _bIncludeFill = value;
            }
            get
            {
                return _bIncludeFill;
            }
        }

        ///<summary>
        /// The device resolution in DPI.  The system will register the current context and graphics with
        /// this resulation, rather than the device-dependent standard of 72 dpi.  This is the resulation that
        /// will be reported as being the spatial scale of the imported data.
        ///</summary>
        public double DeviceResolution
        {
            set
            {
                _dpi = value;
            }
            get
            {
                return _dpi;
            }
        }
        
        ///<summary>
        /// Optional replacement for /AIinit.ps
        ///</summary>
        public string[] ScriptPaths 
        {
            set
            {
                _strScriptPaths = value;
            }
            get
            {
                return _strScriptPaths;
            }
        }

        /// /////////////////////////////////////////////////////////
        /// Data Properties (Read Only).
        /// /////////////////////////////////////////////////////////
        ///<summary>
        /// The Entities of the drawing.  Each entity created corresponds to one PS Path command.
        ///</summary>
        public ArrayList Entities
        {
            get
            {
                if(_alEnts == null) { 
                    _alEnts = new ArrayList();
                }
                return _alEnts;
            }
            set
            {
                _alEnts.Clear();
                if(value == null) {
                    return;
                }
                _alEnts.AddRange(value);
            }
        }
        
        /// /////////////////////////////////////////////////////////
        /// Internal Properties (for debugging).
        /// /////////////////////////////////////////////////////////
        ///<summary>
        /// The interpretor's graphics.
        ///</summary>
        public PSGraphicsPsxml ContextGraphics
        {
            set
            {
                _graphics = value;
            }
            get
            {
                if(_graphics == null) {
                    // Built once from the current settings. Changing Include* or DeviceResolution
                    // after first use does not reach these graphics.
                    _graphics = new PSGraphicsPsxml(IncludeAllPaths, IncludeClipPaths, IncludeStroke, IncludeFill, DeviceResolution);
                }
                return _graphics;
            }
        }

        ///<summary>
        /// The interpretor's context.
        ///</summary>
        public PSContext Context
        {
            set
            {
                _context = value;
            }
            get
            {
                if(_context == null) {
                    // Captures ContextGraphics and ScriptPaths on first use, so ScriptPaths must
                    // be set before Context, Scanner or Load is first used.
                    _context = new PSContext(ContextGraphics, ScriptPaths);
                }
                return _context;
            }
        }

        ///<summary>
        /// The interpretor's scanner (the main file processor class which will filter, then execute the commands on the context).
        ///</summary>
        public PSScanner Scanner
        {
            set
            {
                _scanner = value;
            }
            get
            {
                if(_scanner == null) {
                    // The scanner stays bound to whichever context existed at its first access.
                    _scanner = new PSScanner(Context);
                }
                return _scanner;
            }
        }

        /// /////////////////////////////////////////////////////////
        /// Debug / Helper Functions.
        /// /////////////////////////////////////////////////////////
        ///<summary>
        /// Directs the global ImportLog to the new logfile path.  If you don't like this behavior, then you have to do it yourself
        /// in the other classes of the project.  This was put in to make the most common case easier.
        ///</summary>
        public void SetLogFile(string strLogFilePath)
        {
			// The log setter opens the file for append immediately, and it stays open after this
			// call returns.
			ImportLog.LogPath = strLogFilePath;
        }
        ///<summary>
        /// Loads a postscript file by path.
        ///</summary>
        public bool LoadFile(string strFilePath)
        {
            return Load(new StreamReader(strFilePath));
        }

        ///<summary>
        /// Loads a postscript file from a stream.
        ///</summary>
        public bool Load(Stream st)
        {
            return Load(new StreamReader(st));
        }

        ///<summary>
        /// Loads the file and creates the Entity array.
        ///</summary>
        public bool Load(StreamReader sr)
        {
            // Entities from an earlier load are discarded first.
            _alEnts.Clear();
            // Entities are still taken and scaled when the scan returns false.
            bool bRet = Scanner.Load(sr);
            // The setter copies the graphics' list, so later additions there do not reach
            // Entities.
            Entities = ContextGraphics.Entities;

            //we _could_ do this in PSGraphicsPsxml::Register, but we need the scale set.
            Transform2d xform = new Transform2d();
            // Converts device units: at the default 1000 dpi, 2500 becomes 2.5.
            xform.Scale(1.0/DeviceResolution);
            foreach(PsxmlEntity ent in Entities) {
                ent.XForm(xform);
            }

            // The stack is always logged; dictionaries are logged only when the scan failed.
            Context.DumpStack();
            if(!bRet) {
                DumpDictionaries();
            }
            return bRet;
        }

        void DumpDictionaries()
        {
            // Holding one dump reference keeps a single writer open for the whole dump.
            ImportLog.BeginDump();
            ImportLog.WriteLine("\nDict Dump:");
            for(int i = Context.DictionaryStack.Count - 1; i >= 1; i--) {
                PSDictionary dict = Context.DictionaryStack[i] as PSDictionary;
                ImportLog.WriteLine(string.Format("{0,3}: ", i));
                switch(i) {
                    case 0:
                        ImportLog.Write("systemdict ");
                        break;
                    case 1:
                        ImportLog.Write("globaldict ");
                        break;
                    case 2:
                        ImportLog.Write("userdict ");
                        break;
                }
                dict.Dump();
            }
            ImportLog.EndDump();
        }
        
        ///<summary>
        /// Copies the decoded output file to File Path.
        ///</summary>
        public void DumpFile(string strPathDest)
        {
            if(File.Exists(Scanner.LastDecodedTempFile)) {
                // File.Copy without overwrite throws if strPathDest exists. With no temp file,
                // nothing is copied.
                File.Copy(Scanner.LastDecodedTempFile, strPathDest); 
            }
        }

        /// /////////////////////////////////////////////////////////
        /// XML Debugging.
        /// /////////////////////////////////////////////////////////
        ///<summary>
        /// Starts the first level of new XML drawing element.
        ///</summary>
        public void WriteStartPattern(XmlWriter xw)
        {
            xw.WriteStartElement("pattern", PsxmlEntity.PsxmlNamespace);
            PsxmlEntity.WriteString(xw, "AI pattern");
        }

        /// <summary>
        /// Ends the extra pattern wrapping element.
        /// </summary>
        public void WriteEndPattern(XmlWriter xw)
        {
            xw.WriteEndElement();
            xw.WriteString("\n");
        }

        /// <summary>
        /// Writes the current file in the Entities, but wrapped in the proper
        /// project and document wrappers.
        /// </summary>
        public void WriteXml(XmlWriter xw)
        {
            xw.WriteStartDocument();
            xw.WriteStartElement("project", PsxmlEntity.PsxmlNamespace);
            xw.WriteAttributeString("version", "1.0");
            WriteStartPattern(xw);
 
            foreach(PsxmlEntity ent in Entities) {
                ent.WritePSXML(xw);
                xw.WriteString("\n");
            }

            WriteEndPattern(xw);
            xw.WriteEndElement();
            xw.WriteEndDocument();
            // Flushes but does not close, so the caller owns the writer.
            xw.Flush();
        }

        /// <summary>
        /// Convenience function for writing to a file.
        /// </summary>
        public void WriteXmlToFile(string strFilePath)
        {
            XmlTextWriter xml = new XmlTextWriter(strFilePath, System.Text.Encoding.UTF8);
            WriteXml(xml);
            xml.Close();
        }
    }
}
