/*
 * Coordinates one backup's access to a deduplication repository. Most operations are forwarded to
 * the RepositoryProvider, keyed by the backup descriptor's entity, while this class keeps the
 * per-backup state: the selected raw data file, the locks, and the checksums from earlier fetches.
 * Blocks get an offset from a DbManager that runs over a local free-space database copy in the
 * session folder, and are then written to the open raw data file. Mapping and lifetime databases
 * are copied into the session folder, and the following interims are merged into them in timestamp
 * order, with a check that each interim's previous version matches. Unlock and Dispose release the
 * file, the locks and the manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using Lannoto.Contracts.Data.Cdp;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Helpers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Deduplication.Utils;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Data;

using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Providers.Deduplication.Stores.Databases;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Base.IO;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Providers.Deduplication.Stores.RecordBased;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Data;

namespace Lannoto.Providers.Deduplication.Stores.Contexts
{
    /// <summary>
    /// Holds open file locks, an open raw data file and possibly a running free-space manager.
    /// Unlock releases them all, and Dispose calls Unlock, so an instance should be disposed when
    /// its backup session ends.
    /// </summary>
    public class RepositoryBackupContext : IRepositoryBackupContext, ILocked, IDisposable
    {
        readonly RepositoryProvider repositoryProvider;
        readonly Telemetry telemetry;

        /// <summary>
        /// Id of the raw data file chosen by SelectRawDataFile. The value 0 means none is selected
        /// yet, which LockFreeSpaceDatabase rejects. The id also names the local free-space copy
        /// and is stamped onto each written block.
        /// </summary>
        internal int SelectedRawDataFile = 0;
        RawDataFile rawDataFile;
        /// <summary>
        /// Lock on the repository free-space DB of the selected raw data file. It comes from
        /// SelectRawDataFile through an out parameter, or lazily from LockFreeSpaceDatabase. It is
        /// passed to the fetch and put calls and released in Unlock.
        /// </summary>
        FileLocker freeSpaceDbLock;
        /// <summary>
        /// Checksum returned by the last free-space fetch or put. Each put hands it back to the
        /// provider and stores the checksum that the put returns.
        /// </summary>
        internal byte[] previousFreeSpaceChecksum;

        FileLocker lifetimeFileLock;
        /// <summary>
        /// Checksum from the last lifetime fetch or put. PutLifetimeDatabase passes it to the
        /// provider and replaces it with the returned value.
        /// </summary>
        internal byte[] previousLifetimeChecksum;
        /// <summary>
        /// Set by FetchOrCreateLifetimeDatabase when the tracking file has no lifetime DB and an
        /// empty one was created locally. The next PutLifetimeDatabase passes it to the provider
        /// and then clears it, so only the first put after creation carries true.
        /// </summary>
        bool lifetimeDbIsNew;

        /// <summary>
        /// Created lazily by OpenFreeSpaceDbManager. Every free-space allocation, flush, commit and
        /// metadata read goes through its InvokeAndWait against the local copy at
        /// FreeSpaceFilePath.
        /// </summary>
        DbManager<FreeSpaceDatabase> freespaceDbManager;

        public Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.BackupDescriptor BackupDescriptor { get; private set; }

        public RepositoryBackupContext(RepositoryProvider repositoryProvider, Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.BackupDescriptor backupDescriptor, Telemetry telemetry)
        {
            this.repositoryProvider = repositoryProvider;
            this.BackupDescriptor = backupDescriptor;

            this.telemetry = telemetry;
        }

        /// <summary>
        /// Read from the provider on each access rather than cached, so it follows whatever realm
        /// the provider has selected.
        /// </summary>
        public BlockSizeParameters BlockSizeParameters
        {
            get
            {
                return repositoryProvider.SelectedRealmBlockSizeParameters;
            }
        }

        private ILogProvider Logger { get { return BackupDescriptor.Logger; } }

        public IConfigurationProvider ConfigurationProvider
        {
            get
            {
                return repositoryProvider.ConfigurationProvider;
            }
        }
        public RealmPathProvider SelectedRealmPathProvider
        {
            get
            {
                return repositoryProvider.SelectedRealmPathProvider;
            }
        }

        /// <summary>
        /// Every local working copy used here (free-space, mapping, partial mapping and lifetime)
        /// is placed in the backup descriptor's session folder.
        /// </summary>
        public string TempFolder
        {
            get
            {
                return BackupDescriptor.SessionFolder;
            }
        }

        public TrackingFile TrackingFile
        {
            get
            {
                return repositoryProvider.TrackingFile;
            }
        }

        /// <summary>
        /// Stamps the selected file id on the shared block before writing, so the block's record
        /// points at the file that holds its bytes. The offset is set separately by
        /// SetBlockRdfOffset. SelectRawDataFile must have run first, because rawDataFile is null
        /// until then. The method always returns true, and failures surface as exceptions.
        /// </summary>
        public bool WriteBlock(BlockSource block)
        {
            block.SharedBlock.RawDataFileId = SelectedRawDataFile;
            rawDataFile.WriteBlock(block);
            return true;
        }

        public void CheckBlock(BlockShared block)
        {
            rawDataFile.CheckBlockHeader(block);
        }

        /// <summary>
        /// The provider picks a raw data file for estimatedSizeRequired bytes and returns a lock on
        /// that file's free-space DB. The chosen file is then opened for backup, with firstBackup
        /// passed through.
        /// </summary>
        public void SelectRawDataFile(bool firstBackup, long estimatedSizeRequired)
        {
            var rdfIdx = repositoryProvider.SelectRawDataFile(out freeSpaceDbLock, estimatedSizeRequired, this.telemetry);
            SelectedRawDataFile = rdfIdx;

            rawDataFile = new RawDataFile(repositoryProvider.SelectedRealmPathProvider, SelectedRawDataFile, Logger);
            rawDataFile.OpenForBackup(firstBackup, this.ConfigurationProvider);
        }

        public void FlushRawDataFile()
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Flushing RDF ");
            // The null-conditional makes this a no-op before any file is selected or after Unlock
            // has released it.
            rawDataFile?.Flush();
        }

        public string FreeSpaceFilePath
        {
            get
            {
                // Depends on SelectedRawDataFile, so the path only names the right file after
                // SelectRawDataFile has run.
                return Paths.Combine(TempFolder, RealmPathProvider.GetFreeSpaceDbUncompressedFilename(SelectedRawDataFile));
            }
        }

        /// <summary>
        /// Creates a lock only when none is held. A lock already handed back by SelectRawDataFile
        /// is reused as is. Here the lock is taken with a 0 timeout, whereas the lifetime lock uses
        /// DedupFileLockShortTimeout.
        /// </summary>
        public void LockFreeSpaceDatabase()
        {
            if (SelectedRawDataFile <= 0)
                throw new InvalidOperationException("RDF not selected");
            if (freeSpaceDbLock == null)
            {
                freeSpaceDbLock = repositoryProvider.CreateFileLocker(repositoryProvider.SelectedRealmPathProvider.GetFreeSpaceDbPath(SelectedRawDataFile), true);
                freeSpaceDbLock.LockAllowSharedRead(0, FileAccess.ReadWrite);
            }
        }

        public void FetchFreeSpaceDatabase()
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Copying FreeSpace DB to: " + FreeSpaceFilePath);
            // FileMode.CreateNew throws if a local copy already exists at FreeSpaceFilePath, so a
            // second fetch into the same session folder fails instead of overwriting local
            // changes.
            using (FileStream fsOut = new FileStream(FreeSpaceFilePath, FileMode.CreateNew))
            {
                this.previousFreeSpaceChecksum = repositoryProvider.FetchFreeSpaceDatabase(SelectedRawDataFile, fsOut, freeSpaceDbLock, telemetry);
                fsOut.Close();
            }
        }

        /// <summary>
        /// Uploads the local copy together with the size figures. Those figures come from
        /// StopFreeSpaceDbManager or GetFreeSpaceMetaData, which flush and commit the local DB
        /// before reporting them. The stored checksum is exchanged for the one the put returns.
        /// </summary>
        public void PutFreeSpaceDatabase(long fileSize, long dataInUse)
        {
            using (FileStream fsZip = new FileStream(FreeSpaceFilePath, FileMode.Open))
            {
                this.previousFreeSpaceChecksum = repositoryProvider.PutFreeSpaceDatabase(SelectedRawDataFile, fsZip, fileSize, dataInUse, freeSpaceDbLock, this.previousFreeSpaceChecksum, false, telemetry);
                fsZip.Close();
            }
        }


        /// <summary>
        /// Looks up the tracked full or partial mapping DB for the entity at this version. A full
        /// DB is copied straight to destPath. A partial one is written to a separate partial-named
        /// temp file and only then moved to destPath, so destPath exists only after the download
        /// finishes. When destPath is omitted, the uncompressed mapping name for the version inside
        /// the session folder is used. IsPartial in the result is true only on the partial branch.
        /// </summary>
        public MappingType FetchMappingDatabase(DateTime version, string destPath = null)
        {
            // returns whether it's partial or not



            bool isPartial = false;


            if (destPath == null)
            {
                destPath = Paths.Combine(TempFolder, RealmPathProvider.GetMapDbUncompressedFilename(version));
            }

            var record = TrackingFile.FindTrackedMappingDbOrPartialMappingDb(this.BackupDescriptor.Entity, version);

            // Neither a full nor a partial mapping DB is tracked for this entity and version. The
            // message is an error code rather than prose.
            if (record == null)
                throw new Exception("ALTERR_DEDUP_PARTIALMAPPING_001");

            if (record.Category == Categories.MappingDb)
            {
                // just copy the mapping db to the temp folder
                using (var fsOut = new CompatibleFileStream(destPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, FileOp.FileAttrib.Compressed, this.Logger))
                {
                    repositoryProvider.FetchMappingDatabase(this.BackupDescriptor.Entity, version, fsOut, telemetry);
                    fsOut.Close();
                }
            }
            else
            {
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Downloading partial mapping DB");

                // fetch partial mapping db (e.g. mapping base for backup of mapping + 3 interims)
                var tempPartialMappingDbFilePath = Paths.Combine(TempFolder, RealmPathProvider.GetPartialMapDbUncompressedFilename(version));

                // CreateNew throws if a partial temp file for this version is still present in the
                // session folder.
                using (var fsOut = new CompatibleFileStream(tempPartialMappingDbFilePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, FileOp.FileAttrib.Compressed, this.Logger))
                {

                    this.FetchPartialMappingDatabase(version, fsOut);
                    fsOut.Close();
                }

                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Renaming " + tempPartialMappingDbFilePath + " to " + destPath);
                FileOp.SafeMove(tempPartialMappingDbFilePath, destPath, false);
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Mapping file ready");
                isPartial = true;
            }


            return new MappingType() { DestinationPath = destPath, IsPartial = isPartial };
        }

        /// <summary>
        /// Merges ExtrasLifetime.ldf with mapping
        /// </summary>
        /// <param name="workingMappingPath">mapping db local path</param>
        public void UpdateMappingFromLifetime(string workingMappingPath)
        {
            // The lifetime DB is locked, and fetched or created, before the MappingDatabase is
            // built, because that database is given the lifetime path alongside the mapping path.
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Downloading lifetime");
            string lifetimeDbPath = Paths.Combine(TempFolder, RealmPathProvider.LifetimeDbUncompressedFilename);
            FetchOrCreateLifetimeDatabase(lifetimeDbPath);

            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Resolving mapping DB");
            // Only Open is called before disposal. No other call is made on the mapping database
            // here.
            using (var mappingDb = new MappingDatabase(workingMappingPath, lifetimeDbPath, Logger))
            {
                mappingDb.Open(FileMode.Open);
            }
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Mapping file ready");
        }

        public byte[] FetchPartialMappingDatabase(DateTime version, Stream outStream)
        {
            return repositoryProvider.FetchPartialMappingDatabase(this.BackupDescriptor.Entity, version, outStream, telemetry);
        }

        public void PutMappingDatabase(Stream source)
        {
            repositoryProvider.PutMappingDatabase(this.BackupDescriptor.Entity, BackupDescriptor.BackupTimestamp, source, telemetry);
        }

        /// <summary>
        /// Merges one or more following interims into mapping DB.
        /// Throws if an interim in the chain doesn't line up with the previously merged version.
        /// Otherwise downloads interims and merges them into the mapping DB
        /// </summary>
        /// <param name="mappingDbPath">mapping file, has version number in name</param>
        /// <returns>filename of renamed mapping file after merging</returns>
        public string MergeFollowingInterimsIntoMapping(string mappingDbPath, Func<DateTime, string> getPathForMapping, Func<DateTime, string> getPathForInterim, DateTime? mergeUptoVersion = null)
        {
            // With no upper bound, every later interim qualifies. DateTime.MaxValue is marked as
            // UTC so the comparison has a definite kind.
            if (!mergeUptoVersion.HasValue) mergeUptoVersion = DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc);

            DateTime mappingDate, lastMergedInterimVersion;

            using (var mappingDatabase = new MappingDatabase(mappingDbPath, this.Logger))
            {
                mappingDatabase.Open(FileMode.Open);

                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Checking if there are interims to merge to the mapping DB");

                // The mapping's stored backup version starts the chain: the first interim merged
                // must name it as its previous version.
                mappingDate = mappingDatabase.GetBackupVersion();

                lastMergedInterimVersion = mappingDate;

                // Keeps interim and restricted-delta records that are strictly after the mapping
                // version and at or before the limit, and that belong to this customer, cluster
                // and VM, compared case-insensitively. Because && short-circuits, the payload cast
                // only runs on records of those two categories.
                var filteredInterims = this.TrackingFile.ReadAll().Where(rec => (rec.Category == Categories.InterimMappingDb || rec.Category == Categories.RestrictedDelta)
                    && ((Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdTimestampPayload)rec.Payload).Timestamp > mappingDate
                    && ((Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdTimestampPayload)rec.Payload).Timestamp <= mergeUptoVersion
                    && string.Equals(((Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdTimestampPayload)rec.Payload).CustomerId, this.BackupDescriptor.CustomerId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(((Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdTimestampPayload)rec.Payload).ClusterId, this.BackupDescriptor.ClusterId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(((Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdTimestampPayload)rec.Payload).VmId, this.BackupDescriptor.VmId, StringComparison.OrdinalIgnoreCase));

                // Ordering by timestamp lets each interim build on the one before. Example:
                // mapping at T0 with interims T1 (previous T0) and T2 (previous T1) merge as T1
                // then T2, and the mapping ends at version T2.
                var orderedInterims = filteredInterims.OrderBy(payload => ((Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdTimestampPayload)payload.Payload).Timestamp);

                uint mergedInterims = 0;

                foreach (var tip in orderedInterims)
                {
                    var entityTimestampPayload = (Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdTimestampPayload)tip.Payload;
                    this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Merging interim: " + entityTimestampPayload);
                    var interimDbPath = getPathForInterim(entityTimestampPayload.Timestamp);

                    // A file already present at the interim path is reused without downloading,
                    // for example one fetched earlier in the same session.
                    if (FileOp.Exists(interimDbPath))
                    {
                        this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Interim already downloaded: " + interimDbPath);
                    }
                    else
                    {
                        this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Fetching interim to: " + interimDbPath);

                        // Regular interims and restricted deltas come from different provider
                        // fetches. FileMode.Create overwrites any leftover, and no telemetry is
                        // passed.
                        using (var fsInterimDb = new CompatibleFileStream(interimDbPath, FileMode.Create, FileAccess.Write, FileShare.None, FileOp.FileAttrib.Compressed | FileOp.FileAttrib.TemporaryFile, this.Logger))
                        {
                            if (tip.Category == Categories.InterimMappingDb)
                            {
                                this.repositoryProvider.FetchInterimDatabase(entityTimestampPayload.Entity, entityTimestampPayload.Timestamp, fsInterimDb, null);
                            }
                            else
                            {
                                this.repositoryProvider.FetchPartialInterimDatabase(entityTimestampPayload.Entity, entityTimestampPayload.Timestamp, fsInterimDb, null);
                            }
                            fsInterimDb.Close();
                        }
                    }

                    using (var interimDatabase = new InterimDatabase(interimDbPath, this.Logger))
                    {
                        interimDatabase.Open(FileMode.Open);

                        // Continuity check: the interim's PrevVersionUtc must equal the last
                        // merged version, which starts as the mapping version. A gap, or a null
                        // previous version (the boxed null never equals a DateTime), throws
                        // InterimVersionMismatch before this interim is merged, and
                        // SetBackupVersion is not reached.
                        if (!object.Equals(lastMergedInterimVersion, interimDatabase.PrevVersionUtc))
                        {
                            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "ERROR: Previous version is " + lastMergedInterimVersion.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK") + " while interim has previous version " + interimDatabase.PrevVersionUtc?.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK"));
                            throw new DedupException(DedupException.Codes.InterimVersionMismatch);
                        }

                        // Group size and boundary checking come from configuration. The boundary
                        // check is on unless MergeInterimsSuppressCheckValidBoundaries is set.
                        mappingDatabase.MergeInterimDatabase(interimDatabase, this.ConfigurationProvider.MergeInterimsMaxGroupSize, !this.ConfigurationProvider.MergeInterimsSuppressCheckValidBoundaries);
                    }

                    // Restricted-delta files are deleted once merged. Regular interim files are
                    // left at their path, where a later merge can find them and skip the download.
                    if (tip.Category == Categories.RestrictedDelta)
                    {
                        this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Deleting partial interim " + interimDbPath + " ");
                        FileOp.SafeDelete(interimDbPath);
                    }

                    lastMergedInterimVersion = entityTimestampPayload.Timestamp;
                    mergedInterims++;
                }

                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Merged {0} interims", mergedInterims));

                // Writes the newest merged timestamp into the mapping. When nothing merged, the
                // mapping's own version is written back unchanged.
                mappingDatabase.SetBackupVersion(lastMergedInterimVersion);
            }

            // this is the updated mapping db
            var finalMappingDbPath = getPathForMapping(lastMergedInterimVersion);

            if (!string.Equals(mappingDbPath, finalMappingDbPath, StringComparison.OrdinalIgnoreCase))
            {
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Renaming mapping file\r\n\tFrom: " + mappingDbPath + "\r\n\t  To: " + finalMappingDbPath);
                FileOp.SafeMove(mappingDbPath, finalMappingDbPath, false);
            }

            return finalMappingDbPath;
        }

        public void PutInterimDatabase(Stream source)
        {
            repositoryProvider.PutInterimDatabase(this.BackupDescriptor.Entity, BackupDescriptor.BackupTimestamp, source, telemetry);
        }

        /// <summary>
        /// Idempotent: a held lock is kept and reused until Unlock. Unlike the free-space lock, it
        /// waits up to DedupFileLockShortTimeout.
        /// </summary>
        public void LockLifetimeDatabase()
        {
            if (lifetimeFileLock == null)
            {
                lifetimeFileLock = CreateFileLocker(repositoryProvider.SelectedRealmPathProvider.GetLifetimeDbPath(this.BackupDescriptor.Entity));
                lifetimeFileLock.LockAllowSharedRead(repositoryProvider.ConfigurationProvider.DedupFileLockShortTimeout, FileAccess.ReadWrite);
            }
        }

        /// <summary>
        /// Passes the lifetime lock to the provider, so LockLifetimeDatabase should have run first.
        /// A null checksum from the provider is reported as NoLifetimeDb with the repository path
        /// of the lifetime DB.
        /// </summary>
        public void FetchTrackedLifetimeDatabase(Stream outStream)
        {
            this.previousLifetimeChecksum = repositoryProvider.FetchTrackedLifetimeDatabase(this.BackupDescriptor.Entity, outStream, lifetimeFileLock, telemetry);
            if (this.previousLifetimeChecksum == null)
            {
                throw new DedupException(DedupException.Codes.NoLifetimeDb, SelectedRealmPathProvider.GetLifetimeDbPath(this.BackupDescriptor.Entity));
            }
        }

        public void PutLifetimeDatabase(Stream source)
        {
            // The new-flag is sent only with the first put after local creation, then cleared, so
            // later puts in the session treat the DB as existing.
            this.previousLifetimeChecksum = repositoryProvider.PutLifetimeDatabase(this.BackupDescriptor.Entity, source, lifetimeDbIsNew, lifetimeFileLock, previousLifetimeChecksum, telemetry);
            lifetimeDbIsNew = false;
        }

        /// <summary>
        /// Always takes the lifetime lock first, then returns without changes if a local copy
        /// already exists at the path. Otherwise, when the tracking file has no lifetime DB for the
        /// entity, an empty one is created and flagged new. If one is tracked, it is downloaded
        /// instead.
        /// </summary>
        public void FetchOrCreateLifetimeDatabase(string lifetimeDbPath)
        {
            LockLifetimeDatabase();
            if (!FileOp.Exists(lifetimeDbPath))
            {
                lifetimeDbIsNew = (TrackingFile.FindTrackedLifetimeDb(this.BackupDescriptor.Entity)) == null;

                if (lifetimeDbIsNew)
                {

                    this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Create Lifetime DB at: " + lifetimeDbPath);
                    FileOp.SafeDelete(lifetimeDbPath, true);
                    using (var db = new LifetimeDatabase(lifetimeDbPath, this.Logger))
                        db.Open(FileMode.CreateNew);
                }
                else
                {
                    this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Copying Lifetime DB to: " + lifetimeDbPath);
                    using (FileStream fsOut = new FileStream(lifetimeDbPath, FileMode.CreateNew))
                    {
                        // Any fetch failure closes the stream and removes the half-written file
                        // before rethrowing, so a later call does not find and reuse a truncated
                        // copy.
                        try
                        {
                            this.FetchTrackedLifetimeDatabase(fsOut);
                        }
                        catch
                        {
                            fsOut.Close();
                            FileOp.SafeDelete(lifetimeDbPath, true);
                            throw;
                        }

                        fsOut.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when at least one interim merged. Unlike the mapping merge, this only
        /// takes InterimMappingDb records, matches by payload entity equality, has no upper version
        /// bound, never deletes interim files, and writes no new version back here.
        /// </summary>
        public bool MergeFollowingInterimsIntoLifetime(string lifetimeDbPath, Func<DateTime, string> getPathForInterim)
        {
            using (var lifetimeDatabase = new LifetimeDatabase(lifetimeDbPath, this.Logger))
            {
                lifetimeDatabase.Open(FileMode.Open);

                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Checking if there are interims to merge to the Lifetime DB");
                var lifetimeDate = lifetimeDatabase.LastBackupVersionUtc;

                // The lifetime DB's last backup version is where the interim chain starts. Without
                // it, nothing can be checked for continuity, so the else branch merges nothing.
                if (lifetimeDate != null)
                {
                    this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "LastBackupVersionUtc: " + lifetimeDate.Value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK"));

                    var orderedInterims = this.TrackingFile.ReadAll()
                        .Where(rec => rec.Category == Categories.InterimMappingDb).Select(rec => (Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdTimestampPayload)rec.Payload)
                        .Where(payload => payload.Timestamp > lifetimeDate.Value && payload.Entity.Equals(this.BackupDescriptor.Entity))
                        .OrderBy(payload => payload.Timestamp);

                    DateTime lastMergedInterimVersion = lifetimeDate.Value;
                    uint mergedInterims = 0;
                    foreach (var interim in orderedInterims)
                    {
                        this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Merging interim: " + interim);
                        var interimDbPath = getPathForInterim(interim.Timestamp);

                        if (FileOp.Exists(interimDbPath))
                        {
                            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Interim already downloaded: " + interimDbPath);
                        }
                        else
                        {
                            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Fetching interim to: " + interimDbPath);

                            using (var fsInterimDb = new CompatibleFileStream(interimDbPath, FileMode.Create, FileAccess.Write, FileShare.None, FileOp.FileAttrib.Compressed | FileOp.FileAttrib.TemporaryFile, this.Logger))
                            {
                                this.repositoryProvider.FetchInterimDatabase(interim.Entity, interim.Timestamp, fsInterimDb, null);
                                fsInterimDb.Close();
                            }
                        }

                        using (var interimDatabase = new InterimDatabase(interimDbPath, this.Logger))
                        {
                            interimDatabase.Open(FileMode.Open);

                            // Same continuity rule as the mapping merge: each interim's previous
                            // version must equal the last one merged, starting from
                            // LastBackupVersionUtc, or InterimVersionMismatch is thrown.
                            if (!object.Equals(lastMergedInterimVersion, interimDatabase.PrevVersionUtc))
                            {
                                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "ERROR: Previous version is " + lastMergedInterimVersion.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK") + " while interim has previous version " + interimDatabase.PrevVersionUtc?.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK"));
                                throw new DedupException(DedupException.Codes.InterimVersionMismatch);
                            }

                            lifetimeDatabase.MergeInterimDatabase(interimDatabase);
                        }

                        lastMergedInterimVersion = interim.Timestamp;
                        mergedInterims++;
                    }
                    this.Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Merged {0} interims", mergedInterims));

                    return mergedInterims != 0;
                }
                else
                {
                    // With no version set, a backup that is a milestone is accepted and merges
                    // nothing, while a backup of any other CDP type throws. Operations that are
                    // not backups fall through and return false.
                    if (this.BackupDescriptor.OperationType == Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType.Backup)
                    {
                        if (this.BackupDescriptor.CdpBackupType == Lannoto.Store.Contracts.CdpBackupType.Milestone)
                        {
                            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "LastBackupVersionUtc is not set, ignoring as this is a milestone");
                        }
                        else
                            throw new NotSupportedException("Lifetime DB does not have backup time and this is an interim");
                    }

                    return false;
                }
            }
        }

        public FileLocker CreateFileLocker(string filePath)
        {
            return repositoryProvider.CreateFileLocker(filePath, true);
        }

        public TrackingFile.Locker LockAndOpenTrackingFile(FileMode fileMode, FileAccess fileAccess)
        {
            return repositoryProvider.LockAndOpenTrackingFile(fileMode, fileAccess);
        }

        /// <summary>
        /// Starts the free-space manager on first use, then allocates TreatedLength bytes through
        /// it and stores the returned offset on the shared block. The call waits no longer than the
        /// block's processing deadline.
        /// </summary>
        public void SetBlockRdfOffset(BlockSource block)
        {
            OpenFreeSpaceDbManager();

            block.SharedBlock.RawDataFileOffset = freespaceDbManager.InvokeAndWait((db) =>
            {
                return db.Allocate(block.TreatedLength);
            }, block.ProcessingDeadline);
        }

        /// <summary>
        /// Checks each block header in the given order, keeping one raw data file and its lock open
        /// and reopening both only when the file id changes. Blocks grouped by file therefore open
        /// each file once. Header failures are collected and returned rather than thrown; only
        /// aborts and temporary disk errors end the walk early. The paranoid flag affects only the
        /// trace message in this method.
        /// </summary>
        public IList<CorruptedBlockDetail> PerformSanityAndParanoid(IEnumerable<Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.BlockDedup> blocks, IDedupService dedupSvc, Func<bool> abortCheck, Action<SecondaryProgressEventArgs> raiseProgressEvent, bool paranoid, long totalSanityCheckBlocks)
        {
            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Performing sanity checks. Mode: " + (paranoid ? "paranoid" : "normal")));

            int lastOpenRdf = -1;
            RawDataFile rdf = null;
            FileLocker rdfLocker = null;
            long processed = 0;
            var corruptedBlocks = new List<CorruptedBlockDetail>();

            try
            {
                var lastProgressReportDate = DateTime.UtcNow;

                foreach (Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.BlockDedup blockDedup in blocks)
                {
                    // Checked before every block, so an abort takes effect within one block and
                    // the finally still releases the open file and lock.
                    if (abortCheck())
                        throw new InvalidOperationException("Abort has been called");

                    if (lastOpenRdf != blockDedup.RawDataFileId)
                    {
                        if (rdf != null)
                        {
                            rdf.Dispose();
                            rdf = null;
                        }
                        if (rdfLocker != null)
                        {
                            rdfLocker.Dispose();
                            rdfLocker = null;
                        }
                        lastOpenRdf = blockDedup.RawDataFileId;

                        // The lock is taken on the free-space DB path of the block's file, with
                        // read access and a share mode that also allows others to write.
                        rdfLocker = CreateFileLocker(this.SelectedRealmPathProvider.GetFreeSpaceDbPath(lastOpenRdf));

                        rdfLocker.LockAllowSharedReadWrite(this.ConfigurationProvider.DedupFileLockShortTimeout, FileAccess.Read);

                        rdf = new RawDataFile(this.SelectedRealmPathProvider, lastOpenRdf, this.Logger);
                        rdf.OpenForRestore();
                    }
                    // A fresh BlockShared is built from the dedup record's fields. This copy is
                    // what gets checked and, for unchecked blocks, tracked.
                    BlockShared block = new BlockShared() { PlaintextChecksum = blockDedup.PlaintextChecksum, RawDataFileId = blockDedup.RawDataFileId, RawDataFileOffset = blockDedup.RawDataFileOffset, PlaintextLength = blockDedup.PlaintextLength, SanityCheckCount = blockDedup.SanityCheckCount };

                    try
                    {
                        rdf.CheckBlockHeader(block);
                    }
                    catch (Exception ex)
                    {
                        // Exceptions matching the temporary disk error list stop the whole check.
                        // Any other exception marks just this block as corrupted, and the walk
                        // continues.
                        if (OperationHelpers.FindWinError(ex, OperationHelpers.DiskTempErrors) != null)
                        {
                            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Stopping operation due to temporary disk error", ex);
                            throw;
                        }

                        corruptedBlocks.Add(new CorruptedBlockDetail()
                        {
                            Block = block,
                            Error = ex
                        });
                    }

                    // Blocks never checked before get their count raised and are tracked, so the
                    // next run knows they have been checked.
                    if (blockDedup.SanityCheckCount == Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.BlockDedup.SanityCheckStatus.NotChecked)
                    {
                        blockDedup.SanityCheckCount++;
                        dedupSvc.TrackBlock(block);
                    }

                    processed++;
                    
                    // The due time starts at now, so the first block reports at once. Later
                    // reports come at most once a minute. Example: 10,000 blocks over 90 seconds
                    // give a report at block 1 and one at the first block after the one-minute
                    // mark.
                    if(DateTime.UtcNow >= lastProgressReportDate)
                    {
                        raiseProgressEvent(new SecondaryProgressEventArgs(SecondaryProgressEventArgs.OperationType.Integrity, processed, totalSanityCheckBlocks));
                        lastProgressReportDate = DateTime.UtcNow + TimeSpan.FromMinutes(1);
                    }
                }
            }
            finally
            {
                // Runs on abort and on rethrown disk errors too, so the last opened file and lock
                // are always released.
                if (rdf != null) rdf.Dispose();
                if (rdfLocker != null) rdfLocker.Dispose();
            }

            this.Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Finished sanity checks ({0} blocks, {1} failures)", processed, corruptedBlocks.Count));

            return corruptedBlocks;
        }

        public LastSuccessfulBackupInfo FetchLastSuccessfulBackupInfo()
        {
            return repositoryProvider.FetchLastSuccessfulBackupInfo(BackupDescriptor.Entity);
        }

        public void PutLastSuccessfulBackupInfo(LastSuccessfulBackupInfo lastSuccessfulBackupInfo)
        {
            repositoryProvider.PutLastSuccessfulBackupInfo(BackupDescriptor.Entity, lastSuccessfulBackupInfo);
        }

        public void DeleteLastSuccessfulBackupInfo()
        {
            repositoryProvider.DeleteLastSuccessfulBackupInfo(BackupDescriptor.Entity);
        }

        /// <summary>
        /// Returns true only when this call started the manager. If no local copy exists, an empty
        /// free-space DB is created first. The manager then starts with BufferDegreeOfParallelism,
        /// and its init opens the file and begins a transaction, which CommitFreeSpaceDb later
        /// commits.
        /// </summary>
        bool OpenFreeSpaceDbManager()
        {
            if (freespaceDbManager == null)
                freespaceDbManager = new DbManager<FreeSpaceDatabase>();

            if (!freespaceDbManager.IsStarted)
            {
                if (!FileOp.Exists(FreeSpaceFilePath))
                {
                    using (var db = new FreeSpaceDatabase(FreeSpaceFilePath, Logger))
                        db.Open(FileMode.OpenOrCreate);
                }

                freespaceDbManager.Start("FreeSpaceDB", FreeSpaceFilePath, ConfigurationProvider.BufferDegreeOfParallelism, Logger, db =>
                {
                    db.Open(FileMode.Open);
                    db.BeginTransaction();
                    return;
                }, ConfigurationProvider.DedupDbQueryTimeout);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns false with zero sizes when the manager is not running. Otherwise the steps run
        /// in order: the raw data file is flushed, then the DB is flushed and committed, and its
        /// metadata is read (Item1 is file size, Item2 is data in use) before the manager stops.
        /// </summary>
        public bool StopFreeSpaceDbManager(out long fileSize, out long dataInUse)
        {
            if (!freespaceDbManager.IsStarted)
            {
                fileSize = 0;
                dataInUse = 0;
                return false;
            }

            FlushRawDataFile();

            // A single deadline covers every step that follows, so slow flushes leave less time
            // for commit, metadata and stop.
            Deadline dl = ConfigurationProvider.DedupDbCloseTimeout;

            freespaceDbManager.InvokeAndWait(db =>
            {
                db.Flush();
            }, dl);

            CommitFreeSpaceDb(dl);

            var metaData = freespaceDbManager.InvokeAndWait(db =>
            {
                return db.GetMetadata();
            }, dl);

            fileSize = metaData.Item1;
            dataInUse = metaData.Item2;

            freespaceDbManager.Stop(dl);

            return true;
        }

        /// <summary>
        /// Starts the manager if needed only to stop it again. The reported sizes therefore come
        /// from a flushed and committed DB, and the manager is left stopped.
        /// </summary>
        public void GetFreeSpaceMetaData(out long fileSize, out long dataInUse)
        {
            OpenFreeSpaceDbManager();

            this.StopFreeSpaceDbManager(out fileSize, out dataInUse);
        }

        /// <summary>
        /// failIfNoTransaction is passed straight to the DB commit. The caller in this class uses
        /// the default of true.
        /// </summary>
        void CommitFreeSpaceDb(Deadline deadline, bool failIfNoTransaction = true)
        {
            freespaceDbManager.InvokeAndWait(db =>
            {
                db.CommitTransaction(failIfNoTransaction);
            }, deadline);

        }

        public void ArchiveAndUntrackFiles(IList<Record> records)
        {
            repositoryProvider.ArchiveAndUntrackFiles(records);
        }

        public void DeleteVmFolder()
        {
            // Deletes the entity folder in whatever realm the provider currently has selected.
            this.repositoryProvider.DeleteEntityFolder(this.repositoryProvider.SelectedRealmId, this.BackupDescriptor.Entity);
        }

        public DateTime GetLatestMilestoneVersion(string customerId, string clusterId, string vmId, DateTime version)
        {
            return this.TrackingFile.GetLatestMilestoneVersion(customerId, clusterId, vmId, version);
        }

        public DateTime GetLatestMilestoneVersion(EntityIdentifier entity, DateTime version)
        {
            return this.TrackingFile.GetLatestMilestoneVersion(entity, version);
        }

        #region IDisposable Support

        /// <summary>
        /// Releases in order: flush and close the raw data file, unlock the free-space lock, unlock
        /// the lifetime lock, then stop the manager with the close timeout. Only a failed stop is
        /// caught and logged, so earlier steps can throw. Released fields are nulled so a repeated
        /// call skips them, but the manager is kept and its Stop is called again.
        /// </summary>
        public void Unlock()
        {
            if (rawDataFile != null)
            {
                FlushRawDataFile();
                rawDataFile.Dispose();
                rawDataFile = null;
            }

            if (freeSpaceDbLock != null)
            {
                freeSpaceDbLock.Unlock();
                freeSpaceDbLock = null;
            }

            if (lifetimeFileLock != null)
            {
                lifetimeFileLock.Unlock();
                lifetimeFileLock = null;
            }

            try
            {
                freespaceDbManager?.Stop(this.ConfigurationProvider.DedupDbCloseTimeout);
            }
            catch (Exception ex)
            {
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed to stop current freespaceDbManager", ex);
            }
        }

        /// <summary>
        /// Exceptions from Unlock are logged instead of rethrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                this.Unlock();
            }
            catch (Exception ex)
            {
                this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Cannot unlock", ex);
            }
        }

        #endregion
    }
}
