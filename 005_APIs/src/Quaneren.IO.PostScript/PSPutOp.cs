namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Stores an element into an array, dictionary or string
    /// </summary>
    [BuiltInOp("put")]
    public class PSPutOp : PSOp
    {
        public override void Exec(PSContext context)
        {
            // Operands come off as the value, then the index or key, then the target.
            PSObject newVal = context.Pop();
            PSObject elemToIndex = context.Pop();
            PSObject src = context.Pop();

            if (src is PSObjectArray)
            {
                // push the original index object back on the stack in case
                // the caller wants to reuse it
                context.Push(elemToIndex);

                int index = context.PopINN();

                PSObjectArray arr = src as PSObjectArray;

                // Nothing is pushed afterwards, so put leaves no result on the stack.
                arr[index] = newVal;
            }
            else if (src is PSDictionary)
            {
                PSDictionary dict = src as PSDictionary;

                // dictionaries don't retain keys because they convert their 
                // keys to hashable types to improve access times
                dict.Push(newVal, elemToIndex);
            }
            else if (src is PSString)
            {
                // push the original lookup object back on the stack in case
                // the caller wants to reuse it
                context.Push(elemToIndex);
                context.Push(newVal); // push the character back on the stack

                // Both values were pushed back so that PopC and PopINN convert them to a char and
                // an index.
                char newChar = context.PopC();
                int index = context.PopINN();
                
                // get the index
                PSString str = src as PSString;

                // The string is rebuilt around the new character: putting 'X' at 1 in 'abc' gives
                // 'aXc'.
                str.StringValue = str.StringValue.Substring(0, index) 
                    + newChar 
                    + str.StringValue.Substring(index + 1);
            }
        }
    }
}
