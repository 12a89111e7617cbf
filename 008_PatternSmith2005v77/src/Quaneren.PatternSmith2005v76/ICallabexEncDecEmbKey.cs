/*
 * Declares two COM-visible contracts: one encodes an XML document with a key document, an
 * operation and a key string, and the other decodes it without the key string.
 */
namespace Quaneren.PatternSmith2005v76
{
	using System.Runtime.InteropServices;

	[ComVisible(true)]
	public interface ICallabexEncEmbKey 
	{
		string Encode(string xmlDoc, string xmlPsk, string strOP, string strKey);
	}

	[ComVisible(true)]
	public interface ICallabexDecEmbKey 
	{
		string Decode(string xmlDoc, string xmlPsk, string strOP);
	}
}
