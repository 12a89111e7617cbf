/*
 * Implements gt: the deeper operand B is compared against the top operand A, so 3 5 gt pushes
 * false.
 */
namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Summary description for PSGt.
    /// </summary>
    [BuiltInOp("gt")]
    public class PSGt : PSOp
    {
        public override void Exec(PSContext context)
        {
            PSObject A = context.Pop();
            PSObject B = context.Pop();

            context.Push(new PSBool(B > A));
        }
    }
}
