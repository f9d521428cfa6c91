/*
 * Uploads deduplicated blocks and compressed mapping and lifetime databases to a cloud storage
 * provider under one session id, while the local raw-data-file, free-space, locking and history
 * operations are either no-ops or throw NotSupportedException. Each block is stored under the hex
 * form of its plaintext checksum, with a 64-byte header placed before its payload. Database
 * transfers go through a temp file in the session folder: Put methods compress the source stream
 * into that file and upload it, and Fetch methods download into it and decompress into the
 * caller's stream. FetchOrCreateLifetimeDatabase sets lifetimeDbIsNew, and that flag later decides
 * whether an existing Lifetime temp file is deleted or causes an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Helpers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Deduplication.Utils;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Data;
using Lannoto.Providers.Deduplication.Stores.Databases;
using Lannoto.Providers.Deduplication.Utils;
using RenvaNor.Contracts.CloudStorage.Interfaces;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Data;
using static Lannoto.Providers.Deduplication.Stores.Databases.TrackingFile;
using Lannoto.Providers.Deduplication.Stores.RecordBased;

namespace Lannoto.Providers.Deduplication.Stores.Contexts
{
    public class AzureBackupContext : IRepositoryBackupContext, ILocked, IDisposable
    {
        private readonly ICloudStorageProvider cloudStorageProvider;
        private readonly Guid sessionId;
        /// <summary>
        /// Passed to every ChannelExpress compress and decompress call.
        /// </summary>
        private Telemetry telemetry;

        public AzureBackupContext(ICloudStorageProvider cloudProvider, Guid sessionId, IConfigurationProvider configProvider, BackupDescriptor backupDescriptor, BlockSizeParameters blockSizeParameters, Telemetry telemetry)
        {
            ConfigurationProvider = configProvider;
            cloudStorageProvider = cloudProvider;
            this.sessionId = sessionId;
            BackupDescriptor = backupDescriptor;
            this.telemetry = telemetry;
            BlockSizeParameters = blockSizeParameters;
        }

        public BlockSizeParameters BlockSizeParameters { get; }

        public BackupDescriptor BackupDescriptor { get; }

        public IConfigurationProvider ConfigurationProvider { get; }

        /// <summary>
        /// Reading this property always throws, because no realm path provider exists in this
        /// context.
        /// </summary>
        public RealmPathProvider SelectedRealmPathProvider =>
            throw new NotSupportedException();

        /// <summary>
        /// Every temp file for mapping and lifetime transfers is created in the session folder.
        /// </summary>
        public string TempFolder => BackupDescriptor.SessionFolder;

        /// <summary>
        /// include fileName
        /// </summary>
        public string FreeSpaceFilePath { get; }

        private ILogProvider Logger => BackupDescriptor.Logger;

        /// <summary>
        /// Every block is assigned this fixed file id, and SetBlockRdfOffset assigns offset 0, so
        /// block location metadata is constant here.
        /// </summary>
        private const int SelectedRawDataFileId = 1;

        /// <summary>
        /// Produces two hex characters per checksum byte, so a 32-byte checksum gives a
        /// 64-character id. Identical plaintext always maps to the same block name.
        /// </summary>
        public static string AzureBlockId(byte[] plaintextChecksum)
        {
            return Lannoto.Common.Core.Collections.ByteArray.ToHexString(plaintextChecksum);
        }

        public static string AzureBlockId(BlockSource bs)
        {
            return AzureBlockId(bs.PlaintextChecksum);
        }

        /// <summary>
        /// Builds a buffer of TreatedLength + 64 bytes, for example 4160 bytes for a 4096-byte
        /// treated payload. The header fills bytes 0–63 and the payload starts at 64. The result of
        /// the provider's upload is returned unchanged.
        /// </summary>
        public bool WriteBlock(BlockSource block)
        {
            // dummy rdf
            block.SharedBlock.RawDataFileId = SelectedRawDataFileId;

            var withHeader = new byte[block.TreatedLength + 64];
            // Only the first 64 bytes of the generated header are copied, so Generate must return
            // at least 64 bytes.
            Buffer.BlockCopy(RdfHeader.Generate(block), 0, withHeader, 0, 64);
            // Copies just TreatedLength bytes, so any bytes in Payload past that length are not
            // uploaded.
            Buffer.BlockCopy(block.Payload, 0, withHeader, 64, block.TreatedLength);
            // The block name comes from the plaintext checksum, while the treated checksum is
            // passed to the provider alongside the data.
            return cloudStorageProvider.UploadBlock(sessionId, AzureBlockId(block), withHeader, block.TreatedChecksum, true);
        }

        public void CheckBlock(BlockShared block)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Blocks go straight to cloud storage in WriteBlock, so there is no raw data file to
        /// select or flush and no free-space database to move.
        /// </summary>
        public void SelectRawDataFile(bool firstBackup, long estimatedSizeRequired)
        {
            // no-op
        }

        public void FlushRawDataFile()
        {
            // no-op
        }

        public void FetchFreeSpaceDatabase()
        {
            // no-op
        }

        public void PutFreeSpaceDatabase(long fileSize, long dataInUse)
        {
            // no-op
        }

        public MappingType FetchMappingDatabase(DateTime version, string uncompressedMapPath = null)
        {
            // The compressed download file name embeds the version as yyyyMMdd'T'HHmmss plus its K
            // offset, so different map versions use different temp files.
            var downloadPath = Paths.Combine(TempFolder, string.Format("Map{0:yyyyMMdd'T'HHmmssK}.altdb.altc", version));
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Fetching mapping db to : " + downloadPath);

            // A caller-supplied path is used as given. Otherwise the file name comes from
            // RealmPathProvider for this version, inside TempFolder.
            if (uncompressedMapPath == null)
            {
                uncompressedMapPath = Paths.Combine(TempFolder, RealmPathProvider.GetMapDbUncompressedFilename(version));
            }

            // CreateNew makes this throw if the uncompressed map file already exists, rather than
            // overwriting it.
            using (var uncompressedMapStream = new CompatibleFileStream(uncompressedMapPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, FileOp.FileAttrib.NORMAL, Logger))
            {
                // Passing true lets a leftover compressed file at downloadPath be deleted instead
                // of raising InvalidOperationException.
                Decompress(
                    uncompressedMapStream,
                    downloadPath,
                    (session, stream) => cloudStorageProvider.DownloadMappingDb(session, version, stream),
                    true);
                uncompressedMapStream.Close();
            }

            // The whole map is downloaded, so the result is never partial.
            return new MappingType { DestinationPath = uncompressedMapPath, IsPartial = false };
        }

        public void UpdateMappingFromLifetime(string workingMappingPath) => throw new NotSupportedException();

        public void PutMappingDatabase(Stream source)
        {
            // The compressed file is named after this backup's timestamp and is reopened read-only
            // below for the upload.
            var pathToDelete = Paths.Combine(TempFolder, string.Format("Map{0:yyyyMMdd'T'HHmmssK}.altdb.altc", BackupDescriptor.BackupTimestamp));

            Compress(source, pathToDelete, true);

            using (var fileStream = new CompatibleFileStream(pathToDelete, FileMode.Open, FileAccess.Read, FileShare.Read, Logger))
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Uploading mapping db : " + pathToDelete);
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Uploading mapping db version : " + string.Format("Map{0:yyyyMMdd'T'HHmmssK}.altdb", BackupDescriptor.BackupTimestamp));
                cloudStorageProvider.UploadMappingDb(sessionId, BackupDescriptor.BackupTimestamp, fileStream, true);
            }
        }

        public string MergeFollowingInterimsIntoMapping(string mappingDbPath, Func<DateTime, string> getPathForMapping, Func<DateTime, string> getPathForInterim, DateTime? mergeUptoVersion = null)
        {
            throw new NotSupportedException();
        }

        public void PutInterimDatabase(Stream source)
        {
            throw new NotSupportedException();
        }

        public void FetchTrackedLifetimeDatabase(Stream outStream)
        {
            var downloadPath = Paths.Combine(TempFolder, "Lifetime.altdb.altc");
            // When the lifetime DB was created fresh in this session, an existing temp file raises
            // an exception instead of being deleted.
            Decompress(outStream, downloadPath, (guid, stream) => cloudStorageProvider.DownloadLifetimeDb(guid, stream), !lifetimeDbIsNew);
        }

        public void PutLifetimeDatabase(Stream source)
        {
            var uploadPath = Paths.Combine(TempFolder, "Lifetime.altdb.altc");
            Compress(source, uploadPath, !lifetimeDbIsNew);

            using (var uploadStream = new CompatibleFileStream(uploadPath, FileMode.Open, FileAccess.Read, FileShare.Read, Logger))
            {
                cloudStorageProvider.UploadLifetimeDb(sessionId, uploadStream, true);
            }
        }

        /// <summary>
        /// Defaults to false. It is set only by FetchOrCreateLifetimeDatabase, and only when the
        /// local file is missing.
        /// </summary>
        private bool lifetimeDbIsNew;

        /// <summary>
        /// If the local file already exists, nothing happens and the flag keeps its value. If it is
        /// missing, the cloud is checked: when there is no cloud copy an empty database is created,
        /// and otherwise the cloud copy is downloaded and decompressed into the path.
        /// </summary>
        public void FetchOrCreateLifetimeDatabase(string lifetimeDbPath)
        {
            if (!FileOp.Exists(lifetimeDbPath))
            {
                lifetimeDbIsNew = !cloudStorageProvider.ExistsLifetimeDb(sessionId);
                if (lifetimeDbIsNew)
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Create Lifetime DB at: " + lifetimeDbPath);
                    // Clears the path so that Open with FileMode.CreateNew below does not fail on
                    // a file that is already there.
                    FileOp.SafeDelete(lifetimeDbPath, true);
                    using (var dbLifetime = new LifetimeDatabase(lifetimeDbPath, Logger))
                    {
                        dbLifetime.Open(FileMode.CreateNew);
                    }
                }
                else
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Copying Lifetime DB to: " + lifetimeDbPath);
                    using (var stream = new FileStream(lifetimeDbPath, FileMode.CreateNew))
                    {
                        try
                        {
                            FetchTrackedLifetimeDatabase(stream);
                        }
                        catch
                        {
                            stream.Close();
                            FileOp.SafeDelete(lifetimeDbPath, true);
                            throw;
                        }

                        stream.Close();
                    }
                }
            }
        }

        public bool MergeFollowingInterimsIntoLifetime(string lifetimeDbPath, Func<DateTime, string> getPathForInterim)
        {
            // Always returns false, and no interims are merged.
            return false; //no-op
        }

        /// <summary>
        /// An existing destination is either deleted or rejected with InvalidOperationException,
        /// depending on the flag. Compression then uses the configured degree of parallelism and
        /// algorithm.
        /// </summary>
        private void Compress(Stream sourceStream, string destinationPath, bool safelyDeleteDestinationPath)
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Compressing to: " + destinationPath);

            if (FileOp.Exists(destinationPath))
            {
                if (safelyDeleteDestinationPath)
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Deleting: " + destinationPath);
                    FileOp.SafeDelete(destinationPath, true);
                }
                else
                {
                    throw new InvalidOperationException(destinationPath + " exists");
                }
            }

            ChannelExpress.Compress(sourceStream, destinationPath, ConfigurationProvider.DegreeOfParallelism, ConfigurationProvider.CompressionAlgorithm.ToDedup(), null, telemetry, Logger, false);
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Compression finished");
        }

        /// <summary>
        /// Downloads into a temp file through a write buffer of 2 * 1024 * 1024 = 2,097,152 bytes,
        /// then rewinds and decompresses into outStream. The same existing-file rule as Compress
        /// applies.
        /// </summary>
        private void Decompress(Stream outStream, string downloadPath, Action<Guid, Stream> fileDownloadAction, bool safelyDeleteDownloadPath)
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Fetching File: " + downloadPath);

            if (FileOp.Exists(downloadPath))
            {
                if (safelyDeleteDownloadPath)
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Deleting: " + downloadPath);
                    FileOp.SafeDelete(downloadPath, true);
                }
                else
                {
                    throw new InvalidOperationException(downloadPath + " exists");
                }
            }

            // OpenOrCreate with ReadWrite lets a single stream be written by the download and then
            // read back for decompression.
            using (var inStream = new WriteBufferedStream(new CompatibleFileStream(downloadPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, Logger), 2 * 1024 * 1024, Logger))
            {
                fileDownloadAction.Invoke(sessionId, inStream);

                // The download leaves the position at the end of the file, so it is reset before
                // decompression reads it.
                inStream.Position = 0;
                ChannelExpress.Decompress(inStream, outStream, ConfigurationProvider.DegreeOfParallelism, Paths.GetFileName(downloadPath), ConfigurationProvider.CompressionAlgorithm.ToDedup(), null, telemetry, Logger, true);
            }

            Logger.Trace(this, MethodBase.GetCurrentMethod(), "File fetched and decompressed");
        }

        public FileLocker CreateFileLocker(string filePath)
        {
            throw new NotSupportedException();
        }

        public Locker LockAndOpenTrackingFile(FileMode fileMode, FileAccess fileAccess)
        {
            // Returns a fresh Locker without taking any lock.
            return new Locker();
        }

        /// <summary>
        /// Reports zero size and usage, and returns false.
        /// </summary>
        public bool StopFreeSpaceDbManager(out long fileSize, out long dataInUse)
        {
            // no-op
            fileSize = 0;
            dataInUse = 0;
            return false;
        }

        public void GetFreeSpaceMetaData(out long fileSize, out long dataInUse)
        {
            // no-op
            fileSize = 0;
            dataInUse = 0;
        }

        public void SetBlockRdfOffset(BlockSource block)
        {
            block.SharedBlock.RawDataFileOffset = 0;
        }

        public IList<CorruptedBlockDetail> PerformSanityAndParanoid(IEnumerable<BlockDedup> blocks, IDedupService dedupSvc,
                                                        Func<bool> abortCheck, Action<SecondaryProgressEventArgs> raiseProgressEvent,
                                                        bool paranoid, long totalSanityCheckBlocks)
        {
            // Returns null rather than an empty list, and no blocks are checked.
            return null;
        }

        public LastSuccessfulBackupInfo FetchLastSuccessfulBackupInfo()
        {
            throw new NotSupportedException();
        }

        public void PutLastSuccessfulBackupInfo(LastSuccessfulBackupInfo lastSuccessfulBackupInfo)
        {
            throw new NotSupportedException();
        }

        public void DeleteLastSuccessfulBackupInfo()
        {
            throw new NotSupportedException();
        }

        public void ArchiveAndUntrackFiles(IList<Record> records)
        {
            throw new NotSupportedException();
        }

        public void DeleteVmFolder()
        {
            throw new NotSupportedException();
        }

        public DateTime GetLatestMilestoneVersion(string customerId, string clusterId, string vmId, DateTime version) => throw new NotSupportedException();

        public DateTime GetLatestMilestoneVersion(EntityIdentifier entity, DateTime version) => throw new NotSupportedException();

        public void Unlock()
        {
            //this is only here for ILocked interface implementation.
            //no Unlock operation is needed for Azure
        }

        /// <summary>
        /// Any exception from Unlock is traced and swallowed, so disposal never throws from it.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Unlock();
            }
            catch (Exception e)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Cannot unlock", e);
            }
        }
    }
}
