/*
 * Implements sub: A is popped first, so the result is the deeper operand minus the top one; 10 3
 * sub gives 7.
 */
namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Summary description for PSSub.
    /// </summary>
    [BuiltInOp("sub")]
    public class PSSub : PSOp
    {
        public override void Exec(PSContext context)
        {
            double A = context.PopD();
            double B = context.PopD();

            context.Push(PSNumber.FromValue(B - A));
        }
    }
}
