namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Summary description for PSDiv.
    /// </summary>
    [BuiltInOp("div")]
    public class PSDiv : PSOp
    {
        public override void Exec(PSContext context)
        {
            // The divisor is on top: '6 3 div' pops b=3, then a=6, giving 2.
            double b = context.PopD();
            double a = context.PopD();

            // return a/b
            context.Push(PSNumber.FromValue(a / b));
        }
    }
}
