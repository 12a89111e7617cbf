/*
 * xUnit tests of PersistentAutomatonParser and the RunAutomaton it builds. They cover parsing the
 * Door text into classes and stepping events through local states, the "_" global state and class
 * instances. They also check the events listed with their annotations, where blocks end, the
 * messages for malformed text and the token types handed to SyntaxHighlighter. Step is the shared
 * helper: it runs one event, checks the resulting state and annotation, and returns the new run so
 * calls chain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Quaneren.UI.State;
using Xunit;

namespace Quaneren.Tests.Automaton
{
    public class AutomatonLanguageTests
    {
        // Two classes (one with an inner state, one whose instance unifies two variables),
        // an automaton using both, and a "_" state of global events.
        public const string Door =
            "class Confirm(from, yes, no)\n" +
            "    from\n" +
            "        Delete \"ask first\" -> Asking\n" +
            "    Asking \"Are you sure?\"\n" +
            "        Yes -> yes\n" +
            "        No -> no\n" +
            "\n" +
            "class Toggle(a, b)\n" +
            "    a\n" +
            "        Flip -> b\n" +
            "    b\n" +
            "        Flip -> a\n" +
            "\n" +
            "automaton Door\n" +
            "    Closed \"the door is shut\"\n" +
            "        Open \"pull\" -> Opened\n" +
            "        Lock -> Locked\n" +
            "    Opened \"the door is open\"\n" +
            "        Close -> Closed\n" +
            "    Locked \"locked\"\n" +
            "        Unlock -> Closed\n" +
            "    Toggle(Closed, Opened)\n" +
            "    Confirm(Locked, Gone, Locked)\n" +
            "    Gone \"removed\"\n" +
            "        Rebuild -> Closed\n" +
            "    _\n" +
            "        Knock \"anyone?\" -> _\n" +
            "        Reset -> Closed\n";

        /// <summary>
        /// Uses a fresh parser for each text; malformed text throws from Parse itself, which
        /// MalformedTextThrowsItsExpectedMessage relies on.
        /// </summary>
        public static RunAutomaton<string, string> Parse(string text)
        {
            var p = new PersistentAutomatonParser();
            p.Parse(new StringReader(text));
            return p.Run;
        }

        static RunAutomaton<string, string> Step(RunAutomaton<string, string> run, string e, string state, string annotation)
        {
            var next = run.Run(e);
            // Run gives Left with a message or Right with the next run; putting the message into
            // the assertion shows why a step failed.
            Assert.True(next.IsRight, e + ": " + (next.IsLeft ? next.Left : ""));
            Assert.Equal(state, next.Right.Current.Value);
            Assert.Equal(annotation, next.Right.Current.Annotation);
            return next.Right;
        }

        [Fact]
        public void RunFollowsLocalGlobalAndInstanceEvents()
        {
            var run = Parse(Door);
            // Door is expected ahead of Toggle and Confirm, although the text defines those two
            // classes first.
            Assert.Equal(new[] { "Door", "Toggle", "Confirm" }, run.Classes.Select(p => p.Key));
            Assert.Equal("Closed", run.Current.Value);
            Assert.Equal("the door is shut", run.Current.Annotation);

            run = Step(run, "Open", "Opened", "the door is open");   // local
            run = Step(run, "Knock", "Opened", "the door is open");  // global, "_" stays
            run = Step(run, "Flip", "Closed", "the door is shut");   // Toggle(Closed, Opened): b -> a
            run = Step(run, "Lock", "Locked", "locked");
            run = Step(run, "Delete", "Asking", "Are you sure?");    // into Confirm's own state
            run = Step(run, "No", "Locked", "locked");               // back out through the unified variable
            run = Step(run, "Delete", "Asking", "Are you sure?");
            run = Step(run, "Yes", "Gone", "removed");
            run = Step(run, "Reset", "Closed", "the door is shut");  // global with a destination

            // An event defined nowhere gives Left with this message rather than throwing.
            var unknown = run.Run("Oops");
            Assert.True(unknown.IsLeft);
            Assert.Equal("Unknown event Oops.", unknown.Left);
        }

        [Fact]
        public void CurrentEventsListLocalAndInstanceEventsWithAnnotations()
        {
            var run = Parse(Door);
            // The expected keys leave out the "_" events Knock and Reset, so CurrentEvents holds
            // only local and instance events.
            Assert.Equal(new[] { "Flip", "Lock", "Open" }, run.CurrentEvents.Select(p => p.Key).Distinct().OrderBy(k => k));
            Assert.Equal("pull", run.CurrentEvents.Lookup("Open").Value.Value);

            run = run.Run("Lock").Right;
            // In Locked, Delete comes from the Confirm instance, whose from is Locked, and carries
            // that class's annotation.
            Assert.Equal("ask first", run.CurrentEvents.Lookup("Delete").Value.Value);
            // Without Distinct here, each of the two keys must appear exactly once.
            Assert.Equal(new[] { "Delete", "Unlock" }, run.CurrentEvents.Select(p => p.Key).OrderBy(k => k));
        }

        // A state without events, last in its block: kept with its annotation, which does not
        // pass on to the next block.
        [Theory]
        [InlineData("")]
        [InlineData("automaton B\n    X\n        Y -> X\n")]
        public void StateWithoutEventsEndsItsBlock(string next)
        {
            var p = new PersistentAutomatonParser();
            p.Parse(new StringReader("automaton A\n    S \"s\"\n        Go -> T\n    T \"end\"\n" + next));
            var run = p.Run;
            // When another block follows, the current state's annotation is empty, not T's "end".
            // The run is then moved to class A at state S, so that Go can still be tested.
            if (next != "")
            {
                Assert.Equal("", run.Current.Annotation);
                run = run.WithCurrent(run.Classes.Lookup("A").Value.Value).WithState("S");
            }
            // T keeps its annotation although no events follow it.
            Step(run, "Go", "T", "end");
        }

        // An automaton of one state without events starts in that state, ended by the text's end or by a class.
        [Theory]
        [InlineData("")]
        [InlineData("class C(x)\n    x\n        Go -> x\n")]
        public void AutomatonOfOneStateStartsInIt(string next)
        {
            var run = Parse("automaton A\n    S \"s\"\n" + next);
            Assert.Equal("S", run.Current.Value);
            Assert.Equal("s", run.Current.Annotation);
        }

        // Pick(Start, End, End) unifies a and b, which have no events of their own.
        [Fact]
        public void InstanceUnifiesVariablesWithoutEvents()
        {
            var run = Parse("class Pick(from, a, b)\n    from\n        Left -> a\n        Right -> b\n" +
                "automaton Hall\n    Start\n        Walk -> End\n    End \"end\"\n    Pick(Start, End, End)\n");
            // Left goes through variable a, which is unified with End, so the run lands in End
            // with its annotation.
            Step(run, "Left", "End", "end");
        }

        /// <summary>
        /// Each message must match exactly; the duplicate-class case has no final period, and the
        /// indentation case reports 8 expected and 10 found.
        /// </summary>
        [Theory]
        [InlineData("state A\n", "Expected \"class\" or \"automaton\", got state.")]
        [InlineData("automaton 9\n", "Expected Identifier, got 9.")]
        [InlineData("class C a)\n", "Expected \"(\", got a.")]
        [InlineData("class C(a b)\n", "Expected \",\" or \")\", got b.")]
        [InlineData("class C(a) x\n", "Expected \\n, got x.")]
        [InlineData("automaton A\n    S\n        Go T\n", "Expected ->, got T.")]
        [InlineData("automaton A\n    S\n        Go -> T\n          Again -> S\n", "Expected matching or less indentation than 8, got 10.")]
        [InlineData("automaton A\n    S\n        Go -> S\nautomaton A\n    T\n        Go -> T\n", "Class A was already defined")]
        public void MalformedTextThrowsItsExpectedMessage(string text, string message)
        {
            // Assert.Throws requires this exact type, so a subclass of InvalidOperationException
            // would fail the test.
            var ex = Assert.Throws<InvalidOperationException>(() => Parse(text));
            Assert.Equal(message, ex.Message);
        }

        [Fact]
        public void SyntaxHighlighterGetsEachTokenWithItsType()
        {
            var tokens = new List<string>();
            var p = new PersistentAutomatonParser();
            // Trimming makes the check ignore whitespace around each token's text.
            p.SyntaxHighlighter = (text, type) => tokens.Add(type + " " + text.Trim());
            p.Parse(new StringReader(
                "class T(a)\n    a\n        E -> a\nautomaton A\n    S \"s\"\n        Go \"g\" -> S\n    T(S)\n    Z\n"));
            // Class parameters and their uses are Variable tokens, and automaton states are State
            // tokens, including the trailing Z with no events. T(S) inside the automaton starts
            // with an Implementation token. Since the whole list is compared, newlines and
            // indentation give no tokens.
            Assert.Equal(new[] {
                "Keyword class", "Name T", "Symbol (", "Variable a", "Symbol )",
                "Variable a", "Event E", "Symbol ->", "Variable a",
                "Keyword automaton", "Name A",
                "Annotation \"s\"", "State S", "Event Go", "Annotation \"g\"", "Symbol ->", "State S",
                "Implementation T", "Symbol (", "State S", "Symbol )", "State Z" }, tokens);
        }
    }
}
