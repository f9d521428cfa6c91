/*
 * Sits at the end of a tube chain and turns each finished BlockInfo into a BlockTransferRestore,
 * which it raises through BlockTransferRestoreEvent. Errors are stored in, and read back from, the
 * separate bridge passed to the constructor. Pulling blocks from it with FetchBlock is not
 * supported.
 */
using System;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.OffsiteServer.Data;
// The restore providers hand these blocks on as ISecondaryTargetRestoreProvider.BlockReceived, which carries the Store type.
using BlockTransferRestore = Lannoto.Store.Contracts.BlockTransferRestore;
using Lannoto.Common.DataTransfer.Core;

namespace Lannoto.Providers.Deduplication.DataTransfer {
	internal class BridgeFireBlockTransferRestoreEvent : Bridge {
		private readonly Bridge errorBridge;
		public EventHandler<BlockTransferRestore> BlockTransferRestoreEvent;

		public BridgeFireBlockTransferRestoreEvent(Tube innerTube,
			Bridge                                       errorBridge) : base(innerTube) {
			this.errorBridge = errorBridge;
		}

		/// <summary>
		/// A null block becomes an event with FileId and FileOffset of -1 and zero length, which
		/// ChannelSecondaryRestore's handler takes as end of data.
		/// </summary>
		public override void PutBlockImplementation(BlockInfo block) {
			//Called at the end of the channel - no need to put on queue
			var restoreEventArgs = block == null
				? new BlockTransferRestore { PlaintextLength = 0, FileOffset = -1, FileId = -1 }
				: new BlockTransferRestore {
					PlaintextChecksum  = block.PlaintextChecksum,
					TreatedChecksum    = block.TreatedChecksum,
					CompressedChecksum = block.CompressedChecksum,
					PlaintextLength    = block.PlaintextLength,
					TreatedLength      = block.TreatedLength,
					EncryptionIV       = block.EncryptionIV,
					Payload            = block.Payload,
					FileId             = block.SourceFileId,
					FileOffset         = block.OffsetInSource,
				};
			BlockTransferRestoreEvent?.Invoke(this, restoreEventArgs);
		}

		/// <summary>
		/// Errors go to errorBridge, so the Error property reads them back from the same place.
		/// </summary>
		protected override bool SetError(Exception exception) {
			return this.errorBridge.PutError(exception);
		}

		public override Exception Error {
			get { return this.errorBridge.Error; }
		}

		protected internal override BlockInfo FetchBlock() {
			throw new NotSupportedException();
		}
	}
}
