/*
 * Operators that inspect or trim the interpreter's stacks. clear empties the operand stack, the
 * count operators push the size of one stack, and the mark operators count or clear down to the
 * nearest mark through PSContext.
 */
#region Using directives

using System;

#endregion

namespace Quaneren.IO.PostScript
{
	[BuiltInOp("clear")]
	public class PSClearOp : PSStackOp
	{
		public override void Exec(PSContext context)
		{
			context.ObjectStack.Clear();
		}
	}
	
	[BuiltInOp("count")]
	public class PSCountOp : PSStackOp
	{
		public override void Exec(PSContext context)
		{
			// The size is read before the push, so the new integer is not part of the count.
			context.Push(new PSInt(context.ObjectStack.Count));
		}
	}
	
	[BuiltInOp("counttomark")]
	public class PSCountToMark : PSOp
	{
		public override void Exec(PSContext context)
		{
			context.Push(context.CountToMark());
		}
	}

	[BuiltInOp("countdictstack")]
	public class PSCountDictionaryStackOp : PSOp
	{
		public override void Exec(PSContext context)
		{
			context.Push(context.DictionaryStack.Count);
		}
	}

	[BuiltInOp("countexecstack")]
	public class PSCountExecStackOp : PSOp
	{
		public override void Exec(PSContext context)
		{
			context.Push(context.ExecStack.Count);
		}
	}

	[BuiltInOp("cleartomark")]
	public class PSClearToMark : PSOp
	{
		public override void Exec(PSContext context)
		{
			context.ClearToMark();
		}
	}

}
