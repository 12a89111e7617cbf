/*
 * Implements astore: pops an array, then pops as many stack objects as the array holds, reverses
 * that block and stores it as the array's contents, then pushes the same array back.
 */
namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Stores stack objects into an array
    /// </summary>
    [BuiltInOp("astore")]
    public class PSAStoreOp : PSOp
    {
        public override void Exec(PSContext context)
        {
            PSObjectArray arr = context.PopA();
            PSObject[] objs = context.Pop(arr.Length);
            if (objs != null)
            {
                // PostScript Pops stuff in the wrong order. Reverse them.
                objs = Reverse(objs);
                arr.Objects = objs;
            }

            context.Push(arr);
        }

        private PSObject[] Reverse(PSObject[] objs)
        {
            if (objs == null || objs.Length == 0)
                return null;

            PSObject[] temp = new PSObject[objs.Length];

            for (int i = 0; i < objs.Length; i++)
            {
                // Each element lands at its mirror index; with length 3, objs[0] goes to temp[2]
                // and objs[2] to temp[0].
                temp[objs.Length - 1 - i] = objs[i];
            }

            return temp;
        }
    }
}
