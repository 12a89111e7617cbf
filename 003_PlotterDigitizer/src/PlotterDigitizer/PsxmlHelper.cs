/*
 * Turns drawn WPF paths into a PSXML document: one project element holding one pattern, with a
 * poly for each figure. Each poly's va attribute lists the figure's start point and line-segment
 * end points in inches, divided by DPI.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;
using Path = System.Windows.Shapes.Path;

namespace PlotterDigitizer
{
	/// <summary>
	/// Writes the drawn paths as PSXML, the format that Quaneren.IO.PostScript writes.
	/// </summary>
	public static class PsxmlHelper
	{
		/// <summary>
		/// Canvas units per inch of the table.
		/// </summary>
		public const double DPI = 96.0;

		public static readonly XNamespace Psxml = "http://vendor.example/psxml";

		public static XDocument ToPsxml(IEnumerable<Path> paths) {
			var pattern = new XElement(Psxml + "pattern", new XElement(Psxml + "st", new XAttribute("d", "Digitized pattern")));
			foreach (var path in paths) {
				// Paths whose data is not a PathGeometry add nothing.
				var geo = path.Data as PathGeometry;
				if (geo == null)
					continue;
				foreach (var figure in geo.Figures) {
					// Only LineSegment ends are kept; segments of any other type are left out of
					// the poly.
					var points = new[] { figure.StartPoint }.Concat(figure.Segments.OfType<LineSegment>().Select(s => s.Point));
					pattern.Add(new XElement(Psxml + "poly", new XElement(Psxml + "va", new XAttribute("d", string.Join(" ", points.Select(ToInches))))));
				}
			}
			return new XDocument(new XElement(Psxml + "project", new XAttribute("version", "1.0"), pattern));
		}

		private static string ToInches(Point p) {
			// Invariant culture keeps '.' as the decimal point, e.g. canvas point (192,48) becomes
			// "2,0.5".
			return string.Format(CultureInfo.InvariantCulture, "{0},{1}", p.X / DPI, p.Y / DPI);
		}
	}
}
