using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Contracts.Data.Services;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.InstantBoot;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;
using InstantBootStatus = Lannoto.Contracts.Data.InstantBoot.InstantBootStatus;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    /// <summary>Implementation of Service interface</summary>
    public partial class UserInterfaceService : IUserInterfaceService
    {
        /// <summary>Gets a datastores for a host.</summary>
        /// <param name="hostId">host identifier</param>
        /// <param name="datastores">at the end of the call will hold the datastores for a host</param>
        /// <returns>used as an indecator for how the call went</returns>
        public ServiceReturn GetHostsDatastores(string hostId, out Dictionary<string, string> datastores)
        {
            // Always an empty dictionary, never null, so callers get an empty map when the seek or
            // the agent call fails.
            datastores = new Dictionary<string, string>();
            ServiceReturn storeResult = null;
            Dictionary<HostBase, List<string>> dataStores = null;
            var result = SeekSingleHost(hostId, serviceProxy =>
            {
                storeResult = ((IAgentHostEnvironment)serviceProxy).GetHostsDatastores(Session.Instance.SessionToken, ref dataStores);
            });

            // The agent's reply is read only when the call ran and returned Ok; otherwise
            // datastores stays empty.
            if (storeResult != null && storeResult.ReturnResult == ServiceReturnResult.Ok && dataStores != null)
            {
                foreach (var dataStore in dataStores)
                {
                    foreach (var store in dataStore.Value)
                    {
                        // The map is keyed by store, with the host id as the value, so every
                        // distinct store of a host is listed once.
                        if (!datastores.ContainsKey(store))
                        {
                            datastores.Add(store, dataStore.Key.ID);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>Discovers host environment</summary>
        /// <param name="hostBrief">Host data</param>
        /// <param name="response">Reference to response</param>
        /// <returns>Status of run as ServiceReturn type</returns>
        public ServiceReturn DiscoverEnvironment(HostBrief hostBrief, out DiscoverHostEnvironmentResponse response)
        {
            // Starts as an empty response so the out value is never null, even when the agent call
            // fails.
            response = new DiscoverHostEnvironmentResponse();
            ServiceReturn environmentResult = null;
            List<Host> hosts = null;
            var result = SeekSingleHost(hostBrief.ID, serviceProxy =>
            {
                environmentResult = ((IAgentHostEnvironment)serviceProxy).DiscoverEnvironment(Session.Instance.SessionToken, HostMapper.MapHost(hostBrief), ref hosts);
            });

            // Only an Ok result fills the response; any other result leaves the empty default in
            // place.
            if (environmentResult != null && environmentResult.ReturnResult == ServiceReturnResult.Ok)
            {
                // First throws InvalidOperationException if the agent's list holds no host with
                // the requested id, and a null list throws as well.
                response = hosts.First(h => h.ID == hostBrief.ID).ToHostEnvironment();
            }

            return result;
        }

        /// <summary>Starts instant boot session on the agent.</summary>
        /// <param name="hostId">Host identifier</param>
        /// <param name="vmIdInAgent">Realm/Identifier for virtual machine</param>
        /// <param name="instantBootOptions">contains instant boot options</param>
        /// <param name="sessionId">at the end of the call will hold the instant boot session new identifier</param>
        /// <returns>status of the call as ServiceReturn type</returns>
        public ServiceReturn InstantBootStartSession(string hostId, string vmIdInAgent, InstantBootOptions instantBootOptions, out string sessionId)
        {
            // Asks the agent to start an instant-boot session for the VM and reports the new
            // session id. The agent's own result wins over the seek result whenever the agent was
            // reached.
            ServiceReturn result = null;
            string instantBootSessionId = null;
            // The host and VM are rebuilt from ids alone, so the agent receives only ID, SystemId
            // and HostId.
            var host = new Host { ID = hostId };
            var virtualMachine = new VirtualMachine() { SystemId = vmIdInAgent, HostId = hostId };
            var instantBootParameters = new InstantBootParameters { Options = instantBootOptions };
            var seekResult = SeekSingleHost(hostId, serviceProxy =>
            {
                result = ((IAgentInstantBoot)serviceProxy).InstantBootStartSession(Session.Instance.SessionToken, host, virtualMachine, instantBootParameters, ref instantBootSessionId);
            });

            // The session id is passed out only on Ok. Any other outcome yields null, even if the
            // agent filled the ref value.
            sessionId = result != null && result.ReturnResult == ServiceReturnResult.Ok ? instantBootSessionId : null;
            // result stays null when the callback never ran, and then the seek outcome is returned
            // instead.
            return result ?? seekResult;
        }

        /// <summary>Gets instant boot session status from the agent.</summary>
        /// <param name="hostId">Host identifier</param>
        /// <param name="instantBootSessionId">Instant Boot session identifier</param>
        /// <param name="instantBootStatus">Instant Boot session status</param>
        /// <returns>status of the call as ServiceReturn type</returns>
        public ServiceReturn InstantBootGetSessionStatus(string hostId, string instantBootSessionId, out InstantBootStatus instantBootStatus)
        {
            ServiceReturn result = null;
            // If the agent is never called, the caller gets default(InstantBootStatus) and must
            // read the returned ServiceReturn to tell that from a real status.
            var status = default(InstantBootStatus);
            var seekResult = SeekSingleHost(hostId, serviceProxy =>
            {
                result = ((IAgentInstantBoot)serviceProxy).InstantBootGetSessionStatus(Session.Instance.SessionToken, instantBootSessionId, ref status);
            });

            instantBootStatus = status;
            // The agent's result is preferred; the seek result appears only when the callback did
            // not run.
            return result ?? seekResult;
        }

        /// <summary>Gets information whether instant boot session is retryable</summary>
        /// <param name="hostId">Host identifier</param>
        /// <param name="instantBootSessionId">Instant Boot session identifier</param>
        /// <param name="isRetryable">Flag whether session is retryable or not</param>
        /// <returns>status of the call as ServiceReturn type</returns>
        public ServiceReturn InstantBootIsRetryable(string hostId, string instantBootSessionId, out bool isRetryable)
        {
            ServiceReturn result = null;
            // Defaults to false, so a failed seek reads as "not retryable".
            var retryable = false;
            var seekResult = SeekSingleHost(hostId, serviceProxy =>
            {
                result = ((IAgentInstantBoot)serviceProxy).InstantBootIsRetryable(Session.Instance.SessionToken, instantBootSessionId, ref retryable);
            });

            isRetryable = retryable;
            return result ?? seekResult;
        }

        /// <summary>Gets dashboard summary.</summary>
        /// <param name="clusterVmIdentifiers">Identifies virtual machines group by cluster id</param>
        /// <param name="instructions">List of healthcheck instructions</param>
        /// <returns>ServiceReturn</returns>
        /// <exception cref="ArgumentNullException">instructions</exception>
        public ServiceReturn DashboardGetSummary(List<ClusterVmIdentifier> clusterVmIdentifiers, List<InstructionBrief> instructions)
        {
            // Marks each instruction Configured or sets an InvalidReason, working through every
            // reachable host. The instructions are changed in place, and the return value is
            // always a fresh ServiceReturn. Checks run in order: VM summary, then connectivity,
            // then sub-agent version, then licensing. Later checks only look at instructions still
            // Configured, so the first failure found keeps its reason.
            if (instructions == null)
            {
                throw new ArgumentNullException(nameof(instructions));
            }

            // This callback runs once per host proxy. An instruction already matched by an
            // earlier host's summary is only re-evaluated by a host whose summary also holds it.
            var matchedInstructions = new HashSet<InstructionBrief>();
            this.SeekMultipleHosts(SeekOptions.None, null, serviceProxy =>
            {
                var result = ((IAgentVirtualMachineSummary)serviceProxy).GetVirtualMachineSummary(Session.Instance.SessionToken, clusterVmIdentifiers, out IEnumerable<VirtualMachineSummary> enumerableSummary);
                ((IAgentConfiguration)serviceProxy).ConfigGetVirtualMachines(Session.Instance.SessionToken, out IEnumerable<VirtualMachineBase> virtualMachines);
                // Throws if the agent left the out summary null, since ToList is called before the
                // result is checked.
                var vmsInHostSummary = enumerableSummary.ToList();

                if (result.ReturnResult == ServiceReturnResult.Ok)
                {
                    foreach (var instruction in instructions)
                    {
                        var virtualMachineSystemId = instruction.VirtualMachineSystemId;
                        // An instruction matches a summary only on both ClusterId and
                        // VirtualMachineSystemId. With no match here or on an earlier host, the
                        // VM counts as not backed up.
                        var summaryVm = vmsInHostSummary.FirstOrDefault(x => x.ClusterId == instruction.ClusterId && x.VirtualMachineSystemId == virtualMachineSystemId);

                        if (summaryVm == null)
                        {
                            if (matchedInstructions.Contains(instruction))
                            {
                                continue;
                            }
                        }
                        else
                        {
                            matchedInstructions.Add(instruction);
                        }

                        // Every instruction evaluated here starts as Configured for this host,
                        // and the checks below can only clear it.
                        instruction.Configured = true;
                        var isBackup = instruction.Action == HealthCheckActionType.Backup;

                        if (summaryVm == null)
                        {
                            instruction.Configured = false;
                            instruction.InvalidReason = HealthCheckInvalidReason.VmNotBackedUp;
                        }
                        else if (isBackup)
                        {
                            // A backup instruction needs a primary pool. Every other action needs
                            // at least one secondary pool and a recorded last backup time.
                            if (string.IsNullOrEmpty(summaryVm.BackupLocationsSummary.PrimaryBackupLocationPoolId))
                            {
                                instruction.Configured = false;
                                instruction.InvalidReason = HealthCheckInvalidReason.BackupSliderReplicationNotRun;
                            }
                        }
                        else if (summaryVm.BackupLocationsSummary.SecondaryBackupLocationPoolIds == null || !summaryVm.BackupLocationsSummary.SecondaryBackupLocationPoolIds.Any())
                        {
                            instruction.Configured = false;
                            instruction.InvalidReason = HealthCheckInvalidReason.BackupSliderReplicationNotRun;
                        }
                        else if (summaryVm.LastBackupTime == null)
                        {
                            instruction.Configured = false;
                            instruction.InvalidReason = HealthCheckInvalidReason.BackupJobNotRun;
                        }
                    }
                }

                var backupHosts = new List<HostBase>();
                var failOverHosts = new List<HostBase>();
                var cloudHosts = new List<HostBase>();

                // These issue lists drive the three checks below. A host is checked only if it has
                // a recorded issue of that type and still has at least one Configured instruction.
                var hostsWithBackupTasks = HostIssue.Seek(HostIssueType.ConnectivityIssueType);
                var hostsWithFailoverTasks = HostIssue.Seek(HostIssueType.SubAgentVersionIssueType);
                var hostsWithCloudTasks = HostIssue.Seek(HostIssueType.LicensingIssueType);

                // Gather hosts configured for backup
                foreach (var host in hostsWithBackupTasks)
                {
                    // The All test keeps each host once, even if Seek returns it more than once.
                    if (instructions.Any(x => x.HostId == host.ID && x.Configured) &&
                        backupHosts.All(x => x.ID != host.ID))
                    {
                        backupHosts.Add(host);
                    }
                }

                // Gather hosts configured for failover
                foreach (var host in hostsWithFailoverTasks)
                {
                    if (instructions.Any(x => x.HostId == host.ID && x.Configured) &&
                        failOverHosts.All(x => x.ID != host.ID))
                    {
                        failOverHosts.Add(host);
                    }
                }

                // Gather hosts configured for Cloud
                foreach (var host in hostsWithCloudTasks)
                {
                    if (instructions.Any(x => x.HostId == host.ID && x.Configured) &&
                        cloudHosts.All(x => x.ID != host.ID))
                    {
                        cloudHosts.Add(host);
                    }
                }

                // Dashboard Connectivity Issue Check for Backup hosts
                foreach (var host in backupHosts)
                {
                    // The trailing true is passed on to HandleHostConnectivityIssues, which
                    // decides hasConnectivityIssues.
                    this.HandleHostConnectivityIssues(host, serviceProxy, out var hasConnectivityIssues, true);

                    if (hasConnectivityIssues)
                    {
                        // Copies the loop variable for the closure, so the Where predicate reads
                        // this host's id.
                        var hostClosure = host;

                        foreach (var instruction in instructions.Where(x => x.HostId == hostClosure.ID
                            && x.Configured))
                        {
                            instruction.Configured = false;
                            instruction.InvalidReason = HealthCheckInvalidReason.HostIssueDetected;
                        }
                    }
                }

                // Dashboard Connectivity Issue Check for Failover/CMC Hosts
                foreach (var host in failOverHosts)
                {
                    var upToDateResult = false;

                    // First check if Subagent is up-to-date return error if not
                    if (((IAgentConnectivity)serviceProxy).IsSubAgentUpToDate(Session.Instance.SessionToken, host, ref upToDateResult).ReturnResult != ServiceReturnResult.Ok)
                    {
                        // If the version query fails, the host is skipped: its instructions stay
                        // Configured and no issue state changes.
                        continue;
                    }

                    if (upToDateResult)
                    {
                        // An up-to-date sub-agent flags both the connectivity issue and the
                        // version issue as ProblematicTask.
                        HostIssue.Handle(host, HostIssueType.ConnectivityIssueType, this.logProvider, HostIssueFlag.ProblematicTask);
                        HostIssue.Handle(host, HostIssueType.SubAgentVersionIssueType, this.logProvider, HostIssueFlag.ProblematicTask);
                    }
                    else
                    {
                        HostIssue.Handle(host, HostIssueType.SubAgentVersionIssueType, this.logProvider);

                        // If issue is not connectivity
                        // And Subagent is not up to date
                        string hostId = host.ID;

                        // Only instructions still Configured are changed, so reasons set by
                        // earlier checks are kept.
                        foreach (var instruction in instructions.Where(x => x.HostId == hostId
                            && x.Configured))
                        {
                            instruction.Configured = false;
                            instruction.InvalidReason = HealthCheckInvalidReason.HostIssueDetected;
                        }
                    }
                }

                // Dashboard Licensing Check for Cloud Hosts
                foreach (var host in cloudHosts)
                {
                    // add means the license looks usable, and welleRixSet means a VM holds a
                    // cloud-storage subscription in good standing. Only add true with
                    // welleRixSet false leads to ProblematicTask; every other mix invalidates
                    // the host's instructions. If the license query itself fails, add stays true
                    // and welleRixSet false, so the host is flagged ProblematicTask.
                    bool add = true;

                    // Get the information on the host's license
                    bool welleRixSet = false;
                    LicenseDetails licenseInformation = null;
                    var reason = CannotUseLicenseKeyReason.Ok;

                    if (((IAgentLicensing)serviceProxy).GetLicenseDetailsForHost(Session.Instance.SessionToken,
                            host, true, ref licenseInformation, ref reason).ReturnResult ==
                        ServiceReturnResult.Ok)
                    {
                        if (reason != CannotUseLicenseKeyReason.Ok)
                        {
                            add = false;
                            HostIssue.Handle(host, HostIssueType.LicensingIssueType, this.logProvider);
                        }
                        else if (licenseInformation == null)
                        {
                            // With no host license, the host's VMs are checked one by one for a
                            // cloud-storage license.
                            bool cloudLicenseFound = false;

                            // Look at all the virtual machines to see if at least one of them has an Lannoto Cloud Licence
                            List<string> hostVirtualMachineDbIds = instructions.Where(x => x.HostId == host.ID)
                                .Select(x => x.DbVirtualMachineId).ToList();

                            // The VMs are matched by database id, from instructions for this host
                            // whatever their Configured state, against the configuration list from
                            // the agent.
                            foreach (string id in virtualMachines.Where(x => hostVirtualMachineDbIds.Contains(x.ID))
                                .Select(x => x.ID))
                            {
                                var cloudLicenseInformation = new LicenseDetails();
                                var licenseCannotUseReason = CannotUseLicenseKeyReason.Ok;

                                if (((IAgentLicensing)serviceProxy).GetLicenseDetailsForVirtualMachine(
                                        Session.Instance.SessionToken, id, ref cloudLicenseInformation, ref licenseCannotUseReason).ReturnResult == ServiceReturnResult.Ok && cloudLicenseInformation != null && cloudLicenseInformation.Type == LicenseType.ForWelleRixStorage)
                                {
                                    cloudLicenseFound = true;

                                    // Active, PastDue and Retry all count as a live subscription.
                                    // A cloud license in any other status only sets
                                    // cloudLicenseFound.
                                    if (cloudLicenseInformation.SubscriptionStatus == SubscriptionStatus.Active ||
                                        cloudLicenseInformation.SubscriptionStatus == SubscriptionStatus.PastDue ||
                                        cloudLicenseInformation.SubscriptionStatus == SubscriptionStatus.Retry)
                                    {
                                        welleRixSet = true;
                                    }
                                }
                            }

                            if (!cloudLicenseFound)
                            {
                                add = false;
                                HostIssue.Handle(host, HostIssueType.LicensingIssueType, this.logProvider);
                            }
                        }
                        else if (licenseInformation.Edition == LicenseKeyEdition.Trial && LicenseMapper.Map(licenseInformation, reason).TrialDaysLeft <= 0)
                        {
                            add = false;
                            HostIssue.Handle(host, HostIssueType.LicensingIssueType, this.logProvider);
                        }
                    }

                    // A host with a usable license but no cloud subscription gets ProblematicTask.
                    // A live cloud subscription, or any failure that cleared add, sends the host
                    // to the else branch, which marks its Configured instructions with
                    // LicensingIssue.
                    if (add && !welleRixSet)
                    {
                        HostIssue.Handle(host, HostIssueType.LicensingIssueType, this.logProvider, HostIssueFlag.ProblematicTask);
                    }
                    else
                    {
                        string hostId = host.ID;

                        foreach (var instruction in instructions.Where(x => x.HostId == hostId
                            && x.Configured))
                        {
                            instruction.Configured = false;
                            instruction.InvalidReason = HealthCheckInvalidReason.LicensingIssue;
                        }
                    }
                }
            });

            // Results are returned only through the changed instructions, so the returned
            // ServiceReturn is always a new default.
            return new ServiceReturn();
        }
    }
}
