/*
 * Implements ceiling: pops a number and pushes the next whole value at or above it, so 2.1 gives 3
 * and -2.5 gives -2.
 */
using System;

namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Summary description for PSCeiling.
    /// </summary>
    [BuiltInOp("ceiling")]
    public class PSCeiling : PSOp
    {
        public override void Exec(PSContext context)
        {
            double A = context.PopD();

            context.Push(PSNumber.FromValue(Math.Ceiling(A)));
        }
    }
}
