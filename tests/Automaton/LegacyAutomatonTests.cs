/*
 * Tests AutomatonParser on the indented automaton text. The text holds class definitions whose
 * parameters are variable states, and automatons that apply those classes. The tests check the
 * three uses of a parse: running events, writing the text back, and writing a transition table.
 * Each test passes a string to Parse, which returns the parser after it has read the whole text.
 * Write captures a writer method's output with "\n" line ends, so the expected strings need no
 * platform newline.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Quaneren.UI.State;
using Xunit;

namespace Quaneren.Tests.Automaton
{
    public class LegacyAutomatonTests
    {
        /// <summary>
        /// Door's last two lines apply the classes. Toggle(Closed, Opened) binds a and b, and
        /// Confirm(Locked, Closed, Locked) binds from, yes and no. The class states and events then
        /// join Door under a "Toggle." or "Confirm." prefix.
        /// </summary>
        const string Door =
            "class Confirm(from, yes, no)\n" +
            "    from\n" +
            "        Delete \"ask first\" -> Asking\n" +
            "    Asking \"Are you sure?\"\n" +
            "        Yes -> yes\n" +
            "        No -> no\n" +
            "class Toggle(a, b)\n" +
            "    a\n" +
            "        Flip -> b\n" +
            "    b\n" +
            "        Flip -> a\n" +
            "automaton Door\n" +
            "    Closed \"shut\"\n" +
            "        Open \"pull\" -> Opened\n" +
            "        Lock -> Locked\n" +
            "    Opened \"open\"\n" +
            "        Close -> Closed\n" +
            "    Locked\n" +
            "        Unlock -> Closed\n" +
            "    Toggle(Closed, Opened)\n" +
            "    Confirm(Locked, Closed, Locked)\n";

        static AutomatonParser Parse(string text)
        {
            var p = new AutomatonParser();
            p.Parse(new StringReader(text));
            return p;
        }

        static string Write(Action<TextWriter> write)
        {
            var sw = new StringWriter();
            // StringWriter would otherwise use Environment.NewLine, which would break the expected
            // "\n" text on Windows.
            sw.NewLine = "\n";
            write(sw);
            return sw.ToString();
        }

        [Fact]
        public void ParseAppliesClassesToAutomatons()
        {
            var p = Parse(Door);
            Assert.Equal(new[] { "Confirm", "Toggle" }, p.Classes.Select(c => c.Name));
            Assert.Equal(new[] { "from", "yes", "no" }, p.Classes.First().VariableStates.Select(s => s.Name));
            var door = p.Automatons.Single();
            Assert.Equal("Door", door.Name);
            // Door binds every variable of both classes, so it comes back as a plain automaton. In
            // the partial-application test below, where a variable stays unbound, it is an
            // AutomatonClass.
            Assert.IsNotType<AutomatonClass>(door);

            door.Reset();
            Assert.Equal("Closed", door.Current.Name);
            var seen = new List<string>();
            // Trace: Closed goes to Opened on Open. Toggle.Flip from Opened goes to b, which is
            // bound to Closed. Lock goes to Locked. Confirm.Delete from Locked goes to
            // Confirm.Asking. No leads to no, which is Locked. Delete again, then Yes leads to
            // yes, which is Closed.
            foreach (var e in new[] { "Open", "Toggle.Flip", "Lock", "Confirm.Delete", "Confirm.No", "Confirm.Delete", "Confirm.Yes" })
            {
                door.ActOnEvent(e);
                // Annotations keep their quotes, and a state without one has an empty annotation,
                // hence "Locked " with a trailing space.
                seen.Add(door.Current.Name + " " + door.Current.Annotation);
            }
            Assert.Equal(new[] {
                "Opened \"open\"", "Closed \"shut\"", "Locked ", "Confirm.Asking \"Are you sure?\"",
                "Locked ", "Confirm.Asking \"Are you sure?\"", "Closed \"shut\"" }, seen);
        }

        // A state without events, last in its block: kept with its annotation.
        [Theory]
        [InlineData("")]
        [InlineData("class C(x)\n    x\n        E -> x\n")]
        public void StateWithoutEventsEndsItsBlock(string next)
        {
            // T ends the automaton block, either at the end of the text or right before a class
            // line.
            var a = Parse("automaton A\n    S\n        Go -> T\n    T \"end\"\n" + next).Automatons.Single();
            Assert.Equal("\"end\"", a.GetState("T").Annotation);
        }

        // Confirm(Locked) leaves yes unbound; in the second class yes also leads into Asking.
        [Theory]
        [InlineData("")]
        [InlineData("    yes\n        Again -> Asking\n")]
        public void PartialApplicationKeepsUnboundVariables(string yes)
        {
            var door = Parse("class Confirm(from, yes)\n    from\n        Delete -> Asking\n" + yes +
                "    Asking\n        Yes -> yes\nautomaton Door\n    Locked\n        Unlock -> Locked\n    Confirm(Locked)\n")
                .Automatons.Single();
            // Only from is bound, so the parsed automaton is an AutomatonClass whose one remaining
            // variable carries the class prefix.
            Assert.Equal(new[] { "Confirm.yes" }, ((AutomatonClass)door).VariableStates.Select(s => s.Name));
            door.Reset();
            // Delete starts from the bound from state, Locked, so it works although yes is still
            // unbound.
            door.ActOnEvent("Confirm.Delete");
            Assert.Equal("Confirm.Asking", door.Current.Name);
        }

        [Theory]
        [InlineData("automaton A\n    S\n        E -> S\nautomaton A\n    S\n        E -> S\n", "Automaton A was already defined")]
        [InlineData("class C(a)\n    a\n        E -> a\nclass C(b)\n    b\n        E -> b\n", "Class C was already defined")]
        [InlineData("class C(a)\n    a\n        E -> a\nautomaton A\n    S\n        E -> S\n    C(S, S)\n",
            "Expected 1 or less parameters to a class application, got 2.")]
        public void ParseRefusesRedefinitionAndOverApplication(string text, string message)
        {
            var ex = Assert.Throws<InvalidOperationException>(() => Parse(text));
            Assert.Equal(message, ex.Message);
        }

        [Fact]
        public void WriteAutomatonWritesTextTheParserReadsBack()
        {
            var p = Parse(Door);
            // Classes.Last() is Toggle. The second text uses "_" as a target, and the writer puts
            // it out as the state that holds the event, Opened.
            var written = Write(p.Classes.Last().WriteAutomaton) +
                Write(Parse("automaton Door\n    Closed \"shut\"\n        Open \"pull\" -> Opened\n    Opened \"open\"\n        Close -> _\n")
                    .Automatons.Single().WriteAutomaton);
            // A state without an annotation is written with a trailing space after its name.
            Assert.Equal(
                "class Toggle(a, b)\n    a \n        Flip -> b\n    b \n        Flip -> a\n" +
                "automaton Door\n    Closed \"shut\"\n        Open \"pull\" -> Opened\n    Opened \"open\"\n        Close -> Opened\n",
                written);

            // Reading the output and writing it again must give the same text, so the written
            // format is stable under a parse and write.
            var again = Parse(written);
            Assert.Equal(written, Write(again.Classes.Single().WriteAutomaton) + Write(again.Automatons.Single().WriteAutomaton));
        }

        [Fact]
        public void WriteCsvHasEventColumnsAndStateRows()
        {
            var door = Parse(Door).Automatons.Single();
            // The header starts with a blank cell, then has one column per event in the order the
            // events first appear going down the rows. Each row holds a state and its target for
            // each event, left empty where the state has no such transition.
            Assert.Equal(
                " , Open, Lock, Toggle.Flip, Close, Unlock, Confirm.Delete, Confirm.Yes, Confirm.No\n" +
                "Closed, Opened, Locked, Opened, , , , , \n" +
                "Opened, , , Closed, Closed, , , , \n" +
                "Locked, , , , , Closed, Confirm.Asking, , \n" +
                "Confirm.Asking, , , , , , , Closed, Locked\n",
                Write(door.WriteCSV));
        }

        [Fact]
        public void SyntaxHighlighterGetsEachTokenWithItsType()
        {
            var tokens = new List<string>();
            var p = new AutomatonParser();
            // The callback gets each token's text and type. Trim keeps any whitespace delivered
            // with a token out of the comparison.
            p.SyntaxHighlighter = (text, type) => tokens.Add(type + " " + text.Trim());
            p.Parse(new StringReader("class T(a)\n    a\n        E -> a\nautomaton A\n    S \"s\"\n        Go \"g\" -> S\n    T(S)\n"));
            // The same name is typed Variable inside a class and State inside an automaton. A
            // class application's name is typed Implementation, and a state's annotation is
            // reported before the state's name.
            Assert.Equal(new[] {
                "Keyword class", "Name T", "Symbol (", "Variable a", "Symbol )",
                "Variable a", "Event E", "Symbol ->", "Variable a",
                "Keyword automaton", "Name A",
                "Annotation \"s\"", "State S", "Event Go", "Annotation \"g\"", "Symbol ->", "State S",
                "Implementation T", "Symbol (", "State S", "Symbol )" }, tokens);
        }
    }
}
