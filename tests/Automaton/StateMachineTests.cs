/*
 * Tests StateMachine, which runs a parsed automaton and calls into a host object. The host's
 * methods are marked EventLink, ExitLink or EnterLink, and it also has the two
 * IStateAnnotationHandler callbacks. Host logs every call in order into Calls, so each test
 * compares the log with the expected run of link, pre-event check, exit, annotation and enter. Its
 * boolean fields let a test refuse the event link or the pre-event check. The last test builds the
 * machine on a dispatcher thread to see where enter links run.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;
using Quaneren.UI.State;
using Xunit;

namespace Quaneren.Tests.Automaton
{
    public class StateMachineTests
    {
        public class Host : IStateAnnotationHandler
        {
            /// <summary>
            /// One entry per callback, in call order; the expected strings are built in the same
            /// form.
            /// </summary>
            public readonly List<string> Calls = new List<string>();
            public bool AllowOpen = true;
            public bool AllowAnnotation = true;
            /// <summary>
            /// EnterOpened sets this so the dispatcher test can wait for a call made on another
            /// thread; EnteredOn records which thread made it.
            /// </summary>
            public readonly ManualResetEventSlim Entered = new ManualResetEventSlim();
            public int EnteredOn;

            [EventLink("Open")]
            public bool Open(double width, int times)
            {
                Calls.Add("link Open " + width + " " + times);
                return AllowOpen;
            }

            [ExitLink("Closed")]
            public void LeaveClosed()
            {
                Calls.Add("exit Closed");
            }

            [ExitLink("Opened")]
            public void LeaveOpened()
            {
                Calls.Add("exit Opened");
            }

            [EnterLink("Opened")]
            public void EnterOpened(double width)
            {
                Calls.Add("enter Opened " + width);
                EnteredOn = Thread.CurrentThread.ManagedThreadId;
                Entered.Set();
            }

            public bool PreEventAnnotation(string s, string annotation)
            {
                Calls.Add("pre " + s + " " + annotation);
                return AllowAnnotation;
            }

            public void EnterStateAnnotation(string s, string annotation)
            {
                Calls.Add("annotation " + s + " " + annotation);
            }
        }

        static StateMachine Machine(Host host)
        {
            // Uses the Door text as parsed through AutomatonLanguageTests. The expected calls
            // depend on its annotations, such as "pull" on the Open event and "the door is open"
            // on Opened.
            return new StateMachine(AutomatonLanguageTests.Parse(AutomatonLanguageTests.Door), host);
        }

        [Fact]
        public void HandleEventCallsLinksAndAnnotationsWithCoercedData()
        {
            var host = new Host();
            var machine = Machine(host);
            machine.HandleEvent("Open", new object[] { "3", "2" });
            // The order is: the event link, then the pre-event check with the source state and the
            // event's annotation, then exit of Closed, then the target's annotation, then enter of
            // Opened with the first argument. Events then lists Opened's events.
            Assert.Equal(new[] {
                "link Open 3 2", "pre Closed pull", "exit Closed",
                "annotation Opened the door is open", "enter Opened 3" }, host.Calls);
            Assert.True(machine.Events.ContainsKey("Close"));
        }

        [Theory]
        [InlineData(false, true, "link Open 3 2")]
        [InlineData(true, false, "link Open 3 2|pre Closed pull")]
        public void RefusedEventDoesNotMove(bool allowOpen, bool allowAnnotation, string calls)
        {
            var host = new Host { AllowOpen = allowOpen, AllowAnnotation = allowAnnotation };
            var machine = Machine(host);
            machine.HandleEvent("Open", new object[] { "3", "2" });
            // A false event link stops before the pre-event check, and a false pre-event check
            // stops before any exit. In both cases Events still shows Closed's events.
            Assert.Equal(calls.Split('|'), host.Calls);
            Assert.True(machine.Events.ContainsKey("Open"));
        }

        [Fact]
        public void EventWithoutLinkOutsideCurrentEventsIsIgnored()
        {
            var host = new Host();
            var machine = Machine(host);
            // Close belongs to Opened and has no link, so nothing is called.
            machine.HandleEvent("Close");
            Assert.Empty(host.Calls);
            Assert.True(machine.Events.ContainsKey("Open"));
        }

        // Open has a link, so it passes the pre-event check where the automaton does not take it.
        [Fact]
        public void EventTheStateDoesNotTakeLeavesItsExitLinksAlone()
        {
            var host = new Host();
            var machine = Machine(host);
            machine.HandleEvent("Open", new object[] { "3", "2" });
            host.Calls.Clear();
            machine.HandleEvent("Open", new object[] { "3", "2" });
            Assert.Equal(new[] { "link Open 3 2" }, host.Calls);
            Assert.True(machine.Events.ContainsKey("Close"));
        }

        // Under Mono's WindowsBase: an event from another thread runs on the machine's dispatcher.
        [Fact]
        public void SingleThreadDispatchRunsEventsOnTheOwnerThread()
        {
            var host = new Host();
            StateMachine machine = null;
            Dispatcher dispatcher = null;
            var ready = new ManualResetEventSlim();
            var owner = new Thread(() =>
            {
                // The third argument asks for single-thread dispatch. The machine is made on the
                // owner thread before Dispatcher.Run starts its loop.
                machine = new StateMachine(AutomatonLanguageTests.Parse(AutomatonLanguageTests.Door), host, true);
                dispatcher = Dispatcher.CurrentDispatcher;
                ready.Set();
                Dispatcher.Run();
            });
            owner.IsBackground = true;
            owner.Start();
            try
            {
                Assert.True(ready.Wait(5000));
                // HandleEvent is called from the test thread, but the enter link is expected on
                // the owner thread, checked by thread id.
                machine.HandleEvent("Open", new object[] { "4", "1" });
                Assert.True(host.Entered.Wait(5000));
                Assert.Equal(owner.ManagedThreadId, host.EnteredOn);
                Assert.Equal("enter Opened 4", host.Calls[host.Calls.Count - 1]);
            }
            finally
            {
                // Mono's loop wakes only for queued work: queue the shutdown itself.
                if (dispatcher != null)
                    dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(dispatcher.InvokeShutdown));
                // The bounded Join makes a loop that never stops fail the test instead of hanging
                // it.
                Assert.True(owner.Join(5000));
            }
        }
    }
}
