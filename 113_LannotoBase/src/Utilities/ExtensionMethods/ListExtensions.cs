using System;
using System.Collections.Generic;

namespace Lannoto.Base.Utilities.ExtensionMethods
{
    /// <summary>
    /// Batching helpers for lists sent or queried in parts.
    /// </summary>
    public static class ListExtensions
    {
        /// <summary>
        /// Splits the items, in order, into lists of chunkSize items; the last list holds the rest.
        /// No items give no lists. For example, 1,200 items in chunks of 500 give 500, 500 and 200.
        /// </summary>
        public static List<List<T>> SplitInChunks<T>(this IEnumerable<T> source, int chunkSize)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (chunkSize <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(chunkSize));
            }

            var chunks = new List<List<T>>();
            List<T> current = null;

            foreach (T item in source)
            {
                if (current == null || current.Count == chunkSize)
                {
                    current = new List<T>(chunkSize);
                    chunks.Add(current);
                }

                current.Add(item);
            }

            return chunks;
        }
    }
}
