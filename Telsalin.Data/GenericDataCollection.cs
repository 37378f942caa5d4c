/*
 * Lets a non-generic IList be enumerated as T. Each GetEnumerator call builds a new
 * GenericDataEnumerator over the same list, which is held by reference and not copied, and the
 * non-generic interface forwards to the generic one.
 */
using System;
using System.Collections;
using System.Collections.Generic;


namespace Telsalin.Data
{
	public partial class GenericDataEnumerator<T>
	{
		private int index;
		private int count;
		private object current;
		private IList list;
	}

	/// <summary>
	/// Enumerates an IList as T, through GenericDataEnumerator.
	/// </summary>
	public class GenericDataCollection<T> : IEnumerable<T>
	{
		private IList list;

		public GenericDataCollection(IList _list)
		{
			list = _list;
		}

		public IEnumerator<T> GetEnumerator()
		{
			return new GenericDataEnumerator<T>(list);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
