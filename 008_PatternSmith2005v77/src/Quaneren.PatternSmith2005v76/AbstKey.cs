/*
 * Base for keys that give ICryptoTransform objects and save themselves as XML. InnerXmlWithHeader
 * puts the concrete type's name in front, so LoadWithHeader can find that type in this namespace.
 * It then deserializes the rest with the XmlSerializer the type exposes through a public static
 * property marked KeyXmlSerializer.
 */
namespace Quaneren.PatternSmith2005v76
{
	using System;
	using System.IO;
	using System.Xml;
	using System.Xml.Serialization;
	using System.Reflection;
	using System.Security.Cryptography;

	public abstract class AbstKey
	{
		public abstract string EncryptionHeader { get; set; }
		public abstract ICryptoTransform Encryptor { get; }
		public abstract ICryptoTransform Decryptor { get; }
		public abstract void Save( XmlWriter xw );
		public abstract void Save( Stream st );
		public abstract void Save( TextWriter tw );
		public abstract string OuterXml { get; }
		public abstract string InnerXml { get; }

		// "TypeName\n" followed by the key's InnerXml
		public string InnerXmlWithHeader
		{
			get
			{
				return GetType().Name + "\n" + InnerXml;
			}
		}
		public static AbstKey LoadWithHeader( string strText )
		{
			// raw RSA hands back the value padded with leading zero bytes
			strText = strText.TrimStart( '\0' );
			int iEnd = strText.IndexOf( '\n' );
			Type t = null;

			// A type name is needed before the newline; text with no newline, or one that starts
			// with a newline, falls through to the exception.
			if ( iEnd > 0 )
			{
				t = typeof( AbstKey ).Assembly.GetType( typeof( AbstKey ).Namespace + "." + strText.Substring( 0, iEnd ), false );
			}
			if ( t != null && typeof( AbstKey ).IsAssignableFrom( t ) )
			{
				// Only the first public static property marked KeyXmlSerializer is used; a
				// matching type without such a property also ends at the exception.
				foreach ( PropertyInfo pi in t.GetProperties( BindingFlags.Public | BindingFlags.Static ) )
				{
					if ( pi.IsDefined( typeof( KeyXmlSerializerAttribute ), false ) )
					{
					XmlSerializer xs = (XmlSerializer) pi.GetValue( null, null );

						return (AbstKey) xs.Deserialize( new StringReader( strText.Substring( iEnd + 1 ) ) );
					}
				}
			}
			throw new CryptographicException( "Unknown key header." );
		}
	}
}
