/*
 * Serves part of the user-interface service by forwarding each request to the agent through
 * ServiceHelper.CallAgentService with the current session token, mapping the agent's contract
 * objects into brief DTOs and folding one or more agent statuses into a single
 * ServiceReturnResult. Each public method wraps its body in logProvider.CallWithReturn, and the
 * agent callback writes into locals that the code after CallAgentService then reads, so everything
 * after that call relies on the callback having assigned them. Statuses are converted between
 * result types by name with Enum.Parse on ToString(). Because the service is a single instance
 * with multiple concurrency, calls can overlap, and per-request data lives only in these locals.
 */
using Lannoto.Common.Tracing;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Replication;
using WelleRix.Contracts.Dto;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using ProgressContainer = Lannoto.Contracts.Data.Controllers.ProgressContainer;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    [ServiceBehavior(
        InstanceContextMode = InstanceContextMode.Single,
        ConcurrencyMode = ConcurrencyMode.Multiple,
        MaxItemsInObjectGraph = 656360
    )]
    public partial class UserInterfaceService : IUserInterfaceService, IUserInterfaceProduct,
        IUserInterfaceConnectivity, IUserInterfaceJobHandling, IUserInterfaceDashboard, IUserInterfaceHosts,
        IUserInterfaceVirtualMachineSummary, IUserInterfaceReporting, IUserInterfaceNotifications, IUserInterfaceBackupScheduling,
        IUserInterfaceSandboxRestore, IUserInterfaceBackupLocationPools, IUserInterfaceBackupLocations, IUserInterfaceBackupRetention, IUserInterfaceDriveExclusion,
        IUserInterfaceFileExplorer, IUserInterfaceMasterEncryptionKey, IUserInterfaceRestore, IUserInterfaceFileLevelRestore, IUserInterfaceInstantBoot,
        IUserInterfaceExchangeItemLevelRestore, IUserInterfaceNotificationSettings, IUserInterfaceOffsiteCopySettings, IUserInterfaceLiveChat,
        IUserInterfaceStartFromScratch, IUserInterfaceFreeSpaceWizard, IUserInterfaceRdfShrink, IUserInterfaceLicensing, IUserInterfaceErrorReporting, IUserInterfaceCentralMonitoringConsole, IUserInterfaceAdvancedSettings,
        IUserInterfaceCloudManagementConsole, IUserInterfaceDataVerification, IUserInterfaceMaintenance, IUserInterfaceReplication, IUserInterfaceProxySettings, IUserInterfaceProfileMigration
    {
        #region Restore
        /// <summary>
        /// Returns restore details for virtual machines from two sources: configured backup
        /// locations, for the given cluster VM targets, and explicit source paths. Either list may
        /// be empty, which skips that source, but neither may be null because Any() is called on
        /// both.
        /// </summary>
        public ServiceReturn<List<VirtualMachineRestoreDetailsBrief>> GetVirtualMachineRestoreDetails(List<ClusterVmIdentifier> virtualMachineTargets,
            BackupLocation backupLocation,
            bool isPrimary,
            List<string> virtualMachineSourcePaths
        )
        {
            return logProvider.CallWithReturn(() =>
            {
                // The brief list starts empty, so a request where both sources return nothing
                // still yields an empty list rather than null.
                List<VirtualMachineRestoreDetailsBrief> virtualMachineRestoreDetailsBrief = new List<VirtualMachineRestoreDetailsBrief>();
                // Both statuses stay null when their query is skipped, and the status merge below
                // reads that null as "this source did not run".
                ServiceReturn configuredResult = default;
                List<VirtualMachineRestoreDetails> virtualMachineRestoreDetails = null; 
                ServiceReturn unconfiguredResult = default;
                List<VirtualMachineRestoreDetails> unconfiguredVirtualMachineRestoreDetails = null;

                ServiceHelper.CallAgentService((serviceProxy) =>
                {
                    if (virtualMachineTargets.Any())
                    {
                        // Queried only when targets were given; isPrimary and backupLocation are
                        // passed straight through to the agent.
                        configuredResult = serviceProxy.GetVirtualMachinesAvailableForRestoreFromConfiguredLocation(Session.Instance.SessionToken, backupLocation, isPrimary, virtualMachineTargets, out virtualMachineRestoreDetails);
                    }

                    if (virtualMachineSourcePaths.Any())
                    {
                        unconfiguredResult = serviceProxy.GetRestorableVirtualMachinesFromPaths(Session.Instance.SessionToken, backupLocation, virtualMachineSourcePaths, out unconfiguredVirtualMachineRestoreDetails);
                    }
                });

                // The null-conditional Count comparison is false when the list is null, so a
                // skipped or empty query maps nothing.
                if (virtualMachineRestoreDetails?.Count > 0)
                {
                    VirtualMachineRestoreDetailsMapper.Map(virtualMachineRestoreDetails, ref virtualMachineRestoreDetailsBrief);
                }
 
                // Path-based results are filtered against the briefs already built from configured
                // locations, so a machine found both ways keeps its configured-location entry.
                if (unconfiguredVirtualMachineRestoreDetails?.Count > 0)
                {
                    List<VirtualMachineRestoreDetails> newVirtualMachineRestoreDetails = new List<VirtualMachineRestoreDetails>();

                    foreach (VirtualMachineRestoreDetails virtualMachineRestoreDetail in unconfiguredVirtualMachineRestoreDetails)
                    {
                        // A path-based entry is dropped when a brief has the same
                        // VirtualMachineSystemId (case-insensitive) and the same ClusterId (exact
                        // match). Briefs with an empty id or cluster never match, and path entries
                        // are not compared with each other, so two identical path entries both
                        // pass.
                        if (!virtualMachineRestoreDetailsBrief.Any(x => !string.IsNullOrEmpty(x.VirtualMachineSystemId) && x.VirtualMachineSystemId.Equals(virtualMachineRestoreDetail.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(x.ClusterId) && x.ClusterId.Equals(virtualMachineRestoreDetail.ClusterId)))
                        {
                            newVirtualMachineRestoreDetails.Add(virtualMachineRestoreDetail);
                        }
                    }

                    VirtualMachineRestoreDetailsMapper.Map(newVirtualMachineRestoreDetails, ref virtualMachineRestoreDetailsBrief);
                }

                // Merges the two statuses. If only one source ran, its status is used, and if
                // neither ran the result is UnknownError. When both ran, the result is Success if
                // either succeeded, otherwise Attention if either needs attention, otherwise
                // ServiceGeneralError. For example, configured Attention plus path
                // ServiceGeneralError gives Attention, and configured ServiceFatalError plus path
                // Success gives Success.
                return new ServiceReturn<List<VirtualMachineRestoreDetailsBrief>>(virtualMachineRestoreDetailsBrief,
                    configuredResult?.ReturnResult == null ? (unconfiguredResult?.ReturnResult == null ? ServiceReturnResult.UnknownError : (ServiceReturnResult)Enum.Parse(typeof(ServiceReturnResult), unconfiguredResult.ReturnResult.ToString())) :(
                    unconfiguredResult?.ReturnResult == null ? (ServiceReturnResult)Enum.Parse(typeof(ServiceReturnResult), configuredResult.ReturnResult.ToString()) :
                    (!configuredResult.ReturnResult.HasValue || !unconfiguredResult.ReturnResult.HasValue) ? ServiceReturnResult.UnknownError :
                    (((ServiceReturnResult)configuredResult.ReturnResult == ServiceReturnResult.Success ||
                    (ServiceReturnResult)unconfiguredResult.ReturnResult == ServiceReturnResult.Success) ? ServiceReturnResult.Success :
                    (((ServiceReturnResult)configuredResult.ReturnResult == ServiceReturnResult.Attention ||
                    (ServiceReturnResult)unconfiguredResult.ReturnResult == ServiceReturnResult.Attention) ? ServiceReturnResult.Attention :
                    ((ServiceReturnResult)configuredResult.ReturnResult != ServiceReturnResult.Success ||
                    (ServiceReturnResult)unconfiguredResult.ReturnResult != ServiceReturnResult.Success) ? ServiceReturnResult.ServiceGeneralError :
                    ServiceReturnResult.UnknownError))));
            });
        }
        #endregion

        #region Sandbox Restores
        /// <summary>
        /// Fetches one sandbox restore setting by id together with its VM subscriptions. The brief
        /// is mapped only when the agent returns a setting, so an unknown id yields null data with
        /// whatever status the agent reported.
        /// </summary>
        public ServiceReturn<SandboxRestoreSettingBrief> GetSandboxRestoreSetting(string id)
        {
            return logProvider.CallWithReturn(() =>
            {
                SandboxRestoreSettingBrief value = null;
                ServiceReturn result = null;

                ServiceHelper.CallAgentService((serviceProxy) =>
                {
                    Dictionary<SandboxRestoreSetting, List<VirtualMachineBase>> subscriptions = null;
                    SandboxRestoreSetting sandboxRestoreSetting = null;
                    result = serviceProxy.ConfigGetSandboxRestoreSettingSchedule(Session.Instance.SessionToken, id, out sandboxRestoreSetting, out subscriptions);
                    if (sandboxRestoreSetting != null)
                    {
                        value = SandboxRestoreSettingMapper.Map(sandboxRestoreSetting, subscriptions, logProvider);
                    }
                });

                // The agent's status is carried over by name, so the returned status comes from
                // the agent, not from whether a setting was found.
                return new ServiceReturn<SandboxRestoreSettingBrief>(value, (ServiceReturnResult)Enum.Parse(typeof(ServiceReturnResult), result.ReturnResult.ToString()));
            });
        }

        /// <summary>
        /// Lists all sandbox restore settings, mapping each one with the shared subscriptions
        /// dictionary. includeHostDetails is forwarded to the agent unchanged.
        /// </summary>
        public ServiceReturn<List<SandboxRestoreSettingBrief>> GetSandboxRestoreSettings(bool includeHostDetails)
        {
            return logProvider.CallWithReturn(() =>
            {
                List<SandboxRestoreSettingBrief> value = null;
                ServiceReturn result = null;

                ServiceHelper.CallAgentService((serviceProxy) =>
                {
                    Dictionary<SandboxRestoreSetting, List<VirtualMachineBase>> subscriptions = null;
                    IEnumerable<SandboxRestoreSetting> sandboxRestoreSettings;
                    result = serviceProxy.ConfigGetSandboxRestoreSettings(Session.Instance.SessionToken, out sandboxRestoreSettings, out subscriptions, includeHostDetails);

                    // Select runs directly on the agent's out sequence, so the mapping expects the
                    // agent to have assigned it.
                    value = sandboxRestoreSettings.Select(backupSchedule => SandboxRestoreSettingMapper.Map(backupSchedule, subscriptions, logProvider)).ToList();
                });

                return new ServiceReturn<List<SandboxRestoreSettingBrief>>(value, (ServiceReturnResult)Enum.Parse(typeof(ServiceReturnResult), result.ReturnResult.ToString()));
            });
        }

        /// <summary>
        /// Creates a sandbox restore setting only if the agent reports that no equivalent one
        /// exists. If the existence check fails, its status is returned. If the check succeeds but
        /// finds a match, nothing is created and result stays null, which is reported as
        /// ServiceGeneralError.
        /// </summary>
        public ServiceResult CreateSandboxRestoreSetting(SandboxRestoreSettingBrief sandboxRestoreSettingBrief)
        {
            return logProvider.CallWithReturn(() =>
            {
                ServiceReturn result = null;

                ServiceHelper.CallAgentService((serviceProxy) =>
                {
                    // Wrapped in a list because the agent's create call takes a collection, and
                    // the same list's only element is used for the existence check.
                    List<SandboxRestoreSetting> mappedSanboxRestoreSettings = new List<SandboxRestoreSetting> { SandboxRestoreSettingMapper.Map(sandboxRestoreSettingBrief) };

                    string existingScheduleId;
                    ServiceReturn existsResult = serviceProxy.ConfigSandboxRestoreSettingExists(Session.Instance.SessionToken, mappedSanboxRestoreSettings.First(), out existingScheduleId);

                    // The existence check succeeded and returned no id, so there is no duplicate
                    // and the create can proceed.
                    if (existsResult.ReturnResult == ServiceReturnResult.Success && string.IsNullOrEmpty(existingScheduleId))
                    {
                        IEnumerable<string> sandboxRestoreSettingsId, backupScheduleIds;
                        result = serviceProxy.ConfigCreateSandboxRestoreSettings(Session.Instance.SessionToken, mappedSanboxRestoreSettings, out sandboxRestoreSettingsId, out backupScheduleIds);
                    }
                    else if (existsResult.ReturnResult != ServiceReturnResult.Success)
                    {
                        result = existsResult;
                    }
                });

                return new ServiceResult(result == null ? ServiceReturnResult.ServiceGeneralError : (ServiceReturnResult)Enum.Parse(typeof(ServiceReturnResult), result.ReturnResult.ToString()));
            });
        }

        /// <summary>
        /// Updates a setting after an existence check on its mapped form. The update goes ahead
        /// when no match is found, or when the only match is this setting itself (same Id, ordinal
        /// comparison). A match with a different id leaves result null, so the caller gets
        /// ServiceGeneralError and the existing setting is kept.
        /// </summary>
        public ServiceResult UpdateSandboxRestoreSetting(SandboxRestoreSettingBrief sandboxRestoreSettingBrief)
        {
            return logProvider.CallWithReturn(() =>
            {
                ServiceReturn result = null;

                ServiceHelper.CallAgentService((serviceProxy) =>
                {
                    string existingsandboxRestoreSettingId;
                    ServiceReturn existsResult = serviceProxy.ConfigSandboxRestoreSettingExists(Session.Instance.SessionToken, SandboxRestoreSettingMapper.Map(sandboxRestoreSettingBrief), out existingsandboxRestoreSettingId);

                    if (existsResult.ReturnResult == ServiceReturnResult.Success)
                    {
                        if (string.IsNullOrEmpty(existingsandboxRestoreSettingId) || existingsandboxRestoreSettingId == sandboxRestoreSettingBrief.Id)
                        {
                            bool updatedSandboxRestoreSetting;
                            // The brief is mapped a second time here, separately from the
                            // existence check, to build the single-item update list.
                            result = serviceProxy.ConfigUpdateSandboxRestoreSettings(Session.Instance.SessionToken, new List<SandboxRestoreSetting>() { SandboxRestoreSettingMapper.Map(sandboxRestoreSettingBrief) }, out updatedSandboxRestoreSetting);
                        }
                    }
                    else
                    {
                        result = existsResult;
                    }
                });

                return new ServiceResult(result == null ? ServiceReturnResult.ServiceGeneralError : (ServiceReturnResult)Enum.Parse(typeof(ServiceReturnResult), result.ReturnResult.ToString()));
            });
        }

        /// <summary>
        /// Deletes the setting built from the brief by sending it as a single-item list, and
        /// returns the agent's status converted by name.
        /// </summary>
        public ServiceResult DeleteSandboxRestoreSetting(SandboxRestoreSettingBrief sandboxRestoreSettingBrief)
        {
            return logProvider.CallWithReturn(() =>
            {
                ServiceReturn result = null;

                ServiceHelper.CallAgentService((serviceProxy) =>
                {
                    bool deletedSandboxRestoreSettings;
                    result = serviceProxy.ConfigDeleteSandboxRestoreSettings(Session.Instance.SessionToken, new List<SandboxRestoreSetting>() { SandboxRestoreSettingMapper.Map(sandboxRestoreSettingBrief) }, out deletedSandboxRestoreSettings);
                });

                return new ServiceResult((ServiceReturnResult)Enum.Parse(typeof(ServiceReturnResult), result.ReturnResult.ToString()));
            });
        }
        #endregion

        #region Dashboard

        /// <summary>
        /// Builds the dashboard from reset flags and current activity, both fetched in one agent
        /// callback.
        /// </summary>
        public ServiceReturn<DashboardBrief> GetDashboardOverview()
        {
            return logProvider.CallWithReturn(() =>
            {
                var finalResult = new ServiceReturn<DashboardBrief>();
                IEnumerable<ResetFlag> resetFlagList = null;

                ServiceReturn resetFlagsResult = null;

                ServiceReturn<List<Lannoto.Contracts.Data.Controllers.ProgressContainer>> activityResult = null;

                ServiceHelper.CallAgentService((serviceProxy) =>
                {
                    resetFlagsResult = serviceProxy.ConfigGetResetFlags(Session.Instance.SessionToken, out resetFlagList);
                    activityResult = serviceProxy.GetActivity(Session.Instance.SessionToken);
                });

                // The status is Attention if either call returned Attention. Every other
                // combination, error values included, is reported as Success.
                finalResult.Result = ((ServiceReturnResult)resetFlagsResult.ReturnResult != ServiceReturnResult.Attention && (ServiceReturnResult)activityResult.ReturnResult != ServiceReturnResult.Attention) ? ServiceReturnResult.Success : ServiceReturnResult.Attention;

                // Maps the activity payload and the reset flags together into the dashboard brief.
                DashboardBrief dashboardBrief = DashboardBriefMapper.Map(activityResult.Value, resetFlagList);

                finalResult.Data = dashboardBrief;

                return finalResult;
            });
        }

        /// <summary>
        /// Decides whether a machine's reset is overdue for permission. The result is true only
        /// when a matching flag exists and is old enough. The returned status is always Success,
        /// and if the flag query fails the answer is simply false.
        /// </summary>
        public ServiceReturn<bool> HasResetPermission(BackupSettingsBrief brief)
        {
            return logProvider.CallWithReturn(() =>
            {
                bool result = false;
                IEnumerable<ResetFlag> resetFlagList = null;
                ServiceReturn resetFlagsResult = null;

                ServiceHelper.CallAgentService((serviceProxy) =>
                {
                    resetFlagsResult = serviceProxy.ConfigGetResetFlags(Session.Instance.SessionToken, out resetFlagList);
                });

                if(resetFlagsResult.ReturnResult == ServiceReturnResult.Success || resetFlagsResult.ReturnResult == ServiceReturnResult.Attention)
                {
                    // Takes the first flag for the same cluster and VM whose backup was taken but
                    // whose reset permission has not yet been granted.
                    var existingFlag = resetFlagList.FirstOrDefault(x => x.ClusterId == brief.ClusterId && x.VirtualMachineSystemId == brief.VirtualMachineSystemId && !x.ResetPermissionGranted && x.BackupTaken);
                    if (existingFlag != null)
                    {
                        // Age is measured against local DateTime.Now with a strict greater-than.
                        // With a limit of 7, for example, a flag 7.5 days old gives true, while
                        // one exactly 7 days old gives false.
                        result = (DateTime.Now - existingFlag.TimeCreated).TotalDays > SettingValue.MaximumDaysMachineNotBacked;
                    }
                }
 
                return new ServiceReturn<bool>(result, ServiceReturnResult.Success);
            });
        }
        #endregion

        #region Summaries and Control

        /// <summary>
        /// Builds the VM summary view. It gathers location pools, the summary, reset flags and
        /// activity in one agent session, and the status reflects all five agent calls.
        /// </summary>
        public ServiceReturn<VirtualMachineSummaryViewBrief> GetCurrentSummaryView()
        {
            return logProvider.CallWithReturn(() =>
            {
                VirtualMachineSummaryViewBrief summaryViewBrief = new VirtualMachineSummaryViewBrief();
                List<VirtualMachineSummary> currentSummaryView = null;
                ServiceReturn configuredPrimaryLocationsResult = null;
                IEnumerable<BackupLocationPool> configuredPrimaryLocationPools;

                ServiceReturn configuredOffsiteLocationsResult = null;
                IEnumerable<BackupLocationPool> configuredOffsiteLocationPools;

                ServiceReturn<List<ProgressContainer>> activityResult = null;
                ServiceReturn currentSummaryResult = null;

                IEnumerable<ResetFlag> resetFlagList=null;
                ServiceReturn resetFlagsResult = null;

                ServiceHelper.CallAgentService((serviceProxy) =>
                {
                    // The two pool queries differ only in their two flag arguments, and their
                    // results are held as the primary and offsite pools.
                    configuredPrimaryLocationsResult = serviceProxy.ConfigGetBackupLocationPools(Session.Instance.SessionToken, out configuredPrimaryLocationPools, true, false);
                    configuredOffsiteLocationsResult = serviceProxy.ConfigGetBackupLocationPools(Session.Instance.SessionToken, out configuredOffsiteLocationPools, false, true);
                    currentSummaryResult = serviceProxy.GetVirtualMachineSummaryView(Session.Instance.SessionToken, out currentSummaryView);

                    resetFlagsResult = serviceProxy.ConfigGetResetFlags(Session.Instance.SessionToken, out resetFlagList);
                    activityResult = serviceProxy.GetActivity(Session.Instance.SessionToken);

                    // Pools from both queries are concatenated and deduplicated with the pool
                    // type's own equality comparer, so a pool returned by both appears once. The
                    // result is mapped straight into the brief's LocationPools field by ref.
                    var distinctBackupLocationPools = configuredPrimaryLocationPools.Concat(configuredOffsiteLocationPools).Distinct(BackupLocationPool.BackupLocationPoolEqualityComparer);
                    BackupLocationPoolMapper.Map(distinctBackupLocationPools, ref summaryViewBrief.LocationPools);
                }); 

                // Success requires every one of the five statuses to be present and equal to
                // Success. Anything else, including Attention or a missing value, becomes
                // ServiceGeneralError, and that value is stored on the brief and returned as the
                // status.
                summaryViewBrief.Result = (
                    (configuredPrimaryLocationsResult.ReturnResult.HasValue && (ServiceReturnResult)configuredPrimaryLocationsResult.ReturnResult == ServiceReturnResult.Success) && 
                    (configuredOffsiteLocationsResult.ReturnResult.HasValue && (ServiceReturnResult)configuredOffsiteLocationsResult.ReturnResult == ServiceReturnResult.Success) &&
                    (currentSummaryResult.ReturnResult.HasValue && (ServiceReturnResult)currentSummaryResult.ReturnResult == ServiceReturnResult.Success) && 
                    (resetFlagsResult.ReturnResult.HasValue && (ServiceReturnResult)resetFlagsResult.ReturnResult == ServiceReturnResult.Success) && 
                    (activityResult.ReturnResult.HasValue && (ServiceReturnResult)activityResult.ReturnResult == ServiceReturnResult.Success)
                ) ? ServiceReturnResult.Success : ServiceReturnResult.ServiceGeneralError;

                return new ServiceReturn<VirtualMachineSummaryViewBrief>(summaryViewBrief, summaryViewBrief.Result);
            });
        }
        #endregion

        #region Backup Location Pools

        /// <summary>
        /// Finds a single backup location pool by id by fetching the primary and offsite pool lists
        /// and searching them in turn.
        /// </summary>
        public ServiceReturn<BackupLocationPoolBrief> GetBackupLocationPool(string backupLocationPoolId)
        {
            return logProvider.CallWithReturn(() =>
            {
                BackupLocationPoolBrief backupLocationPoolBrief = null;

                IEnumerable<BackupLocationPool> configuredPrimaryPools = null;
                IEnumerable<BackupLocationPool> configuredOffsitePools = null;
                ServiceReturn primaryServiceResult = null;
                ServiceReturn offsiteServiceResult = null;
                ServiceHelper.CallAgentService((serviceProxy) =>
                {
                    primaryServiceResult = serviceProxy.ConfigGetBackupLocationPools(Session.Instance.SessionToken, out configuredPrimaryPools, true, false);
                    offsiteServiceResult = serviceProxy.ConfigGetBackupLocationPools(Session.Instance.SessionToken, out configuredOffsitePools, false, true);
                });

                // The id is compared case-insensitively and the primary list is searched first, so
                // the offsite list only supplies the pool when the primary list lacks it. A null
                // list is skipped rather than searched.
                var configuredBackupLocationPool = ((configuredPrimaryPools != null) ? configuredPrimaryPools.FirstOrDefault(x => x.ID.Equals(backupLocationPoolId, StringComparison.OrdinalIgnoreCase)) : null) ?? ((configuredOffsitePools != null) ? configuredOffsitePools.FirstOrDefault(x => x.ID.Equals(backupLocationPoolId, StringComparison.OrdinalIgnoreCase)) : null);

                if (configuredBackupLocationPool != null)
                {
                    // Only a found pool is mapped. Otherwise the brief stays null while the status
                    // can still be Success.
                    BackupLocationPoolMapper.Map(configuredBackupLocationPool, out backupLocationPoolBrief);
                }
 
                // The status is ServiceFatalError only when both queries were fatal,
                // ServiceGeneralError when either reported a general error, and Success otherwise.
                // For example, a fatal primary query with a successful offsite query gives
                // Success, with the pool possibly found offsite.
                ServiceReturnResult result = ((primaryServiceResult.ReturnResult.HasValue && (ServiceReturnResult)primaryServiceResult.ReturnResult == ServiceReturnResult.ServiceFatalError) && (offsiteServiceResult.ReturnResult.HasValue && (ServiceReturnResult)offsiteServiceResult.ReturnResult == ServiceReturnResult.ServiceFatalError)) ? ServiceReturnResult.ServiceFatalError :
                    (((primaryServiceResult.ReturnResult.HasValue && (ServiceReturnResult)primaryServiceResult.ReturnResult == ServiceReturnResult.ServiceGeneralError) || 
                    (offsiteServiceResult.ReturnResult.HasValue && (ServiceReturnResult)offsiteServiceResult.ReturnResult == ServiceReturnResult.ServiceGeneralError)) ? ServiceReturnResult.ServiceGeneralError : ServiceReturnResult.Success); 

                return new ServiceReturn<BackupLocationPoolBrief>(backupLocationPoolBrief, result);
            });
        }
        #endregion
    }
    #region VirtualMachineSummary
    public partial class UserInterfaceService : IUserInterfaceVirtualMachineSummary
    {
        /// <summary>
        /// Returns the admin flag the agent writes into isAdmin. The flag starts false, so false is
        /// returned unless the agent sets it.
        /// </summary>
        bool IUserInterfaceVirtualMachineSummary.IsAdmin()
        {
            return logProvider.CallWithReturn(() =>
            {
                bool isAdmin = false;

                ServiceHelper.CallAgentService((serviceProxy) =>
                {
                    ServiceReturn agentResult = serviceProxy.IsAdmin(Session.Instance.SessionToken, out isAdmin);
                });

                return isAdmin;
            });
        }


        /// <summary>
        /// Lists VM summaries for one host, or for the whole system when hostId is null or empty,
        /// enriched with failover cluster data. The returned status is always Success.
        /// </summary>
        ServiceReturn<List<SummaryVirtualMachineBrief>> IUserInterfaceVirtualMachineSummary.GetSummaryVirtualMachines(string hostId)
        {
            return logProvider.CallWithReturn(() =>
            {
                ServiceReturn vmsResult = null;
                List<SummaryVirtualMachineBrief> summaryVirtualMachineBriefList = new List<SummaryVirtualMachineBrief>();
                IEnumerable<VirtualMachineSummary> summaryList = null;
                IEnumerable<HostCluster> clusters = null;

                ServiceHelper.CallAgentService((serviceProxy) =>
                {
                    if (string.IsNullOrEmpty(hostId))
                    {
                        // With no host id, the summary query is sent with an empty identifier
                        // list.
                        vmsResult = serviceProxy.GetVirtualMachineSummary(Session.Instance.SessionToken, new List<ClusterVmIdentifier>(), out summaryList);
                    }
                    else
                    {
                        vmsResult = serviceProxy.GetVirtualMachineSummaryByHostId(Session.Instance.SessionToken, hostId, out summaryList);
                    }

                    // Only failover clusters are requested, and they are passed to the mapper
                    // alongside the VM summaries.
                    serviceProxy.ConfigGetClustersByType(Session.Instance.SessionToken, out clusters, ClusterType.FailoverCluster);
                });
                
                if(summaryList != null)
                {
                    // Mapping runs only when summaries came back, and a null cluster result is
                    // replaced by an empty list so the mapper always receives a list.
                    summaryVirtualMachineBriefList = SummaryVirtualMachineBriefMapper.Map(summaryList.ToList(), ((clusters == null) ? new List<HostCluster>() : clusters.ToList()), logProvider);
                }

                return new ServiceReturn<List<SummaryVirtualMachineBrief>>(summaryVirtualMachineBriefList, ServiceReturnResult.Success);
            });
        }

        /// <summary>
        /// Builds the host view from VM summaries, infrastructure entries and failover clusters.
        /// Hosts that appear only through their VMs are synthesized before mapping.
        /// </summary>
        ServiceReturn<List<SummaryHostBrief>> IUserInterfaceVirtualMachineSummary.GetSummaryHosts()
        {
            return logProvider.CallWithReturn(() =>
            {
                ServiceReturn summaryResult = null;
                ServiceReturn infrastructureResult = null;
                ServiceReturn clusterResult = null;   
                List<SummaryHostBrief> summaryHostBriefList = new List<SummaryHostBrief>();

                IEnumerable<VirtualMachineSummary> summaryVirtualMachines = null;
                IEnumerable<InfrastructureSummary> summaryInfrastructure = null;
                IEnumerable<HostCluster> clusters = null;

                ServiceHelper.CallAgentService((serviceProxy) =>
                {
                    summaryResult = serviceProxy.GetVirtualMachineSummary(Session.Instance.SessionToken, new List<ClusterVmIdentifier>(), out summaryVirtualMachines);
                    infrastructureResult = serviceProxy.GetInfrastructureSummary(Session.Instance.SessionToken,out summaryInfrastructure);
                    clusterResult = serviceProxy.ConfigGetClustersByType(Session.Instance.SessionToken, out clusters, ClusterType.FailoverCluster);
                });

                // Without VM summaries nothing is mapped and the list stays empty. Null
                // infrastructure or cluster results become empty lists.
                if (summaryVirtualMachines != null)
                {
                    List<InfrastructureSummary> summaryInfrastructureList = (summaryInfrastructure == null) ? new List<InfrastructureSummary>() : summaryInfrastructure.ToList();
                    List<HostCluster> clusterList = (clusters == null) ? new List<HostCluster>() : clusters.ToList();
                    // Adds entries to summaryInfrastructureList in place, so the mapper on the
                    // next line sees the synthesized host and cluster nodes.
                    GenerateOrphanedInfrastructureHosts(summaryVirtualMachines, summaryInfrastructureList, clusterList);     
                    summaryHostBriefList = SummaryHostBriefMapper.Map(summaryVirtualMachines.ToList(), summaryInfrastructureList, clusterList);
                }              

                // The status is ServiceFatalError only when all three queries were fatal,
                // ServiceGeneralError when any reported a general error, and Success otherwise,
                // including when one or two were fatal and none reported a general error.
                var result = ((summaryResult.ReturnResult.HasValue && (ServiceReturnResult)summaryResult.ReturnResult == ServiceReturnResult.ServiceFatalError) && (infrastructureResult.ReturnResult.HasValue && (ServiceReturnResult)infrastructureResult.ReturnResult == ServiceReturnResult.ServiceFatalError) && (clusterResult.ReturnResult.HasValue && (ServiceReturnResult)clusterResult.ReturnResult == ServiceReturnResult.ServiceFatalError)) ? ServiceReturnResult.ServiceFatalError :
                    (((summaryResult.ReturnResult.HasValue && (ServiceReturnResult)summaryResult.ReturnResult == ServiceReturnResult.ServiceGeneralError) ||
                    (infrastructureResult.ReturnResult.HasValue && (ServiceReturnResult)infrastructureResult.ReturnResult == ServiceReturnResult.ServiceGeneralError) || (clusterResult.ReturnResult.HasValue && (ServiceReturnResult)clusterResult.ReturnResult == ServiceReturnResult.ServiceGeneralError)) ? ServiceReturnResult.ServiceGeneralError : ServiceReturnResult.Success);

                return new ServiceReturn<List<SummaryHostBrief>>(summaryHostBriefList, result);
            });
        }

        /// <summary>
        /// Adds an infrastructure entry for each VM whose cluster and host pair is missing from the
        /// infrastructure list. VMs on a known failover cluster get a cluster node, and the rest
        /// get a standalone Hyper-V host node.
        /// </summary>
        private void GenerateOrphanedInfrastructureHosts(IEnumerable<VirtualMachineSummary> virtualMachineSummaries, List<InfrastructureSummary> summaryInfrastructureList, IEnumerable<HostCluster> clusters)
        {
            // This query is lazy and Any rescans the list for each VM, so entries added inside the
            // loop count for later VMs. A second VM on the same missing standalone host finds the
            // host entry added for the first VM and is no longer treated as an orphan.
            var orphanVms = virtualMachineSummaries.Where(x => !summaryInfrastructureList.Any(y => (x.ClusterId == y.ClusterId && x.HostId == y.HostId)));
            foreach (var orphan in orphanVms)
            {
                // The clusters passed in come from the failover cluster query, so a miss here
                // means the orphan is treated as a standalone host.
                var cluster = clusters.FirstOrDefault(x => x.ID == orphan.ClusterId);
                if (cluster != null)
                {
                    // SmbV3 clusters become SmbCluster nodes, and every other platform becomes
                    // HypervCluster.
                    var hostType = cluster.Platform == HostType.SmbV3 ? NodeType.SmbCluster : NodeType.HypervCluster;

                    // Adds the cluster node only once per cluster. Each existing entry's NodeType
                    // is checked against what the cluster's Platform implies, so a second
                    // orphan on the same cluster finds the node added for the first.
                    if (!summaryInfrastructureList.Any(x => (x.ClusterId == orphan.ClusterId && x.NodeType == hostType)))
                    {
                        // The cluster node carries no HostId and an empty Label. Its Platform is
                        // HyperVHost whatever the cluster platform, so the SMB distinction is
                        // carried only by NodeType.
                        summaryInfrastructureList.Add(new InfrastructureSummary()
                            { ClusterId = orphan.ClusterId, ClusterLabel = orphan.ClusterLabel, Label = String.Empty, Platform = HostType.HyperVHost, NodeType = hostType });
                    }
                }
                else
                {
                    // A standalone host node takes its host id and label from the orphan VM, so
                    // later VMs on the same host match it.
                    summaryInfrastructureList.Add(new InfrastructureSummary()
                        { ClusterId = orphan.ClusterId, ClusterLabel = orphan.ClusterLabel, HostId = orphan.HostId, Label = orphan.HostLabel, Platform = HostType.HyperVHost, NodeType = NodeType.HypervHost });
                }
            } 
        }
    }
    #endregion
}
