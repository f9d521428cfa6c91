/*
 * Exposes the agent's replication, history and configured-restore operations as service calls that
 * return ServiceReturn results. Most methods first check the session token, then work through a
 * config unit of work obtained from providerFactory, then call further providers. Every failure is
 * caught and turned into an Error result carrying a fixed code string, so exceptions never leave
 * these methods. Methods that change replication settings follow one order: save the config unit
 * of work, call OnConfigurationUpdateTrigger, update the replication summary or status, and
 * finally send infrastructure to the portal.
 */
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Charts;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.LocationManagement;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.ReplicationSummary;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Mappers;
using Lannoto.Services.Agent.Interface;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    public partial class AgentService : IAgentService, IAgentConnectivity, IAgentConfiguration, IAgentInstallers,
        IAgentCharts, IAgentCallbacks, IAgentLicensing, IAgentVirtualMachineSummary, IAgentHostEnvironment,
        IAgentErrorHistory, IAgentErrorReport, IAgentHistory, IAgentDriveManagement, IAgentExchangeItemLevelRestore,
        IAgentReports, IAgentInstantBoot, IAgentNotifications, IAgentMspLink, IAgentJobManagement,
        IAgentItemLevelRestore, IAgentFileSystem, IAgentActivity, IAgentRestoreOperations, IAgentMaintenance,
        IAgentCentralMonitoringConsole, IAgentDataVerification, IAgentReplication, IAgentProxySettings,
        IAgentProfileMigration
    {
        #region Replication

        /// <summary>
        /// Stores replication settings for the given machines and records the setup in the
        /// replication summary, using the first location of the replication pool to find a staging
        /// username.
        /// </summary>
        public ServiceReturn SetupReplication(List<VirtualMachineHostDei> virtualMachineIdentifiers,
            string replicationPoolId, ReplicationTargetHostSummary targetHostDetails,
            CdpMaxFrequency cdpFrequency, string settingsReplicationTargetHostId)
        {
            try
            {
                // Declared outside the using block so the pool read inside the unit of work is
                // still available after that block is disposed.
                BackupLocationPool backupLocationPool;
                // The false flag is passed here and in the other methods that call SaveChanges;
                // read-only paths pass true.
                using (var unitOfWork = providerFactory.Config.GetConfigUow(false))
                {
                    unitOfWork.VirtualMachines.SetupReplicationSettings(virtualMachineIdentifiers,
                        replicationPoolId, cdpFrequency, settingsReplicationTargetHostId);
                    // The pool is fetched in the same unit of work, before SaveChanges, by the
                    // same id just written into the settings.
                    backupLocationPool = unitOfWork.BackupLocationPools.Get(replicationPoolId);

                    unitOfWork.SaveChanges();
                }

                // Runs only after the using block has saved and disposed the unit of work, so the
                // trigger follows stored settings.
                OnConfigurationUpdateTrigger();

                // Stays empty unless the lookup below succeeds, and an empty username is still
                // passed to the summary.
                var replicationLocationStagingUsername = string.Empty;
                try
                {
                    // Any failure is swallowed here: a null pool, an empty BackupLocations (First
                    // throws), or a first location that is not a ServerBackupLocation (the as cast
                    // gives null, then Credential throws).
                    replicationLocationStagingUsername =
                        (backupLocationPool.BackupLocations.First() as ServerBackupLocation).Credential.Username;
                }
                catch (Exception)
                {
                    // ignored
                }

                // Runs after the config is saved, so the summary upsert is skipped if saving or
                // the trigger throws.
                providerFactory.ReplicationSummary.UpsertReplicationSetup(virtualMachineIdentifiers,
                    targetHostDetails, replicationLocationStagingUsername);

                providerFactory.MspProvider.SafePortalSendInfrastructureAsync(true, true);

                return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                // The inner exception keeps the original failure while the outer message carries
                // only the code string.
                return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Error,
                    new Exception($"ALTERR_AGENTSERVICE_REPLICATION_002", ex));
            }
        }

        /// <summary>
        /// Turns replication off for the given machines, optionally also turning off CDP, then
        /// removes their replication summary entries.
        /// </summary>
        public ServiceReturn DisableReplication(string sessionToken,
            List<VirtualMachineDei> virtualMachineIdentifiers, bool disableCdp = false)
        {
            try
            {
                // A bad token returns InvalidSessionToken before any data is touched.
                if (!VerifySessionToken(sessionToken))
                {
                    return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.InvalidSessionToken,
                        new Exception($"ALTERR_AGENTSERVICE_REPLICATION_003"));
                }

                using (var unitOfWork = providerFactory.Config.GetConfigUow(false))
                {
                    unitOfWork.VirtualMachines.DisableReplication(virtualMachineIdentifiers);
                    // CDP is turned off only when the caller asks for it, and in the same unit of
                    // work, so both changes are saved together by one SaveChanges.
                    if (disableCdp)
                    {
                        unitOfWork.VirtualMachines.DisableCdp(virtualMachineIdentifiers);
                    }

                    unitOfWork.SaveChanges();
                }

                OnConfigurationUpdateTrigger();

                // The summary rows are deleted only after the config change is saved and the
                // trigger has run.
                providerFactory.ReplicationSummary.DeleteReplication(virtualMachineIdentifiers);

                providerFactory.MspProvider.SafePortalSendInfrastructureAsync(true, true);

                return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Error,
                    new Exception($"ALTERR_AGENTSERVICE_REPLICATION_004", ex));
            }
        }

        /// <summary>
        /// Stores the pause flag for the given machines, then asks the status provider to refresh
        /// their replication status.
        /// </summary>
        public ServiceReturn PauseReplication(string sessionToken,
            List<VirtualMachineDei> virtualMachineIdentifiers, bool pauseResume)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.InvalidSessionToken,
                        new Exception($"ALTERR_AGENTSERVICE_REPLICATION_005"));
                }

                using (var unitOfWork = providerFactory.Config.GetConfigUow(false))
                {
                    // The pauseResume value is passed through unchanged; what true or false means
                    // is decided by PauseReplication.
                    unitOfWork.VirtualMachines.PauseReplication(virtualMachineIdentifiers, pauseResume);

                    unitOfWork.SaveChanges();
                }

                OnConfigurationUpdateTrigger();

                // Only the VirtualMachineId of each identifier is passed on, so two identifiers
                // with the same id yield that id twice.
                providerFactory.ReplicationClientStatusProvider.UpdateReplicationStatusAsync(
                    virtualMachineIdentifiers.Select(x => x.VirtualMachineId).ToList());

                providerFactory.MspProvider.SafePortalSendInfrastructureAsync(true, true);

                return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Error,
                    new Exception($"ALTERR_AGENTSERVICE_REPLICATION_006", ex));
            }
        }

        /// <summary>
        /// Passes the machines to the status provider and returns Success without a payload.
        /// </summary>
        public ServiceReturn GetReplicationVmsBootStatus(string sessionToken,
            List<VirtualMachineHostDei> virtualMachineIdentifiers)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.InvalidSessionToken,
                        new Exception($"ALTERR_AGENTSERVICE_REPLICATION_007"));
                }

                // Nothing from this call is read here, so the returned result cannot tell whether
                // boot statuses were obtained.
                providerFactory.ReplicationClientStatusProvider.GetReplicationVmsBootStatusAsync(
                    virtualMachineIdentifiers);

                return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Error,
                    new Exception($"ALTERR_AGENTSERVICE_REPLICATION_008", ex));
            }
        }

        /// <summary>
        /// Builds one summary item for each machine that has a primary backup location, reusing a
        /// stored replication summary when one matches and creating a placeholder otherwise.
        /// </summary>
        public List<VirtualMachineReplicationSummary>
            GetVirtualMachineReplicationSummaryWithUnconfigured()
        {
            var summaryItems = new List<VirtualMachineReplicationSummary>();
            // Materialized with ToList so the lookups in the loop below search a fixed list
            // instead of calling the provider again.
            var currentSummaryItems =
                providerFactory.ReplicationSummary.GetVirtualMachineReplicationSummary().ToList();

            List<VirtualMachineBase> virtualMachineUnconfiguredList;
            IEnumerable<HostBase> virtualMachineHosts;

            //Retrieve VMs and the hosts they are a part of
            using (var unitOfWork = providerFactory.Config.GetConfigUow(true))
            {
                // Passes an empty string and false; the resulting list is then filtered to
                // machines that have a primary backup location.
                var virtualMachines = unitOfWork.VirtualMachines.GetVirtualMachinesBase("", false);
                // Only return filtered list, those that are configured for backup, as replication cannot run without backup
                virtualMachineUnconfiguredList =
                    virtualMachines.Where(x => !String.IsNullOrWhiteSpace(x.PrimaryBackupLocationId)).ToList();
                // The hosts are read inside the same unit of work as the machines, so both come
                // from one read.
                virtualMachineHosts = unitOfWork.Hosts.GetHostDetailsOnly();
            }

            foreach (var vm in virtualMachineUnconfiguredList)
            {
                // Each machine is matched to its host by comparing the host ID with the machine's
                // HostId.
                var host = virtualMachineHosts.FirstOrDefault(f => f.ID == vm.HostId);

                // A stored summary counts as a match only when cluster id, machine id and machine
                // system id all agree; a summary for a machine left out by the filter above never
                // appears in the result.
                var replicationSummary = currentSummaryItems.FirstOrDefault(w =>
                    w.ClusterId == host.ClusterId && w.VirtualMachineId == vm.ID &&
                    w.VirtualMachineSystemId == vm.VirtualMachineSystemId);

                // A matching summary object is updated in place, and its CDP values are
                // overwritten with the machine's current backup settings.
                if (replicationSummary != null)
                {
                    replicationSummary.HasReplication = true;
                    replicationSummary.CdpEnabled = vm.BackupSettings.CdpEnabled;
                    replicationSummary.CdpFrequency = vm.BackupSettings.CdpFrequency;
                }
                else
                {
                    // A placeholder gets HasReplication false and takes its host fields from the
                    // matched host and its CDP fields from the machine. Id is filled from vm.ID,
                    // the same value as VirtualMachineId.
                    replicationSummary = new VirtualMachineReplicationSummary
                    {
                        Id = vm.ID,
                        ClusterId = host.ClusterId,
                        VirtualMachineId = vm.ID,
                        VirtualMachineSystemId = vm.VirtualMachineSystemId,
                        HostId = vm.HostId,
                        HostLabel = vm.HostLabel,
                        HostName = host.HostName,
                        VirtualMachineName = vm.VirtualMachineName,
                        HasReplication = false,
                        HostType = host.HostType,
                        HostOperatingSystemType = host.HostOperatingSystemType,
                        CdpEnabled = vm.BackupSettings.CdpEnabled,
                        CdpFrequency = vm.BackupSettings.CdpFrequency
                    };
                }

                // Items are added in the order of the filtered machine list, not in the order of
                // the stored summaries.
                summaryItems.Add(replicationSummary);
            }

            return summaryItems;
        }

        /// <summary>
        /// Returns, through the out parameter, the machines read by GetWithReplication(false).
        /// </summary>
        public ServiceReturn GetRelicationVirtualMachineBackupSettings(string sessionToken,
            out IEnumerable<VirtualMachine> virtualMachines)
        {
            // The out parameter starts as an empty list, so on a bad token or an error the caller
            // gets an empty list, not null.
            virtualMachines = new List<VirtualMachine>();
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.InvalidSessionToken,
                        new Exception($"ALTERR_AGENTSERVICE_447"));
                }

                using (var unitOfWork = providerFactory.Config.GetConfigUow(true))
                {
                    // The result is assigned inside the using block, before the unit of work is
                    // disposed.
                    virtualMachines = unitOfWork.VirtualMachines.GetWithReplication(false);
                }

                return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Error,
                    new Exception($"ALTERR_AGENTSERVICE_448", ex));
            }
        }

        /// <summary>
        /// Reads the replication summary of one machine through the replication summary provider's
        /// own unit of work.
        /// </summary>
        public ServiceReturn<VirtualMachineReplicationSummary> GetVirtualMachineReplicationInfo(
            string sessionToken, VirtualMachineDei virtualMachineIdentifier)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Contracts.Mappers.Service.Response
                        .Map<VirtualMachineReplicationSummary>(ServiceReturnResult.InvalidSessionToken,
                            new Exception($"ALTERR_AGENTSERVICE_447"));
                }

                // A null result from the lookup is passed through MapSuccess unchanged, so a
                // Success result may carry no summary.
                VirtualMachineReplicationSummary result = null;
                using (var unitOfWork = providerFactory.ReplicationSummary.GetReplicationUow(true))
                {
                    result = unitOfWork.Replication.GetVirtualMachineReplicationSummary(virtualMachineIdentifier);
                }

                return Contracts.Mappers.Service.Response.MapSuccess(result);
            }
            catch (Exception ex)
            {
                return Contracts.Mappers.Service.Response
                    .Map<VirtualMachineReplicationSummary>(ServiceReturnResult.Error,
                        new Exception($"ALTERR_AGENTSERVICE_448", ex));
            }
        }

        /// <summary>
        /// Checks a server backup location's status and lists its replication hosts only when that
        /// location is connected.
        /// </summary>
        public ServiceReturn<List<ReplicationHost>> GetServerReplicationHosts(string sessionToken,
            ServerBackupLocation location, HostType? filterReplicationHosts, out ServerLocationStatus status)
        {
            // Assigned first because an out parameter must be set before any return, including the
            // bad-token return.
            status = null;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Contracts.Mappers.Service.Response
                        .Map<List<ReplicationHost>>(ServiceReturnResult.InvalidSessionToken,
                            new Exception($"ALTERR_AGENTSERVICE_499"));
                }

                // The status is kept in the out parameter even if a later step throws, so an Error
                // result may still come with a status.
                status = providerFactory.AgentEnvironmentProvider.GetServerLocationStatus(location);
                List<ReplicationHost> replicationTargetHosts = null;

                // For any status other than Connected the hosts are not requested and Success is
                // returned with a null list; the caller must read status to tell why.
                if (status.BackupLocationAvailablity == BackupLocationAvailablityStatus.Connected)
                {
                    replicationTargetHosts =
                        providerFactory.AgentEnvironmentProvider.GetServerReplicationHosts(location,
                            filterReplicationHosts);
                }

                return Contracts.Mappers.Service.Response.MapSuccess(replicationTargetHosts);
            }
            catch (Exception ex)
            {
                return Contracts.Mappers.Service.Response.Map<List<ReplicationHost>>(
                    ServiceReturnResult.Error,
                    new Exception($"ALTERR_AGENTSERVICE_500", ex));
            }
        }

        /// <summary>
        /// Returns replication job history for one machine, newest first, either for a recent
        /// window or for all time.
        /// </summary>
        public ServiceReturn<List<ReplicationHistoryChart>>
            GetReplicationHistory(string sessionToken, string virtualMachineId, bool onlyRecent)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Contracts.Mappers.Service.Response.Map<List<ReplicationHistoryChart>>(
                        ServiceReturnResult.InvalidSessionToken,
                        new Exception($"ALTERR_AGENTSERVICE_578"));
                }

                List<ReplicationHistoryChart> history = new List<ReplicationHistoryChart>();
                if (onlyRecent)
                {
                    // The cut-off is local time now minus two days; for example, a call at noon on
                    // a given day covers jobs from noon two days earlier onward.
                    history = providerFactory.ChartsProvider.GetChartsJobHistory(
                            JobOperationType.Replication,
                            virtualMachineId,
                            DateTime.Now.AddDays(-2))
                        .OrderByDescending(x => x.TimeStartedUtc).ToList();
                }
                else
                {
                    // Without onlyRecent no start time is passed, so the whole history is sorted.
                    history = providerFactory.ChartsProvider.GetChartsJobHistory(
                            JobOperationType.Replication,
                            virtualMachineId)
                        .OrderByDescending(x => x.TimeStartedUtc).ToList();
                }
                return Contracts.Mappers.Service.Response.MapSuccess(history);
            }
            catch (Exception ex)
            {
                return Contracts.Mappers.Service.Response.Map<List<ReplicationHistoryChart>>(
                    ServiceReturnResult.Error,
                    new Exception($"ALTERR_AGENTSERVICE_168", ex));
            }
        }

        #endregion

        #region History

        /// <summary>
        /// Returns one page of archived jobs and two counts: the number of all archived jobs and
        /// the count Get gives through its out parameter.
        /// </summary>
        public ServiceReturn GetArchivedOperations(string sessionToken,
            ArchivedOperationsQueryParameters archivedOperationsQueryParameters, out IEnumerable<ArchivedJob> archivedJobs,
            out int totalRecords, out int totalRecordsDisplay, List<HostType> hostTypeList = null)
        {
            // All out parameters are set before the try so every return path, including errors,
            // leaves them null or zero.
            archivedJobs = null;
            totalRecords = 0;
            totalRecordsDisplay = 0;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.InvalidSessionToken,
                        new Exception($"ALTERR_AGENTSERVICE_344"));
                }
                // CountAll is read before Get, so the two counts come from separate calls.
                totalRecords = this.providerFactory.ArchivedJobProvider.CountAll();
                archivedJobs = this.providerFactory.ArchivedJobProvider.Get(archivedOperationsQueryParameters, out totalRecordsDisplay, hostTypeList);

                return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Error,
                    new Exception($"ALTERR_AGENTSERVICE_164", ex));
            }
        }

        /// <summary>
        /// Returns error history with the same two counts as archived operations, and prefixes
        /// names of messages from Hyper-V cluster machines with their machine id.
        /// </summary>
        public ServiceReturn GetErrorHistory(string sessionToken,
            ErrorHistoryQueryParameters errorHistoryQueryParameters, out IEnumerable<ErrorMessage> errorMessages,
            out int totalRecords, out int totalRecordsDisplay)
        {
            errorMessages = null;
            totalRecords = 0;
            totalRecordsDisplay = 0;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.InvalidSessionToken,
                        new Exception($"ALTERR_AGENTSERVICE_345"));
                }
                // The counts follow the same pattern as GetArchivedOperations: CountAll for the
                // total, Get's out parameter for the second count.
                totalRecords = providerFactory.ErrorRepositoryProvider.CountAll();

                errorMessages =
                    providerFactory.ErrorRepositoryProvider.Get(errorHistoryQueryParameters, out totalRecordsDisplay);

                if (errorMessages.Any())
                {
                    // Only messages with a VmGuid go on to the host type lookup; messages without
                    // one keep their names unchanged.
                    List<ErrorMessage> virtualMachineErrorMessages = errorMessages
                        .Where(e => !string.IsNullOrEmpty(e.VmGuid)).Distinct().ToList();
                    // The config unit of work is opened only when at least one message has a
                    // VmGuid.
                    if (virtualMachineErrorMessages.Count > 0)
                    {
                        using (var unitOfWork = providerFactory.Config.GetConfigUow(true))
                        {
                            foreach (ErrorMessage errorMessage in virtualMachineErrorMessages)
                            {
                                // One lookup is made for each message, so several messages with
                                // the same VmGuid each query the host type.
                                HostType type = unitOfWork.VirtualMachines.GetHostTypeBySystemId(errorMessage.VmGuid);
                                if (type == HostType.HyperVHostCluster)
                                {
                                    // For example, VmGuid "g1" and VmName "web" become "g1 - web";
                                    // messages from other host types keep their names.
                                    errorMessage.VmName = errorMessage.VmGuid + " - " + errorMessage.VmName;
                                }
                            }
                        }
                    }
                }

                return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Error,
                    new Exception($"ALTERR_AGENTSERVICE_165", ex));
            }
        }

        #endregion

        #region Secondary Restore 2

        /// <summary>
        /// Makes a token source that cancels itself after 86,400,000 milliseconds, which is 24
        /// hours.
        /// </summary>
        private static CancellationTokenSource GetCancellationForLongOperation()
        {
            return new CancellationTokenSource(86400000);
        }

        /// <summary>
        /// Finds restore details for virtual machines in the given backup location, optionally
        /// restricted to a list of configured machines.
        /// </summary>
        public ServiceReturn GetVirtualMachinesAvailableForRestoreFromConfiguredLocation(
            BackupLocation backupLocation,
            List<ClusterVmIdentifier> configuredVmsToInclude,
            out List<VirtualMachineRestoreDetails> vmRestoreDetails)
        {
            // Null until the locator result has been cast successfully, so errors return a null
            // list.
            vmRestoreDetails = null;

            try
            {
                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Locate Configured Virtual Machines: Started");

                // Stays null when no machines are given, and null is passed to the locator as it
                // stands.
                Lannoto.Store.Contracts.EntityIdentifier[] configuredVmsToRestore = null;

                if (configuredVmsToInclude != null && configuredVmsToInclude.Any())
                {
                    // The array is sized to the list, so two ClusterVmIdentifier entries give
                    // indexes 0 and 1, filled in list order.
                    configuredVmsToRestore = new Lannoto.Store.Contracts.EntityIdentifier[configuredVmsToInclude.Count];
                    int i = 0;
                    foreach (ClusterVmIdentifier vmId in configuredVmsToInclude)
                    {
                        // Each entry is built from the machine's system id together with its
                        // cluster id.
                        configuredVmsToRestore[i] = new Lannoto.Store.Contracts.VirtualMachineIdentifier(vmId.VirtualMachineSystemId, vmId.ClusterId);
                        i++;
                    }
                }

                // The using block disposes the token source once GetRestoreDetails returns,
                // whether or not the 24-hour limit was reached.
                using (var cancellationTokenSource = GetCancellationForLongOperation())
                {
                    var result = this.providerFactory.ConfiguredRestoreLocator.GetRestoreDetails(backupLocation,
                        Lannoto.Store.Contracts.EntityIdentifier.EntityTypes.VirtualMachine,
                        configuredVmsToRestore,
                        cancellationTokenSource.Token);
                    // Cast throws if any item is not a VirtualMachineRestoreDetails, and the catch
                    // below then reports the error code instead of returning a partial list.
                    vmRestoreDetails = result.Cast<VirtualMachineRestoreDetails>().ToList();
                }

                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Locate Configured Virtual Machines: Completed");

                return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                // The failure is traced with its exception before it is mapped to the Error
                // result.
                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed getting VMs for restore", ex);
                return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Error,
                    new Exception($"ALTERR_AGENTSERVICE_166", ex));
            }
        }

        #endregion
    }
}
