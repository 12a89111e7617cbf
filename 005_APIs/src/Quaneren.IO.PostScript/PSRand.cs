namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Pushes a random integer onto the stack
    /// </summary>
    [BuiltInOp("rand")]
    public class PSRand : PSOp
    {
        public override void Exec(PSContext context)
        {
            // return a random value between 0..MaxInt-1
            context.Push(PSSRand.Rand.Next(0, int.MaxValue));
        }
    }
}
