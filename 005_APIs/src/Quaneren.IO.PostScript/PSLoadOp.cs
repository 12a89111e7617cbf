/*
 * Pops a name and pushes the value context.Lookup returns for it, without executing it.
 */
#region Using directives


#endregion

namespace Quaneren.IO.PostScript
{
	[BuiltInOp("load")]
	public class PSLoadOp : PSOp
	{
		public override void Exec(PSContext context)
		{
			PSName name = context.PopName();
			context.Push(context.Lookup(name));
		}
	}
}
