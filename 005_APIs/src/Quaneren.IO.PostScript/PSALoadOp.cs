namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Pushes the elements of an array followed by the array itself
    /// </summary>
    [BuiltInOp("aload")]
    public class PSALoadOp : PSOp
    {
        public override void Exec(PSContext context)
        {
            PSObjectArray arr = context.PopA();

            // A null array leaves two null entries on the stack, where a real array leaves its
            // elements and then itself.
            if (arr == null)
            {
                // push nulls
                context.Push(PSNull.Null);
                context.Push(PSNull.Null);
                return;
            }

            // Elements go on first to last and the array goes on top, so element 0 ends up
            // deepest.
            foreach (PSObject o in arr.Objects)
            {
                context.Push(o);
            }
            context.Push(arr);
        }
    }
}
