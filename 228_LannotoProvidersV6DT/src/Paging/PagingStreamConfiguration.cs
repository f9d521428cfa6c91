/*
 * Holds the settings PagingStream reads when it opens a data file, with defaults of paging on and
 * a 2 MB page.
 */
using System;

namespace Lannoto.Providers.V6DT.Paging
{
    public sealed class PagingStreamConfiguration
    {
        private long _pageSize;

        public PagingStreamConfiguration(string dbfilename = null, bool readOnly = false, bool firstBackMode = false, bool rollback = false)
        {
            PageSize = 2097152; // default page size is 2mb
            UsePaging = true;
            DBFilename = dbfilename;
            ReadOnly = readOnly;
            FirstBackupMode = firstBackMode;
            FreeChunkCacheSize = 100;
            // Computed once from the page size at this point, so setting PageSize later leaves it
            // unchanged: 2097152 >> 2 gives 524288.
            CacheThreshold = (int) (PageSize >> 2); // quarter of page size
            this.Rollback = rollback;
        }

        public long PageSize
        {
            get { return _pageSize; }
            // Rounds the base-2 logarithm down and shifts back; for 3000000 the log is about 21.5,
            // giving 2097152, which differs, so it throws.
            set
            {
                // page size must be power of two
                if ((1L << (int)Math.Log(value, 2)) == value)
                    _pageSize = value;
                else
                    throw new Exception("Page size must be a power of two");
            }
        }

        public bool PreallocatePages { get; set; }
        public bool Rollback { get; set; }
        public bool UsePaging { get; set; }
        public string DBFilename { get; set; }
        public bool ReadOnly { get; set; }
        public bool FirstBackupMode { get; set; }
        public int FreeChunkCacheSize { get; set; }
        public int CacheThreshold { get; set; }
    }
}
