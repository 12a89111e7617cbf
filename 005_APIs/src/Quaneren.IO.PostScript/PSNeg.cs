/*
 * Implements neg: pops one number as a double and pushes its negation, so 4 becomes -4.
 */
namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Summary description for PSNeg.
    /// </summary>
    [BuiltInOp("neg")]
    public class PSNeg : PSOp
    {
        public override void Exec(PSContext context)
        {
            double A = context.PopD();

            context.Push(PSNumber.FromValue(-A));
        }
    }
}
