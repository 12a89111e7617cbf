/*
 * Abstract PostScript file object that yields one character code at a time from ReadCore, which
 * subclasses implement; a negative value means end of data, and the string and line readers also
 * stop at any value above 0xff. Read and Peek share a one-character lookahead held in _bPeeked and
 * _nPeek, so a character taken by Peek is handed out again by the next Read. The line, string and
 * hex readers are all built on Read, and an executable file is run by handing it to a fresh
 * PSScanner.
 */
using System;

namespace Quaneren.IO.PostScript
{
    public abstract class PSFile : PSObject
    {
        
        /// <summary>
        /// A character's index in this table is its nibble value; ReadHex lowercases input before
        /// searching, so 'A' and 'a' both give 10.
        /// </summary>
        private static readonly string strHex = "0123456789abcdef";

        private bool _bExec;
        /// <summary>
        /// When set, _nPeek holds a character already taken from ReadCore but not yet handed out by
        /// Read.
        /// </summary>
        private bool _bPeeked;
        private int _nPeek;

        public abstract int ReadCore();
    

        /// <summary>
        /// Implementations should return \c "filetype".
        /// </summary>
        public override string GetPSTypeName {
            get {
                return "filetype";
            }
        }

        public override bool IsExecutable {
            get {
                return _bExec;
            }
            set {
                _bExec = value;
            }
        }

        public override void Exec(PSContext context) {
            // A non-executable file falls back to the base behaviour; an executable one is scanned
            // and run by a nested scanner over this same file until it reaches end of file.
            if(!IsExecutable) {
                base.Exec(context);
                return;
            }
            PSScanner pss = new PSScanner(context, this);
            pss.LoadNoHandle();     //load with Exec stopping at EOF.
        }
        
        /// /////////////////////////////////////////////////////////
        /// Reading Functions.
        /// /////////////////////////////////////////////////////////
        public virtual void flush() {
            do {
            } while(Read() > 0);
        }
        
        /// <summary>
        /// Closes the file, optionally closing and flushing an underlying datastream.
        /// </summary>
        public virtual void Close() {
        }

        /// <summary>
        /// Skips forward by calling ReadCore offset times, going straight to the core reader rather
        /// than through Read; a negative offset reads nothing and returns false.
        /// </summary>
        public virtual bool Seek(long offset) {
            if(offset >= 0) {
                for(long i=0; i < offset; i++)  {
                    this.ReadCore();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads a character from the underlying data stream.
        ///
        /// This function is wrapped to support peek.  Subclasses should override the core ReadCore, as their local method of reading a stream.
        /// </summary>
        public int Read() {
            if(_bPeeked) {
                _bPeeked = false;
                return _nPeek;
            }
            return ReadCore();
        }
        ///<summary>
        /// Peeks at a character from the underlying data stream.
        ///</summary>
        public int Peek() {
            if(_bPeeked) {
                return _nPeek;
            }
            _bPeeked = true;
            _nPeek = ReadCore();
            return _nPeek;
        }

        /// <summary>
        /// Fills str in place from its start and stops early at end of data; for a 10-character str
        /// with 4 characters left, the result is a PSSubString over the first 4, while str itself
        /// keeps its old tail.
        /// </summary>
        public virtual PSString ReadString(PSString str) {
            int i = 0;
            for(; i < str.Length; i++)  {
                int b = this.Read();
                if(b < 0 || b > 0xff) {
                        break;
                }
                str[i]= (char)b;
            }

            if(i == str.Length) {             
                return str;
            }
            return new PSSubString(str, 0, i);
        }

        public string ReadLine() {
            string str;
            ReadLine(out str);
            return str;
        }
        public string ReadLine(bool bIgnoreEOF) {
            string str;
            ReadLine(out str, bIgnoreEOF);
            return str;
        }
        public bool ReadLine(out string str) {
            return ReadLine(out str, false);
        }
        /// <summary>
        /// Collects characters until CR, LF or end of data; a CR followed by LF is consumed as one
        /// terminator by way of Peek, and the terminator is not included. An empty result at end of
        /// data throws the "EOF!" PsxmlException unless bIgnoreEOF is set, and the return value
        /// tells whether end of data was hit.
        /// </summary>
        public virtual bool ReadLine(out string str, bool bIgnoreEOF) {
            System.Text.StringBuilder strBuilder = new System.Text.StringBuilder();
            bool bEOF = false;
            while(true) {
                int b = this.Read();
                if(b < 0 || b > 0xff) {
                    bEOF = true;
                    break;
                }
                else if(b == '\n' || b == '\r') {
                    if(b == '\r' && this.Peek() == '\n') {
                        this.Read();
                    }
                    break;
                }
                strBuilder.Append ((char)b);
            }

            if(strBuilder.Length == 0) {
                if(bEOF && !bIgnoreEOF) {
                    throw new PsxmlException("EOF!");
                }
            }

            str = strBuilder.ToString();
            if(str.EndsWith("\r")) {
                str = str.Substring(0, str.Length-1);
            }
            return bEOF;
        }        

        /// <summary>
        /// Reads one line into the fixed buffer str. The buffer needs room for the line plus one
        /// more read, because the loop stops once str is full without reading the terminator, and a
        /// line not ended by CR, LF or end of data within that room throws. Empty input at end of
        /// data throws "EOF!".
        /// </summary>
        public virtual bool ReadLine(PSString str, out PSString strOut)
        {
            bool bEOF = false, bEOL = false;

            int i = 0;
            for(; i < str.Length; i++)
            {
                int b = this.Read();
                if(b < 0 || b > 0xff)
                {
                    bEOF = true;
                    break;
                }
                else if(b == '\n' || b == '\r')
                {
                    if(b == '\r' && this.Peek() == '\n') {
                        this.Read();
                    }
                    bEOL = true;
                    break;
                }
                str[i]= (char)b;

            }

            if(i == 0) {
                if(bEOF) {
                    throw new PsxmlException("EOF!");
                }
            }

            if(!bEOL && !bEOF) {
                throw new PsxmlException("Not enough room in string for line!");
            }
            if(str.StringValue.EndsWith("\r")) {
                str = new PSSubString(str, 0, str.Length-1);
            }

            if(i == str.Length) {
                strOut = str;
                return bEOF;
            }
            strOut = new PSSubString(str, 0, i);
            return bEOF;
        }        

        /** Helper function to auto-ignore whitespace when parsing Hex strings. */
        private int ReadHex()
        {
            int c;
            int n;
            // Skips every non-hex character, whitespace included, until a digit arrives; only -1
            // from Read ends the scan.
            do {
                c = this.Read();
                if(c == -1) {
                    return -1;
                }
                n = strHex.IndexOf(char.ToLower((char)c), 0, 16);
            } while(n < 0 || n >= 16) ;
            return n;
        }
        private int ReadHexPair() {
            int a = ReadHex();
            int b = ReadHex();
            if(a == -1 || b == -1) {
                return -1;
            }
            // The first digit is the high nibble, so "4f" gives 4*16+15 = 79; a missing second
            // digit returns -1, and the first digit is lost.
            return a*16 + b;
        }    
        /// <summary>
        /// Follows the same fill-and-shorten rule as ReadString, with each output character decoded
        /// from one hex pair.
        /// </summary>
        public PSString ReadHexString(PSString str) {
            int i = 0;
            for(; i < str.Length; i++)  {
                int b = this.ReadHexPair();
                if(b < 0 || b > 0xff) {
                        break;
                }
                str[i]= (char)b;
            }

            if(i == str.Length) {             
                return str;
            }
            return new PSSubString(str, 0, i);
        }

    }
    
}
