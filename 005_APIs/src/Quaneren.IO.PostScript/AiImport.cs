/*
 * Reads PostScript-style drawing text one line at a time and splits each line into tokens. When
 * the last token is a known path operator, the tokens before it are popped as operands and turned
 * into polyline and Bezier entities. The CurrentPoint and CurrentEntity setters do most of the
 * work: setting a point offers it to the current entity, and replacing the entity hands the raw
 * lines read so far to the old one and moves it into the entity list. Each stroke stamps the
 * path's entities with a layer number and starts a new path, and WriteXmlToFile writes the
 * collected entities afterwards.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;

namespace Quaneren.IO.PostScript {
    public class AI2Psxml {
        public AI2Psxml() {
        }
        /// <summary>
        /// Splits on spaces, line feeds and tabs, trims each piece together with its delimiter, and
        /// drops pieces that trim to nothing. Example: "1 2  m" gives the pieces "1 ", "2 ", " "
        /// and "m", so the result is {"1","2","m"}. A carriage return is not a delimiter, but
        /// trimming removes it from the ends of a piece.
        /// </summary>
        public string[] GetTokins(string strSrc) {
            strSrc.Trim();
            ArrayList al = new ArrayList();
            int i = 0;
            while (i < strSrc.Length) {
                int j = strSrc.IndexOfAny(new char[]{' ', '\n', '\t'}, i);
                if (j < 0) {
                    j = strSrc.Length - 1;
                }
                string str = strSrc.Substring(i, (j - i) + 1);
                str = str.Trim();
                if (str.Length != 0) {
                    al.Add(str);
                }
                i = j + 1;
            }
            string[] sa = new string[al.Count];
            al.CopyTo(sa);
            return sa;
        }
        public void LoadFile(string strFilePath) {
            using (StreamReader sr = new StreamReader(strFilePath)) {
                Load(sr);
            }
        }
        public void Load(Stream st) {
            Load(new StreamReader(st));
        }
        /// <summary>
        /// Reads one character at a time, and both '\r' and '\n' end a line. A "\r\n" pair
        /// therefore yields an extra empty line, which is recorded in the raw line list but gives
        /// no tokens and no command.
        /// </summary>
        public void Load(BinaryReader br) {
            Layer = 0;
            _alEnts.Clear();
            _srCurrent = null;
            while (br.PeekChar() >= 0) {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                char ch = br.ReadChar();
                while ("\n\r".IndexOf(ch) < 0) {
                    sb.Append(ch);
                    // A last line with no terminator ends here instead of reading past the data.
                    if (br.PeekChar() < 0)
                        break;
                    ch = br.ReadChar();
                }
                string str = sb.ToString();
                _alStrings.Add(str);
                str = str.Trim();
                string[] strs = GetTokins(str);
                if ((strs != null) && (strs.Length != 0)) {
                    DoCommand(strs);
                }
            }
            // Clearing the current entity flushes the last one built into the entity list; without
            // this step it would never be added.
            CurrentEntity = null;
        }
        public	void	Load(StreamReader sr) {
            Layer = 0;
            _alEnts.Clear();
            _srCurrent = sr;
            while (sr.Peek() >= 0) {
                string	str = sr.ReadLine();	// get a line
                _alStrings.Add(str);			// that ends in a line feed, so make sure we don't loss it...
                str = str.Trim();				// remove all white space before and after.
                string[] strs = GetTokins(str);	// get the tokens in the line
                if (strs != null && strs.Length > 0) {
                    DoCommand(strs);			// if their are tokins, do something with them.
                }
            }
            _srCurrent = null;
            CurrentEntity = null;
        }
        /// <summary>
        /// The setter copies the items into the existing list; any item that is not a PsxmlEntity
        /// makes the cast in the loop throw.
        /// </summary>
        public ArrayList Entities {
            get {
                if (_alEnts == null)
                    _alEnts = new ArrayList();
                return _alEnts;
            }
            set {
                _alEnts.Clear();
                if (value == null)
                    return;
                foreach (PsxmlEntity p in value) {
                    _alEnts.Add(p);
                }
            }
        }
        /// <summary>
        /// All the enitie have a Plot type
        /// this is the default plot type for all enities
        /// </summary>
        public int Device {
            get {
                return _nDevice;
            }
            set {
                // The value is cast to PlotType only when an entity becomes current, so a change
                // affects entities started afterwards.
                _nDevice = value;
            }
        }
        private int _nDevice;
        /// <summary>
        /// Replacing the entity finalises the old one: it receives the raw lines gathered since the
        /// last flush, the buffer is emptied, and the entity is appended to the entity list. The
        /// new entity joins the current path and takes its plot type from Device, while assigning
        /// null only flushes.
        /// </summary>
        public PsxmlEntity CurrentEntity {
            get {
                return _entCur;
            }
            set {
                if (_entCur != null) {
                    _entCur.AddString(_alStrings);
                    _alStrings.Clear();
                    _alEnts.Add(_entCur);
                }
                _entCur = value;
                if (_entCur != null) {
                    AddToPath(_entCur);
                    _entCur.PlotType = (PlotType) Device;
                }
            }
        }
        private PsxmlEntity _entCur = null;

        private void SetStack(string[] strs) {
            _stack = strs;
            _iStack = 0;
        }
        /// <summary>
        /// The last token is the operator, so only indices below Length - 1 can be popped, and
        /// operands are taken left to right. Running out throws PsxmlException, which DoCommand
        /// catches, so a line with too few operands is dropped without effect.
        /// </summary>
        private string PopS() {
            if (_iStack < 0 || _iStack >= _stack.Length - 1) {
                throw new PsxmlException("Not enough Tokins!");
            }
            return _stack[_iStack++];
        }
        private int PopI() {
            string str = PopS();
            try {
                return int.Parse(str);
            } catch (Exception ex) {
                throw new PsxmlException(string.Format("found \"{0}\" when looking for an integer.", str), ex);
            }
        }
        private double PopD() {
            string str = PopS();
            try {
                return double.Parse(str, System.Globalization.CultureInfo.InvariantCulture);
            } catch (Exception ex) {
                throw new PsxmlException(string.Format("found \"{0}\" when looking for an double.", str), ex);
            }
        }
        /// <summary>
        /// Coordinates are divided by 25.4, so "254" becomes 10; PopY does the same.
        /// </summary>
        private double PopX() {
            string str = PopS();
            try {
                return double.Parse(str, System.Globalization.CultureInfo.InvariantCulture) / 25.4;
            } catch (Exception ex) {
                throw new PsxmlException(string.Format("found \"{0}\" when looking for an X coord.", str), ex);
            }
        }
        private double PopY() {
            string str = PopS();
            try {
                return double.Parse(str, System.Globalization.CultureInfo.InvariantCulture) / 25.4;
            } catch (Exception ex) {
                throw new PsxmlException(string.Format("found \"{0}\" when looking for a Y coord.", str), ex);
            }
        }
        /// <summary>
        /// Lines whose first token starts with '%' are skipped, and operators not listed below do
        /// nothing. Operand order follows pop order, so "254 127 l" becomes LineTo(10, 5). Only
        /// PsxmlException, including wrapped parse failures, is caught, so one bad line does not
        /// stop the load.
        /// </summary>
        public void DoCommand(string[] strs) {
            if (strs[0][0] == '%') {
                return;
            }
            SetStack(strs);
            string	strLast = strs[strs.Length - 1];
            try {
                if (strLast == "moveto" || strLast == "m" || strLast == "mo") {
                    MoveTo(PopX(), PopY());
                    return;
                }
                if (strLast == "lineto" || strLast == "l" || strLast == "ln") {
                    LineTo(PopX(), PopY());
                    return;
                }
                if (strLast == "rlineto") {
                    RLineTo(PopX(), PopY());
                    return;
                }
                if (strLast == "curveto" || strLast == "c" || strLast == "cv") {
                    CurveTo(PopX(), PopY(), PopX(), PopY(), PopX(), PopY());
                    return;
                }
                if (strLast == "closepath") {
                    ClosePath();
                    return;
                }
                if (strLast == "s") {
                    ClosePath();
                    Stroke();
                    return;
                }
                if (strLast == "stroke" || strLast == "S") {
                    Stroke();
                    return;
                }
                if (strLast == "stream") {
                    ReadStream();
                    return;
                }
            } catch (PsxmlException) {
            }
        }
        private void ReadStream() {
            StreamReader sr = _srCurrent;
        }
        public ArrayList CurrentPath {
            get {
                return _alCurrentPath;
            }
            set {
                _alCurrentPath = value;
            }
        }
        public void	AddToPath(PsxmlEntity pe) {
            CurrentPath.Add(pe);
        }
        /// <summary>
        /// Returns on an empty path. If the current entity is not a polyline, a new one is started,
        /// seeded with the current point. Setting CurrentPoint to the start of the path's first
        /// entity then appends the closing point through the setter; nothing is appended if the
        /// current point already equals that start.
        /// </summary>
        public void	ClosePath() {
            if (CurrentPath.Count <= 0)
                return;
            PsxmlEntity	pe = CurrentPath[0] as PsxmlEntity;
            if (pe == null) {
                return;
            }
            PsxmlPoly pp = CurrentEntity as PsxmlPoly;
            if (pp == null) {
                pp = new PsxmlPoly();
                CurrentEntity = pp;
                pp.Add(CurrentPoint);
            }
            if (CurrentPoint != pe.StartPoint) {
                CurrentPoint = pe.StartPoint;
            }
        }
        private int Layer {
            get {
                return _nLayer;
            }
            set {
                _nLayer = value;
            }
        }
        /// <summary>
        /// Numbers each stroked path in turn from 0, because Load resets Layer: the first stroke
        /// tags its entities 0 and the second 1. An empty path uses no number.
        /// </summary>
        public void ClearPath() {
            if (CurrentPath.Count == 0)
                return;
            foreach (PsxmlEntity pe in CurrentPath) {
                pe.Layer = Layer;
            }
            Layer++;
            CurrentPath.Clear();
        }
        public void Stroke() {
            ClearPath();
        }
        /// <summary>
        /// The new point is offered to the current entity. If the entity refuses it, a fresh
        /// polyline from that entity's end point to the new point replaces it, so the line stays
        /// connected. With no current entity, as after MoveTo, the point is only recorded.
        /// </summary>
        public Point2d CurrentPoint {
            get {
                return _ptCur;
            }
            set {
                if (CurrentEntity != null) {
                    if (!CurrentEntity.Add(value)) {
                        Point2d	ptEnd = CurrentEntity.EndPoint;
                        CurrentEntity = new PsxmlPoly();
                        CurrentEntity.Add(ptEnd);
                        CurrentEntity.Add(value);
                    }
                }
                _ptCur = value;
            }
        }
        private Point2d	_ptCur = Point2d.Zero;
        public void MoveTo(double x, double y) {
            CurrentEntity = null;
            CurrentPoint = new Point2d(x, y);
        }
        /// <summary>
        /// Without a current polyline, a new one is seeded with the current point, and the
        /// CurrentPoint setter then appends the end. Example: "0 0 m" followed by "254 0 l" gives
        /// (0,0)-(10,0).
        /// </summary>
        public void LineTo(double x, double y) {
            PsxmlPoly pp = CurrentEntity as PsxmlPoly;
            if (pp == null) {
                pp = new PsxmlPoly();
                CurrentEntity = pp;
                pp.Add(CurrentPoint);						
            }
            CurrentPoint = new Point2d(x, y);
        }
        /// <summary>
        /// The operands are an offset added to the current point; through DoCommand they are scaled
        /// like absolute coordinates first.
        /// </summary>
        public void RLineTo(double x,double y) {
            PsxmlPoly pp= CurrentEntity as PsxmlPoly;
            if(pp == null) {
                pp = new PsxmlPoly();
                CurrentEntity = pp;
                pp.Add(CurrentPoint);						
            }
            CurrentPoint = new Point2d(x,y) + CurrentPoint;
        }
        /// <summary>
        /// All three points are offsets from the current point as it was on entry, because
        /// CurrentPoint is reassigned only on the last line.
        /// </summary>
        public void RCurveTo(double x1,double y1,double x2, double y2,double x3,double y3) {
            PsxmlBezier pb = CurrentEntity as PsxmlBezier;
            Point2d	pt1 = new Point2d(x1,y1) + CurrentPoint;
            if((pb == null) || !pb.CheckSegment(pt1)) {
                pb = new PsxmlBezier();
                CurrentEntity = pb;
                pb.Add(CurrentPoint);						
            }
            pb.Add(pt1);
            pb.Add(new Point2d(x2,y2) + CurrentPoint);
            CurrentPoint = new Point2d(x3,y3) + CurrentPoint;
            
        }
        /// <summary>
        /// CheckSegment accepts a further segment only while the Bezier holds at most one point.
        /// Each curve therefore normally starts a new four-point Bezier: the current point, the two
        /// control points and the end point, which the CurrentPoint setter appends.
        /// </summary>
        public	void CurveTo(double x1,double y1,double x2, double y2,double x3,double y3) {
            PsxmlBezier pb = CurrentEntity as PsxmlBezier;
            Point2d	pt1 = new Point2d(x1,y1);
            if((pb == null) ||!pb.CheckSegment(pt1)) {
                pb = new PsxmlBezier();
                CurrentEntity = pb;
                pb.Add(CurrentPoint);						
            }
            pb.Add(pt1);
            pb.Add(new Point2d(x2,y2));
            CurrentPoint = new Point2d(x3,y3);
        }

        private int _nLayer;

        ArrayList _alStrings = new ArrayList();
        ArrayList _alEnts = new ArrayList();
        ArrayList _alCurrentPath = new ArrayList();


        StreamReader	_srCurrent;

        /// <summary>
        /// This opens an element that only WriteEndPattern closes, so the two must be called as a
        /// pair around the entity output.
        /// </summary>
        public	void	WriteStartPattern(XmlWriter xw) {
            xw.WriteStartElement("pattern",PsxmlEntity.PsxmlNamespace);
            PsxmlEntity.WriteString(xw,"AI pattern");
        }


        public	void	WriteEndPattern(XmlWriter xw) {
            xw.WriteEndElement();
            xw.WriteString("\n");
        }

        /// <summary>
        /// Writes only entities already flushed into Entities, which after Load means every entity
        /// built, each followed by a line feed. The writer is closed at the end, which completes
        /// the file.
        /// </summary>
        public void WriteXmlToFile(string strFilePath) {
            XmlTextWriter xw = new XmlTextWriter(strFilePath,System.Text.Encoding.UTF8);

            xw.WriteStartDocument();
            xw.WriteStartElement("project",PsxmlEntity.PsxmlNamespace);
            xw.WriteAttributeString("version","1.0");
            WriteStartPattern(xw);
            foreach(PsxmlEntity pe in Entities) {
                pe.WritePSXML(xw);
                xw.WriteString("\n");
            }
            WriteEndPattern(xw);
            xw.WriteEndElement();
            xw.WriteEndDocument();
            xw.Flush();
            xw.Close();
        }

        private	string[]		_stack;
        private	int			_iStack;
    }
}
