/*
 * Applies retention to entities whose realm is no longer active, deleting old backup versions by
 * each entity's own retention policy. ProcessStaleEntities pulls (last successful time, entity)
 * pairs from the realm collection. For each entity it opens a store session and an inline
 * retention component, looks up the settings, and deletes versions through a backup history
 * manager that works in the temp folder. When deletion succeeds, the entity's last successful time
 * is written back as a small JSON file at its backup location. Failures whose exception chain
 * holds a FaultException are collected as coded strings rather than stopping the run, and the
 * caller gets the entity count together with those strings.
 */
using Lannoto.Common.Castle;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Common.Encryption;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.Serialization;
using Lannoto.Contracts.Deduplication.Retention.Data;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Providers.Retention;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Operation.Genesis;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;

namespace Lannoto.Providers.Deduplication.Providers.Retention
{
    public class StaleEntitiesRetentionManager
    {
        /// <summary>
        /// Source of stale entities; only the first constructor sets it, so ProcessStaleEntities
        /// needs an instance built that way.
        /// </summary>
        private readonly StaleRealmEntitiesCollection realmEntitiesCollection;
        /// <summary>
        /// Retention settings keyed by retention key; lookups in GetVmRetentionSettings compare
        /// keys ignoring case.
        /// </summary>
        private readonly Dictionary<string, Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations.RetentionSettings> retentionSettings;
        /// <summary>
        /// Builds a backup history manager from the store query, entity, temp folder, database file
        /// name and token; it is called anew for each use rather than cached.
        /// </summary>
        private readonly Func<IStoreQueryOperation, EntityIdentifier, string, string, CancellationToken, IBackupHistoryManager> getBackupHistoryManager;
        private readonly string tempFolder;
        private readonly Inception inception;
        private readonly IStoreQueryOperation storeQueryOperation;
        /// <summary>
        /// Its Address is passed as the store service IP override for every entity session; only
        /// the first constructor sets it.
        /// </summary>
        private readonly Vmb.SharedContracts.Data.Config.SblStoreServiceDetails StoreServiceDetails;
        private readonly EncryptionKey encKey;

        public StaleEntitiesRetentionManager(Inception inception,
            IStoreQueryOperation storeQueryOperation,
            StaleRealmEntitiesCollection realmEntitiesCollection,
            Dictionary<string, Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations.RetentionSettings> retentionSettings,
            Func<IStoreQueryOperation, EntityIdentifier, string, string, CancellationToken, IBackupHistoryManager> getBackupHistoryManager,
            string tempFolder,
            EncryptionKey encKey,
            Vmb.SharedContracts.Data.Config.SblStoreServiceDetails storeServiceDetails)
             : this(inception, storeQueryOperation, retentionSettings, getBackupHistoryManager, tempFolder, encKey)
        {
            StoreServiceDetails = storeServiceDetails;

            // The chained constructor has already run, so the other arguments are validated before
            // the collection is checked.
            this.realmEntitiesCollection = realmEntitiesCollection ?? throw new ArgumentNullException(nameof(realmEntitiesCollection));

            Tracer.Info("Using Realm Entities Collection", realmEntitiesCollection, this);
        }

        public StaleEntitiesRetentionManager(Inception inception,
           IStoreQueryOperation storeQueryOperation,
           Dictionary<string, Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations.RetentionSettings> retentionSettings,
           Func<IStoreQueryOperation, EntityIdentifier, string, string, CancellationToken, IBackupHistoryManager> getBackupHistoryManager,
           string tempFolder,
           EncryptionKey encKey)
        {
            // A null inception or store query raises ArgumentException with the parameter name;
            // the other required arguments raise ArgumentNullException.
            this.inception = inception ?? throw new ArgumentException(nameof(inception));
            this.storeQueryOperation = storeQueryOperation ?? throw new ArgumentException(nameof(storeQueryOperation));
            this.retentionSettings = retentionSettings ?? throw new ArgumentNullException(nameof(retentionSettings));
            this.getBackupHistoryManager = getBackupHistoryManager ?? throw new ArgumentNullException(nameof(getBackupHistoryManager));
            this.tempFolder = tempFolder;
            this.encKey = encKey;

            // A null or empty temp folder is rejected because every backup history manager is
            // given this folder.
            if (string.IsNullOrEmpty(tempFolder))
            {
                throw new ArgumentNullException(nameof(tempFolder));
            }
        }

        /// <summary>
        /// Returns the number of stale entities found for realmId, counting skipped and failed
        /// ones, plus the failure strings. Exceptions outside the per-entity handling, such as
        /// while fetching the entities, are traced and rethrown.
        /// </summary>
        public (int entitiesProcessed, IList<string> failedEntities) ProcessStaleEntities(Vmb.SharedContracts.Data.Jobs.Job job, BackupLocation backupLocation, string rootFolderName, Guid realmId, CancellationToken cancellationToken)
        {
            Tracer.Info("Starting Process Stale Entities", this);
            List<string> failedListEntities = new List<string>();
            string entityResolvedName = null;

            try
            {
                // Materialised once so the list can be traced, iterated and counted without
                // enumerating the collection again.
                var staleEntitiesToProcess = realmEntitiesCollection.GetEntitiesFromInactiveRealm(realmId).ToList();
                TraceEntities(staleEntitiesToProcess);

                foreach (var (activeLastSuccessful, entity) in staleEntitiesToProcess)
                {
                    try
                    {
                        var entityDescriptor = new EntitySessionOperationDescriptor(
                            jobId: Guid.Parse(job.ID),
                            serviceAuthToken: job.StoreAuthToken,
                            operationStartTimeUtc: job.OperationTimeUtc,
                            location: backupLocation,
                            realmId: realmId,
                            entity: entity,
                            rootFolderName: rootFolderName, sessionType: SessionType.StaleBackup, encryptionKey: encKey,
                            allowSignatureVerificationBypass: false, storeServiceIpOverride: StoreServiceDetails.Address
                            );

                        // The trace region, the inline retention component and then the session
                        // are disposed in that order; a continue inside still disposes all three
                        // before the next entity.
                        using (inception.StartEntitySession(entityDescriptor, cancellationToken))
                        {
                            using (var storeStaleEntityInlineRetention = inception.CreateStoreStaleEntityInlineRetention())
                            {
                                using (Tracer.Region($"Processing stale entity: {entity} ", this))
                                {
                                    IStoreStaleEntityInlineRetention inlineRetention = storeStaleEntityInlineRetention.Component;
                                    var retentionPolicySettings = GetVmRetentionSettings(entity);
                                    // Entities without a matching settings entry are left
                                    // untouched.
                                    if (retentionPolicySettings == null)
                                    {
                                        Tracer.Info($"No retention policy settings found. Stale Entity: {entity} skipped.", this);
                                        continue;
                                    }

                                    // Zero days to keep means every version is kept, so no policy
                                    // is built.
                                    if (retentionPolicySettings.RetentionDaysToKeep == 0)
                                    {
                                        Tracer.Info($"Retention policy settings to keep all versions. Stale Entity: {entity} skipped.", this);
                                        continue;
                                    }


                                    var retentionPolicy = new CutoffAndGfsRetentionPolicy(retentionPolicySettings.ToDedup());

                                    // The last-active file is written only when deletion returned
                                    // true; a failure traced inside DeleteBackupVersions leaves it
                                    // unwritten.
                                    if (DeleteBackupVersions(staleEntityInlineRetention: inlineRetention, entity: entity, policy: retentionPolicy, lastSuccessfulMilestoneVersion: activeLastSuccessful, cancellationToken: cancellationToken))
                                    {
                                        SaveRetentionFileActiveVersion(activeLastSuccessful, entity, cancellationToken);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Walks the exception and its nested exceptions; only when a
                        // FaultException appears is the entity recorded, as the code, "|^|" and
                        // its resolved name. Other exceptions leave it out of the failed list. If
                        // ResolveName throws for an unknown entity type, that escapes this handler
                        // and ends the whole run through the outer catch.
                        IEnumerable<Exception> exceptions = e.All().Where(f => f is FaultException);
                        if (exceptions.Any())
                        {
                            entityResolvedName = ResolveName(entity, cancellationToken);
                            Tracer.Warn($"Skipping {entity} as it is locked at the moment", exceptions.FirstOrDefault(), this);
                            failedListEntities.Add("ALTERR_STALEVMSRETENTIONMANAGER_001" + "|^|" + entityResolvedName);
                        }
                    }
                }

                return (staleEntitiesToProcess.Count(), failedListEntities);
            }
            catch (Exception ex)
            {
                Tracer.Error("Error while processing stale entities: ", ex, this);
                throw;
            }
            finally
            {
                Tracer.Info("Finished Processing Stale Entities", this);
            }
        }

        private void SaveRetentionFileActiveVersion(DateTime activeLastSuccessful, EntityIdentifier entity, CancellationToken cancellationToken)
        {
            var fileName = "RetentionLastActiveVersion.altj";
            Tracer.Info("Save Entities Info File " + fileName, this);
            using (var outputStream = new MemoryStream())
            {
                // The DateTime is serialized as JSON, and the position is reset to 0 so the
                // descriptor reads the stream from its start.
                JsonSerializerHelper.SerializeToStream(activeLastSuccessful, outputStream);
                outputStream.Position = 0;


                var fileDescriptor = new CustomFileDescriptor(fileName, outputStream, null, false, true, null, true);

                // Stored under the same fixed file name for every entity, at that entity's backup
                // location.
                storeQueryOperation.SaveEntityCustomFileToBackupLocation(entity, fileDescriptor, cancellationToken);
                outputStream.Close();
            }
        }
        private string ResolveName(EntityIdentifier entity, CancellationToken cancellationToken)
        {
            string entityResolvedName = null;
            try
            {
                // Any failure creating the manager or reading the VM info file is only traced; the
                // name stays null and the fallback below is used.
                var backupDataManager = getBackupHistoryManager(storeQueryOperation, entity, tempFolder, "BackupData.altdb", cancellationToken);

                entityResolvedName = backupDataManager.GetVirtualMachineInfoFile(cancellationToken).VirtualMachineName;
            }
            catch (Exception ex)
            {
                Tracer.Warn("Failed to resolve entity name", ex, this);
            }

            if (entityResolvedName == null)
            {
                Tracer.Warn("Retrieve entity name through VmInfoFile failed", this);
                // The fallback uses the machine id for virtual and physical machine identifiers;
                // any other identifier type throws NotImplementedException.
                switch (entity)
                {
                    case VirtualMachineIdentifier vm:
                        return vm.MachineId;
                    case PhysicalMachineIdentifier pm:
                        return pm.MachineId;
                    default:
                        throw new NotImplementedException($"Unknown entity {entity.EntityType}");
                }
            }

            Tracer.Info("Retrieved vmName: " + entityResolvedName, this);
            return entityResolvedName;
        }

        private Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations.RetentionSettings GetVmRetentionSettings(EntityIdentifier entity)
        {
            var key = RetentionHelper.GetRetentionKey(entity);

            // A linear scan with case-insensitive comparison, so a computed key "vm-01" still
            // finds an entry stored as "VM-01".
            var result = retentionSettings.FirstOrDefault(x => x.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            // A missing key yields default(KeyValuePair), whose key and value are both null;
            // comparing against it tells a miss from a hit.
            if (!result.Equals(default(KeyValuePair<string, Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations.RetentionSettings>)))
            {
                return result.Value;
            }
            else
            {
                return null;
            }
        }

        private bool DeleteBackupVersions(IStoreStaleEntityInlineRetention staleEntityInlineRetention, EntityIdentifier entity, IRetentionPolicy policy, DateTime? lastSuccessfulMilestoneVersion, CancellationToken cancellationToken)
        {
            // Created outside the try, so a failing factory call propagates to
            // ProcessStaleEntities instead of returning false.
            var entity2BackupHistoryManager = getBackupHistoryManager(storeQueryOperation, entity, tempFolder, "BackupData.altdb", cancellationToken);
            try
            {
                // Backup data is fetched or created in the temp folder before VmRetentionManager
                // applies the policy, bounded by the last successful milestone version.
                entity2BackupHistoryManager.GetOrCreateBackupData(cancellationToken, false, true);
                VmRetentionManager.DeleteBackupVersions(entity, staleEntityInlineRetention, policy, entity2BackupHistoryManager, cancellationToken, lastSuccessfulMilestoneVersion);
            }
            catch (Exception ex)
            {
                // Any failure is turned into false so the caller skips saving the last active
                // version.
                Tracer.Warn("Failed to perform stale retention", ex, this);
                return false;
            }
            finally
            {
                // The temp copy of the backup data is removed whether deletion succeeded or
                // failed.
                entity2BackupHistoryManager.DeleteBackupDataFromTemp();
            }

            return true;
        }

        private void TraceEntities(IEnumerable<(DateTime lastSuccessfulVersion, EntityIdentifier)> entities)
        {

            // Logs the entity list when there is at least one entry, otherwise a single "No
            // Entities" line.
            if (entities.Any())
            {
                Tracer.Info("Entities", entities, this);
                return;
            }

            Tracer.Info("No Entities", this);
        }
    }
}
