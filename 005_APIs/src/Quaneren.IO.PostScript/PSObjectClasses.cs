using System;
using System.IO;
using System.Collections;

namespace Quaneren.IO.PostScript
{
	/// <summary>
	/// <see cref="PSObject"/> to hold the saved data before a Postscript 'save'
	/// command in the PostScript data stream.
	/// </summary>
	public class PSSave: PSObject
	{
		/// <summary>
		/// Created on first access through DictionaryStack.
		/// </summary>
		private ArrayList _alDictionaryStack;

		/// <summary>
		/// Overridden. Implements <see cref="PSObject.Dump"/>
		/// </summary>
		///
		public override void Dump()
		{
			ImportLog.WriteLine("saveobject");
		}

		/// <summary>
		/// An <see cref="ArrayList"/> object to save the dictionary stack
		/// when the interpreter meets a PostScript 'save'
		/// command.
		/// </summary>
		/// <value>
		/// An ArrayList containing <see cref="PSDictionary"/> objects.
		/// </value>
		///
		public ArrayList DictionaryStack 
		{
			get
			{
				if (_alDictionaryStack == null) 
				{
					_alDictionaryStack = new ArrayList();
				}
				return _alDictionaryStack;
			}
		}
		
		/// <summary>
		/// Overridden. Implements <see cref="PSObject.GetPSTypeName"/>
		/// </summary>
		/// <value>
		/// Postscript datatype name of the object.
		/// </value>
		///
		public override string GetPSTypeName
		{
			get { return "saveobject"; }
		}
		
	}

	/// <summary>
	/// <see cref="PSObjectArray"/> that specializes in following the PostScript
	/// <b>matrix</b> data type</br>
	/// C does not have rectangular arrays. PostScript programmers treat a
	/// matrix as a six(6) member array filled with numbers.
	/// This class interprets the six(6) member array as a 3x2 matrix.
	/// </summary>
	public class PSMatrix: PSObjectArray
	{
		private Transform2d _tfm = new Transform2d();

		/// <summary>
		/// Construct a <b>Matrix</b> with a default transformation matrix.
		/// </summary>
		public PSMatrix()
		{}

		/// <summary>
		/// Construct a <b>Matrix</b> by specifying a <b>Microsoft matrix</b> transformation
		/// matrix.</br>
		/// <b>Warning: </b> note that the entries in the PostScript matrix are directed to a 
		/// column and a row.
		/// </summary>
		/// <param name="d">
		/// An array of <b>six(6) doubles</b> where d[0] == m[0,0], d[1] == m[1,0], d[2] == m[0,1].
		/// d[3] == m[1,1], d[4] == m[0,2], d[5] == m[1,2].
		/// </param>
		public PSMatrix(double[] d)
		{
			// A PostScript matrix [a b c d tx ty] fills a, c, tx into row 0 and b, d, ty into row
			// 1, e.g. [1 0 0 1 10 20] puts 10 and 20 in column 2. Data is assigned back so the
			// Transform2d setter sees the change.
			double[,] m = Transform.Data;
			m[0,0] = d[0];
			m[1,0] = d[1];
			m[0,1] = d[2];
			m[1,1] = d[3];
			m[0,2] = d[4];
			m[1,2] = d[5];
			Transform.Data = m;
		}
		/// <summary>
		/// Implements abstract member of <see cref="PSObject"/> to return the
		/// official Postscript name for this object.
		/// </summary>
		public override string GetPSTypeName { get { return "arraytype"; } }
		
		/// <summary>
		/// Implements virtual member of <see cref="PSObject"/> to write out
		/// the state of this object, e.g. show what the contentts are. For debugging.
		/// </summary>
		public override void Dump()
		{
			ImportLog.BeginDump();
			ImportLog.Write("M[");
			for (int j = 0; j < 3; j++)
			{
				ImportLog.Write("[");
				for (int k = 0; k < 3; k++)
				{
					if (k != 0)
					{
						ImportLog.Write(" ");
					}
					// Indexed [k,j], so each bracketed group printed is one column.
					ImportLog.Write(Transform.Data[k,j]);
				}
				ImportLog.Write("]");
			}
			ImportLog.Write("]");
			ImportLog.EndDump();
		}

		/// <summary>
		/// Return an internal <see cref="Transform2d"/> object.
		/// </summary>
		/// <value>
		/// An internal <see cref="Transform2d"/> object.
		/// </value>
		///
		public Transform2d Transform
		{
			get { return _tfm; }
			set { _tfm = value; }
		}
		/// <summary>
		/// Make a Duplicate of the passed in matrix.
		/// </summary>
		/// <param name="matrix">
		/// A <see cref="PSMatrix"/> containing the matrix data to be duplicated.
		/// </param>
		public void Set(PSMatrix matrix)
		{
			Transform.Set(matrix.Transform);
		}
		/// <summary>
		/// Sets an internal transformation matrix to an identity matrix.
		/// </summary>
		public void Init()
		{
			Transform.LoadI();
		}
		/// <summary>
		/// Does nothing.
		/// </summary>
		/// <param name="pt"></param>
		public void Translate(Point2d pt)
		{}

		/// <summary>
		/// Prevent data insertion into a <see cref="PSMatrix"/>. It was created to hold
		/// the contents of a fixed length array.
		/// </summary>
		/// <param name="obj">
		/// A <see cref="PSObject"/> that could contain a number.
		/// </param>
		public override void Add(PSObject obj)
		{
			// The size is fixed at six elements.
			throw new PsxmlException("Cannot add to a matrix.");
		}
		
		/// <summary>
		/// Indices 0-5 follow the same order as the six-number constructor.
		/// </summary>
		public override PSObject this[int i] 
		{
			get 
			{
				switch (i)
				{
					case 0: return PSNumber.FromValue(Transform.Data[0, 0]);
					case 1: return PSNumber.FromValue(Transform.Data[1, 0]);
					case 2: return PSNumber.FromValue(Transform.Data[0, 1]);
					case 3: return PSNumber.FromValue(Transform.Data[1, 1]);
					case 4: return PSNumber.FromValue(Transform.Data[0, 2]);
					case 5: return PSNumber.FromValue(Transform.Data[1, 2]);
					default: throw new PsxmlException(string.Format("Matrix index {0} out of range.", i));
				}
			}
			set 
			{
				PSNumber n = value as PSNumber;
				if (n == null)
				{
					throw new PsxmlException(string.Format("Number expected in matrix asignment\n\tGot {0}.", value));
				}
				double[,] m = Transform.Data;
				switch (i)
				{
					case 0: m[0, 0] = n.DoubleValue; break;
					case 1: m[1, 0] = n.DoubleValue; break;
					case 2: m[0, 1] = n.DoubleValue; break;
					case 3: m[1, 1] = n.DoubleValue; break;
					case 4: m[0, 2] = n.DoubleValue; break;
					case 5: m[1, 2] = n.DoubleValue; break;
					default: throw new PsxmlException(string.Format("Matrix index {0} out of range.", i));
				}
				Transform.Data = m;
			}
		}

		public override int Length { get { return 6; } }

		
		public override PSObject[] Objects 
		{
			get 
			{
				PSObject[] objs = new PSObject[Length];
				for (int i = 0; i < Length; i++)
				{
					objs[i] = this[i];
				}
				return objs;
			}
			set 
			{
				// Exactly six values are required, and each must be a PSNumber. If one fails
				// partway, the elements already assigned keep their new values.
				if (value == null || value.Length != Length)
				{
					throw new PsxmlException("Matrix set an array of 6 numbers.");
				}
				for (int i = 0; i < Length; i++)
				{
					this[i] = value[i];
				}
			}
		}
	}

	/// <summary>
	/// Implements the virtual and abstract members of
	/// <see cref="PSFile"/> which is the item of Postscript data type
	/// <b>file object</b>.
	/// <b>This class overrides the <see cref="PSObject"/> and uses a 
	/// <see cref="TextReader"/> object to read a PostScript "file" object.</b>
	/// </summary>
	public class PSTextFile: PSFile
	{
		private TextReader _tr;
		/// <summary>
		/// Counts calls to ReadCore, and Seek moves relative to it.
		/// </summary>
		private long _offset = 0;
		/// <summary>
		/// Build an object of Postscript data type <b>file object</b> from 
		/// an already open <see cref="TextReader"/> object.
		/// </summary>
		/// <param name="tr">
		/// A <see cref="TextReader"/> object that is open and ready to read from.
		/// </param>
		public PSTextFile(TextReader tr)
		{
			_tr = tr;
		}
		/// <summary>
		/// Return the instance of the <see cref="TextReader"/> used to
		/// read a PostScript "file" object.
		/// </summary>
		/// <value>
		/// The internal instance of the <see cref="TextReader"/> object.
		/// </value>
		///
		public TextReader TextReader
		{
			get { return _tr; }
		}
		/// <summary>
		/// Sets the position wthin the data stream, as soon as the next item is read from
		/// the steam object.
		/// </summary>
		/// <param name="offset">
		/// A <see cref="System.Int64"/> specifying the new file offset should
		/// the next item be read from the stream.
		/// </param>
        /// <returns>True if successful</returns>
		public override bool Seek(long offset)
		{			
			if (_tr is StreamReader)
			{
				StreamReader sr = _tr as StreamReader;
				if (!sr.BaseStream.CanSeek)
				{
					return base.Seek(offset);
				}
				// Be a little smarter about seeking ..
				//
				sr.BaseStream.Seek(_offset+offset, SeekOrigin.Begin);
				// Without this the reader would keep returning characters buffered from the old
				// position.
				sr.DiscardBufferedData();
				_offset+= offset;
				return true;
			}
			return base.Seek( offset );
		}
		
		/// <summary>
		/// Virtual member implemented to read the next character from the stream.
		/// </summary>
		/// <returns></returns>
		///
		public override int ReadCore()
		{
			// Incremented before the read, so a read at the end that returns -1 is counted too.
			++ _offset;
			return _tr.Read ();
		}
		/// <summary>
		/// Visual member of <see cref="PSObject"/> implements <see cref="PSObject.Dump"/>
		/// </summary>
		public override void Dump()
		{
			ImportLog.Write("file");
		}
		public override void Close()
		{
			_tr.Close ();
			base.Close ();
		}
	}

    // These are parameters for the port whose main use
    // is to tell the caller where or not to plot the data.
    
    public enum PlotType
    {       
        Plot            = 0 ,       // ordinary data to plot
        Cut             = 1 ,       // must have a knife up
        Ref             = 2 ,       // reference point for vertical alignment
        Cut2            = 3         // uses same lower level as cut ( zero )
    }
}
