using System;
using System.Net;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Quaneren.Plotting.Example
{
	/// <summary>
	/// Does the COM host's part for PlotterServer: Start, Connect, one command list once connected,
	/// the plot data asked for by the plot window's Start button, its events printed, Shutdown.
	/// Usage: TelmeToExample [PLOTTER-IP [TOOL-NAME]]. With an address it first stores the plotter
	/// setup (HKCU\Software\Quaneren\PatternSmith 2005v76\Plotter\HOST: port 4, tool ip, tool name).
	/// </summary>
	static class Program
	{
		[STAThread]
		static int Main(string[] args)
		{
			var server = new PlotterServer();
			if (args.Length > 0)
			{
				using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Quaneren\PatternSmith 2005v76\Plotter\" + server.Info.CurrentHostName))
				{
					key.SetValue("port", 4, RegistryValueKind.DWord);
					key.SetValue("tool ip", args[0]);
					key.SetValue("tool name", args.Length > 1 ? args[1] : "M8");
				}
			}

			IPAddress address;
			if (server.Info.Port != 4 || !IPAddress.TryParse(server.Info.ToolIP, out address))
			{
				// Connect says so itself, in a message box.
				server.Connect();
				server.Shutdown();
				Console.WriteLine("No plotter is set up: give its address, TelmeToExample 127.0.0.1");
				return 1;
			}

			var dispatcher = Dispatcher.CurrentDispatcher;
			var stopped = false;
			Action stop = () => dispatcher.BeginInvoke(new Action(() =>
			{
				if (stopped)
					return;
				stopped = true;
				server.Shutdown();
				Console.WriteLine("Shut down.");
				dispatcher.InvokeShutdown();
			}));
			server.Connected += (s, e) =>
			{
				Console.WriteLine("Connected to {0} at {1}.", server.Info.ToolName, server.Info.ToolIP);
				Send(server, "setup", "PU", "PA 0,0", "PD", "PA 10,0", "PA 10,5", "PU");
				Console.WriteLine("Click Start for plot data; close the plot window to end.");
			};
			server.ConnectionFailed += (s, e) => { Console.WriteLine("Connection failed."); stop(); };
			server.Disconnected += (s, e) => { Console.WriteLine("Disconnected."); stop(); };
			server.DataRequest += (id, data) =>
			{
				Console.WriteLine("DataRequest({0}, \"{1}\")", id, data);
				Send(server, id, "PU", "PA 2,2", "PD", "PA 4,2", "PA 4,4", "PA 2,2", "PU");
			};

			// A host starts the server from its own message loop.
			dispatcher.BeginInvoke(new Action(() => { server.Start(); server.Connect(); }));
			Dispatcher.Run();
			return 0;
		}

		static void Send(PlotterServer server, string id, params string[] commands)
		{
			server.BeginCommandList(id);
			foreach (var command in commands)
				server.SendCommand(id, command);
			server.EndCommandList(id);
			Console.WriteLine("Sent {0}: {1}", id, string.Join("; ", commands));
		}
	}
}
