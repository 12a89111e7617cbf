/*
 * Implements cvi: pops a string or a number and pushes a PSInt. Strings go through PSNumber.Parse,
 * and a null parse result throws PsxmlException, as does any other operand type.
 */
using System;

namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Converts a number or string to an integer
    /// </summary>
    [BuiltInOp("cvi")]
    public class PSConvertToInt : PSOp
    {
        public override void Exec(PSContext context)
        {
            PSObject value = context.Pop();
            PSNumber num = null;

            if (value is PSString)
            {
                PSString str = value as PSString;
                num = PSNumber.Parse(str.StringValue);
                if (num == null)
                    throw new PsxmlException("Could not convert string \"" + str.StringValue + "\" to int.");
            }
            else if (value is PSNumber)
            {
                num = value as PSNumber;
            }
            else
                throw new PsxmlException(String.Format("Expected number or string, Got \"{0}\"", value.ToString()));

            // The cast truncates toward zero, so 3.9 gives 3 and -3.9 gives -3.
            context.Push(new PSInt((int)num.DoubleValue));
        }
    }
}
