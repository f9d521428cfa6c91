using System;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Base.Collections
{
	/// <summary>
	/// Collection utilities
	/// </summary>
	public static class CollectionUtilities
	{

		/// <summary>
		/// Splits the list into multiple lists with specified number of elements
		/// </summary>
		/// <typeparam name="T">Type of the list item</typeparam>
		/// <param name="values">Values to split</param>
		/// <param name="groupSize">Size of the result group. The last returned list may contain fewer elements</param>
		/// <param name="maxCount">No further group is started once this many elements have been taken</param>
		/// <returns>A list of values split into groups of the specified size</returns>
		public static List<List<T>> SplitList<T>(IEnumerable<T> values, int groupSize, int? maxCount = null)
		{
			var result = new List<List<T>>();

			// Values is enumerated here and again below, so a lazy sequence runs twice.
			if (values.Count() <= groupSize)
			{
				// Small inputs, empty ones included, return a single group and ignore maxCount.
				result.Add(values.ToList());
			}
			else
			{
				var list = values.ToList();
				var skip = 0;
				var listCount = list.Count;
				// maxCount is checked only before a group starts, so the last group may exceed it.
				while (skip < listCount && (!maxCount.HasValue || skip < maxCount.Value))
				{
					// Example: 10 items in groups of 4 gives 4, 4, 2.
					var size = (skip + groupSize) > listCount ? listCount - skip : groupSize;
					result.Add(list.GetRange(skip, size));
					skip += size;
				}
			}

			return result;
		}
	}
}
