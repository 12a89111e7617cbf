using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;

namespace Quaneren.IO.PostScript
{
	[BuiltInOp("cleardictstack")]
	public class PSClearDictStackOp : PSOp
	{
		public override void Exec(PSContext context)
		{
			context.ClearDictionaryStack();
		}
	}

//	/_type_dictstack_
	[BuiltInOp("dictstack")]
	public class PSDictStackOp : PSOp
	{
		public override void Exec(PSContext context)
		{
			ArrayList stack = context.DictionaryStack;
						
			// Place into a static array			
			PSObjectArray arr = context.PopA();
			// The result is a view over the popped array, so its first stack.Count elements are
			// overwritten with the dictionary stack entries in ArrayList order. The caller's array
			// therefore changes in place.
			PSSubArray ret = new PSSubArray( arr, 0, stack.Count);
			for( int i = 0; i < stack.Count; i++)
			{
				ret[i] = stack[i] as PSObject;
			}
			context.Push( ret);
		}
	}
	//dict dict
	//Creates a value of type dictionary with a specified maximum 
	//length and returns it. maximum length is a hint that an initial space allocation 
	//should be made for dict; it does not establish a size limit. The value returned 
	//is a dictionary object that has the access attribute UNLIMITED and has no keys 
	//or values. Problems that can occur in this operator are stackoverflow, stackunderflow, 
	//typecheck, and VMerror.
	[BuiltInOp("dict")]
	public class PSDictOp : PSOp
	{
		public override void Exec(PSContext context)
		{
			int capacity = context.PopINN();
			// capacity only sizes the initial allocation and does not cap the number of entries.
			context.Push( new PSDictionary( capacity));
		}
	}

	// Handles operators of form SomeDict operator 
	public abstract class PSNamedDictionaryOp : PSOp
	{
		public override void Exec(PSContext context)
		{
			// Subclasses only choose which dictionary is returned; pushing it is shared here.
			context.Push( GetDictionary(context));
		}

		public abstract PSDictionary GetDictionary( PSContext context);
	}
	
	[BuiltInOp("userdict")]
	public class PSUserDictOp : PSNamedDictionaryOp
	{
		public override PSDictionary GetDictionary(PSContext context)
		{
			return context.UserDict;
		}
	}

	//<int> internaldict <dict> Used to get the internaldict string.
	//Parameters:
	//<int>
	//The private key, magic number, or value used to invoke this operator. 
	//Note that if the key is not correct, the ‘invalidaccess’ error will occur.
	//<in><dict>
	//This operator returns a new dictionary. 
	//This dictionary has a zero literal length, a zero usable length, 
	//and can neither be written to nor read from.
	//This operator is useful for packaging-up error information in PS. 
	//For example, the $error dictionary contains {error}, {errorname}, {command}, and {errorinfo} elements;
	[BuiltInOp("internaldict")]
	public class PSInternalDictOp : PSOp
	{
		public override void Exec(PSContext context)
		{
			int i = context.PopINN();
			// Only this exact integer succeeds. Any other value throws PsxmlException instead of
			// pushing anything.
			if( i == 1183615869)
			{
				// A fresh, empty dictionary marked read-only is pushed each time, so callers never
				// share one instance.
				PSDictionary dict = new PSDictionary();
				dict.IsReadOnly = true;
				context.Push( dict);
				return;
			}
			throw new PsxmlException( "Expected 1183615869, got \"" + i + "\"");
		}
	}

	[BuiltInOp("systemdict")]
	public class PSSystemDictOp : PSNamedDictionaryOp
	{
		public override PSDictionary GetDictionary(PSContext context)
		{
			return context.SystemDict;
		}
	}

	[BuiltInOp("globaldict")]
	public class PSGlobalDictOp : PSNamedDictionaryOp
	{
		public override PSDictionary GetDictionary(PSContext context)
		{
			return context.GlobalDict;
		}
	}

	[BuiltInOp("currentdict")]
	public class PSCurrentDictOp : PSOp
	{
		public override void Exec(PSContext context)
		{
			context.Push( context.CurrentDictionary);
		}
	}

	// Push a dictionary onto the dictionary stack,
	// become the current dictionary
	// <dict> begin <_>
	[BuiltInOp("begin")]
	public class PSBeginOp : PSOp
	{
		public override void Exec(PSContext context)
		{
			context.PushDictionary( context.PopDict());
		}
	}

	// Pop the current dictionary.
	// The Current Dictionary is undefined after
	// this call, so some dictionary should be
	// pushed very shortly thereafter.
	// <_> end <_>
	[BuiltInOp("end")]
	public class PSEndOp : PSOp
	{
		public override void Exec(PSContext context)
		{
			context.PopDictionary();
		}
	}

	// Find out what dictionary a key maps into.
	// <key> where <dict> true
	// <key> where false
	[BuiltInOp("where")]
	public class PSWhereOp : PSOp
	{
		public override void Exec(PSContext context)
		{
			PSObject key = context.Pop();
			PSDictionary dict = null;
			// A null result means the key is unbound; dict is only used after a non-null result.
			PSObject obj = context.Lookup( key, out dict);
			if( obj == null)
			{
				context.Push( new PSBool( false));
				return;
			}
			// The dictionary is pushed before the boolean, so true ends up on top as where
			// requires.
			context.Push( dict);
			context.Push( new PSBool( true));
		}
	}

	// Tells you if there is an instance of this
	// key (literal name) that maps to a value
	// in this dictionary. The dictionary stack
	// is not searched.
	// <dict> <key> known <bool>
	[BuiltInOp("known")]
	public class PSKnownOp : PSOp
	{
		public override void Exec(PSContext context)
		{
			PSObject key = context.Pop();
			PSDictionary dict = context.PopDict();
			// Only this dictionary is searched; a null result means the key is absent.
			PSObject obj = dict.Lookup( key);
			context.Push( new PSBool( obj != null));
		}
	}

	// Erase the value key is associated
	// with from dict. This value disappears
	// from the stack as well if it is found
	// <dict> <key> undef <_>
	[BuiltInOp("undef")]
	public class PSUnDefOp : PSOp
	{
		public override void Exec(PSContext context)
		{
			PSObject key = context.Pop();
			PSDictionary dict =
				context.PopDict();
			dict.Remove( key);
		}
	}

	// Searches the dicttionary stack from top to
	// bottom. This value disappears from
	// the stack as well if it is found

	// The Dictionary stack must not have been
	// cleared at this point

	// This operator works in one of two ways
	// depending upon whether value is currently
	// bound to key somewhere.
	// If it is it is a synonym to re-associate. 
	// This method can cause insidious
	// mistakes; therefore it is recommended
	// that the def operator be used whenever
	// possible. 
	// When it is not it behaves exactly
	// the same as the def operator.

	// <key> <value> store <_>
	[BuiltInOp("store")]
	public class PSStoreOp : PSOp
	{
		public override void Exec(PSContext context)
		{
			// The value is on top of the operand stack, so it is popped before the key.
			PSObject value = context.Pop();
			PSObject key = context.Pop();
			PSDictionary dict =null;
			PSObject obj = context.Lookup( key, out dict);
			if( obj == null)
			{
				// When the key is bound nowhere on the dictionary stack, store behaves like def
				// and writes to the current dictionary.
				context.CurrentDictionary.Push( value, key);
				return;
			}
			// dict is the one the lookup found the key in, so the existing binding is replaced
			// where it lives rather than shadowed higher up.
			dict.Push( value, key);
		}
	}

	[BuiltInOp("maxlength")]
	public class PSMaxLengthOp : PSOp
	{
		public override void Exec(PSContext context)
		{
			PSDictionary dict = context.PopDict();
			// This reports the backing list's capacity, not its entry count, so it follows the
			// dict size hint and any growth.
			context.Push( dict.List.Capacity );
		}
	}
}
