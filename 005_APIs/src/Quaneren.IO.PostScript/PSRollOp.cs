/*
 * Implements roll. It pops the shift amount, then the count of top objects to rotate, and leaves
 * the rotation itself to PSContext.Roll.
 */
#region Using directives

#endregion

namespace Quaneren.IO.PostScript
{
	[BuiltInOp("roll")]
	public class PSRollOp : PSStackOp
	{
		public override void Exec(PSContext context)
		{
			int nShift = context.PopI();
			int nToShift = context.PopI();
			// A zero or negative count throws before Roll is called.
			if (nToShift <= 0)
			{
				throw new PsxmlException(string.Format("Expected Positive Integer, Got {0}", nToShift));
			}
			
			context.Roll(nToShift, nShift);
		}
	}
}
