// Example for 002 (Quaneren.Plotting.Ethernet): finds plotters on one network interface, prints each,
// optionally sets the first one's IP, connects to it, sends the command lines given and prints its messages.
//   mono PlotterExample.exe [--interface NAME] [--set-ip ADDRESS] [COMMAND ...]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;

namespace Quaneren.Plotting.Ethernet.Example
{
    class Program
    {
        /// <summary>
        /// Exits with 2 on a usage or interface error, 1 when the search, the IP change or the
        /// connect fails, and 0 otherwise.
        /// </summary>
        static int Main(string[] args)
        {
            string ifaceName = null;
            IPAddress newIP = null;
            var commands = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--interface" && i + 1 < args.Length)
                    ifaceName = args[++i];
                else if (args[i] == "--set-ip" && i + 1 < args.Length && IPAddress.TryParse(args[i + 1], out newIP))
                    i++;
                else if (args[i].StartsWith("--"))
                {
                    Console.Error.WriteLine("usage: PlotterExample.exe [--interface NAME] [--set-ip ADDRESS] [COMMAND ...]");
                    return 2;
                }
                else
                    commands.Add(args[i]);
            }

            var ifaces = NetworkInterface.GetAllNetworkInterfaces();
            // With no --interface the first loopback interface is used; otherwise the name must
            // match exactly.
            var iface = ifaces.FirstOrDefault(n => ifaceName == null ?
                n.NetworkInterfaceType == NetworkInterfaceType.Loopback : n.Name == ifaceName);
            if (iface == null)
            {
                // Lists every interface name so a wrong --interface value can be corrected.
                Console.Error.WriteLine("no interface " + ifaceName + "; there are: " + string.Join(", ", ifaces.Select(n => n.Name)));
                return 2;
            }

            // discovery: UDP ACKRONCE to the interface's broadcast address, answers on port 6202
            Console.WriteLine("searching for plotters on " + iface.Name + " ...");
            var manager = new ConnectionManager(iface);
            // One event serves all three waits below; it stays set after each wait, so it is Reset
            // before reuse.
            var done = new ManualResetEvent(false);
            FindConnectionsCompletedEventArgs found = null;
            manager.FindConnectionsProgressChanged += (s, e) =>
            {
                if (e.NewConnectionEndPointWasFound)
                    Console.WriteLine("  found at " + e.ProgressPercentage + "%: " + e.ConnectionEndPoint.Name);
            };
            // The result is stored before Set, so it is assigned by the time WaitOne returns.
            manager.FindConnectionsCompleted += (s, e) => { found = e; done.Set(); };
            // The search is given a five-second span.
            manager.FindConnectionsAsync(TimeSpan.FromSeconds(5));
            done.WaitOne();
            if (found.Error != null)
            {
                Console.Error.WriteLine("search failed: " + found.Error.Message);
                return 1;
            }
            // Every plotter found is listed before one is chosen.
            foreach (var p in found.Result)
            {
                Console.WriteLine("plotter " + p.Name + " at " + p.IPAddress + " mask " + p.Mask +
                    (p.IsConnected ? ", connected to" : ", no connections"));
                foreach (var c in p.Connections)
                    Console.WriteLine("  port " + c.ControllerPort + " <-> " + c.HostIP + ":" + c.HostPort);
            }
            // Only the first plotter found is configured and connected to.
            ConnectionEndPoint plotter = found.Result.FirstOrDefault();
            if (plotter == null)
            {
                Console.Error.WriteLine("no plotter found on " + iface.Name);
                return 1;
            }

            // Without --set-ip the plotter keeps the address it was found at.
            if (newIP != null)
            {
                Console.WriteLine("setting " + plotter.Name + " to " + newIP + " ...");
                SetIPCompletedEventArgs set = null;
                done.Reset();
                plotter.SetIPCompleted += (s, e) => { set = e; done.Set(); };
                plotter.SetIPAsync(newIP);
                done.WaitOne();
                // A missing EndPoint counts as failure even when no Error is given.
                if (set.Error != null || set.EndPoint == null)
                {
                    Console.Error.WriteLine("the plotter did not confirm " + newIP +
                        (set.Error != null ? ": " + set.Error.Message : ""));
                    return 1;
                }
                // From here on the endpoint from the completion is used, so the connection goes to
                // the new address.
                plotter = set.EndPoint;
                Console.WriteLine(plotter.Name + " now answers at " + plotter.IPAddress);
            }

            // main (TCP 23) and alt (TCP 29) channels
            using (var com = new PlotterCommunicator())
            {
                ConnectCompletedEventArgs connected = null;
                done.Reset();
                com.Message += (s, e) => Console.WriteLine("plotter: " + e.Message);
                com.ConnectProgressChanged += (s, e) => Console.WriteLine("connecting " + e.ProgressPercentage + "%");
                com.ConnectCompleted += (s, e) => { connected = e; done.Set(); };
                com.ConnectAsync(plotter);
                done.WaitOne();
                // Success alone decides whether the connection is used.
                if (!connected.Success)
                {
                    Console.Error.WriteLine("could not connect to " + plotter.IPAddress);
                    return 1;
                }
                Console.WriteLine("connected to " + plotter.IPAddress);
                foreach (var command in commands)
                {
                    Console.WriteLine("> " + command);
                    // Each command goes out as one line with a trailing newline, 300 ms apart.
                    com.SendMessage(command + "\n");
                    Thread.Sleep(300);
                }
                // A further 700 ms passes before Shutdown, during which Message events still
                // print; the using block then disposes the communicator.
                Thread.Sleep(700);
                com.Shutdown();
            }
            return 0;
        }
    }
}
