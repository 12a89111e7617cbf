/*
 * Holds a symmetric key and IV, filled with random bytes when constructed, and makes AES
 * encryptors and decryptors from them. It serializes itself as XML attributes in its own
 * namespace. InnerXml reparses OuterXml and returns only the document element, without the XML
 * declaration, so InnerXmlWithHeader and AbstKey.LoadWithHeader work on the bare element.
 */
namespace Quaneren.PatternSmith2005v76
{
	using System;
	using System.IO;
	using System.Xml;
	using System.Xml.Serialization;
	using System.Security.Cryptography;
	using System.Globalization;

	// One-time AES-128 key; its InnerXmlWithHeader must stay within the 214 bytes that OAEP (SHA-1) carries under AsymKey's 2048-bit RSA key.
	public class SymKey : AbstKey
	{
		private const string Namespace = "http://quaneren.biz/symkey";
		private byte[] baKey = new byte[16];
		private byte[] baIV = new byte[16];

		public SymKey()
		{
			RandomNumberGenerator rng = RandomNumberGenerator.Create();

			rng.GetBytes( baKey );
			rng.GetBytes( baIV );
		}
		/// <summary>
		/// XmlSerializer writes a byte[] attribute as base64Binary text.
		/// </summary>
		[XmlAttribute]
		public byte[] Key
		{
			get { return baKey; }
			set { baKey = value; }
		}
		[XmlAttribute]
		public byte[] IV
		{
			get { return baIV; }
			set { baIV = value; }
		}
		// a one-time key is not wrapped: no header (null, so the serializer writes none)
		public override string EncryptionHeader
		{
			get { return null; }
			set { throw new NotSupportedException(); }
		}
		[XmlIgnore]
		public override ICryptoTransform Encryptor
		{
			get
			{
				// Each read creates a new transform from the current key and IV, so a changed Key
				// or IV applies from the next read on.
				return Aes.Create().CreateEncryptor( baKey, baIV );
			}
		}
		[XmlIgnore]
		public override ICryptoTransform Decryptor
		{
			get
			{
				return Aes.Create().CreateDecryptor( baKey, baIV );
			}
		}
		private static XmlSerializer xs = null;
		private static XmlSerializerNamespaces xsn = null;
		[KeyXmlSerializer]
		[XmlIgnore]
		public static XmlSerializer Serializer
		{
			get
			{
				// xsn is set only here. Each Save reads Serializer before xsn as an argument, so
				// the "sk" prefix is registered before xsn is passed.
				if ( xs == null )
				{
					xs = new XmlSerializer( typeof( SymKey ), Namespace );
					xsn = new XmlSerializerNamespaces();
					xsn.Add( "sk", Namespace );
				}
				return xs;
			}
		}
		public override void Save( XmlWriter xw )
		{
			Serializer.Serialize( xw, this, xsn );
		}

		public override void Save( Stream st )
		{
			Serializer.Serialize( st, this, xsn );
		}

		public override void Save( TextWriter tw )
		{
			Serializer.Serialize( tw, this, xsn );
		}
		public override string OuterXml
		{
			get
			{
			StringWriter sw = new StringWriter( CultureInfo.InvariantCulture );

				Save( sw );
				sw.Flush();
				return sw.GetStringBuilder().ToString();
			}
		}
		public override string InnerXml
		{
			get
			{
			XmlDocument xmlDoc = new XmlDocument();

				// Loading the serialized text into a document drops the declaration that Save
				// writes ahead of the element.
				xmlDoc.LoadXml( OuterXml );
				return xmlDoc.DocumentElement.OuterXml;
			}
		}
	}
}
