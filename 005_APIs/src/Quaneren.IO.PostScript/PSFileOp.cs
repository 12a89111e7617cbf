/*
 * Defines the file operators. Each carries a BuiltInOp name under which the context registers an
 * instance in systemdict. Each Exec pops its operands with the context's typed pops and pushes its
 * results; operators that take a buffer pop the string first, so the file sits below it on the
 * stack.
 */
namespace Quaneren.IO.PostScript
{
	/// <summary>
	/// Generic base class for recognizing that this class might need operations...
	/// </summary>
	public class PSFileOp : PSOp
	{
		public PSFileOp()
		{
		}
	}

	#region Utility IO Functions
	[BuiltInOp("currentfile")]
	public class PSCurrentFile : PSFileOp
	{
		public override void Exec(PSContext context)
		{
			// Pushes whatever CurrentFile returns, which is null when no scanner is active.
			context.Push( context.CurrentFile );
		}
	}

	[BuiltInOp("read")]
	public class PSReadOp : PSFileOp
	{
		public override void Exec( PSContext context )
		{
			PSFile file = context.PopF();
			
			int nByte = file.Read();
			
			// A result outside 0 to 255 counts as end of input, and only false is pushed;
			// otherwise the byte is pushed, then true.
			bool b = ( nByte >= 0 ) && ( nByte <= 255 );
			if ( b )
			{
				context.Push( nByte );
			}
			context.Push( b );
		}
	}

	[BuiltInOp("readhexstring")]
	public class PSReadhexStringOp : PSFileOp
	{
		public override void Exec( PSContext context )
		{
			PSString str = context.PopS();
			PSFile file = context.PopF();

			PSString strResult = file.ReadHexString( str );

			// True only when the result filled the whole buffer string.
			bool b = ( strResult.Length == str.Length );

			context.Push( strResult );

			context.Push( b );
		}
	}

	[BuiltInOp("readstring")]
	public class PSReadStringOp : PSFileOp
	{
		public override void Exec( PSContext context )
		{
			PSString str = context.PopS();
			PSFile file = context.PopF();

			PSString strResult = file.ReadString( str );

			// As with readhexstring, true means the buffer was filled.
			bool b = ( strResult.Length == str.Length );

			context.Push( strResult );
			context.Push( b );
		}
	}

	[BuiltInOp("readline")]
	public class PSReadLineOp : PSFileOp
	{
		public override void Exec( PSContext context )
		{
			PSString str = context.PopS();
			PSFile file = context.PopF();
			
			PSString s;
			// Pushes the string and then the negation of what ReadLine returns.
			bool b = !file.ReadLine( str, out s );

			context.Push( s );
			context.Push( b );
		}
	}

	[BuiltInOp("flushfile")]
	public class PSFlushFile : PSFileOp
	{
		public override void Exec( PSContext context )
		{
			PSFile file = context.PopF();
			file.flush();
		}
	}

	[BuiltInOp("closefile")]
	public class PSCloseFile : PSFileOp
	{
		public override void Exec( PSContext context )
		{
			PSFile file = context.PopF();
			file.Close();
		}
	}
	#endregion
}
