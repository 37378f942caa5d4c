using System;
using System.Collections;
using System.Collections.Generic;


namespace Telsalin.Data
{
	public partial class GenericDataEnumerator<T> : System.Collections.Generic.IEnumerator<T>
	{
		public virtual bool MoveNext()
		{
			// Index stops at count, so calls past the end keep returning false.
			int num = index + 1;
			int num2 = count;
			int num3 = num2;
			int num4;
			if (num3 >= num)
			{
				num4 = num;
			}
			else
			{
				num4 = num2;
			}
			int num5 = num4;
			index = num5;
			current = null;
			return unchecked((index < count));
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
				// Read lazily and cached until the next move or Reset.
				if (current == null)
				{
					current = list[index];
				}
				return ((T)current);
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
			// Count is fixed here, so later size changes go unseen.
			count = _list.Count;
			Reset();
		}

		public object Current
		{
			get
			{
				return (object)GenericCurrent;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
