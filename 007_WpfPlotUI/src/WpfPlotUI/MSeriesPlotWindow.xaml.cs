/*
 * A plot window that turns the id/value messages dispatched by PlotWindow into changes to its
 * lists, labels and buttons, and turns button clicks and toggles back into "click-" and "check-"
 * user events. Every incoming message is first shown at the top of the messages list, then the
 * base class strips the "set-", "add-", "enable-" or "clear-" prefix and calls the matching
 * override here with the rest of the id. Unknown ids and unparsable values are reported through
 * LogError, which writes into lbMessages through AddData. ImageToggleButton is a toggle button
 * carrying one image for each checked state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WpfPlotUI
{
	/// <summary>
	/// Interaction logic for MSeriesPlotWindow.xaml
	/// </summary>
	public partial class MSeriesPlotWindow : PlotWindow
	{
		public MSeriesPlotWindow()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Each message reaching UpdateData is inserted at index 0, so the newest is shown first.
		/// This runs before the base class dispatches the same message.
		/// </summary>
		protected override void UpdateDataCore(string id, string data)
		{
			messages.Items.Insert(0, new ListViewItem() { Content = new Message(id, data) });
		}

		protected override void ClearList(string id)
		{
			switch (id)
			{
				// Only "message" and "command" are valid targets. Anything else is reported
				// through LogError, which itself adds a line to lbMessages.
				case "message": lbMessages.Items.Clear(); break;
				case "command": lbCommands.Items.Clear(); break;
				default: LogError("Unknown clear destination."); break;
			}
		}

		/// <summary>
		/// LogError and InFront also call this with "message", so their text appears in lbMessages.
		/// </summary>
		protected override void AddData(string id, string data)
		{
			switch (id)
			{
				case "message": AddItem(lbMessages, data); break;
				case "command": AddItem(lbCommands, data); break;
				default: LogError("Unknown add destination."); break;
			}
		}

		/// <summary>
		/// Appends at the end, unlike the messages list, which inserts at the top.
		/// </summary>
		void AddItem(ListBox box, string data)
		{
			var lbi = new ListBoxItem() { Content = data };
			box.Items.Add(lbi);
		}

		protected override void EnableItem(string id, string data)
		{
			bool enable;

			// The value must pass bool.TryParse, which accepts "true" or "false" in any case. On
			// failure no button changes.
			if (!bool.TryParse(data, out enable))
			{
				LogError("Enable parse failed: \"" + id + "\" = " + data);
				return;
			}

			switch (id)
			{
				case "home": btnHome.IsEnabled = enable; break;
				case "cutoffleft": btnCutoffLeft.IsEnabled = enable; break;
				case "cutoffright": btnCutoffRight.IsEnabled = enable; break;
				case "framing": btnFraming.IsEnabled = enable; break;
				case "pauseafterpen": btnPauseAfterPen.IsEnabled = enable; break;
				case "connect": btnConnect.IsEnabled = enable; break;
				case "start": btnStart.IsEnabled = enable; break;
				case "cancel": btnCancel.IsEnabled = enable; break;
				case "next": btnNextTable.IsEnabled = enable; break;
				case "repeat": btnLastTable.IsEnabled = enable; break;
				// Besides graying the system-menu close command, this sets the flag that OnClosing
				// uses to cancel any close, SafeClose included.
				case "close": EnableWindowsCloseButton(enable); break;

				default:
					LogError("Unknown enable \"" + id + "\" = " + data);
					break;
			}
		}

		/// <summary>
		/// For example, "set-position" with "12.5,40" reaches here as id "position", and SetXY
		/// shows "12.5" in currentX and "40" in currentY.
		/// </summary>
		protected override void SetData(string id, string data)
		{
			switch (id)
			{
				// ActOnBool logs a bad value instead of throwing, so "capture" and "infront" with
				// non-boolean text change nothing.
				case "capture": ActOnBool(data, ForceMouseCapture); break;
				case "infront": ActOnBool(data, InFront); break;
				case "status": lblStatus.Text = data; break;
				case "connection": lblConnection.Text = data; break;
				case "details": jobDetails.Text = data; break;
				case "position": SetXY(data, currentX, currentY); break;
				case "maxstart": SetXY(data, maxStartX, maxStartY); break;
				case "plotspeed": SetDouble(data, speedPlot); break;
				case "cutspeed": SetDouble(data, speedCut); break;
				case "freespeed": SetDouble(data, speedFree); break;
				// SetBool writes IsChecked only when the parsed value differs from the current
				// state.
				case "home": SetBool(data, btnHome, ImageToggleButton.IsCheckedProperty); break;
				case "cutoffleft": SetBool(data, btnCutoffLeft, ImageToggleButton.IsCheckedProperty); break;
				case "cutoffright": SetBool(data, btnCutoffRight, ImageToggleButton.IsCheckedProperty); break;
				case "framing": SetBool(data, btnFraming, ImageToggleButton.IsCheckedProperty); break;
				case "pauseafterpen": SetBool(data, btnPauseAfterPen, ImageToggleButton.IsCheckedProperty); break;

				default:
					// Bad Message
					LogError("Unknown setter \"" + id + "\"");
					break;
			}
		}

		/// <summary>
		/// Shared click handler. It builds the event name from the button name, so "btnStart"
		/// raises "click-start". Buttons whose names lack the "btn" prefix raise nothing.
		/// </summary>
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			var button = e.Source as Button;
			if (button.Name.StartsWith("btn"))
			{
				OnClickEvent(button.Name.Substring(3).ToLower());
			}
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			OnClickEvent("cancel");
		}

		/// <summary>
		/// A dedicated handler is needed here because the generic one would send "click-nexttable".
		/// This one sends "next", matching the id EnableItem uses for this button.
		/// </summary>
		private void btnNextTable_Click(object sender, RoutedEventArgs e)
		{
			OnClickEvent("next");
		}

		/// <summary>
		/// Sends "repeat" rather than "click-lasttable", matching the EnableItem id for
		/// btnLastTable.
		/// </summary>
		private void btnLastTable_Click(object sender, RoutedEventArgs e)
		{
			OnClickEvent("repeat");
		}

		/// <summary>
		/// The name has "btn" stripped and is lowercased. A checked btnFraming raises
		/// "check-framing" with "True", and a null IsChecked is reported as "False".
		/// </summary>
		private void ImageToggleButton_Checked(object sender, RoutedEventArgs e)
		{
			var button = e.Source as ImageToggleButton;
			if (button != null)
			{
				var name = button.Name;
				if (name.StartsWith("btn"))
				{
					name = name.Substring(3);
				}
				OnCheckEvent(name.ToLower(), (button.IsChecked ?? false));
			}
		}
	}

	/// <summary>
	/// A toggle button with one image for each checked state. The static constructor points the
	/// default style lookup at this type, so its look comes from a style keyed by
	/// ImageToggleButton.
	/// </summary>
	public class ImageToggleButton : System.Windows.Controls.Primitives.ToggleButton
	{
		/// <summary>
		/// Both images default to null. Changing either one invalidates measure and render.
		/// </summary>
		public static readonly DependencyProperty UncheckedImageProperty =
			 DependencyProperty.Register("UncheckedImage", typeof(ImageSource),
						typeof(ImageToggleButton), new FrameworkPropertyMetadata(null,
						 FrameworkPropertyMetadataOptions.AffectsMeasure |
						 FrameworkPropertyMetadataOptions.AffectsRender));
		public static readonly DependencyProperty CheckedImageProperty =
			 DependencyProperty.Register("CheckedImage", typeof(ImageSource),
						typeof(ImageToggleButton), new FrameworkPropertyMetadata(null,
						 FrameworkPropertyMetadataOptions.AffectsMeasure |
						 FrameworkPropertyMetadataOptions.AffectsRender));

		static ImageToggleButton()
		{
			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
				typeof(ImageToggleButton),
				new FrameworkPropertyMetadata(typeof(ImageToggleButton)));
		}

		public ImageSource UncheckedImage
		{
			get { return (ImageSource)GetValue(UncheckedImageProperty); }
			set { SetValue(UncheckedImageProperty, value); }
		}

		public ImageSource CheckedImage
		{
			get { return (ImageSource)GetValue(CheckedImageProperty); }
			set { SetValue(CheckedImageProperty, value); }
		}
	}
}
