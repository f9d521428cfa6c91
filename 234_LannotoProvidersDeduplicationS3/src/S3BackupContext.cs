/*
 * Keeps deduplicated backup data in S3 through an S3Api object instead of in local raw data files
 * and free-space databases. Each block is framed with a fixed-size header and uploaded under its
 * plaintext checksum. Mapping and lifetime databases move between local streams and S3 records
 * keyed by the VM's customer, cluster and VM ids, with the mapping record also keyed by version.
 * The checksum returned by each lifetime fetch or put is kept and handed to the next lifetime put.
 * Repository operations that have no S3 counterpart do nothing, return zero, false or null, or
 * throw.
 */
#region Using Directives

using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;

using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Deduplication.Utils;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Data;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Helpers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Data;
using Lannoto.Contracts.Deduplication.Stores.RecordBased;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities;
using Lannoto.Base.Streams;
using static Lannoto.Providers.Deduplication.Stores.Databases.TrackingFile;

#endregion

namespace Lannoto.Providers.Deduplication.S3
{
    /// <summary>
    /// Backup context whose raw-data, free-space and sanity-check duties are empty, and whose
    /// block, mapping and lifetime traffic goes through s3Api.
    /// </summary>
    public class S3BackupContext : IRepositoryBackupContext, ILocked, IDisposable
    {
        /// <summary>
        /// Every written block is tagged with this id, and SetBlockRdfOffset sets every offset to
        /// 0, so the id and offset pair locates nothing; the upload key is the plaintext checksum.
        /// </summary>
        private const int SelectedRawDataFileId = 1;
        /// <summary>
        /// Bytes reserved before the payload in each uploaded block; exactly this many bytes are
        /// copied from the generated header, so the header must be at least this long.
        /// </summary>
        private const int SlotHeaderSize = 64;

        private readonly S3Api s3Api;
        private readonly BlockSizeParameters _blockSizeParameters;

        /// <summary>
        /// Starts as S3Api.NewFile and is replaced by the result of every lifetime fetch or put;
        /// PutLifetimeDatabase passes it to S3. A put made without an earlier fetch therefore
        /// passes NewFile.
        /// </summary>
        private byte[] previousLifetimeChecksum = S3Api.NewFile;
        /// <summary>
        /// Called with a local path and the logger to create an empty lifetime database there when
        /// S3 holds none; checked for null in the constructor.
        /// </summary>
        private readonly Action<string, ILogProvider> createLifetimeAction;

        private ILogProvider Logger => BackupDescriptor.Logger;

        public BackupDescriptor BackupDescriptor { get; }
        public IConfigurationProvider ConfigurationProvider { get; }
        public RealmPathProvider SelectedRealmPathProvider => throw new NotSupportedException();
        public string TempFolder => BackupDescriptor.SessionFolder;
        public string FreeSpaceFilePath { get; }

        public S3BackupContext(
            S3Api s3Api,
            BackupDescriptor backupDescriptor,
            Action<string, ILogProvider> createLifetimeAction,
            IConfigurationProvider configProvider,
            BlockSizeParameters blockSizeParameters)
        {
            this.s3Api = s3Api;
            BackupDescriptor = backupDescriptor;
            ConfigurationProvider = configProvider;
            _blockSizeParameters = blockSizeParameters;

            // Only this argument is null-checked; the others are stored as given.
            if (createLifetimeAction == null)
            {
                throw new ArgumentNullException(nameof(createLifetimeAction));
            }
            this.createLifetimeAction = createLifetimeAction;
        }

        public BlockSizeParameters BlockSizeParameters => _blockSizeParameters;

        /// <summary>
        /// Returns whatever UploadBlock reports for the framed block.
        /// </summary>
        public bool WriteBlock(BlockSource block)
        {
            // this operation could be fused with the master process, but this is less cohesive
            // and nice; frankly, this should probably be backup agent's responsability, OR filesystem's
            block.SharedBlock.RawDataFileId = SelectedRawDataFileId;
            // With TreatedLength 1000 this allocates 1064 bytes: the header fills 0..63 and the
            // payload fills 64..1063. The payload must hold at least TreatedLength bytes.
            var blockWithHeader = new byte[block.TreatedLength + SlotHeaderSize];

            // first, write header data
            Buffer.BlockCopy(
                Utils.RdfHeader.Generate(block), 0, blockWithHeader, 0,
                SlotHeaderSize);

            // then, payload
            Buffer.BlockCopy(
                block.Payload, 0, blockWithHeader, SlotHeaderSize, block.TreatedLength);

            // now write the block to rawDataFile
            return s3Api.UploadBlock(block.PlaintextChecksum, blockWithHeader);
        }

        public void CheckBlock(BlockShared block)
        {
            throw new NotSupportedException();
        }

        public void SelectRawDataFile(bool firstBackup, long estimatedSizeRequired)
        {
            // nothing to do here, rawdatafile routing is done by api/container
            // rawdatafiles are just keys
        }

        public void FlushRawDataFile()
        {
            // no unflushed data, i.e. no blocks, just rawdatafiles,
            // and those are always flushed
        }

        public void FetchFreeSpaceDatabase()
        {
            // no spaceMap as far as rawData is concerned
        }

        public void PutFreeSpaceDatabase(long fileSize, long dataInUse)
        {
        }

        public MappingType FetchMappingDatabase(DateTime version, string uncompressedMapPath = null)
        {
            // The record is built from the requested version, not from
            // BackupDescriptor.BackupTimestamp as in PutMappingDatabase.
            var recordRequested = ConstructMappingRecord(version);

            if (uncompressedMapPath == null)
            {
                // When no path is given, the map is written under the session folder with a name
                // derived from the version.
                uncompressedMapPath = Paths.Combine(
                    TempFolder,
                    S3FilenameProvider.GetMapDbUncompressedFilename(version));
            }

            // The file is requested with FileMode.CreateNew, so a file left at the path from an
            // earlier run is not reused or overwritten.
            using (
                var exitStream = new CompatibleFileStream(
                    uncompressedMapPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, FileOp.FileAttrib.None, Logger))
            {
                // The checksum LockAndFetchFile returns is discarded here; only the lifetime
                // database keeps one.
                s3Api.LockAndFetchFile(recordRequested, exitStream, ConfigurationProvider.DedupFileLockShortTimeout);

                exitStream.Close();
            }

            // The whole map is fetched in one piece, so the result is never marked partial.
            return new MappingType
            {
                DestinationPath = uncompressedMapPath,
                IsPartial = false
            };
        }

        public void UpdateMappingFromLifetime(string workingMappingPath)
        {
            throw new NotImplementedException();
        }

        public void PutMappingDatabase(Stream source)
        {
            // Stored under the current backup's timestamp. S3Api.NewFile is passed as the
            // checksum, unlike the lifetime put, which passes the checksum from the last lifetime
            // call.
            s3Api.LockAndPutFile(
                ConstructMappingRecord(BackupDescriptor.BackupTimestamp), source,
                ConfigurationProvider.DedupFileLockShortTimeout, S3Api.NewFile);
        }

        public string MergeFollowingInterimsIntoMapping(
            string mappingDbPath,
            Func<DateTime, string> getPathForMapping,
            Func<DateTime, string> getPathForInterim,
            DateTime? mergeUptoVersion = null)
        {
            throw new NotSupportedException();
        }

        public void PutInterimDatabase(Stream source)
        {
            throw new NotSupportedException();
        }

        public void FetchTrackedLifetimeDatabase(Stream outStream)
        {
            // channelStream to file
            previousLifetimeChecksum = s3Api.LockAndFetchFile(ConstructLifetimeRecord(), outStream,
                ConfigurationProvider.DedupFileLockShortTimeout);
        }

        public void PutLifetimeDatabase(Stream source)
        {
            // file to channelStream
            previousLifetimeChecksum = s3Api.LockAndPutFile(
                ConstructLifetimeRecord(), source,
                ConfigurationProvider.DedupFileLockShortTimeout, previousLifetimeChecksum);
        }

        /// <summary>
        /// Does nothing when the local file already exists. Otherwise it creates an empty database
        /// if S3 has no lifetime record for this VM, or downloads the tracked one. On either path,
        /// a later PutLifetimeDatabase carries the right checksum.
        /// </summary>
        public void FetchOrCreateLifetimeDatabase(string lifetimeDbPath)
        {
            var lifetimeRecord = ConstructLifetimeRecord();

            if (!FileOp.Exists(lifetimeDbPath))
            {
                if (!s3Api.IsTracked(lifetimeRecord, ConfigurationProvider.DedupFileLockShortTimeout))
                {
                    // we don't have this record yet, so create one, empty - else next operation will fail
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Create Lifetime DB at: " + lifetimeDbPath);

                    // Clears the path before the callback creates the database there.
                    FileOp.SafeDelete(lifetimeDbPath, true);

                    createLifetimeAction(lifetimeDbPath, Logger);
                }
                else
                {
                    Logger.Trace(this,
                        MethodBase.GetCurrentMethod(), "Copying Lifetime DB to: " + lifetimeDbPath);

                    // CreateNew fails if the file appeared since the existence check instead of
                    // overwriting it.
                    using (var exitStream = new FileStream(lifetimeDbPath, FileMode.CreateNew))
                    {
                        try
                        {
                            FetchTrackedLifetimeDatabase(exitStream);
                        }
                        catch
                        {
                            // The stream is closed before the delete so the file handle is
                            // released. The partial file is then removed so a retry's CreateNew
                            // does not hit it.
                            exitStream.Close();
                            FileOp.SafeDelete(lifetimeDbPath, true);
                            throw;
                        }

                        exitStream.Close();
                    }
                }
            }
        }

        public bool MergeFollowingInterimsIntoLifetime(string lifetimeDbPath, Func<DateTime, string> getPathForInterim)
        {
            // Returns false to report that no merge was done.
            return false; // nothing to do, lifetime merging is done through S3 synchronisation
        }

        public FileLocker CreateFileLocker(string filePath) => throw new NotSupportedException();

        /// <summary>
        /// Returns a fresh Locker whatever mode and access are asked for.
        /// </summary>
        public Stores.Databases.TrackingFile.Locker LockAndOpenTrackingFile(
            FileMode fileMode,
            FileAccess fileAccess)
            => new Stores.Databases.TrackingFile.Locker();

        public bool StopFreeSpaceDbManager(out long fileSize, out long dataInUse)
        {
            // Reports zero sizes and returns false; there is no free-space database to stop.
            fileSize = dataInUse = 0;
            return false;
        }

        public void GetFreeSpaceMetaData(out long fileSize, out long dataInUse)
        {
            fileSize = dataInUse = 0;
        }

        public void SetBlockRdfOffset(BlockSource block)
        {
            // Offset 0 for every block, since each block is its own object rather than a slot in a
            // shared file.
            block.SharedBlock.RawDataFileOffset = 0;
        }

        public IList<CorruptedBlockDetail> PerformSanityAndParanoid(
            IEnumerable<BlockDedup> blocks,
            IDedupService dedupSvc,
            Func<bool> abortCheck,
            Action<SecondaryProgressEventArgs> raiseProgressEvent,
            bool paranoid,
            long totalSanityCheckBlocks)
        {
            // with S3Backup, no blocks go through repository, so there is no such thing as SanityCheck, all checks are made by S3/container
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

        public void ArchiveAndUntrackFiles(IList<Stores.RecordBased.Record> records)
        {
            throw new NotSupportedException();
        }

        public void DeleteVmFolder()
        {
            throw new NotSupportedException();
        }

        public DateTime GetLatestMilestoneVersion(
            string customerId,
            string clusterId,
            string vmId,
            DateTime version)
        {
            throw new NotImplementedException();
        }

        public DateTime GetLatestMilestoneVersion(EntityIdentifier entity, DateTime version)
        {
            throw new NotImplementedException();
        }

        public void Unlock()
        {
            // currently nothing to do
        }

        /// <summary>
        /// Exceptions from Unlock are logged at trace level and swallowed, so disposing never
        /// throws from unlocking.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Unlock();
            }
            catch (Exception ex)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Cannot unlock", ex);
            }
        }

        #region local helpers

        /// <summary>
        /// Equal customer, cluster, VM ids and version give equal keys, which is how
        /// FetchMappingDatabase finds what PutMappingDatabase stored.
        /// </summary>
        private Record ConstructMappingRecord(DateTime version)
        {
            var entityIdentifier = new VirtualMachineIdentifier(BackupDescriptor.CustomerId,
                BackupDescriptor.ClusterId, BackupDescriptor.VmId);

            var payload = new EntityTimestampPayload(entityIdentifier, version);

            return new Record(Categories.MappingDb, payload);
        }

        /// <summary>
        /// Carries no timestamp, so each VM has a single lifetime record that every fetch and put
        /// addresses.
        /// </summary>
        private Record ConstructLifetimeRecord()
        {
            var vmIdentifier = new VirtualMachineIdentifier(BackupDescriptor.CustomerId, BackupDescriptor.ClusterId,
                BackupDescriptor.VmId);

            return new Record(Categories.LifetimeDb, new EntityPayload(vmIdentifier));
        }

        #endregion
    }
}
