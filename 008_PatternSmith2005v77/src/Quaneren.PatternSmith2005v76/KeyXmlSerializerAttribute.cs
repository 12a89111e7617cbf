/*
 * Marks the static serializer property that AbstKey.LoadWithHeader deserializes keys with.
 */
namespace Quaneren.PatternSmith2005v76
{
	using System;

	[AttributeUsage(AttributeTargets.Property)]
	public sealed class KeyXmlSerializerAttribute : Attribute
	{
	}
}
