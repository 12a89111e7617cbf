namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Creates an array of the given length
    /// </summary>
    [BuiltInOp("array")]
    public class PSArrayOp : PSOp
    {
        public override void Exec(PSContext context)
        {
            // The length is the only operand consumed by this operator.
            int len = context.PopINN();

            // create an array of new objects
            context.Push(new PSObjectArray(len));
        }
    }
}
