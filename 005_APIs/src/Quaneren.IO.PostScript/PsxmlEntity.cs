using System;
using System.Xml;
using System.Collections;
using System.Globalization;
namespace Quaneren.IO.PostScript
{
	public abstract class PsxmlEntity
	{
		private int _nGroup;
		private PlotType _pt;
		private int _nLayer;
  
        
        /// <summary>
        /// Every element the helpers write is placed in this namespace.
        /// </summary>
        public static string PsxmlNamespace {get{return "http://vendor.example/psxml";}}
		#region Abstract methods
		public abstract void WritePSXML(XmlWriter xw);
		/// <summary>
		/// End point of this entity
		/// </summary>
		public abstract Point2d EndPoint{get;}
		/// <summary>
		/// Start point of this entity
		/// </summary>
		public abstract Point2d StartPoint{get;}
		/// <summary>
		/// Transforms this entity via a 3x3 matrix
		/// </summary>
		public abstract void XForm(Transform2d tm);
		#endregion
		#region public group method
		/// <summary>
		/// Returns group # of this entity
		/// </summary>
		public int Group{get{return _nGroup;}set{_nGroup = value;}}
		/// <summary>
		/// Returns true if this entity has a non-zero group
		/// </summary>
		public bool IsInGroup{get{return _nGroup != 0;}}
		#endregion
		#region Class helpers
		/// <summary>
		/// Writes a vector element (&lt;va&gt;...&lt;/va&gt;) for this element
		/// </summary>
		/// <param name="xw">The XmlWriter to use</param>
		public static void WriteVector(XmlWriter xw, Point2d[] va) {
			xw.WriteStartElement("va", PsxmlNamespace);
		
			// The first point is written before the loop, so an empty array throws. Points are
			// separated by spaces and coordinates by commas, for example "1.5,2 3,4".
			Point2d pt = va[0];
			string data = string.Format(CultureInfo.InvariantCulture, "{0},{1}", pt.X, pt.Y);
			for(int i=1;i<va.Length;++i) {
				pt = va[i];
				data += string.Format(CultureInfo.InvariantCulture, " {0},{1}", pt.X, pt.Y);
			}
			xw.WriteAttributeString("d", data);

			xw.WriteEndElement();
		}
		/// <summary>
		/// Writes a vector element (&lt;va&gt;...&lt;/va&gt;) for this element
		/// </summary>
		/// <param name="xw">The XmlWriter to use</param>
		public static void WriteVector(XmlWriter xw, Poly2d va) {
			xw.WriteStartElement("va", PsxmlNamespace);
			// As with the array overload, the first point has no leading space and all later
			// points do.
			Point2d pt = va[0];
			string data = string.Format(CultureInfo.InvariantCulture, "{0},{1}", pt.X, pt.Y);
			for(int i=1;i<va.Count;++i) {
				pt = va[i];
				data += string.Format(CultureInfo.InvariantCulture, " {0},{1}", pt.X, pt.Y);
			}
			xw.WriteAttributeString("d", data);

			xw.WriteEndElement();
		}
		/// <summary>
		/// Writes a vector element (&lt;v&gt;...&lt;/v&gt;) for this element
		/// </summary>
		/// <param name="xw">The XmlWriter to use</param>
		public static void WriteVector(XmlWriter xw, Point2d v) {
			xw.WriteStartElement("v", PsxmlNamespace);
			xw.WriteAttributeString("d", string.Format(CultureInfo.InvariantCulture, "{0},{1}", v.X, v.Y));
			xw.WriteEndElement();
		}
		/// <summary>
		/// Writes a named scalar element (&lt;s n="xx"&gt;...&lt;/n&gt;) for this element
		/// </summary>
		/// <param name="xw">The XmlWriter to use</param>
		/// <param name="s">The value to to write</param>
		/// <param name="strName">The name of the element</param>
		public static void WriteScalar(XmlWriter xw, double s, string strName) {
			xw.WriteStartElement("s", PsxmlNamespace);
			// The invariant culture keeps the decimal point as '.' whatever the current culture.
			xw.WriteAttributeString("d", string.Format(CultureInfo.InvariantCulture, "{0}", s));
			xw.WriteAttributeString("n", strName);
			xw.WriteEndElement();
		}
		/// <summary>
		/// Writes a scalar element (&lt;s&gt;...&lt;/n&gt;) for this element
		/// </summary>
		/// <param name="xw">The XmlWriter to use</param>
		/// <param name="s">The value to to write</param>
		public static void WriteScalar(XmlWriter xw, double s) {
			xw.WriteStartElement("s", PsxmlNamespace);
			xw.WriteAttributeString("d", string.Format(CultureInfo.InvariantCulture, "{0}", s));
			xw.WriteEndElement();
		}
		/// <summary>
		/// Writes a scalar vector element (&lt;sa&gt;...&lt;/n&gt;) for this element
		/// </summary>
		/// <param name="xw">The XmlWriter to use</param>
		public static void WriteScalar(XmlWriter xw, double[] sa) {
			xw.WriteStartElement("sa", PsxmlNamespace);

			// An empty array throws here. The values are written space separated, for example "5 0
			// -20".
			double s = sa[0];
			string data = string.Format(CultureInfo.InvariantCulture, "{0}", s);
			for(int i=1;i<sa.Length;++i) {
				s = sa[i];
				data += string.Format(CultureInfo.InvariantCulture, " {0}", s);
			}
			xw.WriteAttributeString("d", data);

			xw.WriteEndElement();
		}
		public static void WriteString(XmlWriter xw, string str) {
			xw.WriteStartElement("st", PsxmlNamespace);
			xw.WriteAttributeString("d", str);
			xw.WriteEndElement();
		}
		/// <summary>
		/// Writes a entitiy header element (&lt;ps&gt;...&lt;/ps&gt;) for this element
		/// </summary>
		/// <param name="xw">The XmlWriter to use</param>
		public void WriteEnt(XmlWriter xw) {
			// The <e> element appears only when some value differs from its default: Plot, layer 0
			// or less, not closed, group 0. Otherwise nothing is written.
			bool bHasPlotType = PlotType != PlotType.Plot;
			bool bHasLayer     = Layer > 0;
			if (bHasPlotType || IsClosed || bHasLayer || IsInGroup) {
				xw.WriteStartElement("e", PsxmlNamespace);
				if (bHasPlotType) {
					xw.WriteAttributeString("pt", string.Format("{0}", (int) PlotType));
				}
				if (IsClosed) {
					// The attribute is written only when closed, so its value here is always "t".
					xw.WriteAttributeString("closed", IsClosed?"t":"f");
				}
				if (bHasLayer) {
					xw.WriteAttributeString("layer", string.Format("{0}", Layer));
				}
				if (IsInGroup) {
					xw.WriteAttributeString("group", string.Format("{0}", Group));
				}
				xw.WriteEndElement();
			}
		}
		#endregion
		#region Virtual Methods
		/// <summary>
		/// Repsonds true if this entity is closed (Always returns false).
		/// </summary>
		public virtual bool IsClosed{get{return false;} set{}}
		#endregion
		#region Public Methods

		public PlotType PlotType{get{return _pt;}set{_pt = value;}}
		/// <summary>
		/// Gets/Sets the layer of this entity
		/// </summary>
		public int Layer{get{return _nLayer;}set{_nLayer = value;}}
		/// <summary>
		/// Passes a point to an entity.  Default implementation returns false; however, 
		/// many overrides allow adding points (ie. Polyline, line, polyline).
		/// </summary>
		public virtual bool Add(Point2d pt) {return false;}
		#endregion
		#region String Methods
		private ArrayList _alStrs = new ArrayList();
		/// <summary>
		/// Clears strings associated with this entity
		/// </summary>
		public void ClearStrings() {_alStrs.Clear();}
		/// <summary>
		/// Adds a collection of strings ot this entity
		/// </summary>
		/// <param name="strs"></param>
		public void AddString(ArrayList strs) {
			// Each element is cast to string, so a non-string entry throws InvalidCastException,
			// possibly after earlier entries were added.
			foreach(string str in strs) {
				_alStrs.Add(str);
			}
		}
		/// <summary>
		/// Adds an array of strings to this entity
		/// </summary>
		/// <param name="strs">The arrays of strings to add</param>
		public void AddString(string[] strs) {
			foreach(string str in strs) {
				_alStrs.Add(str);
			}
		}
		/// <summary>
		/// Adds a string to this entity
		/// </summary>
		/// <param name="str">The string to add</param>
		public void AddString(string str) {
			_alStrs.Add(str);
		}
		/// <summary>
		/// Gets the strings within this entity
		/// </summary>
		public string[] Strings{get {string[] sa = new string[_alStrs.Count]; _alStrs.CopyTo(sa); return sa;}}

		#endregion
	}
}
