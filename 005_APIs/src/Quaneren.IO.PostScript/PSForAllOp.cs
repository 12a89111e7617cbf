namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Executes a procedure for each element of an array, string or dictionary
    /// </summary>
    [BuiltInOp("forall")]
    public class PSForAllOp : PSOp
    {
        public override void Exec(PSContext context)
        {
            // The procedure is on top and the source sits below it.
            PSProc proc = context.PopP();
            PSObject src = context.Pop();

            if (src is PSObjectArray)
            {
                PSObjectArray arr = src as PSObjectArray;

                foreach (PSObject obj in arr.Objects)
                {
                    // push obj, exec proc
                    context.Push(obj);
                    context.Exec(proc);
                    // DidExit ends the loop after the current element, so the remaining elements
                    // are skipped.
                    if (context.DidExit)
                        break;
                }
            }
            else if (src is PSString)
            {
                PSString str = src as PSString;

                for (int i = 0; i < str.Length; i++)
                {
                    // push obj, exec proc
                    context.Push(new PSInt(str[i]));
                    context.Exec(proc);
                    if (context.DidExit)
                        break;
                }
            }
            else if (src is PSDictionary)
            {
                PSDictionary dict = src as PSDictionary;

                // Because dictionaries convert their keys to hashtable-friendly
                // keys for improved access performance, the dictionary needs to
                // store both versions of the key to perform this operation.  
                // 
                // The keys and values are aggregated into local arrays before
                // calling exec so as to prevent collection errors (e.g. a
                // PSProc that removes existing objects in the dictionary
                // would throw)
                int nCount = dict.List.Count;
                PSObject[] vKeys = new PSObject[nCount];
                PSObject[] vValues = new PSObject[nCount];

                int i = 0;
                foreach (System.Collections.DictionaryEntry de in dict.List)
                {
                    // KeyObject turns the stored key back into the object form that is handed to
                    // the procedure.
                    vKeys[i] = PSDictionary.KeyObject(de.Key);
                    vValues[i++] = de.Value as PSObject;
                }

                // now iterate through the keys
                for (i = 0; i < nCount; i++)
                {
                    // Each pass pushes the key and then the value, so the procedure finds the
                    // value on top.
                    context.Push(vKeys[i]);
                    context.Push(vValues[i]);
                    context.Exec(proc);
                    if (context.DidExit)
                        break;
                }
            }
            else throw new PsxmlException("forall expected an array, string, or dictionary, Got \"" + src.ToString() + "\"");
        }
    }
}
