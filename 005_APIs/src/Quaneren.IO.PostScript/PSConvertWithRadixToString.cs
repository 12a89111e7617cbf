/*
 * Implements cvr and cvrs. cvr accepts a string, integer or real and pushes a real-typed result;
 * any other operand type throws.
 */
#region Using directives

using System;
using System.Xml.Serialization;

#endregion

namespace Quaneren.IO.PostScript
{
	[BuiltInOp("cvr")]
	public class PSConvertToReal : PSOp
	{
		public override void Exec(PSContext context)
		{
			PSObject obj = context.Pop();
			if (obj is PSString)
			{
				PSString psStr = obj as PSString;
				// The parsed value is pushed as Parse returns it; a null result means the text did
				// not parse as a number.
				obj = PSNumber.Parse(psStr.StringValue);
				if (obj == null)
				{
					throw new PsxmlException("String Would not convert");
				}
			}
			else if (obj is PSInt)
			{
				PSInt psInt = obj as PSInt;
				// An integer is widened, so PSInt 3 becomes PSDouble 3.0.
				obj = new PSDouble(psInt.Value);
			}
			else if (!(obj is PSDouble))
			{
				throw new PsxmlException("Expected string|int|real, Got \"" + obj.ToString() + "\"");
			}
			context.Push(obj);
		}
	}

	[BuiltInOp("cvrs")]
	public class PSConvertWithRadixToString : PSOp
	{
		public override void Exec(PSContext context)
		{
			PSString str = context.PopS();
			context.PopINN();
			PSNumber num = context.PopN();
			ImportLog.WriteLine("cvrs is Not implemented!");
			str.StringValue = num.ToString();
			context.Push(str);
		}
	}
}
