/*
 * Defines the boolean and bitwise operators not, true, false and bitshift, plus a shared
 * two-operand base class from which and, or and xor derive. Each operator pops its operands from
 * the context stack and pushes a new PSBool or PSInt. The base class pops two objects, checks
 * whether both are bools or both are ints, and dispatches to ExecBool or ExecInt. Mixed or other
 * operand types raise a PsxmlException that names the operator through OpName.
 */
using System;

namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Summary description for PSNot.
    /// </summary>
    [BuiltInOp("not")]
    public class PSNot : PSOp
    {
        public override void Exec(PSContext context)
        {
            // not accepts either a bool (logical negation) or an int (bitwise complement, so 5
            // becomes -6 and 0 becomes -1); anything else throws.
            PSObject obj = context.Pop();

            PSBool bo = obj as PSBool;
            if (bo != null)
            {
                context.Push(new PSBool(!bo.Value));
                return;
            }

            PSInt num = obj as PSInt;
            if (num != null)
            {
                context.Push(new PSInt(~num.Value));
                return;
            }

            throw new PsxmlException(String.Format("Operator \"not\" not defined for object {0}", obj));
        }
    }

    /// <summary>
    /// Summary description for PSTrue.
    /// </summary>
    [BuiltInOp("true")]
    public class PSTrue : PSOp
    {
        public override void Exec(PSContext context)
        {
            context.Push(new PSBool(true));
        }
    }

    /// <summary>
    /// Summary description for PSFalse.
    /// </summary>
    [BuiltInOp("false")]
    public class PSFalse : PSOp
    {
        public override void Exec(PSContext context)
        {
            context.Push(new PSBool(false));
        }
    }

    /// <summary>
    /// Summary description for PSBitShift.
    /// </summary>
    [BuiltInOp("bitshift")]
    public class PSBitShift : PSOp
    {
        public override void Exec(PSContext context)
        {
            // The top of the stack is the shift count and the value sits beneath it; a positive
            // count shifts left and a negative count shifts right.
            int shift = context.PopI();
            int num = context.PopI();

            if (shift > 0)
            {
                // C# masks int shift counts to five bits, so counts of 32 or more are pinned to 0
                // here rather than wrapping; 1 with a count of 3 gives 8.
                context.Push(new PSInt(shift < 32 ? num << shift : 0));
            }
            else if (shift < 0)
            {
                // On int, >> is an arithmetic shift, so -8 shifted by -1 gives -4. Counts of -32
                // or below push 0.
                context.Push(new PSInt(shift > -32 ? num >> Math.Abs(shift) : 0));
            }
            else
                context.Push(new PSInt(num)); // if zero, simply push old value back on stack
        }
    }

    /// <summary>
    /// Base for operators defined on two bools or two ints.
    /// </summary>
    public abstract class PSBitAndBoolOp : PSOp
    {
        /// <summary>
        /// Supplies the operator name for the exception text when the operand types don't match.
        /// </summary>
        protected abstract string OpName { get; }

        protected abstract void ExecBool(PSContext context, PSBool bA, PSBool bB);
        protected abstract void ExecInt(PSContext context, PSInt intA, PSInt intB);

        public override void Exec(PSContext context)
        {
            // A is the top of the stack and B the object beneath it. The locals swap so that boolA
            // and intA hold the deeper, first-pushed operand, which keeps left-to-right order for
            // ExecBool and ExecInt.
            PSObject A = context.Pop();
            PSObject B = context.Pop();

            // If both are bools
            PSBool boolA = B as PSBool;
            PSBool boolB = A as PSBool;
            if (boolA != null && boolB != null)
            {
                ExecBool(context, boolA, boolB);
                return;
            }

            // if both are ints
            PSInt intA = B as PSInt;
            PSInt intB = A as PSInt;
            if (intA != null && intB != null)
            {
                ExecInt(context, intA, intB);
                return;
            }

            // A bool paired with an int, or any operand that is neither a PSBool nor a PSInt, ends
            // up here.
            throw new PsxmlException(String.Format("Operator \"{0}\" not defined for objects {1} and {2}", OpName, B, A));
        }
    }

    /// <summary>
    /// Summary description for PSAnd.
    /// </summary>
    [BuiltInOp("and")]
    public class PSAnd : PSBitAndBoolOp
    {
        protected override string OpName
        {
            get { return "and"; }
        }

        protected override void ExecInt(PSContext context, PSInt intA, PSInt intB)
        {
            // Bitwise on ints, so 12 and 10 gives 8.
            context.Push(new PSInt(intA.Value & intB.Value));
        }

        protected override void ExecBool(PSContext context, PSBool bA, PSBool bB)
        {
            context.Push(new PSBool(bA.Value && bB.Value));
        }
    }

    /// <summary>
    /// Summary description for PSOr.
    /// </summary>
    [BuiltInOp("or")]
    public class PSOr : PSBitAndBoolOp
    {
        protected override string OpName
        {
            get { return "or"; }
        }

        protected override void ExecInt(PSContext context, PSInt intA, PSInt intB)
        {
            // Bitwise on ints, so 12 or 10 gives 14.
            context.Push(new PSInt(intA.Value | intB.Value));
        }

        protected override void ExecBool(PSContext context, PSBool bA, PSBool bB)
        {
            context.Push(new PSBool(bA.Value || bB.Value));
        }
    }

    /// <summary>
    /// Summary description for PSXOr.
    /// </summary>
    [BuiltInOp("xor")]
    public class PSXOr : PSBitAndBoolOp
    {
        protected override string OpName
        {
            get { return "xor"; }
        }

        protected override void ExecInt(PSContext context, PSInt intA, PSInt intB)
        {
            // Bitwise on ints, so 12 xor 10 gives 6.
            context.Push(new PSInt(intA.Value ^ intB.Value));
        }

        protected override void ExecBool(PSContext context, PSBool bA, PSBool bB)
        {
            // On bools, ^ is true when exactly one operand is true.
            context.Push(new PSBool(bA.Value ^ bB.Value));
        }
    }
}
