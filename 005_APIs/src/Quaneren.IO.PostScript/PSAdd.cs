/*
 * Implements add: pops two numbers as doubles and pushes their sum, built by PSNumber.FromValue,
 * as a new number.
 */
namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Summary description for PSAdd.
    /// </summary>
    [BuiltInOp("add")]
    public class PSAdd : PSOp
    {
        public override void Exec(PSContext context)
        {
            double A = context.PopD();
            double B = context.PopD();

            context.Push(PSNumber.FromValue(B + A));
        }
    }
}
