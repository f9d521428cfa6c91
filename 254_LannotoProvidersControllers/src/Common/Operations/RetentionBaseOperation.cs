/*
 * Provides the shared groundwork for retention-style operations on an SBL backup location: it
 * holds the job, store service details, backup location and an encryption key collection, and
 * builds the session descriptors used to reach the store. ListRealms opens a location management
 * session, checks connectivity using the location taken from the job's operation parameters, and
 * returns the realms for this installation. GetIStoreQueryOperationWrapper then opens a per-realm
 * query session, picking the key whose check value matches the realm. Dispose releases the key
 * collection only when this instance created it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;

using Lannoto.Common.Castle;
using Lannoto.Common.Encryption;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using SblStorage = Lannoto.Store.Operation.Genesis;
using BackupLocation = Lannoto.Store.Contracts.Locations.BackupLocation;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.SblStore;

namespace Lannoto.Providers.Controllers.Common.Operations
{
    public class RetentionBaseOperation : IDisposable
    {
        protected readonly Job _job;
        protected readonly Guid _jobId;

        protected readonly string _tempFolderPath;
        protected readonly string _rootFolderName;
        protected readonly CancellationToken _cancellationToken;
        protected readonly BackupLocation _sblBackupLocation;
        /// <summary>
        /// Created once per instance and shared by every session and query that this class opens.
        /// </summary>
        protected readonly SblStorage.Inception _sblInception = SblStoreHelper.GetInception();
        protected readonly SblStoreServiceDetails _storeServiceDetails;

        /// <summary>
        /// Kept for derived operations; given a query operation, an entity, two strings and a
        /// token, it yields a history manager.
        /// </summary>
        protected readonly Func<IStoreQueryOperation, EntityIdentifier, string, string, CancellationToken, IBackupHistoryManager>
            GetIBackupHistoryManagerInstanceSbl;

        protected readonly EncryptionKeyCollection EncryptionKeys;
        /// <summary>
        /// Records ownership of EncryptionKeys, so that Dispose never releases a collection
        /// supplied by the caller.
        /// </summary>
        private readonly bool _shouldDisposeEncKeys;

        public const string RetentionFileName = "RetentionLastActiveVersion.altj";

        /// <summary>
        /// Builds its own key collection from the passwords and marks it as owned, so Dispose will
        /// release it.
        /// </summary>
        protected RetentionBaseOperation(Job job,
                                       SblStoreServiceDetails storeServiceDetails,
                                       BackupLocation sblBackupLocation,
                                       Func<IStoreQueryOperation, EntityIdentifier, string, string, CancellationToken, IBackupHistoryManager>
                                           getIBackupHistoryManagerInstanceSbl,
                                       IEnumerable<string> passwords,
                                       string tempFolderPath,
                                       string rootFolderName,
                                       CancellationToken cancellationToken) 
            : this(job, storeServiceDetails, sblBackupLocation, getIBackupHistoryManagerInstanceSbl, new EncryptionKeyCollection(passwords), shouldDisposeEncKeys: true, tempFolderPath, rootFolderName, cancellationToken)
        {
        }

        /// <summary>
        /// Only job and storeServiceDetails are null-checked; every other argument is stored as
        /// given.
        /// </summary>
        protected RetentionBaseOperation(Job job,
                                         SblStoreServiceDetails storeServiceDetails,
                                         BackupLocation sblBackupLocation,
                                         Func<IStoreQueryOperation, EntityIdentifier, string, string, CancellationToken, IBackupHistoryManager>
                                             getIBackupHistoryManagerInstanceSbl,
                                         EncryptionKeyCollection encryptionKeys,
                                         bool shouldDisposeEncKeys,
                                         string tempFolderPath,
                                         string rootFolderName,
                                         CancellationToken cancellationToken)
        {
            this._job = job ?? throw new ArgumentNullException(nameof(job));
            // Guid.Parse throws if the job ID is null or is not a valid Guid, so construction
            // fails early.
            this._jobId = Guid.Parse(_job.ID);
            this._storeServiceDetails = storeServiceDetails ?? throw new ArgumentNullException(nameof(storeServiceDetails));
            this._sblBackupLocation = sblBackupLocation;
            this.GetIBackupHistoryManagerInstanceSbl = getIBackupHistoryManagerInstanceSbl;
            this._tempFolderPath = tempFolderPath;
            this._rootFolderName = rootFolderName;
            this._cancellationToken = cancellationToken;
            this.EncryptionKeys = encryptionKeys;
            this._shouldDisposeEncKeys = shouldDisposeEncKeys;
        }

        protected IEnumerable<RealmDetails> ListRealms()
        {
            // Management sessions pass no encryption key, and the store address from the service
            // details overrides the location's own address.
            var sessionDescriptor = new LocationOperationDescriptor(_jobId, _job.StoreAuthToken, _job.OperationTimeUtc,
                SessionType.BackupLocationManagement, _sblBackupLocation, _rootFolderName, encryptionKey: null,
                allowSignatureVerificationBypass: false, storeServiceIpOverride: _storeServiceDetails.Address);
            // The realm list is copied with ToArray while the session is still open, because the
            // session and enumerator are disposed on return.
            using (_sblInception.StartBackupLocationManagementSession(sessionDescriptor, _cancellationToken))
            {
                // Connectivity is tested before enumeration; this throws if the job's parameters
                // are not one of the three supported types.
                SblCommonHelper.TestConnection(GetBackupLocationOperationParameters(), _sblInception);
                using (var realmEnumerator = _sblInception.CreateRealmEnumerationProvider())
                {
                    var installationId = _storeServiceDetails.InstallationId;
                    return realmEnumerator.Component.GetRealmsDetails(installationId).ToArray();
                }
            }
        }

        protected IComponentWrapper<IStoreQueryOperation> GetIStoreQueryOperationWrapper(
            RealmDetails realmDetails, bool enforceEncryptionKeyIfNeeded = true)
        {
            // When enforcing, throwing depends on the location's key rule; otherwise a missing key
            // simply yields null.
            var encryptionKey = enforceEncryptionKeyIfNeeded
                                    ? GetEncryptionKey(realmDetails.KeyCheckValue)
                                    : GetEncryptionKey(realmDetails.KeyCheckValue, throwIfNotFound: false);
            // The flag before the address is true only when no key was found and the location
            // enforces keys, for example when enforcement is skipped on such a location and the
            // realm's check value has no matching password.
            var descriptor = new RealmSessionOperationDescriptor(
                _jobId, _job.StoreAuthToken, _job.OperationTimeUtc, SessionType.RealmManagement, _sblBackupLocation,
                realmDetails.RealmId, default(EntityIdentifier.EntityTypes), _rootFolderName, encryptionKey,
                (encryptionKey == null) && BackupLocationHelper.ShouldEnforceEncKey(_sblBackupLocation), false, _storeServiceDetails.Address);
            // The caller owns the returned wrapper and must dispose it to end the realm session.
            return _sblInception.CreateStoreQueryOperation(descriptor, _cancellationToken);
        }

        /// <summary>
        /// Do not use this method where performance is important
        /// This will consume a lot of memory for large realms.
        /// </summary>
        /// <param name="realmDetails">Details about the realm that contains the entities</param>
        /// <returns>A set of all entities within the realm given</returns>
        protected ISet<EntityIdentifier> GetAllEntitiesWithinRealm(RealmDetails realmDetails)
        {
            // Enforcement is off here, so a realm without a matching key is still listed rather
            // than throwing.
            using (var loggedOnOperation = GetIStoreQueryOperationWrapper(realmDetails, false))
            {
                var sbl = loggedOnOperation.Component;
                // The set removes duplicate identifiers, and the whole realm is held in memory at
                // once.
                var hashSet = new HashSet<EntityIdentifier>();
                foreach (var entity in sbl.GetAllEntitesWithinRealm())
                {
                    hashSet.Add(entity);
                }
                return hashSet;
            }

        }

        public EncryptionKey GetEncryptionKey(long kcv)
        {
            // Whether a missing key throws follows from the backup location's enforcement rule.
            return GetEncryptionKey(kcv, BackupLocationHelper.ShouldEnforceEncKey(_sblBackupLocation));
        }

        public EncryptionKey GetEncryptionKey(long kcv, bool throwIfNotFound)
        {
            // When the lookup fails and throwIfNotFound is false, the method returns the unset out
            // value.
            if (!EncryptionKeys.TryGetEncryptionKey(kcv, out EncryptionKey encryptionKey) && throwIfNotFound)
                throw new InvalidOperationException($"Encryption key must be provided for {_sblBackupLocation.BackupLocationType} backup locations");

            return encryptionKey;
        }

        public IEnumerable<string> GetUsedPasswords()
        {
            return EncryptionKeys.GetUsedPasswords();
        }
        
        /// <summary>
        /// Overrides should call this base method so that an owned key collection is still
        /// released.
        /// </summary>
        public virtual void Dispose()
        {
            if (_shouldDisposeEncKeys)
                EncryptionKeys.Dispose();
        }

        private Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation GetBackupLocationOperationParameters()
        {
            // Retention and free-space-wizard parameters supply BackupLocation, while retention
            // cleanup supplies CleanupLocation; any other parameter type ends in the exception
            // below.
            if (_job.OperationParameters is RetentionParameters retention)
            {
                return retention.BackupLocation;
            }
            if (_job.OperationParameters is FreeSpaceWizardParameters fsw)
            {
                return fsw.BackupLocation;
            }
            if (_job.OperationParameters is RetentionCleanupParameters retentioncleanup)
            {
                return retentioncleanup.CleanupLocation;
            }
            throw new InvalidOperationException("Backup location could not be retrieved from operation parameters type: " + _job.OperationParameters.GetType().Name);
        }
    }
}
