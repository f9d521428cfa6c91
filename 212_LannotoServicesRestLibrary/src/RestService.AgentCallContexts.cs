/*
 * Runs RestService operations against an agent service proxy. Each nested context class holds one
 * operation's inputs and outputs as fields. Its single method takes an IAgentService, casts it to
 * the agent interface it needs (configuration, maintenance, history or VM summary), makes the
 * calls, and writes the ServiceReturn and any results back into the fields. The caller fills the
 * input fields before the call and reads result and the output fields afterwards. In most methods,
 * a step that does not return Success ends the method, and result keeps that failed return.
 */
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Mappers.BackupData;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Rest.Library.Interface;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using System;
using System.Collections.Generic;
using System.Linq;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;
using VirtualMachineBase = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachineBase;

namespace Lannoto.Services.Rest.Library
{
    public partial class RestService : IRestService
    {
        private sealed partial class AddDiscoveredVirtualMachineContext
        {
            /// <summary>
            /// Matches the requested hypervisor VM against the agent's VM summaries and, when it is
            /// discovered but not yet configured, creates a configuration entry for it. The outcome
            /// shows in fields: alreadyConfiguredVmId when the match already has a
            /// VirtualMachineId, one of the multipleFound flags when the match is ambiguous, and
            /// foundInDiscovery plus addedLannotoVirtualMachineRef when a create is attempted and
            /// succeeds.
            /// </summary>
            internal void AddDiscoveredVirtualMachine(IAgentService serviceProxy)
            {
                IAgentService agentService = serviceProxy;
                string sessionToken = request.sessionToken;
                List<ClusterVmIdentifier> clusterVmIdentifiers;
                // With a hypervisor ref, the summary query is narrowed to that one cluster and
                // system id pair. Without one, an empty identifier list is passed, and the match
                // is then made by system id alone against whatever summaries come back.
                if (!String.IsNullOrEmpty(request.lannotoHypervisorRef))
                {
                    clusterVmIdentifiers = new List<ClusterVmIdentifier>();
                    clusterVmIdentifiers.Add(new ClusterVmIdentifier() { ClusterId = request.lannotoHypervisorRef, VirtualMachineSystemId = request.hypervisorVirtualMachineUuid });
                }
                else
                {
                    clusterVmIdentifiers = new List<ClusterVmIdentifier>();
                }

                IEnumerable<VirtualMachineSummary> summaries;
                result = ((IAgentVirtualMachineSummary)agentService).GetVirtualMachineSummary(sessionToken, clusterVmIdentifiers, out summaries);
                // A non-success return or null summaries ends the method with result holding that
                // return and no output field set.
                if (result.ReturnResult == Lannoto.Contracts.Data.Services.ServiceReturnResult.Success && summaries != null)
                {
                    List<VirtualMachineSummary> matches;
                    Func<VirtualMachineSummary, bool> newFilter;
                    if (String.IsNullOrEmpty(request.lannotoHypervisorRef))
                    {
                        List<VirtualMachineSummary> summaryList = summaries.ToList();
                        Func<VirtualMachineSummary, bool> systemIdFilter = request.cachedSystemIdFilter;
                        if (systemIdFilter == null)
                        {
                            // The filter delegate is cached on request, so later calls reuse it. It
                            // captures request, so it always reads the current field values. It throws
                            // if a summary's VirtualMachineSystemId is null.
                            request.cachedSystemIdFilter = newFilter = (VirtualMachineSummary vm) => vm.VirtualMachineSystemId.Equals(request.hypervisorVirtualMachineUuid, StringComparison.OrdinalIgnoreCase);
                            systemIdFilter = newFilter;
                        }

                        // Example: two summaries whose system ids both equal the requested uuid,
                        // ignoring case, give Count 2. That sets multipleFoundInSummary, so no VM
                        // is created.
                        matches = summaryList.Where<VirtualMachineSummary>(systemIdFilter).ToList();
                        if (matches.Count > 1)
                        {
                            Tracer.Warn(String.Format("VmSystemId: {0} is not unique in VmSummary", request.hypervisorVirtualMachineUuid), (object)request.restService, "AddVirtualMachineToLannotoConfiguration");
                            multipleFoundInSummary = true;
                        }
                    }
                    else
                    {
                        List<VirtualMachineSummary> summaryList = summaries.ToList();
                        Func<VirtualMachineSummary, bool> clusterFilter = request.cachedClusterFilter;
                        if (clusterFilter == null)
                        {
                            // Cached on request the same way as the system id filter, but a match
                            // also needs ClusterId to equal lannotoHypervisorRef, ignoring case. A
                            // summary with a null ClusterId and a matching system id makes the
                            // filter throw.
                            request.cachedClusterFilter = newFilter = (VirtualMachineSummary vm) => vm.VirtualMachineSystemId.Equals(request.hypervisorVirtualMachineUuid, StringComparison.OrdinalIgnoreCase) && vm.ClusterId.Equals(request.lannotoHypervisorRef, StringComparison.OrdinalIgnoreCase);

                            clusterFilter = newFilter;
                        }

                        matches = summaryList.Where<VirtualMachineSummary>(clusterFilter).ToList();
                        if (matches.Count > 1)
                        {
                            Tracer.Warn(String.Format("VmSystemId: {0} is not unique in the Cluster", request.hypervisorVirtualMachineUuid), (object)request.restService, "AddVirtualMachineToLannotoConfiguration");
                            multipleFoundInCluster = true;
                        }
                    }

                    // Only an unambiguous lookup goes on. Zero matches leaves every output field
                    // unset while result still holds the summary call's Success.
                    if (!multipleFoundInSummary && !multipleFoundInCluster)
                    {
                        VirtualMachineSummary summary = matches.FirstOrDefault();
                        if (summary != null)
                        {
                            // A non-empty VirtualMachineId means the VM already has a
                            // configuration entry, so its id is returned and no second entry is
                            // created.
                            if (!String.IsNullOrEmpty(summary.VirtualMachineId))
                            {
                                alreadyConfiguredVmId = summary.VirtualMachineId;
                                return;
                            }
                            else
                            {
                                foundInDiscovery = true;
                                // The new entry gets a fresh GUID as its id and copies host,
                                // system id and name from the summary. Its type is always HyperV,
                                // whatever the summary says.
                                VirtualMachineDei virtualMachine = new VirtualMachineDei()
                                {
                                    VirtualMachineId = Guid.NewGuid().ToString(),
                                    HostId = summary.HostId,
                                    VirtualMachineType = VirtualMachineType.HyperV,
                                    VirtualMachineSystemId = summary.VirtualMachineSystemId,
                                    VirtualMachineName = summary.VirtualMachineName
                                };

                                IEnumerable<KeyValuePair<string, HostVmIdentifier>> createdVirtualMachines;
                                result = ((IAgentConfiguration)serviceProxy).ConfigCreateVirtualMachines(request.sessionToken, new List<VirtualMachineDei>
                                {
                                    virtualMachine
                                }, true, out createdVirtualMachines);
                                if (result.ReturnResult == Lannoto.Contracts.Data.Services.ServiceReturnResult.Success)
                                {
                                    // Only one VM is sent, so the first returned key is taken as
                                    // the new VM's reference. First throws if the call succeeds
                                    // but returns no entries.
                                    addedLannotoVirtualMachineRef = createdVirtualMachines.First<KeyValuePair<string, HostVmIdentifier>>().Key;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Assigns one configured VM to the pool that owns a given backup location. configUpdated
        /// becomes true only when the final upsert returns Success.
        /// </summary>
        private sealed class AssignVmsToPoolContext
        {
            public string sessionToken;
            public string backupLocationId;
            public string lannotoVirtualMachineRef;
            public Lannoto.Contracts.Data.Services.ServiceReturn result;
            public bool configUpdated;

            internal void AssignVmToPool(IAgentService serviceProxy)
            {
                BackupLocation location;
                result = ((IAgentConfiguration)serviceProxy).ConfigGetBackupLocation(sessionToken, backupLocationId, out location);
                if (result.ReturnResult == Lannoto.Contracts.Data.Services.ServiceReturnResult.Success && location != null)
                {
                    // The single-entry map from pool id to this VM's ref goes into the first or
                    // the second assignment argument of the upsert, depending on whether the pool
                    // is primary.
                    Dictionary<string, List<string>> poolAssignments = new Dictionary<string, List<string>>() { { location.BackupLocationPoolId, new List<string>() { lannotoVirtualMachineRef } } };
                    Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool pool;
                    result = ((IAgentConfiguration)serviceProxy).ConfigGetBackupLocationPool(sessionToken, location.BackupLocationPoolId, out pool, false);
                    if (result.ReturnResult == Lannoto.Contracts.Data.Services.ServiceReturnResult.Success && pool != null)
                    {
                        // A primary pool is sent in the first assignment argument with all other
                        // collections empty. A non-primary pool goes in the second argument, and
                        // the VM's current offsite pools are sent again in the last argument, each
                        // mapped to this VM.
                        if (pool.IsPrimary)
                        {
                            result = ((IAgentConfiguration)serviceProxy).ConfigUpsertVirtualMachinesBackupLocation(sessionToken, poolAssignments, new Dictionary<string, List<string>>(), new List<string>(), new List<string>(), new Dictionary<string, List<string>>(), true);
                        }
                        else
                        {
                            List<string> offsitePoolIds = new List<string>();
                            // offsitePoolIds is passed by ref, so the call may fill or replace it.
                            // A failed return ends the method with configUpdated still false.
                            result = ((IAgentConfiguration)serviceProxy).ConfigGetAssignedOffsitePoolsForVm(sessionToken, lannotoVirtualMachineRef, ref offsitePoolIds);
                            if (result.ReturnResult != Lannoto.Contracts.Data.Services.ServiceReturnResult.Success)
                            {
                                return;
                            }

                            Dictionary<string, List<string>> offsiteAssignments = new Dictionary<string, List<string>>();
                            // A null or empty offsite list leaves offsiteAssignments empty, and
                            // the upsert then carries only the non-primary pool.
                            if (offsitePoolIds != null && offsitePoolIds.Any())
                            {
                                foreach (string offsitePoolId in offsitePoolIds)
                                {
                                    offsiteAssignments.Add(offsitePoolId, new List<string>() { lannotoVirtualMachineRef });
                                }
                            }

                            result = ((IAgentConfiguration)serviceProxy).ConfigUpsertVirtualMachinesBackupLocation(sessionToken, new Dictionary<string, List<string>>(), poolAssignments, new List<string>(), new List<string>(), offsiteAssignments, true);
                        }

                        if (result.ReturnResult == Lannoto.Contracts.Data.Services.ServiceReturnResult.Success)
                        {
                            configUpdated = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads every backup location pool in one call, passing null for the nullable argument and
        /// false for the last flag. result and backupLocationPools come straight from the call.
        /// </summary>
        private sealed class BackupLocationPoolsContext
        {
            public string sessionToken;
            public Lannoto.Contracts.Data.Services.ServiceReturn result;
            public IEnumerable<Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool> backupLocationPools;

            internal void GetBackupLocationPools(IAgentService serviceProxy)
            {
                result = ((IAgentConfiguration)serviceProxy).ConfigGetBackupLocationPools(sessionToken, out backupLocationPools, default(bool?), false);
            }
        }

        private sealed class AddUpdateBackupLocationContext
        {
            public string sessionToken;
            public Lannoto.Contracts.Dto.Rest.BackupLocationWithCredentails backupLocation;
            public Lannoto.Services.Rest.Library.Interface.Responses.SimpleResponse response;
            public Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation configLocation;
            public Lannoto.Contracts.Data.Services.ServiceReturn result;
            /// <summary>
            /// Set when the stored pool holds a number of locations other than one. The update then
            /// stops before any write.
            /// </summary>
            public bool driveRotationDetected;
            public Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool backupLocationPool;
            public List<Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool> backupLocationPools;
            public IEnumerable<Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool> updatedBackupLocationPools;
            /// <summary>
            /// Filled on the add path when an equal pool already exists. The add stops and this id
            /// is the only sign of it.
            /// </summary>
            public string existingBackupLocationPoolId;

            /// <summary>
            /// An empty configLocation.ID means add; otherwise the location is updated. On update,
            /// the stored location's credential id is copied onto the incoming object, the stored
            /// pool must hold exactly one location, and the pool list is upserted. On both paths, a
            /// successful upsert puts the id of the single returned location into response.Data.
            /// </summary>
            internal void AddUpdateBackupLocation(IAgentService serviceProxy)
            {
                if (!String.IsNullOrEmpty(configLocation.ID))
                {
                    Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation originalLocation;
                    // The stored location is read for its credential id and its
                    // BackupLocationPoolId, both used below.
                    result = ((IAgentConfiguration)serviceProxy).ConfigGetBackupLocation(sessionToken, backupLocation.BackupLocationId, out originalLocation);
                    if (result.ReturnResult != Lannoto.Contracts.Data.Services.ServiceReturnResult.Success)
                    {
                        return;
                    }

                    // Each location kind keeps its credential under its own property, so the cast
                    // follows the stored LocationType. A cast throws if configLocation's runtime
                    // type does not match that kind. Any other LocationType leaves the credentials
                    // untouched.
                    switch (originalLocation.LocationType)
                    {
                        case Vmb.SharedContracts.Data.Config.LocationType.LocalDrive:
                            ((Vmb.SharedContracts.Data.Config.LocalBackupLocation)configLocation).SharedAsCredentials.ID = ((Vmb.SharedContracts.Data.Config.LocalBackupLocation)originalLocation).SharedAsCredentials.ID;
                            break;
                        case Vmb.SharedContracts.Data.Config.LocationType.Network:
                            ((Vmb.SharedContracts.Data.Config.NetworkBackupLocation)configLocation).Credential.ID = ((Vmb.SharedContracts.Data.Config.NetworkBackupLocation)originalLocation).Credential.ID;
                            break;
                        case Vmb.SharedContracts.Data.Config.LocationType.Cloud:
                            ((Vmb.SharedContracts.Data.Config.ServerBackupLocation)configLocation).Credential.ID = ((Vmb.SharedContracts.Data.Config.ServerBackupLocation)originalLocation).Credential.ID;
                            break;
                        case Vmb.SharedContracts.Data.Config.LocationType.S3Cloud:
                            ((Vmb.SharedContracts.Data.Config.S3BackupLocation)configLocation).Credential.ID = ((Vmb.SharedContracts.Data.Config.S3BackupLocation)originalLocation).Credential.ID;
                            break;
                        case Vmb.SharedContracts.Data.Config.LocationType.CloudAppRecovery:
                            ((Vmb.SharedContracts.Data.Config.CloudBackupLocation)configLocation).Credential.ID = ((Vmb.SharedContracts.Data.Config.CloudBackupLocation)originalLocation).Credential.ID;
                            break;
                        default:
                            break;
                    }

                    Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool originalPool;
                    result = ((IAgentConfiguration)serviceProxy).ConfigGetBackupLocationPool(sessionToken, originalLocation.BackupLocationPoolId, out originalPool, false);
                    if (result.ReturnResult != Lannoto.Contracts.Data.Services.ServiceReturnResult.Success)
                    {
                        return;
                    }

                    // Example: a stored pool with two locations gives Count 2, so
                    // driveRotationDetected is set and the method returns with result still
                    // Success and nothing upserted.
                    if (originalPool.BackupLocations.Count != 1)
                    {
                        driveRotationDetected = true;
                        return;
                    }

                    if (result.ReturnResult != Lannoto.Contracts.Data.Services.ServiceReturnResult.Success)
                    {
                        return;
                    }

                    // The upsert sends backupLocationPools, not backupLocationPool. This pool id
                    // therefore reaches the call only when the list holds this same object.
                    backupLocationPool.ID = originalLocation.BackupLocationPoolId;
                    result = ((IAgentConfiguration)serviceProxy).ConfigUpsertBackupLocationPools(sessionToken, backupLocationPools, out updatedBackupLocationPools);
                    if (result.ReturnResult == Lannoto.Contracts.Data.Services.ServiceReturnResult.Success)
                    {
                        // Single throws unless exactly one pool comes back holding exactly one
                        // location.
                        response.Data = updatedBackupLocationPools.Single<Vmb.SharedContracts.Data.Config.BackupLocationPool>().BackupLocations.Single<Vmb.SharedContracts.Data.Config.BackupLocation>().ID;
                        return;
                    }
                }
                else
                {
                    // Only the first pool in the list is checked for an existing match. First
                    // throws if the list is empty.
                    result = ((IAgentConfiguration)serviceProxy).ConfigBackupLocationPoolExists(sessionToken, backupLocationPools.First(), out existingBackupLocationPoolId);
                    if (result.ReturnResult != Lannoto.Contracts.Data.Services.ServiceReturnResult.Success)
                    {
                        return;
                    }

                    // A duplicate ends the add with result still Success and response.Data unset,
                    // so callers tell a duplicate apart by existingBackupLocationPoolId.
                    if (!String.IsNullOrEmpty(existingBackupLocationPoolId))
                    {
                        return;
                    }

                    result = ((IAgentConfiguration)serviceProxy).ConfigUpsertBackupLocationPools(sessionToken, backupLocationPools, out updatedBackupLocationPools);
                    if (result.ReturnResult == Lannoto.Contracts.Data.Services.ServiceReturnResult.Success)
                    {
                        response.Data = updatedBackupLocationPools.Single<Vmb.SharedContracts.Data.Config.BackupLocationPool>().BackupLocations.Single<Vmb.SharedContracts.Data.Config.BackupLocation>().ID;
                    }
                }
            }
        }

        /// <summary>
        /// Reads backup schedules and sandbox restore settings, each only when its include flag is
        /// set. When both run, result holds the second call's return. When neither runs, result is
        /// left as the caller set it.
        /// </summary>
        private sealed class BackupSchedulesContext
        {
            public string sessionToken;
            public bool includeBackupSchedulesBoolean;
            public Lannoto.Contracts.Data.Services.ServiceReturn result;
            public IEnumerable<BackupSchedule> configBackupSchedules;
            public bool includeSandboxRestoreSchedulesBoolean;
            public IEnumerable<Lannoto.Contracts.Data.Config.SandboxRestoreSetting> configSandboxSchedules;

            internal void GetSchedules(IAgentService serviceProxy)
            {
                // The per-schedule VM maps are required out arguments; their contents are not
                // kept.
                Dictionary<BackupSchedule, List<VirtualMachineBase>> scheduleVirtualMachines = null;
                if (includeBackupSchedulesBoolean)
                {
                    result = ((IAgentConfiguration)serviceProxy).ConfigGetSchedules(sessionToken, false, JobOperationType.Backup, out configBackupSchedules, out scheduleVirtualMachines, false);
                }

                Dictionary<Lannoto.Contracts.Data.Config.SandboxRestoreSetting, List<VirtualMachineBase>> sandboxSettingVirtualMachines = null;
                if (includeSandboxRestoreSchedulesBoolean)
                {
                    result = ((IAgentConfiguration)serviceProxy).ConfigGetSandboxRestoreSettings(sessionToken, out configSandboxSchedules, out sandboxSettingVirtualMachines, false);
                }
            }
        }

        /// <summary>
        /// Creates a backup schedule only when no matching one exists. existsResult and result stay
        /// separate, so the caller can tell a failed lookup from a failed create. If a match
        /// exists, result is not touched and existingScheduleId holds the match.
        /// </summary>
        private sealed class CreateBackupScheduleContext
        {
            public string sessionToken;
            public Lannoto.Contracts.Data.Services.ServiceReturn existsResult;
            public BackupSchedule mappedBackupSchedule;
            public string existingScheduleId;
            public Lannoto.Contracts.Data.Services.ServiceReturn result;
            public IEnumerable<string> schedulesIds;

            internal void CreateBackupScheduleIfMissing(IAgentService serviceProxy)
            {
                existsResult = ((IAgentConfiguration)serviceProxy).ConfigBackupScheduleExists(sessionToken, mappedBackupSchedule, out existingScheduleId);
                if (existsResult.ReturnResult == Lannoto.Contracts.Data.Services.ServiceReturnResult.Success && String.IsNullOrEmpty(existingScheduleId))
                {
                    result = ((IAgentConfiguration)serviceProxy).ConfigCreateBackupSchedules(sessionToken, new List<BackupSchedule>
                    {
                        mappedBackupSchedule
                    }, out schedulesIds);
                }
            }
        }

        /// <summary>
        /// Runs a free-space cleanup for one VM on one backup location. It loads the stored
        /// location, points it at the folder from the wizard data, builds a single
        /// RetentionParameters and starts the retention job. jobId and operationSuccess report the
        /// outcome.
        /// </summary>
        private sealed class RetentionJobContext
        {
            public string sessionToken;
            public Lannoto.Services.Rest.Library.Interface.POST.FreeSpaceWizardOperationData freeSpaceWizardOperationData;
            public DateTime versionTime;
            public string jobId;
            public Lannoto.Contracts.Data.Services.ServiceReturn result;
            public bool operationSuccess;

            internal void PerformRetentionJob(IAgentService serviceProxy)
            {
                BackupLocation backupLocation;
                result = ((IAgentConfiguration)serviceProxy).ConfigGetBackupLocation(sessionToken, freeSpaceWizardOperationData.BackupLocationId, out backupLocation);
                if (result.ReturnResult == Lannoto.Contracts.Data.Services.ServiceReturnResult.Success && backupLocation != null)
                {
                    // The loaded location's path is rewritten from BackupFolderPath for each kind.
                    // A local location loses its share path and share credentials, and its
                    // Directory gets the folder path minus its first three characters, so
                    // "E:\Data" becomes "Data". Network and server locations take the whole path.
                    // Other kinds keep their stored path.
                    if (backupLocation is LocalBackupLocation)
                    {
                        LocalBackupLocation localBackupLocation = ((LocalBackupLocation)backupLocation);
                        if (!String.IsNullOrEmpty(localBackupLocation.SharedAsPath))
                        {
                            ((LocalBackupLocation)backupLocation).SharedAsPath = null;
                        }

                        if (localBackupLocation.SharedAsCredentials != null)
                        {
                            ((LocalBackupLocation)backupLocation).SharedAsCredentials = null;
                        }

                        ((LocalBackupLocation)backupLocation).Directory = freeSpaceWizardOperationData.BackupFolderPath.Substring(3);
                    }
                    else if (backupLocation is NetworkBackupLocation)
                    {
                        ((NetworkBackupLocation)backupLocation).UncPath = freeSpaceWizardOperationData.BackupFolderPath;
                    }
                    else if (backupLocation is ServerBackupLocation)
                    {
                        ((ServerBackupLocation)backupLocation).RealmFolderPath = freeSpaceWizardOperationData.BackupFolderPath;
                    }

                    // The VM is named by cluster, host and hypervisor system id, not by a
                    // configured VM ref. The host object repeats the same host and cluster ids.
                    VirtualMachineRestoreDetails virtualMachineRestoreDetails = new VirtualMachineRestoreDetails
                    {
                        ClusterId = freeSpaceWizardOperationData.ClusterId,
                        VirtualMachineSystemId = freeSpaceWizardOperationData.HypervisorVirtualMachineSystemId,
                        HostId = freeSpaceWizardOperationData.HostId
                    };
                    Vmb.SharedContracts.Data.Config.Host hostDetail = new Vmb.SharedContracts.Data.Config.Host() { ID = freeSpaceWizardOperationData.HostId, ClusterId = freeSpaceWizardOperationData.ClusterId };
                    // Versions older than versionTime are removed. DeleteFolder follows the
                    // wizard's DeleteAll flag, the version format is the mapper's latest, the
                    // customer id is empty, and data files are not shrunk.
                    RetentionParameters param = new RetentionParameters()
                    {
                        VirtualMachine = virtualMachineRestoreDetails,
                        Host = hostDetail,
                        ClusterId = freeSpaceWizardOperationData.ClusterId,
                        BackupLocation = backupLocation,
                        DeleteOlderThan = versionTime,
                        IsPrimaryLocation = freeSpaceWizardOperationData.IsPrimary,
                        DeleteFolder = freeSpaceWizardOperationData.DeleteAll,
                        VersionFormat = BackupVersionFormatMapper.LatestBackupVersionFormat,
                        CustomerId = String.Empty,
                        ShrinkDataFiles = false
                    };
                    List<RetentionParameters> retentionParameters = new List<RetentionParameters>() { param };

                    Dictionary<HostVmBackupLocationIdentifier, long> retentionCleanupData;
                    // The wizard's security challenge credentials are mapped to the agent's type.
                    // The cleanup sizes returned per location are not kept, and jobId is written
                    // straight into the field.
                    result = ((IAgentMaintenance)serviceProxy).PerformRetentionJob(sessionToken, retentionParameters, Mappers.SecurityChallengeCredentialsMapper.ToSecurityChallengeCredentials(freeSpaceWizardOperationData.SecurityChallengeCredentials), out retentionCleanupData, out jobId);

                    if (result.ReturnResult == Lannoto.Contracts.Data.Services.ServiceReturnResult.Success)
                    {
                        operationSuccess = true;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the job history of one configured VM into details. Entries are filtered by
        /// operation type, an optional result filter and the date range, and paging stops near
        /// topItemsCountInteger.
        /// </summary>
        private sealed class BackupDetailsContext
        {
            public string sessionToken;
            public string lannotoVirtualMachineRef;
            public Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType jobOperationType;
            public RestService restService;
            public Lannoto.Contracts.Data.Services.ServiceReturn result;
            public VirtualMachine resolvedVirtualMachine;
            public Lannoto.Contracts.Data.Jobs.ArchivedJobQueryParameters queryParams;
            /// <summary>
            /// 1 keeps only successful jobs, 2 keeps only failed ones. Any other value adds no
            /// result filter.
            /// </summary>
            public short filterInteger;
            public Nullable<DateTime> convertedDateTimeFrom;
            public Nullable<DateTime> convertedDateTimeTo;
            public int topItemsCountInteger;
            /// <summary>
            /// Set when a page read or the final end-query call does not return Success. result on
            /// its own shows only the last call.
            /// </summary>
            public bool failed;
            public List<Lannoto.Contracts.Dto.Rest.OperationBackupDetails> details;

            internal void GetBackupDetails(IAgentService serviceProxy)
            {
                bool hasMore = false;
                List<Lannoto.Contracts.Data.Jobs.ArchivedJob> results = null;
                List<VirtualMachine> virtualMachines;
                result = ((IAgentConfiguration)serviceProxy).ConfigGetVirtualMachine(sessionToken, new List<string>
                {
                    lannotoVirtualMachineRef
                }, out virtualMachines);
                // Only the first returned VM is used. A failed or empty lookup leaves
                // resolvedVirtualMachine as it was, so unless the caller set it, no history query
                // runs.
                if (result.ReturnResult == Lannoto.Contracts.Data.Services.ServiceReturnResult.Success && virtualMachines.Any<VirtualMachine>())
                {
                    resolvedVirtualMachine = virtualMachines.First();
                    queryParams.HostVmIdentifiers = new List<HostVmIdentifier>
                    {
                        new HostVmIdentifier(){ HostId = resolvedVirtualMachine.HostId, VirtualMachineSystemId = resolvedVirtualMachine.VirtualMachineSystemId}
                    };
                    queryParams.JobType = new Vmb.SharedContracts.Data.Jobs.JobType()
                    {
                        OperationType = jobOperationType
                    };
                    // Values other than 1 and 2 leave ResultTypes as it already stands on
                    // queryParams.
                    switch (filterInteger)
                    {
                        case 1:
                            queryParams.ResultTypes = new List<Vmb.SharedContracts.Data.Controllers.BaseResult>
                            {
                                Vmb.SharedContracts.Data.Controllers.BaseResult.Success
                            };
                            break;
                        case 2:
                            queryParams.ResultTypes = new List<Vmb.SharedContracts.Data.Controllers.BaseResult>
                            {
                                Vmb.SharedContracts.Data.Controllers.BaseResult.Failed
                            };
                            break;
                    }
                }
                if (resolvedVirtualMachine != null)
                {
                    string historyQueryId;
                    result = ((IAgentHistory)serviceProxy).BeginJobHistoryQuery(sessionToken, out historyQueryId, convertedDateTimeFrom, convertedDateTimeTo, queryParams);
                    if (result.ReturnResult == Lannoto.Contracts.Data.Services.ServiceReturnResult.Success)
                    {
                        // Each page asks for up to topItemsCountInteger entries, and paging stops
                        // when the agent reports no more or details reaches the limit. Example:
                        // limit 10, a first page of 6 with more pending, then a second page of 10,
                        // gives 16 entries.
                        do
                        {
                            result = ((IAgentHistory)serviceProxy).GetNextJobHistoryEntries(sessionToken, historyQueryId, out results, out hasMore, topItemsCountInteger);
                            if (result.ReturnResult != Lannoto.Contracts.Data.Services.ServiceReturnResult.Success)
                            {
                                // A failed page sets the flag but does not leave the loop. The
                                // mapping and the hasMore test still run.
                                failed = true;
                            }
                            foreach (Lannoto.Contracts.Data.Jobs.ArchivedJob archivedJob in results)
                            {
                                // Each archived job is mapped with the product name from the brand
                                // manager and the service's legacy logger.
                                details.Add(Mappers.JobMapper.MapBackup(archivedJob, restService.providerFactory.ProductBrandManager.ProductName, restService.legacyLogger));
                            }
                        }
                        while (hasMore && details.Count < topItemsCountInteger);

                        // The query is ended once paging stops, even after a failed page. result
                        // then holds this call's return.
                        result = ((IAgentHistory)serviceProxy).EndJobHistoryQuery(sessionToken, historyQueryId);
                        if (result.ReturnResult != Lannoto.Contracts.Data.Services.ServiceReturnResult.Success)
                        {
                            failed = true;
                        }
                    }
                }
            }
        }
    }
}
