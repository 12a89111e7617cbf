/*
 * Plays the plotter's discovery side on UDP 6201 for each given loopback address, with one bound
 * socket and one background thread per address. Every thread records each datagram it receives in
 * Heard and answers ACKRONCE from the device's current Address. Address and TakesNewIP are shared
 * between the test thread and the listener threads, and a STIP naming this device changes Address,
 * so later answers come from the new address. Dispose closes the sockets, which ends each thread
 * through the caught exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Quaneren.Tests.Ethernet
{
    // A device answering on UDP 6201 of the given loopback addresses as the plotter does: ACKRONCE is answered
    // from its address to port 6202 of the asker; STNM/STIP addressed to its name are heard (STIP moves it if it takes it).
    sealed class Responder : IDisposable
    {
        public const string Name = "Table7";
        public IPAddress Address;
        public IPAddress Mask = IPAddress.Parse("255.255.0.0");
        public bool TakesNewIP = true;
        public byte[] Connections = new byte[0];
        public readonly List<string> Heard = new List<string>();
        readonly List<UdpClient> _sockets = new List<UdpClient>();

        public Responder(string address, params string[] listenOn)
        {
            Address = IPAddress.Parse(address);
            foreach (var a in listenOn)
            {
                var u = new UdpClient();
                // ReuseAddress lets this socket bind port 6201 on an address where another socket
                // is already bound to it.
                u.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                u.Client.Bind(new IPEndPoint(IPAddress.Parse(a), 6201));
                _sockets.Add(u);
                new Thread(() => Listen(u)) { IsBackground = true }.Start();
            }
        }

        void Listen(UdpClient u)
        {
            try
            {
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] d = u.Receive(ref from);
                    string text = Encoding.ASCII.GetString(d);
                    if (text.StartsWith("ST") && d.Length > 8)
                    {
                        var ip = new IPAddress(d.Skip(4).Take(4).ToArray());
                        text = text.Substring(0, 4) + " " + ip + " " + text.Substring(8);
                        // The "\0" right after the name keeps a longer name that starts with
                        // Table7 from matching, and TakesNewIP false leaves Address unchanged even
                        // for a match.
                        if (text.StartsWith("STIP " + ip + " " + Name + "\0") && TakesNewIP)
                            Address = ip;
                    }
                    // Listener threads append here while the test reads Heard, so both sides lock
                    // on the list.
                    lock (Heard)
                        Heard.Add(text);
                    if (text == "ACKRONCE")
                        Answer(from);
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        void Answer(IPEndPoint asker)
        {
            // The reply layout is the name, two NULs, the four mask bytes, "CONQ\0", then the
            // Connections bytes. With the defaults that is 6+2+4+5+0 = 17 bytes.
            var b = Encoding.ASCII.GetBytes(Name + "\0\0").Concat(Mask.GetAddressBytes())
                .Concat(Encoding.ASCII.GetBytes("CONQ\0")).Concat(Connections).ToArray();
            // Binding the reply socket to Address makes the asker see the device's current address
            // as the source. Port 0 takes any free port, and the reply goes to port 6202 whatever
            // port the question came from.
            using (var reply = new UdpClient(new IPEndPoint(Address, 0)))
                reply.Send(b, b.Length, new IPEndPoint(asker.Address, 6202));
        }

        public void Dispose()
        {
            // Closing a socket makes its blocked Receive throw, which ends that listener thread.
            foreach (var u in _sockets)
                u.Close();
        }
    }
}
