/*
 * Hosts the plotter status window. String id/data pairs pushed through the overridden AddData,
 * ClearList, SetData and EnableItem are routed to list boxes, labels or the current operation
 * control. A "status" value drives SetStatus, which maps the text to a StatusData naming the
 * AdvantageControl to show and the panels to reveal. It then runs a slide animation that swaps the
 * label text and the operation control at its midpoint. Controls created this way have their
 * UserEvent wired to OnWpfUserEvent, so user actions flow back through the base window, while
 * _lastStatus suppresses repeat status changes.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using WpfPlotUI.AdvantageUI;

namespace WpfPlotUI
{
    /// <summary>
    /// Interaction logic for AdvantagePlotWindow.xaml
    /// </summary>
    public partial class AdvantagePlotWindow : PlotWindow
    {

        /// <summary>
        /// Half a second; every helper animation uses it, and the auto-reversing ones take twice
        /// this long in total.
        /// </summary>
        private Duration _animationDuration = new Duration(TimeSpan.Parse("0:0:0.5"));
        /// <summary>
        /// Starts empty, so the constructor's first SetStatus call is never skipped as a repeat.
        /// </summary>
        private string _lastStatus = "";

        public AdvantagePlotWindow()
        {
            InitializeComponent();
            AdvantageUI.ResourceManager.LoadFromLibrary(Assembly.GetExecutingAssembly(), "Resources", this.Resources);
            // Puts the window into the "not connected" state, showing the connection control
            // before any data arrives.
            SetStatus("not connected");
        }

        /// <summary>
        /// Forwards only when the operation panel holds an AdvantageControl; when the panel is
        /// empty, as after "inmotion", the data is dropped silently.
        /// </summary>
        private void ContentSetData(string id, string data)
        {
            AdvantageControl content = _operationPanel.Content as AdvantageControl;

            if (content != null)
            {
                content.SetData(id, data);
            }
        }

        private void ContentEnableItem(string id, string data)
        {
            AdvantageControl content = _operationPanel.Content as AdvantageControl;

            if (content != null)
            {
                content.EnableItem(id, data);
            }
        }

        private void AddListItem(ListBox list, string data)
        {
            list.Items.Add(new ListBoxItem { Content = data });
        }

        /// <summary>
        /// Appends data as a new item to the list named by id; ids other than "message" and
        /// "command" are logged as errors and nothing is added.
        /// </summary>
        protected override void AddData(string id, string data)
        {
            switch (id)
            {
                case "message":
                    AddListItem(_messageList, data);
                    break;

                case "command":
                    AddListItem(_commandList, data);
                    break;

                default:
                    LogError("Unknown add destination.");
                    break;
            }
        }

        /// <summary>
        /// Enabling is handled entirely by the current operation control, if there is one.
        /// </summary>
        protected override void EnableItem(string id, string data)
        {
            ContentEnableItem(id, data);
        }

        /// <summary>
        /// Empties the list named by id; it accepts the same two ids as AddData and logs any other
        /// id.
        /// </summary>
        protected override void ClearList(string id)
        {
            switch (id)
            {
                case "message":
					_messageList.Items.Clear();
                    break;

                case "command":
                    _commandList.Items.Clear();
                    break;

                default:
                    LogError("Unknown clear destination.");
                    break;
            }
        }

        /// <summary>
        /// Handles the window's own fields by id; any id not listed here falls through to the
        /// current operation control, so controls can define their own ids without this switch
        /// changing.
        /// </summary>
        protected override void SetData(string id, string data)
        {
            switch (id)
            {
                case "capture":
                    ActOnBool(data, ForceMouseCapture);
                    break;

                case "infront":
                    ActOnBool(data, InFront);
                    break;

                case "connection":
                    SetConnectionState(data);
                    break;

                case "status":
                    SetStatus(data);
                    break;

                case "plotspeed":
                    SetDouble(data, _plotLabel);
                    break;

                case "cutspeed":
                    SetDouble(data, _cutLabel);
                    break;

                case "freespeed":
                    SetDouble(data, _freeLabel);
                    break;

                case "tablematerial":
                    _materialLabel.Content = data;
                    break;

                case "tablewidth":
                    _widthLabel.Content = data;
                    break;

                case "tablenumber":
                    _tableLabel.Content = data;
                    break;

                default:
                    // Pass on this to any AdvantageControl
                    ContentSetData(id, data);
                    break;
            }
        }

        private void SetConnectionLed(bool isOn)
        {
            // The LED brush is a VisualBrush whose visual is a Viewbox wrapping a Grid with shapes
            // named LedColor and LedRingColor; the method returns quietly if the Grid or either
            // shape is missing.
            VisualBrush brush = this.TryFindResource("WpfPlotUI.Resources.led_status.xaml") as VisualBrush;

            Viewbox viewBox = brush.Visual as Viewbox;

            Grid grid = viewBox.Child as Grid;
            if (grid == null)
            {
                return;
            }

            Shape led = grid.FindName("LedColor") as Shape;
            if (led == null)
            {
                return;
            }

            // The on and off animations use the same pair of colors in opposite directions, so
            // each change starts from the other state's color.
            ColorAnimation ledAnimation = (isOn) ? new ColorAnimation
            {
                From = Color.FromArgb(0xFF, 0xFF, 0x00, 0x00),
                To = Color.FromArgb(0xFF, 0x07, 0xFF, 0x01),
                Duration = _animationDuration
            } :
            new ColorAnimation
            {
                From = Color.FromArgb(0xFF, 0x07, 0xFF, 0x01),
                To = Color.FromArgb(0xFF, 0xFF, 0x00, 0x00),
                Duration = _animationDuration
            };

            // A new SolidColorBrush is created so its Color can be animated, and the animation's
            // From value sets the starting color.
            led.Fill = new SolidColorBrush();
            led.Fill.BeginAnimation(SolidColorBrush.ColorProperty, ledAnimation);

            Shape ring = grid.FindName("LedRingColor") as Shape;
            if (ring == null)
            {
                return;
            }

            ColorAnimation ringAnimation = (isOn) ? new ColorAnimation
            {
                From = Color.FromArgb(0xFF, 0x8B, 0x26, 0x26),
                To = Color.FromArgb(0xFF, 0x26, 0x8B, 0x76),
                Duration = _animationDuration
            } :
            new ColorAnimation
            {
                From = Color.FromArgb(0xFF, 0x26, 0x8B, 0x76),
                To = Color.FromArgb(0xFF, 0x8B, 0x26, 0x26),
                Duration = _animationDuration
            };

            ring.Fill = new SolidColorBrush();
            ring.Fill.BeginAnimation(SolidColorBrush.ColorProperty, ringAnimation);
        }

        /// <summary>
        /// Any connection value marks the window as connected; a leading "Connecting to " is
        /// removed, so "Connecting to X" shows the address as "X", while other text is shown
        /// unchanged.
        /// </summary>
        private void SetConnectionState(string data)
        {
            const string trimString = "Connecting to ";
            string trimmed = data;
            if (data.StartsWith(trimString))
            {
                trimmed = data.Replace(trimString, "");
            }

            _connectionState.Text = "Connected";
            _connectionAddress.Text = trimmed;
            SetConnectionLed(true);
        }

        /// <summary>
        /// Accelerates into the target and, with AutoReverse, plays back to the start, taking twice
        /// _animationDuration in total.
        /// </summary>
        private DoubleAnimation MakeDoubleAnimation(double from, double to)
        {
            return new DoubleAnimation
            {
                From = from,
                To = to,
                Duration = _animationDuration,
                AccelerationRatio = 1,
                AutoReverse = true
            };
        }

        /// <summary>
        /// One-way decelerating animation used to settle the reflection back into place after the
        /// text swap.
        /// </summary>
        private DoubleAnimation MakeFinishDoubleAnimation(double from, double to)
        {
            return new DoubleAnimation
            {
                From = from,
                To = to,
                Duration = _animationDuration,
                DecelerationRatio = 1.0
            };
        }

        /// <summary>
        /// Same one-way decelerating shape as the finish animation, but delayed by beginTime so
        /// several elements can be staggered.
        /// </summary>
        private DoubleAnimation MakeDoubleAnimation(double from, double to, TimeSpan beginTime)
        {
            return new DoubleAnimation
            {
                From = from,
                To = to,
                Duration = _animationDuration,
                DecelerationRatio = 1.0,
                BeginTime = beginTime
            };
        }

        /// <summary>
        /// Point version of the accelerating auto-reversing animation, used to move the reflection
        /// gradient in step with the text.
        /// </summary>
        private PointAnimation MakePointAnimation(double fromX, double fromY, double toX, double toY)
        {
            return new PointAnimation
            {
                From = new Point(fromX, fromY),
                To = new Point(toX, toY),
                Duration = _animationDuration,
                AccelerationRatio = 1,
                AutoReverse = true
            };
        }

        private void AnimateYProperty(TranslateTransform transform, double from, double to)
        {
            transform.BeginAnimation(TranslateTransform.YProperty, MakeDoubleAnimation(from, to));
        }
        
        private void AnimateYProperty(TranslateTransform transform, DoubleAnimation animation)
        {
            transform.BeginAnimation(TranslateTransform.YProperty, animation);
        }

        /// <summary>
        /// Slide an element in from x to the left of its place, starting after the given delay.
        /// </summary>
        private void AnimateXProperty(UIElement ele, double x, TimeSpan time)
        {
            // The transform is replaced rather than reused, so each call starts from -x even if an
            // earlier slide is still running.
            ele.RenderTransform = new TranslateTransform(-x, 0);
            ele.RenderTransform.BeginAnimation(TranslateTransform.XProperty, MakeDoubleAnimation(-x, 0, time));
        }

        /// <summary>
        /// Status text is matched case-insensitively. Every known status makes the operation panel
        /// visible, and only "not connected", "not homed" and "connected" hide the details panel.
        /// "inmotion" yields no control, which clears the panel. Unknown text shows a message box
        /// and returns null.
        /// </summary>
        private StatusData StatusFromMessage(string status)
        {
            switch (status.ToLower())
            {
                case "not connected":
                    return new StatusData(new ConnectionControl(), true, false);

                case "not homed":
                    return new StatusData(new StartupControl(), true, false);

                case "connected":
                    return new StatusData(new KeypadControl(false), true, false);

                case "started":
                    return new StatusData(new KeypadControl(true), true, true);

                case "inmotion":
                    return new StatusData(null, true, true);

                case "paused":
                    return new StatusData(new PausedControl(), true, true);

                case "oob":
                    return new StatusData(new OutOfBoundsControl(), true, true);

                case "fault":
                case "limit":
                    return new StatusData(new LimitDetectControl(), true, true);

                case "estop":
                    return new StatusData(new EStopControl(), true, true);

                case "done":
                    return new StatusData(new KeypadControl(true), true, true);

                default:
                    MessageBox.Show("Unknown status: " + status);
                    return null;
            }
        }

        private void SetStatus(string statusText)
        {
            // The comparison is exact and case-sensitive, unlike the lookup, so "Paused" after
            // "paused" still replays the animation. An unknown status is recorded before the
            // lookup fails, so repeating it does not show the message box again.
            if (_lastStatus == statusText)
            {
                return;
            }

            _lastStatus = statusText;

            var statusData = StatusFromMessage(statusText);
            if (statusData == null)
            {
                return;
            }

            // Connect to the new control, if there is one
            if (statusData.Control != null)
            {
                // The control is subscribed before it is shown, so its first user event reaches
                // the base window.
                statusData.Control.UserEvent += AdvantageControl_UserEvent;
            }

            // One line's height plus one pixel: the distance the text slides.
            double deltaY = _statusLabel.FontSize + 1;

            // One-way copy of the slide used for its Completed event. It ends after one
            // _animationDuration, exactly when the auto-reversing animations reach their turning
            // point, so the swap happens at the midpoint.
            DoubleAnimation finishAnimation = MakeDoubleAnimation(0, -deltaY);
            finishAnimation.AutoReverse = false;
            finishAnimation.Completed += (s, e) =>
            {
                _statusLabel.Text = statusText.ToUpper();

                _statusLabel.Measure(new Size(Double.MaxValue, Double.MaxValue));
                // Measure updates DesiredSize for the new text while ActualWidth still holds the
                // old layout width, so the difference is how much narrower the new text is. For
                // example, widths of 120 and 80 give 40, so the arrows start 40 to the left and
                // slide back in.
                double rightScoot = _statusLabel.ActualWidth - _statusLabel.DesiredSize.Width;

                // Delays of 0.10, 0.05 and 0 seconds make the third arrow move first and the first
                // arrow last.
                AnimateXProperty(_arrow1, rightScoot, TimeSpan.Parse("0:0:0.10"));
                AnimateXProperty(_arrow2, rightScoot, TimeSpan.Parse("0:0:0.05"));
                AnimateXProperty(_arrow3, rightScoot, TimeSpan.Parse("0:0:0"));
                // Replaces the finish animation on the reflection with a decelerating return from
                // -deltaY to 0, matching the reversing half of the others.
                AnimateYProperty(_renderTransformReflect, MakeFinishDoubleAnimation(-deltaY, 0));

                if (statusData.Control != null)
                {
                    // Opacity is set to 0 before the fade, so the control does not appear fully
                    // visible before the one-second fade-in starts.
                    statusData.Control.Opacity = 0;
                    statusData.Control.BeginAnimation(OpacityProperty, new DoubleAnimation
                    {
                        From = 0,
                        To = 1,
                        Duration = new Duration(TimeSpan.Parse("0:0:1")),
                        DecelerationRatio = 1
                    });
                }

                // Assigning a null control, as for "inmotion", empties the panel.
                _operationPanel.Content = statusData.Control;
                _operationPanel.Visibility = statusData.IsControlVisible ? Visibility.Visible : Visibility.Collapsed;
                _detailsPanel.Visibility = statusData.IsDetailsVisible ? Visibility.Visible : Visibility.Collapsed;
            };

            // Clip and render transforms move in opposite directions by deltaY and reverse back,
            // for both the label and its reflection; the reflection's render transform instead
            // gets finishAnimation, whose completion drives the swap.
            AnimateYProperty(_clipTransform, 0, -deltaY);
            AnimateYProperty(_renderTransform, 0, deltaY);
            AnimateYProperty(_clipTransformReflect, 0, -deltaY);
            AnimateYProperty(_renderTransformReflect, finishAnimation);
            // The reflection gradient's start and end points shift up together and return, keeping
            // their one-unit spacing.
            _reflectBrush.BeginAnimation(LinearGradientBrush.StartPointProperty, MakePointAnimation(0, 0, 0, -2));
            _reflectBrush.BeginAnimation(LinearGradientBrush.EndPointProperty,
                MakePointAnimation(0, 1, 0, -1));
        }

        /// <summary>
        /// Relays a control's user event to the base window through OnWpfUserEvent, passing the
        /// message and data unchanged.
        /// </summary>
        private void AdvantageControl_UserEvent(object sender, UserEventArgs e)
        {
            OnWpfUserEvent(e.Message, e.Data);
        }

        /// <summary>
        /// Result of StatusFromMessage, set only in the constructor: the control for the operation
        /// panel, possibly null, and whether the operation and details panels are shown.
        /// </summary>
        private class StatusData
        {
            public AdvantageControl Control { get; private set; }
            public bool IsControlVisible { get; private set; }
            public bool IsDetailsVisible { get; private set; }

            public StatusData(AdvantageControl control, bool isControlVisible, bool isDetailsVisible)

            {
                Control = control;
                IsControlVisible = isControlVisible;
                IsDetailsVisible = isDetailsVisible;
            }
        }
    }
}
