/*
 * Implements le: pops A, then B, and pushes B <= A through PSObject's comparison operator, so 3 5
 * le is true.
 */
namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Summary description for PSLe.
    /// </summary>
    [BuiltInOp("le")]
    public class PSLe : PSOp
    {
        public override void Exec(PSContext context)
        {
            PSObject A = context.Pop();
            PSObject B = context.Pop();

            context.Push(new PSBool(B <= A));
        }
    }
}
