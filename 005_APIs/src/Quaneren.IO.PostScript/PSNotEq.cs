/*
 * Implements ne as the inverse of eq. Names compare by Value, numbers by DoubleValue and bools by
 * Value, and any other pair negates Object.Equals. The deeper operand B is always the left-hand
 * side.
 */
using System;

namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Summary description for PSNotEq.
    /// </summary>
    [BuiltInOp("ne")]
    public class PSNotEq : PSOp
    {
        public override void Exec(PSContext context)
        {
            PSObject A = context.Pop();
            PSObject B = context.Pop();

            if (A is PSName && B is PSName)
            {
                PSName namA = A as PSName;
                PSName namB = B as PSName;

                context.Push(namB.Value != namA.Value);
            }
            else if (A is PSNumber && B is PSNumber)
                context.Push(((PSNumber)B).DoubleValue != ((PSNumber)A).DoubleValue);
            else if (A is PSBool && B is PSBool)
                context.Push(((PSBool)B).Value != ((PSBool)A).Value);
            else
                context.Push(new PSBool(!Object.Equals(B, A)));
        }
    }
}
