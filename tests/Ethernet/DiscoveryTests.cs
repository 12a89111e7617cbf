/*
 * Tests ConnectionManager's UDP search and ConnectionEndPoint's address change against a Responder
 * bound to loopback addresses. A search on the loopback interface is checked against the
 * connection records the device is given to report. The async search and SetIPAsync are started
 * through Task.Run and finished through their Completed events, which the tests wait on up to
 * Bound. Both the search and the address change are also cancelled and must end as cancelled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Quaneren.Plotting.Ethernet;
using Xunit;

namespace Quaneren.Tests.Ethernet
{
    // Every UDP job binds port 6202 of this machine: MachineLock runs them one at a time.
    // Their background work is started off xunit's context, so that its events do not wait for a free test thread.
    public class DiscoveryTests : MachineLock
    {
        static readonly TimeSpan Bound = TimeSpan.FromSeconds(20);

        static NetworkInterface Loopback
        {
            // Picks the first loopback interface, so the machine must have one.
            get { return NetworkInterface.GetAllNetworkInterfaces().First(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback); }
        }

        static byte[] Connection(ushort local, ushort remote, string ip)
        {
            // Builds one connection record: local port, remote port, then the four address bytes.
            // BitConverter writes the ports in the machine's byte order.
            return BitConverter.GetBytes(local).Concat(BitConverter.GetBytes(remote)).Concat(IPAddress.Parse(ip).GetAddressBytes()).ToArray();
        }

        // lo is 127.0.0.1/8: its broadcast address is 127.255.255.255
        [Fact]
        public void FindConnectionsFindsTheDeviceOnTheLoopbackBroadcast()
        {
            using (var device = new Responder("127.0.1.5", "127.255.255.255"))
            {
                // Two records, for controller ports 23 and 29, checked in that order below.
                device.Connections = Connection(23, 40001, "127.0.0.1").Concat(Connection(29, 40002, "127.0.0.9")).ToArray();
                var manager = new ConnectionManager(Loopback);
                var reports = new List<FindConnectionsProgressChangedEventArgs>();
                manager.FindConnectionsProgressChanged += (s, e) => { lock (reports) reports.Add(e); };

                // A one-second search; the test blocks on its result.
                var found = Task.Run(() => manager.FindConnections(TimeSpan.FromSeconds(1))).Result;

                var p = Assert.Single(found);
                Assert.Equal(Responder.Name, p.Name);
                Assert.Equal("127.0.1.5", p.IPAddress.ToString());
                Assert.Equal("255.255.0.0", p.Mask.ToString());
                Assert.Equal(new[] { "23 40001 127.0.0.1", "29 40002 127.0.0.9" },
                    p.Connections.Select(c => c.ControllerPort + " " + c.HostPort + " " + c.HostIP));
                lock (reports)
                {
                    // Exactly one progress report announces a new endpoint, the device, and at
                    // least one other report carries no new endpoint.
                    Assert.Equal(Responder.Name, Assert.Single(reports, r => r.NewConnectionEndPointWasFound).ConnectionEndPoint.Name);
                    Assert.Contains(reports, r => !r.NewConnectionEndPointWasFound);
                }
            }
        }

        [Fact]
        public void ASearchCanBeCancelledAndNoSecondStartsWhileItRuns()
        {
            var manager = new ConnectionManager(Loopback);
            var done = new ManualResetEvent(false);
            FindConnectionsCompletedEventArgs result = null;
            manager.FindConnectionsCompleted += (s, e) => { result = e; done.Set(); };
            // Starts a thirty-second search, which is still running when the next line tries to
            // start another.
            Task.Run(() => manager.FindConnectionsAsync(TimeSpan.FromSeconds(30))).Wait();

            // A second FindConnectionsAsync throws while the first is running.
            Assert.Throws<InvalidOperationException>(() => manager.FindConnectionsAsync(TimeSpan.FromSeconds(30)));
            manager.CancelAsync();

            Assert.True(done.WaitOne(Bound));
            // A cancelled search ends with Cancelled set and no error.
            Assert.True(result.Cancelled);
            Assert.Null(result.Error);
        }

        static SetIPCompletedEventArgs SetIP(ConnectionEndPoint ep, string address, bool cancel)
        {
            var done = new ManualResetEvent(false);
            SetIPCompletedEventArgs result = null;
            ep.SetIPCompleted += (s, e) => { result = e; done.Set(); };
            // When cancel is set, CancelAsync comes right after the start, before the device can
            // confirm.
            Task.Run(() => ep.SetIPAsync(IPAddress.Parse(address))).Wait();
            if (cancel)
                ep.CancelAsync();
            Assert.True(done.WaitOne(Bound));
            return result;
        }

        // the device confirms by answering ACKRONCE at the new address from the new address
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SetIPCarriesTheEndPointOnlyWhenTheDeviceAnswersFromTheNewAddress(bool takesIt)
        {
            using (var device = new Responder("127.0.1.6", "127.0.1.6", "127.0.1.7") { TakesNewIP = takesIt })
            {
                var ep = new ConnectionEndPoint(Responder.Name, IPAddress.Parse("127.0.1.6"), device.Mask, null);

                var result = SetIP(ep, "127.0.1.7", false);

                Assert.Null(result.Error);
                Assert.False(result.Cancelled);
                // The device hears the mask, then the new address, then ACKRONCE in both cases;
                // only the answer's source decides whether an endpoint comes back.
                Assert.Equal(new[] { "STNM 255.255.0.0 Table7\0", "STIP 127.0.1.7 Table7\0", "ACKRONCE" }, device.Heard);
                if (takesIt)
                {
                    Assert.Equal("127.0.1.7", result.EndPoint.IPAddress.ToString());
                    Assert.Equal(Responder.Name, result.EndPoint.Name);
                }
                else
                    Assert.Null(result.EndPoint);
            }
        }

        [Fact]
        public void SetIPEndsAsCancelledWhenCancelled()
        {
            using (var device = new Responder("127.0.1.8", "127.0.1.8"))
            {
                var ep = new ConnectionEndPoint(Responder.Name, device.Address, device.Mask, null);

                var result = SetIP(ep, "127.0.1.9", true);

                // The cancelled change reports Cancelled and returns no endpoint.
                Assert.True(result.Cancelled);
                Assert.Null(result.EndPoint);
            }
        }
    }
}
