/*
 * Implements truncate: drops the fractional part toward zero by flooring positives and taking the
 * ceiling of the rest, so 2.7 gives 2 and -2.7 gives -2.
 */
using System;

namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Summary description for PSTruncate.
    /// </summary>
    [BuiltInOp("truncate")]
    public class PSTruncate : PSOp
    {
        public override void Exec(PSContext context)
        {
            double A = context.PopD();

            if (A > 0)
                context.Push(PSNumber.FromValue(Math.Floor(A)));
            else
                context.Push(PSNumber.FromValue(Math.Ceiling(A)));
        }
    }
}
