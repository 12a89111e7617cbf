using System;
using System.Globalization;

namespace Quaneren.IO.PostScript
{
	/// <summary>
	/// The x and y field names are part of the serialized form, so renaming them breaks data stored
	/// by an earlier build.
	/// </summary>
	[Serializable()]
	public struct Point2d : IFormattable
	{
		private double x;
		private double y;
		/// <summary>
		/// Gets the x component of the point2d.
		/// </summary>
		public double X { get{return x;} }
		/// <summary>
		/// Gets the y component of the point2d.
		/// </summary>
		public double Y { get{return y;} }

		public static Point2d Zero
		{
			get
			{return new Point2d(0.0,0.0);}
		}
		
		//----------------------------------------------------------------------
		/// <summary>
		/// Constructs a new point2d value from the given doubles.
		/// </summary>
		/// <param name="nx">The x coordinate of the point2d.</param>
		/// <param name="ny">The y coordinate of the point2d.</param>
		//----------------------------------------------------------------------
		public Point2d(double nx, double ny)
		{	x = nx;
			y = ny;
		}		

		public Point2d(Point2d pt)
		{ x = pt.x; y = pt.y;}
		//----------------------------------------------------------------------
		/// <summary>
		/// Constructs a point2d from an angle (in radians) and a radius.
		/// </summary>
		/// <param name="dcos">cos(angle)</param>
		/// <param name="dsin">sin(angle)</param>
		/// <param name="dr">The radius of the point2d.</param>
		//----------------------------------------------------------------------
		public Point2d(double dcos, double dsin, double dr) {
			// The caller passes cos and sin, not an angle, so one pair can be reused for many
			// points. For example, (cos 0, sin 0, 2) gives (2,0).
			x = dr * dcos;
			y = dr * dsin;
		}
		public override bool Equals(object obj) {
			if (obj is Point2d) {
				Point2d pt = (Point2d) obj;
				return x == pt.x && y == pt.y;
			}
			return false;
		}
		public override int GetHashCode() {
			// Each component is truncated to int before the XOR, so (1.2,3.7) and (1.9,3.1) both
			// hash to 1^3 = 2. Equal points always share a hash.
			return ((int) x) ^ ((int) y);
		}

		public static bool operator == (Point2d a, Point2d b) {
			return (a.x == b.x) && (a.y == b.y);
		}
		//static method called when != is used
		public static bool operator != (Point2d a, Point2d b) {
			return !(a == b);
		}

		public override string ToString() {
			// The culture's group separator sits between x and y, so en-US yields "1.5,2". Output
			// varies with the current culture.
			return string.Format("{0}" + CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator + "{1}", x, y);
		}

		public string ToStringInvariant() {
            // The result is culture independent: always '.' as the decimal point and ',' between
            // the components.
            return String.Format(CultureInfo.InvariantCulture, "{0:g},{1:g}", x, y);
        }

        public string ToString(string format, IFormatProvider formatProvider) {
            /* Get the NumberFormatInfo since it might need a default.
             */
            NumberFormatInfo nfi = NumberFormatInfo.GetInstance(formatProvider);
            if (nfi == null) {
				nfi = CultureInfo.CurrentCulture.NumberFormat;
            }

            // The one format string is applied to both components.
            return String.Format(formatProvider,
                                 "{0:" + format + "}" + nfi.NumberGroupSeparator +
                                 "{1:" + format + "}",
                                 x,y);
		}

		public static Point2d operator + (Point2d a, Point2d b) {
			return new Point2d(a.x+b.x, a.y+b.y);
		}

		public static Point2d operator - (Point2d a) {
			return new Point2d(-a.x, -a.y);
		}

		public static Point2d operator - (Point2d a, Point2d b) {
			return new Point2d(a.x-b.x, a.y-b.y);
		}
		public static Point2d operator * (Point2d a, double b) {
			return new Point2d(a.x*b, a.y*b);
		}

		public static Point2d operator * (double b, Point2d a) {
			return new Point2d(a.x*b, a.y*b);
		}

		/// <summary>
		/// This multiplies component by component, like Scale. Dot and Cross give the vector
		/// products.
		/// </summary>
		public static Point2d operator * (Point2d a, Point2d b) {
			return new Point2d(a.x*b.x, a.y*b.y);
		}

		public static Point2d operator / (Point2d a, double b) {
			// With double arithmetic a zero divisor gives Infinity or NaN components and no
			// exception.
			return new Point2d(a.x/b, a.y/b);
		}

		public static Point2d operator / (Point2d a, Point2d b) {
			return new Point2d(a.x/b.x, a.y/b.y);
		}

		//----------------------------------------------------------------------
		/// <summary>
		/// Returns the x or y component of the point2d.
		/// </summary>
		/// <param name="index">[0,1]</param>
		/// <returns>The specified component of the point2d.</returns>
		//----------------------------------------------------------------------
		[System.Runtime.CompilerServices.IndexerName("FromIndex")]
		public double this[int index]
		{
			get {
				if (index == 0)
					return x;
				else if (index == 1)
					return y;
				throw new IndexOutOfRangeException("point2d has array indexes of the range [0, 1]");
			}
		}

		//---------------------------------------------------------------------
		/// <summary>
		/// Calculates the distance of this point2d from origin.
		/// </summary>
		/// <returns>The absolute value of the point2d.</returns>
		//---------------------------------------------------------------------
		public double Abs()
		{
			return Math.Sqrt((x*x) + (y*y));
		}
		//---------------------------------------------------------------------
		/// <summary>
		/// Calculates the distance between this point2d and the given one.
		/// </summary>
		/// <param name="p">The point to get the distance to.</param>
		/// <returns>The distance between the points.</returns>
		//---------------------------------------------------------------------
		public double DistanceTo(Point2d p) {
			double tx = x - p.x;
			double ty = y - p.y;
			return Math.Sqrt((tx*tx)+(ty*ty));
		}
		/// <summary>
		/// This is the distance to the infinite line through P1 and P2, not to the segment. For P1
		/// (0,0), P2 (2,0) and this (5,3), |2*3 - 0*5| / 2 = 3.
		/// </summary>
		public double DistanceToLine(Point2d P1, Point2d P2) {
			double dist = P1.DistanceTo(P2);
			
			// When P1 and P2 coincide there is no line, so the distance to that single point is
			// used.
			if (dist == 0)
				return this.DistanceTo(P1);
			Point2d diff, pd;
			diff = P2 - P1;
			pd = this - P1;
			return Math.Abs(diff.Cross(pd)/dist);
		}
		public Point2d RotateAbout(Point2d About, double dRads) { 
            return RotateAbout(About, Math.Cos(dRads), Math.Sin(dRads)); 
        }
        /// <summary>
        /// Cosine and Sine must belong to the same angle. Rotating (1,0) about (0,0) with cos 0 and
        /// sin 1 gives (0,1), a counter-clockwise turn when y points up.
        /// </summary>
        public Point2d RotateAbout(Point2d About, double Cosine, double Sine) {
			double tx = x - About.x;
			double ty = y - About.y;
			return new Point2d(About.x + tx*Cosine-ty*Sine, About.y+tx*Sine + ty*Cosine);
		}
		//---------------------------------------------------------------------
		/// <summary>
		/// Returns the angle of the point2d. Atan2(y, x)
		/// </summary>
		/// <returns>The angle in radians.</returns>
		//---------------------------------------------------------------------
		public double Angle { 
            // The result lies in [-pi, pi]. Zero gives 0.
            get { return Math.Atan2(this.Y, this.X); }
		}

		public Point2d Rotate(double dRads) { 
            return Rotate(Math.Cos(dRads), Math.Sin(dRads));
		}
		public Point2d Rotate(double Cosine, double Sine) {
            return new Point2d(x * Cosine - y * Sine, x * Sine + y * Cosine);
		}

		//---------------------------------------------------------------------
		/// <summary>
		/// Scales the components of the point2d.
		/// </summary>
		/// <remarks>[x=x*sx][y=y*sy]</remarks>
		/// <param name="sx">The X component to transform by.</param>
		/// <param name="sy">The Y component to transform by.</param>
		//---------------------------------------------------------------------
		public Point2d Scale(double sx, double sy) { 
            return new Point2d(x * sx, y * sy);
		}

		//---------------------------------------------------------------------
		/// <summary>
		/// Calculates the dot product of two point2ds.
		/// </summary>
		/// <param name="p">The point2d to multiply.</param>
		/// <returns>The dot product of the point2ds.</returns>
		//---------------------------------------------------------------------
		public double Dot(Point2d p) { return x * p.x + y * p.y; }

		//---------------------------------------------------------------------
		/// <summary>
		/// Calculates the cross product of two vectors.
		/// </summary>
		/// <param name="B">The vector to multiply.</param>
		/// <returns>The cross product.</returns>
		//---------------------------------------------------------------------
		public double Cross(Point2d B) { return x * B.y - y * B.x; }

		//---------------------------------------------------------------------
		/// <summary>
		/// Returns the unit point2d.
		/// </summary>
		/// <returns>The unit point2d. For a null point2d, the Zero point2d is
		/// returned, which is arguably not a unit point2d.</returns>
		//---------------------------------------------------------------------
		public Point2d Unit() {
			// pole case may arise, so test for division by zero
			double d = Abs();
			// A zero-length point returns Zero instead of dividing by zero.
			return d == 0 ? Point2d.Zero : Scale(1/d,1/d);
		}
		public double Area() {
			// This is the area of the axis-aligned rectangle spanned by the origin and this point.
			return Math.Abs(x * y);
		}
		public Point2d Center(Point2d P) {
			return (this + P)/2;
		}
		public Point2d FlipY(double FlipPt) {
			// Mirrors across the horizontal line y = FlipPt. With y = 1 and FlipPt = 3 the result
			// has y = 5. The struct copy leaves this point unchanged.
			Point2d newpt = this;
			double diff = FlipPt - newpt.y;
			newpt.y += 2*diff;
			return newpt;
		}
		public Point2d FlipX(double FlipPt) {
			Point2d newpt = this;
			double diff = FlipPt - newpt.x;
			newpt.x += 2*diff;
			return newpt;
		}
		public Point2d Round(int digits) {
			// Math.Round defaults to rounding half to even, so 2.5 with 0 digits becomes 2.
			return new Point2d(Math.Round(x, digits), Math.Round(y, digits));
		}
	}
}
