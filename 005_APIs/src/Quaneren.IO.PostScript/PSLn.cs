/*
 * Implements ln: pops a number and pushes its natural logarithm; Math.Log gives NaN for negatives
 * and -Infinity for 0.
 */
using System;

namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Summary description for PSLn.
    /// </summary>
    [BuiltInOp("ln")]
    public class PSLn : PSOp
    {
        public override void Exec(PSContext context)
        {
            double A = context.PopD();

            context.Push(PSNumber.FromValue(Math.Log(A)));
        }
    }
}
