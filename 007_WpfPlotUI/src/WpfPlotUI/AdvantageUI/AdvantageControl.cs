/*
 * Provides a base WPF user control that finds child elements by string id through ItemMap. It
 * gives a fixed set of ids hover, press, enable and checked-state animations, and reports user
 * input through UserEvent as "click-<id>" or "check-<id>" with a string payload. A derived control
 * fills ItemMap with its own elements and then calls HandleStandardItems once. After that, the
 * host pushes values in by the same ids through SetData and EnableItem. Ids that are absent, map
 * to null or have the wrong element type are skipped silently. Colour animations build a fresh
 * animated SolidColorBrush and hand it to ResourceManager.SetShapeFill along with a lookup of a
 * resource on this control.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace WpfPlotUI.AdvantageUI
{
	public class AdvantageControl : System.Windows.Controls.UserControl
	{
		/// <summary>
		/// Raised for every reported click or check; the first argument is the prefixed item id,
		/// and the second is empty for clicks or "True"/"False" for checks.
		/// </summary>
		public event EventHandler<UserEventArgs> UserEvent;
		protected void OnButtonClick(string name)
		{
			// Copying the delegate to a local before the null check means a handler removed on
			// another thread cannot leave a null delegate between the check and the call.
			var handler = UserEvent;
			if (handler != null)
				handler(this, new UserEventArgs("click-" + name, ""));
		}
		/// <summary>
		/// Reports each Click under the captured name; calling this again for the same button adds
		/// a second report per click.
		/// </summary>
		protected void HandleClick(ButtonBase button, string name)
		{
			button.Click += (s, e) =>
			{
				OnButtonClick(name);
			};
		}
		/// <summary>
		/// ToggleButton flips IsChecked before it raises Click, so inverting it here undoes the
		/// user's toggle. The checked look then changes only through SetData, and the click is
		/// merely reported. A null value read here counts as unchecked and is set to true.
		/// </summary>
		protected void HandleStatelessClick(ToggleButton button, string name)
		{
			button.Click += (s, e) =>
			{
				bool isChecked = button.IsChecked ?? false;
				button.IsChecked = !isChecked;
				OnButtonClick(name);
			};
		}
		/// <summary>
		/// bool.ToString gives "True" or "False", which SetCheck parses back if the host echoes it
		/// through SetData.
		/// </summary>
		protected void OnButtonCheck(string name, bool data)
		{
			var handler = UserEvent;
			if (handler != null)
				handler(this, new UserEventArgs("check-" + name, data.ToString()));
		}
		/// <summary>
		/// Unlike HandleStatelessClick, this keeps the toggled state and reports it as
		/// "check-&lt;name&gt;"; a null state is sent as false.
		/// </summary>
		protected void HandleToggle(ToggleButton button, string name)
		{
			button.Click += (s, e) =>
			{
				OnButtonCheck(name, button.IsChecked ?? false);
			};
		}
		#region Control notification/selecting
		/// <summary>
		/// Maps the ids used by SetData, EnableItem and the standard handlers to elements. Derived
		/// controls must assign it before HandleStandardItems, which does nothing while it is null.
		/// </summary>
		protected IDictionary<string, UIElement> ItemMap { get; set; }
		protected void HandleStandardItems()
		{
			if (ItemMap == null) return;
			// Specific handlers are attached first, and the loop below then adds click reporting
			// to every button in the map, including these. Running this method twice subscribes
			// everything a second time.
			Assign<ButtonBase>("cancel", e =>
			{
				e.MouseEnter += CancelButton_MouseEnter;
				e.MouseLeave += CancelButton_MouseLeave;
				e.PreviewMouseDown += CancelButton_PreviewMouseDown;
				e.PreviewMouseUp += CancelButton_PreviewMouseUp;
			});
			Assign<ButtonBase>("home", e =>
			{
				e.MouseEnter += HomeButton_MouseEnter;
				e.MouseLeave += HomeButton_MouseLeave;
				e.PreviewMouseDown += HomeButton_PreviewMouseDown;
				e.PreviewMouseUp += HomeButton_PreviewMouseUp;
			});
			// findhome reuses the home handlers, which animate shapes of the same home_button
			// resource, so hovering either button animates the same shapes.
			Assign<ButtonBase>("findhome", e =>
			{
				e.MouseEnter += HomeButton_MouseEnter;
				e.MouseLeave += HomeButton_MouseLeave;
				e.PreviewMouseDown += HomeButton_PreviewMouseDown;
				e.PreviewMouseUp += HomeButton_PreviewMouseUp;
			});
			// Hover fades opacity from 1.0 to 0.75 on enter and back on leave. Checked and
			// Unchecked share one handler, which reads IsChecked to pick the animation direction.
			Assign<ToggleButton>("pen", e =>
			{
				e.IsEnabledChanged += (s, _) => { SetButtonEnabledEffect(e); };
				e.MouseEnter += (s, _) => { SetButtonHoverEffect(e, 1.0, 0.75); };
				e.MouseLeave += (s, _) => { SetButtonHoverEffect(e, 0.75, 1.0); };
				e.Checked += PenChecked;
				e.Unchecked += PenChecked;
			});
			Assign<ToggleButton>("device1", e =>
			{
				e.IsEnabledChanged += (s, _) => { SetButtonEnabledEffect(e); };
				e.MouseEnter += (s, _) => { SetButtonHoverEffect(e, 1.0, 0.75); };
				e.MouseLeave += (s, _) => { SetButtonHoverEffect(e, 0.75, 1.0); };
				e.Checked += Device1Checked;
				e.Unchecked += Device1Checked;
			});
			// Unlike pen and device1, bladechange gets no blur when disabled.
			Assign<ToggleButton>("bladechange", e =>
			{
				e.MouseEnter += (s, _) => { SetButtonHoverEffect(e, 1.0, 0.75); };
				e.MouseLeave += (s, _) => { SetButtonHoverEffect(e, 0.75, 1.0); };
				e.Checked += BladeChangeChecked;
				e.Unchecked += BladeChangeChecked;
			});
			// ToggleButton is tested first because it derives from ButtonBase; with the tests
			// reversed, toggle buttons would get plain click handling and keep their toggled
			// state.
			foreach (var item in ItemMap)
			{
				if (item.Value is ToggleButton)
					HandleStatelessClick(item.Value as ToggleButton, item.Key);
				else if (item.Value is ButtonBase)
					HandleClick(item.Value as ButtonBase, item.Key);
			}
		}
		/// <summary>
		/// Runs assign only when id is present, non-null and of type T; anything else is skipped
		/// without error, so a control's map may leave out any standard id.
		/// </summary>
		private void Assign<T>(string id, Action<T> assign) where T: class
		{
			UIElement item;
			if (ItemMap == null) return;
			if (!ItemMap.TryGetValue(id, out item)) return;
			if (item == null) return;
			if (item is T)
				assign(item as T);
		}
		/// <summary>
		/// Only TextBlock and ToggleButton items react: a TextBlock shows data as is, and a
		/// ToggleButton needs data that parses as a boolean. Other element types ignore the call.
		/// </summary>
		public virtual void SetData(string id, string data)
		{
			if (ItemMap == null) return;
			UIElement item;
			if (!ItemMap.TryGetValue(id, out item)) return;
			if (item == null) return;
			if (item is TextBlock)
				(item as TextBlock).Text = data;
			if (item is ToggleButton)
				SetCheck(item as ToggleButton, data);
		}
		private void SetCheck(ToggleButton button, string data)
		{
			bool b;
			// bool.TryParse accepts "true" or "false" in any letter case, with surrounding
			// whitespace; anything else, including null, leaves the button unchanged.
			if (!bool.TryParse(data, out b)) return;
			button.IsChecked = b;
		}
		/// <summary>
		/// Sets IsEnabled on any mapped element. For example, EnableItem("pen", "false") disables
		/// the pen toggle, whose IsEnabledChanged handler then blurs it. Unparsable data is
		/// ignored.
		/// </summary>
		public virtual void EnableItem(string id, string data)
		{
			if (ItemMap == null) return;
			UIElement item;
			if (!ItemMap.TryGetValue(id, out item)) return;
			if (item == null) return;
			bool enable;
			if (!bool.TryParse(data, out enable)) return;
			item.IsEnabled = enable;
		}
		#endregion
		#region visual effects
		/// <summary>
		/// Disabled buttons get a box blur of radius 10; re-enabling clears the effect by setting
		/// it to null.
		/// </summary>
		protected void SetButtonEnabledEffect(ToggleButton button)
		{
			button.Effect = 
				button.IsEnabled
				? null
				: new System.Windows.Media.Effects.BlurEffect
				{
					KernelType = System.Windows.Media.Effects.KernelType.Box,
					Radius = 10,
					RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance
				};
		}
		/// <summary>
		/// Animates opacity over 250 ms, all of it decelerating. From is explicit, so each hover
		/// restarts from that value rather than from the current opacity.
		/// </summary>
		protected void SetButtonHoverEffect(ToggleButton button, double from, double to)
		{
			button.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation
			{
				From = from,
				To = to,
				Duration = new Duration(TimeSpan.Parse("0:0:0.25")),
				DecelerationRatio = 1.0
			});
		}
		/// <summary>
		/// state picks the direction: true animates from the unchecked to the checked colour, and
		/// false or null the reverse. Each call makes a new brush, so the shape's fill is replaced
		/// rather than an existing brush being re-animated.
		/// </summary>
		protected void AnimateFill(
			bool? state,
			Color checkedColor, Color uncheckedColor,
			string resource, string fillName,
			Duration duration)
		{
			// animate colors
			System.Windows.Media.Animation.ColorAnimation anim =
				state ?? false
				? new System.Windows.Media.Animation.ColorAnimation
				{
					From = uncheckedColor,
					To = checkedColor,
					Duration = duration,
					DecelerationRatio = 1.0
				}
				: new System.Windows.Media.Animation.ColorAnimation
				{
					From = checkedColor,
					To = uncheckedColor,
					Duration = duration,
					DecelerationRatio = 1.0
				};
			// get animated color brush
			SolidColorBrush brush = new SolidColorBrush();
			// The animation is started on the brush before it is handed to SetShapeFill.
			brush.BeginAnimation(SolidColorBrush.ColorProperty, anim);
			// assign back to resource
			ResourceManager.SetShapeFill(
				() => this.TryFindResource(resource),
				fillName, brush);
		}
		/// <summary>
		/// duration goes through TimeSpan.Parse, so "0:0:0.25" means 250 milliseconds, and a
		/// malformed string throws FormatException.
		/// </summary>
		private System.Windows.Media.Animation.DoubleAnimation GetOpacityAnimation(
			double from, double to, string duration)
		{
			return new System.Windows.Media.Animation.DoubleAnimation
			{
				From = from,
				To = to,
				Duration = new Duration(TimeSpan.Parse(duration)),
				DecelerationRatio = 1.0
			};
		}
		#endregion
		#region specific events
		/// <summary>
		/// Subscribed to both Checked and Unchecked of the pen toggle. It looks the button up in
		/// ItemMap rather than using sender, and returns if the id is missing or is not a
		/// ToggleButton.
		/// </summary>
		private void PenChecked(object sender, EventArgs e)
		{
			UIElement item;
			if (!ItemMap.TryGetValue("pen", out item)) return;
			if (!(item is ToggleButton)) return;
			ToggleButton button = item as ToggleButton;
			AnimateFill(
				button.IsChecked,
				Color.FromArgb(0xff, 0x00, 0x08, 0x4b),
				Color.FromArgb(0xff, 0x80, 0x80, 0x80),
				"WpfPlotUI.Resources.pen_device.xaml", "FillShape",
				new Duration(TimeSpan.Parse("0:0:0.25")));
		}
		/// <summary>
		/// Same pattern as PenChecked, applied to the device1 toggle and the cutting_device
		/// resource.
		/// </summary>
		private void Device1Checked(object sender, EventArgs e)
		{
			UIElement item;
			if (!ItemMap.TryGetValue("device1", out item)) return;
			if (!(item is ToggleButton)) return;
			ToggleButton button = item as ToggleButton;
			AnimateFill(
				button.IsChecked,
				Color.FromArgb(0xff, 0xaf, 0x87, 0x2c),
				Color.FromArgb(0xff, 0x80, 0x80, 0x80),
				"WpfPlotUI.Resources.cutting_device.xaml", "FillShape",
				new Duration(TimeSpan.Parse("0:0:0.25")));
		}
		/// <summary>
		/// Animates two shapes of the blade_change resource together. Each moves toward its own
		/// checked colour, but both go from and to the same unchecked colour.
		/// </summary>
		private void BladeChangeChecked(object sender, EventArgs e)
		{
			UIElement item;
			if (!ItemMap.TryGetValue("bladechange", out item)) return;
			if (!(item is ToggleButton)) return;
			ToggleButton button = item as ToggleButton;
			var duration = new Duration(TimeSpan.Parse("0:0:0.25"));
			var checkedColor1 = Color.FromArgb(0xff, 0x09, 0x88, 0xff);
			var checkedColor2 = Color.FromArgb(0xff, 0x00, 0xb7, 0xf3);
			var uncheckedColor = Color.FromArgb(0xff, 0x80, 0x80, 0x80);
			var resource = "WpfPlotUI.Resources.blade_change.xaml";
			AnimateFill(
				button.IsChecked,
				checkedColor1, uncheckedColor, resource, "FillShape1", duration);
			AnimateFill(
				button.IsChecked,
				checkedColor2, uncheckedColor, resource, "FillShape2", duration);
		}
		/// <summary>
		/// Home buttons move FillShape1 and FillShape3 through three levels: enter goes from rest
		/// to hover, press from hover to pressed, release from pressed to hover, and leave from
		/// hover to rest. For FillShape1 that is E6 to F1 on enter and F1 to F6 on press. Every
		/// From is fixed, so each animation starts from its listed colour whatever is currently
		/// shown.
		/// </summary>
		protected virtual void HomeButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
		{
			// animate colors
			var anim = new System.Windows.Media.Animation.ColorAnimation
			{
				From = Color.FromArgb(0xff, 0xE6, 0xE6, 0xE6),
				To = Color.FromArgb(0xff, 0xF1, 0xF1, 0xF1),
				Duration = new Duration(TimeSpan.Parse("0:0:0.25")),
				DecelerationRatio = 1.0
			};
			// get animated color brush
			SolidColorBrush brush = new SolidColorBrush();
			brush.BeginAnimation(SolidColorBrush.ColorProperty, anim);
			// assign back to resource
			ResourceManager.SetShapeFill(
				() => this.TryFindResource("WpfPlotUI.Resources.home_button.xaml"),
				"FillShape1", brush);

			// animate colors
			var anim2 = new System.Windows.Media.Animation.ColorAnimation
			{
				From = Color.FromArgb(0xff, 0xFC, 0x82, 0x10),
				To = Color.FromArgb(0xff, 0xFC, 0xAE, 0x10),
				Duration = new Duration(TimeSpan.Parse("0:0:0.25")),
				DecelerationRatio = 1.0
			};
			// get animated color brush
			SolidColorBrush brush2 = new SolidColorBrush();
			brush2.BeginAnimation(SolidColorBrush.ColorProperty, anim2);
			// assign back to resource
			ResourceManager.SetShapeFill(
				() => this.TryFindResource("WpfPlotUI.Resources.home_button.xaml"),
				"FillShape3", brush2);
		}
		/// <summary>
		/// Reverses HomeButton_MouseEnter for both shapes, returning them to the resting colours.
		/// </summary>
		protected virtual void HomeButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
		{
			// animate colors
			var anim = new System.Windows.Media.Animation.ColorAnimation
			{
				From = Color.FromArgb(0xff, 0xF1, 0xF1, 0xF1),
				To = Color.FromArgb(0xff, 0xE6, 0xE6, 0xE6),
				Duration = new Duration(TimeSpan.Parse("0:0:0.25")),
				DecelerationRatio = 1.0
			};
			// get animated color brush
			SolidColorBrush brush = new SolidColorBrush();
			brush.BeginAnimation(SolidColorBrush.ColorProperty, anim);
			// assign back to resource
			ResourceManager.SetShapeFill(
				() => this.TryFindResource("WpfPlotUI.Resources.home_button.xaml"),
				"FillShape1", brush);

			// animate colors
			var anim2 = new System.Windows.Media.Animation.ColorAnimation
			{
				From = Color.FromArgb(0xff, 0xFC, 0xAE, 0x10),
				To = Color.FromArgb(0xff, 0xFC, 0x82, 0x10),
				Duration = new Duration(TimeSpan.Parse("0:0:0.25")),
				DecelerationRatio = 1.0
			};
			// get animated color brush
			SolidColorBrush brush2 = new SolidColorBrush();
			brush2.BeginAnimation(SolidColorBrush.ColorProperty, anim2);
			// assign back to resource
			ResourceManager.SetShapeFill(
				() => this.TryFindResource("WpfPlotUI.Resources.home_button.xaml"),
				"FillShape3", brush2);
		}
		/// <summary>
		/// Starts from the hover colours set by MouseEnter, since a press normally follows entering
		/// the button.
		/// </summary>
		protected virtual void HomeButton_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// animate colors
			var anim = new System.Windows.Media.Animation.ColorAnimation
			{
				From = Color.FromArgb(0xff, 0xF1, 0xF1, 0xF1),
				To = Color.FromArgb(0xff, 0xF6, 0xF6, 0xF6),
				Duration = new Duration(TimeSpan.Parse("0:0:0.25")),
				DecelerationRatio = 1.0
			};
			// get animated color brush
			SolidColorBrush brush = new SolidColorBrush();
			brush.BeginAnimation(SolidColorBrush.ColorProperty, anim);
			// assign back to resource
			ResourceManager.SetShapeFill(
				() => this.TryFindResource("WpfPlotUI.Resources.home_button.xaml"),
				"FillShape1", brush);

			// animate colors
			var anim2 = new System.Windows.Media.Animation.ColorAnimation
			{
				From = Color.FromArgb(0xff, 0xFC, 0xAE, 0x10),
				To = Color.FromArgb(0xff, 0xFC, 0xC7, 0x10),
				Duration = new Duration(TimeSpan.Parse("0:0:0.25")),
				DecelerationRatio = 1.0
			};
			// get animated color brush
			SolidColorBrush brush2 = new SolidColorBrush();
			brush2.BeginAnimation(SolidColorBrush.ColorProperty, anim2);
			// assign back to resource
			ResourceManager.SetShapeFill(
				() => this.TryFindResource("WpfPlotUI.Resources.home_button.xaml"),
				"FillShape3", brush2);
		}
		/// <summary>
		/// Returns both shapes to the hover colours, not the resting ones; MouseLeave later
		/// completes the return.
		/// </summary>
		protected virtual void HomeButton_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// animate colors
			var anim = new System.Windows.Media.Animation.ColorAnimation
			{
				From = Color.FromArgb(0xff, 0xF6, 0xF6, 0xF6),
				To = Color.FromArgb(0xff, 0xF1, 0xF1, 0xF1),
				Duration = new Duration(TimeSpan.Parse("0:0:0.25")),
				DecelerationRatio = 1.0
			};
			// get animated color brush
			SolidColorBrush brush = new SolidColorBrush();
			brush.BeginAnimation(SolidColorBrush.ColorProperty, anim);
			// assign back to resource
			ResourceManager.SetShapeFill(
				() => this.TryFindResource("WpfPlotUI.Resources.home_button.xaml"),
				"FillShape1", brush);

			// animate colors
			var anim2 = new System.Windows.Media.Animation.ColorAnimation
			{
				From = Color.FromArgb(0xff, 0xFC, 0xC7, 0x10),
				To = Color.FromArgb(0xff, 0xFC, 0xAE, 0x10),
				Duration = new Duration(TimeSpan.Parse("0:0:0.25")),
				DecelerationRatio = 1.0
			};
			// get animated color brush
			SolidColorBrush brush2 = new SolidColorBrush();
			brush2.BeginAnimation(SolidColorBrush.ColorProperty, anim2);
			// assign back to resource
			ResourceManager.SetShapeFill(
				() => this.TryFindResource("WpfPlotUI.Resources.home_button.xaml"),
				"FillShape3", brush2);
		}
		/// <summary>
		/// The hard cast requires sender to be a Button, and the null check only covers a null
		/// sender. Opacity rises from 0.65 to 1.0 on enter.
		/// </summary>
		protected virtual void CancelButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
		{
			Button button = (Button)sender;
			if (button != null)
			{
				button.BeginAnimation(
					Button.OpacityProperty,
					GetOpacityAnimation(0.65, 1.0, "0:0:0.25"));
			}
		}
		/// <summary>
		/// Fades the cancel button from 1.0 back to 0.65.
		/// </summary>
		protected virtual void CancelButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
		{
			Button button = (Button)sender;
			if (button != null)
			{
				button.BeginAnimation(
					Button.OpacityProperty,
					GetOpacityAnimation(1, 0.65, "0:0:0.25"));
			}
		}
		/// <summary>
		/// Animates the FillShape of the cancel_button resource on press; PreviewMouseUp plays the
		/// same colour pair in reverse.
		/// </summary>
		protected virtual void CancelButton_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// animate colors
			var anim = new System.Windows.Media.Animation.ColorAnimation
			{
				From = Color.FromArgb(0xff, 0xc9, 0x00, 0x00),
				To = Color.FromArgb(0xff, 0xff, 0x00, 0x00),
				Duration = new Duration(TimeSpan.Parse("0:0:0.25")),
				DecelerationRatio = 1.0
			};
			// get animated color brush
			SolidColorBrush brush = new SolidColorBrush();
			brush.BeginAnimation(SolidColorBrush.ColorProperty, anim);
			// assign back to resource
			ResourceManager.SetShapeFill(
				() => this.TryFindResource("WpfPlotUI.Resources.cancel_button.xaml"),
				"FillShape", brush);
		}
		protected virtual void CancelButton_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// animate colors
			var anim = new System.Windows.Media.Animation.ColorAnimation
			{
				From = Color.FromArgb(0xff, 0xff, 0x00, 0x00),
				To = Color.FromArgb(0xff, 0xc9, 0x00, 0x00),
				Duration = new Duration(TimeSpan.Parse("0:0:0.25")),
				DecelerationRatio = 1.0
			};
			// get animated color brush
			SolidColorBrush brush = new SolidColorBrush();
			brush.BeginAnimation(SolidColorBrush.ColorProperty, anim);
			// assign back to resource
			ResourceManager.SetShapeFill(
				() => this.TryFindResource("WpfPlotUI.Resources.cancel_button.xaml"),
				"FillShape", brush);
		}
		#endregion
	}
}
