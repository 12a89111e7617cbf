using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Runtime.CompilerServices;

namespace WpfPlotUI
{
	[ComVisible(true)]
	[ComSourceInterfaces(typeof(IPlotEvents))]
	public class PlotUI : StandardOleMarshalObject, IPlotUI
	{
		private IPlotWindow _window;
		private string _lastPlotter = "";

		/// <summary>
		/// Starts with the M8 plotter. Because _lastPlotter is "", the name differs, so a window is
		/// built but not shown.
		/// </summary>
		public PlotUI()
		{
			SetPlotter("M8");
		}

		#region plot window
		
		/// <summary>
		/// Forgets a window the user closed, so the next ShowWindow builds a new one.
		/// </summary>
		private void Window_Closed(object sender, EventArgs e)
		{
			lock (this)
			{
				_window = null;
			}
		}

		/// <summary>
		/// Shows the stylized WPF interface.
		/// </summary>
		public void ShowWindow()
		{
			try
			{
				lock (this)
				{
					if (_window == null)
					{
						var plotter = _lastPlotter;
						// Cleared so SetPlotter does not return early on the same name and builds
						// the window again.
						_lastPlotter = null;
						SetPlotter(plotter);
					}
					_window.SafeShow();
				}
			}
			catch (Exception e)
			{
				throw e;
			}
		}

		/// <summary>
		/// Hides the stylized WPF interface.
		/// </summary>
		public void HideWindow()
		{
			try
			{
				lock (this)
				{
					if (_window != null)
					{
						_window.SafeHide();
					}
				}
			}
			catch (Exception e)
			{
				throw e;
			}
		}

		public void CloseWindow()
		{
			try
			{
				lock (this)
				{
					if (_window != null)
						_window.SafeClose();
					// Cleared here as well as in Window_Closed, so the next ShowWindow builds a
					// new window.
					_window = null;
				}
			}
			catch (Exception e)
			{
				throw e;
			}
		}

		/// <summary>
		/// Passes the data <paramref name="data"/> to object with id <paramref name="id"/> in the window.
		/// </summary>
		public void UpdateData(string id, string data)
		{
			try
			{
				lock (this)
				{
					// The id "set-plotter" switches plotter. The case below gives
					// AdvantagePlotWindow; any other name, null included, gives MSeriesPlotWindow.
					if (id == "set-plotter")
						SetPlotter(data);
					else if (_window != null)
						_window.UpdateData(id, data);
				}
			}
			catch (Exception e)
			{
				throw e;
			}
		}

		#endregion plot window

		#region events

		/// <summary>
		/// Event handler type for method OnUserEvent.
		/// </summary>
		public delegate void UserEventDelegate(string id, string data);

		/// <summary>
		/// Event to handle to watch user input events (button click, check) in the WPF
		/// plotter UI.
		/// </summary>
		public event UserEventDelegate UserEvent;

		protected virtual void OnUserEvent(string id, string data)
		{
			var handler = UserEvent;
			if (handler != null)
				handler(id, data);
		}

		private void Window_UserEvent(object sender, WpfUserEventArgs e)
		{
			OnUserEvent(e.ID, e.Data);
		}

		#endregion events

		private void SetPlotter(string plotter)
		{
			if (_lastPlotter == plotter)
				return;
			// remove old plotter control
			bool visible = _window != null && _window.IsVisible;
			// Visibility is read before the old window closes, so the new window is shown only if
			// the old one was.
			if (_window != null)
			{
				// Detached before closing, so the old window raises no more events into this
				// object.
				if (_window is PlotWindow)
				{
					var window = _window as PlotWindow;
					window.WpfUserEvent -= Window_UserEvent;
					window.Closed -= Window_Closed;
				}
				CloseWindow();
			}
			switch (plotter)
			{
				case "Quaneren Advantage":
					var ap = new AdvantagePlotWindow();
					ap.WpfUserEvent += Window_UserEvent;
					ap.Closed += Window_Closed;
					_window = ap;
					break;
				default:
					var msp = new MSeriesPlotWindow();
					msp.WpfUserEvent += Window_UserEvent;
					msp.Closed += Window_Closed;
					_window = msp;
					break;
			}
			_lastPlotter = plotter;
			// reload plotter control
			if (visible)
				ShowWindow();
		}
	}
}
