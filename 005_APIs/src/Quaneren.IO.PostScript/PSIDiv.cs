using System;

namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Summary description for PSIDiv.
    /// </summary>
    [BuiltInOp("idiv")]
    public class PSIDiv : PSOp
    {
        public override void Exec(PSContext context)
        {
            // The divisor is on top, so it is popped first. The result truncates toward zero, e.g.
            // -7 idiv 2 gives -3, and a zero divisor throws DivideByZeroException.
            int b = context.PopI();
            int a = context.PopI();

            // return int division
            context.Push(a / b);
        }
    }
}
