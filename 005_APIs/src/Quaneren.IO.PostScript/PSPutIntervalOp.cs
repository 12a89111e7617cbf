/*
 * Implements putinterval: pops the source, then the start index, then the destination, and writes
 * each source element into the destination starting at that index. String sources copy characters
 * into a string destination, and array sources copy elements into an array destination.
 */
using System;

namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Replaces a subsection of a string|array with the source object
    /// </summary>
    [BuiltInOp("putinterval")]
    public class PSPutIntervalOp : PSOp
    {
        public override void Exec(PSContext context)
        {
            PSObject src = context.Pop();
            if (src is PSString)
            {
                // translate each character into the provided destination
                PSString sSrc = src as PSString;

                int index = context.PopINN();
                PSString dest = context.PopS();

                for (int i = 0; i < sSrc.Length; i++)
                {
                    // With index 2 and a three-character source, destination positions 2, 3 and 4
                    // are overwritten.
                    dest[index + i] = sSrc[i];
                }
            }
            else if (src is PSObjectArray)
            {
                // copy references
                PSObjectArray arrSrc = src as PSObjectArray;

                int index = context.PopINN();
                PSObjectArray arrDest = context.PopA();

                for (int i = 0; i < arrSrc.Length; i++)
                {
                    arrDest[index + i] = arrSrc[i];
                }
            }
            else
                throw new PsxmlException(String.Format("Expected string|array, Got \"{0}\"", src.ToString()));
        }
    }
}
