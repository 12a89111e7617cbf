/*
 * Declares a COM-visible interface whose only method takes a file path and returns a string
 * through an out parameter.
 */
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace Quaneren.Psxml.Interop
{
    [ComVisible(true)]
    public interface IAMXCOMFile2Psxml
    {
        void ConvertFile(string strFilePath, out string xmlDom);
    }
}
