// Stand-in for the M8 plotter, which is not here: its Ethernet side (device state and replies: Device.cs).
// UDP 6201 (any address): answers ACKRONCE (with or without its NUL) to port 6202 of the asker, from the
// device's address; takes STNM/STIP addressed to its name. TCP 23 on its address: main channel, text lines;
// TCP 29: alt channel, IAC bytes 255 cmd 0.
// Lines typed on standard input go to every host on the main channel (an operator at the table): AT x,y
// moves the cursor, ENTER enters the point under it (Device.Operator), anything else goes as it is.
//   mono PlotterStandIn.exe [ADDRESS [NAME]]        defaults: 127.0.0.1 M8
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Quaneren.Stubs
{
    class Program
    {
        class Link
        {
            public int Port;
            public IPEndPoint Remote;
            public StreamWriter Writer;
        }

        static Device _device;
        static readonly List<Link> _links = new List<Link>();
        static TcpListener[] _listeners = new TcpListener[0];

        static int Main(string[] args)
        {
            IPAddress address;
            if (args.Length > 2 || !IPAddress.TryParse(args.Length > 0 ? args[0] : "127.0.0.1", out address))
            {
                Console.Error.WriteLine("usage: PlotterStandIn.exe [ADDRESS [NAME]]   (default 127.0.0.1 M8)");
                return 2;
            }
            _device = new Device(args.Length > 1 ? args[1] : "M8", address);
            try
            {
                Listen(address);
                var udp = new UdpClient();
                udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                udp.Client.Bind(new IPEndPoint(IPAddress.Any, 6201));
                Start(() => Discovery(udp));
            }
            catch (SocketException e)
            {
                Console.Error.WriteLine("cannot listen on " + address + ": " + e.Message);
                return 1;
            }
            Console.WriteLine("plotter " + _device.Name + " on " + address + " (UDP 6201, TCP 23 and 29)");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                lock (_device)
                    lock (_links)
                        foreach (var link in _links.Where(l => l.Port == 23))
                            foreach (var l in _device.Operator(line))
                                Send(link, l);
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        static void Start(ThreadStart start)
        {
            new Thread(start) { IsBackground = true }.Start();
        }

        // opens the two channels on address, then closes those on the old address
        static void Listen(IPAddress address)
        {
            var main = new TcpListener(address, 23);
            var alt = new TcpListener(address, 29);
            main.Start();
            try { alt.Start(); }
            catch { main.Stop(); throw; }
            foreach (var l in _listeners)
                l.Stop();
            _listeners = new[] { main, alt };
            Start(() => Accept(main, 23));
            Start(() => Accept(alt, 29));
        }

        static void Accept(TcpListener listener, int port)
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Start(() => Serve(client, port));
                }
            }
            catch (SocketException) { }         // stopped: the device moved to another address
            catch (ObjectDisposedException) { }
        }

        static void Serve(TcpClient client, int port)
        {
            NetworkStream stream = client.GetStream();
            var link = new Link { Port = port, Remote = (IPEndPoint)client.Client.RemoteEndPoint,
                Writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\n" } };
            lock (_links)
                _links.Add(link);
            Console.WriteLine(port + ": " + link.Remote + " connected");
            try
            {
                if (port == 23)
                {
                    lock (_device)
                        Send(link, _device.Status());
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        Console.WriteLine("23< " + line);
                        List<string> replies;
                        lock (_device)
                        {
                            lock (_links)
                                _device.Hosts = _links.Count(l => l.Port == 23);
                            replies = _device.Reply(line).ToList();
                        }
                        foreach (var r in replies)
                            Send(link, r);
                    }
                }
                else
                {
                    var command = new List<byte>();
                    int b;
                    while ((b = stream.ReadByte()) >= 0)
                    {
                        command.Add((byte)b);
                        if (command.Count < 3)
                            continue;
                        Console.WriteLine("29< " + (command[0] == 255 && command[2] == 0 ? "IAC " + command[1] : string.Join(" ", command)));
                        command.Clear();
                    }
                }
            }
            catch (IOException) { }
            finally
            {
                lock (_links)
                    _links.Remove(link);
                client.Close();
                Console.WriteLine(port + ": " + link.Remote + " closed");
            }
        }

        static void Send(Link link, string line)
        {
            lock (link)
                link.Writer.WriteLine(line);
            Console.WriteLine(link.Port + "> " + line);
        }

        static void Discovery(UdpClient udp)
        {
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] data = udp.Receive(ref from);
                string text = Encoding.ASCII.GetString(data);
                lock (_device)
                {
                    if (text.TrimEnd('\0') == "ACKRONCE")     // the host sends its 8 letters, without the NUL
                        Answer(from);
                    else if (data.Length > 8 && text.Substring(8).Split('\0')[0] == _device.Name)
                    {
                        var value = new IPAddress(data.Skip(4).Take(4).ToArray());
                        if (text.StartsWith("STNM"))
                            _device.Mask = value;
                        else if (text.StartsWith("STIP"))
                            SetAddress(value);
                        Console.WriteLine("UDP " + text.Substring(0, 4) + " " + value + " from " + from.Address);
                    }
                }
            }
        }

        // name, padding to 4 bytes, mask, CONQ, then each open TCP connection: local port, remote port, IPv4
        static void Answer(IPEndPoint asker)
        {
            var bytes = new List<byte>(Encoding.ASCII.GetBytes(_device.Name + "\0"));
            while (bytes.Count % 4 != 0)
                bytes.Add(0);
            bytes.AddRange(_device.Mask.GetAddressBytes());
            bytes.AddRange(Encoding.ASCII.GetBytes("CONQ\0"));
            lock (_links)
                foreach (var link in _links)
                {
                    bytes.AddRange(BitConverter.GetBytes((ushort)link.Port));
                    bytes.AddRange(BitConverter.GetBytes((ushort)link.Remote.Port));
                    bytes.AddRange(link.Remote.Address.GetAddressBytes());
                }
            using (var reply = new UdpClient(new IPEndPoint(_device.Address, 0)))
                reply.Send(bytes.ToArray(), bytes.Count, new IPEndPoint(asker.Address, 6202));
            Console.WriteLine("UDP ACKRONCE from " + asker.Address + ", answered from " + _device.Address);
        }

        static void SetAddress(IPAddress address)
        {
            try
            {
                Listen(address);
                _device.Address = address;
            }
            catch (SocketException e)
            {
                Console.WriteLine("cannot move to " + address + " (" + e.Message + "), kept " + _device.Address);
            }
        }
    }
}
