/*
 * Stores deduplicated data blocks as blobs in an Azure blob container, one blob per block, named
 * by the hex form of its plaintext checksum. A caller first calls StartSession to check the store,
 * realm and Backup operation, and Initialise to resolve the entity's bit index. AddBlock then
 * uploads header plus payload, LookupBlock links an existing blob for that bit index, and
 * UnlinkBlock removes the link and counts blob deletions. PopulateBlock downloads a blob with
 * retries, parses the raw data file header, reads the payload and checks the trailing link bytes.
 * Counters are shared across parallel calls and changed only through Interlocked; many members
 * meant for other storage kinds do nothing.
 */
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Core.Collections;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Databases;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Providers.Azure.Config;
using Lannoto.Store.Foundation.Providers.Azure.Helpers;
using Lannoto.Store.Foundation.Providers.Azure.Session;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Services.Server.Operations;
using Microsoft.Azure.Cosmos.Table.Protocol;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using Microsoft.Azure.Storage.Shared.Protocol;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.IO;

namespace Lannoto.Store.Foundation.Providers.Azure
{
    /// <summary>
    /// Provides desired functionality for working with reference counts of blocks
    /// </summary>
    internal class AzureBlockManager : IBlockManager
    {
        #region Fields

        /// <summary>
        /// Realm session supplying the data container, entity map table and realm id.
        /// </summary>
        private readonly IAzureRealmSession realmSession;
        /// <summary>
        /// Captured once in the constructor; DownloadFullBlobIteration instead reads DataContainer
        /// from the session on each attempt.
        /// </summary>
        internal readonly CloudBlobContainer dataContainer;
        /// <summary>
        /// Set by Initialise; AddBlock refuses to run while it is null.
        /// </summary>
        private EntityIdentifier entity;
        /// <summary>
        /// Set by Initialise and passed to each BlobLinkManager created for upload, link and
        /// unlink; it is 0 until Initialise runs.
        /// </summary>
        internal int bitIndex;
        /// <summary>
        /// Guid.Empty means no session: StartSession fails once it is set, StopSession clears it,
        /// and LookupBlock requires it.
        /// </summary>
        internal Guid realmId;
        internal Guid storeId;
        /// <summary>
        /// Set by StartSession; it also decides which trace source GetTraceSource returns.
        /// </summary>
        private OperationData operation;
        private readonly AzureStore store;
        private readonly OperationManager operationManager;
        private readonly AzureCommon azureCommon;

        internal readonly IAzureConfigurationProvider azureConfig;
        
        /// <summary>
        /// These three totals are only traced, in Dispose.
        /// </summary>
        private long totalDeletedBlocks;
        private long totalDeletedBlocksSize;
        private long totalLinkedBlocks;

        /// <summary>
        /// Single raw data file id returned by RdfId and by SelectRawDataFile, whatever arguments
        /// are passed.
        /// </summary>
        private const int SelectedRawDataFileId = 1;
        #endregion

        /// <summary>
        /// Format version written into new blocks; PopulateBlockFromStream rejects stored blocks
        /// whose version byte is larger, so version 2 passes and 3 fails.
        /// </summary>
        public byte ContainerVersion => 2;

        /// <summary>
        /// Configuration, realm session and data container all come from the store; a store without
        /// a realm session makes the constructor fail at the DataContainer read.
        /// </summary>
        public AzureBlockManager(AzureStore store, OperationManager operationManager, AzureCommon azureCommon)
        {
            this.store = store;
            this.operationManager = operationManager;
            this.azureCommon = azureCommon;
         
            this.azureConfig = store.azureConfig;

            this.realmSession = store.RealmSession;
            this.dataContainer = this.realmSession.DataContainer;
        }

        /// <summary>
        /// Fetches the block from azure and populates it
        /// </summary>
        /// <param name="block">The block information</param>
        private byte[] PopulateBlockFromStream(BlockInfo block, Stream stream)
        {
            // Reads one block from the stream's current position: header, version check, header
            // parse, then exactly TreatedLength payload bytes.
            byte[] header;

            try
            {
                // A malformed header is traced and rethrown unchanged.
                header = RawDataFileHelper.ReadRdfHeader(stream);
            }
            catch (InvalidOperationException ex)
            {
                Tracer.Info(ex.Message, this);
                throw;
            }

            // The version is checked before any other header field is parsed, so a block from a
            // newer format is refused outright.
            var version = header[51];
            if (version > ContainerVersion)
            {
                Tracer.Info($"Block version {version} in container version {ContainerVersion}", this);
                throw new InvalidOperationException("Unsupported block version");
            }

            try
            {
                // Any parse failure traces the raw header with its computed CRC and is wrapped as
                // "Incorrect header".
                RawDataFileHelper.PopulateBlockFromHeader(block, header);
            }
            catch (Exception ex)
            {
                this.VerifyAndTraceHeader("Failed to parse header", header, block);
                throw new InvalidOperationException("Incorrect header", ex);
            }

            block.Payload = new byte[block.TreatedLength];
            // The payload size comes from block.TreatedLength; ReadFull can return fewer bytes at
            // end of stream, e.g. 4000 of 4096, which means a truncated blob and is rejected.
            int payloadBytesRead = stream.ReadFull(block.Payload, 0, block.TreatedLength);

            if (payloadBytesRead != block.TreatedLength)
            {
                Tracer.Info($"Payload: Read {payloadBytesRead} bytes instead of {block.TreatedLength}", this);
                this.VerifyAndTraceHeader("Block header", header, block);
                throw new InvalidOperationException("Incomplete block payload");
            }

            // The stream is left just after the payload, where HandleExtraData expects the link
            // bytes to start.
            return header;
        }

        /// <summary>
        /// Checks the bytes that follow the payload in a downloaded blob, which are expected to be
        /// link data passing BlobLinkManager.ValidateLinks. If they are absent or fail validation,
        /// the block is still accepted when an MD5 of its payload equals TreatedChecksum; otherwise
        /// it throws.
        /// </summary>
        private void HandleExtraData(BlockInfo block, CloudBlockBlob blob, MemoryStream ms, byte[] rdfHeader)
        {
            // Example: a 4200-byte blob whose header and payload end at position 4150 leaves 50
            // bytes to validate; ending exactly at the length leaves 0.
            long extraBytes = ms.Length - ms.Position;
            bool wrongPayload = false;

            if (extraBytes <= 0)
            {
                Tracer.Warn($"Block has no link info: Position={ms.Position}, length={ms.Length}", blob, this);
                wrongPayload = true;
            }
            else if (!BlobLinkManager.ValidateLinks(ms.GetBuffer(), (int)ms.Position, (int)extraBytes))
            {
                Tracer.Warn($"Blob links block CRC check failed Position={ms.Position}, length={ms.Length}", blob,
                    this);
                // Only the first 100 extra bytes are traced, to keep the log entry bounded.
                Tracer.Info("Extra: " + BitConverter.ToString(ms.GetBuffer(), (int)ms.Position, (int)Math.Min(extraBytes, 100)), this);
                wrongPayload = true;
            }

            if (wrongPayload)
            {
                this.VerifyAndTraceHeader("Block header", rdfHeader, block);
                Tracer.Info("Block Payload: " + BitConverter.ToString(block.Payload, 0, Math.Min(block.Payload.Length, 100)), this);

                using (MD5 md5 = MD5.Create())
                {
                    byte[] treatedChecksum = md5.ComputeHash(block.Payload);
                    // A matching payload checksum means the payload itself is intact, so the bad
                    // trailing bytes are ignored and the populated block is kept.
                    if (ByteArray.EqualityComparer.Equals(treatedChecksum, block.TreatedChecksum))
                    {
                        Tracer.Info("Treated Checksum matched, ignoring extra bytes", this);
                        return;
                    }

                    Tracer.Warn("Computed treated checksum: " + BitConverter.ToString(treatedChecksum), this);
                    throw new InvalidOperationException("Block contains invalid data");
                }
            }
        }

        /// <summary>
        /// Populates the block
        /// </summary>
        /// <param name="block">The block information to be populated</param>
        /// <param name="cancellationToken"></param>
        public void PopulateBlock(BlockInfo block, CancellationToken cancellationToken)
        {
            // Null or blank blocks return untouched, with no download.
            if (block == null || block.IsBlank)
            {
                return;
            }

            // The whole blob is buffered in memory so header, payload and link bytes can be read
            // in order and the link bytes reached through GetBuffer.
            using (MemoryStream ms = new MemoryStream())
            {
                string blobName = GetBlobName(block);

                CloudBlockBlob cloudBlob = null;

                try
                {
                    cloudBlob = DownloadFullBlob(blobName, ms, cancellationToken);

                    // The download leaves the position at the end of the data, so it is rewound
                    // before parsing.
                    ms.Position = 0;
                    byte[] rdfHeader = PopulateBlockFromStream(block, ms);

                    HandleExtraData(block, cloudBlob, ms, rdfHeader);
                }
                catch (Exception ex)
                {
                    // Assumption: Below code for setting data dict never gets executed concurrently.
                    if (cloudBlob != null)
                    {
                        ex.Data["Blob"] = cloudBlob;
                    }
                    else
                    {
                        ex.Data["BlobName"] = blobName;
                    }

                    throw;
                }
            }
        }

        /// <summary>
        /// Adds a block to the block manager
        /// </summary>
        /// <param name="block">The block to be added</param>
        /// <param name="cancellationToken"></param>
        public void AddBlock(BlockInfo block, CancellationToken cancellationToken)
        {         
            // Initialise must run first so that bitIndex belongs to the current entity.
            if (this.entity == null) 
            {
                throw new InvalidOperationException("Cannot add block without having initialized.");
            }

            if (block == null)
            {
                throw new ArgumentNullException(nameof(block));
            }

            // A shared block's payload is uploaded at most once; a second AddBlock for it is
            // rejected.
            if (block.SharedBlock.IsPayloadSaved)
            {
                throw new ArgumentException("Payload was already saved");
            }

            // The buffer is sized as header length for this version plus TreatedLength, e.g. a
            // 4096-byte payload plus that header length.
            byte[] blockData = new byte[block.TreatedLength + RawDataFileConstants.HeaderLength(ContainerVersion)];

            // The SharedBlock owns the hash data, so it must propagate this property.
            block.SharedBlock.Version = ContainerVersion;

            byte[] rdfHeader = RawDataFileHelper.GenerateHeader(block);
            Buffer.BlockCopy(rdfHeader, 0, blockData, 0, rdfHeader.Length);

            // Only the first TreatedLength bytes of Payload are copied after the header.
            Buffer.BlockCopy(block.Payload, 0, blockData, rdfHeader.Length, block.TreatedLength);

            // The location holds just the plaintext checksum, from which GetBlobName derives the
            // blob name.
            var location = new CloudBlockLocation
            {
                PlaintextChecksum = block.SharedBlock.PlaintextChecksum
            };

            block.SharedBlock.Location = location;

            // Each call gets its own BlobLinkManager, which is what allows AddBlock to run in
            // parallel.
            var uploadManager = new BlobLinkManager(this.dataContainer, GetBlobName(block), this.bitIndex, this.azureConfig, this.azureCommon, cancellationToken);
            uploadManager.Upload(blockData, block.SharedBlock.KCV, cancellationToken);

            Interlocked.Increment(ref totalLinkedBlocks);
        }

        /// <summary>
        /// Common place for deriving blob name from checksum
        /// </summary>
        /// <param name="plaintextChecksum"></param>
        /// <returns></returns>
        internal static string GetBlobName(byte[] plaintextChecksum)
        {
            // Equal plaintext checksums always map to the same blob name, so identical blocks
            // share one blob.
            return plaintextChecksum.ToHexString();
        }

        internal static string GetBlobName(BlockInfo block)
        {
            return GetBlobName(block.SharedBlock.PlaintextChecksum);
        }

        /// <summary>
        /// Prints last block header and its CRC in the trace
        /// </summary>
        private void VerifyAndTraceHeader(string message, byte[] header, BlockInfo block)
        {
            Tracer.Info(message + ": " + BitConverter.ToString(header), block, this);

            // A result of zero is reported as a verified header; any other value is traced as
            // invalid.
            uint computedCrc = RawDataFileHelper.VerifyRdfHeaderChecksum(header);
            Tracer.Info($"Computed CRC: {computedCrc:X8} {(computedCrc == 0 ? "Verified" : "*** INVALID ***")}", this);
        }


        /// <summary>
        /// Downloads full blob to a stream (with retries on being over capacity)
        /// </summary>
        /// <param name="opContext"></param>
        /// <param name="stream"></param>
        /// <param name="pos"></param>
        /// <param name="blobName"></param>
        /// <returns></returns>
        CloudBlockBlob DownloadFullBlobIteration(OperationContext opContext, string blobName, Stream stream, long pos, CancellationToken cancellationToken)
        {
            // Each attempt seeks back to the captured start, so bytes from a failed partial
            // download are overwritten rather than appended.
            stream.Seek(pos, SeekOrigin.Begin);
            var cloudBlob = this.realmSession.DataContainer.GetBlockBlobReference(blobName);
            cloudBlob.DownloadToStream(stream, null, azureCommon.GetBlobRequestOptionsWithRetryExecutionTimeout(cancellationToken), opContext);
            return cloudBlob;
        }


        /// <summary>
        /// Downloads blob using <see cref="CloudBlockBlob.DownloadToStream(Stream)"/>
        /// </summary>
        /// <param name="blobName"></param>
        /// <param name="stream"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private CloudBlockBlob DownloadFullBlob(string blobName, Stream stream, CancellationToken cancellationToken)
        {
            // The start position is captured once so every retry writes from the same offset.
            long pos = stream.Position;

            var retryManager = new RetryManager(this.azureConfig);

            // RetryManager passes an operation context into each attempt and receives
            // InternalError, OperationTimedOut and ServerBusy as the storage error codes for this
            // call.
            return retryManager
                .ExecuteWithRetries(
                    (opContext) => DownloadFullBlobIteration(opContext, blobName, stream, pos, cancellationToken), 
                    StorageErrorCodeStrings.InternalError, 
                    cancellationToken,
                    StorageErrorCodeStrings.OperationTimedOut, StorageErrorCodeStrings.ServerBusy);
        }

        public long TotalDeletedBlocksSize => totalDeletedBlocksSize;

        public void Initialise(DateTime versionTimestamp, EntityIdentifier entity, Action actionAfterLocking,
            CancellationToken cancellationToken)
        {
            this.entity = entity;
            // The entity-specific identifier and realm id are the keys for the bit index lookup in
            // the entity map table.
            var identifier = this.realmSession.GetFileTableEntitySpecificIdentifier(entity, cancellationToken);

            var retryManager = new RetryManager(this.azureConfig);
            // The lookup runs under RetryManager with the table codes OperatorInvalid and
            // EntityAlreadyExists, and its result is cast to int.
            this.bitIndex = retryManager.ExecuteWithRetries(
                (operationContext) =>
                    (int)EntityMapTable.GetBitIndex(this.realmSession.EntityMapTable, this.realmSession.RealmId, identifier, entity),
                TableErrorCodeStrings.OperatorInvalid, cancellationToken,
                TableErrorCodeStrings.EntityAlreadyExists);
        }

        public void LinkBlock(BlockInfo block)
        {
            // We do linking in AddBlock
        }

        public UnlinkBlockResult UnlinkBlock(BlockInfo block, CancellationToken cancellationToken)
        {
            var manager = new BlobLinkManager(dataContainer, GetBlobName(block), this.bitIndex, this.azureConfig, this.azureCommon, cancellationToken);
            var result = manager.Unlink(cancellationToken);

            // Counters change only when the blob itself is deleted: one more block, plus the
            // payload length the manager reports.
            if (result == UnlinkBlockResult.BlobDeleted)
            {
                Interlocked.Increment(ref totalDeletedBlocks);
                Interlocked.Add(ref totalDeletedBlocksSize, manager.PayloadItem.Length);
            }

            return result;
        }

        public void StartSession(Guid storeId, Guid realmId, Guid operationId)
        {
            // Checks run in order: session already started, missing ids, operation already held,
            // unknown operation, non-Backup operation, then backup location. storeId is stored
            // before the operation lookup, so a failed call can leave it set while realmId stays
            // empty.
            if (this.realmId != Guid.Empty)
            {
                throw new StoreServiceFaultException("InvalidState", "StartSession was already called");
            }

            if (storeId == Guid.Empty)
            {
                throw new StoreServiceFaultException("InvalidArguments", "Store ID is required");
            }

            if (realmId == Guid.Empty)
            {
                throw new StoreServiceFaultException("InvalidArguments", "Realm ID is required");
            }

            if (this.operation != null)
            {
                throw new StoreServiceFaultException("InvalidState", "Session already started");
            }

            this.storeId = storeId;
            this.operation = this.operationManager.GetOperation(operationId);
            if (this.operation == null)
            {
                throw new StoreServiceFaultException("InvalidArguments", "Operation ID not found");
            }

            this.operation.EnsureInProgress();

            if (this.operation.OperationType != OperationType.Backup)
            {
                throw new StoreServiceFaultException("InvalidArguments",
                    $"StartSession was called from unsupported operation type {this.operation.OperationType}");
            }

            // Location checks are traced under the operation's own trace source when it has one.
            using (new ScopedTraceSource(GetTraceSource()))
            {
                // realmId is set before the location checks, so if those fail, a later
                // StartSession reports that it was already called.
                this.realmId = realmId;

                BackupLocation backupLocation = this.store.BackupLocation;

                if (backupLocation.Id != storeId)
                {
                    throw new StoreServiceFaultException("InvalidArguments", $"Store ID is not consistent: {storeId} vs backup location ID {backupLocation.Id}");
                }

                // Only two pairings pass: AzureBackupLocation with AzureNative, or
                // AzureSasBackupLocation with AzureSas; any other class and type combination is
                // rejected.
                if (!(                    
                    (backupLocation is AzureBackupLocation && backupLocation.BackupLocationType == BackupLocationType.AzureNative) ||
                    (backupLocation is AzureSasBackupLocation && backupLocation.BackupLocationType == BackupLocationType.AzureSas)
                ))
                {
                    throw new StoreServiceFaultException("InvalidArguments", $"Store ID {storeId} is incorrect: type={backupLocation.GetType().Name} locationType={backupLocation.BackupLocationType}");
                }

                Tracer.Info("Azure Connection Started", this);
            }
        }
  
        public void StopSession()
        {
            Tracer.Info($"Stopping session, Realm Id : {this.realmId}, Store Id {this.storeId}", this);
            // Clearing both ids makes LookupBlock throw until a new session starts; the operation
            // and entity are left as they are.
            this.realmId = Guid.Empty;
            this.storeId = Guid.Empty;
            Tracer.Info("Session Stopped", this);
        }

        public BlockDedup LookupBlock(byte[] plaintextChecksum, CancellationToken cancellationToken)
        {
            // Both ids must have been set by StartSession and not cleared by StopSession.
            if (this.storeId == Guid.Empty || this.realmId == Guid.Empty) 
            {
                throw new InvalidOperationException($"Invalid State store id : {this.storeId}, realm id : {this.realmId}");
            }

            try
            {
                string blobName = GetBlobName(plaintextChecksum);
                bool isPresent = LookupBlock(blobName, cancellationToken);

                // Null means no blob exists for the checksum; a hit returns a location carrying
                // only the checksum, marked SanityChecked.
                BlockDedup result = null;

                if (isPresent)
                {
                    result = new BlockDedup
                    {
                        Location = new CloudBlockLocation
                        {
                            PlaintextChecksum = plaintextChecksum
                        },
                        SanityChecked = true
                    };
                }

                return result;
            }
            catch (Exception ex)
            {
                // Failures are traced with realm, store and checksum and rethrown unchanged.
                Tracer.Fatal($"Lookup block failed", this);
                Tracer.Fatal($"RealmId: {this.realmId}", this);
                Tracer.Fatal($"storeId: {this.storeId}", this);
                Tracer.Fatal($"PlaintextChecksum: {BitConverter.ToString(plaintextChecksum)}", this);
                Tracer.Fatal("Exception: ", ex, this);

                throw;
            }
        }

        private bool LookupBlock(string blobName, CancellationToken cancellationToken)
        {
            // The blob name is attached as exception data to any fault raised below.
            Dictionary<string, string> exceptionParameters = new Dictionary<string, string>
            {
                { "blobName", blobName }
            };

            try
            {
                var manager = new BlobLinkManager(this.realmSession.DataContainer, blobName, this.bitIndex, this.azureConfig, this.azureCommon, cancellationToken);
                
                // True from Link means an existing blob now carries this entity's link and counts
                // towards totalLinkedBlocks; false means the caller gets a null result.
                if (manager.Link(cancellationToken))
                {
                    Interlocked.Increment(ref totalLinkedBlocks);
                    return true; // Assume there are no problems with blob
                }

                return false; // Upload the blob
            }
            catch (Exception ex)
            {
                // That's not supposed to happen
                Tracer.Fatal($"LookupBlock failed for blob {blobName}", ex, this);
                // Every failure, cancellation included, becomes a BlockCouldNotBeDownloaded fault
                // carrying only the original message.
                var fault = new StoreServiceFaultException
                    (
                    "BlockCouldNotBeDownloaded",
                    ex.Message
                    );

                ExceptionUtilities.PopulateExceptionData(fault, exceptionParameters);

                throw fault;
            }
        }

        public void Dispose()
        {
            try
            {
                // Dispose only traces the totals; a failure while formatting them is traced as a
                // warning and not rethrown.
                Tracer.Info($"Total deleted blocks from those unlinked: {this.totalDeletedBlocks} Size: {this.totalDeletedBlocksSize} {StringUtilities.FormatBytesAsHumanReadable(this.totalDeletedBlocksSize)}", this);
                Tracer.Info($"Total number of linked blocks:            {this.totalLinkedBlocks}", this);
            }
            catch (Exception ex)
            {
                Tracer.Warn("Cannot dispose", ex, this);
            }
        }

        #region SolidFire unsupported functionalities

        /// <summary>
        /// Provides common functionalities that are unavailable for all block manager types
        /// </summary>     
        public void Release()
        {
            // Not applicable
        }

        /// <summary>
        /// The setter ignores assignments, so RdfId always reads the fixed id.
        /// </summary>
        public int RdfId { get => AzureBlockManager.SelectedRawDataFileId; private set { } }

        public int PerformSanityAndParanoidChecks(IEnumerable<BlockShared> blocksToTest, List<Tuple<BlockShared, Exception>> corruptedBlocks, ref Exception firstException, CancellationToken cancellationToken)
        {
            // Count enumerates the whole sequence; an empty one returns 0, and any block makes the
            // call throw.
            if (blocksToTest.Count() > 0)
            {
                throw new Exception("Sanity check shouldn't be performed on Azure Blocks");
            }

            return 0;
        }

        public void RemoveBlock(BlockInfo block)
        {
            // NOP - used only for Raw Device
        }

        public int SelectRawDataFile(bool firstBackup, int restrictedRDFId)
        {
            return AzureBlockManager.SelectedRawDataFileId;
        }

        public void UploadAndMergeLinkSolos()
        {
            // no-op
        }

        public void Close(int id)
        {
            // no-op
        }

        public void CloseAll()
        {
            // no-op
        }

        public void Commit(int id)
        {
            // no-op
        }

        public void CommitAll()
        {
            // no-op
        }

        public void CheckBlockHeaderAndPayload(CheckBlockHeaderAndPayloadContext context, BlockShared block, bool verifyTreatedChecksum = true)
        {
            // no-op
        }

        public void HandleCheckpoint(bool endOfBackup)
        {
            // no-op
        }

        public bool ParanoidEnabled => false;

        /// <summary>
        /// Parallel adds are allowed because each call builds its own BlobLinkManager and shared
        /// counters use Interlocked.
        /// </summary>
        public bool CanAddBlockInParallel => true;

        public void TrackBlock(TrackBlockInfo block, bool rebuilding = false)
        {
            // no-op
        }

        public void TrackBlocks(IEnumerable<TrackBlockInfo> blocks, bool rebuilding = false)
        {
            // no-op
        }

        public void UntrackBlock(byte[] plaintextChecksum, BlockLocation blockLocation)
        {
            // no-op
        }

        /// <summary>
        /// Nothing is untracked; success is reported for any arguments.
        /// </summary>
        public bool UntrackBlocksByFreeSpace(int rdfId, LongInterval[] freeSpaceIntervals)
        {
            return true;
        }

        public bool UntrackBlocksByFreeSpaceComplete()
        {
            return true;
        }

        public void SaveData()
        {
            // no-op
        }

        public RebuildState CheckRealmRebuildStatus(bool canPerformRebuild = true)
        {
            // No rebuild is ever requested here, so RebuildCompleted is not expected to be called
            // and throws if it is.
            return RebuildState.NotRequired;
        }

        public void RebuildCompleted()
        {
            throw new NotSupportedException("The RebuildState was changed from 'NotRequired'");
        }
        #endregion

        private ITraceSource GetTraceSource()
        {
            // Falls back to the main trace source before StartSession has attached an operation.
            return operation?.TraceSource ?? DefaultSources.Main;
        }
    }
}
