/*
 * Turns points reported by a digitizer server into green polylines drawn on a canvas sized to the
 * plotter table, and fits that table into the view with a matrix transform. Server events arrive
 * in handlers that translate them into named events for a StateMachine built from the "UIState"
 * automaton resource, with this view as its annotation handler. States annotated "Tool" select the
 * active tool, while the EnterLink-tagged methods collect points, rebuild a preview path after
 * each point and finish the shape when a point is repeated. All setup happens in the Loaded
 * handler, so _state and _server stay null until the view is loaded.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml.Linq;
using Quaneren.Plotting;
using System.IO;
using Quaneren.UI.State;
using Path = System.Windows.Shapes.Path;

namespace PlotterDigitizer
{
	/// <summary>
	/// Interaction logic for DigitizeView.xaml
	/// </summary>
	public partial class DigitizeView : IStateAnnotationHandler
	{
		/// <summary>
		/// Scale from table units to canvas units, applied to every digitized point in ToCanvas and
		/// to view bounds in BuildTransform.
		/// </summary>
		public static readonly double DPI = PsxmlHelper.DPI;
		private DigitizerServer _server;
		private StateMachine _state;
		private Dictionary<string, ITool> tools;
		private ITool _tool;
		/// <summary>
		/// _p holds the latest point and _last the one before it; CheckDup compares the two.
		/// </summary>
		private Point _p;
		private Point _last;
		/// <summary>
		/// Points of the shape in progress; Done starts a new list after each shape.
		/// </summary>
		private List<Point> _data = new List<Point>();
		/// <summary>
		/// Preview path on the canvas; SetCurrent removes it before adding its replacement, so only
		/// one preview exists at a time.
		/// </summary>
		private Path _current = null;

		public event EventHandler<UpdatePromptEventArgs> UpdatePrompt;
		public event EventHandler<UpdatePromptEventArgs> UpdateTool;
		public event EventHandler Connected;
		public event EventHandler Digitizing;
		public event EventHandler ConnectionFailed;
		public event EventHandler Disconnected;

		private PlotterRegistryInformation Info { get; set; }
		/// <summary>
		/// Falls back to 60 by 144 when the server supplies no registry info; the canvas spans
		/// TableLength horizontally and TableWidth vertically.
		/// </summary>
		private double TableWidth { get { return Info != null ? Info.TableWidth : 60; } }
		private double TableLength { get { return Info != null ? Info.TableLength : 144; } }

		public DigitizeView() {
			InitializeComponent();
			Loaded += (s, e) => {
				try {
					// Tools are built before the state machine because EnterStateAnnotation looks
					// up the tools dictionary.
					InitializeTools();
					_state = new StateMachine(LoadAutomaton("UIState"), this, true);
					_server = new DigitizerServer();
					_server.Start();
					// Info must be set before sizing the canvas, otherwise the default table size
					// would be used.
					Info = _server.Info;
					canvas.Width = TableLength * DPI;
					canvas.Height = TableWidth * DPI;
					ZoomAll();
					_server.EnterPoint += EnterPoint;
					_server.NextTool += NextTool;
					_server.PreviousTool += PreviousTool;
					_server.Exit += Exit;
					_server.Connected += ServerConnected;
					_server.ConnectionFailed += ServerConnectionFailed;
					_server.Disconnected += ServerDisconnected;
					_server.Digitizing += ServerDigitizing;
				} catch (Exception ex) {
					// Any setup failure surfaces as one InvalidOperationException that keeps the
					// original as its inner exception.
					throw new InvalidOperationException("Exception on load.", ex);
				}
			};

			SizeChanged += (s, e) => {
				// SetView reads ActualWidth and ActualHeight, so the fit is recomputed on every
				// resize.
				ZoomAll();
			};
		}
		#region IStateAnnotationHandler Members

		public bool PreEventAnnotation(string s, string annotation) {
			// Every event is allowed to proceed.
			return true;
		}

		public void EnterStateAnnotation(string s, string annotation) {
			switch (annotation) {
				case "Tool":
					// The state name doubles as the tools key, so a "Tool" state whose name is not
					// a tool name throws KeyNotFoundException.
					_tool = tools[s];
					SetToolPrompt(_tool.Name);
					SetPrompt(_tool.Prompt(0));
					break;
			}
		}
		#endregion

		/// <summary>
		/// Lazy enumeration of canvas paths, which includes the unfinished preview path.
		/// </summary>
		public IEnumerable<Path> Paths {
			get {
				foreach (UIElement e in canvas.Children) {
					if (e is Path)
						yield return e as Path;
				}
			}
		}

		public void Exit() {
		}

		public void Connect() {
			if (_server != null && !_server.IsConnected)
				_server.Connect();
		}

		public void Shutdown() {
			if (_server != null) {
				_server.EnterPoint -= EnterPoint;
				_server.NextTool -= NextTool;
				_server.PreviousTool -= PreviousTool;
				_server.Exit -= Exit;
				_server.Connected -= ServerConnected;
				_server.ConnectionFailed -= ServerConnectionFailed;
				_server.Disconnected -= ServerDisconnected;
				_server.Digitizing -= ServerDigitizing;
				_server.Shutdown();
			}
		}
		public void Disconnect() {
			if (_server != null)
				_server.Disconnect();
		}
		/// <summary>
		/// Connected and Digitizing events are raised directly, while ConnectionFailed and
		/// Disconnected are posted through the Dispatcher.
		/// </summary>
		public void ServerConnected(object sender, EventArgs e) {
			_state.HandleEvent("Connected");
			if (Connected != null)
				Connected(this, e);
		}

		public void ServerDigitizing(object sender, EventArgs e) {
			_state.HandleEvent("Digitizing");
			if (Digitizing != null)
				Digitizing(this, e);
		}

		public void ServerConnectionFailed(object sender, EventArgs e) {
			Dispatcher.BeginInvoke(ConnectionFailed, sender, e);
		}
		
		public void ServerDisconnected(object sender, EventArgs e) {
			if (_state != null)
				_state.HandleEvent("Disconnected");
			Dispatcher.BeginInvoke(Disconnected, sender, e);
		}

		public void EnterPoint(double x, double y) {
			// Moves the previous point into _last before storing the new one, so a repeated point
			// can be detected.
			_last = _p;
			_p = new Point(x, y);
			_state.HandleEvent("P");
		}

		public void SetTool(string name) {
			// The tool name is used as the state machine event name as it stands.
			_state.HandleEvent(name);
		}

		public void NextTool()  {
			_state.HandleEvent("Next");
		}
		public void PreviousTool() {
			_state.HandleEvent("Prev");
		}
		
		//undo
		public void Undo() {
		}
		
		//redo
		public void Redo() {
		}

		private static RunAutomaton<string, string> LoadAutomaton(string name) {
			// Reads the automaton text from resources under the given name and culture, parses it
			// and returns its Run.
			using (var r = new StringReader(PlotterDigitizer.Properties.Resources.ResourceManager.GetString(name, PlotterDigitizer.Properties.Resources.Culture))) {
				var automaton = new PersistentAutomatonParser();
				automaton.Parse(r);
				return automaton.Run;
			}
		}

		[EnterLink("IsDup")]
		public void CheckDup() {
			// Exact Point equality, so only an identical repeated reading counts as a duplicate
			// and answers "Yes".
			if (_last == _p)
				_state.HandleEvent("Yes");
			else
				_state.HandleEvent("No");
		}

		/// <summary>
		/// Adds the current point and redraws the preview; an index beyond the tool's prompts
		/// yields "", so Prompt(1) on the one-prompt Point tool shows an empty prompt.
		/// </summary>
		private void Prompt(int i) {
			_data.Add(_p);
			SetCurrent(BuildPoly(_data));
			if (_tool != null) {
				SetPrompt(_tool.Prompt(i));
			}
		}

		private void SetToolPrompt(string tool) {
			_server.SetTool(tool);
			if (UpdateTool != null)
				UpdateTool(this, new UpdatePromptEventArgs(tool));
		}

		private void SetPrompt(string prompt) {
			_server.SetPrompt(prompt);
			if (UpdatePrompt != null)
				UpdatePrompt(this, new UpdatePromptEventArgs(prompt));
		}

		[EnterLink("Sub")]
		public void Sub() {
			Prompt(1);
		}

		[EnterLink("First")]
		public void First() {
			Prompt(1);
		}

		[EnterLink("Second")]
		public void Second() {
			Prompt(2);
		}
	
		[EnterLink("Done")]
		public void Done() {
			_data.Add(_p);
			SetCurrent(BuildPoly(_data));
			// Clearing _current keeps the finished shape on the canvas, because the next
			// SetCurrent will not remove it.
			_current = null;
			_data = new List<Point>();
			_state.HandleEvent("Ready");
		}

		private void SetCurrent(Path p) {
			if (_current != null)
				canvas.Children.Remove(_current);
			_current = p;
			if (_current != null)
				canvas.Children.Add(_current);
		}

		private void InitializeTools() {
			// The four tools differ only in name and prompts; each builds with BuildPoly.
			var poly = new Tool("Poly", new[] { "Enter first point.", "Repeat point to end." }, BuildPoly);
			var spline = new Tool("Spline", new[] { "Enter first point.", "Repeat point to end." }, BuildPoly);
			var arc = new Tool("Arc", new[] { "Enter first point.", "Enter point on arc.", "Enter last point." }, BuildPoly);
			var point = new Tool("Point", new[] { "Enter point." }, BuildPoly);

			tools = new Dictionary<string, ITool> {
				{ poly.Name, poly },
				{ spline.Name, spline },
				{ arc.Name, arc },
				{ point.Name, point },
			};
		}

		private static Path BuildPoly(IEnumerable<Point> points) {
			// Conversion to canvas units happens before the two-point padding, so padding is in
			// canvas units.
			var pts = EnsureTwoPoints(points.Select(ToCanvas));
			// Open figure whose segments are all stroked straight lines from the first point.
			var figure = new PathFigure(pts.First(), pts.Skip(1).Select(x => new LineSegment(x, true)), false);
			var geo = new PathGeometry();
			geo.Figures.Add(figure);
			return new Path {
				Stroke = Brushes.Green,
				StrokeThickness = DPI * 0.2,
				Data = geo
			};
		}

		/// <summary>
		/// Count enumerates the sequence; for example, one point (2,3) becomes (2,3),(2,4), so a
		/// single point still draws a short line, and no points give (0,0),(0,1).
		/// </summary>
		private static IEnumerable<Point> EnsureTwoPoints(IEnumerable<Point> points) {
			int cnt = points.Count();
			if (cnt == 0)
				return new Point[] { new Point(0, 0), new Point(0, 1) };
			else if (cnt == 1)
				return points.Concat(new Point[] { points.First() + new Vector(0, 1) });
			return points;
		}

		private static Point ToCanvas(Point point) {
			return new Point(point.X * DPI, point.Y * DPI);
		}

		public void ZoomAll() {
			SetView(new Point(0, 0), new Point(TableLength, TableWidth));
		}

		public void SetView(Point ptMin, Point ptMax) {
			DigitizeView.BuildTransform(transform, new Rect(0, 0, ActualWidth, ActualHeight), ptMin, ptMax);
		}

		private static Point Scale(Point pt, double s) {
			return new Point(pt.X * s, pt.Y * s);
		}

		private static Point Center(Point a, Point b) {
			return new Point((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0);
		}

		/// <summary>
		/// Fits ptMin..ptMax into rc while keeping the aspect ratio, padding the short side.
		/// Example: rc 800x400 and a scaled span 1440x600 give ratios 2 &lt; 2.4, so dScale =
		/// 800/1440, visible height 720, and 60 is added above and below. The matrix moves the
		/// center to the origin, scales with Y negated so larger Y goes up, then moves to rc's
		/// center. Zero-size input returns the unpadded rect and leaves tm unchanged.
		/// </summary>
		public static Rect BuildTransform(MatrixTransform tm, Rect rc, Point ptMin, Point ptMax) {
			ptMin = Scale(ptMin, DPI);
			ptMax = Scale(ptMax, DPI);
			Vector v = ptMax - ptMin;
			if (v.X == 0.0 || v.Y == 0.0 || rc.Width == 0.0 || rc.Height == 0.0)
				return new Rect(ptMin, ptMax);
			double rectRatio = rc.Width / rc.Height;
			double viewRatio = v.X / v.Y;
			double dScale = 1.0;
			if (rectRatio < viewRatio) {
				dScale = rc.Width / v.X;
				double height = (rc.Height / dScale - v.Y) / 2.0;
				ptMin = ptMin - new Vector(0, height);
				ptMax = ptMax + new Vector(0, height);
			} else {
				dScale = rc.Height / v.Y;
				double width = (rc.Width / dScale - v.X) / 2.0;
				ptMin = ptMin - new Vector(width, 0);
				ptMax = ptMax + new Vector(width, 0);
			}
			Point ptCenter = Center(ptMax, ptMin);
			Matrix m = new Matrix();
			m.Translate(-ptCenter.X, -ptCenter.Y);
			m.Scale(dScale, -dScale);
			m.Translate(rc.Width / 2, rc.Height / 2);
			m.Translate(rc.X, rc.Y);
			tm.Matrix = m;
			return new Rect(ptMin, ptMax);
		}

		public static void Pan(Transform transform, Vector v) {
			// Only a MatrixTransform is changed; any other transform is ignored.
			MatrixTransform tm = transform as MatrixTransform;
			if (tm != null) {
				Matrix mat = tm.Matrix;
				// The translation is appended after the existing matrix, so v is in output
				// coordinates.
				mat.Translate(v.X, v.Y);
				tm.Matrix = mat;
			}
		}

		public static void Zoom(Transform transform, Point center, double factor) {
			MatrixTransform tm = transform as MatrixTransform;
			if (tm != null) {
				Matrix mat = tm.Matrix;
				// Scaling about center keeps that output point fixed.
				mat.Translate(-center.X, -center.Y);
				mat.Scale(factor, factor);
				mat.Translate(center.X, center.Y);
				tm.Matrix = mat;
			}
		}

	}

	/// <summary>
	/// Carries either a prompt text or a tool name.
	/// </summary>
	public class UpdatePromptEventArgs : EventArgs {
		public string Prompt { get; private set; }
		public UpdatePromptEventArgs(string prompt) {
			Prompt = prompt;
		}
	}

	class Tool : ITool {
		private string[] prompts;
		private Func<IEnumerable<Point>, Path> build;
		public string Name { get; private set; }
		public Tool(string name, IEnumerable<string> prompt, Func<IEnumerable<Point>, Path> build) {
			Name = name;
			// Copies the prompts into an array so Prompt can index them.
			prompts = prompt.ToArray();
			this.build = build;
		}
		public string Prompt(int n) {
			return n >= 0 && n < prompts.Length ? prompts[n] : "";
		}
		public Path Build(IEnumerable<Point> points) {
			return build(points);
		}
	}
}
