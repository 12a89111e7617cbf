/*
 * Implements sin: pops a number and pushes Math.Sin of it, which interprets the operand in
 * radians.
 */
using System;

namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Summary description for PSSin.
    /// </summary>
    [BuiltInOp("sin")]
    public class PSSin : PSOp
    {
        public override void Exec(PSContext context)
        {
            double A = context.PopD();

            context.Push(PSNumber.FromValue(Math.Sin(A)));
        }
    }
}
