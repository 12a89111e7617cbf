namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Creates a string of the given length
    /// </summary>
    [BuiltInOp("string")]
    public class PSStringOp : PSOp
    {
        public override void Exec(PSContext context)
        {
            int len = context.PopINN();

            // create an empty string of length len
            string temp = "";
            // Every position is filled with a NUL character, so a length of 3 gives three zero
            // chars.
            for (int i = 0; i < len; i++)
                temp += (char)0x00;

            context.Push(new PSString(temp));
        }
    }
}
