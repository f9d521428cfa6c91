/*
 * Holds the inputs, output queue and running counters for one run that queues block checksums in
 * batches. Source file names go in, and lists of long arrays go out through a queue built with
 * queueSize (default 100).
 */
using System;
using System.Collections.Generic;
using Lannoto.Base.Collections;

namespace Lannoto.Providers.Deduplication.Stores.Databases
{
	public class QueueAllBlockChecksumsParameters
	{
		public readonly IEnumerable<string> SourceFileNames;

		public readonly BlockingQueueV2<IList<long[]>> ChecksumBatchQueue;

		public const int DefaultBatchSize = 25;

		public const int DefaultQueueSize = 100;

		public int BatchSize = 25;

		public int TotalBlocksRead;

		public int TotalBlocksUpdated;

		public int AffectedBlocksUpdated;

		public QueueAllBlockChecksumsParameters(IEnumerable<string> sourceFileNames, int queueSize = 100)
		{
			this.SourceFileNames = sourceFileNames;
			this.ChecksumBatchQueue = new BlockingQueueV2<IList<long[]>>(queueSize);
		}

		/// <summary>
		/// Each new batch is pre-sized to the current BatchSize, so changing BatchSize affects only
		/// batches created afterward.
		/// </summary>
		public IList<long[]> CreateBatch() => new List<long[]>(this.BatchSize);

		public void Abort(Exception ex)
		{
			// Passes the failure to the queue's Close, so it travels with the queue.
			this.ChecksumBatchQueue.Close(ex);
		}
	}
}
