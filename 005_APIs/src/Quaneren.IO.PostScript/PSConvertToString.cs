using System;

namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// ConvertToString String Op
    /// </summary>
    [BuiltInOp("cvs")]
    public class PSConvertToString : PSOp
    {
        public override void Exec(PSContext context)
        {
            PSString string2Write = context.PopS();
            PSObject value = context.Pop();

            // Convert value to its string representation and map it
            // onto the provided string.
            string strValue = value.ToString();
            // The target string's value is replaced outright. The result is a substring covering
            // only the text written.
            string2Write.StringValue = strValue;

            context.Push(new PSSubString(string2Write, 0, strValue.Length));
        }
    }
}
