/*
 * Feeds a pipeline with blocks pushed by other code. Enqueue puts blocks into a bounded queue, and
 * the pipeline pulls them through FetchBlock, which returns null when Dequeue reports no block.
 * CloseQueue ends normal input. PutError drops queued blocks and closes the queue with the error.
 */
using Lannoto.Common.DataTransfer.Core;
namespace Lannoto.Providers.Deduplication.DataTransfer
{
	using System;
	using System.Reflection;
	using Lannoto.Base.Collections;
	using Lannoto.Base.Utilities;
	using Lannoto.Contracts.Deduplication;
	using Lannoto.Contracts.Interfaces.Logging;
	using Lannoto.Providers.Deduplication.Stores.Contexts;
	using Lannoto.Providers.Deduplication.Utils;

	/// <inheritdoc />
	/// <summary>
	/// Tube used to feed the pipeline with blocks enqueued from an external source.
	/// </summary>
	internal class TubeSecondaryReader : Tube
	{
		private readonly RestoreContext ctx;
		private readonly bool skipCorrupt;

		/// <summary>
		/// Queue used to hold the block until the worker is available.
		/// </summary>
		private readonly BlockingQueueV2<BlockInfo> queue = new BlockingQueueV2<BlockInfo>(16);

		public TubeSecondaryReader(ILogProvider logger, string filename, Telemetry telemetry, RestoreContext ctx, bool skipCorrupt)
			: base(logger, filename, telemetry)
		{
			if (ctx == null)
			{
				throw new ArgumentNullException("ctx");
			}

			this.ctx = ctx;
			this.skipCorrupt = skipCorrupt;
		}

		public void Enqueue(BlockInfo block)
		{
			// A corrupt block throws unless skipCorrupt is set; then it is reported to the context
			// and still queued.
			if (block != null && block.IsCorrupt)
			{
				Exception ex = new System.Exception("corrupt block detected");
				if (!this.skipCorrupt)
				{
					throw ex;
				}

				this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"corrupt block detected in TubeSecondaryReader at original source offset {block.OffsetInSource}");

				this.ctx.CorruptedBlockEncountered(ex);
			}

			// With capacity 16 and an infinite deadline, a producer waits here while the queue is
			// full.
			this.queue.Enqueue(block, Deadline.Infinite);
		}

		public void CloseQueue()
		{
			this.queue.Close(null);
		}

		/// <inheritdoc />
		protected internal override BlockInfo FetchBlock()
		{
			BlockInfo thisBlock;
			// A false result from Dequeue becomes null, telling the pipeline there are no more
			// blocks.
			if (this.queue.Dequeue(out thisBlock, Deadline.Infinite))
			{
				return thisBlock;
			}

			return null;
		}

		/// <inheritdoc />
		protected override void ProcessBlock(BlockInfo block)
		{
		}

		public void PutError(Exception ex, Deadline deadline)
		{
			this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Closing queue: " + ex.Message);
			// Unlike CloseQueue, this discards blocks still waiting and passes the error to the
			// queue.
			this.queue.ClearAndClose(ex);
		}

		/// <inheritdoc />
		protected override void CloseSelf(Lannoto.Common.Core.Deadline deadline)
		{
			this.queue.Close(null);
			base.CloseSelf(deadline);
		}
	}
}
