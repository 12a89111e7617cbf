/*
 * Implements bind. It pops a procedure, unwraps it to its defined body, and replaces each
 * executable name that currently resolves to an operator with that operator object, descending
 * into nested procedures. The bound procedure is then pushed back.
 */
#region Using directives


#endregion

namespace Quaneren.IO.PostScript
{
	[BuiltInOp("bind")]
	public class PSBindOp : PSOp
	{
		/// <summary>
		/// Peels off any number of PSPushProc wrappers; if anything other than a PSDefProc is
		/// underneath, it throws.
		/// </summary>
		PSDefProc GetDefProc(PSProc proc)
		{
			PSDefProc def = null;
			while(proc is PSPushProc)
			{
				PSPushProc pushProc = proc as PSPushProc;
				proc = pushProc.Value;
			}
			def = proc as PSDefProc;
			if (def == null)
			{
				throw new PsxmlException("Expected defined procedure, Got " + proc.ToString());
			}
			return def;
		}

		PSProc GetNextLevel(PSProc proc)
		{
			if (proc is PSPushProc)
			{
				PSPushProc pushProc = proc as PSPushProc;
				proc = pushProc.Value;
			}
			return proc;
		}

		void Bind(PSContext context, PSDefProc def)
		{
			PSObject[] objs = def.Objects;
			for(int i = 0; i < objs.Length; i++)
			{
				PSName name = objs[i] as PSName;
				if (name != null)
				{
					if (name.IsExecutable)
					{
						// Literal names, and executable names whose lookup gives something other
						// than a PSOp, are left as names so they are still looked up at run time.
						PSOp op = context.Lookup(name.Value) as PSOp;
						if (op != null)
						{
							objs[i] = op;
						}
					}
				}
				else if (objs[i] is PSProc)
				{
					PSDefProc subDef = GetDefProc(objs[i] as PSProc);
					Bind(context, subDef);
				}
			}
			def.Objects = objs;
		}

		public override void Exec(PSContext context)
		{
			PSProc proc = context.PopP();
			PSDefProc def = GetDefProc(proc);
			Bind(context, def);
			context.Push(def);
		}
	}
}
