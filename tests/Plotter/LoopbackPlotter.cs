using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Quaneren.Plotting;
using Quaneren.Plotting.Ethernet;
using Xunit;

namespace Quaneren.Tests.M8
{
	/// <summary>
	/// The M8 plotter loaded from the real resources, its PlotterCommunicator connected to a
	/// device played by the test on loopback (channels 23 and 29 of 127.0.4.7).
	/// </summary>
	sealed class LoopbackPlotter : IDisposable
	{
		/// <summary>The tests that use it run one at a time (one device address).</summary>
		public const string Collection = "M8 device on loopback";

		static readonly IPAddress Address = IPAddress.Parse("127.0.4.7");
		const int Timeout = 5000;

		readonly TcpListener _main = new TcpListener(Address, 23);
		readonly TcpListener _alt = new TcpListener(Address, 29);
		readonly TcpClient _device;
		readonly TcpClient _deviceAlt;
		readonly StreamReader _reader;
		readonly StreamWriter _writer;

		public readonly PlotterCommunicator Com = new PlotterCommunicator();
		public readonly Plotter Plotter;
		public readonly BlockingCollection<string> UI = new BlockingCollection<string>();
		public readonly BlockingCollection<string> Magic = new BlockingCollection<string>();

		public LoopbackPlotter()
		{
			Plotter = Plotter.Load(Com, "M8");
			Plotter.UpdateUI += (id, data) => UI.Add(id + " " + data);
			Plotter.AddStateMagic("StartTimeout", () => Magic.Add("StartTimeout"));
			Plotter.AddEventMagic("CancelTimeout", () => { Magic.Add("CancelTimeout"); return true; });

			// Both listeners are started, and accepts begun, before ConnectAsync, so neither
			// channel is refused.
			_main.Start();
			_alt.Start();
			var connected = new TaskCompletionSource<bool>();
			Com.ConnectCompleted += (s, e) => connected.TrySetResult(e.Success);
			var main = _main.AcceptTcpClientAsync();
			var alt = _alt.AcceptTcpClientAsync();
			Com.ConnectAsync(new ConnectionEndPoint("M8", Address, IPAddress.Parse("255.255.255.0"), null));
			// The accepts and the completed event must all come within 5 s.
			Assert.True(Task.WaitAll(new Task[] { main, alt, connected.Task }, Timeout), "no connection");
			Assert.True(connected.Task.Result);
			_device = main.Result;
			_deviceAlt = alt.Result;
			_device.ReceiveTimeout = Timeout;
			_reader = new StreamReader(_device.GetStream());
			// Lines go out ending in CR LF and are flushed at once, so each Send reaches the
			// plotter immediately.
			_writer = new StreamWriter(_device.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
		}

		/// <summary>The device sends a line.</summary>
		public void Send(string line)
		{
			_writer.WriteLine(line);
		}

		/// <summary>The next command the device receives (blank lines skipped).</summary>
		public string Command()
		{
			string line;
			// Blank lines the plotter sends between commands are skipped.
			while ((line = _reader.ReadLine()) == "")
				;
			return line;
		}

		/// <summary>Waits until <paramref name="item"/> arrives; returns what came before it.</summary>
		public string Expect(BlockingCollection<string> items, string item)
		{
			var before = "";
			var deadline = DateTime.UtcNow.AddMilliseconds(Timeout);
			string s;
			// The wait is the time left, held at 0 or more: -1 would make TryTake wait forever,
			// and other negative values throw. Items before the wanted one are taken off and
			// returned.
			while (items.TryTake(out s, Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)))
			{
				if (s == item)
					return before;
				before += s + "\n";
			}
			throw new Xunit.Sdk.XunitException("\"" + item + "\" did not come; came:\n" + before);
		}

		public void Expect(string ui)
		{
			Expect(UI, ui);
		}

		/// <summary>run-Connected, the ID command, the device's READY: the plotter is in Ready.</summary>
		public void Handshake()
		{
			Plotter.UILoaded();
			Plotter.UIEvent("run-Connected", "Connected to M8 at " + Address);
			Assert.Equal("ID", Command());
			Send("READY M8");
			Sync();
		}

		/// <summary>Waits until the device's lines sent so far have been handled.</summary>
		public void Sync()
		{
			// Lines are handled in order, so the set-position for this marker comes only after
			// every earlier line has been handled.
			Send("POS 0.5,0.5");
			Expect("set-position 0.5,0.5");
		}

		public void Dispose()
		{
			Plotter.Shutdown();
			Com.Dispose();
			_device.Close();
			_deviceAlt.Close();
			_main.Stop();
			_alt.Stop();
		}
	}
}
