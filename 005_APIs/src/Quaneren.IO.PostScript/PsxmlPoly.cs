/*
 * Collects the points of a polyline entity, writes them as a poly element in the PSXML namespace,
 * and transforms them in place.
 */
using System.Xml;

namespace Quaneren.IO.PostScript
{
	public class PsxmlPoly : PsxmlEntity
	{
		private bool _bClosed = false;
		private Poly2d _poly = new Poly2d(); 
		

		public PsxmlPoly( ) 
		{
		}

		public override bool IsClosed
		{
			get
			{
				return _bClosed;
			}
			set
			{
				_bClosed = value;
			}
		}

		#region Writing Data
		public override void WritePSXML( XmlWriter xw )
		{
			// An empty poly writes no element at all.
			if (_poly.Count == 0)
				return;

			xw.WriteStartElement("poly", PsxmlEntity.PsxmlNamespace);
	
			WriteEnt(xw);
			PsxmlEntity.WriteVector( xw, _poly );
			
			xw.WriteEndElement();
		}
		#endregion

		#region Data
		public override bool Add(Point2d pt)
		{
			// A point equal to the current end is skipped but still reported as added, so
			// consecutive duplicates never enter the list.
			if ( _poly.Count > 0 && pt == EndPoint )
				return true;

			_poly.Add( pt );
			return true;
		}

		public override Point2d EndPoint
		{
			get
			{
				// Unlike StartPoint, which returns Point2d.Zero for an empty poly, this throws.
				if (Poly.Count == 0)
				{
					throw new PsxmlException("No points in poly");
				}
				return Poly[Poly.Count - 1];
			}
		}

		public override Point2d StartPoint
		{
			get
			{
				if ( _poly.Count == 0 )
					return Point2d.Zero;
				return _poly[0];
			}
		}

		public Poly2d Poly
		{
			get { return _poly; }
			set { _poly = value; }
		}
		#endregion

		#region Misc
		public override void XForm(Transform2d tm)
		{
			Poly.Points = tm.Transform(Poly.Points);
		}
		#endregion
	}
}
