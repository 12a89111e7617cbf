/*
 * Provides shared static XML helpers built around one lazily created namespace manager that maps
 * the fixed prefixes to their namespaces. AddNamespaces walks a document, registers every
 * namespace it declares in that manager and declares each on the root element. Nameify then
 * applies the registered prefixes to every node and strips the per-node declarations, so it should
 * follow AddNamespaces. The class also parses integer attributes with a default and loads files
 * with retries while another process holds them.
 */
using System;
using System.Xml;
using Quaneren.PatternSmith2005v76;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Diagnostics.CodeAnalysis;


namespace Quaneren.Security.Unlock
{
	[SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses")]
	public sealed class PskXmlTools
	{
		/// <summary>
		/// Process-wide and grown by AddNamespace, so prefixes registered for one document remain
		/// for every later one.
		/// </summary>
		static XmlNamespaceManager _ns;
		private PskXmlTools()
		{
		}
		public static XmlNamespaceManager NS
		{
			get
			{
				if ( _ns == null )
				{
					_ns = new XmlNamespaceManager( new NameTable() );
					_ns.AddNamespace( "aul", "http://quaneren.biz/aul2" );
					_ns.AddNamespace( "psk", "http://quaneren.biz/psk" );					
					_ns.AddNamespace( "kdb", "http://quaneren.biz/psk/keydb" );
					_ns.AddNamespace( "tdb", "http://quaneren.biz/psk/targetdb" );
					_ns.AddNamespace( "sk", "http://quaneren.biz/symkey" );										
				}
				return _ns;
			}
		}
		/// <summary>
		/// Returns the name table's own instance if the string is already there, otherwise the
		/// input unchanged; it never adds to the table.
		/// </summary>
		public static string Atomize( string str )
		{
		string strOut = NS.NameTable.Get( str );
			
			if ( strOut == null )
			{
				return str;
			}
			return strOut;
		}
		public static string LookupNamespace( string prefix )
		{
			return NS.LookupNamespace( Atomize( prefix ) );
		}

		public static void AddNamespace(XmlDocument dom, string prefix, string strNamespace)
		{
			XmlAttribute att;
			// Non-null only if this namespace string was registered earlier, because Get does not
			// add.
			string nsstr = NS.NameTable.Get( strNamespace );
			string strPrefix = "";
			XmlNode na;								

			if ( nsstr != null )
			{
				if ( ( strPrefix = NS.LookupPrefix( nsstr ) ) != null )
				{
					// A root element already in this namespace needs no extra declaration.
					if ( dom.DocumentElement.NamespaceURI == nsstr )
					{
						return;
					}
					// Prefix declarations live in the reserved xmlns namespace, so a hit means the
					// root already declares this prefix, whatever its value.
					na = dom.DocumentElement.Attributes.GetNamedItem( strPrefix, "http://www.w3.org/2000/xmlns/" );
					if ( na != null )
					{
						// already added
						return;
					}
					att = dom.CreateAttribute( "xmlns", strPrefix, "http://www.w3.org/2000/xmlns/" );
					att.Value = strNamespace;
					dom.DocumentElement.Attributes.Append( att );
					return;
				}
			}

			// If we couldn't find a matching prefix, go ahead and try to add it.
			string nextPrefix = Atomize( prefix );
			// Resolves prefix clashes by numbering: if "psk" is taken, it tries "psk01", then
			// "psk02", and so on until one is free.
			int i = 1;
			while ( NS.HasNamespace( nextPrefix ) )
			{
				nextPrefix = Atomize( String.Format( CultureInfo.InvariantCulture, "{0}{1:00}", prefix, i ) ); 
				i++;
			}
			prefix = nextPrefix;
			// Registered globally so that later AddNamespace and Nameify calls find this prefix.
			NS.AddNamespace( prefix, strNamespace );
			att = dom.CreateAttribute( "xmlns", prefix, "http://www.w3.org/2000/xmlns/" );
			att.Value = strNamespace;
			dom.DocumentElement.Attributes.Append( att );
		}

		/// <summary>
		/// Works depth-first, children before the node's own attributes. A default declaration is
		/// registered under the element's local name; for example, &lt;Foo xmlns="urn:x"&gt;
		/// proposes the prefix "Foo".
		/// </summary>
		public static void AddNamespaces(XmlNode node)
		{
			foreach (XmlNode n in node.ChildNodes)
			{
				AddNamespaces(n);
			}
			if (node.Attributes == null)
			{
				return;
			}
			foreach (XmlAttribute att in node.Attributes)
			{
				if (att.Prefix == "xmlns")
				{
					AddNamespace(node.OwnerDocument, att.LocalName, att.Value);
				}
				else if (att.Prefix.Length == 0 && att.LocalName == "xmlns")
				{
					AddNamespace(node.OwnerDocument, node.LocalName, att.Value);
				}
			}
		}

		public static void Nameify(XmlNode node)
		{
			foreach (XmlNode n in node.ChildNodes)
			{
				Nameify(n);
			}
			string ns = NS.NameTable.Get(node.NamespaceURI);
			string prefix = NS.LookupPrefix(ns);
			// Namespaces with no registered prefix, or with only an empty one, leave the node's
			// prefix unchanged.
			if (prefix != null && prefix.Length != 0)
			{
				node.Prefix = prefix;
			}

			if (node.Attributes == null)
			{
				return;
			}
			// Declarations are gathered first and removed afterwards, because removing from
			// Attributes inside its own foreach would disturb the enumeration.
			ArrayList nslist = new ArrayList();
			foreach (XmlAttribute att in node.Attributes)
			{
				if (att.Prefix == "xmlns" || (att.Prefix.Length == 0 && att.LocalName == "xmlns"))
				{
					nslist.Add( att );
				}
			}
			foreach (XmlAttribute att in nslist)
			{
				node.Attributes.Remove( att );
			}
		}

		/// <summary>
		/// Returns def for a missing attribute, an empty value or an out-of-range number such as
		/// "99999999999". Non-numeric text still throws FormatException.
		/// </summary>
		public static int GetNamedOrDefaultAttribute(XmlNode node, string strAttribName, int def)
		{
			if( node.Attributes != null )
			{
				XmlNode na = node.Attributes.GetNamedItem( strAttribName );
				if ( na != null )
				{
				string strValue = na.Value;
					if ( strValue != null && strValue.Length != 0 )
					{
						try
						{
							return Int32.Parse( strValue, CultureInfo.InvariantCulture );
						}
						catch( OverflowException )
						{
						}
					}
				}
			}
			return def;
		}
		
		// a file held open by another process (sharing violation) is waited for, as one it may not open is
		internal static bool IsBusy( Exception e )
		{
			return e is UnauthorizedAccessException || ( e is IOException && e.HResult == unchecked( (int) 0x80070020 ) );
		}

		public static void SafeLoad( XmlDocument dom, string strFileName )
		{
			SafeLoad( dom, strFileName, 20 );
		}
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		public static void SafeLoad( XmlDocument dom, string strFileName, int secTimeOut )
		{
		int i;

			// secTimeOut counts attempts one second apart, so 20 means about 19 seconds of waiting
			// before the last busy error is rethrown. A value of zero or less loads nothing and
			// returns silently.
			for ( i = 0; i < secTimeOut; i++  )
			{
				try
				{
					// FileShare.ReadWrite lets this read succeed even while XmlFileLock holds the
					// file open for writing.
					using ( FileStream fs = new FileStream( strFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite ) )
					{
						dom.Load( fs );
					}
				}
				catch( Exception e ) when ( IsBusy( e ) )
				{
					if ( i == secTimeOut - 1 )
					{
						throw;
					}
					Thread.Sleep( 1000 );
					continue;
				}
				break;
			}
		}
	}
}
