using System;
using System.Xml;
namespace Quaneren.IO.PostScript
{
	/// <summary>
	/// All angles here are in degrees, since every trig call converts with PI/180.
	/// </summary>
	public class PsxmlArc:PsxmlEntity {
		private Point2d pt;
		private double r;
		private double ts;
		private double te;
		private bool _bNeg;
		public PsxmlArc(double x, double y, double rin, double tsin, double tein) {
			pt = new Point2d(x,y);
			r = rin;
			ts = tsin; 
			te = tein;
		}
		public PsxmlArc(double x, double y, double rin, double tsin, double tein, bool bNeg) {
			pt = new Point2d(x,y);
			r = rin;
			ts = tsin; 
			te = tein;
			_bNeg = bNeg;
		
		}
		public override void WritePSXML(XmlWriter xw) {
			xw.WriteStartElement("arc", PsxmlEntity.PsxmlNamespace);
			WriteEnt(xw);
			PsxmlEntity.WriteVector(xw, pt);
			// te is reached counter-clockwise from ts, or clockwise for a negative arc
			double sweep = te - ts;
			// Whole turns are added until the sweep has the arc's direction. For ts=350, te=10 on
			// a counter-clockwise arc, the sweep goes from -340 to 20. On a negative arc ts=10,
			// te=350 goes from 340 to -20.
			while(_bNeg ? sweep > 0 : sweep < 0)
				sweep += _bNeg ? -360 : 360;
			// The order is radius, start angle, then the negated sweep. The 20 above is written as
			// -20.
			PsxmlEntity.WriteScalar(xw, new double[]{r, ts, -sweep});
			xw.WriteEndElement();
		}
        /// <summary>
        /// positive if counter-clockwise
        /// </summary>
        public bool IsCCW { get { return !_bNeg; } set { _bNeg = !value; } }
		public double Radius{get{return r;}set{r=value;}}
		public double ThetaStart{get{return ts;}set{ts=value;}}
		public double ThetaEnd{get{return te;}set{te=value;}}
        /// <summary>
        /// Gets/Sets the center point of the arc
        /// </summary>
		public Point2d CenterPoint{get{return pt;}set{pt = value;}}
		public override Point2d EndPoint{get{return new Point2d(r*Math.Cos(te*Math.PI/180)+pt.X, r*Math.Sin(te*Math.PI/180)+pt.Y);}}
		public override Point2d StartPoint{get{return new Point2d(r*Math.Cos(ts*Math.PI/180)+pt.X, r*Math.Sin(ts*Math.PI/180)+pt.Y);}}
		public override void XForm(Transform2d tm) {
			// Transform sp, ep, cp, calc new r, new ts, new te
			double sweep = te - ts; // kept, whole turns and all
			// The end, start and centre points must be read before CenterPoint and Radius change,
			// since the first two are derived from them.
			Point2d e = EndPoint;   // local data
			Point2d s = StartPoint; // local data
			Point2d c = CenterPoint;// local data
			// update 
			e = tm.Transform(e);   // update local
			s = tm.Transform(s);   // update local
			c = tm.Transform(c);   // update local
			CenterPoint = c;       // update data in structure
			// The radius is measured to the transformed end point only.
			Radius = e.DistanceTo(c); //update data in structure
			// calculate starta angle
			Point2d delta;
			delta = s- c;
			ThetaStart = Math.Atan2(delta.Y, delta.X) * 180 / Math.PI;
			// calculate end angle
			delta = e- c;
			ThetaEnd = Math.Atan2(delta.Y, delta.X) * 180 / Math.PI;
			// ThetaStart must already be set here. The end angle moves by whole turns to the value
			// nearest ThetaStart + sweep. For start 30, sweep 400 and atan result 70,
			// Round(360/360) = 1 gives 430.
			ThetaEnd += 360 * Math.Round((ThetaStart + sweep - ThetaEnd) / 360);

		}
	}
}
