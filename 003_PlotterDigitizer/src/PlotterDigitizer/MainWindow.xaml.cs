/*
 * Connects the DigitizeView to the window: its events update the prompt text, tool label and
 * connect buttons, while button clicks call into the view. Closing the window shuts the view's
 * server down, and Save writes all canvas paths as a psxml file.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using System.Xml.Linq;

namespace PlotterDigitizer
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow
	{
		public MainWindow() {
			InitializeComponent();

			View.UpdatePrompt += (s, e) => prompt.Text = e.Prompt;
			View.UpdateTool += (s, e) => SetTool(e.Prompt);
			View.Connected += (s, e) => prompt.Text = "Connected. Waiting for Digitizer.";
			View.ConnectionFailed += (s, e) => { prompt.Text = "Connection failed."; CanConnect(true); };
			// Connect is enabled again only once the view reports failure or disconnection;
			// Disconnect_Click leaves the buttons as they are.
			View.Disconnected += (s, e) => { prompt.Text = "Disconnected."; CanConnect(true); };
		}

		protected override void OnClosed(EventArgs e) {
			View.Shutdown();
			base.OnClosed(e);
		}

		private void CanConnect(bool can) {
			ConnectButton.IsEnabled = can;
			DisconnectButton.IsEnabled = !can;
		}

		private void Connect_Click(object sender, RoutedEventArgs e) {
			CanConnect(false);
			prompt.Text = "Connecting...";
			View.Connect();
		}

		private void Disconnect_Click(object sender, RoutedEventArgs e) {
			prompt.Text = "Disconnecting...";
			View.Disconnect();
		}

		private void Tool_Click(object sender, RoutedEventArgs e) {
			// The clicked button's caption is sent to the view as the tool event name.
			var button = e.OriginalSource as Button;
			if (button != null && button.Content != null)
				View.SetTool(button.Content.ToString());
		}
		
		private void SetTool(string name) {
			tool.Text = name;
			foreach (var item in Tools.Items) {
				var button = item as Button;
				if (button != null) {
					// Case-insensitive match on a string caption, which checks the matching button
					// and unchecks all others.
					bool check = button.Content != null && button.Content is string &&
						button.Content.ToString().ToLower() == name.ToLower();
					button.SetValue(ToggleButton.IsCheckedProperty, check);
				}
			}
		}

		private void Save_Executed(object sender, ExecutedRoutedEventArgs e) {
			var dlg = new SaveFileDialog {
				Filter = "Psxml Document (*.psxml)|*.psxml"
			};
			if (dlg.ShowDialog() == true) {
				// Exports every path on the canvas, including any shape still in progress.
				XDocument psxml = PsxmlHelper.ToPsxml(View.Paths);
				psxml.Save(dlg.FileName);
			}
		}

	}
}
