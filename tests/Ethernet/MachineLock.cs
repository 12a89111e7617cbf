using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Quaneren.Tests.Ethernet
{
    // The plotter's ports are fixed (UDP 6201/6202, TCP 23/29), so only one of these tests runs on this machine
    // at a time, whichever test run it belongs to: a listener on 127.0.1.1:6202 held for the test is the lock.
    public abstract class MachineLock : IDisposable
    {
        /// <summary>
        /// TCP and UDP ports are separate, so holding TCP 6202 does not block the UDP jobs on 6202.
        /// </summary>
        readonly TcpListener _held = new TcpListener(IPAddress.Parse("127.0.1.1"), 6202);

        protected MachineLock()
        {
            // The lock is waited for up to 3 minutes, retrying every 100 ms.
            DateTime until = DateTime.UtcNow.AddMinutes(3);
            while (true)
            {
                try
                {
                    _held.Start();
                    return;
                }
                catch (SocketException) when (DateTime.UtcNow < until)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            // xunit disposes the test class after each test, so the lock is released after every
            // test.
            _held.Stop();
        }
    }
}
