/*
 * Implements atan: pops A, then B, and pushes Atan2(B, A) in degrees shifted into 0..360. For
 * example, B=1 and A=-1 gives 135, and B=-1 and A=0 gives 270.
 */
using System;

namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Summary description for PSATan.
    /// </summary>
    [BuiltInOp("atan")]
    public class PSATan : PSOp
    {
        public override void Exec(PSContext context)
        {
            double A = context.PopD();
            double B = context.PopD();

            context.Push(PSNumber.FromValue((Math.Atan2(B, A) * 180.0 / Math.PI + 360.0) % 360.0));
        }
    }
}
