/*
 * Tags operator classes with the PostScript name they answer to, held in Key. PSOp.Dump reads
 * these attributes by reflection and logs their keys joined by '|'. IsPlaceHolder stays false
 * unless the two-argument constructor sets it.
 */
#region Using directives
using System;
#endregion
namespace Quaneren.IO.PostScript
{
	[AttributeUsage(AttributeTargets.Class)]
	public class BuiltInOpAttribute : Attribute
	{
		bool _bPlaceholder = false;
		string _strKey;

		public BuiltInOpAttribute(string strKey, bool bPlaceholder)
		{
			Key = strKey;
			IsPlaceHolder = bPlaceholder;
		}

		public BuiltInOpAttribute(string strKey)
		{
			Key = strKey;
		}

		public bool IsPlaceHolder
		{
			get
			{
				return _bPlaceholder;
			}
			set
			{
				_bPlaceholder = value;
			}
		}

		public string Key
		{
			get
			{
				return _strKey;
			}
			set
			{
				_strKey = value;
			}
		}
	}
}
