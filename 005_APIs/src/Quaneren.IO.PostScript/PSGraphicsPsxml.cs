/*
 * Turns a PostScript interpreter's path operators into PsxmlEntity objects, collected on
 * CurrentPath: lines become polylines, curves become Beziers and circular arcs become arcs. Fill,
 * Stroke and Clip give the path a group number and, depending on the include flags, copy it into
 * Entities. With IncludeAllPaths set, entities are instead added as soon as they become current. A
 * moveto after painting starts a fresh path, while one before painting starts a subpath, whose
 * first index ClosePath uses.
 */
using System;
using System.Collections;
using Quaneren.IO.PostScript;
namespace Quaneren.IO.PostScript	{
	public class PSGStatePsxml : PSGState {
		public PSGStatePsxml(PSMatrix m) : base (m){}
	}

	public class PSGraphicsPsxml  : PSGraphics{
		private bool _bIncludeAllPaths;
		private bool _bIncludeClipPaths;
		private bool _bIncludeStroke;
		private bool _bIncludeFill;
		private double _dpi;
		private bool _bCurrentPathAdded=false;
		private int _nSubpath = 0;	// index in CurrentPath of the current subpath's first entity
		private bool _bCurrentPoint = false;	// none after newpath: an arc then starts the path without a line to it
		
		ArrayList _alEnts = new ArrayList();
		ArrayList _alPath = new ArrayList();
        PsxmlEntity _pe = null;

		public PSGraphicsPsxml(bool bIncludeAllPaths,bool bIncludeClipPaths,bool bIncludeStroke,bool bIncludeFill,double dpi){
			IncludeAllPaths = bIncludeAllPaths;
			IncludeClipPaths = bIncludeClipPaths;
			IncludeStroke = bIncludeStroke;
			IncludeFill = bIncludeFill;
			DeviceResolution = dpi;
			Reset();
		}

		public bool IncludeAllPaths {
			get {
				return _bIncludeAllPaths;
			}
			set {
				_bIncludeAllPaths = value;
			}
		}
		public bool IncludeClipPaths {
			get {
				return _bIncludeClipPaths;
			}
			set {
				_bIncludeClipPaths = value;
			}
		}
		public bool IncludeStroke {
			get {
				return _bIncludeStroke;
			}
			set {
				_bIncludeStroke = value;
			}
		}
		public bool IncludeFill {
			get {
				return _bIncludeFill;
			}
			set {
				_bIncludeFill = value;
			}
		}
		public double DeviceResolution{
			get {
				return _dpi;
			}
			set {
				_dpi = value;
			}
		}

		public override void Reset() {
			CurrentMatrix = null;
		}
		/// <summary>
		/// Scales both axes by DeviceResolution/72 with no translation; for example, 144 dpi gives
		/// a factor of 2.
		/// </summary>
		public override PSMatrix DefaultMatrix {
			get {
				PSMatrix mtx = new PSMatrix();
				Transform2d tr = mtx.Transform;
				double [,] data = new double[3,3];
				data[0,0] = DeviceResolution/72.0;
				data[1,1] = DeviceResolution/72.0;
				data[2,2] = 1.0;
				tr.Data = data;
				return mtx;
			}
		}

		public override PSGState CurrentState {
			get {
				return new PSGStatePsxml(CurrentMatrix);
			}
			set {
				CurrentMatrix.Set(value.Transform);
			}
		}
		public System.Collections.ArrayList Entities {
			get {
				if(_alEnts==null)
					_alEnts = new ArrayList();
				return _alEnts;
			}
			set {
				_alEnts.Clear();
				if(value == null)
					return;
				_alEnts.AddRange(value);
			}
		}

		/// <summary>
		/// Assigning a path also marks it as not yet added, so the next painting operator can copy
		/// it.
		/// </summary>
		public ArrayList CurrentPath {
			get {
				if(_alPath == null)
					_alPath = new ArrayList();
				return _alPath;
			}
			set {
				_bCurrentPathAdded = false;
				_alPath.Clear();
				if(value == null)
					return;
				_alPath.AddRange(value);
			}
		}

		/// <summary>
		/// Assigning null only clears the field. A new entity is appended to the path, and to
		/// Entities when IncludeAllPaths is set. The path then counts as changed, so a later paint
		/// copies it again, and a current point now exists.
		/// </summary>
		public PsxmlEntity CurrentEntity {
			get {
				return _pe;
			}
			set {
				_pe = value;
				if(_pe != null) {
					if(IncludeAllPaths)
						Entities.Add(_pe);
					CurrentPath.Add(_pe);
					_bCurrentPathAdded = false;
					_bCurrentPoint = true;
				}
			}
		}
		/// <summary>
		/// all the entities on the current path are given a group # so they will be
		/// plotted as a unit
		/// </summary>
		int _nGroup = 1;
		private void GroupCurrentPath() {
			foreach(PsxmlEntity p in CurrentPath) {
				p.Group = _nGroup;
			}
			_nGroup++;
		}

		/// <summary>
		/// The flag keeps a path that is painted twice, such as filled and then stroked, from being
		/// copied twice. With IncludeAllPaths set, its entities are already in Entities.
		/// </summary>
		public void AddCurrentPath() {
			if(_bCurrentPathAdded)
				return;
			_bCurrentPathAdded = true;
			if(IncludeAllPaths == true)
				return;
			Entities.AddRange(CurrentPath);
		}

		public override void MoveToD(Point2d pt) {
			// a moveto starts a subpath of the current path; only a painted path is over
			if(CurrentPath.Count > 0 && ((PsxmlEntity)CurrentPath[0]).IsInGroup)
				CurrentPath = null;
			_nSubpath = CurrentPath.Count;
			_bCurrentPoint = true;
			CurrentEntity = null;
			CurrentPoint= pt;
		}
		/// <summary>
		/// Extends the current polyline when it accepts the point; otherwise a new polyline runs
		/// from the current point to pt.
		/// </summary>
		public override void LineToD(Point2d pt) {
			PsxmlPoly pp = CurrentEntity as PsxmlPoly;
			if(pp!=null && pp.Add(pt)) {
				CurrentPoint= pt;
				return;
			}
            CurrentEntity = new PsxmlPoly();
			CurrentEntity.Add(CurrentPoint);
			CurrentEntity.Add(pt);
			CurrentPoint= pt;
		}
		/// <summary>
		/// A Bezier accepts a further segment only while it holds at most one point, so each curve
		/// normally gets its own four-point Bezier.
		/// </summary>
		public override void CurveToD(Point2d pt1,Point2d pt2, Point2d pt3) {
			PsxmlBezier pb = CurrentEntity as PsxmlBezier;
			if((pb == null) || !pb.CheckSegment(pt1))
            {
				pb = new PsxmlBezier();
				pb.Add(CurrentPoint);
				CurrentEntity = pb;
			}
			pb.Add(pt1);
			pb.Add(pt2);
			pb.Add(pt3);
			CurrentPoint = pt3;
		}
		/// <summary>
		/// Angles arrive in radians and PsxmlArc takes degrees, so π/2 becomes 90. If a current
		/// point exists and differs from the arc start, a straight segment to the start is added
		/// first. That segment extends the current polyline or starts a new one. IsCCW is cleared
		/// here, while ArcD keeps the entity's default.
		/// </summary>
		public override void ArcND(Point2d pt,double r,double ts,double te) {
			PsxmlArc pc = new PsxmlArc(pt.X,pt.Y,r,ts*180.0/Math.PI,te*180.0/Math.PI);
			Point2d pts = pc.StartPoint;
			if(_bCurrentPoint && pts != CurrentPoint) {
				if(!(CurrentEntity is PsxmlPoly)) {
					CurrentEntity = new PsxmlPoly();
					CurrentEntity.Add(CurrentPoint);
				}
				CurrentEntity.Add(pts);
			}
			pc.IsCCW = false;
			CurrentEntity = pc;
			CurrentPoint = pc.EndPoint;
		}
		public override void ArcD(Point2d pt,double r,double ts,double te) {
			PsxmlArc pc = new PsxmlArc(pt.X,pt.Y,r,ts*180.0/Math.PI,te*180.0/Math.PI);
			Point2d pts = pc.StartPoint;
			if(_bCurrentPoint && pts != CurrentPoint) {
				if(!(CurrentEntity is PsxmlPoly)) {
					CurrentEntity = new PsxmlPoly();
					CurrentEntity.Add(CurrentPoint);
				}
				CurrentEntity.Add(pts);
			}
			CurrentEntity = pc;
			CurrentPoint = pc.EndPoint;
		}
		public override void EllipseArcND(Point2d pt,Point2d pts,Point2d pte) {

            if (_bCurrentPoint && pts != CurrentPoint) {
				if(!(CurrentEntity is PsxmlPoly)) {
					CurrentEntity = new PsxmlPoly();
					CurrentEntity.Add(CurrentPoint);
				}
				CurrentEntity.Add(pts);
			}
			ImportLog.WriteLine("Elliptical arcs not implemented yet!");
			// With the current entity cleared, the next lineto starts a new polyline from pte.
			CurrentEntity = null;
			CurrentPoint = pte;
		}
		public override void EllipseArcD(Point2d pt,Point2d pts,Point2d pte) {
			if(_bCurrentPoint && pts != CurrentPoint) {
				if(!(CurrentEntity is PsxmlPoly)) {
					CurrentEntity = new PsxmlPoly();
					CurrentEntity.Add(CurrentPoint);
				}
				CurrentEntity.Add(pts);
			}
			ImportLog.WriteLine("Elliptical arcs not implemented yet!");
			CurrentEntity = null;
			CurrentPoint = pte;
		}
		/// <summary>
		/// Adds a new polyline from the current point back to the start of the subpath's first
		/// entity. For example, moveto P, lineto A, lineto B and then closepath adds B-P. A subpath
		/// with no entities is left unchanged.
		/// </summary>
		public override void ClosePath() {
			if(CurrentPath.Count <= _nSubpath)
				return;
			PsxmlEntity pe = CurrentPath[_nSubpath] as PsxmlEntity;
            
			CurrentEntity = new PsxmlPoly();
			CurrentEntity.Add(CurrentPoint);
			CurrentEntity.Add(pe.StartPoint);
			CurrentPoint = pe.StartPoint;
		}
		public override void NewPath() {
			CurrentPath = null;
			_nSubpath = 0;
			_bCurrentPoint = false;
		}
		/// <summary>
		/// Fill, Stroke and Clip all regroup the path first, so a path painted twice ends up with
		/// the later group number.
		/// </summary>
		public override void Fill() {
			GroupCurrentPath();
			if(IncludeFill)
				AddCurrentPath();
		}
		public override void Stroke() {
			GroupCurrentPath();
			if(IncludeStroke)
				AddCurrentPath();
		}
		/// <summary>
		/// The path is marked Ref whether or not IncludeClipPaths added it.
		/// </summary>
		public override void Clip() {
			GroupCurrentPath();
			if(IncludeClipPaths)
				AddCurrentPath();
			SetPlotType(CurrentPath, PlotType.Ref);
			ImportLog.WriteLine("Clipping not implemented!");
		}
		public override void ClipPath() {
			ImportLog.WriteLine("Clipping not implemented!");
		}
		/// <summary>
		/// All the items in the list are given the plot type pt
		/// </summary>
		/// <param name="alEnts"></param>
        public static void SetPlotType(ArrayList alEnts, PlotType pt)
        {
			foreach(PsxmlEntity pe in alEnts)
				pe.PlotType = pt;
		}
	}
}
