/*
 * Serves a deduplicated restore from cloud storage as the secondary side of a transfer.
 * DownloadMappingData fetches the mapping database for the backup timestamp through the backup
 * context. It serializes every source file with its block sources into an in-memory buffer and
 * copies that to the caller's stream. RequestBlock then lazily opens a payload channel on the
 * downloaded mapping path and queues each requested block, and the channel's delivered blocks are
 * re-raised through BlockReceived. DownloadMappingData must run before the first RequestBlock,
 * because the channel is built from downloadedMappingDbPath. Errors are reported through Progress
 * and ServerProgress unless the ending flag, set by Dispose, is on.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using RenvaNor.Contracts.CloudStorage.Interfaces;
using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Data;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Providers.Deduplication.DataTransfer;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Providers.Deduplication.Stores.Databases;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Base.Drives;
using Lannoto.Base.Errors;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.Data.Exceptions;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Deduplication;
using Lannoto.Resources.Strings;
using Path = System.IO.Path;
using Lannoto.Providers.Deduplication.Contracts;
using SecondaryProgressEventArgs = Lannoto.Store.Buses.SecondaryProgressEventArgs;
using BlockTransferRestore = Lannoto.Store.Contracts.BlockTransferRestore;

namespace Lannoto.Providers.Deduplication.Providers
{
    public class AzureSecondaryTargetRestoreProvider : ISecondaryTargetRestoreProvider, IDisposable
    {
        /// <summary>
        /// ServerProgress does nothing unless the caller has assigned both ProgressObject and
        /// SetProgressObject.
        /// </summary>
        public BaseProgressObject ProgressObject;
        public Action<BaseProgressObject> SetProgressObject;

        public event EventHandler<BlockTransferRestore> BlockReceived;
        public event EventHandler<SecondaryProgressEventArgs> Progress;


        private readonly ICloudStorageProvider cloudProvider;
        private readonly Guid sessionGuid;
        private readonly RestoreDescriptor restoreDescriptor;
        private readonly IConfigurationProvider configProvider;
        private readonly ILogProvider logger;
        private readonly IRepositoryBackupContext repoBackupContext;
        /// <summary>
        /// Set only by Dispose, and never cleared. While it is set, failures are still rethrown but
        /// no longer reported.
        /// </summary>
        private bool ending = false;
        /// <summary>
        /// Created by the first RequestBlock. It is set back to null after the end marker, so a
        /// later request opens a new channel.
        /// </summary>
        private ChannelCloudRestorePayload channelAzureRestorePayload = null;
        private readonly Telemetry telemetry;


        /// <summary>
        /// Stays null until DownloadMappingData runs. It is then handed to each payload channel
        /// that RequestBlock creates.
        /// </summary>
        private string downloadedMappingDbPath = null;

        public AzureSecondaryTargetRestoreProvider(ICloudStorageProvider cloudProvider, string sessionId, RestoreDescriptor restoreDescriptor, Telemetry telemetry, IConfigurationProvider configProvider, ILogProvider logger)
        {
            this.cloudProvider = cloudProvider;
            // sessionId must parse as a GUID, otherwise the constructor throws before any field
            // after this one is set.
            this.sessionGuid = new Guid(sessionId);
            this.restoreDescriptor = restoreDescriptor;
            this.configProvider = configProvider;
            this.logger = logger;
            this.telemetry = telemetry;
            // The backup context gets its block size limits from configuration.
            this.repoBackupContext = new AzureBackupContext(cloudProvider, sessionGuid, configProvider, restoreDescriptor, new BlockSizeParameters() { MaxBlockSize = configProvider.DedupMaxBlockSize, MinBlockSize = configProvider.DedupMinBlockSize, MeanBlockSize = configProvider.DedupMeanBlockSize }, telemetry);
        }
        public void DownloadMappingData(Stream stream)
        {
            var mappingType = repoBackupContext.FetchMappingDatabase(restoreDescriptor.BackupTimestamp, null);
            // A partial mapping is rejected before anything is written to the caller's stream.
            if (mappingType.IsPartial)
                throw new InvalidOperationException("Partial Mappings are not supported in Azure.");

            downloadedMappingDbPath = mappingType.DestinationPath;

            try
            {
                using (var memoryStream = new MemoryStream())
                using (var bw = new BinaryWriter(memoryStream, Encoding.UTF8))
                using (var mappingDatabase =
                    new MappingDatabase(downloadedMappingDbPath, logger))
                {
                    mappingDatabase.Open(FileMode.Open);
                    // The record count is written first as an int, so the reader knows how many
                    // source file records follow.
                    bw.Write(mappingDatabase.GetSourceFiles().Count());
                    foreach (var sourceFile in mappingDatabase.GetSourceFiles())
                    {
                        sourceFile.WriteTo(bw);
                        // Each record holds the file's own fields, then its block sources, and
                        // then its size written again as a trailer.
                        foreach (var blockSource in mappingDatabase.ReadAllWithLength(sourceFile.Id, sourceFile.Size))
                        {
                            blockSource.WriteToSecondary(bw);
                        }

                        bw.Write(sourceFile.Size);
                    }

                    //Ready to transfer to primary
                    memoryStream.Position = 0;
                    // The buffer is rewound just before this. An ObjectDisposedException means the
                    // receiving side has closed, so the copy ends without an error.
                    try
                    {
                        memoryStream.LannotoCopyTo(stream);
                    }
                    catch (ObjectDisposedException)
                    {
                        // Channel closed, exit silently
                    }
                }
            }
            catch (Exception exception)
            {
                // The exception is always rethrown. It is signalled to listeners only while the
                // provider is not shutting down.
                if (!ending)
                {
                    SignalError(exception);
                }

                throw;
            }
        }

        private void ChannelAzureRestorePayload_BlockReceived(object sender, BlockTransferRestore evt)
        {
            // A FileId and FileOffset of -1 is the channel's marker that the last block has been
            // delivered.
            if(evt.FileId == -1 && evt.FileOffset == -1)
                logger.Trace(this, MethodInfo.GetCurrentMethod(), "Last source file block transferred");
            // The lock ensures BlockReceived handlers never run at the same time, even if the
            // channel raises blocks from several threads.
            lock (this)
            {
                BlockReceived?.Invoke(sender, evt);
            }
        }

        public void RequestBlock(int sourceFileId, long sourceFileOffset)
        {
            try
            {
                // The channel is opened on demand, using the mapping path from
                // DownloadMappingData.
                if (channelAzureRestorePayload == null)
                {
                    logger.Trace(this, MethodInfo.GetCurrentMethod(), "Starting azure restore payload channel");

                    var azureDownloadBlock = new AzureDownloadBlock(cloudProvider, sessionGuid);
                    channelAzureRestorePayload = new ChannelCloudRestorePayload(configProvider, azureDownloadBlock, downloadedMappingDbPath, logger, telemetry);
                    channelAzureRestorePayload.BlockTransferRestoreEvent += ChannelAzureRestorePayload_BlockReceived;
                    channelAzureRestorePayload.Open();
                    logger.Trace(this, MethodInfo.GetCurrentMethod(), "Azure restore payload channel started");
                }

                // The pair (-1, -1) is the end-of-file request. A null block is queued as the end
                // marker, then the channel is closed within the configured timeout, disposed and
                // cleared.
                if (sourceFileId == -1 && sourceFileOffset == -1)
                {
                    logger.Trace(this, MethodInfo.GetCurrentMethod(), "End of file request received");
                    channelAzureRestorePayload.PutBlock(null);
                    logger.Trace(this, MethodInfo.GetCurrentMethod(), "Stopping azure restore payload channel");
                    channelAzureRestorePayload.Close(configProvider.AzureRestorePayloadCloseTimeout);
                    logger.Trace(this, MethodInfo.GetCurrentMethod(), "Azure restore payload channel stopped");
                    channelAzureRestorePayload.Dispose();
                    channelAzureRestorePayload = null;
                }
                else
                {
                    // For any other pair, a block descriptor naming the source file and offset is
                    // queued for download.
                    var blockSource = new Lannoto.Common.DataTransfer.Core.BlockInfo() { SourceFileId = sourceFileId, OffsetInSource = sourceFileOffset };
                    channelAzureRestorePayload.PutBlock(blockSource);
                }
            }
            catch (Exception exception)
            {
                if (!ending)
                {
                    SignalError(exception);
                }

                throw;
            }
        }

        public void ServerProgress(SecondaryProgressEventArgs serverProgress)
        {
            if (SetProgressObject == null || ProgressObject == null)
                return;
            try
            {
                // There are three cases. If progress is unavailable, the state is PREPARING with
                // abort disabled. If processed equals total, for example 100 of 100, the state is
                // COMPLETING with a marquee. Otherwise the transfer counts are copied across.
                if (!serverProgress.IsProgressAvailable)
                {
                    ProgressObject.AllowAbort = false;
                    ProgressObject.CurrentSubOperationCode = "PREPARING";
                }
                else if (serverProgress.ProcessedUnits == serverProgress.TotalUnits)
                {
                    ProgressObject.CurrentSubOperationCode = "COMPLETING";
                    ProgressObject.ShowMarquee = true;
                }
                else
                {
                    //First Time
                    if (ProgressObject.Total == 0)
                    {
                        // Total is 0 only before the first counted update. For example, with 10 of
                        // 100 the state switches to TRANSFERRINGDATA, then Total becomes 100, so
                        // later updates skip this block.
                        ProgressObject.AllowAbort = false;
                        ProgressObject.ShowMarquee = false;
                        ProgressObject.CurrentSubOperationCode = "TRANSFERRINGDATA";
                    }


                    ProgressObject.Current = serverProgress.ProcessedUnits;
                    ProgressObject.Total = serverProgress.TotalUnits;
                }

                SetProgressObject(ProgressObject);
            }
            catch (Exception ex)
            {
                // A progress failure never propagates to the caller. It is only traced, and only
                // when the provider is not ending.
                if(!ending)
                logger.Trace(this, MethodInfo.GetCurrentMethod(), "ERROR WHILE PROCESSING PROGRESS", ex);
            }
            
        }

        private void SignalError(Exception ex)
        {
            try
            {
                // A disposed listener is ignored and any other listener failure is traced, so
                // error signalling itself never throws out of here.
                Progress?.Invoke(this, new SecondaryProgressEventArgs(SecondaryProgressEventArgs.OperationType.Error, ex));
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception innerEx)
            {
                logger.Trace(this, MethodInfo.GetCurrentMethod(), "Failed to propagate error over progress", innerEx);
            }
            // The same error is also pushed through ServerProgress, which updates ProgressObject
            // from the arguments' progress fields.
            ServerProgress(new SecondaryProgressEventArgs(SecondaryProgressEventArgs.OperationType.Error, ex));
        }

        public void Abort()
        {
            // Abort, End and Dispose all share one shutdown path.
            End();
        }

        public void End()
        {
            Dispose();
        }

        public void Dispose()
        {
            // The flag is raised before the channel is disposed. Calls still in flight that fail
            // because of the disposal then rethrow without being reported as errors.
            ending = true;
            channelAzureRestorePayload?.Dispose();
        }
    }
}
