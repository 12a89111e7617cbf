/*
 * Maps PostScript drawing and graphics-state operators onto the current graphics object of a
 * PSContext, each op popping its operands from the operand stack and passing them on. Operands are
 * popped in reverse of their written order, so the deepest operand is taken last. gsave, grestore,
 * grestoreall, setgstate and ustroke swap whole graphics states in and out of CurrentGraphics.
 * Several hit-test, clip and image ops only consume their operands and push a fixed result without
 * drawing or testing anything.
 */
using System;

namespace Quaneren.IO.PostScript
{
	/// <summary>
	/// Common base for the drawing operators; it adds nothing to PSOp beyond an empty constructor.
	/// </summary>
	public class PSDrawOp : PSOp
	{
		public PSDrawOp()
		{
		}
	}

	[BuiltInOp("currentpoint")] 
	public class PSCurrentPointOp : PSDrawOp
	{		

		/// <summary>
		/// Maps the stored current point back through the inverse of the current transform before
		/// pushing x and then y.
		/// </summary>
		public override void Exec(PSContext context)
		{
			Point2d pt = context.CurrentGraphics.CurrentPoint;
			// Pushing first and popping after the inversion leaves the current matrix as it was,
			// so later drawing still uses the forward transform.
			context.CurrentGraphics.CurrentMatrix.Transform.Push();
			context.CurrentGraphics.CurrentMatrix.Transform.Inverse();
			pt = context.CurrentGraphics.CurrentMatrix.Transform.Transform( pt);		
			context.CurrentGraphics.CurrentMatrix.Transform.Pop();		
			context.Push( pt.X);
			context.Push( pt.Y);		
		}
	}

	[BuiltInOp("moveto")]
	public class PSDrawMoveTo : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			Point2d pt = context.PopPt();
			context.CurrentGraphics.MoveTo( pt);
		}
	}

	[BuiltInOp("rmoveto")]
	public class PSDrawRMoveTo : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			Point2d pt = context.PopPt();
			context.CurrentGraphics.RMoveTo( pt);
		}
	}

	[BuiltInOp("lineto")]
	public class PSDrawLineTo : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			Point2d pt = context.PopPt();
			context.CurrentGraphics.LineTo( pt);
		}
	}

	[BuiltInOp("rlineto")]
	public class PSDrawRLineTo : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			Point2d pt = context.PopPt();
			context.CurrentGraphics.RLineTo( pt);
		}
	}

	[BuiltInOp("curveto")]
	public class PSDrawCurveTo : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			// Popped in reverse, so pt1 is the deepest of the three points on the stack.
			Point2d pt3 = context.PopPt();
			Point2d pt2 = context.PopPt();
			Point2d pt1 = context.PopPt();
			context.CurrentGraphics.CurveTo( pt1, pt2, pt3);
		}
	}

	[BuiltInOp("rcurveto")]
	public class PSDrawRCurveTo : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			Point2d pt3 = context.PopPt();
			Point2d pt2 = context.PopPt();
			Point2d pt1 = context.PopPt();
			context.CurrentGraphics.RCurveTo( pt1, pt2, pt3);
		}
	}	

	// Scales the current matrix
	[BuiltInOp("scale")]
	public class PSDrawScale : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			context.CurrentGraphics.CurrentMatrix.Transform.Scale( context.PopPt());
		}
	}
	[BuiltInOp("clip")]
	public class PSClipOp : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			context.CurrentGraphics.Clip();
		}
	}

	[BuiltInOp("clippath")]
	public class PSClipPathOp : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			context.CurrentGraphics.ClipPath();
		}
	}

	[BuiltInOp("setlinewidth")]
	public class PSDrawSetLineWidth : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			context.CurrentGraphics.SetLineWidth( context.PopD());
		}
	}

	[BuiltInOp("setmiterlimit")]
	public class PSDrawSetMiterlimit : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			context.CurrentGraphics.SetMiterLimit( context.PopD());
		}
	}

	[BuiltInOp("setflat")]
	public class PSDrawSetFlat : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			context.CurrentGraphics.SetFlat( context.PopD());
		}
	}

	[BuiltInOp("setrgbcolor")]
	public class PSDrawSetRGBColor : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			// b and g are popped first; the red value is popped while the call's arguments are
			// evaluated, after them, matching the r g b stack order.
			double b = context.PopD(), g = context.PopD();
			context.CurrentGraphics.SetRGBColor( context.PopD(), g, b);
		}
	}

	[BuiltInOp("sethsbcolor")]
	public class PSDrawSetHSBColor : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			// Hue is scaled from 0..1 into sixths of the hue circle, so h=0.5 becomes 3.
			double v = context.PopD(), s = context.PopD(), h = context.PopD() * 6;
			double[] rgb = new double[3];
			for( int i = 0; i < 3; i++)
			{
				// HSB to RGB: k is the place of red, green or blue on the hue circle, in sixths
				double k = (5 - 2 * i + h) % 6;
				// Each channel is v minus a share of v*s clamped to 0..1; for h=0, s=1, v=1 red
				// gets k=5, clamp 0, value 1, green gets k=3, clamp 1, value 0, blue gets k=1,
				// value 0, giving (1,0,0).
				rgb[i] = v - v * s * Math.Max( 0, Math.Min( Math.Min( k, 4 - k), 1));
			}
			context.CurrentGraphics.SetRGBColor( rgb[0], rgb[1], rgb[2]);
		}
	}

	[BuiltInOp("setgray")]
	public class PSDrawSetGray : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			context.CurrentGraphics.SetGray( context.PopD());
		}
	}

	[BuiltInOp("newpath")]
	public class PSNewPathOp : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			context.CurrentGraphics.NewPath();
		}
	}

	[BuiltInOp("closepath")]
	public class PSClosePathOp : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			context.CurrentGraphics.ClosePath();
		}
	}

	[BuiltInOp("stroke")]
	public class PSDrawStroke : PSDrawOp
	{
        public override void Exec(PSContext context)
        {
            context.CurrentGraphics.Stroke();
        }
	}

	[BuiltInOp("showpage")]
	public class PSShowPageOp : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			context.CurrentGraphics.ShowPage();
		}
	}
	
	[BuiltInOp("gsave")]
	public class PSGSaveOp : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			// The graphics stack receives whatever CurrentState returns; grestore later assigns it
			// back.
			context.PushGraphics( context.CurrentGraphics.CurrentState);
		}
	}

	[BuiltInOp("grestore")]
	public class PSGRestoreOp : PSDrawOp
	{
		public override void Exec(PSContext context)		
		{
			PSGState state = context.PopGraphics();
			context.CurrentGraphics.CurrentState = state;
		}
	}

	// Removes all graphics states from the stack.
	// This is the safe way to recover from any
	// errors.
	[BuiltInOp("grestoreall")]	
	public class PSGRestoreAllOp : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			// Pops and assigns each saved state in turn, so the state left current is the
			// bottom-most one; with an empty stack nothing changes.
			while( context.GraphicsStack.Count > 0)
			{
				PSGState state = context.PopGraphics();
				context.CurrentGraphics.CurrentState = state;
			}
		}
	}

	[BuiltInOp("fill")]
	public class PSFillOp : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			// The path is cleared right after filling, so a later stroke or fill starts from an
			// empty path.
			context.CurrentGraphics.Fill();
			context.CurrentGraphics.NewPath();
		}
	}

	[BuiltInOp("rectfill")]
	public class PSRectFillOp : PSDrawOp
	{
		public override void Exec( PSContext context)
		{
			Point2d src = Point2d.Zero;
			double w, h;
			// The top item decides the form: a number means the x y w h form, while a string or
			// array form is removed and ignored without drawing.
			PSObject obj = context.Pop();			
			if (obj is PSNumber)
			{
				// The number is pushed back so it can be popped again as the height; the width and
				// then the corner point follow.
				context.Push( obj);
				h = context.PopD();
				w = context.PopD();
				src = context.PopPt();
				context.CurrentGraphics.FillRect( src, w, h);
				return;
			}
			else if( obj is PSString || 
				obj is PSObjectArray)
			{
				return;
			}			
			// Any other operand type stops the operator with an error naming the object.
			throw new PsxmlException( 
				string.Format("Expected num|array|string, Got \"{0}\"", obj));
		}
	}


	[BuiltInOp("arc")]
	public class PSArcOp : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			// Angles come off the stack first, then the radius, then the centre point.
			double a2 = context.PopD();
			double a1 = context.PopD();
			double r = context.PopD();
			Point2d c = context.PopPt();
			context.CurrentGraphics.Arc( c, r, a1, a2);
		}
	}

	[BuiltInOp("arcn")]
	public class PSArcNOp : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			double a2 = context.PopD();
			double a1 = context.PopD();
			double r = context.PopD();
			Point2d c = context.PopPt();
			context.CurrentGraphics.ArcN( c, r, a1, a2);
		}
	}

	[BuiltInOp("arct")]
	public class PSArcTOp : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			double r = context.PopD();
			Point2d pt2 = context.PopPt();
			Point2d pt1 = context.PopPt();
			context.CurrentGraphics.ArcT( r, pt1, pt2);
		}
	}

	[BuiltInOp("currentcolor")]
	public class PSCurrentColorOp : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			// Pushes as many numbers as the current colour array holds, one per component.
			double[] cols = context.CurrentGraphics.CurrentColor;
			for( int i = 0; i < cols.Length; i++)
			{
				context.Push( cols[i]);
			}
		}
	}

	[BuiltInOp("currentcolorspace")]
	public class PSCurrentColorSpaceOp : PSDrawOp
	{
		public override void Exec( PSContext context)
		{
			PSObjectArray arr = new PSObjectArray();
			// The colour space is pushed as a one-element array holding its name with a '/'
			// prefix.
			arr.Objects = 
				new PSObject[]{ new PSName( '/'+context.CurrentGraphics.ColorSpaceName)};
			context.Push( arr);
		}
	}

	[BuiltInOp("setcolor")]
	public class PSSetColorOp : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			// How many components are popped depends on the current colour space: 1, 3 or 4 for
			// the device spaces, and for ICCBased the length of the current colour. For Pattern
			// only the pattern operand is removed; any other name pops nothing.
			switch( context.CurrentGraphics.ColorSpaceName)
			{
				case "DeviceGray":
					context.CurrentGraphics.CurrentColor = context.PopD( 1);
					break;
				case "DeviceRGB":					
					context.CurrentGraphics.CurrentColor = context.PopD( 3);
					break;
				case "DeviceCMYK":
					context.CurrentGraphics.CurrentColor = context.PopD( 4);
					break;
				case "ICCBased":
					context.CurrentGraphics.CurrentColor = context.PopD( context.CurrentGraphics.CurrentColor.Length);
					break;
				case "Pattern":
					context.Pop(); // Pattern Name
					break;				
			}
		}
	}

	[BuiltInOp("setcolorspace")]
	public class PSSetColorSpaceOp : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			PSObject item = context.Pop();
			// Colorspace can either be an array or a
			// name [ /Name | /Indexed | / Pattern ...	
			if( item is PSObjectArray)
			{
				PSObjectArray arr = item as PSObjectArray;
				// An empty array stops here, since its first element must name the family.
				if (arr.Length < 1)
					throw new PsxmlException( "Not enought items in the array");
				// The first element is pushed back so PopName can check that it is a name.
				context.Push( arr[0] );
                PSName name = context.PopName();
                switch (name.Value)
                {
                    case "Pattern":
                        context.CurrentGraphics.SetColorSpace(name.Value, 2);
                        break;
                    case "Indexed":
                        context.CurrentGraphics.SetColorSpace(name.Value, 1);
                        break;
                    case "Separation":
                        context.CurrentGraphics.SetColorSpace(name.Value, 1);
                        break;
                    case "DeviceGray":
                    case "DeviceRGB":
                    case "DeviceCMYK":
                        // A device name wrapped in an array is handled by re-running Exec with the
                        // bare name on the stack, which takes the name branch below.
                        context.Push(name);
                        Exec(context);
                        break;
                    case "ICCBased":
                        // For ICCBased the component count comes from the N entry of the
                        // dictionary in the array's second element.
                        context.Push((arr[1] as PSDictionary).Lookup("N"));
                        context.CurrentGraphics.SetColorSpace(name.Value, context.PopI());
                        break;
                }
			}
			else 
			{
				context.Push( item);
				PSName name = context.PopName();
				// Only the three device names set a colour space here; any other bare name leaves
				// the colour space unchanged.
				switch( name.Value)
				{
					case "DeviceGray":
						context.CurrentGraphics.SetColorSpace( name.Value, 1);
						break;
					case "DeviceRGB":
						context.CurrentGraphics.SetColorSpace( name.Value, 3);
						break;
					case "DeviceCMYK":
						context.CurrentGraphics.SetColorSpace( name.Value, 4);
						break;
				}
			}
		}
	}

	[BuiltInOp("setlinewidth")]
	public class PSSetLineWidthOp : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			double width = context.PopD();
			context.CurrentGraphics.SetLineWidth( width);		
		}
	}

	[BuiltInOp("setmiterlimit")]
	public class PSSetMiterLimitOp : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			double limit = context.PopD();
			context.CurrentGraphics.SetMiterLimit( limit);
		}
	}
	// <w> <h> <bits/sample> <matrix> <src>
	// <dict> image
	[BuiltInOp("image", true)]
	public class PSImageOp : PSDrawOp
	{

		public override void Exec(PSContext context)
		{			
			// Either the data source (five-operand form) or a dictionary; a dictionary's Width,
			// Height, BitsPerComponent and ImageMatrix are pushed so both forms leave the same
			// operands beneath the source.
			PSObject src = context.Pop();
			PSFile[] sources;
			if( src is PSDictionary)
			{	
				PSDictionary dict = src as PSDictionary;
				context.Push( dict.Lookup( "Width"));
				context.Push( dict.Lookup( "Height"));
				context.Push( dict.Lookup( "BitsPerComponent"));
				context.Push( dict.Lookup( "ImageMatrix"));
				src = dict.Lookup( "DataSource");			
			}
			if( src is PSFile)
			{
				sources = new PSFile[]{ (src as PSFile)};
			}
			else if( src is PSString)
			{
				// Strings and procedures are wrapped as PSFile readers so every source is read the
				// same way.
				sources = new PSFile[]{new PSFileFromString( src as PSString, -1, new PSString(""))};
			}
			else if( src is PSProc)
			{
				sources = new PSFile[]{ new PSFileFromProc( src as PSProc, -1, new PSString(""), context)};
			}
			else if( src is PSObjectArray)
			{
				// Multiple data sources: each array element becomes its own reader, and any
				// element that is not a file, string or procedure stops the operator.
				PSObjectArray arr = src as PSObjectArray;
				sources = new PSFile[arr.Length];
				for( int i = 0; i < arr.Length; i++)
				{
					src = arr[i];
					if( src is PSFile)
					{
						sources[i] = (src as PSFile);
					}
					else if( src is PSString)
					{
						sources[i] = new PSFileFromString( src as PSString, -1, new PSString(""));
					}
					else if( src is PSProc)
					{
						sources[i] = new PSFileFromProc( src as PSProc, -1, new PSString(""), context);
					}
					else 
					{
						throw new PsxmlException( 
							string.Format("Expected file|string|proc for multi data source\nGot {0}.", 
							src));
					}
				}
			}
			else
			{
				throw new PsxmlException( 
					string.Format("Expected file|string|proc|array for data source\nGot {0}.",
					src));
			}
			context.Pop(); // Throw Away Matrix
			int bits = (int)context.PopN().DoubleValue;
			int h = (int)context.PopN().DoubleValue;
			int w = (int)context.PopN().DoubleValue;
			// Bytes per source: each row is rounded up to whole bytes, then multiplied by the
			// rows; for 1 bit, w=10 and h=4 that is ceil(10/8)=2 times 4, so 8 bytes.
			int toRead = (int)Math.Ceiling( ((double)bits * (double)w)/8.0)*h;
            try
            {
                // The image data is only read and discarded so the input moves past it; reading
                // from a source stops early when Read returns a negative value.
                foreach (PSFile curFile in sources)
                {
                    for (int i = 0; i < toRead; i++)
                    {
                        if (curFile.Read() < 0)
                            break;
                    }
                }
            }
            catch (Exception)
            {
                //don't do anything if step's don't get executed
            }
		}
	}

	// <w> <h> <bool> <matrix> <src> 
	// <dict>  imagemask
	[BuiltInOp("imagemask", true)]
	public class PSImageMaskOp : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			PSObject src = context.Pop();
			// For the five-operand form the polarity flag is replaced with 1 as bits per sample,
			// turning the stack into w h 1 matrix src for the image operator; a dictionary is
			// passed through unchanged.
			if( !(src is PSDictionary))
			{
				PSObject matrix = context.Pop();
				context.Pop();	// polarity: the mask is read as a 1 bit image
				context.Push( 1);
				context.Push( matrix);
			}
			context.Push( src);
			new PSImageOp().Exec( context);
		}
	}

	// <x> <y> <fillrule> infill <bool>
	// |-
	// <x> <y> inifll <bool>
	[BuiltInOp("infill", true)]
	public class PSInFillOp : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			// When the top item is a number it is taken as y and x is popped with it; otherwise
			// only the top item is removed. The result is always true; no point is tested against
			// the path.
			PSObject fill = context.Pop();
			if( fill is PSNumber)
				context.Pop();

			context.Push(true);
		}
	}

	// <x> <y> <fillrule> ineofill <bool>
	[BuiltInOp("ineofill", true)]
	public class PSInEOFillOp : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			PSObject fill = context.Pop();
			if( fill is PSNumber)
				context.Pop();

			context.Push(true);
		}
	}

	// <x> <y> <path> <matrix> inueofill <bool>
	[BuiltInOp("inueofill", true)]
	public class PSInUEOFillOp : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			// The top item is removed as the matrix, then the same number check decides whether
			// one or two more items go.
			context.Pop();
			PSObject fill = context.Pop();
			if( fill is PSNumber)
				context.Pop();
			context.Push(true);
		}
	}

	// <x> <y> <path> <matrix> inufill <bool>
	[BuiltInOp("inufill", true)]
	public class PSInUFillOp : PSDrawOp
	{		
		public override void Exec(PSContext context)
		{
			context.Pop();
			PSObject fill = context.Pop();
			if( fill is PSNumber)
				context.Pop();
			context.Push(true);
		}
	}

	// <x> <y> <fillrule> instroke <bool>
	// <x> <y> instroke <bool>
	[BuiltInOp("instroke", true)]
	public class PSInStrokeOp : PSDrawOp
	{		
		public override void Exec(PSContext context)
		{			
			PSObject fill = context.Pop();
			if( fill is PSNumber)
				context.Pop();

			context.Push(true);
		}
	}

	// <x> <y> <path> <matrix> inustroke <bool>
	[BuiltInOp("inustroke", true)]
	public class PSInUStrokeOp : PSDrawOp
	{		
		public override void Exec(PSContext context)
		{	
			// An optional matrix on top is removed with the path beneath it; a number at that
			// point means the x y form and one more item is popped.
			PSObject fill = context.Pop();
			if( fill is PSMatrix)
				context.Pop();
			fill = context.Pop();
			if( fill is PSNumber)
				context.Pop();
			context.Push(true);
		}
	}

	// <x> <y> <width> <height> rectclip 
	[BuiltInOp("rectclip", true)]
	public class PSRectClipOp : PSDrawOp
	{
		public override void Exec(PSContext context)
		{	
			// The number form consumes four operands; a non-number top item is the only one
			// removed. No clipping is applied.
			PSObject fill = context.Pop();
			if( fill is PSNumber)
				context.Pop(3);
		}
	}

	[BuiltInOp("reversepath")]
	public class PSReversePathOp : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			context.CurrentGraphics.ReversePath();
		}
	}

	[BuiltInOp("setgstate")]
	public class PSSetGStateOp : PSDrawOp
	{
		public override void Exec( PSContext context)
		{
			PSGState state = context.PopG();
			context.CurrentGraphics.CurrentState = state;
		}
	}

	//<path> <matrix> ustroke [<matrix>]
	[BuiltInOp("ustroke", true)]
	public class PSUStrokeOp : PSDrawOp
	{
		//<path> <matrix>
		public override void Exec(PSContext context)
		{
			// The matrix is optional: if the top item is a matrix the path lies beneath it.
			PSMatrix matrix = null;
			PSObject path = context.Pop();
			if( path is PSMatrix)
			{
				matrix = path as PSMatrix;
				path = context.Pop();
			}
			// Save the current state so it can be restored
			// when we're done
			PSGState state = context.CurrentGraphics.CurrentState;
			context.CurrentGraphics.NewPath();
			context.Push( path);
			// The path is built by running uappend through the interpreter on the path operand
			// pushed just above.
			context.Exec( new PSName("uappend"));
			if( matrix != null)
			{
				// The given matrix is pre-multiplied into the current transform so the stroke is
				// drawn through it.
				context.CurrentGraphics.CurrentMatrix.Transform.PushMatrix( matrix.Transform.Data);
				context.CurrentGraphics.CurrentMatrix.Transform.PreMultiply();
			}
			context.CurrentGraphics.Stroke();
			context.CurrentGraphics.CurrentState = state;			
		}
	}
	
	[BuiltInOp("ustrokepath", true)]
	public class PSUStrokePathOp : PSDrawOp
	{
		public override void Exec(PSContext context)
		{
			// Removes the path and an optional matrix above it; the current path is not changed.
			PSObject code = context.Pop();
			if( code is PSMatrix)
				context.Pop();
		}
	}
}
