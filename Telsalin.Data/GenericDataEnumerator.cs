/*
 * Walks a non-generic IList by position and hands out each element cast to T, reading it from the
 * list only when Current is first asked for after a move.
 */
using System;
using System.Collections;
using System.Collections.Generic;


namespace Telsalin.Data
{
	public partial class GenericDataEnumerator<T> : System.Collections.Generic.IEnumerator<T>
	{
		public virtual bool MoveNext()
		{
			int next = index + 1;
			// Clamping at count keeps index from growing past the end, so further calls after the
			// last element keep returning false.
			if (count >= next)
			{
				index = next;
			}
			else
			{
				index = count;
			}
			current = null;
			return index < count;
		}

		public virtual void Reset()
		{
			index = -1;
			current = null;
		}

		public T GenericCurrent
		{
			get
			{
				if (current == null)
				{
					current = list[index];
				}
				return (T)current;
			}
		}

		T IEnumerator<T>.Current
		{
			get
			{
				return GenericCurrent;
			}
		}

		protected virtual void Dispose(bool disposing)
		{
		}

		private void DisposeManaged()
		{
		}

		internal GenericDataEnumerator(IList _list)
		{
			list = _list;
			// Count is read once here, so MoveNext does not see later changes to the list's
			// length.
			count = _list.Count;
			Reset();
		}

		public object Current
		{
			get
			{
				return GenericCurrent;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
