/*
 * Builds immutable singly linked lists where Cons puts a value in front of an existing tail
 * without changing it, so many lists can share one tail, and Empty is the single shared end
 * marker.
 */
using System.Collections.Generic;
using System;

namespace Quaneren.UI.State {
  public static class PersistentList<T> {
    class Nil : IPersistentList<T> {
      public bool IsNil { get { return true; } }

      /// <summary>
      /// Callers must test IsNil before reading Value or Tail on a list.
      /// </summary>
      public T Value { get { throw new InvalidOperationException("Value on empty list."); } }

      public IPersistentList<T> Tail {
	get { throw new InvalidOperationException("Tail on empty list."); }
      }

      public IPersistentList<U> Map<U>(Func<T, U> f) {
	// f is never called here; mapping an empty list yields the result type's Empty.
	return PersistentList<U>.Empty;
      }

      public IEnumerator<T> GetEnumerator() {
	yield break;
      }

      System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
	return GetEnumerator();
      }
    }

    class ConsData :
    IPersistentList<T> {
      T value;
      IPersistentList<T> tail;

      public ConsData(T value, IPersistentList<T> tail) { this.value = value; this.tail = tail; }

      public bool IsNil { get { return false; } }

      public T Value { get { return value; } }

      public IPersistentList<U> Map<U>(Func<T, U> f) {
	// Recurses through the tail, so the mapped list keeps the original order.
	return PersistentList<U>.Cons(f(value), tail.Map(f));
      }

      public IPersistentList<T> Tail { get { return tail; } }

      public IEnumerator<T> GetEnumerator() {
	yield return value;
	var t = tail;
	// Loops instead of recursing and stops at the first tail that is not a ConsData, such as
	// Empty.
	while (t is ConsData) {
	  yield return t.Value;
	  t = ((ConsData)t).tail;
	}
      }

      System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
	return GetEnumerator();
      }
    }

    public static readonly IPersistentList<T> Empty = new Nil();

    public static IPersistentList<T> Cons(T value, IPersistentList<T> tail) {
      return new ConsData(value, tail);
    }
  }
}
