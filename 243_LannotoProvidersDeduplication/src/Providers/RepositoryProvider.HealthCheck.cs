/*
 * Runs health checks and archive moves for the repository provider's realms. The VM, entity and
 * realm checks pick tracking records and check each one's files without locking the tracking file.
 * Only when some of them fail is the tracking file locked, reloaded and the failed records that
 * still exist checked again, this time letting exceptions through. File-system records can also
 * have their file checksum compared with the checksum kept in the file's lock. The restore check
 * runs wholly under the tracking lock, and the archive methods move files or folders under an
 * archive folder, keeping their path relative to the repository base.
 */
using Lannoto.Base.Collections;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.String;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Deduplication;
using Lannoto.Providers.Deduplication.Errors;
using Lannoto.Providers.Deduplication.Stores.Databases;
using Lannoto.Providers.Deduplication.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Lannoto.Providers.Deduplication.Stores.RecordBased;

namespace Lannoto.Providers.Deduplication.Providers
{
    public partial class RepositoryProvider
    {
        /// <summary>
        /// A record with no file path is skipped. If another process already holds the file's lock,
        /// the file is skipped too, so a busy file never fails the check. Otherwise the file's
        /// computed checksum is compared byte by byte with the checksum read from its lock.
        /// </summary>
        private void VerifyFileChecksums(Record record)
        {
            var filePath = record.GetFilePath(SelectedRealmPathProvider);
            if (filePath != null)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Verifying {Paths.GetFileName(filePath)}");
                using (var fileLocker = CreateFileLocker(filePath, true))
                {
                    try
                    {
                        // A lock conflict is expected here and handled by the catch below, so the
                        // locker is told not to log it as an error.
                        fileLocker.SuppressErrorLogging = true;
                        fileLocker.LockExclusive(0, FileAccess.Read);
                    }
                    catch (LannotoIOException e) when (e.ErrorCode == LannotoIOException.Codes.AlreadyLocked)
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Skipping file that is locked by another process");
                        return;
                    }

                    var expectedChecksum = ChannelExpress.VerifyTreatedChecksum(filePath, Logger, null);
                    var lockChecksum = ReadFileLockChecksum(fileLocker);

                    if (!ByteArrayEqualityComparer.Instance.Equals(expectedChecksum, lockChecksum))
                    {
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Lock hash mismatch, for " + fileLocker.FilePath);
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "\tFile checksum: " + BitConverter.ToString(expectedChecksum));
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "\tLock checksum: " + BitConverter.ToString(lockChecksum));

                        // On a mismatch a rollback of the file is tried with the short lock
                        // timeout. Only when the rollback reports failure does the mismatch become
                        // a DedupException; a successful rollback still ends in "Verified".
                        if (!RollbackOldFile(fileLocker.FilePath, fileLocker, lockChecksum, ConfigurationProvider.DedupFileLockShortTimeout))
                        {
                            throw new DedupException(DedupException.Codes.ChecksumMismatch, fileLocker.FilePath);
                        }
                    }

                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Verified");
                }
            }
        }

        /// <summary>
        /// Records are checked in order, and the first exception stops the loop.
        /// </summary>
        private void VerifyFileChecksums(IEnumerable<Record> records)
        {
            foreach (var record in records)
            {
                VerifyFileChecksums(record);
            }
        }

        /// <summary>
        /// BlockSizes records reread the block size parameters. File-system records get checksum
        /// verification only when verifyFsDbChecksum is set, and every other record gets a file
        /// health check. Any exception is logged and then either rethrown or turned into false,
        /// depending on throwOnError.
        /// </summary>
        private bool CheckHealthAndVerifyChecksums(Record record, bool verifyFsDbChecksum, bool throwOnError)
        {
            try
            {
                if (record.Category == Categories.BlockSizes)
                {
                    ReadBlockSizeParameters(false);
                }
                else if (verifyFsDbChecksum && record.Category == Categories.FileSystem)
                {
                    VerifyFileChecksums(record);
                }
                else
                {
                    CheckFileHealth(record);
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), $"Health check attempt failed for {record}", e);
                if (throwOnError) throw;
                return false;
            }
        }

        /// <summary>
        /// Returns the records that failed. With throwOnError false the query is lazy, so each
        /// enumeration runs the checks again, which is why callers call ToArray once. With
        /// throwOnError true, ToArray runs every check right here, so they run and throw even when
        /// the caller ignores the result.
        /// </summary>
        private IEnumerable<Record> CheckHealthAndVerifyChecksums(IEnumerable<Record> records, bool verifyFsDbChecksum, bool throwOnError)
        {
            var result = from record in records where !CheckHealthAndVerifyChecksums(record, verifyFsDbChecksum, throwOnError) select record;

            if (!throwOnError)
                return result;

            return result.ToArray();
        }

        public void CheckVmHealth(string customerId, string clusterId, string vmId)
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Checking VM health for {customerId ?? "Default"} / {clusterId} / {vmId}");

            var stopwatch = new Stopwatch();
            stopwatch.Start();
            // Keeps every FileSystem record, plus VM-scoped records whose customer, cluster and VM
            // ids all match case-insensitively. VssConfig records must also have CfgId "VMW".
            // These categories must carry a VmIdPayload whose Entity is a
            // VirtualMachineIdentifier, or the casts throw. The stable OrderBy puts FileSystem
            // records first (key 0), then BackedUpItemMetadata (1), then the rest (2).
            IList<Record> records = trackingFile.ReadAll().Where(
                    rec =>
                    {
                        switch (rec.Category)
                        {
                            case Categories.FileSystem:
                                return true;
                            case Categories.VmConfig:
                            case Categories.VssConfig:
                            case Categories.VmwareVmConfig:
                            case Categories.BackedUpItemMetadata:
                            case Categories.WriterMetadata:
                            case Categories.VmSignature:
                                {
                                    var entityId = (VirtualMachineIdentifier)((Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdPayload)rec.Payload).Entity;
                                    var matched = StringComparer.OrdinalIgnoreCase.Equals(entityId.CustomerId, customerId) &&
                                                  StringComparer.OrdinalIgnoreCase.Equals(entityId.ClusterId, clusterId) &&
                                                  StringComparer.OrdinalIgnoreCase.Equals(entityId.VmId, vmId);
                                    if (matched && rec.Category == Categories.VssConfig)
                                    {
                                        matched = ((CfgIdPayload)rec.Payload).CfgId == "VMW";
                                    }

                                    return matched;
                                }
                        }

                        return false;
                    })
                .OrderBy(rec => rec.Category == Categories.FileSystem ? 0 : rec.Category == Categories.BackedUpItemMetadata ? 1 : 2)
                .ToArray();

            // The count is taken before records is replaced under the lock, so the final log shows
            // how many records the first pass checked.
            var recordsCheckedoutsideOfLock = records.Count;

            // The first pass runs without the tracking lock and never throws. ToArray runs each
            // check exactly once and keeps only the failures.
            IEnumerable<Record> checkedOutsideOfLock = CheckHealthAndVerifyChecksums(records, true, false).ToArray();
            if (checkedOutsideOfLock.Any())
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Locking tracking due to {checkedOutsideOfLock.Count()} records");
                // The tracking file is reloaded under the lock. Intersect uses Record equality to
                // keep only failed records that are still tracked, so a record removed since the
                // first pass is not checked again; duplicates are also dropped.
                using (var trackingLocker = LockAndOpenTrackingFile(FileMode.Open, FileAccess.Read))
                {
                    records = trackingLocker.UpdateAndReadAll();
                    checkedOutsideOfLock = checkedOutsideOfLock.Intersect(records);
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Re-checking {checkedOutsideOfLock.Count()} records");
                    // This second pass throws on the first failure. The exception leaves the using
                    // block, which disposes the locker, so Unlock is called explicitly only on
                    // success.
                    CheckHealthAndVerifyChecksums(checkedOutsideOfLock, true, true);
                    trackingLocker.Unlock();
                }
            }

            stopwatch.Stop();
            Logger.Trace(this, MethodBase.GetCurrentMethod(), $"VM is healthy ({recordsCheckedoutsideOfLock} records, duration: {stopwatch.Elapsed.FormatTimeSpanAsHumanReadable()})");
        }

        /// <summary>
        /// Works like CheckVmHealth, but matches the whole EntityIdentifier with Equals instead of
        /// three case-insensitive ids. It also takes BackedUpVolumeMetadata records and does not
        /// filter VssConfig by CfgId. The ordering is FileSystem (0), BackedUpVolumeMetadata (1),
        /// BackedUpItemMetadata (2), then the rest (3).
        /// </summary>
        public void CheckEntityHealth(EntityIdentifier entity)
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Checking health for entity {entity} ");

            var stopwatch = new Stopwatch();
            stopwatch.Start();
            IList<Record> records = trackingFile.ReadAll().Where(
                    rec =>
                    {
                        switch (rec.Category)
                        {
                            case Categories.FileSystem:
                                return true;
                            case Categories.VmConfig:
                            case Categories.VssConfig:
                            case Categories.VmwareVmConfig:
                            case Categories.BackedUpItemMetadata:
                            case Categories.BackedUpVolumeMetadata:
                            case Categories.WriterMetadata:
                            case Categories.VmSignature:
                                {
                                    // Every listed category is assumed to carry a VmIdPayload; any
                                    // other payload type throws InvalidCastException.
                                    var entityId = (Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdPayload)rec.Payload;
                                    return entity.Equals(entityId.Entity);
                                }

                        }

                        return false;
                    })
                .OrderBy(rec => rec.Category == Categories.FileSystem ? 0 :
                    rec.Category == Categories.BackedUpVolumeMetadata ? 1 :
                    rec.Category == Categories.BackedUpItemMetadata ? 2 : 3).ToArray();

            var recordsCheckedoutsideOfLock = records.Count;

            // Same two-pass scheme as the VM check: lock-free first pass, then a locked re-check
            // of surviving failures that throws.
            IEnumerable<Record> checkedOutsideOfLock = CheckHealthAndVerifyChecksums(records, true, false).ToArray();
            if (checkedOutsideOfLock.Any())
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Locking tracking due to {checkedOutsideOfLock.Count()} records");
                using (var trackingLocker = LockAndOpenTrackingFile(FileMode.Open, FileAccess.Read))
                {
                    records = trackingLocker.UpdateAndReadAll();
                    checkedOutsideOfLock = checkedOutsideOfLock.Intersect(records);
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Re-checking {checkedOutsideOfLock.Count()} records");
                    CheckHealthAndVerifyChecksums(checkedOutsideOfLock, true, true);
                    trackingLocker.Unlock();
                }
            }

            stopwatch.Stop();
            Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Entity is healthy ({recordsCheckedoutsideOfLock} records, duration: {stopwatch.Elapsed.FormatTimeSpanAsHumanReadable()})");
        }

        /// <summary>
        /// Builds the VM identifier from its three parts and runs the entity restore check.
        /// </summary>
        public void CheckVmHealthForRestore(string customerId, string clusterId, string vmId, DateTime timestamp) =>
            CheckEntityHealthForRestore(new VirtualMachineIdentifier(customerId, clusterId, vmId), timestamp);

        /// <summary>
        /// Unlike the other checks, this one selects and checks every record while holding the
        /// tracking lock, with no lock-free first pass. Any failure therefore throws at once.
        /// </summary>
        public void CheckEntityHealthForRestore(EntityIdentifier entity, DateTime timestamp)
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Checking VM health for {entity} / {timestamp:yyyy'-'MM'-'dd'T'HH':'mm':'ssK}");
            // DateTime equality compares ticks and ignores Kind, so this guard is the only thing
            // that stops a local time from being matched against payload timestamps.
            if (timestamp.Kind != DateTimeKind.Utc) throw new ArgumentException("timestamp must be UTC", nameof(timestamp));
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            var recordCount = 0;
            using (var trackingLocker = LockAndOpenTrackingFile(FileMode.Open, FileAccess.Read))
            {
                // Keep filter below is synchronized with GetBackupDataReferencesFromTrackingRecord
                var records = trackingLocker.UpdateAndReadAll().Where(rec =>
                {
                    // FileSystem records are always kept. Timestamped payloads must match both the
                    // entity and the exact timestamp. For a VM entity, any CfgIdPayload whose
                    // CfgId is not "VMW" is dropped; for example, a matching record at 10:00:00Z
                    // with CfgId "VMW" is kept, but the same record with another CfgId is not.
                    // Custom payloads match on the entity alone, and all other payloads are
                    // excluded.
                    if (rec.Category == Categories.FileSystem)
                    {
                        return true;
                    }

                    if (rec.Payload is EntityTimestampPayload entityTimestampPayload)
                    {
                        if (entityTimestampPayload.Entity.EntityType == EntityIdentifier.EntityTypes.VirtualMachine)
                        {
                            if (rec.Payload is CfgIdPayload recVssConfig && recVssConfig.CfgId != "VMW")
                            {
                                return false;
                            }
                        }

                        return Equals(entityTimestampPayload.Entity, entity) && entityTimestampPayload.Timestamp == timestamp;
                    }

                    if (rec.Payload is EntityCustomPayload entityCustomPayload)
                    {
                        return Equals(entityCustomPayload.Entity, entity);
                    }

                    return false;
                }).ToArray();
                recordCount = records.Length;

                // Makes sure the data-file and locked-file check runs at most once: for the first
                // record with a file path that has a VmIdPayload for a virtual machine.
                var fileSystemVerified = false;
                foreach (var record in records)
                {
                    var filePath = record.GetFilePath(SelectedRealmPathProvider);
                    if (filePath != null)
                    {
                        if (!fileSystemVerified && record.Payload is Lannoto.Providers.Deduplication.Stores.RecordBased.VmIdPayload ep && ep.Entity.EntityType == EntityIdentifier.EntityTypes.VirtualMachine)
                        {
                            // Optimized check, for speed during the restore. 

                            // VM data file and lock file are checked only.
                            var dataFilePath = record.Payload.GetFilePath(SelectedRealmPathProvider, Categories.BackupData);
                            var lockedFilePath = dataFilePath + ".locked";
                            // Only the VM's backup data file and its ".locked" counterpart are
                            // checked here, not the full contents.
                            CheckFileHealth(false, dataFilePath, lockedFilePath);
                            fileSystemVerified = true;
                        }
                        else if (record.Category == Categories.FileSystem)
                        {
                            // Full checking of the residual fs metadata.
                            var treatedFilePath = record.Payload.GetFilePath(SelectedRealmPathProvider, Categories.FileSystemTreated);
                            // A FileSystem record also has its treated file checked, on top of the
                            // record's own file checked below.
                            CheckFileHealth(treatedFilePath);
                        }

                        // Rest of the tracking records are checked always.
                        CheckFileHealth(filePath);
                        // A record whose file has the "altc" extension also has its lock file,
                        // found through the lock path provider, checked.
                        if (Paths.GetExtension(filePath) == "altc")
                        {
                            var lockPath = SelectedRealmPathProvider.FileLockerPathProvider.GetLockFilePath(filePath);
                            CheckFileHealth(false, lockPath);
                        }
                    }
                }

                // Reached only when every check passed; any exception above leaves through the
                // using block, which disposes the locker.
                trackingLocker.Unlock();
            }
            stopwatch.Stop();
            Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Entity is healthy ({recordCount} records, duration: {stopwatch.Elapsed.FormatTimeSpanAsHumanReadable()})");
        }

        /// <summary>
        /// Checks the VM's backup data file and its locked counterpart. A FileMissing error becomes
        /// a ResetException carrying a VM-file-missing detail for the selected realm; other
        /// exceptions pass through unchanged.
        /// </summary>
        public void CheckVmExists(string customerId, string clusterId, string vmId)
        {
            var vmdk = SelectedRealmPathProvider.GetBackupDataPath(customerId, clusterId, vmId);
            var vmdkLocked = SelectedRealmPathProvider.GetLockedBackupDataPath(customerId, clusterId, vmId);
            try
            {
                CheckFileHealth(false, vmdk, vmdkLocked);
            }
            catch (DedupException e) when (e.ErrorCode == DedupException.Codes.FileMissing)
            {
                // When a file is missing it means a VM was removed outside of the application. Treat the de-dup realm as unhealthy.
                throw new ResetException(
                    this,
                    ResetCorruptionDetail.CreateVmFileMissingDetail(
                        SelectedRealmId,
                        customerId, clusterId, vmId),
                    e);
            }
        }

        /// <summary>
        /// VMs are checked through their data and locked data files, and devices through their
        /// BackedUpVolumeMetadata file. Any other entity type throws NotSupportedException, which
        /// the FileMissing filter does not catch, so it is not turned into a reset.
        /// </summary>
        public void CheckEntityExists(EntityIdentifier entity)
        {
            try
            {
                switch (entity.EntityType)
                {
                    case EntityIdentifier.EntityTypes.VirtualMachine:
                        var vmdk = SelectedRealmPathProvider.GetBackupDataPath(entity);
                        var vmdkLocked = SelectedRealmPathProvider.GetLockedBackupDataPath(entity);
                        CheckFileHealth(false, vmdk, vmdkLocked);
                        break;
                    case EntityIdentifier.EntityTypes.Device:
                        var deviceLocked = entity.GetFilePath(SelectedRealmPathProvider, Categories.BackedUpVolumeMetadata);
                        CheckFileHealth(true, deviceLocked);
                        break;
                    default:
                        throw new NotSupportedException($"Entity type {entity.EntityType} is not supported");
                }
            }
            catch (DedupException e) when (e.ErrorCode == DedupException.Codes.FileMissing)
            {
                // When a file is missing it means an entity was removed outside of the application. Treat the de-dup realm as unhealthy.
                throw new ResetException(
                    this,
                    ResetCorruptionDetail.CreateEntityFileMissingDetail(
                        SelectedRealmId,
                        entity),
                    e);
            }
        }

        /// <summary>
        /// When no realm is selected (Guid.Empty), nothing is checked and the log still reports a
        /// healthy realm with 0 records.
        /// </summary>
        public void CheckRealmHealth()
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Checking realm health for {SelectedRealmId}");
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            int recordsCheckedoutsideOfLock = 0;
            if (SelectedRealmId != Guid.Empty)
            {
                // Keeps every record except VssConfig records whose CfgId is not "VMW". The
                // payload cast requires each VssConfig record to carry a CfgIdPayload.
                IList<Record> records = trackingFile.ReadAll().Where(rec => rec.Category != Categories.VssConfig || ((CfgIdPayload)rec.Payload).CfgId == "VMW").ToArray();
                recordsCheckedoutsideOfLock = records.Count;
                // verifyFsDbChecksum is false here, so FileSystem records get a plain file health
                // check instead of checksum verification.
                IEnumerable<Record> checkedOutsideOfLock = CheckHealthAndVerifyChecksums(records, false, false).ToArray();
                if (checkedOutsideOfLock.Any())
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Locking tracking due to {checkedOutsideOfLock.Count()} records");
                    using (var trackingLocker = LockAndOpenTrackingFile(FileMode.Open, FileAccess.Read))
                    {
                        records = trackingLocker.UpdateAndReadAll();
                        checkedOutsideOfLock = checkedOutsideOfLock.Intersect(records);
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Re-checking {checkedOutsideOfLock.Count()} records");
                        CheckHealthAndVerifyChecksums(checkedOutsideOfLock, false, true);
                        trackingLocker.Unlock();
                    }
                }
            }
            stopwatch.Stop();
            Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Realm is healthy ({recordsCheckedoutsideOfLock} records, duration: {stopwatch.Elapsed.FormatTimeSpanAsHumanReadable()})");
        }

        /// <summary>
        /// The file keeps its path relative to the repository base inside the archive. For example,
        /// "&lt;base&gt;\realm\a.dat" goes to "&lt;archive&gt;\realm\a.dat". A missing source file
        /// is only logged, and the move is made without overwriting, with merge set.
        /// </summary>
        public void ArchiveFile(string sourceFile, string archiveFolder)
        {
            if (FileOp.Exists(sourceFile))
            {
                if (!FolderOp.Exists(archiveFolder))
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Creating {archiveFolder}");
                    FolderOp.Create(archiveFolder);
                }

                var relativePath = Paths.MakeRelative(sourceFile, RepoPathProvider.BasePath);
                var archivePath = Paths.Combine(archiveFolder, relativePath);
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Moving\r\n\tFrom " + sourceFile + "\r\n\t  To " + archivePath);
                FileOp.SafeMove(sourceFile, archivePath, overwrite: false, merge: true);
            }
            else
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"'{sourceFile}' not found");
            }
        }

        /// <summary>
        /// Archives the file, then each companion file named by appending a suffix. For example,
        /// the suffix ".locked" also moves "a.dat.locked". A null suffix array is ignored, and a
        /// missing companion is only logged.
        /// </summary>
        public void ArchiveFile(string sourceFile, string archiveFolder, params string[] extraSuffixes)
        {
            ArchiveFile(sourceFile, archiveFolder);
            if (extraSuffixes != null)
            {
                foreach (var extraSuffix in extraSuffixes)
                {
                    ArchiveFile(sourceFile + extraSuffix, archiveFolder);
                }
            }
        }

        /// <summary>
        /// If the source folder is missing, only the opening log line is written. Otherwise the
        /// archive folder is created and the folder is moved to the same relative path beneath it,
        /// without overwriting and with merge set.
        /// </summary>
        public void ArchiveFolder(string sourceFolder, string archiveFolder)
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Archiving from '{sourceFolder}' to '{archiveFolder}'");

            if (FolderOp.Exists(sourceFolder))
            {
                FolderOp.Create(archiveFolder);
                var relativePath = Paths.MakeRelative(sourceFolder, RepoPathProvider.BasePath);
                var archivePath = Paths.Combine(archiveFolder, relativePath);
                Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Moving '{sourceFolder}' to '{archivePath}'");
                FileOp.SafeMove(sourceFolder, archivePath, overwrite: false, merge: true);
            }
        }

        public void ArchiveRealmFolder()
        {
            // Archives the currently selected realm.
            ArchiveRealmFolder(SelectedRealmId);
        }

        /// <summary>
        /// Moves the realm's folder into a new folder of the archive (trash) folder.
        /// </summary>
        public void ArchiveRealmFolder(Guid realmId)
        {
            // Each call asks for a fresh unique archive folder, and the realm folder's path
            // relative to the base is kept inside it.
            ArchiveFolder(RepoPathProvider.GetRealmFolder(realmId), RepoPathProvider.GetUniqueArchiveFolder());
        }

        /// <summary>
        /// Deletes the realm folder outright, with no archive copy and no existence check here.
        /// </summary>
        public void DeleteRealmFolder(Guid realmId) =>
            FolderOp.Delete(RepoPathProvider.GetRealmFolder(realmId));
    }
}
