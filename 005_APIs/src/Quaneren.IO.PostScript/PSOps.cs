/*
 * Core definition and control operators. def stores into the current dictionary, and if and ifelse
 * schedule the chosen procedure on the execution stack. repeat and for run their procedure
 * immediately through context.Exec and check DidExit after each pass, so an exit inside the body
 * ends the loop. cvx turns arrays, strings, names and files into executable forms.
 */
#region Using directives

using System;

#endregion
namespace Quaneren.IO.PostScript
{
	#region PSDefOp
	
	[BuiltInOp("def")]
	public class PSDefOp : PSOp
	{
		public override void Exec(PSContext context)
		{
			// Operands come off in reverse: for /x 5 def the value 5 is popped first, then the key
			// /x.
			PSObject val = context.Pop();
			PSObject key = context.Pop();
			context.CurrentDictionary.Push(val, key);
		}
	}
	#endregion
	#region PSRepeat
	
	[BuiltInOp("repeat")]
	public class PSRepeat : PSOp
	{
		public override void Exec(PSContext context)
		{
			// The PostScript order is count proc repeat, so the procedure is on top.
			PSProc proc = context.PopP();
			int times = context.PopINN();
			for(int i = 0; i < times; i++)
			{
				context.Exec(proc);
				if (context.DidExit)
				{
					return;
				}
			}
		}
	}
	
	#endregion
	#region PSFOR
	[BuiltInOp("for")]
	public class PSForOp : PSOp
	{
		public override void Exec(PSContext context)
		{
			PSProc proc = context.PopP();
			// Popped as limit, increment, initial, the reverse of the init incr lim proc for
			// order.
			double lim = context.PopD();
			double incr = context.PopD();
			double init = context.PopD(); 
			// A zero increment with the limit not below the start would never end, so it throws.
			// With lim below init, the loops below simply never run.
			if (incr == 0 && lim >= init)
			{
				if (incr < 0)
				{
					throw new PsxmlException(string.Format("\"for (double d = {0}; d >= {1}; d += {2})\" will not finish!", init, lim, incr));
				}
				else
				{
					throw new PsxmlException(string.Format("\"for (double d = {0}; d <= {1}; d += {2})\" will not finish!", init, lim, incr));
				}
			}
            // Negative steps count down while d >= lim; other steps count up while d <= lim. For 1
            // 2 5 {...} for, the body sees 1, 3 and 5.
            if (incr < 0)
			{
				//walk down from init to lim.
				for (double d = init; d >= lim; d += incr)
				{
					context.Push(d);
					context.Exec(proc);
					if (context.DidExit)
					{
						return;
					}
				}
			}
			else
			{
				for (double d =init; d <= lim; d+=incr)
				{
					context.Push(d);
					context.Exec(proc);
					if (context.DidExit)
					{
						return;
					}
				}
			}
		}
	}
	#endregion
	#region PSIfOp
	[BuiltInOp("if")]
	public class PSIf : PSOp
	{
		public override void Exec(PSContext context)
		{
			PSProc proc = context.PopP();
			bool condition = context.PopB();
			if (condition)
			{
				context.PushExec(proc);
			}
		}
	}
	#endregion
	#region PSIfElseOp
	[BuiltInOp("ifelse")]
	public class PSIfElse : PSOp
	{
		public override void Exec(PSContext context)
		{
			PSProc procB = context.PopP();
			PSProc procA = context.PopP();
			bool condition = context.PopB();
			if (condition)
			{
				context.PushExec(procA);
			}
			else
			{
				context.PushExec(procB);
			}
		}
	}
	#endregion
	#region PSConvertToExec
	[BuiltInOp("cvx")]
	public class PSConvertToExec : PSOp
	{
		public override void Exec(PSContext context)
		{
			PSObject obj = context.Pop();
			if (obj is PSObjectArray)
			{
				PSObjectArray objArray = obj as PSObjectArray;
				// An array becomes a PSDefProc over the same Objects, and a PSPushProc is
				// unwrapped to the procedure it holds. Types not listed are pushed unchanged.
				obj = new PSDefProc(objArray.Objects);
			}
			else if (obj is PSPushProc)
			{
				PSPushProc pushProc= obj as PSPushProc;
				obj = pushProc.Value;
			}
			else if (obj is PSString)
			{
				obj.IsExecutable = true;
			}
			else if (obj is PSName)
			{
				PSName name= obj as PSName;
				obj = new PSName(name.Value);
			}
			else if (obj is PSFile)
			{
				PSFile file = obj as PSFile;
				file.IsExecutable = true;
			}
			context.Push(obj);
		}
	}

	#endregion
}
