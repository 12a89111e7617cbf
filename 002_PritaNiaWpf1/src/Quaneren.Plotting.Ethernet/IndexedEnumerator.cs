using System;
using System.Collections;
using System.Collections.Generic;

namespace Quaneren.Plotting.Ethernet
{
	class IndexedEnumerator<T> : IEnumerator<T>
	{
		public int Index { get { return i;} }

		int i;

		IEnumerator<T> e;

		public IndexedEnumerator(IEnumerable<T> source)
		{
			e = source.GetEnumerator();
            i = 0;
		}

		public T Current
		{
			get { return e.Current; }
		}

		public void Dispose()
		{
			e.Dispose();
		}

        object IEnumerator.Current
        {
            get { return e.Current; }
        }

		public bool MoveNext()
		{
			bool moveNext = e.MoveNext();
			if (moveNext) i++;
			return moveNext;
		}

		public void Reset()
		{
            i = 0;
            e.Reset();
		}
	}
}
