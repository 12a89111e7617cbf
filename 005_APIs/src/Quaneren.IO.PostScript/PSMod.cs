/*
 * Implements mod on ints: pushes B % A, where A was on top. C# keeps the dividend's sign, so -7 3
 * mod gives -1.
 */
namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Summary description for PSMod.
    /// </summary>
    [BuiltInOp("mod")]
    public class PSMod : PSOp
    {
        public override void Exec(PSContext context)
        {
            int A = context.PopI();
            int B = context.PopI();

            context.Push(PSNumber.FromValue(B % A));
        }
    }
}
