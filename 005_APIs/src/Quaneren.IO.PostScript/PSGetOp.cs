using System;

namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Gets an element of an array, dictionary or string
    /// </summary>
    [BuiltInOp("get")]
    public class PSGetOp : PSOp
    {
        public override void Exec(PSContext context)
        {
            // The lookup is on top and the container is below it.
            PSObject lookup = context.Pop();
            PSObject src = context.Pop();

            if (src is PSObjectArray)
            {
                // push the original lookup object back on the stack in case
                // the caller wants to reuse it
                context.Push(lookup);

                // Re-popping through PopINN turns the lookup object into an integer index.
                int iLookup = context.PopINN();

                // get the index
                PSObjectArray arr = src as PSObjectArray;
                context.Push(arr[iLookup]);
            }
            else if (src is PSDictionary)
            {
                PSDictionary dict = src as PSDictionary;

                context.Push(dict.Lookup(lookup));
            }
            else if (src is PSString)
            {
                // push the original lookup object back on the stack in case
                // the caller wants to reuse it
                context.Push(lookup);

                int iLookup = context.PopINN();

                // get the index
                PSString str = src as PSString;
                // Both bounds are checked here, so an index past the end raises a PsxmlException.
                if (iLookup < 0 || iLookup >= str.Length)
                    throw new PsxmlException("Index, " + iLookup.ToString() + ", is out of range");

                // A character is returned as its integer code, so 'A' gives 65.
                context.Push((int)str.StringValue[iLookup])
                    ;
            }
            else throw new PsxmlException("Expected array|dict|string, Got \"" + src.ToString() + "\"");
        }
    }
}
