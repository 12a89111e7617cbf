namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Gets a subsection of an array or string
    /// </summary>
    [BuiltInOp("getinterval")]
    public class PSGetIntervalOp : PSOp
    {
        public override void Exec(PSContext context)
        {
            // Operands come off in reverse order: the count is on top, then the index, then the
            // source.
            int count = context.PopINN();
            int index = context.PopI();
            PSObject arrOrStr = context.Pop();

            if (arrOrStr is PSObjectArray)
            {
                // get interval from an array
                PSObjectArray arr = arrOrStr as PSObjectArray;
                // For '(hello) 1 3 getinterval' this covers the three characters starting at
                // position 1.
                context.Push(new PSSubArray(arr, index, count));
            }
            else if (arrOrStr is PSString)
            {
                // get interval from a string
                PSString str = arrOrStr as PSString;
                context.Push(new PSSubString(str, index, count));
            }
            else 
                throw new PsxmlException("Expected array|string, Got \"" + arrOrStr.ToString() + "\"");
        }
    }
}
