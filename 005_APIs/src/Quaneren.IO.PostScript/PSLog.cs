/*
 * Implements log: pops a number and pushes its base-10 logarithm, so 1000 gives 3 and 0 gives
 * -Infinity.
 */
using System;

namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Summary description for PSLog.
    /// </summary>
    [BuiltInOp("log")]
    public class PSLog : PSOp
    {
        public override void Exec(PSContext context)
        {
            double A = context.PopD();

            context.Push(PSNumber.FromValue(Math.Log10(A)));
        }
    }
}
