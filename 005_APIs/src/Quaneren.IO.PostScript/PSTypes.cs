/*
 * Defines the value objects the scanner produces and the interpreter works with: procedures,
 * arrays and array views, integers and reals with PostScript number parsing, and strings with
 * substring views. PSScanner builds a PSDefProc from a brace group and wraps it in PSPushProc.
 * Executing the scanned object pushes the body, and a later Exec of the body runs its objects.
 * PSSubArray and PSSubString store no elements of their own. Their reads and writes go to a parent
 * object at an offset, so changes show in both.
 */
using System;
using System.IO;
using System.Collections;
using System.Text.RegularExpressions;

namespace Quaneren.IO.PostScript {
	// proc++++++++++++++++

	public abstract class PSProc : PSObject {
		public PSProc()
		{
		}

		public override string GetPSTypeName {
			get {
				return "arraytype";
			}
		}
		public override bool IsExecutable {
			get { return true; }
			set {}
		}

	}

	public class PSPushProc : PSProc {
		private PSProc _val;
		public PSPushProc(PSProc proc) {
			_val = proc;
		}

		/// <summary>
		/// Executing the wrapper pushes the wrapped procedure on the context instead of running it.
		/// </summary>
		public override bool IsExecutable {
			get { return false; }
			set {}
		}
		public PSProc Value {
			get { return _val; }
		}

		public override void Exec(PSContext context) {
			context.Push(_val);
		}

		public override void Dump() {
			ImportLog.BeginDump();
			ImportLog.Write("/");
			_val.Dump();
			ImportLog.EndDump();
		}

	}

	public class PSDefProc : PSProc {
		private PSObject[] _proc;
		public PSDefProc(PSObject[] proc)
		{
			_proc = proc;
		}

		public PSObject[] Objects {
			get {
				return _proc;
			}
			set {
				_proc = value;
			}
		}

		/// <summary>
		/// Every object except the last goes through context.Exec, and the last goes to PushExec.
		/// With three objects, indexes 0 and 1 are executed and index 2 is passed to PushExec. An
		/// empty body does nothing.
		/// </summary>
		public override void Exec(PSContext context) {
			int i = 0;
			for(;i<_proc.Length-1;i++) {
				PSObject obj = _proc[i];
				context.Exec(obj);
			}
			if(i<_proc.Length) {
				context.PushExec(_proc[i]);
			}
		}

		public override void Dump() {
			if(!ImportLog.BeginDump(this)) return;
			
			int n = 0;
			ImportLog.Write("{");
			foreach(PSObject obj in _proc) {
				if(n++>0) {
					ImportLog.Write(", ");
				}
				obj.Dump();
			}
			ImportLog.Write("}");
			ImportLog.EndDump();
		}

	}

	public class PSObjectArray : PSObject {
		ArrayList _alObjects = new ArrayList();

		public PSObjectArray()
		{
		}

		public override string GetPSTypeName {
			get {
				return "arraytype";
			}
		}

		/// <summary>
		/// Filled with PSNull.Null so indexes 0 to n-1 are valid at once.
		/// </summary>
		public PSObjectArray(int n)
		{
			for(int i=0; i<n; i++) {
				_alObjects.Add(PSNull.Null);
			}
		}
		public override void Dump() {
			if(!ImportLog.BeginDump(this)) return;
			
			int n = 0;
			ImportLog.Write("[");
			foreach(PSObject obj in Objects) {
				if(n++>0) {
					ImportLog.Write(", ");
				}
				if(obj!=null) {
					obj.Dump();
				}
			}
			ImportLog.Write("]");
			ImportLog.EndDump();
		}

		
		/// <summary>
		/// The getter returns a new array each time, so editing it leaves this object unchanged.
		/// The setter replaces all contents, and null clears them.
		/// </summary>
		public virtual PSObject[] Objects {
			get {
				PSObject[] objs = new PSObject[_alObjects.Count];
				_alObjects.CopyTo(objs);
				return objs;
			}
			set {
				_alObjects.Clear();
				if(value==null) {
					return;
				}
				foreach(PSObject obj in value) {
					_alObjects.Add(obj);
				}
			}
		}

		/// <summary>
		/// Indexes outside 0 to Length-1 throw PsxmlException in both directions.
		/// </summary>
		[System.Runtime.CompilerServices.IndexerName("FromIndex")]
		public virtual PSObject this[int i] {
			get {
				if(i < _alObjects.Count && i >= 0) {
					return _alObjects[i] as PSObject;
				}
				throw new PsxmlException("Index out of range");
			}

			set {
				if(i < _alObjects.Count && i >= 0) {
					_alObjects[i] = value;
				} else {
					throw new PsxmlException("Index out of range");
				}
			}
		}

		public virtual int Length {
			get {
				return _alObjects.Count;
			}
		}

		public virtual void Add(PSObject obj) {
			_alObjects.Add(obj);
		}
	}

	/// <summary>
	/// A window of _nLength elements starting at _iStart in _array, with sub[i] mapped to
	/// parent[i+_iStart]. The constructor does not check the range against the parent. With start 2
	/// and length 3 over a parent of 4, sub[1] reads parent[3], while sub[2] passes CheckIndex and
	/// then throws from the parent indexer.
	/// </summary>
	public class PSSubArray : PSObjectArray {
		int _iStart;
		int _nLength;
		PSObjectArray _array;
		
		public PSSubArray(PSObjectArray array, int iStart, int nLength)
		{
			_array = array;
			_iStart = iStart;
			_nLength = nLength;
		}

		private void CheckIndex(int i) {
			if(i<0 || i >= _nLength) {
				throw new PsxmlException(String.Format("Sub array Index out of range (i = {0}).", i));
			}
		}

		public override int Length {
			get {
				return _nLength;
			}
		}
		
		public override void Add(PSObject obj) {
			throw new PsxmlException("Cannot Add to a subarray");
		}

		[System.Runtime.CompilerServices.IndexerName("FromIndex")]
		public override PSObject this[int i] {
			get {
				CheckIndex(i);

				return _array[i+_iStart];
			}

			set {
				CheckIndex(i);

				_array[i+_iStart] = value;
			}
		}

		public override PSObject[] Objects {
			get {
				PSObject[] objs = new PSObject[Length];

				for(int i=0; i<Length; i++) {
					objs[i] = _array[i+_iStart];
				}
				return objs;
			}

			// Writes through to the parent, and only an array of exactly Length elements is
			// accepted.
			set {
				if(value==null || value.Length!=Length) {
					throw new PsxmlException("Sub arrays must be set with an array of the same length!");
				}
				for(int i=0; i<Length; i++) {
					_array[i+_iStart] = value[i];
				}
			}
		}
	}
	public abstract class PSNumber : PSObject {
		public PSNumber()
		{
		}

		public abstract double DoubleValue {
			get;
		}

		/// <summary>
		/// Invariant culture keeps '.' as the decimal separator whatever the machine's locale.
		/// </summary>
		public override string ToString() {
			return DoubleValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}

		public override void Dump() {
			ImportLog.Write(this.ToString());
		}

		/// <summary>
		/// Whole values under int.MaxValue in magnitude become PSInt, so 3.0 gives PSInt 3 and 3.5
		/// gives PSDouble.
		/// </summary>
		public static PSNumber FromValue(double d) {
			if(Math.Floor(d)==d && Math.Abs(d) < int.MaxValue) {
				return new PSInt((int)d);
			}
			return new PSDouble(d);
		}

		static string strRadix = "0123456789abcdefghijklmnopqrstuvwxyz";
		public static PSNumber FromValue(int n) {
			return new PSInt(n);
		}
		/// <summary>
		/// Tries three forms in order: radix "base#digits", then a signed integer that fits in int,
		/// then a real with optional fraction and exponent. For example "16#FF" gives 255, and
		/// "3000000000" fails the int parse and becomes PSDouble 3e9. Input that fits no form
		/// returns null, and so do "." or "+", which match the last pattern but throw
		/// FormatException in Double.Parse.
		/// </summary>
		public static PSNumber Parse(string str) {
			double x = 0.0;
			
			Regex objReg = new Regex("^(?<b>\\d?\\d)#(?<v>\\w+)$", RegexOptions.None);
			Match m = objReg.Match(str);
			if(m.Success) {
				int nBase = int.Parse(m.Groups["b"].Value);
				
				string strValue = m.Groups["v"].Value;
				int nValue = 0;
				if(!GetRadixNumber(nBase, strValue, out nValue)) {
					return null;
				}
				
				if(nValue > int.MaxValue) {
					return new PSDouble(x);
				}
				return new PSInt(nValue);
			}
			objReg = new Regex("^(?<v>(\\+|-)?(\\d+))$", RegexOptions.None);
			m = objReg.Match(str);
			if(m.Success) {
				int nValue;
				if(int.TryParse(m.Groups["v"].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out nValue)) {
					return new PSInt(nValue);
				}
			}

			objReg = new Regex("^(\\+|\\-)?(\\d)*(\\.(\\d)*)?((e|E)(\\+|\\-)?(\\d)+)?$", RegexOptions.None);
			Match m2 = objReg.Match(str);
			if(m2.Success) {
				try {
					x = Double.Parse(str, System.Globalization.CultureInfo.InvariantCulture);
					return new PSDouble(x);
				} catch(FormatException) {
				}
			}
			
			return null; // error
		}

		/// <summary>
		/// Accepts bases 2-36. Digits come from the first b characters of strRadix, without regard
		/// to case. Each step computes val = val*b + digit, so "1f" in base 16 gives 1*16+15 = 31.
		/// An empty string returns true with 0, and any digit outside the base returns false.
		/// </summary>
		public static bool GetRadixNumber(int b, string str, out int val) {
			val = 0;
			if(b<2 || b>36) {
				return false;
			}
			str = str.ToLower();
			string strBKey = strRadix.Substring(0, b);

			for(int i=0; i<str.Length; i++) {
				val*=b;
				int nCharVal = strBKey.IndexOf(str[i]);
				if(nCharVal<0) {
					return false;
				}
				val += nCharVal;
			}

			return true;
		}

	}

	public class PSDouble : PSNumber {
		private double _dValue;
		public PSDouble(double d) {
			this.Value = d;
		}

		public override string GetPSTypeName {
			get {
				return "realtype";
			}
		}

		public override PSObject Copy()
		{
			return new PSDouble(this.Value);
		}


		public override double DoubleValue {
			get {
				return Value;
			}
		}

		public double Value {
			get { return _dValue; }
			set { _dValue = value; }
		}
	}

	public class PSInt : PSNumber {
		private int _nValue;

		public override string GetPSTypeName {
			get {
				return "integertype";
			}
		}

		public int Value {
			get { return _nValue; }
			set { _nValue = value; }
		}
		public PSInt(int n) {
			this.Value = n;
		}

		public override PSObject Copy()
		{
			return new PSInt(this.Value);
		}

		public override double DoubleValue {
			get { return Value; }
		}
	}

	public class PSString : PSObject {
		private string _strValue = "";
		bool _bIsExecutable = false;
		
		protected PSString()
		{
		}

		public PSString(string str) {
			this.StringValue = str;
		}

		public override string GetPSTypeName {
			get {
				return "stringtype";
			}
		}
		public override bool IsExecutable {
			get { return _bIsExecutable; }
			set { _bIsExecutable = value; }
		}

		/// <summary>
		/// An executable string is scanned and run by a new PSScanner in the same context. A string
		/// that is not executable uses the base behaviour.
		/// </summary>
		public override void Exec(PSContext context) {
			if(IsExecutable) {
				PSScanner obj = new PSScanner( context, new StringReader(StringValue));
				obj.LoadNoHandle();
				return;
			}
			base.Exec(context);
		}

		public virtual string StringValue {
			get { return _strValue; }
			set { _strValue = value; }
		}

		[System.Runtime.CompilerServices.IndexerName("FromIndex")]
		public virtual char this[int i] {
			get {
				if(i < this.Length && i >= 0) {
					return StringValue[i];
				}
				throw new PsxmlException("Index out of range");
			}

			set {
				if(i < this.Length && i >= 0) {
					// Strings are immutable, so the value is rebuilt around the replaced
					// character.
					_strValue = _strValue.Substring(0, i)+value+_strValue.Substring(i+1);
				} else {
					throw new PsxmlException("Index out of range");
				}
			}
		}
		
		public int Length {
			get { return this.StringValue.Length; }
			
		}

		public override void Dump() {
			ImportLog.Write("("+StringValue+")");
		}

		/// <summary>
		/// True when strLong starts with str and every following character is '\0'. So ("ab\0\0",
		/// "ab") is true and ("abc", "ab") is false.
		/// </summary>
		public static bool CompareStrings(string strLong, string str) {
			if(strLong.StartsWith(str)) {
				for(int i=str.Length; i<strLong.Length; i++) {
					if(strLong[i]!='\0') {
						return false;
					}
				}
				return true;
			}
			return false;
		}

		public override int GetHashCode()
		{
			// Trailing '\0' is trimmed so that null-padded and unpadded values equal under Equals
			// also hash alike.
			return StringValue.TrimEnd('\0').GetHashCode();
		}

		/// <summary>
		/// Passes the longer value first to CompareStrings, so padding on either side is tolerated.
		/// A PSString can equal a PSName with the same text.
		/// </summary>
		public override bool Equals(object obj)
		{
			if(obj is PSString) {
				PSString str = obj as PSString;
				if(str.Length>this.Length) {
					return CompareStrings(str.StringValue, this.StringValue);
				}
				return CompareStrings(this.StringValue, str.StringValue);

			} else if(obj is PSName) {
				PSName str = obj as PSName;
				
				if(str.Value.Length>this.Length) {
					return CompareStrings(str.Value, this.StringValue);
				}
				return CompareStrings(this.StringValue, str.Value);
			}
			return false;
			
		}
	}

	/// <summary>
	/// A view of _nLength characters of _psStr starting at _iStart. _bRecError is set while the
	/// parent is read or written. If a chain of substrings loops back to this one, the re-entered
	/// call throws instead of recursing without end.
	/// </summary>
	public class PSSubString : PSString {
		private int _iStart;
		private int _nLength;
		private PSString _psStr;
		private bool _bRecError = false;

		public PSSubString(PSString psStr, int iStart, int nLength) {
			_psStr = psStr;
			_iStart = iStart;
			_nLength = nLength;
		}
		public override String StringValue {
			get {
				if(_bRecError) {
					throw new PsxmlException("Recursive Substring!");
				}
				_bRecError = true;
				String s = _psStr.StringValue;
				_bRecError = false;
				
				// A zero length returns an empty string without checking the range.
				if(_nLength==0) return "";
				// For example start 2 and length 3 over "abcd" throws, because 3 > 4-2.
				if(_iStart >= s.Length || _nLength > s.Length-_iStart) {
					throw new PsxmlException("Substring out of range");
				}
				return s.Substring(_iStart, _nLength);
			}
			set {
				if(_bRecError) {
					throw new PsxmlException("Recursive Substring!");
				}
				
				// The length must match exactly. Characters are then copied one by one into the
				// parent through its indexer.
				if(value.Length != _nLength) {
					throw new PsxmlException("Strings must be the same length");
				}
				_bRecError = true;

				for(int i=0; i<_nLength; i++) {
					_psStr[i+_iStart] = value[i];
				}
				_bRecError = false;
			}
		}
		
		[System.Runtime.CompilerServices.IndexerName("FromIndex")]
		public override char this[int i] {
			get {
				if(i < this.Length && i >= 0) {
					return StringValue[i];
				}
				throw new PsxmlException("Index out of range");
			}

			set {
				if(i < this.Length && i >= 0) {
					_psStr[i + _iStart] = value;
				} else {
					throw new PsxmlException("Index out of range");
				}
			}
		}
	}
}
