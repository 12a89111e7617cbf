using Quaneren.Plotting.Ethernet;
using WpfPlotUI;

using System;
using System.ComponentModel;
using System.Net;
using System.Timers;
using System.Windows;

namespace Quaneren.Plotting
{

	/// <summary>
	/// Provides common methods for the ActiveX and legacy application interfaces to the new single instance plotters. 
	/// </summary>
	public abstract class CommonServer
	{
		PlotUI _ui;
		Timer _timeout;
		object _timeoutLock = new object();
		Plotter _plotter;
		PlotterCommunicator _com;
		ConnectionEndPoint _ep;
		PlotterRegistryInformation _info;
		Connecting _connecting;
		string _name;

		/// <summary>
		/// Gets the internal plotter instance.
		/// </summary>
		internal Plotter Plotter { get { return _plotter; } }

		/// <summary>
		/// Gets if the server is connected to a plotter using an ethernet connection.
		/// </summary>
		public bool IsConnected { get; private set; }

		/// <summary>
		/// Gets information about plotter selection.
		/// </summary>
		public PlotterRegistryInformation Info { get { return _info; } }

		/// <summary>
		/// Gets if the plot window is shown once a connection attempt completes.
		/// </summary>
		protected virtual bool ShowWindow { get { return true; } }

		/// <summary>
		/// Initializes a new instance of the CommonServer class.
		/// </summary>
		public CommonServer(string name)
		{
			_ui = new PlotUI();
			_info = new PlotterRegistryInformation(PlotterRegistryInformation.LegacyPlotterSource.PatternSmith2005v76);
			_name = name;
		}

		/// <summary>
		/// Starts the common server.
		/// </summary>
		public virtual void Start()
		{
			LoadPlotter(_name);
		}
		 
		/// <summary>
		/// Loads the named plotter.
		/// </summary>
		protected virtual void LoadPlotter(string name)
		{
			// Any earlier plotter and communicator are unhooked and shut down first, so reloading
			// never leaves two plotters feeding the same UI.
			CleanupConnection();

			_com = new PlotterCommunicator();
			_plotter = Plotter.Load(_com, name);

			_plotter.UpdateUI += _ui.UpdateData;
			_plotter.Exit += Plotter_Exit;

			_ui.UserEvent += _plotter.UIEvent;
			_com.ConnectCompleted += Com_ConnectCompleted;
			_com.ConnectProgressChanged += Com_ConnectProgressChanged;

			// This one-shot 5 second timer only starts if none is pending; entering the state
			// again does not restart the countdown.
			Plotter.AddStateMagic("StartTimeout", () =>
			{
				lock (_timeoutLock)
				{
					if (_timeout != null)
						return;

					_timeout = new Timer(5000);
					_timeout.AutoReset = false;
					_timeout.Elapsed += (s, e) =>
					{
						// System.Timers.Timer raises Elapsed on a thread pool thread. CleanupTimer
						// returns true only to whichever caller clears the timer, so run-timeout
						// is not sent once CancelTimeout has already run.
						if (CleanupTimer())
							Plotter.UIEvent("run-timeout", "");
					};
					_timeout.Start();
				}
			});

			Plotter.AddEventMagic("CancelTimeout", () =>
			{
				CleanupTimer();
				return true;
			});
		}

		private bool CleanupTimer()
		{
			lock (_timeoutLock)
			{
				if (_timeout != null)
				{
					_timeout.Stop();
					_timeout = null;
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Asynchronously connects to the plotter.
		/// </summary>
		public void Connect()
		{
			// This starts lazily on first use, and also after Disconnect has cleared the
			// communicator.
			if (_com == null)
				Start();

			// A connection is only attempted when Port is 4 and ToolIP parses as an address; every
			// other case falls through to the setup message.
			if (_info.Port == 4)
			{
				IPAddress address;

				if (IPAddress.TryParse(_info.ToolIP, out address))
				{
					_connecting = new Connecting();
					// Clearing the field when the user closes the window stops later progress and
					// completion callbacks from touching a closed window.
					_connecting.Closed += (s, e) => _connecting = null;
					_connecting.UpdateProgress(0);
					_connecting.UpdateStatus(String.Format("Connecting to {0} on {1}.", _info.ToolName, address.ToString()));
					_connecting.Show();

					var subnet = new IPAddress(new byte[] { 255, 255, 255, 0 });

					_ep = new ConnectionEndPoint(_info.ToolName, address, subnet, null);
					_com.ConnectAsync(_ep);
					return;
				}
			}

			MessageBox.Show("First use plotter setup to find an ethernet connection.");
		}

		void Com_ConnectCompleted(object sender, Quaneren.Plotting.Ethernet.ConnectCompletedEventArgs e)
		{
			if (_connecting != null)
			{
				_connecting.Close();
				_connecting = null;
			}

			// The window and UILoaded are handled for both success and failure, so the UI always
			// starts with its toggle items disabled.
			if (ShowWindow)
				_ui.ShowWindow();

			_plotter.UILoaded();

			if (e.Success)
			{
				_plotter.UIEvent("run-Connected", String.Format("Connected to {0} at {1}", _ep.Name, _ep.IPAddress));
				IsConnected = true;

				OnConnected(EventArgs.Empty);
			}
			else
			{
				_plotter.UIEvent("run-ConnectFailed", "");
				OnConnectionFailed(EventArgs.Empty);
			}
		}

		/// <summary>
		/// Occurs when the M8 has been connected.
		/// </summary>
		public event EventHandler Connected;

		/// <summary>
		/// Raises the Connected event.
		/// </summary>
		/// <param name="e">The event extra parameters.</param>
		protected virtual void OnConnected(EventArgs e)
		{
			if (Connected != null)
				Connected(this, e);
		}

		/// <summary>
		/// Occurs when the M8 failed to connect.
		/// </summary>
		public event EventHandler ConnectionFailed;

		/// <summary>
		/// Raises the ConnectionFailed event.
		/// </summary>
		/// <param name="e">The event extra parameters.</param>
		protected virtual void OnConnectionFailed(EventArgs e)
		{
			if (ConnectionFailed != null)
				ConnectionFailed(this, e);
		}

		/// <summary>
		/// Occurs when the M8 has been disconnected.
		/// </summary>
		public event EventHandler Disconnected;

		/// <summary>
		/// Raises thr Disconnected event.
		/// </summary>
		/// <param name="e">The event extra parameters.</param>
		protected virtual void OnDisconnected(EventArgs e)
		{
			if (Disconnected != null)
				Disconnected(this, e);
		}

		void Com_ConnectProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			if (_connecting != null)
				_connecting.UpdateProgress(e.ProgressPercentage);
		}

		void CleanupConnection()
		{
			CleanupTimer();
			
			IsConnected = false;

			if (_plotter != null)
			{
				// The discarded plotter and communicator are detached from the UI and this server
				// before being shut down, so they cannot raise events into the next connection.
				_plotter.UpdateUI -= _ui.UpdateData;
                _plotter.Exit -= Plotter_Exit;
				_ui.UserEvent -= _plotter.UIEvent;

				_plotter.Shutdown();
				_plotter = null;
			}

			if (_com != null)
			{
				_com.ConnectCompleted -= Com_ConnectCompleted;
				_com.ConnectProgressChanged -= Com_ConnectProgressChanged;
				_com.Dispose();
				_com = null;
			}
		}

		protected void Plotter_Exit(object sender, EventArgs e)
		{
			Disconnect();
		}

		/// <summary>
		/// Disconnects from the M8.
		/// </summary>
		public void Disconnect()
		{
			CleanupConnection();

			OnDisconnected(EventArgs.Empty);
		}

		/// <summary>
		/// Shuts down the server.
		/// </summary>
		public void Shutdown()
		{
			Disconnect();
			_ui.CloseWindow();
			_ui = null;
		}
	}
}
