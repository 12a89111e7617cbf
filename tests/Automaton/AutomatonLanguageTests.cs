using System.IO;
using Quaneren.UI.State;
using Xunit;

namespace Quaneren.Tests.Automaton
{
    public class AutomatonLanguageTests
    {
        const string Doors =
            "automaton Door\n" +
            "  Closed \"shut\"\n" +
            "    Open -> Opened\n" +
            "  Opened \"open\"\n" +
            "    Close -> Closed\n";

        static RunAutomaton<string, string> Parse(string text)
        {
            var p = new PersistentAutomatonParser();
            p.Parse(new StringReader(text));
            return p.Run;
        }

        [Fact]
        public void RunFollowsEventsBetweenStates()
        {
            var run = Parse(Doors);
            Assert.Equal("Closed", run.Current.Value);
            var next = run.Run("Open");
            Assert.True(next.IsRight);
            Assert.Equal("Opened", next.Right.Current.Value);
            Assert.Equal("open", next.Right.Current.Annotation);
        }
    }
}
