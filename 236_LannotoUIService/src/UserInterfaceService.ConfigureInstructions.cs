/*
 * Turns instruction briefs from the UI into agent job groups, then checks each instruction and
 * reports which hosts' instructions went through. ConfigureInstructions splits the list into
 * batches and builds one Job per instruction. It looks up host and VM details for every action
 * except restore and verification, and sends each batch as one job group through the agent service
 * proxy. Only when every batch is accepted does it run ValidateInstructions on the full list. That
 * pass sets Configured and InvalidReason from VM summaries, host connectivity, agent
 * up-to-dateness and licence state, and updates the shared HostIssue records as it goes. Results
 * go back through Session.Instance.CachedResults, and AddHost and ConfigGetHosts use the same
 * proxy pattern for host authentication and host listing.
 */
using Lannoto.Agent.Interface;
using Lannoto.Agent.Interface.Data;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Interfaces.Queries;
using Lannoto.Contracts.Interfaces.StoreProcedures;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Interface;
using Lannoto.UI.Service.Interface.Dto;
using Lannoto.UI.Service.Interface.Messages;
using Lannoto.UI.Service.Mappers;
using Lannoto.UI.Service.Providers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel;


namespace Lannoto.UI.Service
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, MaxItemsInObjectGraph = 656360)]
    public partial class UserInterfaceService : IUserInterfaceService
    {
        #region Private Methods

        /// <summary>
        /// Checks each instruction after its jobs have been queued and splits the host IDs into Ok
        /// and NotOk lists. It works in place, writing Configured and InvalidReason on the caller's
        /// InstructionBrief objects. Later checks only touch instructions still Configured, so the
        /// first check that fails decides the reason.
        /// </summary>
        private ConfigureInstructionsResult ValidateInstructions(List<InstructionBrief> instructions)
        {
            // One identifier per instruction, in input order; duplicates are kept, so two
            // instructions for the same VM send the same pair twice.
            List<ClusterVmIdentifier> clusterVmIdentifiers = new List<ClusterVmIdentifier>();

            foreach (var instruction in instructions)
            {
                clusterVmIdentifiers.Add(new ClusterVmIdentifier
                {
                    ClusterId = instruction.ClusterId,
                    VirtualMachineSystemId = instruction.VirtualMachineSystemId
                });
            }

            // Every agent call below runs inside this one ExecuteAgentService call, with the
            // timeout taken in seconds from the up-to-dateness request timeout.
            ExecuteAgentService(serviceProxy =>
            {
                IEnumerable<VirtualMachineSummary> summaries;
                AgentServiceReturn summaryResult = serviceProxy.GetVirtualMachineSummary(Session.Instance.SessionToken,
                                                                                   clusterVmIdentifiers,
                                                                                   out summaries);

                // If the summary call fails, no instruction is reset here, so each keeps the
                // Configured value it arrived with, and the host checks below filter on that
                // value.
                if (summaryResult.ReturnResult == AgentServiceReturnResult.Ok)
                {
                    foreach (var instruction in instructions)
                    {
                        // Set true first so that only a failing check below turns it off.
                        instruction.Configured = true;

                        // Backup instructions are checked against the primary backup location
                        // pool; every other action is checked against the secondary pool.
                        bool isPrimary = (instruction.Action == (int)JobOperationType.Backup);
                        string virtualMachineSystemId = instruction.VirtualMachineSystemId;
                        // Matches on both cluster ID and VM system ID, since one list of summaries
                        // comes back for all instructions.
                        var properVmSummary = summaries
                                                .FirstOrDefault(x => x.ClusterId == instruction.ClusterId
                                                                && x.VirtualMachineSystemId == virtualMachineSystemId);
                        if (properVmSummary == null)
                        {
                            instruction.Configured = false;
                            instruction.InvalidReason = (int)InstructionInvalidReason.VmNoLongerExists;
                        }

                        else if (isPrimary)
                        {
                            // For a backup, a set primary pool is enough; LastBackupTime is not
                            // looked at on this branch.
                            if (string.IsNullOrEmpty(properVmSummary.BackupLocationsSummary.PrimaryBackupLocationPoolId))
                            {
                                instruction.Configured = false;
                                instruction.InvalidReason = (int)InstructionInvalidReason.VmLostBackupLocations;
                            }
                        }
                        else if (string.IsNullOrEmpty(properVmSummary.BackupLocationsSummary.SecondaryBackupLocationPoolId))
                        {
                            instruction.Configured = false;
                            instruction.InvalidReason = (int)InstructionInvalidReason.VmLostBackupLocations;
                        }
                        else if (!properVmSummary.LastBackupTime.HasValue)
                        {
                            // Reached only for non-backup actions whose secondary pool is set; a
                            // VM with no LastBackupTime is marked never backed up.
                            instruction.Configured = false;
                            instruction.InvalidReason = (int)InstructionInvalidReason.VmNeverBackedUp;
                        }
                    }
                }

                // Each list gets a host at most once, and only if at least one of its instructions
                // is still Configured, so hosts whose instructions all failed above are not
                // contacted.
                List<Host> connectivityHosts = new List<Host>();
                List<Host> upToDatenessHosts = new List<Host>();
                List<Host> licenceProblemHosts = new List<Host>();

                // The candidate hosts come from HostIssue.Seek for each issue type; a host it does
                // not return is not checked below and its instructions keep their state.
                IEnumerable<Host> connectivityIssueHosts = HostIssue.Seek(HostIssueType.Connectivity);
                IEnumerable<Host> upToDatenessIssueHosts = HostIssue.Seek(HostIssueType.Uptodateness);
                IEnumerable<Host> licenceIssueHosts = HostIssue.Seek(HostIssueType.Licence);

                foreach (Host host in connectivityIssueHosts)
                {
                    // The All test skips a host ID already in the list, so a host that Seek yields
                    // twice is checked once.
                    if (instructions.Any(x => x.HostId == host.ID && x.Configured) && connectivityHosts.All(x => x.ID != host.ID))
                    {
                        connectivityHosts.Add(host);
                    }
                }
                foreach (Host host in upToDatenessIssueHosts)
                {
                    if (instructions.Any(x => x.HostId == host.ID && x.Configured) && upToDatenessHosts.All(x => x.ID != host.ID))
                    {
                        upToDatenessHosts.Add(host);
                    }
                }
                foreach (Host host in licenceIssueHosts)
                {
                    if (instructions.Any(x => x.HostId == host.ID && x.Configured) && licenceProblemHosts.All(x => x.ID != host.ID))
                    {
                        licenceProblemHosts.Add(host);
                    }
                }

                //connectivity issues
                foreach (Host host in connectivityHosts)
                {
                    bool hasConnectivityIssue;
                    // When the helper reports an issue through hasConnectivityIssue, every
                    // still-configured instruction for the host is marked
                    // AgentOfflineOrNotResponsive.
                    HandleHostConnectivityIssues(host, serviceProxy, out hasConnectivityIssue, true);
                    if (hasConnectivityIssue)
                    {
                        // A copy of the loop variable is taken for the Where lambda below.
                        var host1 = host;
                        foreach (var instruction in instructions.Where(instruction => instruction.HostId == host1.ID
                                                                                      && instruction.Configured))
                        {
                            instruction.Configured = false;
                            instruction.InvalidReason = (int)InstructionInvalidReason.AgentOfflineOrNotResponsive;
                        }
                    }
                }

                // check host uptodateness
                foreach (Host host in upToDatenessHosts)
                {
                    // If IsSubAgentUpToDate does not return Ok, no issue record is touched and the
                    // host's instructions keep their state.
                    bool isUpToDate = false;
                    AgentServiceReturn upToDateResult = serviceProxy.IsSubAgentUpToDate(Session.Instance.SessionToken,
                                                                                        host, ref isUpToDate);
                    if (upToDateResult.ReturnResult == AgentServiceReturnResult.Ok)
                    {
                        // An up-to-date agent clears both the connectivity and the up-to-dateness
                        // issue records for the host.
                        if (isUpToDate)
                        {
                            // clear the connectivity and uptodateness issues
                            HostIssue.Handle(host, HostIssueType.Connectivity, logProvider, HostIssueFlag.Remove);
                            HostIssue.Handle(host, HostIssueType.Uptodateness, logProvider, HostIssueFlag.Remove);
                        }
                        else
                        {
                            // outdated!
                            HostIssue.Handle(host, HostIssueType.Uptodateness, logProvider, HostIssueFlag.Add);
                            // Outdated agents are reported with the same
                            // AgentOfflineOrNotResponsive reason as unreachable ones.
                            var hostId = host.ID;
                            foreach (var instruction in
                                instructions.Where(instruction => instruction.HostId == hostId
                                                                  && instruction.Configured))
                            {
                                instruction.Configured = false;
                                instruction.InvalidReason = (int)InstructionInvalidReason.AgentOfflineOrNotResponsive;
                            }
                        }
                    }
                }

                // check host licence
                foreach (Host host in licenceProblemHosts)
                {
                    // cleanLicence starts true, so if GetLicenseDetailsForHost does not return Ok,
                    // the host counts as clean and its licence issue is removed below.
                    bool cleanLicence = true;

                    LicenseDetails license = null;
                    // license and canUse are passed by ref and filled by the call; their starting
                    // values are null and NoIssue.
                    CannotUseLicenseKeyReason canUse = CannotUseLicenseKeyReason.NoIssue;
                    AgentServiceReturn licenceResult = serviceProxy.GetLicenseDetailsForHost(Session.Instance.SessionToken,
                                                                                             host, true, ref license, ref canUse);
                    if (licenceResult.ReturnResult == AgentServiceReturnResult.Ok)
                    {
                        if (canUse != CannotUseLicenseKeyReason.NoIssue)
                        {
                            cleanLicence = false;
                            HostIssue.Handle(host, HostIssueType.Licence, logProvider, HostIssueFlag.Add);    // problem with the license key, add the issue to the issue list
                        }
                        else
                        {
                            // Even with no usage problem, the host fails if it has no licence at
                            // all, or a trial whose mapped TrialDaysLeft is zero or less. For
                            // example, a trial with 0 days left fails and one with 1 day left
                            // passes.
                            if (license == null ||
                                (license.Edition == LicenseKeyEdition.Trial && LicenseMapper.Map(license, canUse).TrialDaysLeft <= 0))
                            {
                                cleanLicence = false;
                                HostIssue.Handle(host, HostIssueType.Licence, logProvider, HostIssueFlag.Add); // no license key added!
                            }
                        }
                    }

                    if (cleanLicence)
                    {
                        HostIssue.Handle(host, HostIssueType.Licence, logProvider, HostIssueFlag.Remove); // remove it
                    }
                    else
                    {
                        // Licence problems use the ProblemWithHost reason rather than the agent
                        // reason.
                        var hostId = host.ID;
                        foreach (var instruction in
                            instructions.Where(instruction => instruction.HostId == hostId
                                                              && instruction.Configured))
                        {
                            instruction.Configured = false;
                            instruction.InvalidReason = (int)InstructionInvalidReason.ProblemWithHost;
                        }
                    }
                }
            }, (int)Session.Instance.Timeouts.RequestHostsUpToDateness.TotalSeconds);


            // One entry per instruction in input order, so a host ID repeats for several
            // instructions and can appear in both Ok and NotOk if its instructions differ.
            ConfigureInstructionsResult result = new ConfigureInstructionsResult();
            instructions.ForEach(instruction => { if (instruction.Configured) result.Ok.Add(instruction.HostId); else result.NotOk.Add(instruction.HostId); });

            return result;
        }

        #endregion Private Methods

        #region Public Methods

        /// <summary>
        /// Queues jobs for the instructions in batches, then validates them. Each batch becomes one
        /// JobGroup with a fresh GUID, sent through its own ExecuteAgentService call. The return
        /// value is the validation outcome if every AddJobGroup returned Ok, and otherwise a cached
        /// failure.
        /// </summary>
        public ConfigureInstructionsResult ConfigureInstructions(List<InstructionBrief> instructions)
        {
            bool hasErrors = false;
            bool oneOrMoreRequestsFailed = false;
            // Holds the last non-Ok AddJobGroup result; a later successful batch does not reset
            // it, so any failing batch makes the whole call fail.
            AgentServiceReturn finalResult = new AgentServiceReturn(AgentServiceReturnResult.Ok);

            const int batchSize = 250;  // 250 configure instructions per batch

            // Integer division plus one: 600 instructions give 600 / 250 + 1 = 3 batches of 250,
            // 250 and 100, and 0 instructions give one empty batch.
            int batchCount = (instructions.Count / batchSize) + 1;

            for (int i = 0; i < batchCount; i++)
            {
                // Skip and Take over the original list keep instruction order inside and across
                // batches.
                var thisBatch = instructions.Skip(i * batchSize).Take(batchSize).ToList();

                ExecuteAgentService(serviceProxy =>
                {
                    // Create the Job Group
                    var jobGroup = new JobGroup
                    {
                        ID = Guid.NewGuid().ToString(),
                        JobList = new List<Job>(),
                        LastProcessAttempt = null
                    };

                    foreach (var instruction in thisBatch)
                    {
                        // Both stay null for restore and verification instructions, and the host
                        // and VM values carried in the instruction are used instead.
                        Host configHost = null;
                        VirtualMachineSummary vm = null;
                        // Backup Parameters
                        var jobType = new JobType
                        {
                            OperationType = (JobOperationType)instruction.Action,
                            SubOperationType = (JobSubOperationType)instruction.SubAction
                        };

                        // These instructions are not associated with a valid host and VM (since the're being deleted, etc...)
                        if (jobType.OperationType != JobOperationType.Restore
                            && jobType.OperationType != JobOperationType.Verification)
                        {
                            // Fetches the stored host record for the instruction's HostId.
                            AgentServiceReturn serviceReturn =
                                serviceProxy.ConfigGetHost(Session.Instance.SessionToken,
                                                           instruction.HostId, true, out configHost);
                            // A failed lookup skips this instruction, so no job is built for it
                            // while the rest of the batch goes on; both branches continue, and
                            // hasErrors only records that some lookup failed.
                            if (serviceReturn.ReturnResult != AgentServiceReturnResult.Ok)
                            {
                                if (hasErrors)
                                {
                                    continue;
                                }
                                hasErrors = true;
                                continue;
                            }

                            // A null host with an Ok return leaves vm null, so the job falls back
                            // to the host and VM details in the instruction.
                            if (configHost != null)
                            {
                                IEnumerable<VirtualMachineSummary> vms;
                                AgentServiceReturn result =
                                    serviceProxy.GetVirtualMachineSummary(
                                        Session.Instance.SessionToken,
                                        new List<ClusterVmIdentifier>
                                            {
                                                new ClusterVmIdentifier
                                                    {
                                                        // The VM is looked up under the stored host's
                                                        // cluster, not the instruction's ClusterId.
                                                        ClusterId = configHost.ClusterId,
                                                        VirtualMachineSystemId = instruction.VirtualMachineSystemId
                                                    }
                                            },
                                        out vms);
                                if (result.ReturnResult != AgentServiceReturnResult.Ok)
                                {
                                    if (hasErrors)
                                    {
                                        continue;
                                    }
                                    hasErrors = true;
                                    continue;
                                }

                                // Only the first summary is used; if none comes back, vm stays
                                // null and the instruction's VM name is used.
                                vm = vms.FirstOrDefault();
                            }
                        }

                        // Values from the agent take precedence over the brief's copies whenever
                        // the host lookup returned a host.
                        HostType hostType = configHost == null ? (HostType)instruction.HostType : configHost.HostType;

                        string hostName = configHost == null ? instruction.HostName : configHost.HostName;
                        string hostLabel = configHost == null ? instruction.HostLabel : configHost.HostLabel;
                        string clusterId = configHost == null ? instruction.ClusterId : configHost.ClusterId;
                        string vmName = vm == null ? instruction.VirtualMachineName : vm.VirtualMachineName;

                        // Every job is a low-priority manual job stamped with local time; HostId,
                        // the VM IDs and the job type always come from the instruction.
                        var job = new Job
                        {
                            ID = Guid.NewGuid().ToString(),
                            HostId = instruction.HostId,
                            HostName = hostName,
                            HostLabel = hostLabel,
                            ClusterId = clusterId,
                            VirtualMachineSystemId = instruction.VirtualMachineSystemId,
                            VirtualMachineDbId = instruction.VirtualMachineDbId,
                            JobType = jobType,
                            HostType = hostType,
                            JobPriority = JobPriority.Low,
                            TriggerType = TriggerType.Manual,
                            ScheduledTime = null,
                            OperationTime = DateTime.Now
                        };

                        // Action values with no case here still produce a job, with VmName and
                        // OperationParameters left unset.
                        switch (jobType.OperationType)
                        {
                            // BACKUP
                            case JobOperationType.Backup:
                                job.VmName = vmName;
                                job.OperationParameters = new BackupParameters();
                                break;
                            // OFFSITE SYNC
                            case JobOperationType.OffsiteSync:
                                job.VmName = vmName;
                                job.OperationParameters = new OffsiteCopyParameters();
                                break;
                            // OFFSITE COPY
                            case JobOperationType.OffsiteCopy:
                                job.VmName = vmName;
                                // Needs InstructionParameters and its OffsiteCopyParameters to be
                                // set; the location override is mapped to the contract type
                                // through MapBackupLocation.
                                job.OperationParameters = new OffsiteCopyParameters
                                {
                                    SeedToDisk = instruction.InstructionParameters.OffsiteCopyParameters.SeedToDisk,
                                    OffsiteLocationOverride = instruction.InstructionParameters.OffsiteCopyParameters.OffsiteLocationOverride.MapBackupLocation()
                                };
                                break;
                            // RESTORE
                            case JobOperationType.Restore:
                                job.VmName = vmName;
                                // For a local source, the sharing options are cleared on the
                                // caller's instruction object itself before it is mapped.
                                if (instruction.InstructionParameters.RestoreFromLocation.LocationType == (int)LocationType.Local)
                                {
                                    instruction.InstructionParameters.RestoreFromLocation.SharingOptions = null;
                                }
                                // VersionTime must match "yyyy-MM-dd HH:mm:ss" exactly, or
                                // ParseExact throws a FormatException. An empty datastore name
                                // becomes null, and empty restore paths fall back to a fixed
                                // default folder. Sandbox restores also turn on checksum
                                // verification, and Overwrite is always false.
                                job.OperationParameters = new RestoreParameters
                                {
                                    RestoreToHost = instruction.InstructionParameters.RestoreToHost.MapHost(),
                                    RestoreFromLocation = instruction.InstructionParameters.RestoreFromLocation.MapBackupLocation(),
                                    DecryptionKey = instruction.InstructionParameters.DecryptionKey,
                                    DisableNicCard = instruction.InstructionParameters.DisableNicCard,
                                    LoadDecryptionKeyFromConfig = instruction.InstructionParameters.LoadDecryptionKeyFromConfig,
                                    Overwrite = false,
                                    NewRestoreVmName = instruction.InstructionParameters.RestoreVmName,
                                    OldRestoreVmName = vmName,
                                    VersionTime =
                                        DateTime.ParseExact(instruction.InstructionParameters.VersionTime,
                                                             "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                                    DataStoreName = !string.IsNullOrEmpty(instruction.InstructionParameters.DatastoreName) ?
                                                    instruction.InstructionParameters.DatastoreName : null,
                                    VhdRestorePath = string.IsNullOrEmpty(instruction.InstructionParameters.VhdRestorePath) ?
                                                     "C:\\LannotoRestored" : instruction.InstructionParameters.VhdRestorePath,
                                    MainRestorePath = string.IsNullOrEmpty(instruction.InstructionParameters.MainRestorePath) ?
                                                      "C:\\LannotoRestored" : instruction.InstructionParameters.MainRestorePath,
                                    SandboxRestore =
                                        job.JobType.SubOperationType == JobSubOperationType.RestoreToSandbox,
                                    RestoreWithChecksumVerifications =
                                        job.JobType.SubOperationType == JobSubOperationType.RestoreToSandbox
                                };
                                break;
                            // OFFSITE RESTORE
                            case JobOperationType.OffsiteRestore:
                                job.VmName = vmName;
                                if (instruction.InstructionParameters.RestoreFromLocation.LocationType == (int)LocationType.Local)
                                {
                                    instruction.InstructionParameters.RestoreFromLocation.SharingOptions = null;
                                }
                                // Same shape as the restore case, except VersionTime goes through
                                // DateTime.Parse, which reads the string under the current culture
                                // rather than the fixed format.
                                job.OperationParameters = new OffsiteRestoreParameters
                                {
                                    RestoreToHost = instruction.InstructionParameters.RestoreToHost.MapHost(),
                                    RestoreFromLocation = instruction.InstructionParameters.RestoreFromLocation.MapBackupLocation(),
                                    DecryptionKey = instruction.InstructionParameters.DecryptionKey,
                                    DisableNicCard = instruction.InstructionParameters.DisableNicCard,
                                    LoadDecryptionKeyFromConfig = instruction.InstructionParameters.LoadDecryptionKeyFromConfig,
                                    Overwrite = false,
                                    NewRestoreVmName = instruction.InstructionParameters.RestoreVmName,
                                    OldRestoreVmName = vmName,
                                    VersionTime = DateTime.Parse(instruction.InstructionParameters.VersionTime),
                                    DataStoreName = !string.IsNullOrEmpty(instruction.InstructionParameters.DatastoreName) ?
                                                    instruction.InstructionParameters.DatastoreName : null,
                                    VhdRestorePath = string.IsNullOrEmpty(instruction.InstructionParameters.VhdRestorePath) ?
                                                     "C:\\LannotoRestored" : instruction.InstructionParameters.VhdRestorePath,
                                    MainRestorePath = string.IsNullOrEmpty(instruction.InstructionParameters.MainRestorePath) ?
                                                      "C:\\LannotoRestored" : instruction.InstructionParameters.MainRestorePath,
                                    SandboxRestore = job.JobType.SubOperationType == JobSubOperationType.RestoreToSandbox,
                                    RestoreWithChecksumVerifications =
                                        job.JobType.SubOperationType == JobSubOperationType.RestoreToSandbox
                                };
                                break;
                            // VERIFY
                            case JobOperationType.Verification:
                                job.VmName = vmName;
                                // Verification reads its source from RestoreFromLocation and
                                // always runs as a non-deep sandbox verification, with the same
                                // fixed VersionTime format as restore.
                                job.OperationParameters = new VerificationParameters
                                {
                                    VerificationLocation =
                                        instruction.InstructionParameters.RestoreFromLocation.MapBackupLocation(),
                                    DecryptionKey = instruction.InstructionParameters.DecryptionKey,
                                    LoadDecryptionKeyFromConfig =
                                        instruction.InstructionParameters.LoadDecryptionKeyFromConfig,
                                    VersionTime =
                                        DateTime.ParseExact(instruction.InstructionParameters.VersionTime,
                                                             "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                                    DeepVerification = false,
                                    Sandbox = true
                                };
                                break;
                        }

                        jobGroup.JobList.Add(job);
                    }
                    // The whole batch goes in one call, including when some instructions were
                    // skipped; oneOrMoreRequestsFailed is passed by ref and shared by every batch.
                    AgentServiceReturn addJobGroupResult =
                        serviceProxy.AddJobGroup(string.Empty, jobGroup, ref oneOrMoreRequestsFailed, false);

                    if (addJobGroupResult.ReturnResult != AgentServiceReturnResult.Ok)
                    {
                        finalResult = addJobGroupResult;
                    }
                });
            }

            // Validation runs once over the full input list, and only after all batches returned
            // Ok. Complete then caches and returns its result under the session token, while
            // GetFailed carries the last failing code and message.
            return finalResult.ReturnResult == AgentServiceReturnResult.Ok
                       ? Session.Instance.CachedResults.ConfigureInstructions.Complete(
                             Session.Instance.SessionToken, ValidateInstructions(instructions))
                       : Session.Instance.CachedResults.GetFailed<ConfigureInstructionsResult>(
                             Session.Instance.SessionToken, finalResult.ReturnResult, finalResult.Message);
        }


        /// <summary>
        /// Authenticates the given host with the agent and, if the brief already has an Id, saves
        /// the new token on that stored host.
        /// </summary>
        public HostBrief AddHost(HostBrief hostBrief, out bool okToOverrideOldHostAuthentication)
        {
            // Nothing below changes this flag, so callers receive false.
            okToOverrideOldHostAuthentication = false;
            string authToken = null;

            ExecuteAgentService(serviceProxy =>
            {
                AgentServiceReturn authResult = serviceProxy.Authenticate(Session.Instance.SessionToken,
                                                                           hostBrief.MapHost(), ref authToken);
                if (authResult.ReturnResult == AgentServiceReturnResult.Ok)
                {
                    // A brief without an Id is still authenticated, but the token is not saved
                    // here.
                    if (!string.IsNullOrEmpty(hostBrief.Id))
                    {
                        // The save result is not inspected, and the authentication outcome does
                        // not change the return; Complete gets the brief as it was passed in.
                        AgentServiceReturn saveResult = serviceProxy.ConfigSetHostAuthenticationToken(
                            Session.Instance.SessionToken, hostBrief.Id, authToken);
                    }
                }
            });

            return Session.Instance.CachedResults.AddHost.Complete(Session.Instance.SessionToken, hostBrief, okToOverrideOldHostAuthentication);
        }

        /// <summary>
        /// Lists configured hosts; hostType defaults to Hyper-V, and HostType.Any switches to the
        /// unfiltered call.
        /// </summary>
        public ConfigHostsQuery ConfigGetHosts(int hostType = (int)HostType.Hyperv, bool loadClusterDetails = false, bool checkConnectedLocations = false)
        {
            bool checkType = hostType != (int)HostType.Any;

            // Stays Ok unless the proxy returns otherwise; hostList starts null and holds whatever
            // the proxy sets, so it can reach the cached result as null.
            AgentServiceReturn result = new AgentServiceReturn(AgentServiceReturnResult.Ok);
            IEnumerable<Host> hostList = null;

            ExecuteAgentService(serviceProxy =>
            {
                AgentServiceReturn hostsResult;

                if (checkType == false)
                {
                    hostsResult = serviceProxy.ConfigGetHosts(Session.Instance.SessionToken, out hostList, loadClusterDetails, checkConnectedLocations);
                }
                else
                {
                    // The int is cast to the contracts' HostType, so the caller's value must match
                    // that enum's numbering.
                    hostsResult = serviceProxy.ConfigGetHostsByType(Session.Instance.SessionToken, ref hostList, (Contracts.Data.Config.HostType)hostType, loadClusterDetails, checkConnectedLocations);
                }

                if (hostsResult.ReturnResult != AgentServiceReturnResult.Ok)
                {
                    result = hostsResult;
                }
            });

            // Complete receives the return code and the list together under the session token.
            return Session.Instance.CachedResults.ConfigGetHosts.Complete(Session.Instance.SessionToken, result.ReturnResult, hostList);
        }
        #endregion Public Methods
    }
}
