/*
 * These members handle five jobs: unassigning license keys, clearing a subscription license's
 * default flag, starting a manual free-space (retention) job, pushing retention policies to
 * offsite servers, and managing the MSP portal connection. Configuration changes go through a unit
 * of work from providerFactory.Config.GetConfigUow and are committed with one SaveChanges call per
 * method. After that commit, the license methods call OnConfigurationUpdateTrigger and then push
 * infrastructure to the portal. Methods that take a session token verify it first, and the
 * retention and unregister calls also validate a security challenge before doing anything. Most
 * failures come back as an error ServiceReturn rather than an exception.
 */
using System;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Base;
using Lannoto.Common.Utils;
using Lannoto.Constants;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Logging;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Data.Security;
using Lannoto.Contracts.Data.Errors;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.Updates;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.ProfileMigration;
using Lannoto.Contracts.Interfaces.Scheduler;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Mappers.Service;
using Lannoto.Providers.OffsiteServer.Client.ProxyHelpers;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Lannoto.Services.Agent.Interface;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using MspClient = Lannoto.Contracts.Data.MspClient;
using HostVmBackupLocationIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.HostVmBackupLocationIdentifier;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using Job = Lannoto.Vmb.SharedContracts.Data.Jobs.Job;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;
using JobType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobType;
using LicenseDetails = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseDetails;
using LicenseType = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseType;
using LocalBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation;
using LocationType = Lannoto.Vmb.SharedContracts.Data.Config.LocationType;
using TriggerType = Lannoto.Vmb.SharedContracts.Data.Jobs.TriggerType;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    public partial class AgentService : IAgentService, IAgentConfiguration, IAgentInstallers, IAgentCharts, IAgentCallbacks, IAgentLicensing,
        IAgentVirtualMachineSummary, IAgentHostEnvironment, IAgentErrorHistory, IAgentErrorReport, IAgentHistory, IAgentDriveManagement,
        IAgentExchangeItemLevelRestore, IAgentReports, IAgentInstantBoot, IAgentNotifications, IAgentMspLink, IAgentJobManagement, IAgentItemLevelRestore,
        IAgentFileSystem, IAgentActivity, IAgentRestoreOperations, IAgentMaintenance, IAgentCentralMonitoringConsole, IAgentDataVerification, IAgentReplication, IAgentProxySettings, IAgentProfileMigration, IAgentConnectivity
    {
        /// <summary>
        /// Removes a license key from hosts and VMs, and the license type decides the scope.
        /// PerpetualV2 clears the key from one host and from every VM in that host's cluster.
        /// Subscription clears it either from all matching VMs in a cluster or from a single VM.
        /// Any other license type changes nothing but still saves, triggers and reports success.
        /// Every validation failure returns the same 599 error.
        /// </summary>
        public ServiceReturn UnassignLicenseKeyFromVirtualMachines(VirtualMachineDetailsForLicenseAssignment virtualMachineDetails, HostDetailsForLicenseAssignment hostDetails, string licenseKey)
        {
            try
            {
                // A null or empty key is rejected, and so is a call that supplies neither host nor
                // VM details.
                if (string.IsNullOrEmpty(licenseKey)) return Response.Map(ServiceReturnResult.Error, new Exception(LannotoAppErrors.AgentServiceConstants.ALTERR_AGENTSERVICE_599));
                if (virtualMachineDetails == null && hostDetails == null) return Response.Map(ServiceReturnResult.Error, new Exception(LannotoAppErrors.AgentServiceConstants.ALTERR_AGENTSERVICE_599));

                using (var configProvider = this.providerFactory.Config.GetConfigUow(false))
                {
                    // An unknown key returns 599 before any entity is read or changed.
                    var license = configProvider.Licenses.Get(licenseKey, false);
                    if (license == null)
                    {
                        return Response.Map(ServiceReturnResult.Error, new Exception(LannotoAppErrors.AgentServiceConstants.ALTERR_AGENTSERVICE_599));
                    }

                    if (license.Type == LicenseType.PerpetualV2)
                    {
                        // Perpetual licenses are tied to a host, so a call that only supplies VM
                        // details is rejected here.
                        if (hostDetails == null)
                        {
                            return Response.Map(ServiceReturnResult.Error, new Exception(LannotoAppErrors.AgentServiceConstants.ALTERR_AGENTSERVICE_599));
                        }

                        // The host is found by ID within the given cluster. It must exist and hold
                        // exactly this key (ordinal comparison) before anything is changed.
                        var hosts = configProvider.Hosts.GetByClusterId(hostDetails.ClusterId, false);
                        var hostDbEntry = hosts.Where(x => x.ID == hostDetails.HostId).FirstOrDefault();
                        if (hostDbEntry == null)
                        {
                            return Response.Map(ServiceReturnResult.Error, new Exception(LannotoAppErrors.AgentServiceConstants.ALTERR_AGENTSERVICE_599));
                        }
                        if (hostDbEntry.LicenseKeyId != licenseKey)
                        {
                            return Response.Map(ServiceReturnResult.Error, new Exception(LannotoAppErrors.AgentServiceConstants.ALTERR_AGENTSERVICE_599));
                        }

                        // Only VMs in the same cluster that still point at this key are cleared.
                        // VMs carrying other keys keep theirs.
                        var vms = configProvider.VirtualMachines.GetByClusterId(hostDetails.ClusterId, false);
                        vms = vms.Where(x => x.LicenseId == licenseKey);

                        if (vms.Count() > 0)
                        {
                            foreach (var vm in vms)
                            {
                                configProvider.VirtualMachines.UpdateLicenseKeyId(vm.ID, null);
                            }
                        }

                        // The host's own license is deleted after its VMs are cleared, in the same
                        // unit of work, so both are committed by the SaveChanges below.
                        configProvider.Hosts.DeleteLicense(hostDbEntry.ID);
                    }
                    else if (license.Type == LicenseType.Subscription)
                    {
                        // When both host and VM details are given, the host path wins. Unlike the
                        // perpetual path, the host itself is not looked up or checked for
                        // ownership of the key.
                        if (hostDetails != null)
                        {
                            var vms = configProvider.VirtualMachines.GetByClusterId(hostDetails.ClusterId, false);
                            vms = vms.Where(x => x.LicenseId == licenseKey);
                            foreach (var vm in vms)
                            {
                                configProvider.VirtualMachines.UpdateLicenseKeyId(vm.ID, null);
                            }
                        }
                        else if (virtualMachineDetails != null)
                        {
                            // The VM is matched by its system ID within its cluster. A missing VM,
                            // or one holding a different key, returns 599 without any update.
                            var vms = configProvider.VirtualMachines.GetByClusterId(virtualMachineDetails.VirtualMachineClusterId, false);
                            var vm = vms.Where(x => x.VirtualMachineSystemId == virtualMachineDetails.VirtualMachineSystemId).FirstOrDefault();
                            if (vm == null)
                            {
                                return Response.Map(ServiceReturnResult.Error, new Exception(LannotoAppErrors.AgentServiceConstants.ALTERR_AGENTSERVICE_599));
                            }
                            if (vm.LicenseId != licenseKey)
                            {
                                return Response.Map(ServiceReturnResult.Error, new Exception(LannotoAppErrors.AgentServiceConstants.ALTERR_AGENTSERVICE_599));
                            }
                            else
                            {
                                configProvider.VirtualMachines.UpdateLicenseKeyId(vm.ID, null);
                            }
                        }
                        else
                        {
                            return Response.Map(ServiceReturnResult.Error, new Exception(LannotoAppErrors.AgentServiceConstants.ALTERR_AGENTSERVICE_599));
                        }

                        // The subscription sync is invoked with the key and true before the
                        // changes are saved at the end of this block.
                        HandleSubscriptionLicenseSyncAsync(licenseKey, true);
                    }
                    // Every early return above happens before any UpdateLicenseKeyId or
                    // DeleteLicense call, so a rejected request reaches neither those calls nor
                    // this save.
                    configProvider.SaveChanges();
                }

                // Runs only after the unit of work has been saved and disposed.
                OnConfigurationUpdateTrigger();

                this.providerFactory.MspProvider.SafePortalSendInfrastructureAsync(false);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception)
            {
                // Unlike the sibling methods, exceptions here are rethrown to the caller instead
                // of being mapped to an error result.
                throw;
            }
        }

        /// <summary>
        /// Clears the DefaultLicense flag on one subscription license. The key is matched
        /// case-insensitively, and any failure is mapped to error 605.
        /// </summary>
        public ServiceReturn RemoveSubscriptionLicenseAsDefault(string licenseKey)
        {
            try
            {
                using (var configProvider = this.providerFactory.Config.GetConfigUow(false))
                {
                    // Licenses are materialised before Single, so the comparison runs in memory.
                    // Single throws when no subscription license matches or more than one does. A
                    // null licenseKey makes Equals return false for every entry, so it also throws
                    // and ends up as 605.
                    var license = configProvider.Licenses.Get(false).Where(x => x.Type == LicenseType.Subscription).ToList().Single(x => x.LicenseKey.Equals(licenseKey, StringComparison.InvariantCultureIgnoreCase));
                    license.DefaultLicense = false;
                    // The list always holds exactly one license, so the loop calls Update once
                    // with that entity.
                    var upgrades = new List<LicenseDetails>();
                    upgrades.Add(license);
                    foreach (var upgrade in upgrades)
                    {
                        configProvider.Licenses.Update(upgrade, true, false, false, false);
                    }
                    configProvider.SaveChanges();
                }

                // The same order as the unassign path: notify configuration listeners after the
                // save, then push infrastructure to the portal.
                OnConfigurationUpdateTrigger();

                this.providerFactory.MspProvider.SafePortalSendInfrastructureAsync(false);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception(LannotoAppErrors.AgentServiceConstants.ALTERR_AGENTSERVICE_605, ex));
            }
        }

        /// <summary>
        /// Same as PerformRetentionJob, but the created job ID is discarded.
        /// </summary>
        public ServiceReturn PerformRetention(string sessionToken, List<RetentionParameters> retentionParameters, SecurityChallengeCredentials securityChallengeCredentials, out Dictionary<HostVmBackupLocationIdentifier, long> spaceFreed)
        {
            return PerformRetentionJob(sessionToken, retentionParameters, securityChallengeCredentials, out spaceFreed, out string _);
        }

        /// <summary>
        /// Builds a single FreeSpaceWizard job from the retention parameters and hands it to the
        /// maintenance scheduler. spaceFreed is always returned empty because nothing here adds to
        /// it. jobId stays empty when the list is empty, in which case the call succeeds without
        /// creating a job.
        /// </summary>
        public ServiceReturn PerformRetentionJob(string sessionToken, List<RetentionParameters> retentionParameters, SecurityChallengeCredentials securityChallengeCredentials, out Dictionary<HostVmBackupLocationIdentifier, long> spaceFreed, out string jobId)
        {
            spaceFreed = new Dictionary<HostVmBackupLocationIdentifier, long>();
            jobId = "";

            List<string> allEncryptionKeys = new List<string>();
            try
            {
                // The session token is checked before the security challenge, and each failure has
                // its own result type and error code.
                if (!VerifySessionToken(sessionToken)) return Response.Map(ServiceReturnResult.FailedAuthentication, new Exception(LannotoAppErrors.AgentServiceConstants.ALTERR_AGENTSERVICE_339));
                if (!securityChallengeProvider.ValidateChallenge(securityChallengeCredentials, false)) return Response.Map(ServiceReturnResult.SecurityChallengeFailed, new Exception(LannotoAppErrors.AgentServiceConstants.ALTERR_AGENTSERVICE_579));

                this.logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name,
                    "Starting Manual Retention");

                // A null list throws inside Any, is caught below, and comes back as error 159.
                if (retentionParameters.Any())
                {
                    // Only the first entry supplies the backup location and the primary-location
                    // flag. All entries are still passed on as CutoffOverrides, so callers are
                    // expected to group entries for a single location.
                    var parameters = retentionParameters.First();
                    var location = parameters.BackupLocation;

                    string rootFolderName = "VMB9";
                    string backupAgentId;
                    // First throws if no local backup agent exists, which is reported as 159. The
                    // available master encryption keys are collected so the job carries them.
                    using (var uow = this.providerFactory.Config.GetConfigUow(true))
                    {
                        backupAgentId = uow.BackupAgents.Get().First(f => f.IsLocalHost()).Id;
                        allEncryptionKeys = uow.MasterEncryptionKeys.GetAllAvailableKeys();
                    }

                    // A local location attached to a host is processed by the agent that manages
                    // that host. For example, if ConnectedToHost is null, the ?. yields null,
                    // IsNullOrEmpty is true, and the local agent is kept.
                    if (location.LocationType == LocationType.Local)
                    {
                        var locationLocal = ((LocalBackupLocation)location);
                        if (!string.IsNullOrEmpty(locationLocal.ConnectedToHost?.ID))
                        {
                            backupAgentId = locationLocal.ConnectedToHost.ManagedByBackupAgentId;
                        }
                    }

                    var job = new Job
                    {
                        ID = Guid.NewGuid().ToString(),
                        JobType = new JobType
                        {
                            OperationType = JobOperationType.FreeSpaceWizard,
                        },
                        TriggerType = TriggerType.Manual,
                        OperationParameters = new FreeSpaceWizardParameters
                        {
                            BackupLocation = location,
                            CutoffOverrides = retentionParameters.ToArray(),
                            RootFolderName = rootFolderName,
                            IsPrimaryBackupLocation = parameters.IsPrimaryLocation,
                            AllEncryptionKeys = allEncryptionKeys
                        },
                        TargetBackupAgent = backupAgentId
                    };

                    // jobId is set before scheduling. If the scheduler refuses, the caller gets an
                    // error result while the out jobId still holds the unscheduled job's ID.
                    jobId = job.ID;
                    if (!this.maintenanceScheduler.StartManualFreeSpaceWizard(job))
                    {
                        // A refused job is turned into an exception, so it is reported as error
                        // 159 wrapping 470.
                        throw new Exception(LannotoAppErrors.AgentServiceConstants.ALTERR_AGENTSERVICE_470);
                    }

                    this.logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name,
                        "Retention Job sent");
                }

                this.logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name,
                    "Manual Retention Sent Completed");

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception(LannotoAppErrors.AgentServiceConstants.ALTERR_AGENTSERVICE_159, ex));
            }
        }

        /// <summary>
        /// Groups VM retention settings and sends them to offsite servers, but only when at least
        /// one cloud backup location pool exists. A null ID list means all VMs are included. Errors
        /// are mapped to 030.
        /// </summary>
        public ServiceReturn SyncRetentionPolicies(List<string> virtualMachinedbIds)
        {
            try
            {
                IEnumerable<VirtualMachineBase> vms;
                HashSet<string> poolIds;
                using (var configuration = this.providerFactory.Config.GetConfigUow(true))
                {
                    // A pool counts as cloud based on its first location alone. A pool with no
                    // locations would throw here and be reported as 030. The IDs are used only to
                    // test whether any cloud pool exists.
                    poolIds = configuration.BackupLocationPools
                        .Get(false)
                        .Where(w => w.BackupLocations[0].LocationType == LocationType.Cloud)
                        .Select(s => s.ID)
                        .ToHashSet();
                    // Without a cloud pool there is nowhere to send policies, so the method
                    // succeeds without loading VMs.
                    if (poolIds == null || !poolIds.Any())
                    {
                        return Response.Map(ServiceReturnResult.Success);
                    }

                    if (virtualMachinedbIds == null)
                    {
                        this.logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name,
                            "Syncing retention policies for all VMs");

                        vms = configuration.VirtualMachines.GetBase(null, false, false);
                    }
                    else
                    {
                        this.logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name,
                            "Syncing retention policies for the following VMs");

                        vms = configuration.VirtualMachines.GetBase(virtualMachinedbIds, false, false);
                    }
                }

                if (vms.Any())
                {
                    List<RetentionPolicyUpdate> updates = new List<RetentionPolicyUpdate>();
                    // Groups are keyed only on SecondaryRetentionDays, giving one update per
                    // distinct secondary value.
                    var vmsbySecondaryRetention = vms.GroupBy(vm => vm.BackupSettings.SecondaryRetentionDays);
                    foreach (var vmsSecondaryGroup in vmsbySecondaryRetention)
                    {
                        var update = new RetentionPolicyUpdate
                        {
                            VirtualMachineDbIds = new List<string>()
                        };
                        // RetentionDays is overwritten for each VM, so the group's last VM decides
                        // it. For example, VMs with primary 30 and 60 days that share secondary 90
                        // become one update with SecondaryRetentionDays 90 and RetentionDays 60,
                        // if the 60-day VM comes last.
                        foreach (var vm in vmsSecondaryGroup)
                        {
                            update.RetentionDays = vm.BackupSettings.RetentionDays;
                            update.SecondaryRetentionDays = vm.BackupSettings.SecondaryRetentionDays;
                            update.VirtualMachineDbIds.Add(vm.ID);
                        }

                        updates.Add(update);
                        this.logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, $"Syncing Retention policies with Secondary Retention Days: {update.SecondaryRetentionDays} on the following VMs: {string.Join(",", update.VirtualMachineDbIds)}");

                    }

                    // A new helper is built on every call from the profile folder provider, the
                    // configuration provider and the log provider.
                    OffsiteServerConfigProxyHelper configHandler =
                            new OffsiteServerConfigProxyHelper(this.providerFactory.ProfileFolderProvider,
                                this.configProvider, this.logProvider);
                    this.logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name,
                                "Sending retention policies to OBS");
                    // Any value this call returns is not used, and success is returned right after
                    // it.
                    configHandler.SendRetentionPolciesToOffsiteServersAsync(updates);
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception(LannotoAppErrors.AgentServiceConstants.ALTERR_AGENTSERVICE_030, ex));
            }
        }

        /// <summary>
        /// Passes the force flag to the MSP provider and then pushes infrastructure. No session
        /// token is checked here.
        /// </summary>
        public ServiceReturn HandleSubscriptionLicense(bool force)
        {
            try
            {
                this.providerFactory.MspProvider.HandleSubscriptionLicense(force);
                this.providerFactory.MspProvider.SafePortalSendInfrastructureAsync(false);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception(LannotoAppErrors.AgentServiceConstants.ALTERR_AGENTSERVICE_547, ex));
            }
        }

        /// <summary>
        /// Ignores the session token and always reports availability with a success result.
        /// </summary>
        public ServiceReturn IsLannotoRmmAvailable(string sessionToken, out bool isAvailable)
        {
            isAvailable = true;
            return Response.Map(ServiceReturnResult.Success);
        }

        /// <summary>
        /// mspStatus stays null when authentication fails or the provider throws.
        /// </summary>
        public ServiceReturn MspGetStatus(string sessionToken, out MspStatus mspStatus)
        {
            mspStatus = null;
            try
            {
                if (!VerifySessionToken(sessionToken)) return Response.Map(ServiceReturnResult.FailedAuthentication, new Exception(LannotoAppErrors.AgentServiceConstants.ALTERR_AGENTSERVICE_456));

                mspStatus = this.providerFactory.MspProvider.GetStatus();
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception(LannotoAppErrors.AgentServiceConstants.ALTERR_AGENTSERVICE_457, ex));
            }
        }

        /// <summary>
        /// Tests portal credentials without saving a connection. mspStatus stays null on
        /// authentication failure or on an exception.
        /// </summary>
        public ServiceReturn MspTestConnection(string sessionToken, string portalKeyOrUsername, string portalPassword, out MspStatus mspStatus)
        {
            mspStatus = null;
            try
            {
                if (!VerifySessionToken(sessionToken)) return Response.Map(ServiceReturnResult.FailedAuthentication, new Exception(LannotoAppErrors.AgentServiceConstants.ALTERR_AGENTSERVICE_456));

                mspStatus = this.providerFactory.MspProvider.PortalTestConnection(portalKeyOrUsername, portalPassword);
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception(LannotoAppErrors.AgentServiceConstants.ALTERR_AGENTSERVICE_457, ex));
            }
        }

        /// <summary>
        /// Authenticates with the portal and then starts an update check. Authentication errors are
        /// mapped to 453.
        /// </summary>
        public ServiceReturn MspConnect(string sessionToken, string entityId, string portalKeyOrUsername, string portalPassword, bool allowManagement)
        {
            try
            {
                if (!VerifySessionToken(sessionToken)) return Response.Map(ServiceReturnResult.FailedAuthentication, new Exception(LannotoAppErrors.AgentServiceConstants.ALTERR_AGENTSERVICE_452));

                // An empty product type identifier is passed along with the entity, credentials
                // and management flag.
                var productTypeIdentifier = "";
                this.providerFactory.MspProvider.PortalAuthenticate(entityId, portalKeyOrUsername, portalPassword, allowManagement, true, true, true, productTypeIdentifier);
                // The update check runs on the thread pool and is not awaited. Its outcome does
                // not affect the result, and success is returned as soon as authentication
                // returns.
                var task = Task.Run(() => HandleCheckForUpdates(true));
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception(LannotoAppErrors.AgentServiceConstants.ALTERR_AGENTSERVICE_453, ex));
            }
        }

        public ServiceReturn MspReconnect(string sessionToken)
        {
            try
            {
                // Reconnect failures are reported as 553. A bad token is reported as 551.
                if (!VerifySessionToken(sessionToken)) return Response.Map(ServiceReturnResult.FailedAuthentication, new Exception(LannotoAppErrors.AgentServiceConstants.ALTERR_AGENTSERVICE_551));

                this.providerFactory.MspProvider.Reconnect();
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception(LannotoAppErrors.AgentServiceConstants.ALTERR_AGENTSERVICE_553, ex));
            }
        }

        /// <summary>
        /// Unregisters from the portal after the token and security challenge checks pass, then
        /// updates the local connection globals.
        /// </summary>
        public ServiceReturn MspUnregister(string sessionToken, SecurityChallengeCredentials securityChallengeCredentials)
        {
            try
            {
                if (!VerifySessionToken(sessionToken)) return Response.Map(ServiceReturnResult.FailedAuthentication, new Exception(LannotoAppErrors.AgentServiceConstants.ALTERR_AGENTSERVICE_452));
                if (!securityChallengeProvider.ValidateChallenge(securityChallengeCredentials, false)) return Response.Map(ServiceReturnResult.SecurityChallengeFailed, new Exception(LannotoAppErrors.AgentServiceConstants.ALTERR_AGENTSERVICE_579));

                // The portal call comes first. If it throws, the globals below are left unchanged
                // and 453 is returned.
                this.providerFactory.MspProvider.PortalUnregister();
                using (var configurationUow = this.providerFactory.Config.GetConfigUow(false))
                {
                    // The connection status global is overwritten with "1" and the stored RegionId
                    // is removed. Both changes are committed by the single SaveChanges below.
                    configurationUow.Globals.Set(new Global
                    {
                        Key = "MSP_Connection_Status",
                        Value = "1"
                    });

                    configurationUow.Globals.Delete("RegionId");

                    configurationUow.SaveChanges();
                }
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception(LannotoAppErrors.AgentServiceConstants.ALTERR_AGENTSERVICE_453, ex));
            }
        }
    }
}
