using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace WpfPlotUI.AdvantageUI
{
	public partial class KeypadControl : AdvantageControl
	{
		bool _enableTableMessages = false;
		public bool EnableTableMessages
		{
			get { return _enableTableMessages; }
			private set
			{
				_enableTableMessages = value;
				// The two captions always follow the mode flag, so both buttons are renamed
				// together whenever the flag is set.
				SetButtonText(_button1, value ? "Repeat Last Table" : "Plot Current Table");
				SetButtonText(_button2, value ? "Start Next Table" : "Plot Selection");
			}
		}

		void SetButtonText(Button button, string text)
		{
			// Buttons whose content is not a TextBlock keep their existing caption.
			var t = button.Content as TextBlock;
			if (t != null) t.Text = text;
		}

		/// <summary>
		/// Initializes a new instance of the KeypadControl class
		/// </summary>
		/// <param name="enableTableControls">Make the two plot buttons repeat the last table and start the next one (captions and ids) instead of plotting the current table and the selection.</param>
		public KeypadControl(bool enableTableControls)
		{
			InitializeComponent();
			EnableTableMessages = enableTableControls;

			// The same two buttons answer to different ids by mode: "repeat" and "next" with table
			// messages, "start" and "startselection" without, never both pairs.
			var map = new Dictionary<string, UIElement>()
			{
				{ "cancel", _cancelButton },
				{ "findhome", _homeButton },
				{ "pen", _penButton },
				{ "device1", _deviceButton },
				{ "bladechange", _bladeChangeButton }
			};
			
			if (EnableTableMessages)
			{
				map["repeat"] = _button1;
				map["next"] = _button2;
			}
			else
			{
				map["start"] = _button1;
				map["startselection"] = _button2;
			}
			ItemMap = map;
			HandleStandardItems();
		}

		/// <summary>
		/// Initializes a new instance of the KeypadControl class
		/// </summary>
		public KeypadControl()
			: this(false)
		{
		}

		/// <summary>
		/// Point text such as "12.5,3" shows X 12.5 and Y 3; malformed or empty text is ignored and
		/// the labels keep their last values.
		/// </summary>
		void SetPosition(string data)
		{
			try
			{
				var p = Point.Parse(data);
				_xLabel.Text = p.X.ToString();
				_yLabel.Text = p.Y.ToString();
			}
			catch (System.InvalidOperationException)
			{
			}
			catch (System.FormatException)
			{
			}
		}

		public override void SetData(string id, string data)
		{
			switch (id)
			{
				case "position": SetPosition(data); break;
				default:
					base.SetData(id, data);
					break;
			}
		}

		// This is only here because we cannot set certain things through style.  
		private void AdvantageControl_Loaded(object sender, RoutedEventArgs e)
		{
			// Opaque mid-gray, with each channel at 128.
			var gray = new SolidColorBrush(Color.FromArgb(255, 128, 128, 128));
			ResourceManager.SetShapeFill(() => this.TryFindResource("WpfPlotUI.Resources.pen_device.xaml"), "FillShape", gray);
			ResourceManager.SetShapeFill(() => this.TryFindResource("WpfPlotUI.Resources.cutting_device.xaml"), "FillShape", gray);
			ResourceManager.SetShapeFill(() => this.TryFindResource("WpfPlotUI.Resources.blade_change.xaml"), "FillShape1", gray);
			ResourceManager.SetShapeFill(() => this.TryFindResource("WpfPlotUI.Resources.blade_change.xaml"), "FillShape2", gray);
		}
	}
}
