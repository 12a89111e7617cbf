/*
 * Interpolating cubic spline through the points of a PsxmlPoly, parameterised by cumulative chord
 * length. TVals, xpp and ypp are computed lazily and cached. xpp and ypp hold second derivatives
 * from a tridiagonal solve in GenCoeffs, which is natural at the ends for open curves and uses one
 * shared end slope for closed ones. SplinePoints flattens the curve by recursive subdivision of
 * each segment until no sampled point lies farther than DeltaMax from its chord. Invalidate clears
 * every cache, and setting Vals, IsClosed or DeltaMax calls it.
 */
using System;
using System.Xml;

namespace Quaneren.IO.PostScript
{
    ///<summary>
    /// This wrapper generates a cubic (cook) spline from a set of points;
    /// i.e. one that can be approximated by an arbitrarily small linear set of points.
    ///<see cref="http://www.iee.et.tu-dresden.de/iee/eng/lehre/edv_zusatz/numalgo/splines/splines2.gif">An Elegant Spline</see>
    /// Go as far as this link for details.
    ///</summary>
    public class PsxmlSpline : PsxmlPoly
    {
        private bool _bClosed;
        private Poly2d _splinePts;
        /// <summary>
        /// The largest allowed distance of the curve from a flattened chord, in the units of the
        /// points.
        /// </summary>
        private double _deltaMax = 0.001;
        private double[] _tvals;
        private double[] _xpp;
        private double[] _ypp;

        /// ///////////////////////////////////////////////////////////
        /// Construction.
        /// ///////////////////////////////////////////////////////////
        ///<summary>
        /// Construct this spline from points with a polygon.
        ///</summary>
        public PsxmlSpline(bool bClosed)
        {
            _bClosed = bClosed;
        }
        ///<summary>
        /// Write the normal PSXML representation of a Poly (PsxmlPoly).
        ///</summary>
        public override void WritePSXML(XmlWriter xw)
        {
            xw.WriteStartElement("poly", PsxmlNamespace);
            xw.WriteAttributeString("curved", "t");
            WriteEnt(xw);
            // The control points are written with the curved flag, not the flattened SplinePoints.
            WriteVector(xw, this.Poly);
            xw.WriteEndElement();
        }

        public override bool IsClosed {
            get {
                return _bClosed;
            }
            set {
                if(_bClosed != value) {
                    _bClosed = value;
                    Invalidate();
                }
            }
        }

        public Poly2d SplinePoints 
        {
            get {
                if(_splinePts == null) {
                    _splinePts = GenCurve(DeltaMax);
                }
                return _splinePts;
            }
        }

        /// <summary>
        /// The t of each point is the path length up to it: points (0,0), (3,4), (3,10) give 0, 5,
        /// 11. Duplicate consecutive points give equal t values, which GenCoeffs and Splint guard
        /// against. Returns null when there are no points.
        /// </summary>
        private double[] TVals {
            get {
                if(_tvals == null) {
                    if(Vals.Count <= 0) {
                        return null;
                    }
                    _tvals = new double[Vals.Count];
                    _tvals[0] = 0;
                    for(int i = 1; i < Vals.Count; i++) {
                        _tvals[i] = _tvals[i-1] + Vals[i-1].DistanceTo(Vals[i]);
                    }
                }
                return _tvals;
            }
        }

        private double TMax {
            get {
                return TVals[TVals.Length-1];
            }
        }

        private double[] xpp {
            get {
                if(_xpp == null) {
                    _xpp = new double[Vals.Count];
                    int n = TVals.Length - 1;
                    // The closed variant needs a nonzero first and last segment. _xpp is freshly
                    // allocated here, so its terms add nothing, and fp1 and fpn reduce to the
                    // first and last chord slopes; for example, dx 3 over length 5 gives 0.6.
                    // Their mean becomes the clamped slope at both ends.
                    if(IsClosed && TVals[1]-TVals[0] != 0 && TVals[n]-TVals[n-1] != 0) {
                        Point2d pt0 = Vals[1] - Vals[0];
                        Point2d pt1 = Vals[n] - Vals[n-1];
                        double fp1 = pt0.X/(TVals[1]-TVals[0]) - 
                            (TVals[1]-TVals[0])*_xpp[0]/2;;
                        double fpn = pt1.X/(TVals[n]-TVals[n-1]) +
                            (TVals[n]-TVals[n-1])*_xpp[n]/2;
                        GenCoeffs(true, true, _xpp, (fp1+fpn)/2);
                    }
                    else {
                        GenCoeffs(true, false, _xpp, 0);
                    }
                }
                return _xpp;
            }
        }
        
        private double[] ypp {
            get {
                if(_ypp == null) {
                    _ypp = new double[Vals.Count];
                    int n = TVals.Length - 1;
                    // Same computation as xpp, applied to the Y coordinates.
                    if(IsClosed && TVals[1]-TVals[0] != 0 && TVals[n]-TVals[n-1] != 0) {
                        Point2d pt0 = Vals[1] - Vals[0];
                        Point2d pt1 = Vals[n] - Vals[n-1];
                        double fp1 = pt0.Y/(TVals[1]-TVals[0]) - 
                            (TVals[1]-TVals[0])*_ypp[0]/2;;
                        double fpn = pt1.Y/(TVals[n]-TVals[n-1]) +
                            (TVals[n]-TVals[n-1])*_ypp[n]/2;
                        GenCoeffs(false, true, _ypp, (fp1+fpn)/2);
                    }
                    else {
                        GenCoeffs(false, false, _ypp, 0);
                    }
                }
                return _ypp;
            }
        }

        /// <summary>
        /// Solves the tridiagonal system for one axis's second derivatives. The forward sweep keeps
        /// the elimination factors in fpp and the right-hand sides in u, and back substitution then
        /// turns fpp into the second derivatives. Needs at least two points, since it reads
        /// TVals[1].
        /// </summary>
        private void GenCoeffs(bool bX, bool bClosedPass, double[] fpp, double fp) {
            double[] u = new double[Vals.Count];
            double f;
            int n = Vals.Count - 2, nLast = Vals.Count - 1;
            // The closed pass clamps the start slope to fp; otherwise the start is natural, with a
            // second derivative of 0.
            if(bClosedPass) {
                fpp[0] = -0.5;
                if(bX) {
                    f = Vals[1].X - Vals[0].X;
                }
                else {
                    f = Vals[1].Y - Vals[0].Y;
                }
                u[0] = 3*(f/(TVals[1]-TVals[0])-fp)/(TVals[1]-TVals[0]);
            }
            else {
                fpp[0] = u[0] = 0;
            }
            // f starts as the first chord delta; in the loop it holds the current segment's delta,
            // and fPrev holds the one before.
            if(bX) {
                f = Vals[1].X - Vals[0].X;
            }
            else {
                f = Vals[1].Y - Vals[0].Y;
            }
            for(int i = 1; i <= n; i++) {
                double dstPrev = TVals[i]-TVals[i-1];
                double dstTotal = TVals[i+1]-TVals[i-1];
                double dstNext = TVals[i+1]-TVals[i];
                double s = dstPrev/dstTotal;
                double p = s*fpp[i-1]+2;
                fpp[i]= (s-1)/p;
                double fPrev = f;
                if(bX) {
                    f = Vals[i+1].X - Vals[i].X;
                }
                else {
                    f = Vals[i+1].Y - Vals[i].Y;
                }
                // Zero-length neighbouring segments would divide by zero, so their change of slope
                // is taken as 0.
                if(dstNext != 0 && dstPrev != 0) {
                    u[i]= f/dstNext - fPrev/dstPrev;
                }
                else {
                    u[i] = 0;
                }

                u[i]= ( 6*u[i]/dstTotal - s*u[i-1])/p;
            }

            // The clamped end uses the same slope fp and the last segment's delta left in f; open
            // curves end with a second derivative of 0.
            if(bClosedPass) {
                double qn = 0.5, un = 3/(TVals[nLast]-TVals[n])*(fp-f/(TVals[nLast]-TVals[n]));
                fpp[nLast] = (un - qn*u[n])/(qn*fpp[n]+1);
            }
            else {
                fpp[nLast] = 0;
            }

            // Back substitution runs from the last point downward.
            for(int k = n; k >= 0; k--) {
                fpp[k] *= fpp[k+1];
                fpp[k] += u[k];
            }
        }

        /// ///////////////////////////////////////////////////////////
        /// Geometric Functions.
        /// ///////////////////////////////////////////////////////////
        ///<summary>
        /// Invalidates the polygon generated by this spline.
        ///</summary>
        public void Invalidate()
        {
            _splinePts = null;
            _tvals = null;
            _xpp = null;
            _ypp = null;
        }

        private double DeltaMax {
            get  {
                return _deltaMax;
            }
            set {
                if(_deltaMax != value) {
                    _deltaMax = value;
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Editing the points of Poly in place does not clear the caches, so assign Vals or call
        /// Invalidate afterwards.
        /// </summary>
        public Poly2d Vals {
            get {
                return this.Poly;
            }
            set {
                Poly = value;
                Invalidate();
            }
        }

        ///<summary>
        /// Returns the set of points that approximates this spline.
        ///</summary>
        public Poly2d GenCurve(double deltamax) 
        {
            // No points gives null, and fewer than four points give Vals unchanged, with no
            // interpolation.
            if(Vals.Count == 0)  {
                return null;
            }
            if(Vals.Count < 4)  {
                return Vals;
            }

            double tmax = TMax;
            Poly2d poly = new Poly2d();
            // Each segment contributes its start point, followed by the subdivision points
            // inserted after it; PopulateRange works in t offsets from 0 to the segment length.
            for(int i = 0; i < Vals.Count-1; i++)
            {
                poly.Add(Vals[i]);
                PopulateRange(ref poly, poly.Count, i, 0, TVals[i+1]-TVals[i], deltamax);
            }
            poly.Add(Vals[Vals.Count-1]);
            return poly;

        }
        /// <summary>
        /// When the worst-deviating sample in the range exceeds DevSpec, splits there: it recurses
        /// on the left part, inserts the split point and recurses on the right. The returned count
        /// shifts the insert position, so the points stay in t order.
        /// </summary>
        private int PopulateRange(ref Poly2d poly, int iPolyEnd, int k, double dtStart, double dtEnd, double DevSpec) 
        {
            double dtBest, dev;
            GetMaxDeviation(k, dtStart, dtEnd, out dev, out dtBest);
            int nAdded = 0;
            if(dev > DevSpec) {
                nAdded += PopulateRange(ref poly, iPolyEnd, k, dtStart, dtBest, DevSpec);
                poly.Insert(nAdded + iPolyEnd, Splint(k, dtBest));
                nAdded++;
                nAdded += PopulateRange(ref poly, iPolyEnd+nAdded, k, dtBest, dtEnd, DevSpec);
            }
            return nAdded;
            
        }

        private void GetMaxDeviation(int k, double dtStart, double dtEnd, out double CurvDev, out double dtBest) 
        {
            double range = dtEnd-dtStart;
            double[] fractions = {
                0.2,
                0.25,
                1.0/3.0,
                0.5,
                2.0/3.0,
                0.75,
                0.8
            };
            double[] deviations = new double[7];
            double maxDev = 0;
            // Defaults to the midpoint, which is chosen when every sample lies on the chord. For a
            // range of 0..10 whose worst sample is at fraction 0.25, dtBest is 2.5.
            int iBest = 3;

            for(int i = 0; i < 7; i++) {
                double dtMid = dtStart+range*fractions[i];
                deviations[i] = Deviation(k, dtStart, dtMid, dtEnd);
                if(deviations[i] > maxDev) {
                    iBest = i;
                    maxDev = deviations[i];
                }
            }

            CurvDev = maxDev;
            dtBest = dtStart+range*fractions[iBest];
        }
        /// <summary>
        /// The distance of the spline point at dtMid from the straight line through the points at
        /// dtStart and dtEnd.
        /// </summary>
        private double Deviation(int k, double dtStart, double dtMid, double dtEnd)
        {
            Point2d ptStart = Splint(k, dtStart);
            Point2d ptMid = Splint(k, dtMid);
            Point2d ptEnd = Splint(k, dtEnd);
            return Math.Abs(ptMid.DistanceToLine(ptStart, ptEnd));
        }

        /// <summary>
        /// Evaluates the curve at a global t, finding the bracketing points by bisection on TVals;
        /// a zero-length bracket returns Point2d.Zero.
        /// </summary>
        private Point2d Splint(double tval)
        {
            int k = 0, khi, klo = khi = 0;
            khi = Vals.Count - 1;
            while (khi-klo > 1) {
                k = (khi+klo)>>1;
                if (TVals[k] > tval) 
                    khi = k;
                else 
                    klo = k;
            }
            double h = TVals[khi]-TVals[klo];
            Point2d pt = Point2d.Zero;
            if(h != 0) {
                // d weights the lower point and c the upper one, and each curvature term pairs
                // with the matching point's second derivative.
                double d = (TVals[khi]-tval)/h;
                double c = (tval-TVals[klo])/h;
                double fehi = d*d*d - d;
                double felo = c*c*c - c;
                double fh2 = h*h/6;
                pt = new Point2d(
                        d*Vals[klo].X + c*Vals[khi].X + (fehi*xpp[klo] + felo*xpp[khi])*fh2,
                        d*Vals[klo].Y + c*Vals[khi].Y + (fehi*ypp[klo] + felo*ypp[khi])*fh2 );
            }
		    return pt;
        }

        /// <summary>
        /// Evaluates within segment klo at offset dt from its start. For a segment of length 5 and
        /// dt 2, c is 0.4 and d is 0.6, so the point is 0.6·P[klo] + 0.4·P[klo+1] plus a curvature
        /// correction that is zero at both ends of the segment.
        /// </summary>
        private Point2d Splint(int klo, double dt) 
        {
            Point2d ret = Point2d.Zero;
            int khi = klo+1;
            double h = (TVals[khi] - TVals[klo]);
            if (h != 0) 
            {
                double c = dt/h;
                double d = 1-c;
                double dst = (d*d*d-d), cst = (c*c*c-c);
                double ht2 = h*h/6;
                ret = new Point2d(
                    d*Vals[klo].X + c*Vals[khi].X + (dst*xpp[klo] + cst*xpp[khi])*ht2,
                    d*Vals[klo].Y + c*Vals[khi].Y + (dst*ypp[klo] + cst*ypp[khi])*ht2
                );
            }
            return ret;
        }
        
    }
}
