/*
 * Cons-style list: Value is the head, Tail the rest, IsNil marks empty.
 */
using System;
using System.Collections.Generic;

namespace Quaneren.UI.State
{
	public interface IPersistentList<T> : IEnumerable<T>
	{
		bool IsNil { get; }

		T Value { get; }

		IPersistentList<T> Tail { get; }

		IPersistentList<U> Map<U>(Func<T, U> f);
	}
}
