/*
 * Implements round: adds 0.5 and then floors, so halves round upward: 2.5 gives 3 and -2.5 gives
 * -2.
 */
using System;

namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Summary description for PSRound.
    /// </summary>
    [BuiltInOp("round")]
    public class PSRound : PSOp
    {
        public override void Exec(PSContext context)
        {
            double A = context.PopD();

            context.Push(PSNumber.FromValue(Math.Floor(A + 0.5)));
        }
    }
}
