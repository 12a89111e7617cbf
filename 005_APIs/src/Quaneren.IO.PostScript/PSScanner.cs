/*
 * Reads PostScript text, turns it into PSObject values and runs each one in a PSContext. Load
 * first calls FindBeginingOfPSFile to get past any leading bytes to a '%!' header or a '%PDF'
 * marker. A PDF marker makes DoDecode rewrite the raw stream into a temporary file, and the header
 * search then runs again on that file. GetNextObject then pulls raw tokens from GetNextTokin,
 * drops Illustrator comment sections through SkipSection, and maps each token to a name,
 * procedure, string or number. Load hands each object to Context.Exec until the input ends or
 * %%EOF appears. The scanner is pushed on the context for the whole of Load.
 */
using System;
using System.Collections;
using System.Text;
using System.IO;

namespace Quaneren.IO.PostScript {
	public class PSScanner {
		/// <summary>
		/// Set only by Load(StreamReader). DoDecode needs it to rewind the raw byte stream, so a
		/// load through a plain TextReader never decodes.
		/// </summary>
		private StreamReader _sr = null;
		private PSFile _file = null;

		private string _LastDecodedTempFile = null;
		private PSContext _context = null;
		/// <summary>
		/// ReadChar adds one for each '\n' it returns. The places that consume a whole line through
		/// ReadLine add one themselves.
		/// </summary>
		private int _nLine = 0; 

		/// <summary>
		/// True only while SkipSection runs. It makes GetNextTokin return whole trimmed lines
		/// instead of tokens.
		/// </summary>
		private bool _bSkipping = false;
		private bool _bInAIFile = false;

		/// <summary>
		/// Set by FindBeginingOfPSFile on a '%PDF' marker and cleared again by DoDecode.
		/// </summary>
		private bool _bDecodeFirst = false;

		private bool _bTempFile = false;
		private string _strTempFilePath = null;

		/// <summary>
		/// Holds at most ten tokens, which Load prints when it reports a failure.
		/// </summary>
		private Queue _queueTokens = new Queue();

		private string _strLastTokenRead = "";
		
		public PSScanner(PSContext context, TextReader tr) {
			Context = context;
			_file = new PSTextFile(tr);
		}
		public PSScanner(PSContext context, PSFile file) {
			Context = context;
			_file = file;
		}
		/// <summary>
		/// Leaves no file, so CurrentFile or a Load overload must supply one before any read.
		/// </summary>
		public PSScanner(PSContext context) {
			Context = context;
			_file =  null;
		}

		~PSScanner() {
			CleanUpTempFile();
		}

		public PSFile CurrentFile {
			get { return _file; }
			set {
				if(value!=_file) {
					_file = value;
				}
			}
		}

		public string LastDecodedTempFile {
			get {
				return _LastDecodedTempFile;
			}
		}

		public PSContext Context {
			get { return _context; }
			set { _context = value; }
		}

		public int LineNum {
			get { return _nLine; }
			set { _nLine = value; }
		}

		/// <summary>
		/// Character reads that should count lines go through here; direct Read and Peek calls on
		/// _file do not count. A -1 end value becomes '\xFFFF' after the cast, which is the value
		/// the read loops test for.
		/// </summary>
		private char ReadChar() {
			char ch = (char)_file.Read();
			if(ch=='\n') {
				LineNum++;
			}
			return ch;
		}
		private bool IsWhitespace(char c) {
					
			return char.IsWhiteSpace(c);
		}

		/// <summary>
		/// Parses str as base 8 through PSNumber.GetRadixNumber. For example "101" gives 65, which
		/// is 'A'. Any digit outside 0-7 returns false and leaves c as a space.
		/// </summary>
		public bool GetCharFromOctal(string str, out char c) {
			c = ' ';
			
			int nVal;
			if(!PSNumber.GetRadixNumber(8, str, out nVal)) return false;

			c = (char)nVal;
			return true;
		}
		/// <summary>
		/// Called just after a backslash inside a string, and returns the text the escape stands
		/// for.
		/// </summary>
		public string ReadEscapeCode() {
			char c = ReadChar();
			string str = "";
			str+=c;
			switch(c) {
			// A backslash before a line break is a line continuation, so nothing is added to the
			// string.
			case '\r':
			case '\n':
				return "";
			case '\\':
				return "\\";
			case '(':
				return "(";
			case ')':
				return ")";
			case 'b':
				return "\x08";
			case 'f':
				return "\x0C";
			case 't':
				return "\x09";
			case 'r':
				return "\x0D";
			case 'n':
				return "\x0A";
			}
			// An octal escape takes at most three digits, and later digits are taken only while
			// the next character is 0-7. For example "\101" gives 'A'. A leading 8 or 9 fails the
			// octal parse and the digits come back as they are. An unknown escape such as "\q"
			// returns "q" without its backslash.
			if(Char.IsNumber(c)) {
				while(str.Length<3 && _file.Peek()>='0' && _file.Peek()<='7') {
					str+=ReadChar();
				}
				if(this.GetCharFromOctal(str, out c)) {
					return c.ToString();
				}
			}
			return str;
		}
		
		/// <summary>
		/// Returns the digit value 0-15 in either case, or -1 for any non-hex character.
		/// </summary>
		public int GetHexDigit(char c) {
			c = char.ToLower(c);
			string strKey = "0123456789abcdef";
			return strKey.IndexOf(c);
		}

		/// <summary>
		/// Reads a '&lt;...&gt;' hex string after its opening '&lt;' has been consumed. The result
		/// is wrapped in parentheses so GetNextObject treats it like a literal string. Each pair of
		/// digits becomes one character, so "48 65&gt;" gives "(He)". An odd final digit is padded
		/// with zero, so "4&gt;" gives "(@)" from 0x40. Whitespace is ignored, any other character
		/// throws, and reaching the end of input before '&gt;' throws.
		/// </summary>
		public string GetHexString() {
			int nDigit = -1;
			StringBuilder sb = new StringBuilder();
			sb.Append('(');
			
			for(char c = ReadChar(); c != '\x0' && c != '\xFFFF'; c=ReadChar()) {
				int nNextDigit = this.GetHexDigit(c);
				if(nNextDigit>=0) {
					if(nDigit>=0) {
						sb.Append((char)(nDigit*16+nNextDigit));
						nDigit=-1;
					} else {
						nDigit = nNextDigit;

					}
					
				} else if(c=='>') {
					if(nDigit>=0) 
						sb.Append((char)(nDigit*16));
					sb.Append(')');
					
					return sb.ToString();
				} else if(!char.IsWhiteSpace(c)) {
					throw new PsxmlException(String.Format("Bad Hex String, included character: '{0}'!", c));
				}
			}
			throw new PsxmlException("Bad Hex String!");
		}

		/// <summary>
		/// Reads a literal string after its opening '(' and returns it with the outer parentheses.
		/// count starts at 1 for the '(' that was already read. Balanced inner parentheses stay in
		/// the value: "a(b)c)" gives "(a(b)c)". Escaped parentheses never change count because
		/// ReadEscapeCode consumes them.
		/// </summary>
		public string GetString() {
			int count = 1;
			StringBuilder strString = new StringBuilder();
			strString.Append('(');
			for(char c=ReadChar(); c!='\x0' && c!='\xFFFF'; c=ReadChar()) {
				switch(c) {
				case '(':
					count++;
					strString.Append(c);
					continue;
				case ')':
					count--;
					strString.Append(c);
					if(count==0) {
						return strString.ToString();
					}
					continue;
				case '\\':
					strString.Append(this.ReadEscapeCode());
					continue;
				}
				strString.Append(c);
			}
			throw new PsxmlException("Bad String: \""+strString.ToString()+"\"");
		}

		/// <summary>
		/// Returns the next raw token text, or null at the end of input. Delimiters become tokens
		/// on their own, strings come back with their parentheses, and comments come back with the
		/// rest of their line.
		/// </summary>
		public string GetNextTokin() {
			if(_bSkipping) {
				LineNum++;
				return _file.ReadLine(true).Trim();
			}

			StringBuilder sb = new StringBuilder();

			
			// ProcessWhiteSpace
			char cNext = ReadChar();
			while(cNext!='\x0' && cNext!='\xFFFF' && IsWhitespace(cNext)) {
				cNext = ReadChar();
			}
			
			// Spacers; comments otherwise	
			switch(cNext) {
			case '%': // eol comments (ignore)
				LineNum++;
				// The whole comment line is returned so GetNextObject can recognise DSC and
				// Illustrator markers in it.
				return cNext+_file.ReadLine();
			case '<':	// '<' (hex or dict start)
				if(_file.Peek()=='<') {
					_file.Read();
					return "<<";
				}
				return GetHexString();
			case '>':	// '>' (dict end)
				if(_file.Peek()=='>') {
					_file.Read();
					return ">>";
				}
				return ">";
			case '(':	// '(' (start string)
				return GetString();
			case ')':
			case ']':
			case '[':
			case '{':
			case '}':
				return cNext.ToString();
			}

			// Builds an ordinary token. It peeks at each next character, so a delimiter that ends
			// the token stays in the input for the next call. Setting cNext to '\x0' stops the
			// loop without consuming that character. A whitespace character that ends the token is
			// consumed.
			while(cNext!='\x0' && cNext!='\xFFFF' && !IsWhitespace(cNext)) { // ProcesReadToEoln
				sb.Append(cNext);
				cNext = (char)_file.Peek();
				
				switch(cNext)
				{
					// "//name" keeps both slashes. A '/' after other characters ends the token, so
					// "a/b" gives "a" and then "/b".
					case '/':	//'/' name string
						if(sb.Length==1 && sb.ToString()=="/") {
							_file.Read();
						} else {
							cNext = '\x0';
						}
						break;
					case '\\':
					case '|':
					case '=':
						_file.Read();
						break;
					case '[':
					case ']':
					case '{':
					case '}':
					case '(': 
					case '<':
					case '>':
						cNext = '\x0';
						break;
					default:
						_file.Read();
						break;
				}
			}
			// Only happens when the input ends after whitespace or is already at its end.
			if(sb.Length==0) {
				return null;
			}
			return sb.ToString();
		}

		private string GetCloseString(string str) {
			switch(str) {
				case "{":
					return "}";
				case "[":
					return "]";
				case "<":
					return ">";
			case "<<":
				return ">>";
			}
			throw new PsxmlException("No known close string for: \""+str+"\"");
		}

		/// <summary>
		/// Collects objects up to the matching close token. A nested '{' recurses through
		/// GetNextObject's '{' case. The end of input also ends the array without an error. The
		/// body is wrapped in PSPushProc, so executing the scanned object pushes the procedure
		/// instead of running it.
		/// </summary>
		private PSProc GetProcArray(string strMatch) {
			PSObjectArray arr = new PSObjectArray();
			
			string strClose = GetCloseString(strMatch);

			while(true) {
				PSObject obj = GetNextObject();
				if(obj==null) {
					break;
				} else {
					if(obj is PSName) {
						PSName namObj = obj as PSName;
						if(namObj.Value == strClose) break;
					}
				}
				arr.Add(obj);
			}
			return new PSPushProc(new PSDefProc(arr.Objects));
		}

		/// <summary>
		/// A null end marker skips nothing and returns the begin marker, so the caller goes on
		/// reading the section. An empty end marker drops only the rest of the current line.
		/// Otherwise whole lines are dropped until one starts or ends with the end marker; that
		/// line, or the marker itself on a suffix match, is returned. The result is null if the
		/// input ends first.
		/// </summary>
		private string SkipSection(string strSkipBegin, string strSkipEnd) {
			_bSkipping = true;
			if(strSkipEnd==null) {
				_bSkipping = false;
				return strSkipBegin;
			}
			if(strSkipEnd.Length==0) {
				GetNextTokin();	//skip newline
				_bSkipping = false;
				return "%";
			}
			int nStartLine = LineNum;

			string strTokin = "";
			while(strTokin!=null && !strTokin.StartsWith(strSkipEnd)) {
				if(strTokin.EndsWith(strSkipEnd)) {
					strTokin = strSkipEnd; break;
				};

				// A "%%BeginData: n" line passes the count n to _file.Seek, so binary payloads are
				// not read as lines.
				if(strTokin.StartsWith("%%BeginData:")) {
					string strBytes = strTokin.Substring(12);
					long lngSkipBytes = 0;
					if(long.TryParse(strBytes, out lngSkipBytes)) {
						ImportLog.WriteLine("Skipping data: {0} bytes", lngSkipBytes);
						_file.Seek(lngSkipBytes);
					}
				}

				strTokin = GetNextTokin();
			}

			ImportLog.WriteLine("Skipped "+(LineNum-nStartLine)+" lines");
			_bSkipping = false;
			return strTokin;
		}

		private void AddToRecentTokenQueue(string str) {
			_queueTokens.Enqueue(str);
			if(_queueTokens.Count>10) {
				_queueTokens.Dequeue();
			}
		}

		private string LastTokenRead {
			get { return _strLastTokenRead; }
			set { 
				if(value == null) {
					_strLastTokenRead = "";
				} else {
					_strLastTokenRead = value;
				}
			}
		}

		public IEnumerable RecentTokens {
			get { return _queueTokens; }
		}

		public bool InAIFile {
			get {
				return _bInAIFile;
			}
			set {
				_bInAIFile = value;
			}
		}

		/// <summary>
		/// Loops until a token yields an object, because comment tokens yield none. Returns null at
		/// the end of input or on %%EOF.
		/// </summary>
		public PSObject GetNextObject() {
			string str;
			
			do {
				str = GetNextTokin();
				// An Illustrator file is recognised from this comment, and everything up to
				// %%EndSetup is skipped.
				if(str!=null && (str.StartsWith("%AI5_FileFormat"))) {//AI7 ends with Format 5 (so far)
					InAIFile = true;
					ImportLog.WriteLine("Skipping Setup");
					str = SkipSection("%%BeginSetup", "%%EndSetup");

				}
				if(str!=null && str.StartsWith("%begin_xml_code")) {
					ImportLog.WriteLine("Skipping xml");
					str = SkipSection("%begin_xml_code", "%end_xml_code");
				}



				// A null ender logs the section and then reads its contents normally. An empty
				// ender drops only the rest of that comment line.
				string[] aStarters = new string[]{
					"%AI5_Begin_NonPrinting",
					"%AI8_PluginGroupInfo",
					"%AI5_BeginLayer"};
				string[] aEnders = new string[]{
					null,
					"",
					null};
				
				if(str!=null && str.Length>0 && str.StartsWith("%AI")) {
					bool bWasSkipped = false;
					for(int i=0; i<aStarters.Length; i++) {
						if(str.StartsWith(aStarters[i])) {
							if(aEnders[i]==null) {
								ImportLog.WriteLine("Reading: "+str);
							} else {
								ImportLog.WriteLine("Skipping: "+str);
							}
							str = SkipSection(aStarters[i], aEnders[i]);
							bWasSkipped = true;
							break;
						}
					}
					// Handles other "%AI<digits>_Begin<Word>" comments by skipping to the matching
					// End line. For example "%AI5_BeginPalette" gives strNum "5_" and strCommand
					// "BeginPalette", so lines are skipped up to "%AI5_EndPalette". A comment with
					// no digits after "%AI" is left alone.
					if(!bWasSkipped) {
						string strNum = "";
						int i = 3;
						for(; i<str.Length; i++) {
							if(char.IsDigit(str, i)) {
								strNum+=str[i];
							} else if(str[i]=='_') {
								strNum += '_';
								i++;
								break;
							} else {
								break;
							}
						}
						if(strNum.Length>0 && str.Length > i && !char.IsWhiteSpace(str, i)) {
							string strCommand = "";
							for(;i<str.Length;i++) {
								if(!char.IsLetterOrDigit(str, i) && str[i]!='_') {
									break;
								}
								strCommand+=str[i];
							}
							if(strCommand.StartsWith("Begin")==true && strCommand.Length > 5) {
								string strCommandEnd = strCommand.Substring(5);
								ImportLog.WriteLine("Skipping: "+str);
								str = SkipSection("%AI"+strNum+strCommand.Trim(), "%AI"+strNum+"End"+strCommandEnd);
								bWasSkipped = true;
							}
						}
					}
				}

				LastTokenRead = str;
				if(str==null) {
					return null;
				} else 
				if(str=="%%EOF") {
					ImportLog.WriteLine("EOF");
					return null;
				} else 
				if(str.StartsWith("%%")) {
					ImportLog.WriteLine(str);
				} else 
				if(str.StartsWith("%~")) {
					// This comment dumps the operand stack instead of being logged.
					if(str=="%~ Stack Dump") {
						Context.DumpStack();
					} else {
						ImportLog.WriteLine(str);
					}
				}

				AddToRecentTokenQueue(str);
				
				PSObject obj = null;
				// '}' becomes a name so GetProcArray can find its closing token. The '(' case
				// strips the enclosing parentheses. '%' leaves obj null so the loop reads on. Any
				// other token is tried as a number first and then as a name: "12" gives PSInt,
				// "1.5e3" gives PSDouble, and "moveto", "[" or "<<" give names.
				switch(str[0]) {
				case '/':
					obj = PSName.CreateFromName(str, this.Context);
					break;
				case '{':
					obj = GetProcArray(str);
					break;
				case '}':
					obj = new PSName(str);
					break;
				case '(':
					obj = new PSString(str.Substring(1,str.Length-2));
					break;
				case ')':
					throw new PsxmlException("Unmatched \")\"");
				case '%': // should not happen... these should be cought earlier
					break;
				case '&':
				case '\'':
				case '|':
				default:			  
					obj = PSNumber.Parse(str);
					if(obj==null) {
						obj = PSName.CreateFromName(str, Context);
					}
					break;
				}
				if(obj != null)	return obj;
			} while(true);
		}
		/// <summary>
		/// Runs the current file with no header search, no decoding, no scanner push and no
		/// exception handling. Used for executable strings, and errors pass through to the caller.
		/// </summary>
		public void LoadNoHandle() {
			while(true) {
				PSObject obj = this.GetNextObject();
				if(obj==null) {
					break;
				}
				this.Context.Exec(obj);
			}
			_file.Close();
		}

		private bool DecodeFirst {
			get { return _bDecodeFirst; }
			set { _bDecodeFirst = value; }
		}
		private bool IsTempFile { 
			get { return _bTempFile; }
			set { _bTempFile = value; }
		}

		private string TempFilePath {
			get { return _strTempFilePath; }
			set { _strTempFilePath = value; }
		}

		private void CleanUpTempFile() {
			if(IsTempFile && TempFilePath!=null && File.Exists(TempFilePath)) {
				if(_sr!=null) {
					_sr.Close();
				}
				File.Delete(TempFilePath);
				IsTempFile = false;
			}
		}
		/// <summary>
		/// Does nothing when there is no _sr, apart from clearing DecodeFirst. Otherwise it rewinds
		/// the raw stream, DecodePDF writes the whole stream to a new temporary file, and the
		/// reader and _file switch to that file. LineNum is not reset.
		/// </summary>
		private void DoDecode() {
			ImportLog.WriteLine("Decoding...");
			DecodeFirst = false;

			if(_sr!=null) {
				string strDecodedPath = Path.GetTempFileName();
				_sr.BaseStream.Seek(0, SeekOrigin.Begin);

				DecodePDF.DecodePDF decoder = new DecodePDF.DecodePDF();
				decoder.DecodeAllToFile(new BinaryReader(_sr.BaseStream), strDecodedPath);
				
				ImportLog.WriteLine("Decoded to: "+strDecodedPath);
				_LastDecodedTempFile = strDecodedPath;
				//transfer reader to decoded file!

				IsTempFile = true;
				CleanUpTempFile();
				_sr.Close();
				_sr = new StreamReader(strDecodedPath);
				_file = new PSTextFile(_sr);
				IsTempFile = true;
			}
		}
		/// <summary>
		/// True when every character lies in 0x09-0x7E, and also for an empty line.
		/// </summary>
		private bool IsValidFileType(string str) {
			foreach(char c in str) {
				if(c<0x9 || c>0x7E) {
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// Consumes input until one of two markers. A '%!' line whose rest passes IsValidFileType
		/// stops the scan just after that line. A '%PDF' marker sets DecodeFirst. The end of input
		/// returns with neither. Only the character right after each '%' is tested.
		/// </summary>
		public void FindBeginingOfPSFile() {
			
			while(true) {
				int nCh = _file.Read();
				
				if(nCh<0) return;
				if(nCh == '%') {
					nCh = _file.Read();
					if(nCh<0) return;
					if(nCh =='!') {

						string str = _file.ReadLine();
						if(!IsValidFileType(str)) {
                            continue;
						}
						return;
					} else if(nCh == 'P') {
						nCh = _file.Read();
						if(nCh<0) return;
						
						if(nCh=='D') {
							nCh = _file.Read();
							if(nCh<0) return;
							if(nCh=='F') {
								break;
							}
						}
					} 
				}
			}
			DecodeFirst = true;
		}
		public bool Load(StreamReader sr) {
			CleanUpTempFile();
			IsTempFile = false;

			_sr = sr;
			this.CurrentFile = new PSTextFile(sr);
			return this.Load();
		}
		/// <summary>
		/// With _sr null, a '%PDF' marker only makes Load search again from after the marker.
		/// </summary>
		public bool Load(TextReader tr) {
			CleanUpTempFile();

			_sr = null;
			this.CurrentFile = new PSTextFile(tr);
			return this.Load();
		}
		/// <summary>
		/// Returns true on a normal end and also on PsxmlQuitException. It returns false after
		/// logging line, current object, recent tokens and executions for any other exception. The
		/// PushScanner/PopScanner pair brackets the whole run.
		/// </summary>
		public bool Load() {
			Context.PushScanner(this);
			LineNum = 0;
			bool bResult = true;

			try {

				// Repeats so a decoded file is searched for its own header.
				while(true) {
					FindBeginingOfPSFile();
					if(!DecodeFirst) {
						break;
					}
					DoDecode();
				}

				while(true) {
					PSObject obj = this.GetNextObject();
					if(obj==null) {
						break;
					}
					this.Context.Exec(obj);
				}
				_file.Close();
				CleanUpTempFile();
			} catch(System.IO.IOException ioexc) {
				ImportLog.WriteLine("IO HALT:"+ioexc.Message);
				ImportLog.WriteLine(ioexc.StackTrace);
				ImportLog.WriteLine("Line: "+LineNum);
				ImportLog.Write("Currently Executing: ");
				ImportLog.SystemOverride = true;
				if(Context.CurrentlyExecuting!=null) {
					Context.CurrentlyExecuting.Dump();
				} else {
					ImportLog.Write("<null>");
				}
				ImportLog.WriteLine("");
				ImportLog.SystemOverride = false;
				ImportLog.Write("Recent Tokens: ");
				foreach(string strToken in RecentTokens) {
					ImportLog.Write(" "+strToken);
				}
				ImportLog.WriteLine("");

				ImportLog.Write("Recent Execs: ");
				foreach(string strExec in Context.RecentExecutions) {
					ImportLog.WriteLine("\t"+strExec);
				}
				ImportLog.WriteLine("");
				
				bResult = false;
				_file.Close();
				CleanUpTempFile();
			} catch(Quaneren.IO.PostScript.PsxmlQuitException ex) {
				ImportLog.WriteLine("HALT:"+ex.Message);
				_file.Close();
				CleanUpTempFile();
			} catch(Exception ex) {
				ImportLog.WriteLine("HALT: "+ex.Message);
				ImportLog.WriteLine(ex.StackTrace);
				ImportLog.WriteLine("Line: "+LineNum);
				ImportLog.Write("Currently Executing: ");
				ImportLog.SystemOverride = true;
				if(Context.CurrentlyExecuting!=null) {
					Context.CurrentlyExecuting.Dump();
				} else {
					ImportLog.Write("<null>");
				}
				
				ImportLog.WriteLine("");
				ImportLog.SystemOverride = false;
				ImportLog.Write("Recent Tokens: ");
				foreach(string strToken in RecentTokens) {
					ImportLog.Write(" "+strToken);
				}
				ImportLog.WriteLine("");

				ImportLog.Write("Recent Execs: ");
				foreach(string strExec in Context.RecentExecutions) {
					ImportLog.WriteLine("\t"+strExec);
				}
				ImportLog.WriteLine("");
				
				bResult = false;
				_file.Close();
				CleanUpTempFile();
			}
			Context.PopScanner();
			return bResult;
		}
		/// <summary>
		/// Drops lines until one starts or ends with strEnd. An empty strEnd drops just the rest of
		/// the current line.
		/// </summary>
		public void SkipTo(String strEnd) {
			this.SkipSection("", strEnd);
		}
	}

}
