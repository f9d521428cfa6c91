/*
 * Carries the shared state for passing block checksums in batches: the source file names, the
 * batch size, the counters and a bounded blocking queue of batches that Abort closes with an
 * error.
 */
namespace Lannoto.Store.Databases {
	using Lannoto.Common.Core.Collections;
	using System.Collections.Generic;
	using System;

	public class QueueAllBlockChecksumsParameters {
		public readonly IEnumerable<string> SourceFileNames;
		public const int DefaultBatchSize = 25;
		public const int DefaultQueueSize = 100;
		public int BatchSize = DefaultBatchSize;
		public int TotalBlocksRead;
		public int TotalBlocksUpdated;
		public int AffectedBlocksUpdated;
		public readonly BlockingQueueV2<IList<long[]>> ChecksumBatchQueue;
		public QueueAllBlockChecksumsParameters( IEnumerable<string> sourceFileNames, int queueSize = DefaultQueueSize) {
			SourceFileNames = sourceFileNames;
			ChecksumBatchQueue = new BlockingQueueV2<IList<long[]>>(queueSize);
		}

		/// <summary>
		/// Capacity follows the current BatchSize, so changing BatchSize affects only batches
		/// created afterwards.
		/// </summary>
		public IList<long[]> CreateBatch() {
			return new List<long[]>( this.BatchSize );
		}

		public void Abort( Exception ex ) {
			this.ChecksumBatchQueue.Close( ex );
		}
	}
}
