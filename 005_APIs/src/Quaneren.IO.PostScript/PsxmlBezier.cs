/*
 * Holds a Bezier as a plain list of points. Add always accepts a point, and the start and end
 * points fall back to Point2d.Zero when the list is empty. The bez element is written only when at
 * least four points are stored.
 */
using System;
using System.Xml;
namespace Quaneren.IO.PostScript {
    public class PsxmlBezier: PsxmlEntity {
        public PsxmlBezier() {
        }
        public override void WritePSXML(XmlWriter xw) {
            if(_poly.Count < 4)
                return;
            xw.WriteStartElement("bez",PsxmlNamespace);
            WriteEnt(xw);
            WriteVector(xw,_poly);
            xw.WriteEndElement();
        }
        public Poly2d Poly {
            get {
                return _poly;
            }
            set {
                _poly = value;
            }
        }
        private Poly2d _poly= new Poly2d();
        /// <summary>
        /// pt1 is not examined; after one curve's four points the answer is always false.
        /// </summary>
        public bool CheckSegment(Point2d pt1){
            if(_poly.Count <=1)
                return true;
            else
                return false;
        }
        public override bool Add(Point2d pt){
            _poly.Add(pt);
            return true; 
        }
        public override Point2d EndPoint {
            get {
                if(_poly.Count ==0){
                    return Point2d.Zero;
                }
                return _poly[_poly.Count -1];
            }
        }
        public override Point2d StartPoint {
            get {
                if(_poly.Count==0){
                    return Point2d.Zero;
                }
                return _poly[0];
            }
        }
        public override void XForm(Quaneren.IO.PostScript.Transform2d tm) {
            Poly.Points = tm.Transform(Poly.Points);
        }
    }
}
