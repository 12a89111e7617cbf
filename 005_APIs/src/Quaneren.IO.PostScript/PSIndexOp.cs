#region Using directives


#endregion

namespace Quaneren.IO.PostScript
{
	[BuiltInOp("index")]
	public class PSIndexOp : PSStackOp
	{
		public override void Exec(PSContext context)
		{
			// i + 1 objects are taken so that objs[i] exists, which means i must be zero or more.
			int i = context.PopI();
			//When you pop from the stack, that object is no longer accessible, so you need to get it
			//Back before proceeding.
			PSObject[] objs = context.Pop(i + 1);
			context.Push(objs);
			//The copy is needed, if you push the object itself onto the stack, then you could invalidate the <objs>.
			context.Push(objs[i].Copy());
		}
	}
}
