/*
 * Holds the state of a PostScript interpreter: an operand stack, an execution stack, a dictionary
 * stack, a graphics-state stack and a stack of scanners that supply input. The constructor sets
 * the script paths before building the dictionaries, because that build registers every built-in
 * operator class found by reflection and then runs the scripts. Exec drives execution. Operators
 * read their operands through the typed Pop helpers, which throw PsxmlException when a value is
 * missing or of the wrong type. The bottom three dictionaries (system, global and user) are never
 * popped.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;

//	PSContext.cs - Defintion of the PostScript Parsing Engine.


namespace Quaneren.IO.PostScript
{
	public class PSContext
	{
		private ArrayList _alDictionaryStack = null;
		private PSObject _psExec = null;
		private bool _bDidExit = false;

		private string[] _strScriptPaths = null;

		private Stack	_stScanner = new Stack();

		public PSContext( PSGraphics g, string[] strScriptPaths )
		{
			CurrentGraphics = g;
			ScriptPaths = strScriptPaths;
			_alDictionaryStack = new ArrayList();
    
			InitDictionaries();
		}

		/// <summary>
		/// Maps each value defined in the three base dictionaries to its key, so Exec can label a
		/// stored procedure with its name in the recent-executions log.
		/// </summary>
		private SortedList _storedProcedureDebugReference = new SortedList();

		#region Scanner

		/// <summary>
		/// Returns the top of the scanner stack, or null when none is pushed; CurrentFile follows
		/// this scanner.
		/// </summary>
		public PSScanner CurrentScanner
		{
			get
			{
				if ( _stScanner.Count > 0 )
				{
					return ( _stScanner.Peek() as PSScanner );
				}
				return null;
			}
		}

		public void PushScanner( PSScanner scanner )
		{
			_stScanner.Push( scanner );
		}

		public PSScanner PopScanner()
		{
			return ( _stScanner.Pop() as PSScanner );
		}

		#endregion

		#region Input/Scanner
		public PSFile CurrentFile
		{
			get
			{
				if ( CurrentScanner != null )
				{
					return CurrentScanner.CurrentFile;
				}
				return null;
			}
		}
		
		public string[] ScriptPaths
		{
			get { return _strScriptPaths; }
			// Keeps only paths that name existing files and logs each missing one, so the stored
			// array can be shorter than the one given.
			set
			{
				_strScriptPaths = null;

				ArrayList al = new ArrayList();

				foreach ( string str in value )
				{
					if ( File.Exists( str ) )
					{
						al.Add( str );
					}
					else
					{
						ImportLog.WriteLine( "Script File Not Found: " + str );
					}
				}

				_strScriptPaths = new string[ al.Count ];
				al.CopyTo( _strScriptPaths );
			}
		}

		#endregion

		#region Dictionaries

		public PSObject Lookup( string str )
		{
			PSDictionary dictDummy;
			return Lookup( str, out dictDummy );
		}

		/// <summary>
		/// Searches from the top of the dictionary stack down to systemdict and returns the first
		/// hit. A key defined in both userdict and systemdict therefore resolves to the userdict
		/// value. With no hit it returns null and dictFound stays null.
		/// </summary>
		public PSObject Lookup( string str, out PSDictionary dictFound )
		{
			dictFound = null;

			for ( int i = DictionaryStack.Count - 1; i >= 0; i-- )
			{
				PSDictionary dict = ( DictionaryStack[i] as PSDictionary );
				PSObject obj = dict.Lookup( str );
				if ( obj != null )
				{
					dictFound = dict;
					return obj;
				}
			}
			return null;
		}

		public PSObject Lookup( PSObject objKey )
		{
			PSDictionary dictDummy;
			return Lookup( objKey, out dictDummy );
		}

		/// <summary>
		/// Same top-down search as the string overload, but keyed by an object.
		/// </summary>
		public PSObject Lookup( PSObject objKey, out PSDictionary dictFound )
		{
			dictFound = null;

			for ( int i = DictionaryStack.Count - 1; i >= 0; i-- )
			{
				PSDictionary dict = ( DictionaryStack[i] as PSDictionary );
				PSObject obj = dict.Lookup( objKey );
				if (obj != null)
				{
					dictFound = dict;
					return obj;
				}
			}
			return null;
		}

		public ArrayList DictionaryStack
		{
			get
			{
				// Rebuilds the base dictionaries only if the list was never created; the
				// constructor normally creates it before InitDictionaries runs.
				if ( _alDictionaryStack == null )
				{
					_alDictionaryStack = new ArrayList();

					InitDictionaries();
				}
				return _alDictionaryStack;
			}

		}

		/// <summary>
		/// Indices 0 to 2 are fixed by InitDictionaries, and neither PopDictionary nor
		/// ClearDictionaryStack removes entries below three.
		/// </summary>
		public PSDictionary SystemDict
		{
			get { return DictionaryStack[ 0 ] as PSDictionary; }
		}

		public PSDictionary GlobalDict
		{
			get { return DictionaryStack[ 1 ] as PSDictionary; }
		}

		public PSDictionary UserDict
		{
			get { return DictionaryStack[ 2 ] as PSDictionary; }
		}

		public PSDictionary CurrentDictionary
		{
			get { return DictionaryStack[ DictionaryStack.Count - 1 ] as PSDictionary; }
		}

		public void PushDictionary( PSDictionary dict )
		{
			DictionaryStack.Add( dict );
		}


		public PSDictionary PopDictionary()
		{
			// With only the base three present this throws rather than removing userdict.
			if ( DictionaryStack.Count <= 3 )
			{
				throw new PsxmlException( "Cannot Pop userdict!" );
			}

			PSDictionary dict = CurrentDictionary;

			DictionaryStack.RemoveAt( DictionaryStack.Count - 1 );

			return dict;
		}

		public void ClearDictionaryStack()
		{
			while ( DictionaryStack.Count > 3 )
			{
				DictionaryStack.RemoveAt( DictionaryStack.Count - 1 );
			}
		}

		/// <summary>
		/// Only systemdict is on the stack while the scripts load, so their definitions land in it
		/// before it is made read-only. The global and user dictionaries are pushed afterwards.
		/// </summary>
		private void InitDictionaries()
		{
			PSDictionary[] dicts = new PSDictionary[ 3 ];

			// System Dictionary Init
			dicts[ 0 ] = new PSDictionary();

			// Global Dictionary Init
			dicts[ 1 ] = new PSDictionary();

			// User Dictionary Init
			dicts[ 2 ] = new PSDictionary();

			
			// Look through all of the classes, find the ones marked as built-in ops and assign them.
			Assembly	assemb = Assembly.GetExecutingAssembly();
			Type[]		typeArray = assemb.GetTypes();

			foreach ( Type type in typeArray )
			{
				object[] attr = type.GetCustomAttributes( typeof( BuiltInOpAttribute ), true );
				// A type with several BuiltInOp attributes gets a separate instance for each key,
				// and a type that is not a PSObject is skipped.
				foreach ( BuiltInOpAttribute op in attr )
				{
					PSObject psobj = assemb.CreateInstance( type.FullName ) as PSObject;
					if (psobj != null)
					{						
						dicts[ 0 ].Push( psobj, op.Key );
					}
				}
			}

			dicts[ 0 ].Push(new PSDictionary(), "statusdict");
			dicts[ 0 ].Push(new PSDictionary(),"serverdict");
			dicts[ 0 ].Push(new PSDictionary(),"errordict");
			dicts[ 0 ].Push(new PSDictionary(),"$error");
			dicts[ 0 ].Push(new PSDictionary(),"currentpagedevice");

			dicts[0].Push(PSNull.Null, "null");

			dicts[ 0 ].Push(new PSInt(2), "languagelevel");


			// The product string grows by the assembly name plus each script path that loaded, one
			// per line.
			string strCreator = "Quaneren PS (" + assemb.FullName + ")";
			_alDictionaryStack.Add( dicts[ 0 ] );

			PSScanner scanner = new PSScanner( this );

			foreach ( string str in ScriptPaths )
			{
				ImportLog.WriteLine( "Loading: \"" + str + "\"" );

				StreamReader sr = new StreamReader( str );
				if ( scanner.Load( sr ) )
				{
					strCreator += ( "\n" + str );
				}
			}

			// Discards whatever the scripts left on the operand and execution stacks.
			Clear();

			// More Globals
			dicts[ 0 ].Push(new PSString(strCreator), "product");
			dicts[ 0 ].Push(new PSString("3"), "version");
			dicts[ 0 ].Push( new PSInt(0), "revision" );

			// Make the system dictionary read only.
			dicts[ 0 ].IsReadOnly = true;

			// Fill the dictionary stack
			_alDictionaryStack.Add( dicts[ 1 ] );
			_alDictionaryStack.Add( dicts[ 2 ] );

			// Set up the reference IDs for debugging.
			foreach ( PSDictionary dict in dicts )
			{
				// Runs after all definitions, including the ones the scripts made, so the debug
				// map covers script-defined procedures too.
				foreach ( DictionaryEntry de in dict.List )
				{
					_storedProcedureDebugReference[ de.Value ] = de.Key;
				}
			}
		}

		#endregion

		#region Rendering Graphics Management

		// Other variables used in Parsing
		private PSGraphics _graphic = null;
		
		// This really isn't necessary to support, but I except there are
		// a few iffy PS files that use it badly.
		private Stack _stGraphics = new Stack();

		public PSGraphics CurrentGraphics
		{
			get { return _graphic; }
			set { _graphic = value; }
		}

		public Stack GraphicsStack
		{
			get { return _stGraphics; }
			set { _stGraphics = value; }
		}

		/// <summary>
		/// An empty graphics stack raises PsxmlException instead of the collection's own error.
		/// </summary>
		public PSGState PopGraphics()
		{
			if ( GraphicsStack.Count == 0 )
			{
				throw new PsxmlException( "Nothing to pop off of the graphics stack!" );
			}
			return GraphicsStack.Pop() as PSGState;
		}

		public void PushGraphics( PSGState g )
		{
			GraphicsStack.Push( g );
		}
		#endregion

		#region Execution Stack

		private Stack _stExec = new Stack();

		public Stack ExecStack
		{
			get { return _stExec; }
			set { _stExec = value; }
		}

		/// <summary>
		/// Drains the execution stack into a list, top first, then pushes it back in reverse. For
		/// A, B, C with C on top, the list is C, B, A and the stack ends unchanged.
		/// </summary>
		public ArrayList ExecStackArray
		{
			get
			{
				// This removes everything from the stack, and then puts it back.
				ArrayList al = new ArrayList();

				while ( ExecStack.Count > 0 )
				{
					al.Add( ExecStack.Pop() );
				}
				for ( int i = al.Count - 1; i >= 0; i-- )
				{
					ExecStack.Push( al[ i ] );
				}
				return al;
			}
		}

		public PSObject CurrentlyExecuting
		{
			get { return _psExec; }
		}

		/// <summary>
		/// Loops until the execution stack shrinks back to its depth before the push. Objects that
		/// push more work through PushExec are finished inside this call, and a nested Exec unwinds
		/// only its own entries.
		/// </summary>
		public void Exec( PSObject obj )
		{
			int curExecCount = ExecStack.Count;
			ExecStack.Push(  obj );
			while ( ExecStack.Count > curExecCount )
			{
				try
				{
					// Entries that are not PSObject come out as null and are skipped.
					_psExec = ( ExecStack.Pop() as PSObject );
					if ( _psExec != null )
					{
						string str = "";
						if ( _psExec is PSDefProc )
						{
							// For a defined procedure, appends its defining key, when known, to
							// the log entry.
							object o = _storedProcedureDebugReference[_psExec];
							if ( o != null )
							{
								str = " (" + o.ToString() + ")";
							}
						}
						AddToRecentExecutionsQueue( _psExec.ToString() + str );

						_psExec.Exec( this );
					}
					_psExec = null;
				}
				catch ( PsxmlExitException )
				{
					// An exit pops this call's remaining entries, sets the flag that DidExit
					// reads, and ends the loop without an error.
					_bDidExit = true;
					while ( ExecStack.Count > curExecCount )
					{
						ExecStack.Pop();
					}
					break;
				}
				catch (PsxmlException psxml)
				{
					// Any other interpreter error also pops only this call's entries before
					// propagating, leaving the callers' entries in place.
					while ( ExecStack.Count > curExecCount )
					{
						ExecStack.Pop();
					}
					throw psxml;
				}
			}
			_psExec = null;
		}

		// To keep track of RECENT executions.
		Queue _queueExec = new Queue();
		/// <summary>
		/// Keeps the last 50 entries; adding a 51st drops the oldest.
		/// </summary>
		private void AddToRecentExecutionsQueue( string str )
		{
			_queueExec.Enqueue( str );
			if ( _queueExec.Count > 50 )
			{
				_queueExec.Dequeue();
			}

		}

		public IEnumerable RecentExecutions
		{
			get { return _queueExec; }
		}

		/// <summary>
		/// Reading resets the flag, so a second read returns false until another exit happens.
		/// </summary>
		public bool DidExit
		{
			get
			{
				bool b = _bDidExit;
				_bDidExit = false;
				return b;
			}
		}

		public void PushExec( PSObject obj )
		{
			ExecStack.Push( obj );
		}
		#endregion

		#region Stack

		/// <summary>
		/// Also trims the dictionary stack back to the base three.
		/// </summary>
		public void Clear()
		{
			ObjectStack.Clear();
			ExecStack.Clear();
			_bDidExit = false;
			if (_alDictionaryStack.Count > 3)
				_alDictionaryStack.RemoveRange( 3, _alDictionaryStack.Count - 3 );
		}

		private Stack _stObject = new Stack();

		public Stack ObjectStack
		{
			get { return _stObject; }
			set { _stObject = value; }
		}

		/// <summary>
		/// Pops down to and including the nearest mark. With no mark it empties the stack, and on
		/// an empty stack Stack.Pop throws InvalidOperationException.
		/// </summary>
		public void ClearToMark()
		{
			PSMark mk = null;
			while ( mk == null )
			{
				mk = _stObject.Pop() as PSMark;
				if ( _stObject.Count == 0 )
				{
					return;
				}
			}
		}

		/// <summary>
		/// Counts the objects above the nearest mark and puts them back. With mark, a, b on the
		/// stack it pops three and returns 3 - 1 = 2. With a, b and no mark it starts from 1 and
		/// returns 1 + 1 = 2, the whole stack.
		/// </summary>
		public int CountToMark()
		{
			if ( _stObject.Count == 0 )
			{
				return 0;
			}
			int nCount = 0;
			Stack st = new Stack();
			PSMark mk = null;
			while ( mk == null )
			{
				if ( _stObject.Count == 0 )
				{
					nCount = 1;
					break;
				}
				PSObject obj = _stObject.Pop() as PSObject;
				mk = obj as PSMark;
				st.Push( obj );
			}
			nCount += ( st.Count - 1 );
			while ( st.Count > 0 )
			{
				_stObject.Push( st.Pop() );
			}
			return nCount;
		}

		public void Push( bool b )
		{
			_stObject.Push(new PSBool (b));
		}

		public void Push( int n )
		{
			_stObject.Push(new PSInt (n));
		}

		public void Push( double d )
		{
			_stObject.Push( PSNumber.FromValue( d ) );
		}

		public void Push( PSObject obj )
		{
			_stObject.Push(obj);
		}

		/// <summary>
		/// Pushes from the last element back, so objs[0] ends on top. This undoes Pop(n), which
		/// returns the top object first, and Push(Pop(n)) restores the stack.
		/// </summary>
		public void Push( PSObject[] objs )
		{
			for ( int i = objs.Length - 1 ; i >= 0 ; i-- )
			{
				Push( objs[ i ] );
			}
		}

		public int StackCount
		{
			get { return _stObject.Count; }
		}

		public PSObject Pop()
		{
			if ( _stObject.Count == 0 )
			{
				throw new PsxmlException( "Missing Object on Stack!" );
			}
			return _stObject.Pop() as PSObject;
		}

		/// <summary>
		/// Zero returns null rather than an empty array.
		/// </summary>
		public PSObject[] Pop( int n )
		{
			if ( n == 0 )
			{
				return null;
			}
			if ( n < 0 )
			{
				throw new PsxmlException ( String.Format ( "Expected non-negative integer, got {0}", n ) );
			}
			PSObject[] objs = new PSObject[ n ];
			for( int i = 0 ; i < n ; i++ )
			{
				objs[i] = Pop();
			}
			return objs;
		}

		/// <summary>
		/// Each element goes through PopD, so a non-number throws the usual number error; the
		/// operand stack ends as it began.
		/// </summary>
		private double[] GetDoubleArray( PSObjectArray array )
		{
			double[] dblArray = new double[ array.Length ];
			for ( int i = 0; i < array.Length; i++ )
			{
				Push( array[ i ] );
				dblArray[ i ] = PopD();
			}
			return dblArray;
		}

		public PSMatrix PopMatrix()
		{
			if ( _stObject.Count == 0 )
			{
				throw new PsxmlException( "Missing Matrix on Stack!" );
			}
			PSObject obj = _stObject.Pop() as PSObject;
			if ( obj == null )
			{
				throw new PsxmlException( "Missing Matrix on Stack!" );
			}
			PSMatrix m = obj as PSMatrix;
			if ( m != null )
			{
				return m;
			}
			PSObjectArray array = obj as PSObjectArray;

			// ASSUMPTION: notice we're also assuming that any six-element a rray is a matrix
			// because that DOES seem to be the policy of the world in this respect
			if ( array != null && array.Length == 6 )
			{
				// The six numbers are taken in array order.
				double[] dblArray = GetDoubleArray( array );
				return new PSMatrix( dblArray );
			}
			throw new PsxmlException(String.Format("Expected Matrix, Got: \"{0}\"!", obj.ToString()));
		}

		public PSFile PopF()
		{
			if ( _stObject.Count == 0 )
			{
				throw new PsxmlException( "Missing File on Stack!" );
			}
			PSObject obj = _stObject.Pop() as PSObject;
			if ( obj == null )
			{
				throw new PsxmlException( "Missing File on Stack!" );
			}
			PSFile f = obj as PSFile;
			if ( f == null )
			{
				throw new PsxmlException(String.Format("Expected File, Got: \"{0}\"!", obj.ToString()));
			}
			return f;
		}

		public PSName PopName()
		{
			if ( _stObject.Count == 0 )
			{
				throw new PsxmlException( "Missing Name on Stack!" );
			}
			PSObject obj = _stObject.Pop() as PSObject;
			if ( obj == null )
			{
				throw new PsxmlException( "Missing Name on Stack!" );
			}
			PSName name = obj as PSName;
			if ( name == null )
			{
				throw new PsxmlException(String.Format("Expected Name, Got: \"{0}\"!", obj.ToString()));
			}
			return name;
		}

		public PSNumber PopN()
		{
			if ( _stObject.Count == 0 )
			{
				throw new PsxmlException( "Missing Number on Stack!" );
			}
			PSObject obj = _stObject.Pop() as PSObject;
			if ( obj == null )
			{
				throw new PsxmlException( "Missing Number on Stack!" );
			}
			PSNumber n = obj as PSNumber;
			if ( n == null )
			{
				throw new PsxmlException(String.Format("Expected Number, Got: \"{0}\"!", obj.ToString()));
			}
			return n;
		}

		public PSString PopS()
		{
			if ( _stObject.Count == 0 )
			{
				throw new PsxmlException( "Missing string on Stack!" );
			}
			PSObject obj = _stObject.Pop() as PSObject;
			if ( obj == null )
			{
				throw new PsxmlException( "Missing string on Stack!" );
			}
			PSString s = obj as PSString;
			if ( s == null )
			{
			
				throw new PsxmlException(String.Format("Expected string, Got: \"{0}\"!", obj.ToString()));
			}
			return s;
		}

		public bool PopB()
		{
			if ( _stObject.Count == 0 )
			{
				throw new PsxmlException( "Missing Boolean on Stack!" );
			}
			PSObject obj = _stObject.Pop() as PSObject;
			if ( obj == null )
			{
				throw new PsxmlException( "Missing Boolean on Stack!" );
			}
			// Numbers are accepted as booleans: 0 is false and any other value, for example 0.5,
			// is true.
			if ( obj is PSNumber )
			{
				obj = new PSBool ( ( ( obj as PSNumber ).DoubleValue != 0.0 ) );
			}
			PSBool b = obj as PSBool;
			if ( b == null )
			{
				throw new PsxmlException( String.Format ( "Expected Boolean, Got: \"{0}\"!", obj.ToString ( ) ) );
			}
			return b.Value;
		}

		public PSGState PopG()
		{
			if ( _stObject.Count == 0 )
			{
				throw new PsxmlException( "Missing Graphics State on Stack!" );
			}
			PSObject obj = _stObject.Pop() as PSObject;
			if ( obj == null )
			{
				throw new PsxmlException( "Missing Graphics State on Stack!" );
			}
			PSGState g = obj as PSGState;
			if ( g == null )
			{
				throw new PsxmlException(String.Format("Expected Graphics State, Got: \"{0}\"!", obj.ToString()));
			}
			return g;
		}

		public PSDictionary PopDict()
		{
			if ( _stObject.Count == 0 )
			{
				throw new PsxmlException( "Missing Dictionary on Stack!" );
			}
			PSObject obj = _stObject.Pop() as PSObject;
			if ( obj == null )
			{
				throw new PsxmlException( "Missing Dictionary on Stack!" );
			}
			PSDictionary dict = obj as PSDictionary;
			if(dict == null)
			{
				// A named dictionary operator is resolved to its dictionary rather than rejected.
				PSNamedDictionaryOp d = obj as PSNamedDictionaryOp;
				if ( d == null )
				{
					throw new PsxmlException(String.Format("Expected Dictionary, Got: \"{0}\"!", obj.ToString()));
				}
				return d.GetDictionary(this);
			}
			return dict;
		}
		
		/// <summary>
		/// PopI accepts any int, PopINN zero or more, PopIP one or more, and PopC 0 to 255 returned
		/// as a char. A real such as 3.0 fails all four.
		/// </summary>
		public int PopI()
		{
			PSNumber n = PopN();
			PSInt i = n as PSInt;
			if ( i == null )
			{
				throw new PsxmlException(String.Format("Expected Int, Got: \"{0}\"!", n.ToString()));
			}
			return i.Value;
		}

		public int PopINN()
		{
			PSNumber n = PopN();
			PSInt i = n as PSInt;
			if ( i == null )
			{
				throw new PsxmlException(String.Format("Expected Int, Got: \"{0}\"!", n.ToString()));
			}
			if ( i.Value < 0 )
			{
				throw new PsxmlException( String.Format( "Expected Non-negative Integer, Got \"{0}\"!", n.ToString() ) );
			}
			return i.Value;
		}

		public char PopC()
		{
			PSNumber n = PopN();
			PSInt i = n as PSInt;
			if ( i == null )
			{
				throw new PsxmlException(String.Format("Expected Char, Got: \"{0}\"!", n.ToString()));
			}
			if ( i.Value < 0 || i.Value > 255 )
			{
				throw new PsxmlException( String.Format( "Expected Char (int in [0 255], Got \"{0}\"!", n.ToString() ) );
			}
			return ( ( char ) i.Value );
		}

		public int PopIP()
		{
			PSNumber n = PopN();
			PSInt i = n as PSInt;
			if ( i == null )
			{
				throw new PsxmlException(String.Format("Expected Int, Got: \"{0}\"!", n.ToString()));
			}
			if ( i.Value <= 0 )
			{
				throw new PsxmlException( String.Format( "Expected Positive Integer, Got \"{0}\"!", n.ToString() ) );
			}
			return i.Value;
		}

		public double PopD()
		{
			return PopN().DoubleValue;
		}

		/// <summary>
		/// Fills the array from the end, so the result is in push order. With 10 then 20 pushed,
		/// PopD(2) gives 10, 20, and PopPt reads them as x then y.
		/// </summary>
		public double[] PopD( int n )
		{
			double[] dblArray = new double[ n ];
			for ( int i = 0; i < n; i++ )
			{
				dblArray[ n - i - 1 ] = PopD();
			}
			return dblArray;
		}

		public Point2d PopPt()
		{
			double[] dblArray = PopD(2);

			return new Point2d ( dblArray[0], dblArray[1] );
		}

		public PSProc PopP()
		{
			if ( _stObject.Count == 0 )
			{
				throw new PsxmlException( "Missing Proc on Stack!" );
			}
			PSObject obj = _stObject.Pop() as PSObject;
			if ( obj == null )
			{
				throw new PsxmlException( "Missing Proc on Stack!" );
			}
			PSProc p = obj as PSProc;
			if ( p == null )
			{
				throw new PsxmlException(String.Format("Expected Proc Array, Got: \"{0}\"!", obj.ToString ()));
			}
			return p;
		}

		public PSObjectArray PopA()
		{
			if ( _stObject.Count == 0 )
			{
				throw new PsxmlException( "Missing Array on Stack!" );
			}
			PSObject obj = _stObject.Pop() as PSObject;
			if ( obj == null )
			{
				throw new PsxmlException( "Missing Array on Stack!" );
			}
			// The null object yields a null array instead of an error.
			if ( obj == PSNull.Null )
			{
				return null;
			}
			PSObjectArray a = obj as PSObjectArray;
			if ( a == null )
			{
				throw new PsxmlException(String.Format("Expected Array, Got: \"{0}\"!", obj.ToString()));
			}
			return a;
		}

		/// <summary>
		/// Rotates the top n objects by j places toward the top. After popping, objs[0] is the top
		/// object; a negative j is raised by n until it is not negative. The object i places from
		/// the bottom then moves to position (i + j) mod n. From bottom to top, a, b, c under 3 1
		/// roll becomes c, a, b; under 3 -1 roll, j becomes 2 and the result is b, c, a.
		/// </summary>
		public void Roll( int n, int j )
		{
			PSObject[] objs = new PSObject[ n ];

			int i;
			for ( i = 0 ; i < n; i++ )
			{
				objs[ i ] = _stObject.Pop() as PSObject;				
			}

			for( ; n > 0 && j < 0 ; j += n )
			{
			}
  
			PSObject[] newObjs = new PSObject[ n ];
			for ( i = 0 ; i < n ; i++ )
			{
				newObjs[ ( i + j ) % n ] = objs[ n - 1 - i ];
			}

			for ( i = n - 1 ; i >= 0 ; i-- )
			{
				_stObject.Push( newObjs[ n - 1 - i ] );
			}
		}

		/// <summary>
		/// Empties the operand stack while logging it, numbering from 0 at the top. Dictionaries
		/// are written with ToString and other objects with their own Dump.
		/// </summary>
		public void DumpStack()
		{
			int i = 0;
			ImportLog.WriteLine( "Stack Dump:" );
			while ( StackCount != 0 )
			{
				PSObject obj = Pop();

				ImportLog.Write( String.Format( "{0,3}: ", i++ ) );

				if ( obj == null )
				{
					ImportLog.Write( "<null>" );
				}
				else if ( obj is PSDictionary  )
				{
					ImportLog.Write( obj.ToString() );
				}
				else
				{
					obj.Dump();
				}
				ImportLog.WriteLine( "" );
			}
		}

		#endregion
	}
}
