/*
 * Holds a 3x3 matrix that maps points as column vectors, with the translation in the third column
 * and a divide by the third row's result, plus a stack of saved matrices. Translate, Rotate and
 * Scale push a basic matrix, and PostMultiply folds it into the one beneath. Each new operation
 * therefore acts on points before the earlier ones. The inverse is cached lazily, and every change
 * to the matrix drops it.
 */
using System;
using System.Collections;

namespace Quaneren.IO.PostScript {
	[Serializable]
	public class Transform2d {
		public Transform2d() {
			LoadI();
		}
		public Transform2d(Transform2d tm) {
			Set(tm);
		}

		/// <summary>
		/// Copies on both get and set, so callers never share the internal array.
		/// </summary>
		public double[,] Data {
			get {
				return CopyOf(m);
			}
			set {
				if(value.Length != 9)
					throw new ArgumentException("Transform2d data is always 3,3", "value");
				_mInvCache = null;
				m = CopyOf(value);
			}
		}

		public void Set(Transform2d tm) {
			_mInvCache = null;	// not shared: Inverse swaps the matrices inside the cache
			m = CopyOf(tm.m);
		}

		protected Transform2d InverseTransform {
			get {
				if(_mInvCache == null) {
					_mInvCache = new Transform2d();
					_mInvCache.m = GetInverse();
				}
				return _mInvCache;
			}
		}

		private static double[,] CopyOf(double[,] tm) {
			return (double[,])tm.Clone();
		}

		private static double[,] NewMatrix {
			get {
				return new double[3,3];
			}
		}

		public void LoadI() {
			_mInvCache = null;
			m = NewMatrix;
			for(int i=0;i<3;i++) {
				for(int j=0;j<3;j++) {
					m[j,i] = j==i ? 1.0 : 0.0;
				}
			}
		}
        public void Translate(double x, double y) {
			Translate(new Point2d(x,y));
		}
		public void Translate(Point2d v) {
			PushTranslate(v);
			PostMultiply();
		}
		public void Rotate(double a) {
			PushRotate(a);
			PostMultiply();
		}

		public void Scale(double x, double y) {
			Scale(new Point2d(x,y));
		}
		public void Scale(Point2d sz) {
			PushScale(sz);
			PostMultiply();
		}

		public void Scale(double s) {
			PushScale(s);
			PostMultiply();
		}

		/// <summary>
		/// Computes popped × beneath, the reverse of PostMultiply's order.
		/// </summary>
		public void PreMultiply() {
			double[,] r = NewMatrix;
			double[,] tm = Pop();
			for(int i=0;i<3;i++) {
				for(int j=0;j<3;j++) {
					double rt = 0;
					for(int k=0;k<3;k++) {
						rt += tm[j,k]*m[k,i];
					}
					r[j,i] = rt;
				}
			}
			_mInvCache = null;
			m = CopyOf(r);
		}

		/// <summary>
		/// Pops the matrix just pushed, which restores the one beneath, and stores beneath ×
		/// popped. Example: from identity, Translate(5,0) and then Scale(2) give T·S, which maps
		/// (1,1) to (2,2) and then to (7,2).
		/// </summary>
		public void PostMultiply() {
			double[,] r = NewMatrix;
			double[,] tm = Pop();
			for(int i=0;i<3;i++) {
				for(int j=0;j<3;j++) {
					double rt = 0;
					for(int k=0;k<3;k++) {
						rt += m[j,k]*tm[k,i];
					}
					r[j,i] = rt;
				}
			}
			_mInvCache = null;
			m = CopyOf(r);
		}

		/// <summary>
		/// Returns a copy of the current matrix and restores the saved one; with an empty stack,
		/// the identity is loaded instead.
		/// </summary>
		public double[,] Pop() {
			_mInvCache = null;
			double[,] res = CopyOf(m);
			if(_stack.Count == 0) {
				LoadI();
			} else {
				m = (double[,])_stack.Pop();
			}
			return res;
		}
		/// <summary>
		/// The saved entry is the current array itself, and editing continues on a copy. The
		/// inverse cache stays valid because the values are unchanged.
		/// </summary>
		public void Push() {
			_stack.Push(m);
			m = CopyOf(m);
		}
		public void PushMatrix(double[,] tm) {
			_mInvCache = null;
			_stack.Push(m);
			m = CopyOf(tm);
		}

		public void PushI() {
			_stack.Push(m);
			LoadI();
		}
		public void PushTranslate(Point2d v) {
			PushI();
			m[0,2] = v.X;
			m[1,2] = v.Y;
		}
		/// <summary>
		/// With a = π/2, (1,0) maps to (0,1).
		/// </summary>
		public void PushRotate(double a) {
			PushI();
			m[0,0] = Math.Cos(a);
			m[0,1] = -Math.Sin(a);
			m[1,0] = Math.Sin(a);
			m[1,1] = Math.Cos(a);
		}
		public void PushScale(Point2d sz) {
			PushI();
			m[0,0] = sz.X;
			m[1,1] = sz.Y;
		}

		public void PushScale(double s) {
			PushI();
			m[0,0] = m[1,1] = s;
		}

		public Point2d Transform(double x,double y) {
			double w = m[2,0] * x + m[2,1] *y + m[2,2];
			return new Point2d(
				(m[0,0] * x +m[0,1] * y + m[0,2])/w,
				(m[1,0] * x +m[1,1] * y + m[1,2])/w
				);
		}
		public Point2d Transform(Point2d pt) {
			double w = m[2,0] * pt.X + m[2,1] *pt.Y + m[2,2];
			return new Point2d(
				(m[0,0] * pt.X +m[0,1] * pt.Y + m[0,2])/w,
				(m[1,0] * pt.X +m[1,1] * pt.Y + m[1,2])/w
				);
		}
        /// <summary>
        /// Transforms each point of the sequence as it is enumerated; a null sequence yields no points
        /// </summary>
        /// <param name="pts"></param>
        /// <returns></returns>
        public System.Collections.Generic.IEnumerable<Point2d> Transform(System.Collections.Generic.IEnumerable<Point2d> pts) {
            if (pts != null)
            {
                foreach (Point2d pt in pts)
                {
                    yield return Transform(pt);
                }
            }
        }

        public Point2d[] Transform(Point2d[] poly) {
			Point2d[] pts = new Point2d[poly.Length];
			for(int i=0;i<poly.Length;i++) {
				pts[i] = Transform(poly[i]);
			}
			return pts;
		}

		/// <summary>
		/// Expands along the first row using cyclic indices, which build each cofactor's sign into
		/// the order of its 2x2 determinant.
		/// </summary>
		public double Determinate() {
			double det = 0;
			for(int i=0;i<3;i++) {
				det += m[0,i] * det2x2(m[1,(i+1)%3],m[1,(i+2)%3],m[2,(i+1)%3],m[2,(i+2)%3]);
			}
			return det;
		}

		/// <summary>
		/// Each entry is the cofactor at the transposed position divided by the determinant. A zero
		/// determinant gives infinite or NaN entries, because double division does not throw.
		/// </summary>
		private double[,] GetInverse() {
			double[,] tm = NewMatrix;
			double det = Determinate();
			for(int i=0;i<3;i++) {
				for(int j=0;j<3;j++) {
					tm[j,i] = det2x2(i,j)/det;
				}
			}
			return tm;
		}

		/// <summary>
		/// With a cached inverse the two arrays are swapped, so calling Inverse twice restores the
		/// original without recomputing. Otherwise the old matrix becomes the cache.
		/// </summary>
		public void Inverse() {
			if(_mInvCache != null) {
				double[,] th = m;
				m = _mInvCache.m;
				_mInvCache.m =  th;
				return;
			}
			double[,] tm = GetInverse();
			_mInvCache = new Transform2d();
			_mInvCache.m = m;
			m = tm;
		}
		private static double det2x2(double a,double b,double c,double d) {
			return a*d - b*c;
		}
		private double sub2x2(int i,int j,int row,int col) {
			return m[(i+1+row)%3,(j+1+col)%3];
		}

		private double det2x2(int i,int j) {
			return det2x2(sub2x2(i,j,0,0),sub2x2(i,j,1,0),sub2x2(i,j,0,1),sub2x2(i,j,1,1));
		}


		private double sub3x3(int i,int j,int row,int col) {
			return m[(i+1+row)%4,(j+1+col)%4];
		}

	
		Transform2d _mInvCache = null;
		double[,]m = new double[3,3];
		Stack _stack = new Stack();

	}
}
