using System;
using System.Collections.Generic;
using System.IO;

namespace Lannoto.Providers.Proxmox.Opera
{
	/// <summary>
	/// Checks and look-ups over extent lists sorted by offset.
	/// </summary>
	public static class Extent
	{
		/// <summary>
		/// Throws unless the extents, in order, follow each other without gap or overlap from start
		/// to end.
		/// </summary>
		public static void ValidateCover<TCategory>(IEnumerable<Extent<TCategory>> extents, long start, long end)
			where TCategory : Enum
		{
			long expected = start;

			foreach (Extent<TCategory> extent in extents)
			{
				if (extent.Offset != expected || extent.Length <= 0)
				{
					throw new InvalidDataException($"Extent {extent} does not follow at offset {expected}");
				}

				expected = extent.NextOffset;
			}

			if (expected != end)
			{
				throw new InvalidDataException($"Extents end at {expected} instead of {end}");
			}
		}

		/// <summary>
		/// Binary search over extents sorted by offset; throws when no extent holds the position.
		/// </summary>
		public static Extent<TCategory> FindContainingExtent<TCategory>(this Extent<TCategory>[] extents, long position)
			where TCategory : Enum
		{
			int low = 0;
			int high = extents.Length - 1;

			while (low <= high)
			{
				int mid = low + (high - low) / 2;
				Extent<TCategory> extent = extents[mid];

				if (position < extent.Offset)
				{
					high = mid - 1;
				}
				else if (position >= extent.NextOffset)
				{
					low = mid + 1;
				}
				else
				{
					return extent;
				}
			}

			throw new ArgumentOutOfRangeException(nameof(position), position, "No extent contains the position");
		}
	}
}
