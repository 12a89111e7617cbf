/*
 * Implements exp: pops a number x and pushes e raised to x through Math.Exp, so 0 gives 1.
 */
using System;

namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Summary description for PSExp.
    /// </summary>
    [BuiltInOp("exp")]
    public class PSExp : PSOp
    {
        public override void Exec(PSContext context)
        {
            double A = context.PopD();

            context.Push(PSNumber.FromValue(Math.Exp(A)));
        }
    }
}
