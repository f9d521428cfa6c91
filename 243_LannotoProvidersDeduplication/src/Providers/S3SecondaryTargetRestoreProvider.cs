/*
 * Restores a VM backup from S3 in two phases. DownloadMappingData first fetches the mapping
 * database into the session folder, writes its contents to the caller's stream and keeps the file
 * path. RequestBlock then opens a restore channel over that path when the first block is
 * requested, queues each request, and closes the channel when it gets the (-1, -1) end marker;
 * fetched blocks come back through BlockReceived. Failures are reported through Progress and
 * ServerProgress unless the provider is ending, and End, Abort and Dispose all dispose the open
 * channel.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Lannoto.Base.Streams;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Deduplication.Stores.RecordBased;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Data;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Providers.Deduplication.DataTransfer;
using Lannoto.Providers.Deduplication.S3;
using Lannoto.Providers.Deduplication.Stores.Databases;
using Lannoto.Providers.Deduplication.Utils;
using MappingType = Lannoto.Providers.Deduplication.Contracts.MappingType;
using SecondaryProgressEventArgs = Lannoto.Store.Buses.SecondaryProgressEventArgs;
using BlockTransferRestore = Lannoto.Store.Contracts.BlockTransferRestore;

namespace Lannoto.Providers.Deduplication.Providers
{
    public class S3SecondaryTargetRestoreProvider : ISecondaryTargetRestoreProvider, IDisposable
    {
        private readonly S3Api s3Api;
        private readonly RestoreDescriptor restoreDescriptor;
        private readonly IConfigurationProvider configProvider;
        private readonly ILogProvider logger;
        /// <summary>
        /// Set by Dispose; once true, exceptions raised during shutdown are rethrown without being
        /// signalled as errors.
        /// </summary>
        private bool ending = false;
        /// <summary>
        /// Created on the first RequestBlock and set back to null after the end marker, so a later
        /// request opens a fresh channel.
        /// </summary>
        private ChannelCloudRestorePayload channelCloudRestorePayload;
        private readonly Telemetry telemetry;
        /// <summary>
        /// Set by DownloadMappingData and passed to the channel, so the mapping download must come
        /// before the first block request or the channel gets null.
        /// </summary>
        private string downloadedMappingDbPath = null;
        /// <summary>
        /// ServerProgress does nothing unless both ProgressObject and SetProgressObject are set.
        /// </summary>
        public BaseProgressObject ProgressObject;
        public Action<BaseProgressObject> SetProgressObject;

        public S3SecondaryTargetRestoreProvider(S3Api s3Api, RestoreDescriptor restoreDescriptor,
            Telemetry telemetry, IConfigurationProvider configProvider, ILogProvider logger)
        {
            this.s3Api = s3Api;
            this.restoreDescriptor = restoreDescriptor;
            this.configProvider = configProvider;
            this.logger = logger;
            this.telemetry = telemetry;
        }

        /// <summary>
        /// Writes the source-file count as an int, then for each source file its own data, its
        /// block sources with lengths, and finally its size; for two source files that is 2
        /// followed by two such groups. The whole payload is built in memory before being copied
        /// out.
        /// </summary>
        public void DownloadMappingData(Stream stream)
        {
            var mappingType = FetchMappingDatabase();
            if (mappingType.IsPartial)
                throw new InvalidOperationException("Partial Mappings are not supported in S3.");

            // The path is kept before serialising, so block requests can use the database even if
            // writing to the stream later fails.
            downloadedMappingDbPath = mappingType.DestinationPath;
            try
            {
                using (var memStream = new MemoryStream())
                using (var writer = new BinaryWriter(memStream, Encoding.UTF8))
                using (MappingDatabase mappingDatabase = new MappingDatabase(downloadedMappingDbPath, logger))
                {
                    mappingDatabase.Open(FileMode.Open);
                    writer.Write(mappingDatabase.GetSourceFiles().Count());
                    foreach (var source in mappingDatabase.GetSourceFiles())
                    {
                        source.WriteTo(writer);
                        // Block sources are read using the source file's id and size, and are
                        // written in the format used for the secondary side.
                        foreach (var blockSource in mappingDatabase.ReadAllWithLength(source.Id, source.Size))
                            blockSource.WriteToSecondary(writer);
                        // The size comes after the block sources, closing that file's group.
                        writer.Write(source.Size);

                        logger.Trace(this, MethodBase.GetCurrentMethod(), $"Finalised {source.Filename}");
                    }

                    // Rewinds the buffer so the copy starts from the first byte written.
                    memStream.Position = 0;
                    try
                    {
                        memStream.LannotoCopyTo(stream);
                    }
                    catch (ObjectDisposedException)
                    {
                        // A disposed destination ends the call quietly, without signalling an
                        // error.
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                // The error is signalled only while not ending, and is rethrown in both cases.
                if (!ending)
                    SignalError(e);
                throw;
            }
        }

        /// <summary>
        /// Downloads into the session folder under the uncompressed mapping-database name for the
        /// backup timestamp. FileMode.CreateNew makes a second call throw when that file already
        /// exists. The result always has IsPartial set to false.
        /// </summary>
        internal MappingType FetchMappingDatabase()
        {
            var timestampPayload = new EntityTimestampPayload(new VirtualMachineIdentifier(
                restoreDescriptor.CustomerId,
                restoreDescriptor.ClusterId,
                restoreDescriptor.VmId), restoreDescriptor.BackupTimestamp);

            var lookupRecord = new Record(Categories.MappingDb, timestampPayload);

            var mappingDbPath = Lannoto.Base.IO.Paths.Combine(restoreDescriptor.SessionFolder, S3FilenameProvider.GetMapDbUncompressedFilename(timestampPayload.Timestamp));
            using (var mappingDbFs = new CompatibleFileStream(mappingDbPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, logger: logger))
            {
                s3Api.LockAndFetchFile(lookupRecord, mappingDbFs, configProvider.DedupFileLockShortTimeout);
                // The stream is closed explicitly before the using block disposes it, once the
                // fetch has finished writing.
                mappingDbFs.Close();
            }

            return new MappingType { DestinationPath = mappingDbPath, IsPartial = false };
        }

        /// <summary>
        /// A (-1, -1) file id and offset marks the last block. Locking on this instance lets only
        /// one BlockReceived invocation run at a time through this handler.
        /// </summary>
        private void ChannelS3RestorePayload_BlockReceived(object sender, BlockTransferRestore evt)
        {
            if (evt.FileId == -1 && evt.FileOffset == -1L)
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Last source file block transferred");

            lock (this)
                BlockReceived?.Invoke(sender, evt);
        }

        /// <summary>
        /// The first call creates, subscribes and opens the channel before the request is handled.
        /// </summary>
        public void RequestBlock(int sourceFileId, long sourceFileOffset)
        {
            try
            {
                if (channelCloudRestorePayload == null)
                {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "Starting S3 restore payload channel");
                    var s3BlockDownload = new S3DownloadBlock(s3Api);
                    channelCloudRestorePayload =
                        new ChannelCloudRestorePayload(configProvider, s3BlockDownload, downloadedMappingDbPath, logger, telemetry);
                    channelCloudRestorePayload.BlockTransferRestoreEvent += ChannelS3RestorePayload_BlockReceived;
                    channelCloudRestorePayload.Open();
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "S3 restore payload channel started");
                }

                // End marker: PutBlock(null) tells the channel no more requests follow, then Close
                // waits up to a two-hour deadline before the channel is disposed and cleared.
                if (sourceFileId == -1 && sourceFileOffset == -1L)
                {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "End of file request received");
                    channelCloudRestorePayload.PutBlock(null);

                    logger.Trace(this, MethodBase.GetCurrentMethod(), "Stopping azure restore payload channel");
                    channelCloudRestorePayload.Close(new Lannoto.Common.Core.Deadline(TimeSpan.FromHours(2)));
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "Azure restore payload channel stopped");
                    channelCloudRestorePayload.Dispose();
                    channelCloudRestorePayload = null;
                }
                else
                {
                    var required = new Lannoto.Common.DataTransfer.Core.BlockInfo
                    {
                        SourceFileId = sourceFileId,
                        OffsetInSource = sourceFileOffset
                    };
                    // Queues a request for the block at this offset of the source file; the data
                    // arrives later through BlockReceived.
                    channelCloudRestorePayload.PutBlock(required);
                }
            }
            catch (Exception e)
            {
                // Same handling as in DownloadMappingData: signal unless ending, then rethrow.
                if (!ending)
                    SignalError(e);
                throw;
            }
        }

        public event EventHandler<BlockTransferRestore> BlockReceived;
        public event EventHandler<SecondaryProgressEventArgs> Progress;

        /// <summary>
        /// Maps server progress to states: with no progress available it shows PREPARING and
        /// disables abort; with processed equal to total it shows COMPLETING with a marquee.
        /// Otherwise the counts are copied, and the first such update (Total still 0) switches to
        /// TRANSFERRINGDATA; for example 5 of 10 gives Current 5 and Total 10. Note that 0 of 0
        /// with progress available counts as COMPLETING.
        /// </summary>
        public void ServerProgress(SecondaryProgressEventArgs serverProgress)
        {
            if (SetProgressObject == null || ProgressObject == null)
                return;

            try
            {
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
                    if (ProgressObject.Total == 0)
                    {
                        ProgressObject.AllowAbort = false;
                        ProgressObject.ShowMarquee = false;
                        ProgressObject.CurrentSubOperationCode = "TRANSFERRINGDATA";
                    }
                    ProgressObject.Current = serverProgress.ProcessedUnits;
                    ProgressObject.Total = serverProgress.TotalUnits;
                }

                SetProgressObject(ProgressObject);
            }
            catch (Exception e)
            {
                // Exceptions are swallowed, and logged only while not ending.
                if (!ending)
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "ERROR WHILE PROCESSING PROGRESS", e);
            }
        }

        /// <summary>
        /// An error is sent both to Progress subscribers as an error event and to the local progress
        /// object; a failure to notify subscribers does not stop the second step.
        /// </summary>
        private void SignalError(Exception ex)
        {
            try
            {
                Progress?.Invoke(this,
                    new SecondaryProgressEventArgs(SecondaryProgressEventArgs.OperationType.Error, ex));
            }
            catch (ObjectDisposedException) { }
            catch (Exception e)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed to propagate error over progress", e);
            }

            // Runs even if notifying Progress failed, because both failures are caught above.
            ServerProgress(new SecondaryProgressEventArgs(SecondaryProgressEventArgs.OperationType.Error, ex));
        }

        public void Abort()
        {
            // Abort is the same as End.
            End();
        }

        public void End()
        {
            Dispose();
        }

        /// <summary>
        /// Sets the flag first, so exceptions thrown by in-flight calls while the channel is
        /// disposed are not signalled as errors.
        /// </summary>
        public void Dispose()
        {
            ending = true;
            channelCloudRestorePayload?.Dispose();
        }
    }
}
