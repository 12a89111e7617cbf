 /*
  * Save and restore snapshot the dictionary stack above its two lowest entries, keeping copies in
  * a PSSave object on the operand stack; of the interpreter's state, only these dictionaries are
  * saved.
  */
 using System;

namespace Quaneren.IO.PostScript
{
    [BuiltInOp("save")]
    public class PSSaveOp : PSOp {
        public override void Exec(PSContext context) { 
			
            PSSave psSave = new PSSave();
            for(int i = context.DictionaryStack.Count-1; i >= 2; i--) {
				psSave.DictionaryStack.Add((context.DictionaryStack[i] as PSDictionary).Copy());
            }
            context.Push(psSave);
            ImportLog.WriteLine("Saved state");
        }
    }

    [BuiltInOp("restore")]
    public class PSRestoreOp : PSOp {
        public override void Exec(PSContext context) {
            PSObject obj = context.Pop();
            if(!(obj is PSSave)) {
                throw new PsxmlException("Expected saveobject, Got \"" + obj.ToString() + "\"");
            }
            PSSave psSave = obj as PSSave;
            // The copies go back in the order they were taken, top first, so slots are matched by
            // their distance from the top. If the stack is now shorter, the extra saved copies are
            // ignored.
            for(int i = context.DictionaryStack.Count-1, j = 0; i >= 2; i--) {
                if(j >= psSave.DictionaryStack.Count) {
                    break;
                }
                context.DictionaryStack[i] = psSave.DictionaryStack[j++];
            }
            ImportLog.WriteLine("Restored state");
        }
    }
}
