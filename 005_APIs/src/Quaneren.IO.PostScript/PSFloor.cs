/*
 * Implements floor: pops a number and pushes the largest whole value not above it, so -2.5 gives
 * -3.
 */
using System;

namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Summary description for PSFloor.
    /// </summary>
    [BuiltInOp("floor")]
    public class PSFloor : PSOp
    {
        public override void Exec(PSContext context)
        {
            double A = context.PopD();

            context.Push(PSNumber.FromValue(Math.Floor(A)));
        }
    }
}
