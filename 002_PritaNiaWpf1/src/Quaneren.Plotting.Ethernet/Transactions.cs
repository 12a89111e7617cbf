using System;
using System.Collections.Generic;

namespace Quaneren.Plotting.Ethernet
{
    // This allows the strong exception transactional model of c++
    // to be achieved in .Net. It allows a series of operations to
    // be performed, and undone if an error occurs, or if the client
    // requested that the operations be undone
    static class Transactions
    {
        // the outer "transaction"
        // each wrapped function performs its operation if the parameter that is passed
        // into it is true. The returned action, when called, will undo the actions done.
        // The normal use of this is that you call NestedSequence with an array of functions
        // wrapped with Wrap or Guard; each is called with true in order. If one fails, the
        // ones already performed are undone and null is returned. Calling the returned
        // action undoes all the performed functions in reverse order.
        public static Action NestedSequence(params Func<bool, bool>[] fs)
        {
            // we keep a stack of undo-able functions
            Stack<Func<bool, bool>> undos = new Stack<Func<bool, bool>>();

            // With no functions the loop does nothing and the returned undo action is a no-op.
            try 
            {
                // for each function...
                foreach (var f in fs)
                {
                    // call it with true, if it succeed, push it onto the stack
                    if (f(true))
                    {
                        // Only steps that succeeded are pushed, so a failing step is never asked
                        // to undo itself.
                        undos.Push(f);
                    }
                    else // fails
                    {
                        // undo the transactions already performed
                        Unroll(undos);
                        // Failure is signalled by null, not an empty action, so callers must check
                        // before invoking.
                        return null;
                    }
                }
            }
            catch
            {
                // if there was an exception thrown
                Unroll(undos);
                // The bare throw keeps the original stack trace once the completed steps are
                // undone.
                throw;
            }

            // The closure shares the undo stack and Unroll empties it, so a second call undoes
            // nothing.
            return () => // the client called function, to undo the transaction
            {
                // undo all the functions
                Unroll(undos);
            };
        }

        // undo all the items on the stack
        static void Unroll(Stack<Func<bool, bool>> s)
        {
            while (s.Count > 0)
            {
                // Undo results are ignored; an undo that throws stops unrolling and leaves the
                // rest on the stack.
                s.Pop()(false);
            }
        }

        // Wrap a function for the NestedSequence client, 
        // the resulting function is called with a bool, 
        // true means perform f, false means perform "undo" g
        public static Func<bool, bool> Wrap(Func<bool> f, Func<bool> g)
        {
            return (b) => b ? f() : g();
        }

        // same as above with function to trace which functions are undone
        public static Func<bool, bool> Wrap(Func<bool> f, Func<bool> g, Action<bool> trace)
        {
            return (b) =>
            {
                // Trace runs after the step and is skipped if the step throws.
                var result = b ? f() : g();
                trace(b);
                return result;
            };
        }

        // trace a single function that handles both perform and undo
        public static Func<bool, bool> Wrap(Func<bool, bool> f, Action<bool> trace)
        {
            return (b) =>
            {
                var result = f(b);
                trace(b);
                return result;
            };
        }

        // like Wrap, but performs either perform f, or do nothing, depending on the predicate called with the client supplied bool
        public static Func<bool, bool> Guard(Func<bool, bool> p, Func<bool, bool> f)
        {
            // When p rejects b the step reports false, so a rejected perform aborts
            // NestedSequence, and during undo nothing runs.
            return (b) => p(b) ? f(b) : false;
        }
    }
}
