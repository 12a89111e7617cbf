/*
 * Writes timestamped text to one of ten rotating log files in a ps2psxml folder under the user's
 * application-data directory. LogPath chooses the file and caches the choice. Write and WriteLine
 * append to that file. BeginDump and the matching EndDump keep one reference-counted writer open
 * across many writes; outside a dump, each write opens and closes the file. A static flag records
 * whether the previous write ended a line, which decides whether the next write gets a timestamp.
 */
using System;
using System.IO;
using System.Collections;

namespace Quaneren.IO.PostScript
{
	public sealed class ImportLog
	{
		private static bool _bSystemOverride = false;
		private ImportLog()
		{
		}
		
		#region Log Paths.

		private static string _strLogPath = null;

		public static string LogPath
		{
			get
			{
				// Walks ImportLog00.txt through ImportLog09.txt and stops at the first missing
				// file. If the file before it is under 100000 bytes it keeps appending there;
				// otherwise the missing file is used, and with no files at all 00 is used.
				// Example: 00 and 01 exist and 01 holds 120000 bytes, so 02 is chosen.
				if ( _strLogPath == null )
				{
					int x = 0;

					// Make Log Directory if it doesn't already exist.
					string strLogDir = Path.Combine( 
						System.Environment.GetFolderPath( System.Environment.SpecialFolder.ApplicationData ), 
						"ps2psxml" );
				
					if ( !Directory.Exists ( strLogDir ) )
					{
						Directory.CreateDirectory ( strLogDir );
					}

					string strLast = null;

					for ( ; x < 10 ; x++ )
					{
						_strLogPath = Path.Combine( strLogDir, String.Format ( "ImportLog{0:00}.txt", x ) );
			
						if ( !File.Exists( _strLogPath ) )
						{
							if ( strLast == null )
							{
								// Nothing new to write...
								break;
							}
							FileInfo fi = new FileInfo( strLast );

							if ( fi.Length >= 100000 )
							{
								break; // 100K is large enough...
							}
							_strLogPath = strLast;
							break;
						}

						strLast = _strLogPath;
					}

					// All ten files exist, so the path is left on 09. Once 09 is full every file
					// is deleted and logging restarts at 00; a smaller 09 is simply appended to.
					if ( x == 10 && new FileInfo( _strLogPath ).Length >= 100000 )
					{
						// wrap around once the last is full, destroy the old.
						for ( x = 0; x < 10 ; x++ )
						{
							_strLogPath = Path.Combine( strLogDir, String.Format ( "ImportLog{0:00}.txt", x ) );
							if ( File.Exists( _strLogPath ) )
							{
								try
								{
									File.Delete( _strLogPath );
								}
								catch( IOException )
								{
									// Io Problem, ignore it!
								}
							}
						}

						x = 0;
						_strLogPath = Path.Combine( strLogDir, String.Format ( "ImportLog{0:00}.txt", x ) );
					}

				}
				return _strLogPath;
			}
			// Setting a path closes any open writer and opens a new one on the given file, so
			// later writes go through it as they would during a dump.
			set
			{
				_strLogPath = value;
				if ( _swDump != null )
				{
					_swDump.Close();
				}
				_swDump = File.AppendText( _strLogPath );
			}
		}
		#endregion

		#region Log Writing.

		public static bool SystemOverride
		{
			get { return _bSystemOverride; }
			set { _bSystemOverride = value; }
		}
		private static bool _bContinueLine = false;
		private static StreamWriter _swDump = null;

		private static SortedList _slDumpObjects = new SortedList();
		private static int _nDumpRef = 0;

		/// <summary>
		/// Adds the current time only when the previous write ended with a line break. For example,
		/// Write("a") then WriteLine("b") produces one stamped line reading ab.
		/// </summary>
		private static void WriteToStream( StreamWriter sw, string str )
		{
			bool bContinueNext = str.EndsWith( "\n" ) || str.EndsWith( "\r" );
			if ( _bContinueLine )
			{
				sw.Write( str );
			}
			else
			{
				sw.Write( String.Format( "{0:u}: {1}", System.DateTime.Now, str ) );
			}
			_bContinueLine = !bContinueNext;
		}

		/// <summary>
		/// Returns false and opens nothing when obj is already registered, so a caller can skip an
		/// object whose dump is in progress.
		/// </summary>
		public static bool BeginDump( PSObject obj )
		{			
			if ( _slDumpObjects.ContainsKey( obj ) )
			{
				return false;
			}

			_slDumpObjects.Add( obj, obj );
			BeginDump();
			return true;
		}

		/// <summary>
		/// Decrements the count even when obj was not registered, so it belongs only after
		/// BeginDump(obj) returned true.
		/// </summary>
		public static void EndDump( PSObject obj )
		{
			if ( _slDumpObjects.ContainsKey( obj ) )
			{
				_slDumpObjects.Remove( obj );
			}
				
			EndDump();
		}

		public static void BeginDump()
		{
			if ( _swDump == null )
			{
				_swDump = File.AppendText( LogPath );
			}
			_nDumpRef++;
		}

		/// <summary>
		/// Closes the shared writer once every BeginDump has been matched; the check is zero or
		/// below.
		/// </summary>
		public static void EndDump()
		{
			_nDumpRef--;
			if ( _swDump != null && _nDumpRef <= 0 )
			{
				_swDump.Close();
				_swDump = null;
			}
		}


		/// <summary>
		/// With a writer open, each write is flushed at once. An IOException closes and drops that
		/// writer before rethrowing, so later writes fall back to opening the file per call.
		/// </summary>
		public static void Write( string str )
		{
			if ( _swDump != null )
			{
				try
				{
					WriteToStream( _swDump, str );
					_swDump.Flush();
				}
				catch ( IOException io )
				{
					_swDump.Close();
					_swDump = null;
					throw io;
				}
			}
			else
			{
				using ( StreamWriter sw = File.AppendText( LogPath ) )
				{
					WriteToStream( sw, str );
				}
			}
		}

		public static void Write( object obj )
		{
			Write( obj.ToString() );
		}

		public static void Write( string str, params object [] args )
		{
			Write( String.Format( str, args ) );
		}

		public static void WriteLine( string str )
		{
			Write( str + "\r\n" );
		}

		public static void WriteLine( string str, params object [] args )
		{
			Write( String.Format( str, args ) + "\r\n" );
		}
		#endregion
	}
}
