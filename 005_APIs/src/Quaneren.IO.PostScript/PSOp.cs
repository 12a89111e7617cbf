#region Using directives
using System;
#endregion

namespace Quaneren.IO.PostScript
{
	#region PSObject

	/// <summary>
	/// The object that represent a post-script object.
	/// </summary>
	public abstract class PSObject : IComparable
	{
		/// <summary>
		/// These default to false and ignore writes. A subclass that keeps the flag has to override
		/// both accessors.
		/// </summary>
		public virtual bool IsExecutable
		{
			get
			{
				return false;
			}
			set{}
		}
		
		public virtual bool IsReadOnly
		{
			get
			{
				return false;
			}
			set{}
		}
		
		/// <summary>
		/// Only two numbers, compared as doubles, or two strings can be ordered. Any other pairing
		/// throws.
		/// </summary>
		public static bool operator<(PSObject objA, PSObject objB)
		{
			PSNumber numA = objA as PSNumber;
			PSNumber numB = objB as PSNumber;
			if (numA != null && numB != null)
			{
				return numA.DoubleValue < numB.DoubleValue;
			}
			PSString strA = objA as PSString;
			PSString strB = objB as PSString;
			if (strA != null && strB != null)
			{
				// string.CompareTo is culture-sensitive, so this is not an ordinal byte
				// comparison.
				return strA.StringValue.CompareTo(strB.StringValue) < 0;
			}
			throw new PsxmlException(string.Format("Operator < not defined for objects {0} and {1}", objA, objB));
		}

		public static bool operator>(PSObject objA, PSObject objB)
		{
			PSNumber numA = objA as PSNumber;
			PSNumber numB = objB as PSNumber;
			if (numA != null && numB != null)
			{
				return numA.DoubleValue > numB.DoubleValue;
			}
			PSString strA = objA as PSString;
			PSString strB = objB as PSString;
			if (strA != null && strB != null)
			{
				return strA.StringValue.CompareTo(strB.StringValue) > 0;
			}
			throw new PsxmlException(string.Format("Operator > not defined for objects {0} and {1}", objA, objB));
		}
		
		/// <summary>
		/// &lt;= is defined as "not &gt;", so it throws for the same pairings that &gt; does.
		/// </summary>
		public static bool operator<=(PSObject objA, PSObject objB)
		{
			return !(objA > objB);
		}

		public static bool operator>=(PSObject objA, PSObject objB)
		{
			return !(objA < objB);
		}

		/// <summary>
		/// By default this returns the same instance. Only types that override it hand out an
		/// independent object.
		/// </summary>
		public virtual PSObject Copy()
		{
			return this;
		}

		/// <summary>
		/// Implements the Exec algorithm for executable objects.
		/// </summary>
		/// <param name="context"></param>
		public virtual void Exec(PSContext context)
		{
			context.Push(this);
		}

		/// <summary>
		/// Dumps the object to the xml.
		/// </summary>
		public abstract void Dump();

		public int CompareTo(object obj)
		{
			if (this == null && obj == null) return 0;
			if (this == null) return -1;
			if (obj == null) return 1;
			// Unequal objects are ordered by hash code, which gives an arbitrary order with no
			// numeric or string meaning.
			if (this.Equals(obj)) return 0;
			return this.GetHashCode().CompareTo(obj.GetHashCode());
		}
		
		public abstract string GetPSTypeName{get;}

	}

	#endregion
	
	#region PSOp

	/// <summary>
	/// PSOp is an abstract type that Implements an algorithm, it does something, and is 
	/// plays a part in the language.
	/// </summary>
	public abstract class PSOp : PSObject
	{
		public override string GetPSTypeName
		{
			get
			{
				return "operatortype";
			}
		}

		/// <summary>
		/// Operators always report read-only and executable, and the setters ignore writes.
		/// </summary>
		public override bool IsReadOnly
		{
			get
			{
				return true;
			}
			set{}
		}

		public override bool IsExecutable
		{
			get
			{
				return true;
			}
			set{}
		}

		public override void Dump()
		{
			ImportLog.BeginDump();
			int i = 0;
			// Inherited attributes are included. If more than one key is found, they are written
			// separated by "|".
			object[] attribs = this.GetType().GetCustomAttributes(typeof(BuiltInOpAttribute), true);
			foreach(BuiltInOpAttribute attrib in attribs)
			{
				if (i++ > 0) ImportLog.Write("|");
				ImportLog.Write(attrib.Key);
			}
			ImportLog.EndDump();
		}
	}

	#endregion
	
	#region PSStackOp

	/// <summary>
	/// PSStackOp is any PSOp that simply pushes and pops objects onto the stack.
	/// </summary>
	public abstract class PSStackOp : PSOp
	{
	}

	#endregion
	
	#region PopOp

	/// <summary>
	/// Removes the top element of the stack.
	/// </summary>
	[BuiltInOp("pop")]
	public class PSPopOp : PSStackOp
	{
		public override void Exec(PSContext context)
		{
			context.Pop();
		}
	}

	#endregion
	
	#region DupOp

	/// <summary>
	/// Duplicates the top element of the stack.
	/// </summary>
	[BuiltInOp("dup")]
	public class PSDupOp : PSStackOp
	{
		public override void Exec(PSContext context)
		{
			// The same instance is pushed twice, not a copy.
			PSObject obj = context.Pop();
			context.Push(obj);
			context.Push(obj);
		}
	}
	
	#endregion
	
	#region PSExchOp

	/// <summary>
	/// Exchanges the 1st and 2nd elements on the stack.
	/// </summary>
	[BuiltInOp("exch")]
	public class PSExchOp : PSStackOp
	{
		public override void Exec(PSContext context)
		{
			PSObject objA = context.Pop();
			PSObject objB = context.Pop();
			context.Push(objA);
			context.Push(objB);
		}
	}

	#endregion
}
