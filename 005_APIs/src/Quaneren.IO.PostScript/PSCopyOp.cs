/*
 * Implements copy for its four operand forms. An integer n duplicates the top n stack entries; a
 * string, array or dictionary on top receives the contents of the same-type operand beneath it.
 * Elements go through PSObject.Copy, which returns the same reference unless a type overrides it.
 */
#region Using directives


#endregion

namespace Quaneren.IO.PostScript
{
	[BuiltInOp("copy")]
	public class PSCopyOp : PSStackOp
	{
		public override void Exec(PSContext context)
		{
			PSObject objA = context.Pop();
			PSInt iA = objA as PSInt;
			if (iA != null)
			{
				// The integer is pushed back so that ExecCopyN can pop it itself through PopINN.
				context.Push(iA);
				ExecCopyN(context);
				return;
			}
			PSString strA = objA as PSString;
			if (strA != null)
			{
				PSString strB = context.PopS();
				ExecCopySub(context, strB, strA);
			}
			PSObjectArray arrayA = objA as PSObjectArray;
			if (arrayA != null)
			{
				PSObjectArray arrayB = context.PopA();
				ExecCopySub(context, arrayB, arrayA);
			}
			PSDictionary dictA = objA as PSDictionary;
			if (dictA != null)
			{
				PSDictionary dictB = context.PopDict();
				ExecCopySub(context, dictB, dictA);
			}
			else if (strA == null && arrayA == null)
			{
				throw new PsxmlException("Expected int|string|array|dict, Got \"" + objA.ToString() + "\"");
			}
		}

		void ExecCopySub(PSContext context, PSString strA, PSString strB)
		{
			// Here strA is the source, the deeper operand, and strB is the destination. For
			// example, (ab) (xyz) copy writes into the destination to give abz and pushes a
			// substring over its first two characters.
			if (strB.Length < strA.Length)
			{
				throw new PsxmlException("The second string must be at least as long as the first.");
			}
			
			for(int i = 0; i < strA.Length; i++)
			{
				strB[i] = strA[i];
			}
			context.Push(new PSSubString(strB, 0, strA.Length));
		}
		
		void ExecCopySub(PSContext context, PSObjectArray arrayA, PSObjectArray arrayB)
		{
			if (arrayB.Length < arrayA.Length)
			{
				throw new PsxmlException("The second array must be at least as long as the first.");
			}
			// The pushed result is a new array holding the copied elements, not a view onto
			// arrayB.
			PSObject[] tempObjs = new PSObject[arrayA.Length];
			for(int i = 0; i < arrayA.Length; i++)
			{
				arrayB[i] = tempObjs[i] = arrayA[i].Copy();
			}
			PSObjectArray tempArray = new PSObjectArray();
			tempArray.Objects = tempObjs;
			context.Push(tempArray);
		}

		void ExecCopySub(PSContext context, PSDictionary dictA, PSDictionary dictB)
		{
			// Entries of the deeper dictionary are added to the top one, which is then pushed.
			foreach(System.Collections.DictionaryEntry de in dictA.List)
			{
				dictB.Push(de.Value as PSObject, PSDictionary.KeyObject(de.Key));
			}
			context.Push(dictB);
		}

		void ExecCopyN(PSContext context)
		{
			int n = context.PopINN();
			if (n == 0) return;
			// For a b 2 copy, this pops a and b, pushes them back, then pushes their copies,
			// leaving a b a b. An n of 0 pushes nothing.
			PSObject[] objs = context.Pop(n);
			context.Push(objs);
			for(int i = 0; i < n; i++)
			{
				objs[i] = objs[i].Copy();
			}
			context.Push(objs);
		}
	}
}
