/*
 * Implements abs: pops one number as a double and pushes its absolute value through
 * PSNumber.FromValue.
 */
using System;

namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Summary description for PSAbs.
    /// </summary>
    [BuiltInOp("abs")]
    public class PSAbs : PSOp
    {
        public override void Exec(PSContext context)
        {
            double A = context.PopD();

            context.Push(PSNumber.FromValue(Math.Abs(A)));
        }
    }
}
