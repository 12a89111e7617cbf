/*
 * Implements cos: pops a number and pushes Math.Cos of it, which treats the operand as radians.
 */
using System;

namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Summary description for PSCos.
    /// </summary>
    [BuiltInOp("cos")]
    public class PSCos : PSOp
    {
        public override void Exec(PSContext context)
        {
            double A = context.PopD();

            context.Push(PSNumber.FromValue(Math.Cos(A)));
        }
    }
}
