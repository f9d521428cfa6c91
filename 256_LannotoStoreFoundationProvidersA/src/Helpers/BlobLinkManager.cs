/*
 * Stores a payload in an Azure block blob that is shared by several owners, each holding one bit
 * in a links bit list. A committed blob has exactly two blocks: the payload block first, then a
 * links block holding the bit list and a trailing CRC32. Upload creates the blob with only this
 * instance's bit set. If the blob already exists, Upload falls back to Link, which reads the block
 * list, downloads and checks the links block, sets the bit and commits a new links block. Unlink
 * clears the bit the same way and deletes the blob once no bits remain. Each write after a read
 * carries the ETag from that read, and every public operation runs through a RetryManager with the
 * conflict error codes it should handle.
 */
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Providers.Azure.Config;
using Lannoto.Store.Foundation.Providers.Azure.Exceptions;
using Lannoto.Store.Foundation.Providers.Azure.Helpers;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using Microsoft.Azure.Storage.Blob.Protocol;
using Microsoft.Azure.Storage.Shared.Protocol;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;

namespace Lannoto.Store.Foundation.Providers.Azure.Helpers
{
    internal class BlobLinkManager
    {
        #region Block IDs

        /// <summary>
        /// One static generator is shared by all instances and is used only to fill the random part
        /// of block IDs.
        /// </summary>
        static readonly RNGCryptoServiceProvider Random = new RNGCryptoServiceProvider();
        /// <summary>
        /// Set by ValidateAndDownloadLinks and read by LinkExistingBlob, which recommits this same
        /// payload block name next to a new links block.
        /// </summary>
        public ListBlockItem PayloadItem { get; private set; }

        internal enum BlockType : byte
        {
            // Note: 'gap' in the middle is be for future reference block types
            Payload = 0,
            Links = 4
        }

        /// <summary>
        /// With the type byte this makes 16 bytes, which Base64 turns into 24 characters, so every
        /// block ID this class creates has the same length.
        /// </summary>
        private const int BlockIdBytesOfRandom = 15;

        /// <summary>
        /// The first byte records the block type, so GetBlockType can recover it from the ID alone.
        /// The random bytes keep IDs from concurrent writers apart.
        /// </summary>
        private static string GenerateBlockId(BlockType blockType)
        {
            var buffer = new byte[1 + BlockIdBytesOfRandom];
            buffer[0] = (byte)blockType;
            Random.GetBytes(buffer, 1, BlockIdBytesOfRandom);
            return Convert.ToBase64String(buffer);
        }

        /// <summary>
        /// The catch also sees the InvalidBlobException thrown inside the try and the
        /// FormatException from malformed Base64, so every failure is logged as an error before it
        /// is rethrown.
        /// </summary>
        internal static BlockType GetBlockType(CloudBlob blob, string blockId, object caller)
        {
            // Block ID is 15 random bytes, prepended with 1 byte of block type.
            try
            {
                var buffer = Convert.FromBase64String(blockId);
                if (buffer == null || buffer.Length < 1)
                {
                    TraceBlobWarning(blob, "Invalid block ID '" + blockId + "'", null, caller);
                    throw new InvalidBlobException(blob);
                }

                // Decode the block ID to the block type
                var blockType = (BlockType)buffer[0];
                // Only 0 (Payload) and 4 (Links) pass; for example, an ID whose first byte is 1 is
                // rejected.
                if (!Enum.IsDefined(typeof(BlockType), blockType))
                {
                    TraceBlobWarning(blob, "Undefined block ID '" + blockId + "'", null, caller);
                    throw new InvalidBlobException(blob);
                }

                return blockType;
            }
            catch (Exception ex)
            {
                Tracer.Error("Failed to identify block type from block ID '" + blockId + "'", ex);
                throw;
            }
        }

        private BlockType GetBlockType(string blockId)
        {
            return GetBlockType(blob, blockId, this);
        }

        #endregion

        /// <summary>
        /// The second set of options is used only for the block-list download, where a missing blob
        /// should surface as an empty result or a BlobNotFound code handled by the callers.
        /// </summary>
        private readonly BlobRequestOptions requestOptions;
        private readonly BlobRequestOptions requestOptionsWithSuppressNotFound;
        private CloudBlockBlob blob;
        /// <summary>
        /// The position of this instance's flag in the shared links bit list.
        /// </summary>
        private readonly int bitIndex;
        private readonly IAzureConfigurationProvider azureConfig;
        private readonly AzureCommon azureCommon;

        public BlobLinkManager(CloudBlockBlob blob, int bitIndex, IAzureConfigurationProvider azureConfig, AzureCommon azureCommon, CancellationToken cancellationToken)
        {
            this.blob = blob;
            this.bitIndex = bitIndex;
            this.azureConfig = azureConfig ?? throw new ArgumentNullException(nameof(azureConfig));
            this.azureCommon = azureCommon;
            this.requestOptions = azureCommon.GetBlobRequestOptionsWithRetryExecutionTimeout(cancellationToken);
            this.requestOptionsWithSuppressNotFound = azureCommon.GetBlobRequestOptionsWithRetryTimeoutAndSuppressNotFound(cancellationToken);
        }

        public BlobLinkManager(CloudBlobContainer container, string blobName, int bitIndex, IAzureConfigurationProvider azureConfig, AzureCommon azureCommon, CancellationToken cancellationToken)
            : this(container.GetBlockBlobReference(blobName), bitIndex, azureConfig, azureCommon, cancellationToken)
        {
        }

        /// <summary>
        /// Adds one trace property per block, named after the block and showing its length and
        /// committed state, so a rejected block list can be inspected from the log.
        /// </summary>
        static void TraceBlobWarning(CloudBlob blob, string message, IEnumerable<ListBlockItem> listBlockItems, object caller,
            [CallerMemberName]string memberName = null)
        {
            var props = new Dictionary<string, object>()
            {
                {"Blob", blob},
            };
            if (listBlockItems != null)
            {
                foreach (var item in listBlockItems)
                {
                    props.Add("Block " + item.Name, string.Format("{0} (Committed={1})", item.Length, item.Committed));
                }
            }
            Tracer.Warn(message, props, caller, memberName);
        }

        /// <summary>
        /// The caller's member name is captured here and passed on, so the trace names the real
        /// caller rather than this wrapper.
        /// </summary>
        void TraceBlobWarning(string message, IEnumerable<ListBlockItem> listBlockItems = null,
            [CallerMemberName]string memberName = null)
        {
            TraceBlobWarning(blob, message, listBlockItems, this, memberName);
        }

        /// <summary>
        /// The links block is taken as valid when the checksum over its data plus the appended CRC
        /// comes out as zero.
        /// </summary>
        public static bool ValidateLinks(byte[] buffer, int offset, int length)
        {
            return CRC32Builder.ComputeChecksum(buffer, offset, length) == 0;
        }

        /// <summary>
        /// Sorts the committed blocks by the type encoded in their IDs and allows at most one of
        /// each type. It then downloads the links bytes and returns them as a BitList without the
        /// CRC.
        /// </summary>
        internal BitList ValidateAndDownloadLinks(OperationContext opContext, IEnumerable<ListBlockItem> listBlockItems)
        {
            PayloadItem = null;
            ListBlockItem linksBlock = null;
            foreach (var block in listBlockItems)
            {
                switch (GetBlockType(block.Name))
                {
                    case BlockType.Payload:
                        if (PayloadItem == null)
                        {
                            PayloadItem = block;
                        }
                        else
                        {
                            TraceBlobWarning("Multiple payload blocks: " + PayloadItem.Name + " and " + block.Name, listBlockItems);
                            throw new InvalidBlobException(blob);
                        }
                        break;
                    case BlockType.Links:
                        if (linksBlock == null)
                        {
                            linksBlock = block;
                        }
                        else
                        {
                            TraceBlobWarning("Multiple links blocks: " + linksBlock.Name + " and " + block.Name, listBlockItems);
                            throw new InvalidBlobException(blob);
                        }
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }

            if (PayloadItem == null || linksBlock == null)
            {
                TraceBlobWarning("Blob has missing blocks", listBlockItems);
                // Unlike the other validation failures, a missing payload or links block is
                // flagged for retry.
                throw RetryManager.FlagExceptionToBeRetried(new InvalidBlobException(blob));
            }

            if (PayloadItem.Length <= 0 || PayloadItem.Length > int.MaxValue)
            {
                TraceBlobWarning(string.Format("Payload block {0} has length {1}", PayloadItem.Name, PayloadItem.Length), listBlockItems);
                throw new InvalidBlobException(blob);
            }

            // The minimum of 5 bytes is one data byte plus the 4-byte CRC; larger blocks are
            // capped at 15000 bytes.
            if (linksBlock.Length < sizeof(uint) + 1 || linksBlock.Length > 15000)
            {
                TraceBlobWarning(string.Format("Links block {0} has length {1}", linksBlock.Name, linksBlock.Length), listBlockItems);
                throw new InvalidBlobException(blob);
            }

            byte[] links;

            using (var memoryStream = new MemoryStream())
            {
                // The If-Match on the ETag from the block-list read ties this download to that
                // same version of the blob.
                var condition = blob.Properties.ETag != null ? AccessCondition.GenerateIfMatchCondition(blob.Properties.ETag) : null;
                // The links block is read by offset, so this assumes the payload comes first; for
                // example, a 1000-byte payload with a 9-byte links block reads bytes 1000 to 1008.
                blob.DownloadRangeToStream(memoryStream, PayloadItem.Length, linksBlock.Length, condition, requestOptions, opContext);
                links = memoryStream.ToArray();
            }

            if (links.Length != linksBlock.Length)
            {
                TraceBlobWarning(string.Format("Downloaded links block {0} length {1}, expected {2}", linksBlock.Name, links.Length, linksBlock.Length), listBlockItems);
                throw new InvalidBlobException(blob);
            }

            if (!ValidateLinks(links, 0, links.Length))
            {
                TraceBlobWarning("CRC check failed on links block " + linksBlock.Name, listBlockItems);
                throw new InvalidBlobException(blob);
            }

            // An extra byte is always present. If it becomes zero the blocks must be removed

            return new BitList(links, 0, links.Length - sizeof(uint));
        }

        /// <summary>
        /// When the flag already has the requested value, nothing is written, and the method still
        /// reports Linked or Unlinked.
        /// </summary>
        UnlinkBlockResult LinkExistingBlob(OperationContext opContext, IEnumerable<ListBlockItem> listBlockItems, bool link = true)
        {
            var bitList = ValidateAndDownloadLinks(opContext, listBlockItems);
            if (bitList[bitIndex] != link)
            {
                bitList[bitIndex] = link;
                var links = EncodeLinks(bitList);
                // Both the delete and the commit are conditional on the ETag seen when the links
                // were read, so a concurrent change fails them with ConditionNotMet.
                var links_cond = AccessCondition.GenerateIfMatchCondition(blob.Properties.ETag);
                if (links == null)
                {
                    // The last and only one block in the blob was unlinked
                    blob.Delete(DeleteSnapshotsOption.None, links_cond, requestOptions, opContext);
                    return UnlinkBlockResult.RemovedBlob;
                }
                else
                {
                    string linksBlockId = PutBlock(opContext, BlockType.Links, links);
                    // The old links block is left out of the new committed list, and the payload
                    // block is reused by name.
                    var blocks = new List<string> { PayloadItem.Name, linksBlockId };
                    blob.PutBlockList(blocks, links_cond, requestOptions, opContext);
                }

            }
            return link ? UnlinkBlockResult.Linked : UnlinkBlockResult.Unlinked;
        }

        UnlinkBlockResult UnlinkExistingBlob(OperationContext opContext, IEnumerable<ListBlockItem> listBlockItems)
        {
            return LinkExistingBlob(opContext, listBlockItems, false);
        }

        /// <summary>
        /// Uses If-Exists together with the not-found-suppressing options. An empty block list on a
        /// blob whose length is zero, or still unknown, gets special handling. A zero-length blob
        /// is deleted and a retryable error is raised. A blob with positive length but no blocks
        /// returns the empty list, which ValidateAndDownloadLinks then rejects.
        /// </summary>
        IEnumerable<ListBlockItem> DownloadBlockList(OperationContext opContext)
        {
            IEnumerable<ListBlockItem> blockList;
            var cond = AccessCondition.GenerateIfExistsCondition();
            blockList = blob.DownloadBlockList(Microsoft.Azure.Storage.Blob.BlockListingFilter.Committed, cond, requestOptionsWithSuppressNotFound, opContext);
            if ((blockList == null || !blockList.Any()))
            {
                if (blob.Properties.Length <= 0)
                {
                    Tracer.Warn(string.Format("Found blob with no blocks, length={0}, uri={1}", blob.Properties.Length, blob.Uri), caller: this);
                    cond = AccessCondition.GenerateIfMatchCondition(blob.Properties.ETag);
                    // A negative length means the properties have not been loaded yet, so
                    // attributes are fetched before deciding whether to delete.
                    if (blob.Properties.Length < 0)
                    {
                        try
                        {
                            blob.FetchAttributes(cond, requestOptions, opContext);
                            Tracer.Info(string.Format("Blob length={0}", blob.Properties.Length), caller: this);
                        }
                        catch (Exception e)
                        {
                            Tracer.Warn("Failed to fetch attributes", e, this);
                            throw;
                        }
                    }
                    if (blob.Properties.Length == 0)
                    {
                        TraceBlobWarning("Deleting blob", blockList);
                        blob.Delete(DeleteSnapshotsOption.None, cond, requestOptions, opContext);
                        throw RetryManager.FlagExceptionToBeRetried(new InvalidBlobException(blob));
                    }
                }
            }
            return blockList;
        }

        void DownloadBlockListAndLink(OperationContext opContext)
        {
            var blockList = DownloadBlockList(opContext);
            LinkExistingBlob(opContext, blockList);
        }


        /// <summary>
        /// A missing blob is reported as false instead of as an exception; all other errors go to
        /// the retry manager.
        /// </summary>
        bool LinkAttempt(OperationContext opContext)
        {
            try
            {
                DownloadBlockListAndLink(opContext);
                return true;
            }
            catch (StorageException ex) when (ex.GetErrorCode() == BlobErrorCodeStrings.BlobNotFound)
            {
                return false;
            }
        }

        /// <summary>
        /// ConditionNotMet and InvalidBlockList are the codes that the ETag checks and block
        /// commits in this class raise when another writer changes the blob between steps.
        /// </summary>
        public bool Link(CancellationToken cancellationToken)
        {
            var retryManager = new RetryManager(azureConfig);
            return retryManager.ExecuteWithRetries(LinkAttempt, string.Format("Link block to {0}", blob.Uri), cancellationToken,
                new string[] { StorageErrorCodeStrings.ConditionNotMet, BlobErrorCodeStrings.InvalidBlockList });
        }

        /// <summary>
        /// Only the block-list read maps BlobNotFound to NotFound; the same error later in the
        /// unlink propagates.
        /// </summary>
        UnlinkBlockResult UnlinkAttempt(OperationContext opContext)
        {
            IEnumerable<ListBlockItem> blockList;
            try
            {
                blockList = DownloadBlockList(opContext);
            }
            catch (StorageException ex) when (ex.GetErrorCode() == BlobErrorCodeStrings.BlobNotFound)
            {
                return UnlinkBlockResult.NotFound;
            }
            catch (Exception)
            {
                Tracer.Warn("Failed to get block list", caller: this);
                throw;
            }
            return UnlinkExistingBlob(opContext, blockList);
        }

        public UnlinkBlockResult Unlink(CancellationToken cancellationToken)
        {
            var retryManager = new RetryManager(azureConfig);
            return retryManager.ExecuteWithRetries(UnlinkAttempt, string.Format("Unlink block from {0}", blob.Uri), cancellationToken,
                new string[] { StorageErrorCodeStrings.ConditionNotMet, BlobErrorCodeStrings.InvalidBlockList });
        }

        /// <summary>
        /// Returns the bits followed by their CRC32. It returns null when trimming leaves no data
        /// bytes, which signals that the blob can be removed. For example, a 5-byte export gives
        /// crcOffset 1: one data byte, then the CRC in bytes 1 to 4.
        /// </summary>
        private byte[] EncodeLinks(BitList bitList)
        {
            // Trim zeroes from the end, but leave space for CRC32
            var bits = bitList.ExportTrimmed(sizeof(uint));
            var crcOffset = bits.Length - sizeof(uint);
            if (crcOffset == 0)
            {
                // The extra byte has been trimmed - there are no links
                return null;
            }

            var crc = CRC32Builder.ComputeChecksum(bits, 0, crcOffset);
            BitConverter.GetBytes(crc).CopyTo(bits, crcOffset);
            return bits;
        }

        /// <summary>
        /// The MD5 of the data is sent along with the block so the service can check the upload. A
        /// new random ID is made on every call.
        /// </summary>
        string PutBlock(OperationContext opContext, BlockType blockType, byte[] blockData)
        {
            var hash = Cryptography.CalculateMd5HashBase64(blockData);
            var blockId = GenerateBlockId(blockType);
            using (var stream = new MemoryStream(blockData))
            {
                var cond = AccessCondition.GenerateIfNotExistsCondition();
                blob.PutBlock(blockId, stream, hash, cond, requestOptions, opContext);
            }
            return blockId;
        }

        void UploadAttempt(OperationContext opContext, byte[] payload)
        {
            try
            {
                var blocks = new string[2];
                blocks[0] = PutBlock(opContext, BlockType.Payload, payload);
                // Include this one flag, as encoded links might be shorter than expected
                var bitList = new BitList(bitIndex + 1);
                bitList[bitIndex] = true;
                var encodedLinks = EncodeLinks(bitList);
                blocks[1] = PutBlock(opContext, BlockType.Links, encodedLinks);
                // If-Not-Exists makes the commit fail with BlobAlreadyExists when another writer
                // created the blob first, and that case switches to linking.
                var cond = AccessCondition.GenerateIfNotExistsCondition();
                blob.PutBlockList(blocks, cond, requestOptions, opContext);
            }
            catch (StorageException ex) when (ex.GetErrorCode() == BlobErrorCodeStrings.BlobAlreadyExists)
            {
                // Fall back to (way more expensive) link operation
                DownloadBlockListAndLink(opContext);
            }
        }

        /// <summary>
        /// The key check value is stored as 16 uppercase hex digits, for example 255 becomes
        /// 00000000000000FF. Adding the key throws if the metadata already holds it, so each
        /// instance uploads once. BlobNotFound is also passed here, since the fallback link can
        /// meet a blob deleted in the meantime.
        /// </summary>
        public void Upload(byte[] payload, long kcv, CancellationToken cancellationToken)
        {
            blob.Metadata.Add("KeyCheckValue", kcv.ToString("X16"));
            var retryManager = new RetryManager(azureConfig);
            retryManager.ExecuteWithRetries(opContext => UploadAttempt(opContext, payload), string.Format("Upload block to {0}", blob.Uri), cancellationToken,
                new string[] { StorageErrorCodeStrings.ConditionNotMet, BlobErrorCodeStrings.BlobNotFound, BlobErrorCodeStrings.InvalidBlockList });
        }
    }
}
