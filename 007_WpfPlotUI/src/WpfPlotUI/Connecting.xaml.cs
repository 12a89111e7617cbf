using System;
using System.Windows;

namespace WpfPlotUI
{
	/// <summary>
	/// Interaction logic for Connecting.xaml: shows how far a connection attempt has come.
	/// </summary>
	public partial class Connecting : Window
	{
		public Connecting()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Shows the progress of the connection in percent; may be called from any thread.
		/// </summary>
		public void UpdateProgress(int percent)
		{
			if (!Dispatcher.CheckAccess())
				Dispatcher.BeginInvoke(new Action<int>(UpdateProgress), percent);
			else
				progress.Value = percent;
		}

		/// <summary>
		/// Shows a status line; may be called from any thread.
		/// </summary>
		public void UpdateStatus(string status)
		{
			if (!Dispatcher.CheckAccess())
				Dispatcher.BeginInvoke(new Action<string>(UpdateStatus), status);
			else
				lblStatus.Text = status;
		}
	}
}
