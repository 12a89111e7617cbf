/*
 * Implements sqrt: pops a number and pushes its square root; Math.Sqrt returns NaN for negative
 * input.
 */
using System;

namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Summary description for PSSqrt.
    /// </summary>
    [BuiltInOp("sqrt")]
    public class PSSqrt : PSOp
    {
        public override void Exec(PSContext context)
        {
            double A = context.PopD();

            context.Push(PSNumber.FromValue(Math.Sqrt(A)));
        }
    }
}
