#region Using directives
// System namespaces
using System;
using System.IO;
#endregion

namespace Quaneren.IO.PostScript
{
	#region PSStopOp
	/// <summary>
	/// stop unwinds by exception; an enclosing stopped catches it because PsxmlStopException
	/// derives from PsxmlException.
	/// </summary>
	[BuiltInOp("stop")]
	public class PSStop : PSOp
	{
		public override void Exec(PSContext context)
		{
			throw new PsxmlStopException();
		}
	}
	#endregion
	#region PSStopped
	[BuiltInOp("stopped")]
	public class PSStopped : PSOp
	{
		public override void Exec(PSContext context)
		{
			bool bStop = false;
			PSObject obj = context.Pop();
			try
			{
				// The operand runs synchronously here rather than being scheduled on the execution
				// stack. Any PsxmlException raised inside, stop included, becomes true; normal
				// completion pushes false.
				context.Exec(obj);
			}
			catch(PsxmlException ex)
			{
				ImportLog.WriteLine("Stopped On Exception: " + ex.Message);
				bStop = true;
			}
			context.Push(new PSBool(bStop));
		}
	}
	#endregion
	#region PSXcheck
	[BuiltInOp("xcheck")]
	public class PSXCheckOp : PSOp
	{
		public override void Exec(PSContext context)
		{
			PSObject obj = context.Pop();
			context.Push(new PSBool(obj.IsExecutable));
		}
	}
	#endregion
	#region PSExecOp
	[BuiltInOp("exec")]
	public class PSExecOp : PSOp
	{
		public override void Exec(PSContext context)
		{
			PSObject obj = context.Pop();
			// A literal name is pushed back unchanged. Every other object, executable names
			// included, is scheduled on the execution stack to run after this operator returns.
			if (obj is PSName)
			{
				PSName name = obj as PSName;
				if (!name.IsExecutable)
				{
					context.Push(obj);
				}
				else
				{
					context.PushExec(obj);
				}
			}
			else
			{
				context.PushExec(obj);
			}
		}
	}
	#endregion
	#region PSConvertName
	[BuiltInOp("cvn")]
	public class PSConvertToNameOp : PSOp
	{
		public override void Exec(PSContext context)
		{
			PSString str = context.PopS();
			PSName name = new PSName(str.StringValue);
			// The new name keeps the string's executable flag, so an executable string yields an
			// executable name.
			name.IsExecutable = str.IsExecutable;
			context.Push(name);
		}
	}
	#endregion
	#region PSRCheckOp
	[BuiltInOp("rcheck")]
	public class PSReadOnlyCheckOp : PSOp
	{
		public override void Exec(PSContext context)
		{
			PSObject obj = context.Pop();
			context.Push(obj.IsReadOnly);
		}
	}
	#endregion
	#region PSReadOnly
	[BuiltInOp("readonly")]
	public class PSReadOnlyOp : PSOp
	{
		public override void Exec(PSContext context)
		{
			PSObject obj = context.Pop();
			obj.IsReadOnly = true;
			context.Push(obj);
		}
	}
	#endregion
	#region PSRealTime
	[BuiltInOp("realtime")]
	public class PSRealTimeOp : PSOp
	{
		public override void Exec(PSContext context)
		{
			// Environment.TickCount counts milliseconds since system start and wraps after about
			// 24.9 days.
			context.Push(System.Environment.TickCount);
		}
	}
	#endregion
	#region PSTokenOp
	[BuiltInOp("token")]
	public class PSTokenOp : PSOp
	{
		public override void Exec(PSContext context)
		{
			PSObject obj = context.Pop();
			
			// For a string, one object is scanned. On success the unread remainder, the object and
			// true are pushed; a null result or a PsxmlException pushes only false.
			if(obj is PSString)
			{
			    PSString psStr = obj	as PSString;
				StringReader reader = new StringReader(psStr.StringValue);
				PSScanner scanner = new PSScanner(context, reader);
				PSObject newObj = null;
				try
				{
					newObj = scanner.GetNextObject();
				}
				catch(PsxmlException ex)
				{
					ImportLog.WriteLine(ex.Message);
				}
				if (newObj == null)
				{
					context.Push(false);
				}
				else
				{
					// A scanned procedure arrives wrapped in PSPushProc and is unwrapped so that
					// the procedure itself is pushed.
					if (newObj is PSPushProc)
					{
						newObj = (newObj as PSPushProc).Value;
					}
					// The StringReader's position after scanning marks where the remainder begins.
					string strRest = reader.ReadToEnd();
					context.Push(new PSString(strRest));
					context.Push(newObj);
					context.Push(true);
				}
			}
			else if (obj is PSFile)
			{
				// A file yields the object and then true, or just false, with no remainder pushed.
				// Operands of any other type push false.
				PSObject newObj = new PSScanner(context, obj as PSFile).GetNextObject();
				if (newObj != null)
				{
					context.Push(newObj is PSPushProc ? (newObj as PSPushProc).Value : newObj);
				}
				context.Push(newObj != null);
			}
			else
			{
				context.Push(false);
			}
		}
	}
	#endregion
	#region PSTypeOp
	[BuiltInOp("type")]
	public class PSTypeOp : PSOp
	{
		public override void Exec(PSContext context)
		{
			PSObject obj = context.Pop();
			// The name comes from GetPSTypeName, for example operatortype for any PSOp.
			context.Push(new PSName(obj.GetPSTypeName));
		}
	}
	#endregion
}
