namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Pushes the current random seed onto the stack
    /// </summary>
    [BuiltInOp("rrand")]
    public class PSRRand : PSOp
    {

        public override void Exec(PSContext context)
        {
            // return current seed value
            context.Push(new PSInt(PSSRand.Seed));
        }
    }
}
