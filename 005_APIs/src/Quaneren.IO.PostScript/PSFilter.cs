/*
 * Decoding filters and bounded sub-files, all of them PSFile objects, so they chain. PSFilterOp
 * wraps a raw string, file or procedure in a PSSubFile subclass that ends the data at a count or a
 * marker string. A decoding filter then reads that through Read and hands out decoded characters
 * from its own ReadCore. The PSSubFile subclasses only supply chunks through BufferedRead, and an
 * empty chunk means the source is exhausted. PSEmptyFilter stands in for decoders that are not
 * implemented.
 */
using System;


namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Internal representation of the PSFilter Class
    /// A filter base class. To be inherited by filters for serving PS2Psxml codes.
    /// </summary>
    public abstract class PSFilter : PSFile
    {
        /// <summary>
        /// Initializes the general filter.
        /// </summary>
        public PSFilter() {}
        ///<summary>
        /// Returns the "filetype" of the PSFilter class.
        ///</summary>
        public override string GetPSTypeName {
            get {
                return "filetype";
            }
        }
    }
    /// <summary>
    /// Gets rid of any datastream before sending data to the Underlying file.
    /// </summary>
    public class PSEmptyFilter : PSFilter
    {
        public override void Dump() {
            ImportLog.WriteLine("PSEmptyFilter");
        }
        /// <summary>
        /// Always returns 0 and never a negative value, so a loop that waits for a negative value
        /// from this filter never ends.
        /// </summary>
        public override int ReadCore()
        {
            return 0;
        }
    }


    /// <summary>
    /// Represents the ASCII Hex filter.  When reading, the filter will ignore
    /// preceeding and trailing whitespace and delimiters.  Future enhancements could allow
    /// different delimiter characters.
    /// </summary>
    public class PSASCIIHexFilter : PSFilter
    {
        private PSFile _src;
        private bool _bEOD;

        public PSASCIIHexFilter(PSFile source)
        {
            _src = source;
        }
        public override void Dump() {
            ImportLog.WriteLine("PSASCIIHexFilter");
        }
        /// <summary>
        /// Hex digits are paired high nibble first and every other character is skipped, while
        /// '&gt;' ends the data for good. With "4F&gt;" the calls give 79 and then -1. With "A&gt;"
        /// the lone last digit is padded, giving 160, but if the source simply runs out in the
        /// middle of a pair, that lone digit is dropped.
        /// </summary>
        public override int ReadCore()
        {
            const string strHex = "0123456789abcdef";
            char c;
            bool toggle = false;
            int nlo = 0;
            while(!_bEOD) {
                int nRead = _src.Read();
                if(nRead < 0) {
                    return -1;
                }
                c = char.ToLower((char)nRead);
                if(c == '>') {
                    _bEOD = true;
                    break;
                }
                int i = strHex.IndexOf(c);
                if(i >= 0) {
                    if(toggle) {
                        return (byte)(nlo*16+i);
                    }
                    else {
                        nlo = i;
                        toggle = true;
                    }
                }
            }
            return toggle ? nlo*16 : -1;
        }
    }

    /// <summary>
    /// Represents the ASCII 85 filter.  When reading, the filter will ignore
    /// preceeding and trailing whitespace and delimiters.  Future enhancements could allow
    /// different delimiter characters.
    /// </summary>
    public class PSASCII85Filter : PSFilter
    {
        private PSFile _src;
        private bool _bEOD;
        /// <summary>
        /// _buf holds the decoded bytes of the current group and _i points to the next one to hand
        /// out; _bEOD is set when the source ends part-way through a group.
        /// </summary>
        private string _buf;
        private int _i;

        public PSASCII85Filter(PSFile source) {
            _src = source;
        }
        public override void Dump() {
            ImportLog.WriteLine("PSASCII85Filter");
        }
        
        public override int ReadCore() {
            //EOD reached, and the last group handed out.
            if(_bEOD && _i >= _buf.Length) {
                return -1;
            }

            if(_buf == null || _i >= _buf.Length) {
                // There is no test for '~' here: the "~>" marker is cut off by the PSSubFile
                // source that PSFilterOp sets up, and that source then reports end of data.
                int c = _src.Read();
                while(c >= 0 && char.IsWhiteSpace((char)c)) {
                    c = _src.Read();
                }
                if(c < 0) {             //EOF?  Yep, then that's pain.  But wait, ... this means no EOD.  Oh well.
                    return -1;
                }
                _i = 0;
                // 'z' stands for a group of four zero bytes.
                if(c == 'z') {
                    _buf = new string('\0', 4);
                }
                else {
                    // Reads up to five base-85 digits (character code minus 33), skipping
                    // whitespace inside the group; if the source ends after n digits, n becomes
                    // the digit count and this is the last group.
                    int n = 5;
                    string strRead = "";
                    strRead += (char)c;
                    uint[] b = new uint[5];
                    b[0] = (uint)(c-33);
                    for(int i = 1; i < 5; i++) {
                        c = _src.Read();
                        if(c < 0) {
                            n = i;
                            _bEOD = true;
                            break;
                        }
                        else if(!char.IsWhiteSpace((char)c)) {
                            b[i] = (uint)(c-33);
                            strRead += (char)c;
                        }
                        else {
                            i--;
                        }
                    }
                    // The digits are combined as a base-85 number, with missing trailing digits
                    // counted as zero, and then 85^(5-n) is added. Only n-1 bytes are kept, so a
                    // full group yields four bytes and a two-digit tail yields one.
                    uint f = 0;
                    for(int i = 0; i < n; i++)
                        f = f*85 + b[i];
                    for(int i = n; i < 5; i++)
                        f *= 85;
                    if(n < 5) 
                        f += (uint)Math.Pow(85, 5-n);

                    char[] cArr = new char[n-1];
                    // Takes bytes from the low end into cArr[3] down to cArr[0], so the output is
                    // big-endian; bytes at positions n-1 and above are discarded.
                    for(int i = 3; i >= 0; i--) {
                        if(i < n-1) {
                            cArr[i] = (char)(f&0xff);
                        }
                        f >>= 8;
                    }

                    _buf = new string(cArr);
                }
            }
            return _i < _buf.Length ? _buf[_i++] : -1;
        }
    }

    /// <summary>
    /// Represents the run length decoding filter for streams in PS2Psxml
    /// To be read/processed like a normal PS2PSXML ...
    /// </summary>
    public class PSRunLengthFilter :PSFilter
    {
        private PSFile _src;
        private int _i;
        private string _buf;
        
        public PSRunLengthFilter(PSFile source) {
            _src = source;
        }

        public override void Dump() {
            ImportLog.WriteLine("PSRunLengthFilter");
        }
        
        public override int ReadCore()
        {
            // Hands out the rest of the current run before reading the next record.
            if(_buf != null && _i < _buf.Length) {
                return _buf[_i++];
            }
            _buf = null;
            _i = 0;

            int c = _src.Read();
            if(c < 0) {
                return -1;
            }
            // Convert.ToByte throws an OverflowException for a character above 255.
            byte length = System.Convert.ToByte(c);

            // A length of 0–127 copies the next length+1 bytes, 129–255 repeats the next byte
            // 257-length times, and 128 is end of data. For example, length 2 gives three literal
            // bytes and 255 gives two copies.
            if(length < 128) {
                char[] cArr = new char[length+1];
                for(int i = 0; i < length+1; i++) {
                    c = _src.Read();
                    if(c < 0) {
                        throw new PsxmlException("Source ended in the middle of RLE record.");
                    }
                    cArr[i] = (char)c;
                }
                _buf = new string(cArr);
                return _buf[_i++];
            }
            else if(length > 128) {
                int repeatlen = 257 - length;
                c = _src.Read();
                if(c < 0) {
                    throw new PsxmlException("Source ended before RLE repeat character.");
                }
                _buf = new string((char)c, repeatlen);              //args arguments, sir.
                return _buf[_i++];
            }
            return -1;      //EOD
        }
    }

    /// <summary>
    /// Limits a chunked source by a count or by an end marker. _nEOD counts bytes when _strEOD is
    /// empty and counts occurrences of _strEOD otherwise. A negative _nEOD is never decremented, so
    /// a count-only source that has one is unbounded.
    /// </summary>
    public abstract class PSSubFile : PSFile
    {
        private PSString _buf;
        private PSString _strEOD;
        private int _i;
        private int _iWait;
        private int _nEOD;
        
        public PSSubFile(int nEOD, PSString strEOD) {
            _nEOD = nEOD;
            _strEOD = strEOD;
        }

        public abstract PSString BufferedRead();
        public override int ReadCore()
        {
            if(_buf == null || _i >= _buf.Length) {
                _i = 0;
                _buf = BufferedRead(); 
            }
            // An empty chunk from BufferedRead ends the data at once, whichever mode is active.
            if(_buf.Length == 0) {
                return -1;
            }
            // In count mode each character decrements _nEOD, so an _nEOD of 3 passes exactly three
            // characters and then returns -1 on every later call.
            if(_strEOD.Length == 0) {
                if(_nEOD == 0) {
                    return -1;
                }
                if(_nEOD > 0) {
                    _nEOD--;
                } 
                return _buf[_i++];
            }

            // The _iWait characters that follow a matched marker are passed on without scanning.
            // Once _nEOD is 0 the data has ended and every call returns -1.
            if(_iWait > 0) {
                if(_nEOD == 0) {
                    return -1;
                }
                _iWait--;
                return _buf[_i++];
            }
            else if(_strEOD.Length + _i > _buf.Length) {
                if(_i > 0) { 
                    _buf = new PSString(_buf.StringValue.Substring(_i) + this.BufferedRead().StringValue);
                } else {
                    _buf = new PSString(_buf.StringValue + this.BufferedRead().StringValue);
                }
                _i = 0;
            }
            // A mismatch, or running out of buffer, passes the current character through.
            for(int i = 0; i < _strEOD.Length; i++) {
                if(i + _i >= _buf.Length || _strEOD[i] != _buf[_i+i]) {
                    return _buf[_i++];
                }
            }
            // On a match the count is reduced; when it reaches 0 the data ends just before the
            // marker, as with count 1 and "~>" for ASCII85Decode. With a higher count the marker
            // is passed on, and a count of 0 or less ends the data at the first marker.
            _iWait = _strEOD.Length;
            if(_nEOD > 0) {
                _nEOD--;
                if(_nEOD == 0) {
                    return -1;
                }
                return _buf[_i++];
            }
            return -1;
        }
    }

    public class PSFileFromFile : PSSubFile
    {
        private PSFile _file;

        public PSFileFromFile(PSFile file, int nEOD, PSString strEOD, PSContext context) : base(nEOD, strEOD) {
            _file = file;

        }
        /// <summary>
        /// Returns one line per call, including its CR or LF terminator; at end of the file the
        /// string is empty, which ends the sub-file.
        /// </summary>
        public override PSString BufferedRead() {
            System.Text.StringBuilder str = new System.Text.StringBuilder();
            int c;
            while((c = _file.Read()) >= 0) {
                str.Append((char)c);
                if(c == '\n' || c == '\r') {
                    break;
                }
            }
            return new PSString(str.ToString());
        }
        public override void Dump() {
            ImportLog.WriteLine("PSFileFromFile");
        }
    } 

    public class PSFileFromProc : PSSubFile
    {
        private PSContext _context;
        private PSProc _proc;

        public PSFileFromProc(PSProc proc, int nEOD, PSString strEOD, PSContext context) : base(nEOD, strEOD){
            // If a PSPushProc is given, the procedure inside it is stored instead of the wrapper.
            if(proc is PSPushProc) {
                proc = (proc as PSPushProc).Value;
            }
            _proc = proc;
            _context = context;
        }
        public PSContext Context {
            get {
                return _context;
            }
        }
        /// <summary>
        /// Runs the procedure and takes the string it leaves on the operand stack as the next
        /// chunk; an empty string ends the data.
        /// </summary>
        public override PSString BufferedRead() {
            Context.Exec(_proc);
            return Context.PopS();      //strings only!
        }
        public override void Dump() {
            ImportLog.WriteLine("PSFileFromProc");
        }
    } 

    public class PSFileFromString : PSSubFile
    {
        private PSString _str;

        public PSFileFromString(PSString str, int nEOD, PSString strEndOfData) : base(nEOD, strEndOfData)
        {
            _str = str;
        }

        /// <summary>
        /// The whole string is one chunk, and every later call gives an empty string, which ends
        /// the data.
        /// </summary>
        public override PSString BufferedRead() {
            PSString ret = _str;
            _str = new PSString("");
            return ret;
        }
        public override void Dump() {
            ImportLog.WriteLine("PSFileFromString");
        }
    }
}
