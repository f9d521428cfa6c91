using System;
using System.Reflection;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Data;
// The restore providers hand these blocks on as ISecondaryTargetRestoreProvider.BlockReceived, which carries the Store type.
using BlockTransferRestore = Lannoto.Store.Contracts.BlockTransferRestore;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Common.DataTransfer.Core;

namespace Lannoto.Providers.Deduplication.DataTransfer {
	/// <summary>
	/// Cloud restore pipeline: queue, then parallel workers that fill in the checksum from the
	/// mapping db and download the payload, then an event per block.
	/// </summary>
	internal class ChannelCloudRestorePayload : Bridge {
		private readonly Bridge                          initialBridge;
		private readonly BridgeFireBlockTransferRestoreEvent finalBridge;

		public ChannelCloudRestorePayload(IConfigurationProvider cfg,
			IDownloadBlock          downloadBlock, string mappingDbPath,
			ILogProvider            logger,        Telemetry telemetry)  : base(null) {
			Logger = logger;

			// The no-op tube gives the queue an end stage. The real work happens in the parallel
			// stage.
			TubeNoOp noopTube = new TubeNoOp(GetType().Name, telemetry);

			//Put most blocks on mem queue & mem stream in remote provider
			initialBridge = new BridgeQueue(noopTube,
				cfg.BufferDegreeOfParallelism, cfg.DedupSecondaryBlockTimeout);

			//Fetch payload from remote provider
			//  get degree of parallelism to match what the remote provider can support
			Tube post
				= new TubePopulatePlaintextChecksum(null, mappingDbPath, telemetry);
			// The download runs after the checksum is populated, because the block is fetched by
			// its plaintext checksum.
			post             = new TubeCloudFetchPayload(post, downloadBlock,
				cfg.AzureProcessFailBlockRetries);
			// The final bridge reports errors through the initial bridge, so both ends share one
			// error state.
			this.finalBridge = new BridgeFireBlockTransferRestoreEvent(post,
				this.initialBridge);

			//Concat available parallel tubes & toss into consumer
			TubeParallel tubeParallel
				= new TubeParallel(this.initialBridge, this.finalBridge,
					cfg.AzureDegreeOfParallelism);
			// Worker count follows AzureDegreeOfParallelism, independent of the buffer size of the
			// queue.
			InnerTube = tubeParallel;
		}

		/// <summary>
		/// Callback to implement with a specific block constructed with payload
		/// </summary>
		public EventHandler<BlockTransferRestore> BlockTransferRestoreEvent {
			// Routes the handler to the final bridge, where blocks finish. Set it before blocks
			// are put in.
			get => this.finalBridge.BlockTransferRestoreEvent;
			set => this.finalBridge.BlockTransferRestoreEvent = value;
		}

		public override void PutBlockImplementation(BlockInfo block) {
			this.initialBridge.PutBlock(block);
		}

		/// <summary>
		/// Returns false instead of throwing when the error cannot be recorded. The failure is only
		/// logged.
		/// </summary>
		protected override bool SetError(Exception exception) {
			try {
				this.initialBridge.PutError(exception);
				return true;
			}
            catch (Exception e) {
				this.Logger.TraceWarning(this, MethodBase.GetCurrentMethod(),
					"Failed to set error", e);
				return false;
			}
		}

		public override Exception Error => this.initialBridge.Error;
	}
}
