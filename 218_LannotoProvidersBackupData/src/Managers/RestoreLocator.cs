/*
 * Lists restorable backup versions for every entity of one type found at a backup location.
 * GetRestoreDetails checks and prepares the location and maps it to the store's location type.
 * GetEntitiesPerRealm then opens a location-management session, enumerates the realms for the
 * installation, and collects the matching entities inside a realm-management session for each
 * realm. A second pass reopens a realm session for each realm that yielded entities. It hands each
 * entity, with a fresh temporary folder, to a type-specific IRestoreDetailsProvider. A failure in
 * one realm is logged and that realm is skipped; a failure outside the realm loop ends the call
 * with whatever was collected so far.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Lannoto.Base;
using Lannoto.Common.Castle;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.SblStore;
using Lannoto.Providers.SblStore.Mappers;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Operation.Genesis;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using BackupFile = Lannoto.Vmb.SharedContracts.Data.BackupData.BackupFile;
using BackupHistory = Lannoto.Vmb.SharedContracts.Data.BackupData.BackupHistory;
using VirtualMachineRestoreDetails = Lannoto.Vmb.SharedContracts.Data.BackupData.VirtualMachineRestoreDetails;

namespace Lannoto.Providers.BackupData.Managers
{
    /// <summary>
    /// Fields hold only configuration set in the constructor; each GetRestoreDetails call builds
    /// its own sessions and result list, so no per-call state is kept between calls.
    /// </summary>
    public sealed class RestoreLocator : IRestoreLocator
    {
        /// <summary>
        /// Obtained once per instance and used to open every session, realm enumerator and store
        /// query operation below.
        /// </summary>
        private readonly Inception inception;
        /// <summary>
        /// Passed into every session descriptor, so location and realm sessions use the same root
        /// folder.
        /// </summary>
        private readonly string rootFolderName;
        /// <summary>
        /// Passed to GetRealmsDetails to choose which realms are enumerated; it is nullable and
        /// forwarded as is.
        /// </summary>
        private readonly Guid? installationId;
        /// <summary>
        /// Parent directory for the per-entity scratch folders created and deleted in
        /// CreateEntityRestoreDetails.
        /// </summary>
        private readonly string tempFolder;
        /// <summary>
        /// Not called here; it is handed to each VirtualMachineRestoreDetailsProvider, which uses
        /// it to build a history manager from a query operation, entity, scratch folder and store
        /// file name.
        /// </summary>
        private readonly Func<IStoreQueryOperation, EntityIdentifier, string, string, CancellationToken, IBackupHistoryManager> backupHistoryManagerFactory;
        private readonly IBackupLocationPoolManager backupLocationPoolManager;
        /// <summary>
        /// Optional extra filter; when null, every entity that passes the onlyForEntities check is
        /// kept.
        /// </summary>
        private readonly Func<EntityIdentifier, bool> entityPredicate;

        public RestoreLocator(
            string rootFolderName,
            Guid? installationId,
            string tempFolder,
            Func<IStoreQueryOperation, EntityIdentifier, string, string, CancellationToken, IBackupHistoryManager> backupHistoryManagerFactory,
            IBackupLocationPoolManager backupLocationPoolManager,
            Func<EntityIdentifier, bool> entityPredicate)
        {
            this.inception = SblStoreHelper.GetInception();
            this.rootFolderName = rootFolderName;
            this.installationId = installationId;
            this.tempFolder = tempFolder;
            this.backupHistoryManagerFactory = backupHistoryManagerFactory;
            this.backupLocationPoolManager = backupLocationPoolManager;
            this.entityPredicate = entityPredicate;
        }

        /// <summary>
        /// Opens a BackupLocationManagement session for the whole location with no auth token or
        /// encryption key and with signature checks enforced; the caller must dispose the returned
        /// wrapper to end the session.
        /// </summary>
        private IComponentWrapper<ISession> StartBackupLocationManagementSession(Guid jobId, DateTime operationStartTimeUtc, Lannoto.Store.Contracts.Locations.BackupLocation backupLocation, CancellationToken cancellationToken)
        {
            var locationTask = new LocationOperationDescriptor(
                    jobId: jobId,
                    serviceAuthToken: null,
                    operationStartTimeUtc: operationStartTimeUtc,
                    sessionType: SessionType.BackupLocationManagement,
                    location: backupLocation,
                    rootFolderName: this.rootFolderName,
                    encryptionKey: null,
                    allowSignatureVerificationBypass: false);

            return this.inception.StartBackupLocationManagementSession(locationTask, cancellationToken);
        }

        /// <summary>
        /// Returns a map from realm id to that realm's entities of the requested type, leaving out
        /// realms with no match. Realm details are read while the location session opened here is
        /// alive, and each realm's entities are read inside its own realm session. Example: realm A
        /// holds VMs, three of them, one of which is listed in onlyForEntities, and realm B has
        /// another type; the result is {A: [that one VM]}.
        /// </summary>
        private Dictionary<Guid, EntityIdentifier[]> GetEntitiesPerRealm(Guid jobId, DateTime operationStartTimeUtc,
            Lannoto.Store.Contracts.Locations.BackupLocation location, EntityIdentifier.EntityTypes entityType,
            EntityIdentifier[] onlyForEntities, CancellationToken cancellation)
        {
            var entititesPerRealm = new Dictionary<Guid, EntityIdentifier[]>();

            Tracer.Debug("Backup location", location, this, "GetEntitiesPerRealm");

            using (this.StartBackupLocationManagementSession(jobId, operationStartTimeUtc, location, cancellation))
            using (var realmEnumator = this.inception.CreateRealmEnumerationProvider())
            {
                var realmData = realmEnumator.Component.GetRealmsDetails(this.installationId);

                foreach (var realm in realmData)
                {
                    // Realms of a different type are skipped without opening a session.
                    if (realm.EntityType != entityType)
                    {
                        Tracer.Debug($"  Skipping Realm: {realm.RealmId}", this, "GetEntitiesPerRealm");

                        continue;
                    }

                    Tracer.Debug($"  Realm: {realm.RealmId}", this, "GetEntitiesPerRealm");

                    var realmTask = new RealmSessionOperationDescriptor(
                            jobId: jobId,
                            serviceAuthToken: null,
                            operationStartTimeUtc: operationStartTimeUtc,
                            sessionType: SessionType.RealmManagement,
                            location: location,
                            realmId: realm.RealmId,
                            entityType: entityType,
                            rootFolderName: this.rootFolderName,
                            encryptionKey: null,
                            allowSignatureVerificationBypass: false);

                    // The entity query takes no realm argument, so it runs inside the realm
                    // session just opened; both are disposed before the next realm starts.
                    using (this.inception.StartRealmManagementSession(realmTask, cancellation))
                    using (var provider = this.inception.CreateStoreQueryOperation())
                    {
                        var entities = provider.Component.GetAllEntitesWithinRealm();

                        // A null list means no restriction, while an empty array filters out every
                        // entity, so no realm gets added.
                        if (onlyForEntities != null)
                        {
                            entities = entities.Where(entity => onlyForEntities.Contains(entity));
                        }

                        if (this.entityPredicate != null)
                        {
                            entities = entities.Where(this.entityPredicate);
                        }

                        // Materialized once so the lazy filters run a single time, before both the
                        // type check and the emptiness test.
                        var entitiesArray = entities.ToArray();

                        Tracer.Debug(string.Format("    Found {0} matching entities", entitiesArray.Length), this, "GetEntitiesPerRealm");

                        // One entity of another type aborts the whole listing instead of being
                        // dropped; GetRestoreDetails catches this in its outer handler.
                        if (entitiesArray.Any(e => e.EntityType != entityType))
                        {
                            throw new InvalidOperationException("Retrieved one or more entities with an incorrect type");
                        }

                        if (entitiesArray.Any())
                        {
                            entititesPerRealm.Add(realm.RealmId, entitiesArray);
                        }
                    }
                }
            }

            return entititesPerRealm;
        }

        /// <summary>
        /// Only VirtualMachine has a provider. Any other type throws NotSupportedException, which
        /// GetRestoreDetails's outer handler turns into an empty result, because no details have
        /// been added by then.
        /// </summary>
        private IRestoreDetailsProvider CreateSpecificObtainEntityRestoreDetails(EntityIdentifier.EntityTypes entityType)
        {
            switch (entityType)
            {
                case EntityIdentifier.EntityTypes.VirtualMachine:
                    return new VirtualMachineRestoreDetailsProvider(backupHistoryManagerFactory);
                default:
                    throw new NotSupportedException(string.Format("Entity type {0} is not supproted", entityType));
            }
        }

        /// <summary>
        /// Each entity gets its own scratch folder two random GUID levels below tempFolder, so
        /// repeated calls do not share files. The innermost folder is removed afterwards whether
        /// the provider succeeds or throws.
        /// </summary>
        private EntityRestoreDetails CreateEntityRestoreDetails(BackupLocation location, Guid realmId, EntityIdentifier entity,
            IStoreQueryOperation storeQueryOperation, IRestoreDetailsProvider obtainEntityRestoreDetails, CancellationToken cancellation)
        {
            Tracer.Info(string.Format("Getting versions for Entity {0} in realm {1}", entity, realmId), this, "CreateEntityRestoreDetails");

            var randomFolderId = Guid.NewGuid();
            var folder = Path.Combine(this.tempFolder, randomFolderId.ToString("N"), Guid.NewGuid().ToString("N"));

            Directory.CreateDirectory(folder);
            try
            {
                var restoreDetails = obtainEntityRestoreDetails.ObtainRestoreDetails(location, realmId, entity, storeQueryOperation, folder, cancellation);
                return restoreDetails;
            }
            finally
            {
                // A cleanup failure is only logged, so it neither hides an exception from the
                // provider nor replaces a successful result.
                try
                {
                    Directory.Delete(folder, true);
                }
                catch (Exception e)
                {
                    Tracer.Warn("Failed to delete temporary directory " + folder, e, this, "CreateEntityRestoreDetails");
                }
            }
        }

        /// <summary>
        /// Local disks count only when they are not attached to a host. Network, DataDomain,
        /// append-only cloud (S3) and Azure (Cloud) locations are always accepted.
        /// </summary>
        public static bool SupportsBackupLocation(BackupLocation location)
        {
            return (location.LocationType == LocationType.Local && ((LocalBackupLocation)location).ConnectedToHost == null)
                || location.LocationType == LocationType.Network
                || location.LocationType == LocationType.DataDomain
                || location.LocationType == LocationType.S3
                || location.LocationType == LocationType.Cloud;
        }

        /// <summary>
        /// An unsupported location throws before anything is prepared, and PrepareBackupLocation
        /// failures also reach the caller, because both sit outside the try block. All sessions
        /// opened in one call share operationId and operationStartTimeUtc as their job id and start
        /// time.
        /// </summary>
        public EntityRestoreDetails[] GetRestoreDetails(BackupLocation location, EntityIdentifier.EntityTypes entityType, EntityIdentifier[] onlyForEntities, CancellationToken cancellation)
        {
            Tracer.Info("Listing backup versions for restore", this, "GetRestoreDetails");

            if (!SupportsBackupLocation(location))
            {
                throw new NotSupportedException("Backup location is not supported");
            }

            this.backupLocationPoolManager.PrepareBackupLocation(location);

            var entityRestoreDetails = new List<EntityRestoreDetails>();

            var operationId = Guid.NewGuid();
            var operationStartTimeUtc = DateTime.UtcNow;

            try
            {
                // The mapped location is used for store sessions, while the original location
                // object is what the providers receive.
                var sblLocation = BackupLocationMapper.ToSblBackupLocation(location);

                var entititesPerRealm = this.GetEntitiesPerRealm(operationId, operationStartTimeUtc,
                    sblLocation, entityType, onlyForEntities, cancellation);

                var obtainEntityRestoreDetails = this.CreateSpecificObtainEntityRestoreDetails(entityType);

                // In the second pass, a realm whose session or any of whose entities fails is
                // logged and skipped. Details already added from that realm stay in the result.
                foreach (var entry in entititesPerRealm)
                {
                    try
                    {
                        var task = new RealmSessionOperationDescriptor(
                                jobId: operationId,
                                serviceAuthToken: null,
                                operationStartTimeUtc: operationStartTimeUtc,
                                sessionType: SessionType.RealmManagement,
                                location: sblLocation,
                                realmId: entry.Key,
                                entityType: EntityIdentifier.EntityTypes.VirtualMachine,
                                rootFolderName: this.rootFolderName,
                                encryptionKey: null,
                                allowSignatureVerificationBypass: false);

                        // One realm session and one query operation serve all entities of that
                        // realm, and the same query component is passed to each provider call.
                        using (this.inception.StartRealmManagementSession(task, cancellation))
                        using (var provider = this.inception.CreateStoreQueryOperation())
                        {
                            foreach (var item in entry.Value)
                            {
                                var entityDetails = this.CreateEntityRestoreDetails(location, entry.Key, item, provider.Component, obtainEntityRestoreDetails, cancellation);
                                entityRestoreDetails.Add(entityDetails);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Tracer.Warn(string.Format("Could not process Realm ID {0}", entry.Key), e, this, "GetRestoreDetails");
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.Warn("V9 versions could not be retrieved", e, this, "GetRestoreDetails");
            }

            return entityRestoreDetails.ToArray();
        }
    }
}
