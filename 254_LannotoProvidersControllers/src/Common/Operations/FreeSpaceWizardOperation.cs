/*
 * Frees space in a backup location by applying the job's per-entity cutoff overrides, one storage
 * realm at a time. The constructor casts the job's parameters and passes the mapped location,
 * encryption keys and root folder to the retention base. FreeSpace runs the core loop, which turns
 * each override into a details record and then lists the realms. For each realm, one
 * EntityRetentionOperation is applied to the overrides whose entity exists there. The summaries
 * collected in this way are folded into a RetentionOperationResult holding deleted VMs and billing
 * details, and an exception anywhere in the loop is traced and reported as a result with warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Mappers.VirtualMachine;
using Lannoto.Providers.Controllers.Common.Contracts.Maintenance;
using Lannoto.Providers.SblStore.Mappers;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.History;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;

namespace Lannoto.Providers.Controllers.Common.Operations
{
    public class FreeSpaceWizardOperation : RetentionBaseOperation, IFreeSpaceWizardOperation
    {
        /// <summary>
        /// The job's OperationParameters must be FreeSpaceWizardParameters, or the casts fail
        /// before the base constructor runs.
        /// </summary>
        public FreeSpaceWizardOperation(Job job, string tempFolderPath, SblStoreServiceDetails storeServiceDetails,
            Func<IStoreQueryOperation, EntityIdentifier, string, string, System.Threading.CancellationToken, IBackupHistoryManager>
                getIBackupHistoryManagerInstanceSbl, System.Threading.CancellationToken cancellationToken)
            : base(job, storeServiceDetails,
                BackupLocationMapper.ToSblBackupLocation(((FreeSpaceWizardParameters) job?.OperationParameters)
                    .BackupLocation), getIBackupHistoryManagerInstanceSbl,
                ((FreeSpaceWizardParameters) job?.OperationParameters).AllEncryptionKeys,
                tempFolderPath, ((FreeSpaceWizardParameters) job?.OperationParameters).RootFolderName, cancellationToken)
        {
            // The cast is kept so that FreeSpaceCore and BuildStorageBillingVmDetails can read the
            // overrides and the unmapped backup location.
            _freeSpaceWizardParameters = (FreeSpaceWizardParameters) job.OperationParameters;
        }

        /// <summary>
        /// Never throws for a failure inside the retention loop; the caller sees it only as
        /// HasWarnings being true.
        /// </summary>
        public RetentionOperationResult FreeSpace()
        {
            // Stays null when FreeSpaceCore throws, so summaries gathered before the failure are
            // discarded and BuildOperationResult returns a bare warning result.
            FreeSpaceSummary freeSpaceSummary = null;
            try
            {
                freeSpaceSummary = FreeSpaceCore();
            }
            catch (Exception exception)
            {
                Tracer.Error("Error while freeing up space", exception, this);
            }

            return BuildOperationResult(freeSpaceSummary);
        }

        private FreeSpaceSummary FreeSpaceCore()
        {
            Tracer.Info($"Freeing space from backup location {_freeSpaceWizardParameters.BackupLocation}", this);
            var result = new FreeSpaceSummary();
            // Sorting by method groups the overrides of each method together within every realm;
            // OrderBy is stable, so the original order is kept inside each method.
            var entityFreeSpaceDetailsList = _freeSpaceWizardParameters.CutoffOverrides.Select(ToEntityFreeSpaceDetails)
                .OrderBy(e => e.Method).ToList();
            Tracer.Info("Entities to process", entityFreeSpaceDetailsList, this);
            foreach (var realm in ListRealms())
            {
                Tracer.Info($"Freeing space from realm {realm.RealmId}", this);
                // Overrides are matched against this list with Contains, so an entity found in
                // several realms is processed once per realm and yields several summaries.
                var entitiesFoundOnRealm = GetAllEntitiesWithinRealm(realm);
                Tracer.Info($"Entities found in realm {realm.RealmId}", entitiesFoundOnRealm, this);
                // A new operation is built for each realm, bound to that realm and sharing the
                // base's keys, history-manager factory and cancellation token.
                var entityRetentionOperation = new EntityRetentionOperation(_job, _freeSpaceWizardParameters.RootFolderName, _tempFolderPath, realm,
                    EncryptionKeys, GetIBackupHistoryManagerInstanceSbl, _storeServiceDetails,
                    _sblBackupLocation, _cancellationToken);
                // The using block disposes the realm's operation before the next realm starts,
                // even if PerformRetention throws.
                using (entityRetentionOperation)
                {
                    foreach (var retentionParameter in entityFreeSpaceDetailsList.Where(e =>
                        entitiesFoundOnRealm.Contains(e.Entity)))
                    {
                        var summary = entityRetentionOperation.PerformRetention(retentionParameter);
                        result.EntityRetentionSummaries.Add(summary);
                    }
                }
            }

            Tracer.Info(
                $"Finished freeing space from backup location {_freeSpaceWizardParameters.BackupLocation}. Summary",
                result, this);
            return result;
        }

        private RetentionOperationResult BuildOperationResult(FreeSpaceSummary freeSpaceSummary)
        {
            if (freeSpaceSummary == null)
            {
                return new RetentionOperationResult {HasWarnings = true};
            }

            // DeleteEntity summaries are grouped per entity whatever their Result, and their
            // protected sizes are summed with null counted as 0; for example, summaries of 100 and
            // null give 100.
            var vmsDeletedSummaryList = freeSpaceSummary.EntityRetentionSummaries
                .Where(r => r.IntendedMethod == FreeSpaceMethod.DeleteEntity)
                .GroupBy(r => r.Entity, (entity, group) =>
                {
                    var clusterVmIdentifier = VirtualMachineMapper.ToClusterVmIdentifier(entity);

                    var storageBillingVmDetails =
                        BuildStorageBillingVmDetails(clusterVmIdentifier,
                            group.Sum(s => s.TotalEntityProtectedSize ?? 0));
                    return (clusterVmIdentifier, storageBillingVmDetails);
                }).ToList();

            // Cutoff summaries are grouped per entity, and an entity is dropped if any of its
            // summaries is Fail; Success 50 plus a non-Fail 30 gives 80, while Success 50 plus
            // Fail gives no entry.
            var vmsRetentionSummaryList = freeSpaceSummary.EntityRetentionSummaries
                .Where(r => r.IntendedMethod == FreeSpaceMethod.DeleteVersionsUsingCutoff)
                .GroupBy(r => r.Entity)
                .ToDictionary(g => g.Key, g => g.ToList())
                .Where(kvp => kvp.Value.All(r => r.Result != EntityRetentionOperationResult.Fail)).Select(kvp =>
                {
                    var vmId = VirtualMachineMapper.ToClusterVmIdentifier(kvp.Key);
                    return BuildStorageBillingVmDetails(vmId, kvp.Value.Sum(s => s.TotalEntityProtectedSize ?? 0));
                });

            // Billing entries for deleted entities come first, followed by those for cutoff-based
            // retention.
            var vmCombinedSummaryList = vmsDeletedSummaryList.Select(vmDetail => vmDetail.Item2)
                .Concat(vmsRetentionSummaryList).ToList();

            return new RetentionOperationResult
            {
                HasWarnings = freeSpaceSummary.HasWarnings,
                DeletedVms = vmsDeletedSummaryList.Select(detail => detail.Item1).ToList(),
                StorageBillingVmDetailsList = vmCombinedSummaryList
            };
        }

        /// <summary>
        /// Location fields come from the wizard parameters, with the location's ToString used as
        /// its path; only the VM identity and size vary per entry.
        /// </summary>
        private StorageBillingVmDetails BuildStorageBillingVmDetails(ClusterVmIdentifier vm, long protectedSize)
        {
            return new StorageBillingVmDetails
            {
                BackupLocationId = _freeSpaceWizardParameters.BackupLocation.ID,
                BackupLocationPoolId = _freeSpaceWizardParameters.BackupLocation.BackupLocationPoolId,
                BackupLocationType = _freeSpaceWizardParameters.BackupLocation.LocationType,
                BackupLocationPath = _freeSpaceWizardParameters.BackupLocation.ToString(),
                ClusterId = vm.ClusterId,
                VirtualMachineId = vm.VirtualMachineSystemId,
                ProtectedVmDataSize = protectedSize
            };
        }

        /// <summary>
        /// DeleteFolder selects whole-entity deletion with no cutoff; otherwise versions older than
        /// DeleteOlderThan are deleted.
        /// </summary>
        private static EntityFreeSpaceDetails ToEntityFreeSpaceDetails(RetentionParameters retentionParameters)
        {
            var entity = retentionParameters.Entity;
            var freeSpaceMethod = retentionParameters.DeleteFolder
                ? FreeSpaceMethod.DeleteEntity
                : FreeSpaceMethod.DeleteVersionsUsingCutoff;

            var freeSpaceCutoff =
                retentionParameters.DeleteFolder ? (DateTime?) null : retentionParameters.DeleteOlderThan;
            return new EntityFreeSpaceDetails(entity, freeSpaceMethod, freeSpaceCutoff);
        }

        private readonly FreeSpaceWizardParameters _freeSpaceWizardParameters;

        /// <summary>
        /// Accumulates per-entity summaries across all realms and exposes them as properties for
        /// the Tracer calls.
        /// </summary>
        private sealed class FreeSpaceSummary : IRenderableAsProperties
        {
            /// <summary>
            /// Recomputed on every read; it is false for an empty list and true if any summary is
            /// not Success.
            /// </summary>
            public bool HasWarnings =>
                EntityRetentionSummaries.Any(r => r.Result != EntityRetentionOperationResult.Success);

            public void RenderTo(IDictionary<string, object> props)
            {
                props["EntityRetentionSummaries"] = EntityRetentionSummaries;
                props["HasWarnings"] = HasWarnings;
            }

            public readonly List<EntityRetentionOperationSummary> EntityRetentionSummaries =
                new List<EntityRetentionOperationSummary>();
        }
    }
}
