/*
 * Holds a value that is exactly one of two alternatives; the Left and Right factories return
 * private variants whose IsLeft and IsRight flags say which side is filled.
 */
using System;

namespace Quaneren.UI.State {

    public class Either<L, R> {
	class LeftCons : IEither<L, R> {
	    public bool IsLeft { get { return true; } }

	    public bool IsRight { get { return false; } }

	    public L Left { get; private set; }

	    /// <summary>
	    /// Reading the unfilled side always throws, so callers check IsLeft or IsRight first.
	    /// </summary>
	    public R Right { get { throw new InvalidOperationException("Value is Left."); } }

	    public LeftCons(L l) {
		Left = l;
	    }
	}

	class RightCons : IEither<L, R> {
	    public bool IsLeft { get { return false; } }

	    public bool IsRight { get { return true; } }

	    public L Left { get { throw new InvalidOperationException("Value is Right."); } }

	    public R Right { get; private set; }

	    public RightCons(R r) {
		Right = r;
	    }
	}

	public static IEither<L, R> Left(L l) {
	    return new LeftCons(l);
	}

	public static IEither<L, R> Right(R r) {
	    return new RightCons(r);
	}
    }

}
