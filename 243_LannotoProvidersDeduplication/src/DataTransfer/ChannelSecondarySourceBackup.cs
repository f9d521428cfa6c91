/*
 * Builds a bridge that takes blocks from a producer, loads their payloads from the store restore
 * session, and verifies their treated checksums. When the source has no key but the target has
 * one, it also encrypts the blocks and recomputes the checksum. Blocks enter through
 * PutBlockImplementation into a BridgeFastLoadPayload, and a TubeParallel joins that bridge with a
 * queue around the checking chain.
 */
using System.Security.Cryptography;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Store.Contracts;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
    internal class ChannelSecondarySourceBackup : Bridge
    {
        private readonly Bridge incomingBridge;

        public ChannelSecondarySourceBackup(BackupDescriptor backupDescriptor, IAbortableSessionContext abortableSession, IStoreRestoreSession storeRestoreSession, IConcurrencyConfig concurrencyConfig, ITubeControllerOptions tubeControllerOptions, EncryptionKey targetEncryptionKey, IControlEvents control, Telemetry telemetry)
            : base(null, tubeControllerOptions.GetBlockTimeout)
        {
            Tube tubeNoop = new TubeNoOp("ChannelSecondarySourceBackup", telemetry);
            this.incomingBridge = new BridgeFastLoadPayload(tubeNoop, abortableSession, storeRestoreSession, tubeControllerOptions.LoaderBlockBufferSize, concurrencyConfig.BufferDegreeOfParallelism, tubeControllerOptions.BlockTimeout);
            TubeConnector tubeMain = new TubeControl(null, control, tubeControllerOptions.BlockTimeout);

            //verify incoming checksums
            tubeMain = new TubeVerifyTreatedChecksum(tubeMain, storeRestoreSession);

            //encrypt if necessary
            if (backupDescriptor.EncKey == null && targetEncryptionKey != null)
            {
                Tracer.Info("Encrypting blocks");
                // Encryption changes the payload, so TubeChecksumTreated must come after it to
                // store the length and checksum of the encrypted bytes; the verification step
                // above still sees the incoming payload.
                tubeMain = new TubeEncrypt(tubeMain, targetEncryptionKey);
                tubeMain = new TubeChecksumTreated(tubeMain); //recalculate checksum
            }
            else
                Tracer.Info("Blocks are already encrypted");

            Bridge bridgeOut = new BridgeQueue(tubeMain, concurrencyConfig.BufferDegreeOfParallelism, tubeControllerOptions.BlockTimeout);
            Tube tubeAllOut = new TubeParallel(incomingBridge, bridgeOut, concurrencyConfig.DegreeOfParallelism);
            InnerTube = tubeAllOut;
        }

        /// <summary>
        /// Puts, error setting and error reading all go to the incoming bridge, so the producer and
        /// the parallel chain share one error state.
        /// </summary>
        public override void PutBlockImplementation(BlockInfo block)
        {
            incomingBridge.PutBlockImplementation(block);
        }
        protected override bool SetError(System.Exception exception)
        {
            return incomingBridge.PutError(exception);
        }
        public override System.Exception Error => incomingBridge.Error;
        protected override void ProcessBlock(BlockInfo block)
        {
        }
    }
}
