/*
 * Implements length: pops one object and pushes its size as a PSInt. Arrays report their Length,
 * dictionaries their entry count, strings their character count and names the length of their
 * text. Any other type throws PsxmlException.
 */
using System;

namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Returns the current length of the given object
    /// </summary>
    [BuiltInOp("length")]
    public class PSLengthOp : PSOp
    {
        public override void Exec(PSContext context)
        {
            PSObject obj = context.Pop();

            // PSNull is tested first, so a null operand yields 0 instead of falling through to the
            // exception.
            if (obj is PSNull)
            {
                context.Push(new PSInt(0));
            }
            else if (obj is PSObjectArray)
            {
                PSObjectArray arr = obj as PSObjectArray;
                context.Push(new PSInt(arr.Length));
            }
            else if (obj is PSDictionary)
            {
                PSDictionary dict = obj as PSDictionary;
                context.Push(new PSInt(dict.List.Count));
            }
            else if (obj is PSString)
            {
                PSString str = obj as PSString;
                context.Push(new PSInt(str.Length));
            }
            else if (obj is PSName)
            {
                PSName name = obj as PSName;
                context.Push(new PSInt(name.Value.Length));
            }
            else throw new PsxmlException("Expected array|dict|string|name, Got \"" + obj.ToString() + "\"");
        }
    }
}
