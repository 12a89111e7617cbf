/*
 * Encrypts data with a symmetric one-time key and carries that key in a header encrypted with an
 * RSA key. The one-time key is created on first use and does all bulk work through Encryptor and
 * Decryptor. Reading EncryptionHeader RSA-encrypts the key's XML and Base64-encodes it. Setting
 * the header reverses this and replaces the one-time key, so the receiving side must set the
 * header before asking for a Decryptor. XML output goes through one cached serializer for the
 * whole type.
 */
namespace Quaneren.PatternSmith2005v76
{
	using System;
	using System.IO;
	using System.Xml;
	using System.Xml.Serialization;
	using System.Security.Cryptography;
	using System.Diagnostics.CodeAnalysis;
	using System.Globalization;
	using System.Text;
	using ICSharpCode.SharpZipLib.Zip;

	[Serializable]
	[SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes")]
	public class AsymKey : AbstKey
	{
		/// <summary>
		/// Made with 2048 bits by the constructor; it only wraps and unwraps the one-time key and
		/// never touches the payload.
		/// </summary>
		private RSA rsaKey;
		/// <summary>
		/// Does the actual data transform; it is created lazily by OneTimeKey or replaced when a
		/// header is set.
		/// </summary>
		private SymKey skOneTimeKey;
		/// <summary>
		/// Cached Base64 header; null or empty means it must be rebuilt from the current one-time
		/// key.
		/// </summary>
		private string strHeader;
		
		public AsymKey()
		{
			rsaKey = new RSACryptoServiceProvider( 2048 );
		}
		[SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "oskOneTimeKey")]
		private SymKey OneTimeKey
		{
			get
			{
				if ( skOneTimeKey == null )
				{
					skOneTimeKey = new SymKey();
				}
				return skOneTimeKey;
			}
		}
		[SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes")]
		public override string EncryptionHeader
		{
			get
			{
				// Computed once and then cached, so repeated reads give the same ciphertext even
				// though OAEP padding is randomized.
				if ( strHeader == null || strHeader.Length == 0 )
				{
				byte[] daBytes;

					// The key XML goes through RSA as a single block. With the constructor's
					// 2048-bit key and OAEP SHA-1 it must fit in 256 - 2*20 - 2 = 214 bytes.
					daBytes = rsaKey.Encrypt( Encoding.UTF8.GetBytes( OneTimeKey.InnerXmlWithHeader ), RSAEncryptionPadding.OaepSHA1 );
					strHeader = Convert.ToBase64String( daBytes );
				}
				return strHeader;
			}
			set
			{
				// Cleared before decoding, so if decoding or decryption throws, no cached header
				// remains and the next read rebuilds one from the current key.
				strHeader = "";
				byte[] daBytes;
				byte[] daBytes2;

				daBytes = Convert.FromBase64String( value );
				daBytes2 = rsaKey.Decrypt( daBytes, RSAEncryptionPadding.OaepSHA1 );
				if ( daBytes2 != null )
				{
				string strDecXml = Encoding.UTF8.GetString( daBytes2 );

					// If the loaded key is not a SymKey, the cast gives null and OneTimeKey makes
					// a fresh random key on next use.
					skOneTimeKey = LoadWithHeader( strDecXml ) as SymKey;
					// Kept exactly as given, so reading the header back returns the same string.
					strHeader = value;
				}
				else
				{
					skOneTimeKey = null;
				}
			}
		}
		[XmlIgnore]
		public override ICryptoTransform Encryptor
		{
			get
			{
				return OneTimeKey.Encryptor;
			}
		}
		[XmlIgnore]
		public override ICryptoTransform Decryptor
		{
			get
			{
				return OneTimeKey.Decryptor;
			}
		}
		private static XmlSerializer xs = null;
		[KeyXmlSerializer]
		[SuppressMessage("Microsoft.Design", "CA1041:ProvideObsoleteAttributeMessage")]
		[XmlIgnore]
		public static XmlSerializer Serializer
		{
			get
			{
				// Built once on first use and shared by all instances, since constructing an
				// XmlSerializer is costly.
				if ( xs == null )
				{
					xs = new XmlSerializer( typeof( AsymKey ), "http://quaneren.biz/asymkey" );
				}
				return xs;
			}
		}
		[SuppressMessage("Microsoft.Performance", "CA1820:TestForEmptyStrings")]
		public override void Save(XmlWriter xw)
		{
			Serializer.Serialize(xw, this);
		}

		public override void Save( Stream st )
		{
			Serializer.Serialize(st, this);
		}

		public override void Save( TextWriter tw )
		{
			Serializer.Serialize( tw, this );
		}
		public override string OuterXml
		{
			get
			{
			StringWriter sw = new StringWriter( CultureInfo.InvariantCulture );

				Serializer.Serialize( sw, this );
				sw.Flush();
				return sw.GetStringBuilder().ToString();
			}
		}
		public override string InnerXml
		{
			get
			{
			string strDoc;
			XmlDocument xmlDoc = new XmlDocument();

				strDoc = OuterXml;
				xmlDoc.LoadXml( strDoc );
				// Reparsing drops the XML declaration that the serializer writes, leaving only the
				// root element's markup.
				return xmlDoc.DocumentElement.OuterXml;
			}
		}
	}
}
