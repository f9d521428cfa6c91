/*
 * Holds a block's page and its current offset and length next to the offset and length it started
 * with, as plain data with no behaviour.
 */
using System.Data.SQLite;

namespace Lannoto.Providers.V6DT.Paging {
	internal struct CachedBlock {
		public long Offset;
		public long Length;
		public long OriginalOffset;
		public long OriginalLength;
		public long Page;

		public CachedBlock (long offset, long length, long originalOffset, long originalLength, long page) {
			this.Offset = offset;
			this.Length = length;
			this.OriginalOffset = originalOffset;
			this.OriginalLength = originalLength;
			this.Page = page;
		}		
	}
}
