using System.Collections.Generic;

namespace Lannoto.Providers.V6DT.Paging {
    /// <summary>
    /// Balanced ordered set of free chunks for one length range of the Cache, kept in the order of
    /// the Cache's comparer (length, then offset). An empty lookup returns a default chunk, whose
    /// zero offset and length the Cache reads as "nothing found".
    /// </summary>
    internal class AvlTree {
        private readonly SortedSet<Cache.CachedChunk> chunks;

        public AvlTree (IComparer<Cache.CachedChunk> comparer) {
            this.chunks = new SortedSet<Cache.CachedChunk> (comparer);
        }

        public int Count {
            get { return chunks.Count; }
        }

        public void Insert (Cache.CachedChunk chunk) {
            chunks.Add (chunk);
        }

        public void Delete (Cache.CachedChunk chunk) {
            chunks.Remove (chunk);
        }

        public void Clear () {
            chunks.Clear ();
        }

        /// <summary>
        /// The shortest chunk at least requestedLength long (lowest offset among equals).
        /// </summary>
        public Cache.CachedChunk GetChunk (long requestedLength) {
            if (chunks.Count == 0 || chunks.Max.Length < requestedLength) {
                return default (Cache.CachedChunk);
            }
            var lower = new Cache.CachedChunk (long.MinValue, requestedLength, 0);
            return chunks.GetViewBetween (lower, chunks.Max).Min;
        }

        /// <summary>
        /// The longest chunk.
        /// </summary>
        public Cache.CachedChunk GetLast () {
            return chunks.Count == 0 ? default (Cache.CachedChunk) : chunks.Max;
        }
    }
}
