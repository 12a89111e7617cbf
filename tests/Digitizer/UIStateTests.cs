using System.Collections.Generic;
using System.IO;
using System.Resources;
using Quaneren.Plotting;
using Quaneren.Tests.M8;
using Quaneren.UI.State;
using Xunit;

namespace Quaneren.Tests.Digitizer
{
    // The digitizer's UIState automaton, read from 003's own Resources.resx, run through the
    // StateMachine with the events that DigitizeView sends. The host records each state entered,
    // as DigitizeView's EnterStateAnnotation and [EnterLink] methods see them.
    [Collection(LoopbackPlotter.Collection)]
    public class UIStateTests : IStateAnnotationHandler
    {
        readonly List<string> entered = new List<string>();
        readonly StateMachine state;
        Plotter table;

        public UIStateTests()
        {
            // The automaton text is the "UIState" string of the embedded
            // Quaneren.Tests.Digitizer.Resources resources, so a change to that resource changes
            // every expectation below.
            var text = new ResourceManager("Quaneren.Tests.Digitizer.Resources", typeof(UIStateTests).Assembly).GetString("UIState");
            var parser = new PersistentAutomatonParser();
            parser.Parse(new StringReader(text));
            state = new StateMachine(parser.Run, this);
        }

        bool IStateAnnotationHandler.PreEventAnnotation(string s, string annotation) { return true; }

        void IStateAnnotationHandler.EnterStateAnnotation(string s, string annotation)
        {
            // Entries read "state:annotation", or the bare state when the annotation is empty, as
            // in "Poly:Tool" and "First".
            entered.Add(annotation == "" ? s : s + ":" + annotation);
            // xunit builds a new instance for each test, so table is null everywhere except the
            // loopback test, and only there does entering a tool prompt the plotter.
            if (annotation == "Tool" && table != null)
                table.UIEvent("SetPrompt", "Enter first point.");  // DigitizeView.SetPrompt, DigitizerServer.SetPrompt
        }

        // 004's plotter on a device on loopback, joined as DigitizerServer.LoadPlotter and DigitizeView join it:
        // the first tool's prompt puts the table into digitizing, and an entered point reaches UIState as P.
        [Fact]
        public void ConnectedPromptsTheTableAndAnEnteredPointIsP()
        {
            using (var p = new LoopbackPlotter())
            {
                table = p.Plotter;
                // These hooks stand in for the view's wiring: a status request makes the table
                // run-digitize, Digitizing is fed back into UIState, and an entered point reaches
                // it as P with the table's coordinates.
                table.AddStateMagic("SendStatus", () => table.UIEvent("run-digitize", ""));
                table.AddStateMagic("Digitizing", () => { state.HandleEvent("Digitizing"); p.Magic.Add("Digitizing"); });
                table.AddEventMagic("EnterPoint", () => { state.HandleEvent("P"); p.Magic.Add("P " + table.X + "," + table.Y); return true; });
                // UILoaded must come before run-Connected, as in LoopbackPlotter.Handshake.
                p.Plotter.UILoaded();
                p.Plotter.UIEvent("run-Connected", "");  // CommonServer: run-Connected, then Connected (DigitizeView)
                // Entering Poly:Tool prompts the table, and the device's first command must then
                // be ID.
                Assert.Equal("Poly:Tool", Send("Connected"));
                Assert.Equal("ID", p.Command());
                p.Send("READY M8");
                p.Expect(p.Magic, "Digitizing");
                p.Send("POS 2,3");
                p.Send("KEY ENTER");
                p.Expect(p.Magic, "P 2,3");
                // entered was cleared by Send("Connected"), so this holds only what came after it:
                // the nested Digitizing is ignored and the point gives First.
                Assert.Equal("Poly:Tool First", string.Join(" ", entered));
            }
        }

        string Send(params string[] events)
        {
            // Each call reports only the states entered by its own events.
            entered.Clear();
            foreach (var e in events)
                state.HandleEvent(e);
            return string.Join(" ", entered);
        }

        [Fact]
        public void RepeatedPointEndsPolyAndReentersTool()
        {
            Assert.Equal("Poly:Tool", Send("Connected"));
            // A repeated point enters IsDup, and "No" goes on to Sub with the figure still open.
            Assert.Equal("First IsDup Sub IsDup Sub", Send("P", "P", "No", "P", "No"));
            // "Yes" to IsDup ends the figure, and Ready returns to the current tool.
            Assert.Equal("IsDup Done Poly:Tool", Send("P", "Yes", "Ready"));
        }

        [Theory]
        [InlineData("Next", "Spline:Tool")]
        [InlineData("Prev", "Point:Tool")]
        [InlineData("Arc", "Arc:Tool")]
        [InlineData("Poly", "Poly:Tool")]
        [InlineData("Spline P P Yes Ready", "Spline:Tool First IsDup Done Spline:Tool")]
        [InlineData("Arc P P P Ready", "Arc:Tool First Second Done Arc:Tool")]
        [InlineData("Prev P Ready Next", "Point:Tool Done Point:Tool Poly:Tool")]
        public void ToolsFromToolbarAndTable(string events, string expected)
        {
            Send("Connected");
            // An arc ends on its third point and a point figure on its first, while a poly or
            // spline ends only on a repeated point.
            Assert.Equal(expected, Send(events.Split(' ')));
        }

        // Digitizing comes back nested in every prompt that a state sends the plotter: taking it would loop.
        [Fact]
        public void ToolsWaitForConnectionDigitizingIsIgnoredDisconnectEndsFigure()
        {
            // Before Connected, no tool, point or Digitizing event enters any state, and a
            // Disconnected there enters nothing either.
            Assert.Equal("", Send("Arc", "P", "Digitizing", "Next", "Disconnected"));
            Assert.Equal("Poly:Tool First", Send("Connected", "Digitizing", "P", "Digitizing"));
            // Disconnected drops the open figure and goes to Idle; the next Connected starts again
            // at Poly:Tool.
            Assert.Equal("Idle Poly:Tool", Send("Disconnected", "Connected"));
        }
    }
}
