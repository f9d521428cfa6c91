/*
 * Fills each block's payload from the store restore session as blocks are pulled from the inner
 * tube. Null and blank blocks pass through unchanged. When corrupt blocks may be skipped, a block
 * whose payload cannot be filled is dropped and the next block fetched; otherwise the error
 * propagates.
 */
using System;
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Store.Contracts;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
	internal class TubeRestorePopulatePayload : TubeConnector
	{
		private readonly RestoreContext _restoreContext;
		private readonly IStoreRestoreSession _storeRestoreSession;
		private readonly bool _skipCorrupt;
		private readonly bool _fetchPayloadsConcurrently;

		public TubeRestorePopulatePayload(Tube innerTube,
			IStoreRestoreSession storeRestoreSession,
			RestoreContext restoreContext,
			bool skipCorrupt,
			bool fetchPayloadsConcurrently)
			: base(innerTube)
		{
			_restoreContext
				= restoreContext ?? throw new ArgumentNullException(nameof(restoreContext));
			_storeRestoreSession
				= storeRestoreSession ?? throw new ArgumentNullException(nameof(storeRestoreSession));
			_skipCorrupt = skipCorrupt;
			_fetchPayloadsConcurrently = fetchPayloadsConcurrently;
		}

		public override bool AllowsConcurrency
		{
			get
			{
				// When this is false, TubeParallel wraps the tube in TubeAllowConcurrent.
				return _fetchPayloadsConcurrently;
			}
		}

		protected internal override BlockInfo FetchBlock()
		{
			while (true)
			{
				var block = base.FetchBlock();
				if (block == null || block.IsBlank)
				{
					return block;
				}
				try
				{
					_storeRestoreSession.PopulateBlockPayload(block);

					// A payload still missing after population counts as a failure, so the skip
					// rule below applies to it too.
					if (block.Payload == null)
					{
						throw new ApplicationException("Corrupted block is not healed");
					}

					return block;
				}
				catch (InvalidCastException ex)
				{
					// Log failed operation
					Tracer.Fatal("An unexpected error has occurred. Failing operation.", block, ex, this, nameof(FetchBlock));
					// Cast errors are always rethrown, even when corrupt blocks may be skipped.
					throw;
				}
				catch (Exception ex)
				{
					if (_skipCorrupt)
					{
						_restoreContext.CorruptedBlockEncountered(ex);
						Tracer.Warn($"Corrupted block detected at original source offset {block.OffsetInSource}", this, nameof(FetchBlock));
					}
					else
					{
						throw;
					}
				}
			}
		}

		protected override void ProcessBlock(BlockInfo block)
		{
		}
	}
}
