/*
 * Key-value map whose Modify, Remove and Map each return an IPersistentMap, and whose Lookup
 * yields a nullable Id<V>.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quaneren.UI.State
{
	public interface IPersistentMap<K, V>: IEnumerable<KeyValuePair<K, V>>
	{
		Id<V>? Lookup(K key);

		bool ContainsKey(K key);

		IPersistentMap<K, V> Modify(K key, Func<Id<V>?, V> f);

		IPersistentMap<K, V> Remove(K key);

		IPersistentMap<K, T> Map<T>(Func<V, T> f);
	}
}
