// Makes an AsymKey, prints its header, encrypts the text given with the key's one-time key,
// sets a header back on the key (its own, or the one given) and decrypts again, then prints the key's XML.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Quaneren.PatternSmith2005v76;

static class Program
{
	static int Main(string[] args)
	{
		if (args.Length < 1 || args.Length > 2)
		{
			Console.Error.WriteLine("usage: KeyExample TEXT [HEADER]");
			return 2;
		}
		AsymKey key = new AsymKey();
		string header = key.EncryptionHeader;
		Console.WriteLine("header: " + header);

		byte[] plain = Encoding.UTF8.GetBytes(args[0]);
		byte[] cipher = Transform(key.Encryptor, plain);
		Console.WriteLine("encrypted: " + Convert.ToBase64String(cipher));
		try
		{
			key.EncryptionHeader = args.Length > 1 ? args[1] : header;
			Console.WriteLine("decrypted: " + Encoding.UTF8.GetString(Transform(key.Decryptor, cipher)));
		}
		catch (Exception e) when (e is FormatException || e is CryptographicException)
		{
			Console.Error.WriteLine("cannot decrypt with that header: " + e.Message);
			return 1;
		}
		Console.WriteLine("key XML: " + key.InnerXml);
		return 0;
	}

	static byte[] Transform(ICryptoTransform t, byte[] data)
	{
		MemoryStream ms = new MemoryStream();
		using (CryptoStream cs = new CryptoStream(ms, t, CryptoStreamMode.Write))
		{
			cs.Write(data, 0, data.Length);
		}
		return ms.ToArray();
	}
}
