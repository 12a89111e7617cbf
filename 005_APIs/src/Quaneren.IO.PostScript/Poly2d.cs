/*
 * Holds an ordered list of 2D points as a polyline and exposes it through IList<Point2d>, with
 * most list members forwarding directly to the private list. On top of that it adds polyline
 * geometry: distances to the ends, to a chosen vertex and to the nearest segment, a
 * length-weighted centroid, arc length, rotation and reversed enumeration. Equality and hashing
 * follow the points in order, and every constructor and the Points setter copy the incoming points
 * into a new list.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;

namespace Quaneren.IO.PostScript
{
    [Serializable]
    public class Poly2d : IList<Point2d>
    {
        private List<Point2d> _pts;
        public IEnumerable<Point2d> Points
        {
            get
            {
                return _pts;
            }
            set
            {
                // Copies the incoming sequence into a fresh list.
                _pts = new List<Point2d>(value);
            }
        }
        public Point2d[] ToArray()
        {
            return _pts.ToArray();
        }
        public bool IsEmpty
        {
            get
            {
                return _pts.Count == 0;
            }
        }
        public Poly2d()
        {
            _pts = new List<Point2d>();
        }
        public Poly2d(ICollection<Point2d> col)
        {
            _pts = new List<Point2d>(col);
        }
        public Poly2d(IEnumerable<Point2d> col)
        {
            _pts = new List<Point2d>(col);
        }
        public Poly2d(params Point2d[] ptsIn)
        {
            _pts = new List<Point2d>(ptsIn.Length);

            for (int i = 0; i < ptsIn.Length; i++)
            {
                _pts.Add(ptsIn[i]);
            }
        }
        public Poly2d(Poly2d poly)
        {
            // Copies the other polyline's points by enumerating it.
            _pts = new List<Point2d>(poly);
        }
        public Poly2d(int nInitCapacity)
        {
            _pts = new List<Point2d>(nInitCapacity);
        }
        #region IList members
        //IList members
        public int Count
        {
            get
            {
                return _pts.Count;
            }
        }
        public void CopyTo(Point2d[] array, int index)
        {
            _pts.CopyTo(array, index);
        }
        public IEnumerator<Point2d> GetEnumerator()
        {
            return _pts.GetEnumerator();
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        public bool IsReadOnly
        {
            get
            {
                // List<T> reports false here, so the polyline can always be changed.
                return ((IList<Point2d>)_pts).IsReadOnly;
            }
        }
        public void RemoveAt(int index)
        {
            _pts.RemoveAt(index);
        }
        public void Insert(int index, Point2d value)
        {
            _pts.Insert(index, value);
        }
        public void InsertRange(int index, ICollection<Point2d> c)
        {
            _pts.InsertRange(index, c);
        }

        public bool Remove(Point2d value)
        {
            return _pts.Remove(value);
        }

        public bool Contains(Point2d value)
        {
            return _pts.Contains(value);
        }

        public void Clear()
        {
            _pts.Clear();
        }

        public int IndexOf(Point2d value)
        {
            return _pts.IndexOf(value);
        }

        #endregion
        #region Append

        public void Append(Poly2d poly)
        {
            _pts.AddRange(poly);
        }
        public void Append(IEnumerable<Point2d> poly)
        {
            _pts.AddRange(poly);
        }
        #endregion
        public void Add(Point2d value)
        {
            _pts.Add(value);
        }
        public void Add(double x, double y)
        {
            _pts.Add(new Point2d(x, y));
        }

        public override int GetHashCode()
        {
            int hash = 0;
            // Order-sensitive hash: each step multiplies the running value by 31 before adding the
            // next point's hash; an empty polyline hashes to 0.
            foreach (Point2d pt in _pts)
                hash = hash * 31 + pt.GetHashCode();
            return hash;
        }

        public override string ToString()
        {
            // Points are joined with single spaces; an empty polyline gives an empty string.
            var sb = new StringBuilder(IsEmpty ? "" : _pts[0].ToString());
            for (int i = 1; i < this.Count; i++)
            {
                sb.AppendFormat(" {0}", _pts[i]);
            }
            return sb.ToString();
        }

        public override bool Equals(object obj)
        {
            //check that it is a collection of the same size
            var col = obj as ICollection<Point2d>;
            // Any ICollection<Point2d> of the same count can compare equal, not only another
            // Poly2d; the points must match in the same order.
            if (col == null || col.Count != this.Count)
            {
                return false;
            }
            //check each element
            int i = 0;
            var list = obj as IEnumerable<Point2d>;
            if (list == null)
            {
                return false;
            }

            foreach (Point2d item in list)
            {
                if (_pts[i++] != item)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// IndexerName sets the indexer's metadata name to FromIndex for languages that call it by
        /// name.
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("FromIndex")]
        public Point2d this[int i]
        {
            get
            {
                return _pts[i];
            }
            set
            {
                _pts[i] = value;
            }
        }
        public double DistanceToStart(Point2d pt)
        {
            // The list indexer throws when the polyline is empty; the same holds for
            // DistanceToEnd.
            return pt.DistanceTo(_pts[0]);
        }
        public double DistanceToEnd(Point2d pt)
        {
            return pt.DistanceTo(_pts[this.Count - 1]);
        }
        //return the distance to a specific control point
        public double DistanceToIndex(Point2d pt, int i)
        {
            if (i < 0 || i >= Count)
                throw new ArgumentOutOfRangeException("i");
            return pt.DistanceTo(_pts[i]);
        }
        //Find the distance of this point to this poly
        //will use the control points as line segments
        public double DistanceTo(Point2d pt)
        {
            // With no points the loop is skipped and double.MaxValue comes back.
            double dMin = double.MaxValue;
            double d = 0.0;
            if (this.Count == 1)
            {
                dMin = _pts[0].DistanceTo(pt);
            }
            else if (this.Count > 1)
            {
                // Each pair of neighbouring points is one segment, and the smallest distance to
                // any segment wins.
                for (int i = 1; i < this.Count; i++)
                {
                    var pt1 = _pts[i - 1];
                    var pt2 = _pts[i];
                    d = pt.DistanceToLine(pt1, pt2);
                    if (d < dMin)
                        dMin = d;
                }
            }
            return dMin;
        }
        public Point2d Centroid
        {
            get
            {
                // Each segment's midpoint is weighted by dLn, the Abs of the segment vector, and
                // the sum is divided by the total weight. If the total is zero, as when all points
                // coincide, the first point is returned.
                if (IsEmpty)
                    return Point2d.Zero;
                double dArc = 0.0;
                var ptRes = Point2d.Zero;
                for (int i = 0; i < this.Count - 1; i++)
                {
                    var pt = (_pts[i + 1] - _pts[i]);
                    var ptMd = ((_pts[i] + _pts[i + 1])) / 2.0;
                    var dLn = pt.Abs();
                    dArc += dLn;
                    ptRes += dLn * ptMd;
                }
                if (dArc == 0.0)
                    return _pts[0];
                else
                    return ptRes / dArc;

            }
        }
        public double ArcLength
        {
            get
            {
                //add up all the euclidian distances between points
                double dArc = 0.0;
                // Sums the distances between neighbouring points; with points (0,0), (3,4) and
                // (3,10) that is 5 plus 6, so 11, and zero or one point gives 0.
                for (int i = 0; i < this.Count - 1; i++)
                {
                    dArc += _pts[i].DistanceTo(_pts[i + 1]);
                }
                return dArc;
            }
        }
        public IEnumerable<Point2d> Reverse
        {
            get
            {
                // Lazy iterator: it reads the list when enumerated, so changes made before
                // enumeration show up.
                for (int i = _pts.Count - 1; i >= 0; i--)
                {
                    yield return _pts[i];
                }
            }
        }
        public Point2d Start
        {
            get
            {
                if (_pts.Count == 0)
                    throw new InvalidOperationException("There are no points on this poly so it does not have a start.");
                return _pts[0];
            }
        }
        public Point2d End
        {
            get
            {
                if (_pts.Count == 0)
                    throw new InvalidOperationException("There are no points on this poly so it does not have an end.");
                return _pts[_pts.Count - 1];
            }
        }
        public void Rotate(double dRads)
        {
            // Rotates each point in place through Point2d.Rotate; RotateAbout does the same around
            // a given point.
            for (int i = 0; i < this.Count; i++)
            {
                var pt = _pts[i];
                _pts[i] = pt.Rotate(dRads);
            }
        }
        public void RotateAbout(Point2d ptAbout, double dRads)
        {
            for (int i = 0; i < this.Count; i++)
            {
                var pt = _pts[i];
                _pts[i] = pt.RotateAbout(ptAbout, dRads);
            }
        }
        public Poly2d Clone()
        {
            return new Poly2d(this);
        }

        /// <summary>
        /// Explicit IList indexer forwarding to the FromIndex indexer, so both routes read and
        /// write the same list.
        /// </summary>
        Point2d IList<Point2d>.this[int a]
        {
            get
            {
                return this[a];
            }
            set
            {
                this[a] = value;
            }
        }
    }

}
