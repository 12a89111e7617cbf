/*
 * Extension helpers: integer ranges, mapping one side of a KeyValuePair, turning sequences into
 * IPersistentList or IPersistentMap, removing duplicates, and receiver-first wrappers for Cons and
 * Prepend. Unique first calls ToPList and then walks the list recursively with a list of values
 * already seen.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;

namespace Quaneren.UI.State.Extensions
{
	public static class Extensions
	{
		/// <summary>
		/// Unbounded sequence starting at start, so callers must limit it, e.g. with Take.
		/// </summary>
		public static IEnumerable<int> To(this int start)
		{
			while (true)
			{
				yield return start;

				start += 1;
			}
		}

		/// <summary>
		/// Inclusive range: 3.To(5) gives 3, 4, 5, and a start greater than end gives nothing.
		/// </summary>
		public static IEnumerable<int> To(this int start, int end)
		{
			while (start <= end)
			{
				yield return start;

				start += 1;
			}
		}

		public static Id<T> Id<T>(this T value)
		{
			return new Id<T>(value);
		}

		/// <summary>
		/// Keeps the key and replaces the value with f applied to it. First does the same for the
		/// key.
		/// </summary>
		public static KeyValuePair<K, T> Second<K, V, T>(this KeyValuePair<K, V> p, Func<V, T> f)
		{
		    return new KeyValuePair<K, T>(p.Key, f(p.Value));
		}

		public static KeyValuePair<T, V> First<K, V, T>(this KeyValuePair<K, V> p, Func<K, T> f)
		{
		    return new KeyValuePair<T, V>(f(p.Key), p.Value);
		}

		public static IPersistentMap<K, V> ToListMap<K, V>( this IEnumerable<KeyValuePair<K, V>> values)
		{
			return ListMap<K, V>.Prepend(values, ListMap<K, V>.Empty);
		}

		public static IPersistentMap<K, V> ToListMap<K, V>(this IEnumerable<V> values, Func<V, K> key)
		{
			return ListMap<K, V>.Prepend(values.Select(v => new KeyValuePair<K, V>(key(v), v)),
				ListMap<K, V>.Empty);
		}

		/// <summary>
		/// Other sequences have each item consed ahead of the list built so far, so 1, 2, 3 comes
		/// out as 3, 2, 1.
		/// </summary>
		public static IPersistentList<T> ToPList<T>(this IEnumerable<T> items)
		{
			//check if the input is already an IPersistentList
			if (items is IPersistentList<T>)
			{
				return items as IPersistentList<T>;
			}

			IPersistentList<T> current = PersistentList<T>.Empty;

			//in reverse, so we don't have to take ine items.Length first. but since only the head is required take all is input is already an IPersistentList
			foreach (var item in items)
			{
				current = PersistentList<T>.Cons(item, current);
			}

			return current;
		}

		/// <summary>
		/// Because ToPList reverses plain sequences, 1, 2, 1, 3 becomes 3, 1, 2, 1 and then 3, 1,
		/// 2.
		/// </summary>
		public static IEnumerable<T> Unique<T>(this IEnumerable<T> items)
		{
			return UniqueHelper(items.ToPList(), PersistentList<T>.Empty);
		}

		/// <summary>
		/// Keeps the first occurrence of each value in items, checked with default equality against
		/// list. It recurses once per element and builds the result on the way back, so kept items
		/// stay in order.
		/// </summary>
		static IPersistentList<T> UniqueHelper<T>(IPersistentList<T> items, IPersistentList<T> list)
		{
			if (items.IsNil)
			{
				return PersistentList<T>.Empty;
			}

			var value = items.Value;
			var tail = items.Tail;

			if (list.Contains(value))
			{
				return UniqueHelper(tail, list);
			}
			else
			{
				return PersistentList<T>.Cons(value, UniqueHelper(tail, PersistentList<T>.Cons(value, list)));
			}
		}

		/// <summary>
		/// A persistent list answers through IsNil; any other sequence is checked with a single
		/// MoveNext.
		/// </summary>
		public static bool IsNonEmpty<T>(this IEnumerable<T> items)
		{
			var list = items as IPersistentList<T>;

			if (list != null)
			{
				return !list.IsNil;
			}

			using (var enu = items.GetEnumerator())
			{
				return enu.MoveNext();
			}
		}

		/// <summary>
		/// Puts the map first so calls can chain, e.g. m.Cons(k, v).Cons(k2, v2).
		/// </summary>
		public static IPersistentMap<K, V> Cons<K, V>(this IPersistentMap<K, V> m, K key, V value)
		{
			return ListMap<K, V>.Cons(key, value, m);
		}

		public static IPersistentMap<K, V> Prepend<K, V>(this IPersistentMap<K, V> map, IEnumerable<KeyValuePair<K, V>> values)
		{
			return ListMap<K, V>.Prepend(values, map);
		}

		public static IPersistentList<T> Cons<T>(this IPersistentList<T> l, T value)
		{
			return PersistentList<T>.Cons(value, l);
		}

		public static Annotated<T> WithAnnotation<T>(this T item, string note)
		{
			return new Annotated<T>(item, note);
		}
	}
}
