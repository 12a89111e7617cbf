using System;
using System.Collections;
using System.Collections.Generic;

namespace Quaneren.Plotting.Ethernet
{
	/// <summary>
	/// Wraps another enumerator and counts successful MoveNext calls, so Index is the one-based
	/// position of Current: 0 before the first item, 1 on it.
	/// </summary>
	class IndexedEnumerator<T> : IEnumerator<T>
	{
		public int Index { get { return index;} }

		int index;

		IEnumerator<T> enumerator;

		public IndexedEnumerator(IEnumerable<T> source)
		{
			enumerator = source.GetEnumerator();
            index = 0;
		}

		public T Current
		{
			get { return enumerator.Current; }
		}

		public void Dispose()
		{
			enumerator.Dispose();
		}

        object IEnumerator.Current
        {
            get { return enumerator.Current; }
        }

		public bool MoveNext()
		{
			bool moveNext = enumerator.MoveNext();
			if (moveNext) index++;
			return moveNext;
		}

		public void Reset()
		{
            // The count is cleared along with the inner enumerator so Index starts again at 0.
            index = 0;
            enumerator.Reset();
		}
	}
}
