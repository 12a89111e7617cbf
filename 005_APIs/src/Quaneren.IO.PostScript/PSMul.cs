/*
 * Implements mul: pops two numbers as doubles and pushes their product through PSNumber.FromValue,
 * so 4 2.5 mul gives 10.
 */
namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Summary description for PSMul.
    /// </summary>
    [BuiltInOp("mul")]
    public class PSMul : PSOp
    {
        public override void Exec(PSContext context)
        {
            double A = context.PopD();
            double B = context.PopD();

            context.Push(PSNumber.FromValue(B * A));
        }
    }
}
