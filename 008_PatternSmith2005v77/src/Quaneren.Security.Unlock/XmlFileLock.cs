/*
 * Guards a read-modify-write of an XML file by keeping it open for writing while allowing other
 * readers only. Lock opens the file, loads it into the caller's DOM and rewinds; the caller edits
 * the DOM and then calls SaveAndRelease to write it back over the same stream. Release, or the
 * finalizer, closes the file without saving.
 */
using System;
using System.IO;
using System.Xml;
using System.Threading;
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;

namespace Quaneren.Security.Unlock
{
	[SuppressMessage("Microsoft.Performance", "CA1806:DoNotIgnoreMethodResults")]
	public class XmlFileLock
	{
		/// <summary>
		/// The open stream is the lock itself; non-null means the file is held.
		/// </summary>
		private FileStream _fs = null;
		private string _strFileName;
		public XmlFileLock( string strFileName)
		{
			_strFileName = strFileName;
		}
		~XmlFileLock()
		{
			if ( _fs != null )
			{
				Release();
			}
		}
		[SuppressMessage("Microsoft.Usage", "CA2202:DoNotDisposeObjectsMultipleTimes")]
		[SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope")]
		public void Release()
		{
			if ( _fs != null )
			{
				_fs.Close();
				_fs = null;
			}
		}
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		public void Lock( XmlDocument dom )
		{
			Lock( dom, 20 );
		}
		[SuppressMessage("Microsoft.Usage", "CA2202:DoNotDisposeObjectsMultipleTimes")]
		public void Lock( XmlDocument dom, int secTimeOut )
		{
		int i;

			for ( i = 0; i < secTimeOut; i++  )
			{
				try
				{
					// FileShare.Read admits readers such as SafeLoad but blocks other writers and
					// lockers until release.
					_fs = new FileStream( _strFileName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read );
					dom.Load( _fs );
					// Rewound so that the later save overwrites the file from its start.
					_fs.Seek( 0, SeekOrigin.Begin );
				}
				catch( Exception e ) when ( PskXmlTools.IsBusy( e ) )
				{
					if ( i == secTimeOut - 1 )
					{
						throw;
					}
					Thread.Sleep( 1000 );
					continue;
				}
				catch( XmlException )
				{
					// A parse failure closes the file so it is not left held, then rethrows.
					Release();
					throw;
				}
				break;
			}
		}
		[SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods")]
		[SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes")]
		public void SaveAndRelease( XmlDocument dom )
		{
			if ( _fs == null )
			{
				throw new Exception( "No File Locked!" );
			}
			dom.Save( _fs );
			// Trims leftover bytes when the new document is shorter; a 1000-byte file saved as 800
			// bytes is cut to 800.
			_fs.SetLength( _fs.Position );
			Release();
		}
	}
}
