/*
 * Base window that accepts string id/value messages from any thread, moves them onto its
 * dispatcher thread, and routes them by id prefix ("set-", "add-", "enable-", "clear-") to virtual
 * methods that subclasses override. User actions leave through WpfUserEvent with ids such as
 * "click-…", "check-…" and "closed". Errors are turned into "message" entries passed to AddData.
 * user32 calls force mouse capture and gray the system close command. While capture is forced the
 * window takes focus back, and while closing is disabled OnClosing cancels every close.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Runtime.InteropServices;

namespace WpfPlotUI
{
	public class PlotWindow : Window, IPlotWindow
	{
		/// <summary>
		/// MF_BYCOMMAND and MF_ENABLED are both zero, so enabling passes SC_CLOSE identified by
		/// command with no gray flag.
		/// </summary>
		const uint MF_BYCOMMAND = 0x00000000;
		const uint MF_GRAYED = 0x00000001;
		const uint MF_ENABLED = 0x00000000;
		const uint SC_CLOSE = 0xF060;
		const int WM_SHOWWINDOW = 0x0018;
		const int WM_CLOSE = 0x0010;
		[DllImport("user32.dll")] static extern IntPtr SetCapture(IntPtr hWnd);
		[DllImport("user32.dll")] static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
		[DllImport("user32.dll")] static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

		/// <summary>
		/// Read by OnClosing. It is stored even when no window handle exists yet to gray the menu.
		/// </summary>
		bool _bCloseEnabled = true;
		/// <summary>
		/// While true, OnLostFocus and OnDeactivated refocus the window.
		/// </summary>
		bool _bCaptureForced = false;

		public PlotWindow()
		{
		}

		/// <summary>
		/// True when the caller is not on the window's dispatcher thread. The public methods then
		/// re-post themselves with BeginInvoke and return before the work runs.
		/// </summary>
		protected bool InvokeRequired
		{
			get { return System.Threading.Thread.CurrentThread != this.Dispatcher.Thread; }
		}

		bool IPlotWindow.IsVisible
		{
			get { return this.IsVisible; }
		}

		/// <summary>
		/// On the UI thread the subclass hook runs first, then the message is dispatched by its
		/// prefix.
		/// </summary>
		public void UpdateData(string id, string data)
		{
			if (InvokeRequired)
				this.Dispatcher.BeginInvoke(new Action<string, string>(UpdateData), id, data);
			else
			{
				UpdateDataCore(id, data);
				HandleMessage(new Message(id, data));
			}
		}

		protected virtual void UpdateDataCore(string id, string data)
		{
		}

		// To be called on the UI thread only
		void HandleMessage(Message message)
		{
			// A null or empty id is dropped silently. An id without a dash is logged as unhandled.
			if (string.IsNullOrEmpty(message.ID)) return;
			int nDash = message.ID.IndexOf('-');
			if (nDash < 0)
			{
				LogError("The last message was unhandled");
				return;
			}
			// The id splits at the first dash, and only the prefix is lowercased. "Set-status"
			// becomes SetData("status"), and "set-a-b" passes "a-b".
			string first = message.ID.Substring(0, nDash).ToLower();
			string second = message.ID.Substring(nDash + 1);

			switch (first)
			{
				case "set": SetData(second, message.Value); break;
				case "add": AddData(second, message.Value); break;
				case "enable": EnableItem(second, message.Value); break;
				case "clear": ClearList(second); break;
				default: LogError("The last message was unhandled"); break;
			}
		}

		protected virtual void ClearList(string id) { }
		protected virtual void AddData(string id, string data) { }
		/// <summary>
		/// The base version only checks that the value is a boolean and logs failures. It enables
		/// nothing.
		/// </summary>
		protected virtual void EnableItem(string id, string data)
		{
			bool b;
			if (!bool.TryParse(data, out b))
			{
				LogError("Enable parse failed: \"" + id + "\" = " + data);
				return;
			}
		}

		/// <summary>
		/// Focuses the window if it is inactive and records the flag. It then passes the window's
		/// HWND to SetCapture, or IntPtr.Zero when capture is false.
		/// </summary>
		public void ForceMouseCapture(bool capture)
		{
			if (!this.IsActive)
			{
				this.Focus();
			}
			_bCaptureForced = capture;
			
			if (capture)
			{
				IntPtr wpfWindowHandle = ((HwndSource)PresentationSource.FromVisual(this)).Handle;
				SetCapture(wpfWindowHandle);
			}
			else
			{
				SetCapture(IntPtr.Zero);
			}
		}

		protected void InFront(bool inFront)
		{
			// Only true acts. It logs "Activate" to the message list and brings the window
			// forward.
			if (!inFront) return;
 
			AddData("message", "Activate");
			this.Activate();
		}

		protected virtual void SetData(string id, string data) { }

		/// <summary>
		/// The action runs only on valid boolean text. Otherwise the text is logged.
		/// </summary>
		protected void ActOnBool(string data, Action<bool> action)
		{
			bool b;
			if (bool.TryParse(data, out b))
			{
				action(b);
			}
			else
			{
				LogError("Invalid boolean: \"" + data + "\"");
			}
		}

		/// <summary>
		/// A null current value counts as false. The property is written only when the parsed value
		/// differs.
		/// </summary>
		protected void SetBool(string data, DependencyObject obj, DependencyProperty prop)
		{
			bool b;
			if (bool.TryParse(data, out b))
			{
				bool old = false;
				object o = obj.GetValue(prop);
				if (o == null) old = false; else old = (bool)o;

				if (old != b) obj.SetValue(prop, b);
			}
			else
			{
				LogError("Invalid boolean: \"" + data + "\"");
			}
		}

		/// <summary>
		/// Reformats through ToString, so "3.50" is shown as "3.5". Parsing and formatting both use
		/// the current culture.
		/// </summary>
		protected void SetDouble(string data, ContentControl label)
		{
			double d;
			if (double.TryParse(data, out d))
			{
				label.Content = d.ToString();
			}
			else
			{
				LogError("Invalid double: \"" + data + "\"");
			}
		}

		/// <summary>
		/// Expects "x,y". A FormatException or InvalidOperationException is logged, and both labels
		/// keep their old content.
		/// </summary>
		protected void SetXY(string data, ContentControl x, ContentControl y)
		{
			try
			{
				var p = Point.Parse(data);
				x.Content = p.X.ToString();
				y.Content = p.Y.ToString();
			}
			catch (InvalidOperationException ex)
			{
				LogError(ex);
			}
			catch (FormatException ex)
			{
				LogError(ex);
			}
		}

		protected void LogError(string error)
		{
			LogError("Error", error);
		}

		protected void LogError(Exception ex)
		{
			LogError("Exception", ex.Message);
		}

		/// <summary>
		/// Every LogError overload ends here. Off the UI thread the call is re-posted. Otherwise it
		/// sends "Error: text" or "Exception: text" to AddData("message").
		/// </summary>
		protected void LogError(string id, string message)
		{
			if (this.InvokeRequired)
			{
				this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action<string, string>(LogError), id, message);
			}
			else
				AddData("message", id + ": " + message);
		}

		/// <summary>
		/// Like SafeHide and SafeClose, it can be called from any thread.
		/// </summary>
		public void SafeShow()
		{
			if (InvokeRequired)
				this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(SafeShow));
			else
				this.Show();
		}

		public void SafeHide()
		{
			if (InvokeRequired)
				this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(SafeHide));
			else
				this.Hide();
		}

		public void SafeClose()
		{
			if (InvokeRequired)
				this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(SafeClose));
			else
				this.Close();
		}

		/// <summary>
		/// Handlers receive "click-name" with empty data, "check-name" with "True" or "False", and
		/// "closed" with empty data.
		/// </summary>
		public event EventHandler<WpfUserEventArgs> WpfUserEvent;
		protected void OnWpfUserEvent(string id, string data) { OnWpfUserEvent(new WpfUserEventArgs(id, data)); }
		protected void OnClickEvent(string name) { OnWpfUserEvent(new WpfUserEventArgs("click-" + name, "")); }
		protected void OnCheckEvent(string name, bool b) { OnWpfUserEvent(new WpfUserEventArgs("check-" + name, b.ToString())); }

		protected virtual void OnWpfUserEvent(WpfUserEventArgs e)
		{
			if (WpfUserEvent != null)
				WpfUserEvent(this, e);
		}

		protected override void OnClosed(EventArgs e)
		{
			// "closed" is raised before the base handling of the Closed event.
			OnWpfUserEvent("closed", "");
			base.OnClosed(e);
		}

		protected override void OnLostFocus(RoutedEventArgs e)
		{
			base.OnLostFocus(e);
			// Keeps focus while capture is forced.
			if (_bCaptureForced)
			{
				this.Focus();
			}
		}

		protected override void OnDeactivated(EventArgs e)
		{
			base.OnDeactivated(e);
			if (_bCaptureForced)
			{
				this.Focus();
			}
		}

		/// <summary>
		/// The flag is set first, so closing is blocked even when the handle or system menu is
		/// unavailable and only the graying is skipped.
		/// </summary>
		protected void EnableWindowsCloseButton(bool enabled)
		{
			_bCloseEnabled = enabled;
			IntPtr wpfWindowHandle = new WindowInteropHelper(this).Handle;
			if (wpfWindowHandle != IntPtr.Zero)
			{
				IntPtr hMenu = GetSystemMenu(wpfWindowHandle, false);
				if (hMenu != IntPtr.Zero)
				{
					if (enabled) EnableMenuItem(hMenu, SC_CLOSE, MF_BYCOMMAND | MF_ENABLED);
					else EnableMenuItem(hMenu, SC_CLOSE, MF_BYCOMMAND | MF_GRAYED);
				}
			}
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			// The base handling runs first, so a cancel set by other handlers stands. A disabled
			// close is then cancelled as well.
			base.OnClosing(e);
			if (!e.Cancel && !_bCloseEnabled)
			{
				e.Cancel = true;
			}
		}

	}
}
