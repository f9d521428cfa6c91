/*
 * Picks the realm ID a backup writes into. It works from the descriptor's selector template, an
 * optional per-entity file that can pin a dedup set, and realm files at the backup location. If an
 * entity file exists, the call is not a first backup and bloat is never checked. Otherwise a
 * bloated realm makes the public SelectRealm step to the next dedup set. Each attempt hashes the
 * selector and opens the realm's hash file under a short read lock, or creates it under a write
 * lock when allowed. Lock-service failures are retried until the deadline. Opening verifies the
 * realm and then consolidates or recreates its side files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lannoto.Common.Core;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.Serialization;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Contracts.Resource;
using Lannoto.Store.Contracts.Resource.Properties;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.RealmSelection;
using Lannoto.Store.Foundation.Contracts.Retention;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Foundation.Providers.Common.Exceptions;
using Lannoto.Store.Foundation.Providers.Common.Locking;
using Lannoto.Store.Foundation.Providers.Common.Paths;
using Lannoto.Store.Services.Contracts;
using MoreLinq;
using Polly;

namespace Lannoto.Store.Ground.Providers
{
    internal class RealmSelectionProvider : IRealmSelectionProvider
    {
        /// <summary>
        /// Only stores its dependencies; no store access happens until SelectRealm is called.
        /// </summary>
        public RealmSelectionProvider(IBackupLocationManager backupLocationManager,
            BaseRootPathProvider rootPathProvider,
            ILockProvider lockProvider,
            IRealmLimitsProvider realmLimitsProvider,
            IObjectRetentionPolicy objectRetentionPolicy,
            IInstallationManager installationManager,
            IBackupOptions backupOptions,
            IStartFromScratchStatusProvider sfsStatusProvider,
            RealmSelectionDescriptor realmSelectionDescriptor)
        {
            _backupLocationManager = backupLocationManager;
            _rootPathProvider = rootPathProvider;
            _lockProvider = lockProvider;
            _realmLimitsProvider = realmLimitsProvider;
            _objectRetentionPolicy = objectRetentionPolicy;
            _installationManager = installationManager;
            _realmSelectionDescriptor = realmSelectionDescriptor;
            _backupOptions = backupOptions;
            _sfsStatusProvider = sfsStatusProvider;
        }

        public Guid SelectRealm(Deadline deadline)
        {
            // Counter for the dedup set tried after each bloated realm. It starts at 0, so the
            // first bloat moves to set 1 and the next to set 2.
            var dedupSet = 0L;
            // Works on a clone so that neither the pinned dedup set nor later increments alter the
            // descriptor's shared selector template.
            var realmSelector = (RealmSelector) _realmSelectionDescriptor.RealmSelector.Clone();
            // A found entity file counts as an entity realm even when its DedupSet is null; in
            // that case the template's partition is kept unchanged.
            var isEntityRealm = TryDownloadRealmEntity(_realmSelectionDescriptor.Entity, realmSelector, out var realmEntity);
            if (isEntityRealm && realmEntity.DedupSet != null)
            {
                realmSelector = CreateRealmSelector(realmSelector, realmEntity.DedupSet.Value);
            }

            do
            {
                try
                {
                    // Passes isFirstBackup as true only when no entity file was found, so bloat
                    // checks and BloatedRealmException apply only to first backups.
                    var result = SelectRealm(realmSelector, !isEntityRealm, deadline);
                    return result;
                }
                catch (BloatedRealmException ex)
                {
                    Tracer.Warn("Error while selecting realm", ex, this);
                    // With isFirstBackup false, ConsolidateOrBloatRealm never throws
                    // BloatedRealmException, so this branch is not reached by the code in this
                    // class.
                    if (isEntityRealm)
                    {
                        throw new NotSupportedException("Unexpected code path");
                    }

                    // Clones the selector with the incremented dedup set. The new selector hashes
                    // to a different realm path, so the next iteration opens or creates another
                    // realm.
                    realmSelector = CreateRealmSelector(realmSelector, dedupSet = dedupSet + 1);
                }
            }
            while (!deadline.Expired);

            throw new InvalidOperationException("Could not select realm");
        }

        private Polly.Policy CreateRealmSelectionRetryPolicy(Deadline deadline)
        {
            // Retries only lock-service failures, as ShouldHandleException decides. Any other
            // exception, including BloatedRealmException, passes through at once to the caller.
            var retryPolicy = Policy
                .Handle<Exception>(ShouldHandleException)
                .WaitAndRetry(
                    GetNextRealmSelectionAttemptDelay(deadline),
                    (ex, nextDelay, attempt, _) =>
                    {
                        Tracer.Warn($"Error while selecting realm (attempt {attempt})", ex, this);
                        Tracer.Info($"Retrying in {nextDelay}", this);
                    });

            return retryPolicy;
        }

        private static IEnumerable<TimeSpan> GetNextRealmSelectionAttemptDelay(Deadline deadline)
        {
            while (!deadline.Expired)
            {
                // Waits 10 seconds plus 0–19,999 ms of jitter. For example, a draw of 5,000 gives
                // a 15-second wait, and no wait reaches 30 seconds.
                yield return TimeSpan.FromSeconds(10) + TimeSpan.FromMilliseconds(_random.Next(20000));
            }

            // Runs once the sequence ends, which is when the retry policy stops offering further
            // attempts.
            Tracer.Warn("Realm selection deadline has expired", typeof(RealmSelectionProvider));
        }

        private Guid SelectRealm(RealmSelector realmSelector, bool isFirstBackup, Deadline deadline)
        {
            // The hash of the selector decides the realm's file path. Any change to the selector,
            // such as its dedup set, leads to a different realm file.
            var realmHash = realmSelector.GetRealmSelectorHash();
            var realmHashPath = _rootPathProvider.GetRealmHashPath(realmHash);

            Tracer.Info("realmSelector", realmSelector, this);

            var policy = CreateRealmSelectionRetryPolicy(deadline);
            var realmDetails = policy.Execute(() =>
            {
                Tracer.Info($"Selecting realm: {realmHashPath}", this);

                RealmDetails selectedRealmDetails = null;
                // The read lock is held only for 100 ms. Its result is TryOpenRealm's result, so
                // true means the realm file existed and was opened and verified.
                if (_lockProvider.WhileLocked(realmHashPath, LockMode.Read, TimeSpan.FromMilliseconds(100), () =>
                {
                    return TryOpenRealm(realmHashPath, realmHash, isFirstBackup, out selectedRealmDetails);
                }))
                {
                    return selectedRealmDetails;
                }

                // Reached when the hash file is missing. Without create permission, the
                // RealmSelectionException below is not a lock-service error, so it is not retried.
                if (_realmSelectionDescriptor.CanCreateRealm)
                {
                    return OpenOrCreateRealm(realmSelector, realmHashPath, realmHash, isFirstBackup);
                }

                throw new RealmSelectionException($"Realm {realmHashPath} does not exist, and there are insufficient privileges to create it");
            });

            var realmId = realmDetails.RealmId;

            // Guards against stored or deserialized details that carry no real realm ID.
            if (realmId == Guid.Empty)
            {
                throw new InvalidOperationException("Realm ID is empty");
            }

            Tracer.Info($"Realm ID: {realmId}", this);

            return realmId;
        }

        private bool TryOpenRealm(string realmHashPath, byte[] realmHash, bool isFirstBackup, out RealmDetails realmDetails)
        {
            // The existence of the hash file alone decides between opening and creating. Its
            // contents are checked later in OnRealmOpened.
            if (_backupLocationManager.FileExists(realmHashPath))
            {
                Tracer.Info($"Opening: {realmHashPath}", this);

                realmDetails = OpenRealm(realmHashPath, realmHash, isFirstBackup);

                return true;
            }

            Tracer.Info($"Realm {realmHashPath} does not exist", this);

            realmDetails = null;

            return false;
        }

        private RealmDetails OpenOrCreateRealm(RealmSelector realmSelector, string realmHashPath, byte[] realmHash, bool isFirstBackup)
        {
            // Rechecks existence under the 30-second write lock. If another holder of the lock
            // created the realm between the read and write locks, that realm is opened rather than
            // overwritten.
            var realmDetails = _lockProvider.WhileLocked(realmHashPath, LockMode.Write, TimeSpan.FromSeconds(30), () =>
            {
                // Makes sure installation details exist before a new realm can be written,
                // creating them if missing.
                VerifyOrCreateInstallationDetails();

                if (TryOpenRealm(realmHashPath, realmHash, isFirstBackup, out var existingRealm))
                {
                    return existingRealm;
                }

                return CreateNewRealm(realmHashPath, realmSelector);
            });

            return realmDetails;
        }

        private void CreateRealmDetails(string realmDetailsPath, RealmDetails realmDetails)
        {
            Tracer.Info($"Creating {realmDetailsPath}", this);
            // Serializes to memory first. The position is reset to 0 so the upload reads the whole
            // JSON from the start.
            using var stream = new MemoryStream();
            JsonSerializerHelper.SerializeToStream(realmDetails, stream);

            stream.Position = 0;

            _backupLocationManager.UploadFile(stream, realmDetailsPath);
        }

        private void CreateRealmEntityFile(RealmDetails realmDetails)
        {
            // The dedup set recorded in the entity file comes from the realm's own selector, so a
            // later SelectRealm for this entity pins the same realm.
            var partition = ((RealmSelector) realmDetails).GetDecodedPartition();
            var realmEntity = new RealmEntity(_realmSelectionDescriptor.Entity, partition.DedupSet);
            var entityFilePath = _rootPathProvider.GetRealmEntityPath(realmEntity.EntityIdentifier, realmDetails);
            Tracer.Info($"Creating {entityFilePath}", this);

            using (var stream = new MemoryStream())
            {
                JsonSerializerHelper.SerializeToStream(realmEntity, stream);

                stream.Position = 0;

                _backupLocationManager.UploadFile(stream, entityFilePath);
            }
        }

        /// <summary>
        /// Returns the manager's consolidate result, which callers treat as whether the entity file
        /// already exists.
        /// </summary>
        private bool EnsureConsolidateRealmEntityFile(RealmDetails realmDetails)
        {
            var partition = ((RealmSelector) realmDetails).GetDecodedPartition();
            var realmEntity = new RealmEntity(_realmSelectionDescriptor.Entity, partition.DedupSet);
            var entityFilePath = _rootPathProvider.GetRealmEntityPath(realmEntity.EntityIdentifier, realmDetails);

            return _backupLocationManager.EnsureConsolidateFile(entityFilePath);
        }

        private void ConsolidateOrCreateRealmEntityFile(RealmDetails realmDetails)
        {
            var partition = ((RealmSelector)realmDetails).GetDecodedPartition();
            var realmEntity = new RealmEntity(_realmSelectionDescriptor.Entity, partition.DedupSet);
            var entityFilePath = _rootPathProvider.GetRealmEntityPath(realmEntity.EntityIdentifier, realmDetails);

            // Checks and creates under a write lock on the entity path, so concurrent openers do
            // not both upload the file.
            _lockProvider.WhileLocked(entityFilePath, LockMode.Write, _backupOptions.FileLockShortTimeout, () =>
            {
                if (!EnsureConsolidateRealmEntityFile(realmDetails))
                {
                    CreateRealmEntityFile(realmDetails);
                }
            });
        }

        private void ConsolidateRealmHashFile(byte[] realmHash)
        {
            var realmHashPath = _rootPathProvider.GetRealmHashPath(realmHash);
            // The hash file was just read, so a false result here is treated as a failure rather
            // than as a file to recreate.
            var storedRealmHash = _backupLocationManager.EnsureConsolidateFile(realmHashPath);

            if (!storedRealmHash)
            {
                throw new RealmSelectionException($"Failed to consolidate realm hash file {realmHashPath}");
            }
        }

        private void CheckStartFromScratch(RealmDetails realmDetails)
        {
            // Reports the opened realm with an unknown reset reason. What follows from it is up to
            // the start-from-scratch provider.
            _sfsStatusProvider.CheckStartFromScratch(
                new StartFromScratchStatusParameters
                {
                    Reason = ResetBackupReason.Unknown,
                    RealmId = realmDetails.RealmId,
                    EntityType = realmDetails.EntityType,
                    InstallationId = realmDetails.InstallationId
                });
        }

        private void ConsolidateOrCreateRealmDetailsFile(RealmDetails realmDetails)
        {
            var realmDetailsPath = _rootPathProvider.GetRealmDetailsPath(realmDetails.RealmId);

            // Failures are only logged. A realm whose ID-keyed details file cannot be written is
            // still returned as selected.
            try
            {
                ConsolidateOrCreateFileThreadSafe(
                    realmDetailsPath,
                    () =>
                    {
                        // The stream is disposed by the using block inside
                        // ConsolidateOrCreateFileThreadSafe, after the upload.
                        var realmDetailsStream = new MemoryStream();

                        JsonSerializerHelper.SerializeToStream(realmDetails, realmDetailsStream);
                        realmDetailsStream.Position = 0;

                        return realmDetailsStream;
                    });
            }
            catch (Exception ex)
            {
                Tracer.Warn($"Failed to create {realmDetailsPath}", ex, this);
            }
        }

        private bool TryDownloadRealmEntity(EntityIdentifier entity, RealmSelector realmSelector, out RealmEntity realmEntity)
        {
            var realmEntityPath = _rootPathProvider.GetRealmEntityPath(entity, realmSelector);
            Tracer.Info($"Downloading {realmEntityPath}", this);

            try
            {
                // Only a missing file yields false. Other download or deserialization errors
                // propagate out of the public SelectRealm.
                using (var stream = _backupLocationManager.DownloadFile(realmEntityPath))
                {
                    realmEntity = JsonSerializerHelper.DeserializeFromStream<RealmEntity>(stream);

                    return true;
                }
            }
            catch (StoreFileNotFoundException)
            {
                Tracer.Info($"Realm entity file does not exist for entity {entity}", this);
                realmEntity = null;

                return false;
            }
        }

        private RealmDetails CreateNewRealm(string realmHashPath, RealmSelector realmSelector)
        {
            // New realms get a fresh random ID and the current retention period, which
            // VerifyRealmDetails later insists on when the realm is reopened.
            var realmDetails = new RealmDetails(Guid.NewGuid(), realmSelector)
            {
                 RetentionPeriod = _objectRetentionPolicy.RetentionPeriod
            };

            Tracer.Info($"Creating: {realmHashPath}, realm Id: {realmDetails.RealmId}", this);

            // The same details are written twice, keyed by selector hash and by realm ID, followed
            // by the entity file. The hash file is written first because its presence is what
            // TryOpenRealm looks for.
            CreateRealmDetails(realmHashPath, realmDetails);

            var realmDetailsPath = _rootPathProvider.GetRealmDetailsPath(realmDetails.RealmId);
            CreateRealmDetails(realmDetailsPath, realmDetails);

            CreateRealmEntityFile(realmDetails);

            Tracer.Info($"Successfully created realm: {realmDetails.RealmId}", this);

            return realmDetails;
        }

        private RealmDetails OpenRealm(string realmHashPath, byte[] realmHash, bool isFirstBackup)
        {
            RealmDetails realmDetails;
            using (var realmHashFileStream = _backupLocationManager.DownloadFile(realmHashPath))
            {
                realmDetails = JsonSerializerHelper.DeserializeFromStream<RealmDetails>(realmHashFileStream);
            }

            // Opening is more than a read. It verifies the realm and may throw
            // BloatedRealmException or RealmSelectionException, or write marker and side files.
            OnRealmOpened(realmHash, realmDetails, isFirstBackup);

            return realmDetails;
        }

        private void OnRealmOpened(byte[] realmHash, RealmDetails realmDetails, bool isFirstBackup)
        {
            if (realmDetails is null)
            {
                throw new RealmSelectionException("Realm details is null");
            }

            // The order matters. Verification comes before any consolidation or upload, so a
            // mismatched realm causes no writes. The details-file step is last because its
            // failures are swallowed.
            VerifyInstallationDetails();
            // Installation is checked without the create fallback here, so whatever the manager
            // throws propagates.
            VerifyRealmDetails(realmDetails, realmHash);

            ConsolidateRealmHashFile(realmHash);

            // Runs before the entity file is written. A bloated first-backup realm therefore
            // throws before any entity file can pin it.
            ConsolidateOrBloatRealm(realmDetails, isFirstBackup);
            ConsolidateOrCreateRealmEntityFile(realmDetails);
            CheckStartFromScratch(realmDetails);

            ConsolidateOrCreateRealmDetailsFile(realmDetails);
        }

        private void ConsolidateOrBloatRealm(RealmDetails realmDetails, bool isFirstBackup)
        {
            var bloatedRealmFilePath = _rootPathProvider.GetBloatedRealmPath(realmDetails.RealmId);
            // Consolidated on every open, but the result only matters for first backups. Non-first
            // backups keep using the realm even when it is marked bloated.
            var bloatedRealmFileExists = _backupLocationManager.EnsureConsolidateFile(bloatedRealmFilePath);

            if (isFirstBackup)
            {
                // An existing marker short-circuits the limits check. Otherwise the limits
                // provider decides, and a positive answer writes the marker before the exception
                // is thrown.
                if (bloatedRealmFileExists || CloseRealmIfBloated(realmDetails))
                {
                    throw new BloatedRealmException($"Realm {realmDetails.RealmId} is bloated");
                }
            }
        }

        private bool CloseRealmIfBloated(RealmDetails realmDetails)
        {
            if (_realmLimitsProvider.IsBloated(realmDetails))
            {
                CloseBloatedRealm(realmDetails);

                return true;
            }

            return false;
        }

        private void CloseBloatedRealm(RealmDetails realmDetails)
        {
            var bloatedRealmFilePath = _rootPathProvider.GetBloatedRealmPath(realmDetails.RealmId);

            // Rechecks under a write lock so that only one empty marker file is uploaded when
            // several callers find the realm bloated.
            _lockProvider.WhileLocked(bloatedRealmFilePath, LockMode.Write, _backupOptions.FileLockShortTimeout, () =>
            {
                var bloatedRealmFileExists = _backupLocationManager.EnsureConsolidateFile(bloatedRealmFilePath);
                if (!bloatedRealmFileExists)
                {
                    using (var stream = new MemoryStream())
                    {
                        // The marker is an empty file; only its existence is meaningful.
                        _backupLocationManager.UploadFile(stream, bloatedRealmFilePath);
                    }
                }
            });
        }

        private void VerifyOrCreateInstallationDetails()
        {
            // Built from the descriptor's template selector, not the dedup-set variant, so every
            // dedup set shares one installation record.
            var installationDetails = new InstallationDetails
            {
                Id = _realmSelectionDescriptor.RealmSelector.InstallationId,
                TargetLocation = _realmSelectionDescriptor.RealmSelector.GetDecodedPartition().TargetLocation
            };

            // The lock is keyed by the installation ID string, which serializes verify-or-create
            // across realms of the same installation.
            _lockProvider.WhileLocked(installationDetails.Id.ToString(), LockMode.Write, _backupOptions.FileLockShortTimeout, () =>
            {
                try
                {
                    _installationManager.VerifyInstallationDetails(installationDetails);
                }
                catch (StoreFileNotFoundException ex)
                {
                    Tracer.Info($"Installation details file does not exist", ex, this);
                    _installationManager.CreateInstallationDetails(installationDetails);
                }
            });
        }

        private void VerifyInstallationDetails()
        {
            var installationDetails = new InstallationDetails
            {
                Id = _realmSelectionDescriptor.RealmSelector.InstallationId,
                TargetLocation = _realmSelectionDescriptor.RealmSelector.GetDecodedPartition().TargetLocation
            };

            _installationManager.VerifyInstallationDetails(installationDetails);
        }

        private void VerifyRealmDetails(RealmDetails realmDetails, byte[] realmHash)
        {
            // Re-hashes the selector stored in the file and compares it byte for byte with the
            // hash that located the file. A file whose contents belong to another selector is
            // therefore rejected.
            if (!ByteArray.EqualityComparer.Equals(realmHash, ((RealmSelector)realmDetails).GetRealmSelectorHash()))
            {
                Tracer.Info($"Realm identifier hash: {ByteArray.ToHexString(realmHash)}", this);
                Tracer.Info($"Realm details hash:    {ByteArray.ToHexString(((RealmSelector)realmDetails).GetRealmSelectorHash())}", this);
                throw new RealmSelectionException("Realm hash mismatch");
            }

            // A realm created under a different retention period is refused rather than reused.
            if (realmDetails.RetentionPeriod != _objectRetentionPolicy.RetentionPeriod)
            {
                throw new RealmSelectionException("Invalid retention period stored found in realm details. " +
                                                  $"Expected: {_objectRetentionPolicy.RetentionPeriod}, " +
                                                  $"but was: {realmDetails.RetentionPeriod}");
            }
        }

        private void ConsolidateOrCreateFileThreadSafe(string path, Func<Stream> getFileStreamFunc)
        {
            // The first check without a lock skips locking in the usual case where the file
            // already exists. The check is repeated under the lock because another holder may
            // upload it in between.
            var fileExists = _backupLocationManager.EnsureConsolidateFile(path);
            if (fileExists)
            {
                return;
            }

            _lockProvider.WhileLocked(path, LockMode.Write, _backupOptions.FileLockShortTimeout, () =>
            {
                fileExists = _backupLocationManager.EnsureConsolidateFile(path);
                if (fileExists)
                {
                    return;
                }

                // The stream factory runs only when an upload is actually needed, so no
                // serialization happens for files that already exist.
                using (var stream = getFileStreamFunc())
                {
                    _backupLocationManager.UploadFile(stream, path);
                }
            });
        }

        private static RealmSelector CreateRealmSelector(RealmSelector current, long dedupSet)
        {
            // Clones so the caller's selector stays untouched. The edited partition is then
            // assigned back through the Partition property so the clone carries the new dedup set.
            var realmSelector = (RealmSelector)current.Clone();
            var partition = realmSelector.GetDecodedPartition();
            partition.DedupSet = dedupSet;
            realmSelector.Partition = partition;

            return realmSelector;
        }

        private static bool ShouldHandleException(Exception ex)
        {
            // Lock-service errors count as transient. Everything else ends the retry policy on the
            // first failure.
            return ex is LockingServiceException;
        }

        /// <summary>
        /// Shared by all instances and used only for retry jitter.
        /// </summary>
        private static readonly Random _random = new Random();

        private readonly IBackupLocationManager _backupLocationManager;
        private readonly BaseRootPathProvider _rootPathProvider;
        private readonly ILockProvider _lockProvider;
        private readonly IRealmLimitsProvider _realmLimitsProvider;
        private readonly IObjectRetentionPolicy _objectRetentionPolicy;
        private readonly IInstallationManager _installationManager;
        private readonly IBackupOptions _backupOptions;
        private readonly IStartFromScratchStatusProvider _sfsStatusProvider;
        /// <summary>
        /// Supplies the selector template, the entity identifier and the CanCreateRealm permission
        /// that every selection path reads.
        /// </summary>
        private readonly RealmSelectionDescriptor _realmSelectionDescriptor;

        /// <summary>
        /// Private to this class. It is thrown only by ConsolidateOrBloatRealm and caught only in
        /// the public SelectRealm, where it triggers the move to the next dedup set.
        /// </summary>
        private sealed class BloatedRealmException : RealmSelectionException
        {
            public BloatedRealmException(string message) : base("BloatedRealmError", typeof(Lannoto.Store.Contracts.Resource.Properties.Resources), message)
            {
            }
        }
    }
}
