/*
 * Implements ge: pops A, then B, and pushes whether B >= A using PSObject's comparison operator; 5
 * 3 ge is true.
 */
namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Summary description for PSGe.
    /// </summary>
    [BuiltInOp("ge")]
    public class PSGe : PSOp
    {
        public override void Exec(PSContext context)
        {
            PSObject A = context.Pop();
            PSObject B = context.Pop();

            context.Push(new PSBool(B >= A));
        }
    }
}
