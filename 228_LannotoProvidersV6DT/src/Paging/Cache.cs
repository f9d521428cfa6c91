/*
 * Keeps in-memory sets of free chunks from the SQLite chunk table, one per configured length
 * Range, so space can be found without querying the table on every request. A request goes to the
 * first Range whose Begin..End holds its length. That Range's tree is reloaded from the table when
 * its count falls to a threshold, and the chunk handed out is removed from the tree. Freed chunks
 * come back through CacheChunk, RemoveChunkFromCache drops one, and Invalidate empties every tree
 * so the next request reloads.
 */
using System.Data;
using System.Data.SQLite;
using System.Collections.Generic;

/*
  This cache is not cache coherent. It either needs to be shared amongst all DBs or
  invalidated if an out of sync DB is used to carve a chunk.
*/

namespace Lannoto.Providers.V6DT.Paging {
    /// <summary>
    /// Begin and End are inclusive bounds on chunk length. Amt caps the rows loaded per fill, and
    /// Threshold scales the loaded count into the refill level.
    /// </summary>
    public struct Range {
        public Range (int begin, int end, int amt, double threshold) : this () {
            this.Begin = begin;
            this.End = end;
            this.Threshold = threshold;
            this.Amt = amt;
        }
        public int Begin { get; private set; }
        public int End { get; private set; }
        public double Threshold { get; private set; }
        public int Amt { get; private set; }
    }

    public class CacheConfiguration {
        public Range [] Ranges;

        public CacheConfiguration (params Range [] ranges) {
            this.Ranges = ranges;
        }


        public Range this [int i] {
            get { return Ranges [i]; }
        }

        public int Count {
            get {
                return Ranges.Length;
            }
        }        
    }

    // Thread safety assumed to be managed externally (data stored in DB).
    public class Cache : IComparer<Cache.CachedChunk> {     
        private CacheConfiguration config;        
        /// <summary>
        /// caches, refreshThresholds and refreshDisabled are parallel arrays, indexed like
        /// config.Ranges.
        /// </summary>
        private AvlTree [] caches;
        private int [] refreshThresholds;
        private bool [] refreshDisabled;
        private SQLiteConnection db;

        public bool Invalidated { get; private set; }

        public Cache (CacheConfiguration config, System.Data.SQLite.SQLiteConnection db) {
            this.Invalidated = true;
            this.db = db;
            this.config = config;
            this.caches = new AvlTree [config.Count];
            this.refreshThresholds = new int [config.Count];
            this.refreshDisabled = new bool [config.Count];
            for (int i = 0; i < this.caches.Length; i++) {
                this.caches [i] = new AvlTree (this);
                // int.MaxValue makes the first FindFreeSpace on each range always fill, since any
                // Count is at or below it.
                this.refreshThresholds [i] = int.MaxValue;
            }
        }

        public struct CachedChunk {
            public readonly long Offset;
            public readonly long Length;
            public readonly long Page;            

            public CachedChunk (long offset, long length, long page) {
                this.Offset = offset;
                this.Length = length;
                this.Page = page;
            }
        }

        public void FindFreeSpace (long requestedLength, out long offset, out long length, out long page) {
            int index = this.CacheIndex (requestedLength);            

            // Index -1 means no range covers the length, and then all three outputs are -1.
            if (index != -1) {
                if (!refreshDisabled [index] && caches [index].Count <= refreshThresholds [index]) {
                    FillCache (index);
                }
                
                var chunk = caches [index].GetChunk (requestedLength);
                // An Offset of 0 is read as the tree having no suitable chunk.
                if (chunk.Offset != 0) {
                    offset = chunk.Offset;
                    length = chunk.Length;
                    page = chunk.Page;

                    // The chunk is deleted so the same space is not handed out twice.
                    caches [index].Delete (chunk);
                    return;
                }
                
                offset = -1;
                length = -1;
                page = -1;
                return;
            }

            offset = -1;
            length = -1;
            page = -1;
        }

        private int CacheIndex (long requestedLength) {
            for (int i = 0; i < this.config.Count; i++) {
                var range = config [i];
                // Ranges are checked in order, so where ranges overlap the first one wins.
                if (requestedLength >= range.Begin && requestedLength <= range.End) {
                    return i;
                }
            }

            return -1;
        }

        private void FillCache (int index) {
            this.Invalidated = false;
            int count = 0;
            this.caches [index].Clear ();
            // Ordering by length with a limit of Amt loads the shortest free chunks in the range.
            using (SQLiteCommand sq = new SQLiteCommand ("select offset,length,page from chunk where free=1 and length between @begin and @end order by length limit @amt", this.db)) {
                sq.Parameters.AddWithValue ("@begin", config [index].Begin);
                sq.Parameters.AddWithValue ("@end", config [index].End);
                sq.Parameters.AddWithValue ("@amt", config [index].Amt);
                using (SQLiteDataReader reader = sq.ExecuteReader ()) {
                    while (reader.Read ()) {
                        count++;
                        CachedChunk chunk = new CachedChunk (reader.GetInt64 (0), reader.GetInt64 (1), reader.GetInt64 (2));
                        this.caches [index].Insert (chunk);
                    }
                }
            }

            // Fewer rows than Amt means the table had no more matches, so refills stop until
            // Invalidate resets the flag.
            if (count < config [index].Amt) {
                refreshDisabled [index] = true;
            }

            // The cast truncates. For example, 40 rows with Threshold 0.5 gives 20, so a refill
            // happens once the tree holds 20 or fewer chunks.
            refreshThresholds [index] = (int)(count * config [index].Threshold);
        }


        public void Invalidate () {
            this.Invalidated = true;
            for (int i = 0; i < this.refreshThresholds.Length; i++) {
                this.refreshThresholds [i] = int.MaxValue;
                this.refreshDisabled [i] = false;
                this.caches [i].Clear ();
            }
        }

        /// <summary>
        /// If there is a freed block, we can either put it in the cache or throw it away.
        /// </summary>
        public void CacheChunk (long offset, long length, long page) {
            int index = CacheIndex (length);

            if (index != -1) {
                // With refills stopped, the last fill read every matching free row, so the new
                // chunk is simply added.
                if (refreshDisabled [index]) {
                    caches [index].Insert (new CachedChunk (offset, length, page));
                } else {
                    // The chunk is kept only if it is shorter than the one GetLast returns, and
                    // otherwise a later fill can read it from the table.
                    if (caches [index].GetLast ().Length > length) {
                        caches [index].Insert (new CachedChunk (offset, length, page));
                    } else {
                        refreshDisabled [index] = false;
                    }
                }
                return;
            }                       
        }

        public void RemoveChunkFromCache (long offset, long length) {
            int index = CacheIndex (length);
            if (index != -1) {
                // Page is passed as 0 because Compare matches only on length and offset.
                caches [index].Delete (new CachedChunk (offset, length, 0));
            }
        }
        
        /// <summary>
        /// Orders chunks by length, then by offset. Page is ignored, so chunks equal in both
        /// compare as 0.
        /// </summary>
        public int Compare (CachedChunk x, CachedChunk y) {
            if (x.Length > y.Length) {
                return 1;
            } else if (x.Length < y.Length) {
                return -1;
            } else {
                if (x.Offset > y.Offset) {
                    return 1;                    
                } else if (x.Offset < y.Offset) {
                    return -1;
                } else {
                    return 0;
                }
            }
        }
    }


}
