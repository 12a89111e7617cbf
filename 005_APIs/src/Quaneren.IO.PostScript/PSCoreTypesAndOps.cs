/*
 * Implements the core PostScript object types (names, marks, null, booleans, graphics states and
 * dictionaries), built-in operators for control flow, matrices and string search, and the abstract
 * PSGraphics drawing surface. Each operator class shown carries a BuiltInOp attribute with its
 * PostScript name. It does its work in Exec by popping operands from the PSContext stack, last
 * operand first, and pushing results. Several matrix operators take an optional matrix operand;
 * when the top operand is a number instead, they change the current matrix of
 * context.CurrentGraphics in place. PSGraphics turns user-space coordinates into device space
 * through CurrentMatrix and passes them to abstract methods ending in D that subclasses implement.
 */
namespace Quaneren.IO.PostScript
{
    using System;
    using System.IO.Compression;
    using System.Diagnostics;
    using System.Collections;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Drawing.Drawing2D;
    using System.Collections.Generic;

    /// <summary>
    /// PSName
    /// </summary>
    public class PSName : PSObject
    {
        /// <summary>
        /// A name's execution mode comes from its leading slashes: none gives Name, one gives
        /// Literal, and two give Immediate.
        /// </summary>
        private enum ExecType { Name = 0, Literal, Immediate };
        /// <summary>
        /// Set only through Value or IsExecutable; ToString and Exec both switch on it.
        /// </summary>
        private ExecType _et = ExecType.Name;

        /// <summary>
        /// Immediately evaluated names (//name) are resolved at creation: the two slashes are
        /// stripped and whatever the context holds for the rest is returned in place of a name
        /// object. All other strings become a PSName. Example: "//add" returns
        /// context.Lookup("add"), while "/add" returns a literal PSName.
        /// </summary>
        static public PSObject CreateFromName(String str, PSContext context)
        {
            if (GetExecType(str) == ExecType.Immediate)
            {
                return context.Lookup(str.Substring(2));
            }
            else return new PSName(str);
        }

        /// <summary>
        /// Holds the name without its slash prefix; the prefix survives only as the mode in _et.
        /// </summary>
        private String _strValue = "";
        public PSName(String str)
        {
            Value = str;
        }

        public override string GetPSTypeName { get { return "nametype"; } }

        /// <summary>
        /// Rebuilds the source spelling by putting the prefix back, so "/foo", stored as foo with
        /// Literal, prints as /foo.
        /// </summary>
        public override String ToString()
        {
            switch (_et)
            {
                default: return _strValue;
                case ExecType.Name: return _strValue;
                case ExecType.Literal: return "/" + _strValue;
                case ExecType.Immediate: return "//" + _strValue;
            }
        }

        public override void Dump()
        {
            ImportLog.Write(this.ToString());
        }

        /// <summary>
        /// Copying goes through ToString so that the prefix is parsed again and the copy keeps the
        /// same mode.
        /// </summary>
        public override PSObject Copy() { return new PSName(String.Copy(ToString())); }

        /// <summary>
        /// Executable names are looked up and the found object is handed to the exec stack rather
        /// than run here. Literal names push themselves onto the operand stack. An immediate name
        /// that reaches execution raises an error.
        /// </summary>
        public override void Exec(PSContext context)
        {
            switch (_et)
            {
                default:
                    return;

                case ExecType.Name:
                    {
                        PSObject obj = context.Lookup(_strValue);
                        if (obj == null) throw new PsxmlException("Unknown command: " + _strValue);
                        context.PushExec(obj);
                    }
                    break;

                case ExecType.Literal:
                    context.Push(this);
                    break;

                case ExecType.Immediate:
                    throw new PsxmlException("Immediate name not supported: " + _strValue);
            }
        }


        /// <summary>
        /// Setting the value also sets the mode, so one assignment both classifies the name and
        /// strips its prefix. Examples: "//x" gives x with Immediate, "/" gives an empty name with
        /// Literal, and "" gives an empty executable name.
        /// </summary>
        public String Value
        {
            set
            {
                _et = GetExecType(value);

                switch (_et)
                {
                    default:
                        break;

                    case ExecType.Name:
                        _strValue = value;
                        break;

                    case ExecType.Literal:
                        _strValue = value.Substring(1);
                        break;

                    case ExecType.Immediate:
                        _strValue = value.Substring(2);
                        break;
                }
            }
            get { return _strValue; }
        }

        /// <summary>
        /// Switching executability only moves between Name and Literal; an immediate name set to
        /// false becomes Literal, and set to true becomes Name.
        /// </summary>
        public override Boolean IsExecutable { set { _et = (value) ? ExecType.Name : ExecType.Literal; } get { return (_et == ExecType.Name); } }
        public Boolean IsImmediate { get { return (_et == ExecType.Immediate); } }

        /// <summary>
        /// Checks at most the first two characters; only a slash in first position makes the name
        /// non-executable.
        /// </summary>
        private static ExecType GetExecType(String str)
        {
            if (str.Length > 0 && str[0] == '/')
            {
                if (str.Length > 1 && str[1] == '/') return ExecType.Immediate;
                return ExecType.Literal;
            }
            return ExecType.Name;
        }
    }

    /// <summary>
    /// PSMark
    /// </summary>
    [BuiltInOp("mark")]
    public class PSMark : PSObject
    {
        public override string GetPSTypeName { get { return "marktype"; } }

        public override void Dump()
        {
            ImportLog.Write("mark");
        }

    }

    /// <summary>
    /// PSNull
    /// </summary>
    public class PSNull : PSObject
    {
        /// <summary>
        /// The constructor is private, so no other code can create a PSNull and the shared Null
        /// instance can be compared by reference.
        /// </summary>
        private PSNull() { }

        public static PSNull Null = new PSNull();

        public override string GetPSTypeName { get { return "nulltype"; } }

        public override void Dump()
        {
            ImportLog.Write("null");
        }
    }

    /// <summary>
    /// PSBool
    /// </summary>
    public class PSBool : PSObject
    {
        private bool _bValue = false;
        public PSBool(bool b)
        {
            _bValue = b;
        }

        public override string GetPSTypeName { get { return "booleantype"; } }

        public override string ToString()
        {
            return ((_bValue) ? "true" : "false");
        }

        /// <summary>
        /// Copy builds a new object, so changing Value on the copy leaves the original alone.
        /// </summary>
        public override PSObject Copy()
        {
            return new PSBool(this.Value);
        }

        public bool Value
        {
            get { return _bValue; }
            set { _bValue = value; }
        }

        public override void Dump()
        {
            ImportLog.Write(Value.ToString());
        }
    }

    

    /// <summary>
    /// PsxmlExitException
    /// </summary>
    internal class PsxmlExitException : PsxmlException
    {
        /// <summary>
        /// Thrown by the exit operator to unwind the current execution; whatever catches
        /// PsxmlExitException decides where execution resumes.
        /// </summary>
        public PsxmlExitException() : base("exit encountered")
        {
        }

    }

    /// <summary>
    /// PsxmlQuitException
    /// </summary>
    internal class PsxmlQuitException : PsxmlException
    {
        /// <summary>
        /// Thrown by the quit operator; its own type lets callers tell it apart from exit and from
        /// other PsxmlException errors.
        /// </summary>
        public PsxmlQuitException() : base("quit encountered")
        {
        }
    }

    [BuiltInOp("exit")]
    public class PSExitOp : PSOp
    {
        public override void Exec(PSContext context)
        {
            throw new PsxmlExitException();
        }
    }

    [BuiltInOp("quit")]
    public class PSQuitOp : PSOp
    {
        public override void Exec(PSContext context)
        {
            throw new PsxmlQuitException();
        }

    }

    [BuiltInOp("execstack")]
    public class PSExecStackOp : PSOp
    {
        /// <summary>
        /// Fills the array operand with the exec stack contents and pushes a sub-array of exactly
        /// that length starting at index 0. Example: with three entries on the exec stack and a
        /// ten-element array operand, the result spans elements 0 to 2 of that array.
        /// </summary>
        public override void Exec(PSContext context)
        {
            ArrayList als = context.ExecStackArray;
            PSObjectArray out_arr = context.PopA();
            PSSubArray sub_arr = new PSSubArray(out_arr, 0, als.Count);
            for (int i = 0; i < als.Count; i++)
            {
                sub_arr[i] = als[i] as PSObject;
            }
            context.Push(sub_arr);
        }
    }

    [BuiltInOp("loop")]
    public class PSLoop : PSOp
    {
        public override void Exec(PSContext context)
        {
            // The body runs at least once, since the test follows the call, and repeats until the
            // context reports that exit was reached.
            PSProc proc = context.PopP();
            do
            {
                context.Exec(proc);
            } while (context.DidExit == false);
        }
    }

    [BuiltInOp("matrix")]
    public class PSMatrixOp : PSOp
    {
        public override void Exec(PSContext context)
        {
            context.Push(new PSMatrix());
        }
    }

    [BuiltInOp("initmatrix")]
    public class PSInitMatrixOp : PSOp
    {
        public override void Exec(PSContext context)
        {
            // Resets the current matrix by assigning the object that DefaultMatrix returns.
            context.CurrentGraphics.CurrentMatrix = context.CurrentGraphics.DefaultMatrix;
        }
    }

    [BuiltInOp("identmatrix")]
    public class PSIdentMatrixOp : PSOp
    {
        public override void Exec(PSContext context)
        {
            // Reinitialises the operand matrix through Init and pushes the same object back as the
            // result.
            PSMatrix psm = context.PopMatrix();
            psm.Init();
            context.Push(psm);
        }
    }

    [BuiltInOp("defaultmatrix")]
    public class PSDefaultMatrixOp : PSOp
    {
        public override void Exec(PSContext context)
        {
            PSMatrix psm = context.PopMatrix();
            // Fills the caller-supplied matrix from the default matrix through Set and returns
            // that same operand.
            psm.Set(context.CurrentGraphics.DefaultMatrix);
            context.Push(psm);
        }
    }

    [BuiltInOp("currentmatrix")]
    public class PSCurrentMatrixOp : PSOp
    {
        public override void Exec(PSContext context)
        {
            PSMatrix psm = context.PopMatrix();
            // Same pattern as defaultmatrix, but the values come from the current matrix.
            psm.Set(context.CurrentGraphics.CurrentMatrix);
            context.Push(psm);
        }
    }

    [BuiltInOp("setmatrix")]
    public class PSSetMatrixOp : PSOp
    {
        public override void Exec(PSContext context)
        {
            // Writes the operand's values into the existing current matrix through Set rather than
            // replacing the current matrix object.
            PSMatrix psm = context.PopMatrix();
            context.CurrentGraphics.CurrentMatrix.Set(psm);
        }
    }

    [BuiltInOp("translate")]
    public class PSTranslateOp : PSOp
    {
        /// <summary>
        /// The optional trailing matrix operand is detected by peeking. The top object is popped;
        /// if it is a number, it is pushed back and the current matrix is changed in place. If it
        /// is a matrix, that matrix is changed and pushed back as the result. Example: "10 20
        /// translate" pops 20, pushes it back, then reads dy = 20 and dx = 10.
        /// </summary>
        public override void Exec(PSContext context)
        {
            PSMatrix psm = null;

            PSObject obj = context.Pop();
            // b_push records whether the changed matrix must be returned on the stack.
            Boolean b_push = (obj is PSMatrix);
            if (b_push) psm = obj as PSMatrix;
            else if (obj is PSNumber)
            {
                context.Push(obj);
                psm = context.CurrentGraphics.CurrentMatrix;
            }
            else
            {
                throw new PsxmlException(String.Format("Expected matrix | number, Got: \"{0}\"!", obj.ToString()));
            }
            // dy is popped before dx because the x value was pushed first.
            double dy = context.PopD();
            double dx = context.PopD();
            Point2d pt = new Point2d(dx, dy);

            psm.Transform.Translate(pt);
            if (b_push)
            {
                context.Push(psm);
            }
        }
    }

    [BuiltInOp("scale")]
    public class PSScaleOp : PSOp
    {
        public override void Exec(PSContext context)
        {
            PSMatrix psm = null;

            PSObject obj = context.Pop();
            Boolean b_push = (obj is PSMatrix);
            if (b_push) psm = obj as PSMatrix;
            else if (obj is PSNumber)
            {
                context.Push(obj);
                psm = context.CurrentGraphics.CurrentMatrix;
            }
            else
            {
                throw new PsxmlException(String.Format("Expected matrix | number, Got: \"{0}\"!", obj.ToString()));
            }
            double dy = context.PopD();
            double dx = context.PopD();
            Point2d pt = new Point2d(dx, dy);

            psm.Transform.Scale(pt);
            if (b_push)
            {
                context.Push(psm);
            }
        }
    }

    [BuiltInOp("rotate")]
    public class PSRotateOp : PSOp
    {
        public override void Exec(PSContext context)
        {
            PSMatrix psm = null;

            PSObject obj = context.Pop();
            Boolean b_push = (obj is PSMatrix);
            if (b_push) psm = obj as PSMatrix;
            else if (obj is PSNumber)
            {
                context.Push(obj);
                psm = context.CurrentGraphics.CurrentMatrix;
            }
            else
            {
                throw new PsxmlException(String.Format("Expected matrix | number, Got: \"{0}\"!", obj.ToString()));
            }
            double da = context.PopD();

            // Converts PostScript degrees to radians: 90 becomes about 1.5708.
            da = (da * Math.PI) / 180.0;
            psm.Transform.Rotate(da);
            if (b_push)
            {
                context.Push(psm);
            }
        }
    }

    [BuiltInOp("concat")]
    public class PSConcatOp : PSOp
    {
        public override void Exec(PSContext context)
        {
            // The operand's data is pushed onto the current matrix's transform stack, and
            // PostMultiply combines it with the current matrix, which stays the same object.
            PSMatrix psm = context.PopMatrix();
            PSMatrix cur = context.CurrentGraphics.CurrentMatrix;
            cur.Transform.PushMatrix(psm.Transform.Data);
            cur.Transform.PostMultiply();
        }
    }

    [BuiltInOp("concatmatrix")]
    public class PSConcatMatrixOp : PSOp
    {
        public override void Exec(PSContext context)
        {
            // Operands arrive as m1 m2 m3, so they are popped in reverse. m2 and then m1 are
            // pushed onto m3's transform stack, PostMultiply combines them, and m3 is returned.
            PSMatrix m3 = context.PopMatrix();
            PSMatrix m2 = context.PopMatrix();
            PSMatrix m1 = context.PopMatrix();

            m3.Transform.PushMatrix(m2.Transform.Data);
            m3.Transform.PushMatrix(m1.Transform.Data);
            m3.Transform.PostMultiply();
            context.Push(m3);
        }
    }

    [BuiltInOp("transform")]
    public class PSTransformOp : PSOp
    {
        public override void Exec(PSContext context)
        {
            PSMatrix psm = null;
            PSObject obj = context.Pop();
            if (obj is PSMatrix) psm = obj as PSMatrix;
            else if (obj is PSNumber)
            {
                context.Push(obj);
                psm = context.CurrentGraphics.CurrentMatrix;
            }
            else
            {
                throw new PsxmlException(String.Format("Expected matrix | number, Got: \"{0}\"!", obj.ToString()));
            }
            double dy = context.PopD();
            double dx = context.PopD();
            // Results are pushed x first, so they come back in the same order the operands were
            // given.
            Point2d ptD = psm.Transform.Transform(dx, dy);

            context.Push(ptD.X);
            context.Push(ptD.Y);
        }
    }

    [BuiltInOp("dtransform")]
    public class PSDistanceTransformOp : PSOp
    {
        public override void Exec(PSContext context)
        {
            PSMatrix psm = null;
            PSObject obj = context.Pop();
            if (obj is PSMatrix) psm = obj as PSMatrix;
            else if (obj is PSNumber)
            {
                context.Push(obj);
                psm = context.CurrentGraphics.CurrentMatrix;
            }
            else
            {
                throw new PsxmlException(String.Format("Expected matrix | number, Got: \"{0}\"!", obj.ToString()));
            }
            double dy = context.PopD();
            double dx = context.PopD();
            // Transforming the origin and subtracting its image removes the translation part,
            // leaving only the linear part. Example: with a pure translation by (5, 7), (3, 4)
            // maps to (8, 11) and the origin maps to (5, 7), so the result is (3, 4).
            Point2d pt00 = psm.Transform.Transform(0.0, 0.0);
            Point2d ptD = psm.Transform.Transform(dx, dy);

            context.Push(ptD.X - pt00.X);
            context.Push(ptD.Y - pt00.Y);
        }
    }

    [BuiltInOp("itransform")]
    public class PSInverseTransformOp : PSOp
    {
        public override void Exec(PSContext context)
        {
            PSMatrix psm = null;
            PSObject obj = context.Pop();
            if (obj is PSMatrix) psm = obj as PSMatrix;
            else if (obj is PSNumber)
            {
                context.Push(obj);
                psm = context.CurrentGraphics.CurrentMatrix;
            }
            else
            {
                throw new PsxmlException(String.Format("Expected matrix | number, Got: \"{0}\"!", obj.ToString()));
            }
            double dy = context.PopD();
            double dx = context.PopD();

            // A copy of the matrix's own data is pushed so that Inverse acts on it; the Pop after
            // the results are pushed balances this push.
            psm.Transform.PushMatrix(psm.Transform.Data);
            psm.Transform.Inverse();

            Point2d ptD = psm.Transform.Transform(dx, dy);

            context.Push(ptD.X);
            context.Push(ptD.Y);
            psm.Transform.Pop();
        }
    }

    [BuiltInOp("idtransform")]
    public class PSInverseDistanceTransformOp : PSOp
    {
        public override void Exec(PSContext context)
        {
            PSMatrix psm = null;
            PSObject obj = context.Pop();
            if (obj is PSMatrix) psm = obj as PSMatrix;
            else if (obj is PSNumber)
            {
                context.Push(obj);
                psm = context.CurrentGraphics.CurrentMatrix;
            }
            else
            {
                throw new PsxmlException(String.Format("Expected matrix | number, Got: \"{0}\"!", obj.ToString()));
            }
            double dy = context.PopD();
            double dx = context.PopD();

            psm.Transform.PushMatrix(psm.Transform.Data);
            psm.Transform.Inverse();

            // As in dtransform, the image of the origin under the inverse is subtracted so that
            // only the linear part applies.
            Point2d pt00 = psm.Transform.Transform(0.0, 0.0);
            Point2d ptD = psm.Transform.Transform(dx, dy);

            context.Push(ptD.X - pt00.X);
            context.Push(ptD.Y - pt00.Y);
            psm.Transform.Pop();
        }
    }

    [BuiltInOp("invertmatrix")]
    public class PSInvertMatrix : PSOp
    {
        public override void Exec(PSContext context)
        {
            // The source matrix sits below the target. Its data is pushed onto the target's
            // transform stack and inverted there, and the target is returned.
            PSMatrix psm2 = context.PopMatrix();
            PSMatrix psm1 = context.PopMatrix();

            psm2.Transform.PushMatrix(psm1.Transform.Data);
            psm2.Transform.Inverse();
            context.Push(psm2);
        }
    }

    [BuiltInOp("anchorsearch")]
    public class PSAnchorSearchOp : PSOp
    {
        /// <summary>
        /// Operands are the string then the seek string, so seek is popped first. On a prefix match
        /// the pushes are post, match and true, each a substring over the original string. Example:
        /// "abcdef" with "abc" yields def (offset 3, length 3), abc (offset 0, length 3) and true.
        /// No match pushes the original string and false.
        /// </summary>
        public override void Exec(PSContext context)
        {
            PSString strSeek = context.PopS();
            PSString strFind = context.PopS();

            if (strFind.StringValue.StartsWith(strSeek.StringValue))
            {
                context.Push(new PSSubString(strFind, strSeek.Length, strFind.Length - strSeek.Length));
                context.Push(new PSSubString(strFind, 0, strSeek.Length));
                context.Push(true);
            }
            else
            {
                context.Push(strFind);
                context.Push(false);
            }
        }
    }

    [BuiltInOp("search")]
    public class PSSearchOp : PSOp
    {
        public override void Exec(PSContext context)
        {
            PSString strSeek = context.PopS();
            PSString strFind = context.PopS();

            // Example: "hello world" with seek "o w" gives n = 4. Post then starts at 7 with
            // length 11 - 3 - 4 = 4 (orld), match is offset 4 with length 3, and pre is offset 0
            // with length 4 (hell).
            int n = strFind.StringValue.IndexOf(strSeek.StringValue);
            if (n >= 0)
            {
                context.Push(new PSSubString(strFind, strSeek.Length + n, strFind.Length - strSeek.Length - n));
                context.Push(new PSSubString(strFind, n, strSeek.Length));
                // Pre is pushed last before the flag, so from bottom to top the stack reads post,
                // match, pre, true.
                context.Push(new PSSubString(strFind, 0, n));
                context.Push(true);
            }
            else
            {
                context.Push(strFind);
                context.Push(false);
            }
        }
    }

    /// <summary>
    /// PSGState
    /// </summary>
    public class PSGState : PSObject
    {
        /// <summary>
        /// The state owns its PSMatrix and fills it from the argument through Set rather than
        /// keeping the argument object.
        /// </summary>
        private PSMatrix _tfm = new PSMatrix();

        public PSGState(PSMatrix m)
        {
            _tfm.Set(m);
        }

        public override string GetPSTypeName { get { return "gstatetype"; } }

        public virtual void Set(PSGState state)
        {
            _tfm.Set(state._tfm);
        }

        /// <summary>
        /// The setter replaces the held matrix object itself, unlike Set, which writes into the
        /// existing one.
        /// </summary>
        public PSMatrix Transform { set { _tfm = value; } get { return _tfm; } }

        public override void Dump()
        {
            ImportLog.Write("gstate");
        }
    }

    [BuiltInOp("currentgstate")]
    public class PSCurrentGStateOp : PSOp
    {
        public override void Exec(PSContext context)
        {
            // The gstate operand is filled from the current state through Set and pushed back, so
            // the caller's object is the one returned.
            PSGState state = context.PopG();
            state.Set(context.CurrentGraphics.CurrentState);
            context.Push(state);
        }
    }

    /// <summary>
    /// PSGraphics
    /// </summary>
    public abstract class PSGraphics
    {
        /// <summary>
        /// Subclasses supply the device. Methods ending in D receive points already in device
        /// space, while the public methods take user-space points and pass them through
        /// CurrentMatrix first.
        /// </summary>
        abstract public void Reset();

        abstract public PSGState CurrentState { set; get; }

        private PSMatrix _tfm;

        private Point2d _pt = Point2d.Zero;
        public Point2d CurrentPoint { set { _pt = value; } get { return _pt; } }
        /// <summary>
        /// Created on first read as a new matrix set from DefaultMatrix, so a subclass's
        /// DefaultMatrix must be usable by the time any drawing or matrix operator reads this
        /// property.
        /// </summary>
        public PSMatrix CurrentMatrix
        {
            get {
                if (_tfm == null)
                {
                    _tfm = new PSMatrix();
                    _tfm.Set(this.DefaultMatrix);
                }
                return _tfm;
            }
            set { _tfm = value; }
        }
        abstract public PSMatrix DefaultMatrix { get; }


        public virtual Point2d Transform(Point2d pt)
        {
            return this.CurrentMatrix.Transform.Transform(pt);
        }

        public virtual Point2d[] Transform(Point2d[] pts)
        {
            return this.CurrentMatrix.Transform.Transform(pts);
        }


        abstract public void MoveToD(Point2d pt);
        abstract public void LineToD(Point2d pt);
        abstract public void CurveToD(Point2d pt1, Point2d pt2, Point2d pt3);

        abstract public void ArcD(Point2d pt, double r, double ts, double te);
        abstract public void EllipseArcD(Point2d pt, Point2d pts, Point2d pte);

        abstract public void ArcND(Point2d pt, double r, double ts, double te);
        abstract public void EllipseArcND(Point2d pt, Point2d pts, Point2d pte);

        /// <summary>
        /// Arcs are given in user space and in degrees, but the device may see them rotated,
        /// flipped or unevenly scaled. The centre and both end points are therefore transformed,
        /// and the kind of output is chosen by comparing the two device radii.
        /// </summary>
        private void DoArc(Point2d pt, double r, double ts, double te, bool bNeg)
        {
            // Taken from the degree values before conversion, so that a full turn such as 0 to 360
            // is not lost when the device angles are recomputed with Atan2.
            double sweep = (te - ts) * Math.PI / 180.0; // kept, whole turns and all
            // convert angles to rads
            ts = (ts * Math.PI) / 180.0;
            te = (te * Math.PI) / 180.0;

            // get supplied center and arc start indo
            Point2d ptC = Transform(pt);
            // Each end point is built from the cosine and sine of its angle together with r,
            // offset from the centre, and then transformed.
            Point2d ptS = Transform(pt + new Point2d(Math.Cos(ts), Math.Sin(ts), r));
            Point2d ptE = Transform(pt + new Point2d(Math.Cos(te), Math.Sin(te), r));

            // do arc or ellipse
            double rs = ptC.DistanceTo(ptS);
            double re = ptC.DistanceTo(ptE);
            // Device radii that differ by more than 0.0001 mean the transform is not uniform and
            // the arc has become elliptical. The ellipse variants then get the three device points
            // instead of angles.
            if (Math.Abs(rs - re) > 0.0001)
            {
                // ellipse
                if (bNeg) EllipseArcND(ptC, ptS, ptE);
                else EllipseArcD(ptC, ptS, ptE);
            }
            else
            {
                // arc
                Point2d pt1 = ptS - ptC;
                Point2d pt2 = ptE - ptC;
                // Angles are measured again in device space because the transform may have rotated
                // the arc.
                ts = Math.Atan2(pt1.Y, pt1.X);
                te = Math.Atan2(pt2.Y, pt2.X);
                // Shifts te by whole turns so that te - ts comes as close as possible to the
                // original sweep. Example: 0 to 360 degrees gives a sweep of 2π and device angles
                // of 0 and about 0; (0 + 2π - 0) / 2π rounds to 1, so te becomes 2π and a full
                // circle remains. For 350 to 10 degrees the sweep is -340 degrees, about -5.934,
                // and Atan2 gives about -0.1745 and 0.1745. The quotient rounds to -1, so te
                // becomes about -6.109, again a sweep of -5.934.
                te += 2 * Math.PI * Math.Round((ts + sweep - te) / (2 * Math.PI));
                if (bNeg) ArcND(ptC, rs, ts, te);
                else ArcD(ptC, rs, ts, te);
            }
        }

        public virtual void Arc(Point2d pt, double r, double ts, double te)
        {
            DoArc(pt, r, ts, te, false);
        }

        /// <summary>
        /// Differs from Arc only in routing to the ND device methods.
        /// </summary>
        public virtual void ArcN(Point2d pt, double r, double ts, double te)
        {
            DoArc(pt, r, ts, te, true);
        }

        public virtual void ArcT(double r, Point2d pt1, Point2d pt2)
        {
        }

        public virtual void MoveTo(Point2d pt)
        {
            MoveToD(Transform(pt));
        }

        public virtual void LineTo(Point2d pt)
        {
            LineToD(Transform(pt));
        }

        public virtual void CurveTo(Point2d pt1, Point2d pt2, Point2d pt3)
        {
            CurveToD(Transform(pt1), Transform(pt2), Transform(pt3));
        }

        /// <summary>
        /// Relative moves find the device displacement of pt by subtracting the transformed origin,
        /// which drops translation, and add it to CurrentPoint, which is therefore treated as a
        /// device point. Example: with a translation of (100, 50), a step of (10, 0) transforms to
        /// (110, 50), minus (100, 50), giving (10, 0) added to the current point.
        /// </summary>
        public virtual void RMoveTo(Point2d pt)
        {
            MoveToD(Transform(pt) - Transform(Point2d.Zero) + CurrentPoint);
        }

        public virtual void RLineTo(Point2d pt)
        {
            LineToD(Transform(pt) - Transform(Point2d.Zero) + CurrentPoint);
        }

        public virtual void RCurveTo(Point2d pt1, Point2d pt2, Point2d pt3)
        {
            // d0 folds the current point and the removed translation into one offset that is
            // applied to all three control points.
            Point2d d0 = CurrentPoint - Transform(Point2d.Zero);
            CurveToD(Transform(pt1) + d0, Transform(pt2) + d0, Transform(pt3) + d0);
        }

        /// <summary>
        /// Builds a closed rectangle from its corner: after the move, three relative lines are
        /// drawn and ClosePath supplies the fourth side. Example: corner (0, 0), w 10 and h 5
        /// visits (0, 0), (10, 0), (10, 5) and (0, 5), then closes back.
        /// </summary>
        public virtual void Rect(Point2d pt, double w, double h)
        {
            NewPath();
            MoveTo(pt);
            RLineTo(new Point2d(w, 0));
            RLineTo(new Point2d(0, h));
            RLineTo(new Point2d(-w, 0));
            ClosePath();
        }

        public virtual void FillRect(Point2d pt, double w, double h)
        {
            // The state is read before the path is built and written back after painting through
            // the CurrentState setter. What is kept across the call depends on the subclass's
            // getter and setter.
            PSGState stSave = this.CurrentState;
            Rect(pt, w, h);
            Fill();
            this.CurrentState = stSave;
        }

        public virtual void StrokeRect(Point2d pt, double w, double h)
        {
            PSGState stSave = this.CurrentState;
            Rect(pt, w, h);
            Stroke();
            this.CurrentState = stSave;
        }

        public virtual void FillRect(Point2d pt, double w, double h, PSMatrix m)
        {
            PSGState stSave = this.CurrentState;
            Rect(pt, w, h);
            // The extra matrix is combined into the current matrix with PreMultiply only after
            // Rect has transformed the path points. The path therefore uses the old matrix, and
            // only Fill sees the combined one.
            this.CurrentMatrix.Transform.PushMatrix(m.Transform.Data);
            this.CurrentMatrix.Transform.PreMultiply();
            Fill();
            this.CurrentState = stSave;
        }

        public virtual void StrokeRect(Point2d pt, double w, double h, PSMatrix m)
        {
            PSGState stSave = this.CurrentState;
            Rect(pt, w, h);
            // Same ordering as the filled variant: the path is already built when m is combined,
            // so only Stroke sees the combined matrix.
            this.CurrentMatrix.Transform.PushMatrix(m.Transform.Data);
            this.CurrentMatrix.Transform.PreMultiply();
            Stroke();
            this.CurrentState = stSave;
        }

        virtual public void NewPath() { }
        virtual public void ClosePath() { }
        virtual public void ReversePath() { }
        virtual public void Stroke() { }
        virtual public void Fill() { }
        virtual public void ShowPage() { }
        virtual public void Clip() { }
        virtual public void ClipPath() { }

        virtual public void SetRGBColor(double r, double g, double b) { }
        virtual public void SetGray(double v) { }

        private String _strColorSpaceName = "DeviceGray";

        private double[] _color = new double[3];

        /// <summary>
        /// Resets the colour to n zero components for the new space. n must be at least 1, so a
        /// space with zero or negative components is rejected before anything changes.
        /// </summary>
        virtual public void SetColorSpace(String strName, int n)
        {
            if (n <= 0) throw new PsxmlException("Invalid Color Space");
            _color = new double[n];
            for (int i = 0; i < n; i++) _color[i] = 0;
            _strColorSpaceName = strName;
        }

        public String ColorSpaceName { get { return _strColorSpaceName; } }

        /// <summary>
        /// Hands out and accepts the array itself, so its length follows the last SetColorSpace
        /// call or assignment.
        /// </summary>
        virtual public double[] CurrentColor { set { _color = value; } get { return _color; } }

        virtual public void SetLineWidth(double d) { }

        virtual public void SetMiterLimit(double d) { }

        virtual public void SetFlat(double d) { }

      }

    /// <summary>
    /// PSDictionary
    /// </summary>
    public class PSDictionary : PSObject
    {
        private Boolean _bReadOnly = false;

        /// <summary>
        /// Keys are plain .NET values produced by GetLookupObject, so ordering and lookups work on
        /// strings, ints and any other object used as a key.
        /// </summary>
        private System.Collections.SortedList _slDict;

        // names (strings) and integers can key one dictionary: keys of different types are ordered by type
        private static readonly IComparer KeyOrder = Comparer<object>.Create((a, b) => a.GetType() == b.GetType() ? Comparer.Default.Compare(a, b) : String.CompareOrdinal(a.GetType().FullName, b.GetType().FullName));

        public PSDictionary()
        {
            _slDict = new System.Collections.SortedList(KeyOrder);
        }

        public PSDictionary(int n)
        {
            // n only sets the initial capacity of the sorted list; the dictionary can grow beyond
            // it.
            _slDict = new System.Collections.SortedList(KeyOrder, n);
        }

        /// <summary>
        /// Returns this instance, so every copy shares the same entries and read-only flag.
        /// </summary>
        public override PSObject Copy() { return this; }

        public override string GetPSTypeName { get { return "dicttype"; } }

        public override bool IsReadOnly { set { _bReadOnly = value; } get { return _bReadOnly; } }

        public System.Collections.SortedList List { get { return _slDict; } }

        /// PUSHING to dictionary
        public void Push(PSObject obj, PSObject objKey)
        {
            // Arguments are value first, then key; the key is reduced to its lookup form before
            // storing.
            Push(obj, GetLookupObject(objKey));
        }

        public void Push(PSObject obj, string strName)
        {
            Push(obj, strName as object);
        }
        /// <summary>
        /// Writing to an existing key replaces its value. A read-only dictionary throws, and a null
        /// key is logged and ignored. An exception from the list or its comparer, for example when
        /// two keys of one type do not implement IComparable, is logged and the entry is not
        /// stored.
        /// </summary>
        private void Push(PSObject obj, object key)
        {
            if (IsReadOnly) throw new PsxmlException("Dictionary is Read Only! Attempt was made to push: " + obj.ToString());
            if (key == null) { ImportLog.WriteLine("<null> key!"); return; }
            try { _slDict[key] = obj; }
            catch (Exception exc) { ImportLog.WriteLine(exc.StackTrace); }
        }

        /// <summary>
        /// Maps a stored key back to a PostScript object, the reverse of GetLookupObject: strings
        /// become literal names and ints become PSInt. Example: key "size" becomes /size, whose
        /// Value is size again.
        /// </summary>
        public static PSObject KeyObject(object objKey)
        {
            PSObject objKeyPS = objKey as PSObject;
            if (objKeyPS != null) return objKeyPS;
            String strName = objKey as String;
            if (strName != null) return new PSName("/" + strName);
            if (objKey is int) return new PSInt((int)objKey);
            if (objKey == null) throw new PsxmlException("<null> as key in Dictionary!");
            throw new PsxmlException("Illegal key in Dictionary: " + objKey.ToString());
        }

        /// MAPPING to lookup object
        public object GetLookupObject(PSObject obj)
        {
            // Strings and names both reduce to their text, so the string (abc) and the name /abc
            // address the same entry. Integers reduce to int, and any other object is its own key.
            PSString objStr = obj as PSString;
            if (objStr != null) return objStr.StringValue;
            PSName objName = obj as PSName;
            if (objName != null) return objName.Value;
            PSInt objInt = obj as PSInt;
            if (objInt != null) return objInt.Value;
            return obj;
        }

        /// LOOKUPS keyed by
        public PSObject Lookup(String strName)
        {
            return Lookup(strName as object);
        }

        public PSObject Lookup(PSObject obj)
        {
            return Lookup(GetLookupObject(obj));
        }

        private PSObject Lookup(Object key)
        {
            // Missing keys and values that are not PSObject both return null.
            if (!_slDict.ContainsKey(key)) return null;
            Object objLookup = _slDict[key];
            return objLookup as PSObject;
        }

        /// REMOVING KEY/OBJECT PAIRS
        public void Remove(string strName)
        {
            Remove(strName as object);
        }

        public void Remove(PSObject obj)
        {
            Remove(GetLookupObject(obj));
        }

        private void Remove(Object key)
        {
            // Removing an absent key does nothing.
            if (!_slDict.ContainsKey(key)) return;
            _slDict.Remove(key);
        }

        public override void Dump()
        {
            // BeginDump and EndDump bracket the output; nothing is written when BeginDump returns
            // false.
            if (ImportLog.BeginDump(this))
            {
                ImportLog.WriteLine("Dictionary (" + _slDict.Count.ToString() + ")");

                foreach (System.Collections.DictionaryEntry de in _slDict)
                {
                    Object keyObj = de.Key;
                    PSObject keyPSObj = keyObj as PSObject;
                    PSObject valPSObj = de.Value as PSObject;

                    // Keys stored as strings or ints print quoted; only objects kept as their own
                    // keys dump themselves.
                    if (keyPSObj == null) ImportLog.Write("\"" + keyObj.ToString() + "\" -> ");
                    else { keyPSObj.Dump(); ImportLog.Write(" -> "); }

                    if (valPSObj == null) ImportLog.Write("<null>");
                    else valPSObj.Dump();

                    ImportLog.WriteLine("");
                }
                ImportLog.EndDump();
            }
        }

    }
}
