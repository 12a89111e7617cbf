/*
 * Tests PlotterCommunicator's main and alt TCP channels against local TcpListeners. Connect runs
 * ConnectAsync on a pool thread and waits for ConnectCompleted. Each test then accepts the
 * listener's pending connections and checks what crosses the wire: commands on main, IAC on alt,
 * device input split into Message events, closing on Dispose or Shutdown, and failures reported
 * through Completed. Listeners are stopped in finally, so a failing test still frees its address
 * and ports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Quaneren.Plotting.Ethernet;
using Xunit;

namespace Quaneren.Tests.Ethernet
{
    // PlotterCommunicator always uses TCP 23 (main) and 29 (alt): each test takes its own loopback address
    // (and MachineLock keeps another test run on this machine off them).
    public class ChannelTests : MachineLock
    {
        /// <summary>
        /// Upper limit for waiting on connect completion and shutdown.
        /// </summary>
        static readonly TimeSpan Bound = TimeSpan.FromSeconds(15);

        static TcpListener Listen(string address, int port)
        {
            var l = new TcpListener(IPAddress.Parse(address), port);
            l.Start();
            return l;
        }

        static TcpClient Accept(TcpListener listener)
        {
            var c = listener.AcceptTcpClient();
            // A read that gets no data fails after five seconds instead of blocking the test.
            c.ReceiveTimeout = 5000;
            return c;
        }

        static ConnectCompletedEventArgs Connect(PlotterCommunicator com, string address, List<int> progress)
        {
            var done = new ManualResetEvent(false);
            ConnectCompletedEventArgs result = null;
            com.ConnectProgressChanged += (s, e) => { lock (progress) progress.Add(e.ProgressPercentage); };
            com.ConnectCompleted += (s, e) => { result = e; done.Set(); };
            var ep = new ConnectionEndPoint("M8", IPAddress.Parse(address), null, null);
            // Starting ConnectAsync from a pool thread keeps it off the test's synchronization
            // context. Wait covers only the call itself; completion is awaited through done.
            Task.Run(() => com.ConnectAsync(ep)).Wait();
            Assert.True(done.WaitOne(Bound));
            return result;
        }

        [Fact]
        public void ConnectOpensMainAndAltThatCarryCommandsAndIacUntilDisposed()
        {
            TcpListener main = Listen("127.0.2.1", 23), alt = Listen("127.0.2.1", 29);
            try
            {
                var com = new PlotterCommunicator();
                var progress = new List<int>();

                // The client connects before Accept runs: the listener's backlog holds the
                // connection, and data sent now stays buffered until the test reads it.
                Assert.True(Connect(com, "127.0.2.1", progress).Success);
                com.SendMessage("PD\n");
                com.SendIAC(7);

                using (var m = Accept(main))
                using (var a = Accept(alt))
                {
                    Assert.Equal("PD", new StreamReader(m.GetStream()).ReadLine());
                    var iac = new byte[3];
                    // SendIAC(7) arrives on alt as exactly three bytes, with 7 in the middle.
                    Assert.Equal(3, a.GetStream().Read(iac, 0, 3));
                    Assert.Equal(new byte[] { 255, 7, 0 }, iac);
                    Assert.True(SpinWait.SpinUntil(() => { lock (progress) return progress.Count == 2; }, 5000));
                    // with no synchronization context, BackgroundWorker raises its ticks on the pool, in any order
                    Assert.Equal(new[] { 25, 75 }, progress.OrderBy(p => p));

                    com.Dispose();

                    // After Dispose each channel reads end of stream, showing that both sockets
                    // were closed.
                    Assert.Equal(-1, m.GetStream().ReadByte());
                    Assert.Equal(-1, a.GetStream().ReadByte());
                }
            }
            finally
            {
                main.Stop();
                alt.Stop();
            }
        }

        [Fact]
        public void EachDeviceLineRaisesOneMessage()
        {
            TcpListener main = Listen("127.0.2.2", 23), alt = Listen("127.0.2.2", 29);
            var com = new PlotterCommunicator();
            try
            {
                var lines = new List<string>();
                com.Message += (s, e) => { lock (lines) lines.Add(e.Message); };
                Assert.True(Connect(com, "127.0.2.2", new List<int>()).Success);
                using (var m = Accept(main))
                {
                    // Two writes with a pause between them, so the input arrives in separate reads
                    // and "pa" and "rt" have to be joined across them.
                    m.GetStream().Write(new byte[] { 83, 13, 10, 13, 10, 79, 75, 13, 112, 97 }, 0, 10);   // S CR LF CR LF O K CR p a
                    Thread.Sleep(100);
                    m.GetStream().Write(new byte[] { 114, 116, 10, 10 }, 0, 4);                         // r t LF LF

                    // Wait for three messages, then allow a little more time so that any extra
                    // message would show up in the exact comparison.
                    Assert.True(SpinWait.SpinUntil(() => { lock (lines) return lines.Count >= 3; }, 5000));
                    Thread.Sleep(100);
                    // CR LF ends a line, a lone CR ends "OK", empty lines raise nothing, and a
                    // line split across reads arrives whole.
                    Assert.Equal(new[] { "S", "OK", "part" }, lines);
                }
            }
            finally
            {
                com.Shutdown();
                main.Stop();
                alt.Stop();
            }
        }

        [Fact]
        public void ShutdownEndsWhileAMessageHandlerSends()
        {
            TcpListener main = Listen("127.0.2.5", 23), alt = Listen("127.0.2.5", 29);
            try
            {
                var com = new PlotterCommunicator();
                var shuttingDown = new ManualResetEvent(false);
                // The handler blocks until shutdown begins, then sends while Shutdown is in
                // progress.
                com.Message += (s, e) => { shuttingDown.WaitOne(); Thread.Sleep(300); com.SendMessage("ID\n"); };
                Assert.True(Connect(com, "127.0.2.5", new List<int>()).Success);
                using (var m = Accept(main))
                {
                    m.GetStream().Write(new byte[] { 79, 75, 10 }, 0, 3);   // O K LF
                    Thread.Sleep(100);
                    shuttingDown.Set();
                    // Shutdown runs on a pool thread under a bound, so a deadlock with the sending
                    // handler fails the test instead of hanging it.
                    Assert.True(Task.Run(() => com.Shutdown()).Wait(Bound));
                }
            }
            finally
            {
                main.Stop();
                alt.Stop();
            }
        }

        // runs what BackgroundWorker posts on the pool, keeping what a handler throws
        sealed class Keeping : SynchronizationContext
        {
            public Exception Thrown;
            public override void Post(SendOrPostCallback d, object state)
            {
                // Hands the callback to the base Post, which queues it on the thread pool. It
                // keeps an exception the callback throws instead of losing it on a pool thread.
                base.Post(s => { try { d(s); } catch (Exception e) { Thrown = e; } }, state);
            }
        }

        [Fact]
        public void AConnectThatThrowsReportsItsErrorThroughCompleted()
        {
            var com = new PlotterCommunicator();
            var context = new Keeping();
            var done = new ManualResetEvent(false);
            ConnectCompletedEventArgs result = null;
            com.ConnectCompleted += (s, e) => { result = e; done.Set(); };
            // The thread installs Keeping as its context before calling ConnectAsync, so
            // BackgroundWorker posts its events through it.
            var t = new Thread(() => { SynchronizationContext.SetSynchronizationContext(context); com.ConnectAsync(null); });
            t.Start();
            t.Join();

            // If Completed never comes, the failure message shows what a handler threw.
            Assert.True(done.WaitOne(Bound), "no completed event: " + context.Thrown);
            // A null endpoint makes the connect throw, and the error comes back in the event args
            // rather than out of ConnectAsync.
            Assert.IsType<NullReferenceException>(result.Error);
            Assert.False(result.Success);
        }

        // main refused, or main open and alt refused: the open main channel is closed again
        [Theory]
        [InlineData("127.0.2.3", false)]
        [InlineData("127.0.2.4", true)]
        public void ARefusedChannelFailsTheConnectAndLeavesNoneOpen(string address, bool mainListens)
        {
            TcpListener main = mainListens ? Listen(address, 23) : null;
            try
            {
                var com = new PlotterCommunicator();

                Assert.False(Connect(com, address, new List<int>()).Success);

                // Where main accepted, the communicator must have closed it again once alt was
                // refused.
                if (main != null)
                    using (var m = Accept(main))
                        Assert.Equal(-1, m.GetStream().ReadByte());
                // Sending after a failed connect must not throw, or the test fails.
                com.SendMessage("PD\n");
            }
            finally
            {
                if (main != null)
                    main.Stop();
            }
        }
    }
}
