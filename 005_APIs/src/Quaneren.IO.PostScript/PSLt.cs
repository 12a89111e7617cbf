/*
 * Implements lt: pops A, then B, and pushes B < A using PSObject's comparison operator, so 3 5 lt
 * is true.
 */
namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Summary description for PSLt.
    /// </summary>
    [BuiltInOp("lt")]
    public class PSLt : PSOp
    {
        public override void Exec(PSContext context)
        {
            PSObject A = context.Pop();
            PSObject B = context.Pop();

            context.Push(new PSBool(B < A));
        }
    }
}
