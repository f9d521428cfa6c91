/*
 * Serves job-handling HTTP endpoints that sit between a caller and the agent service. The two
 * completed-job endpoints fetch archived jobs, drop skipped results, and merge them under a lock
 * into an ArchiveList held by the session provider. Both then return that whole cached list,
 * ordered by operation time, as serialized JSON. VerifyInstructions marks each incoming
 * instruction Configured or gives it an InvalidReason, first from VM summaries and backup
 * locations, then from host connectivity, subagent and licence issues. SendInstructions splits
 * instructions into batches of 50, builds jobs through InstructionMapper and submits each batch
 * with AddJobList; every endpoint catches exceptions, traces them and answers with a MapFail error
 * code.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Description;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Interfaces;
using static Lannoto.Base.IO.Paths;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Services.Agent.Worker.Helpers;
using Lannoto.Services.Agent.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Newtonsoft.Json;
using Job = Lannoto.Vmb.SharedContracts.Data.Jobs.Job;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;
using JobSubOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobSubOperationType;
using JobType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobType;
using TriggerType = Lannoto.Vmb.SharedContracts.Data.Jobs.TriggerType;
#endregion

namespace Lannoto.Services.Agent.Worker.Controllers
{
    /// <summary>
    /// Each route here is relative to api/JobHandling, and every public action carries
    /// JsonWebToken(true).
    /// </summary>
    [RoutePrefix("api/JobHandling")]
    public class JobHandlingController : BaseController
    {
        /// <summary>
        /// Every job, host, virtual machine and licence query in this controller, and every job
        /// submission, goes through this service.
        /// </summary>
        private readonly IAgentService agentService;
        private readonly IConfig config;
        /// <summary>
        /// Per-session state: the archived-jobs query token and the ArchiveList cache that
        /// GetCompletedJobs and GetCompletedJobSets both merge into and read from.
        /// </summary>
        private readonly ISessionProvider sessionProvider;
        /// <summary>
        /// Host issue register. VerifyInstructions calls Seek to get hosts with each issue type and
        /// Handle to record Found or Resolved; it is also passed into
        /// HostsController.HandleHostConnectivityIssues.
        /// </summary>
        public IHostIssue HostIssue { get; }
        /// <summary>
        /// All four dependencies are supplied by the caller and stored as given.
        /// </summary>
        public JobHandlingController(IAgentService agentService, IConfig config, ISessionProvider sessionProvider, IHostIssue hostIssue)
        {
            this.agentService = agentService;
            this.config = config;
            this.sessionProvider = sessionProvider;
            HostIssue = hostIssue;

        }

        /// <summary>
        /// Prepares a seed-to-disk instruction and maps it to a job. seedFolderCreated is set to
        /// true by ref only when the path-adjustment route below runs. The early-return route
        /// leaves it unchanged and maps the instruction without touching its paths.
        /// </summary>
        private Job HandleSeedToDiskInstruction(InstructionBrief instruction, string virtualMachineName, Job job, ref bool seedFolderCreated)
        {
            // Example: a VMware job whose offsite override is Local and names a ConnectedToHost
            // address takes the early return. The same job with a Local override and no host
            // address falls through to the path adjustment.
            if (job.HostType == HostType.VMware && instruction.InstructionParameters.OffsiteCopyParameters.OffsiteLocationOverride.LocationType == LocationType.Local)
            {
                if (!string.IsNullOrEmpty(instruction.InstructionParameters.OffsiteCopyParameters.OffsiteLocationOverride.ConnectedToHost?.HostAddress))
                {
                    // Only a warning is traced here; the instruction is still mapped to a job and
                    // returned.
                    Tracer.Warn($"VMware Seed to disk to a HyperV host is not supported - Folder will not be created", this, "HandleSeedToDiskInstruction");
                    return InstructionMapper.MapSeedToDiskInstruction(instruction, virtualMachineName, job);
                }
            }

            // Only Local and Unc overrides are adjusted; other location types pass through
            // unchanged. The path is run through BasicPathOps.AddSlash and written back onto the
            // instruction itself, so MapSeedToDiskInstruction reads the adjusted value.
            switch (instruction.InstructionParameters.OffsiteCopyParameters.OffsiteLocationOverride.LocationType)
                {
                    case LocationType.Local:
                        instruction.InstructionParameters.OffsiteCopyParameters.OffsiteLocationOverride.Directory = BasicPathOps.AddSlash(instruction.InstructionParameters.OffsiteCopyParameters.OffsiteLocationOverride.Directory);
                        break;

                    case LocationType.Unc:
                        instruction.InstructionParameters.OffsiteCopyParameters.OffsiteLocationOverride.UncPath = BasicPathOps.AddSlash(instruction.InstructionParameters.OffsiteCopyParameters.OffsiteLocationOverride.UncPath);
                        break;
                }

            // Nothing in SendInstructions resets this flag, so once any seed-to-disk instruction
            // reaches this point it stays true for the rest of that request.
            seedFolderCreated = true;

            return InstructionMapper.MapSeedToDiskInstruction(instruction, virtualMachineName, job);
            
        }

        /// <summary>
        /// Returns the session's cached archived jobs after pulling more from a job-history query
        /// identified by a session token. With refresh true, the token is dropped so a new query
        /// begins, and incoming jobs replace cached entries that have the same ID instead of being
        /// skipped.
        /// </summary>
        [JsonWebToken(true)]
        [HttpGet()]
        [Route("GetCompletedJobs/{refresh}")]
        public IHttpActionResult GetCompletedJobs(bool refresh)
        {
            //Reset token if required
            if (refresh)
            {
                // Clearing the token forces the next step to begin a new history query instead of
                // continuing the old one.
                this.sessionProvider.ArchivedJobsQueryToken = null;
            }

            // sr is overwritten by each service call below, so the final success check reflects
            // the most recent call.
            ServiceReturn sr = null;
            List<JobBrief> br = new List<JobBrief>();
            try
            {
                //No Token available for session, setup new query
                if (string.IsNullOrEmpty(sessionProvider.ArchivedJobsQueryToken))
                {
                    // The new query's token is stored in the session so later calls continue the
                    // same query.
                    string tokenId;
                    sr = this.agentService.BeginJobHistoryQuery(string.Empty, out tokenId, null, null, null);
                    this.sessionProvider.ArchivedJobsQueryToken = tokenId;
                }
                else
                {
                    //Now check the validity of the token
                    bool tokenValid;
                    // An existing token is checked first; if the service reports it invalid, a new
                    // query is started and its token replaces the old one.
                    sr = this.agentService.IsJobHistoryQueryTokenValid(string.Empty, this.sessionProvider.ArchivedJobsQueryToken, out tokenValid);
                    if (!tokenValid)
                    {
                        string tokenId;
                        sr = this.agentService.BeginJobHistoryQuery(string.Empty, out tokenId, null, null, null);
                        this.sessionProvider.ArchivedJobsQueryToken = tokenId;
                    }
                }


                // Entries are fetched only when starting or validating the query succeeded.
                // Otherwise br stays empty and the response is code 033 with an empty list.
                if (sr.ReturnResult == ServiceReturnResult.Success)
                {
                    //Now get the jobs on the query
                    bool hasFurtherRecords;
                    List<ArchivedJob> archivedJobs;
                    // When the session cache already holds entries, only new history entries are
                    // requested. With an empty cache, the next page of entries is requested
                    // instead.
                    if (this.sessionProvider.ArchiveList.Any())
                    {
                        //Query by Identity
                        sr = this.agentService.GetNewJobHistoryEntries(string.Empty, this.sessionProvider.ArchivedJobsQueryToken, out archivedJobs, out hasFurtherRecords);
                    }
                    else
                    {
                        sr = this.agentService.GetNextJobHistoryEntries(string.Empty, this.sessionProvider.ArchivedJobsQueryToken, out archivedJobs, out hasFurtherRecords);
                    }
                    
                    //Check if returned list is valid before returning
                    if (archivedJobs != null)
                    {
                        ////To remove any skipped backups - backward compatible 
                        archivedJobs = archivedJobs.Where(x => x.OperationResult.JobResult != BaseResult.Skipped).ToList();
                        
                        // ArchiveList is shared session state, so the merge happens while holding
                        // its lock; the same object is locked again for the read below.
                        lock (this.sessionProvider.ArchiveList)
                        {
                            // Refresh replaces cached entries. Example: cache holds "ABC" and
                            // "abc" arrives. The case-insensitive match finds "ABC", RemoveAll
                            // drops it, and "abc" is added, leaving one entry with the incoming
                            // casing.
                            if (refresh)
                            {
                                foreach (var job in archivedJobs)
                                {
                                    var jobId = job.ID;
                                    var duplicatesWithId = this.sessionProvider.ArchiveList.Where(x => x.ID.Equals(jobId, StringComparison.OrdinalIgnoreCase));
                                    var duplicateJobIds = duplicatesWithId.Select(duplicateJob => duplicateJob.ID).ToList();

                                    // RemoveAll compares against the exact IDs collected from the
                                    // cache, so every case variant matched above is removed before
                                    // the incoming job is added.
                                    this.sessionProvider.ArchiveList.RemoveAll(x => duplicateJobIds.Contains(x.ID));
                                    this.sessionProvider.ArchiveList.Add(job);

                                }
                            }
                            else
                            {
                                // Without refresh, a job is added only if no cached ID is equal
                                // under case-sensitive string comparison. The predicate runs as
                                // archivedJobs is enumerated, so a second copy of an ID later in
                                // the same batch is skipped because the first copy was already
                                // added.
                                foreach (var archivedJob in archivedJobs.Where(
                                    archivedJob =>
                                        this.sessionProvider.ArchiveList.All(x => x.ID != archivedJob.ID)))
                                {
                                    this.sessionProvider.ArchiveList.Add(archivedJob);
                                }

                            }

                        }

                    }

                    // The whole cache is returned, not just the entries fetched in this call. It
                    // is ordered by OperationTime ascending and mapped with JobMapper.MapArchived
                    // while locked.
                    lock (this.sessionProvider.ArchiveList)
                    {

                        br.AddRange(this.sessionProvider.ArchiveList.OrderBy(s => s.OperationTime).Select(x => JobMapper.MapArchived(x)));


                    }
                }

                // If the fetch step failed after a successful query step, br still holds the
                // cached list, so the warning response (code 033) carries those jobs.
                return sr.ReturnResult == ServiceReturnResult.Success
                    ? MapSuccess(JsonConvert.SerializeObject(br))
                    : MapFail("ALTERR_USERINTERFACESERVICE_033", sr.ReturnResult, Helpers.ErrorDisplayType.PageAlert, ErrorMessageSeverity.Warning, JsonConvert.SerializeObject(br));
            }
            catch (Exception ex)
            {
                // Exceptions are traced at Info level and reported as code 034 with whatever br
                // held at that point.
                Tracer.Info(string.Empty, ex, this, "GetCompletedJobs");
                return MapFail("ALTERR_USERINTERFACESERVICE_034", ServiceReturnResult.Error, Helpers.ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, JsonConvert.SerializeObject(br));
            }
        }
        /// <summary>
        /// Same merge-and-list flow as GetCompletedJobs, but the jobs come from one
        /// GetJobHistorySets call that takes no query token. Clearing the token on refresh still
        /// affects GetCompletedJobs, which will then begin a new query on its next call.
        /// </summary>
        [JsonWebToken(true)]
        [HttpGet()]
        [Route("GetCompletedJobSets/{refresh}")]
        public IHttpActionResult GetCompletedJobSets(bool refresh)
        {
            //Reset token if required
            if (refresh)
            {
                this.sessionProvider.ArchivedJobsQueryToken = null;
            }

            ServiceReturn sr = null;
            List<JobBrief> br = new List<JobBrief>();
            try
            {
               
                //Now get the jobs on the query
                List<ArchivedJob> archivedJobs;
                // Unlike GetCompletedJobs, the cache is merged and listed whatever this call
                // returns; sr is consulted only when choosing the response.
                sr = this.agentService.GetJobHistorySets(string.Empty, out archivedJobs);

                //Check if returned list is valid before returning
                if (archivedJobs != null)
                {
                    ////To remove any skipped backups - backward compatible 
                    archivedJobs = archivedJobs.Where(x => x.OperationResult.JobResult != BaseResult.Skipped).ToList();

                    // Same rules as in GetCompletedJobs: refresh replaces case-insensitive ID
                    // matches, otherwise only IDs not already cached (case-sensitive) are added.
                    lock (this.sessionProvider.ArchiveList)
                    {
                        if (refresh)
                        {
                            foreach (var job in archivedJobs)
                            {
                                var jobId = job.ID;
                                var duplicatesWithId = this.sessionProvider.ArchiveList.Where(x => x.ID.Equals(jobId, StringComparison.OrdinalIgnoreCase));
                                var duplicateJobIds = duplicatesWithId.Select(duplicateJob => duplicateJob.ID).ToList();

                                this.sessionProvider.ArchiveList.RemoveAll(x => duplicateJobIds.Contains(x.ID));
                                this.sessionProvider.ArchiveList.Add(job);

                            }
                        }
                        else
                        {
                            foreach (var archivedJob in archivedJobs.Where(
                                archivedJob =>
                                    this.sessionProvider.ArchiveList.All(x => x.ID != archivedJob.ID)))
                            {
                                this.sessionProvider.ArchiveList.Add(archivedJob);
                            }

                        }

                    }

                }

                lock (this.sessionProvider.ArchiveList)
                {

                    // The full cached list is returned, ordered by OperationTime, including
                    // entries merged by GetCompletedJobs.
                    br.AddRange(this.sessionProvider.ArchiveList.OrderBy(s => s.OperationTime).Select(x => JobMapper.MapArchived(x)));


                }

                // On failure the cached list is still sent, under warning code 033.
                return sr.ReturnResult == ServiceReturnResult.Success
                    ? MapSuccess(JsonConvert.SerializeObject(br))
                    : MapFail("ALTERR_USERINTERFACESERVICE_033", sr.ReturnResult, Helpers.ErrorDisplayType.PageAlert, ErrorMessageSeverity.Warning, JsonConvert.SerializeObject(br));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "GetCompletedJobSets");
                return MapFail("ALTERR_USERINTERFACESERVICE_034", ServiceReturnResult.Error, Helpers.ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, JsonConvert.SerializeObject(br));
            }
        }

        /// <summary>
        /// Passes jobId straight to the agent service and echoes it back in the success payload or
        /// in the failure payload (037 for a service failure, 038 for an exception).
        /// </summary>
        [JsonWebToken(true)]
        [HttpGet()]
        [Route("AbortJob/{jobId}")]
        public IHttpActionResult AbortJob(string jobId)
        {
            try
            {
                var sr = this.agentService.AbortJob(jobId);
                return sr.ReturnResult == ServiceReturnResult.Success
                    ? MapSuccess(jobId)
                    : MapFail("ALTERR_USERINTERFACESERVICE_037", sr.ReturnResult, Helpers.ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, jobId);

            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "AbortJob");
                return MapFail("ALTERR_USERINTERFACESERVICE_038", ServiceReturnResult.Error, Helpers.ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, jobId);
            }
        }
        /// <summary>
        /// Returns the same instruction list, with Configured and InvalidReason set on each item.
        /// Per-instruction checks run first. The later host-issue stages only touch instructions
        /// that are still Configured, so the first InvalidReason set on an instruction is never
        /// overwritten.
        /// </summary>
        [JsonWebToken(true)]
        [HttpPost()]
        [Route("VerifyInstructions")]
        [ResponseType(typeof(List<InstructionBrief>))]
        public IHttpActionResult VerifyInstructions([FromBody] List<InstructionBrief> instructions)
        {
            try
            {
                // One identifier per instruction lets all VM summaries be fetched with a single
                // call.
                var vmSummaryIdentifiers = instructions.Select(instruction => new ClusterVmIdentifier
                {
                    ClusterId = instruction.ClusterId,
                    VirtualMachineSystemId = instruction.VirtualMachineSystemId
                }).ToList();

                IEnumerable<VirtualMachineBase> allVirtualMachineBases = new List<VirtualMachineBase>();
                var virtualMachineSummaries = this.agentService.GetVirtualMachineSummary(vmSummaryIdentifiers);

                // The returned status is not checked; the list filled here is used only in the
                // licence check for hosts without a host licence.
                this.agentService.ConfigGetVirtualMachines(string.Empty, out allVirtualMachineBases);

                var alSummaries = virtualMachineSummaries.ToList();


                // Each instruction starts out Configured; the first failing check sets a reason
                // and skips the remaining checks for that instruction.
                foreach (var instruction in instructions)
                {
                    instruction.Configured = true;
                    var isBackup = instruction.Action == JobOperationType.Backup;
                    var virtualMachineSystemId = instruction.VirtualMachineSystemId;

                    // A summary matches only when both ClusterId and VirtualMachineSystemId are
                    // equal; no match marks the instruction InvalidInstruction.
                    var summary = alSummaries.FirstOrDefault(x => x.ClusterId == instruction.ClusterId
                                                                          && x.VirtualMachineSystemId ==
                                                                          virtualMachineSystemId);
                    if (summary == null)
                    {
                        instruction.Configured = false;
                        instruction.InvalidReason = (int)InvalidInstructionReason.InvalidInstruction;
                        continue;
                    }

                    // Backup needs a primary pool ID. Every other action needs at least one
                    // secondary pool and a LastBackupTime. Example: a Verification instruction
                    // with secondary pools but no LastBackupTime is marked
                    // NoSuccessfulLocalBackupTaken.
                    if (isBackup)
                    {
                        if (string.IsNullOrEmpty(summary.BackupLocationsSummary.PrimaryBackupLocationPoolId))
                        {
                            instruction.Configured = false;
                            instruction.InvalidReason = (int)InvalidInstructionReason.NoBackupLocationSet;
                            continue;
                        }
                    }
                    else
                    {
                        if (summary.BackupLocationsSummary.SecondaryBackupLocationPoolIds == null
                            || !summary.BackupLocationsSummary.SecondaryBackupLocationPoolIds.Any())
                        {
                            instruction.Configured = false;
                            instruction.InvalidReason = (int)InvalidInstructionReason.NoBackupLocationSet;
                            continue;
                        }

                        //If an offsite job has not been done at least once return appropriate message
                        if ((summary.LastBackupTime == null))
                        {
                            instruction.Configured = false;
                            instruction.InvalidReason = (int)InvalidInstructionReason.NoSuccessfulLocalBackupTaken;
                            continue;
                        }
                    }

                }

                // Three host lists, one per issue type, each kept free of duplicate host IDs.
                var hostsToHandle = new List<HostBase>();
                var hostsWithSubagentsNotUpToDate = new List<HostBase>();
                var hostsWithApplianceConnectionIssues = new List<HostBase>();



                var hostIssuesConnection = HostIssue.Seek(HostIssueType.Connectivity);
                var hostIssuesSubagentUpToDate = HostIssue.Seek(HostIssueType.SubagentUpToDate);
                var hostIssuesApplianceConnection = HostIssue.Seek(HostIssueType.ApplianceConnection);

                //Connectivity issues
                foreach (var host in hostIssuesConnection)
                {
                    // A host is included only if at least one still-configured instruction targets
                    // it and it is not already in the list.
                    if (instructions.Any(x => x.HostId == host.ID && x.Configured)
                        && hostsToHandle.All(x => x.ID != host.ID))
                    {
                        hostsToHandle.Add(host);
                    }

                }

                //Subagent up-to-date issues
                foreach (var host in hostIssuesSubagentUpToDate)
                {
                    if (instructions.Any(x => x.HostId == host.ID && x.Configured)
                        && hostsWithSubagentsNotUpToDate.All(x => x.ID != host.ID))
                    {
                        hostsWithSubagentsNotUpToDate.Add(host);
                    }
                }

                //Appliance connection issues
                foreach (var host in hostIssuesApplianceConnection)
                {
                    if (instructions.Any(x => x.HostId == host.ID && x.Configured)
                        && hostsWithApplianceConnectionIssues.All(x => x.ID != host.ID))
                    {
                        hostsWithApplianceConnectionIssues.Add(host);
                    }
                }

                //Now handle the connection issues
                foreach (var hostClosure in hostsToHandle)
                {
                    // If the handler reports issues still to handle, every configured instruction
                    // on that host is marked HostRequiresUpdate.
                    HostsController.HandleHostConnectivityIssues(hostClosure, this.agentService, HostIssue, out var hasIssuesToHandle, true);

                    if (hasIssuesToHandle)
                    {
                        foreach (var instruction in instructions.Where(instruction => instruction.HostId == hostClosure.ID && instruction.Configured))
                        {
                            instruction.Configured = false;
                            instruction.InvalidReason = (int)InvalidInstructionReason.HostRequiresUpdate;
                        }
                    }
                }

                //Subagent up-to-date issues
                foreach (var host in hostsWithSubagentsNotUpToDate)
                {
                    // When the check succeeds and the subagent is current, both the Connectivity
                    // and SubagentUpToDate issues are resolved. Otherwise SubagentUpToDate is
                    // recorded as Found and the host's configured instructions are flagged. If the
                    // check call itself fails, nothing changes for that host.
                    var subagentUpToDateResult = this.agentService.IsSubAgentUpToDate(host, out var subagentUpToDate);
                    if (subagentUpToDateResult.ReturnResult == ServiceReturnResult.Success)
                    {
                        if (subagentUpToDate)
                        {
                            HostIssue.Handle(host, HostIssueType.Connectivity, HostIssueFlag.Resolved);
                            HostIssue.Handle(host, HostIssueType.SubagentUpToDate, HostIssueFlag.Resolved);
                        }
                        else
                        {
                            HostIssue.Handle(host, HostIssueType.SubagentUpToDate, HostIssueFlag.Found);
                            foreach (var instruction in instructions.Where(instruction => instruction.HostId == host.ID && instruction.Configured))
                            {
                                instruction.Configured = false;
                                instruction.InvalidReason = (int)InvalidInstructionReason.HostRequiresUpdate;
                            }
                        }
                    }

                }

                //Appliance connection issues
                foreach (var host in hostsWithApplianceConnectionIssues)
                {
                    // invalidated starts true and means the host passes; each licence problem
                    // branch below sets it to false and records the issue as Found.
                    LicenseDetails licenseDetails;
                    CannotUseLicenseKeyReason invalidReason;
                    var invalidated = true;
                    var hasLapsedSubscription = false;
                    // If the licence query call fails, the issue is marked Resolved and the host
                    // is skipped, so its instructions stay configured.
                    var canConnect = this.agentService.GetLicenseDetailsForHost(host.ID, true, out licenseDetails, out invalidReason);

                    if (canConnect.ReturnResult != ServiceReturnResult.Success)
                    {
                        HostIssue.Handle(host, HostIssueType.ApplianceConnection, HostIssueFlag.Resolved);
                        continue;
                    }

                    // Any reason other than None counts as a licence problem.
                    if (invalidReason != CannotUseLicenseKeyReason.None)
                    //License invalid
                    {
                        invalidated = false;
                        HostIssue.Handle(host, HostIssueType.ApplianceConnection, HostIssueFlag.Found);
                    }
                    else if (licenseDetails == null)
                    //No license for host, check VMs 
                    {
                        // With no host licence, the host passes only if a VM licence qualifies.
                        // The VMs checked belong to all of this host's instructions, not only
                        // configured ones. liveVms becomes true when any VM licence is a
                        // Subscription, and hasLapsedSubscription when such a licence is overdue,
                        // expired or invalidated.
                        var liveVms = false;
                        var hostVirtualMachineDbIds =
                            (instructions.Where(x => x.HostId == host.ID)
                                .Select(x => x.VirtualMachineDbId)).ToList();
                        // VM records are matched to instructions by database ID, and only their
                        // LicenseId is read.
                        foreach (var vmLicenseId in allVirtualMachineBases.Where(x=>hostVirtualMachineDbIds.Contains(x.ID))
                                .Select(x => x.LicenseId))
                        {
                            var virtualMachineLicense = new LicenseDetails();
                            var virtualMachineInvalidReason = CannotUseLicenseKeyReason.None;

                            // A failed licence lookup for a single VM is ignored, so that VM
                            // neither passes nor fails the host.
                            if (this.agentService.GetLicenseDetailsForVirtualMachine(vmLicenseId,
                                    out virtualMachineLicense, out virtualMachineInvalidReason)
                                .ReturnResult == ServiceReturnResult.Success)

                            {
                                if (virtualMachineLicense != null && virtualMachineLicense.Type == LicenseType.Subscription)
                                {
                                    liveVms = true;
                                    if (virtualMachineLicense.SubscriptionStatus ==
                                          SubscriptionStatus.SubscriptionOverDue ||
                                          virtualMachineLicense.SubscriptionStatus ==
                                          SubscriptionStatus.Expired ||
                                          virtualMachineLicense.SubscriptionStatus ==
                                          SubscriptionStatus.Invalidated)
                                    {
                                        hasLapsedSubscription = true;
                                    }
                                }
                            }
                        }

                        // If none of the host's VMs has a Subscription licence, the host fails the
                        // licence check.
                        if (!liveVms)
                        {
                            invalidated = false;
                            HostIssue.Handle(host, HostIssueType.ApplianceConnection, HostIssueFlag.Found);
                        }
                    }
                    //Free edition mapper does quick count
                    else if (licenseDetails.Edition == LicenseKeyEdition.Free && LicenseMapper.Map(licenseDetails, invalidReason).TrialDaysLeft <= 0)
                    {
                        // A Free edition licence fails once LicenseMapper reports zero or fewer
                        // trial days left.
                        invalidated = false;
                        HostIssue.Handle(host, HostIssueType.ApplianceConnection, HostIssueFlag.Found);
                    }

                    // Example: two VMs, one with an active subscription and one expired. liveVms
                    // and hasLapsedSubscription are both true, so the host's configured
                    // instructions get LicenseIssue, but no Found is recorded for the host.
                    if (invalidated && !hasLapsedSubscription)
                    {
                        HostIssue.Handle(host, HostIssueType.ApplianceConnection, HostIssueFlag.Resolved);
                    }
                    else
                    {
                        foreach (var instruction in instructions.Where(instruction => instruction.HostId == host.ID && instruction.Configured))
                        {
                            instruction.Configured = false;
                            instruction.InvalidReason = (int)InvalidInstructionReason.LicenseIssue;
                        }
                    }
                }

                // The response succeeds whatever the checks found; failures are reported only
                // through each instruction's fields. An exception yields code 040 with an empty
                // payload.
                return MapSuccess(JsonConvert.SerializeObject(instructions));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "VerifyInstructions");
                return MapFail("ALTERR_USERINTERFACESERVICE_040", ServiceReturnResult.Error, Helpers.ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Builds jobs from instructions and submits them batch by batch. On success the payload is
        /// true if any host or VM lookup failed, otherwise true if any batch reported DuplicateJob.
        /// Any other batch failure makes the whole response a failure with code 041.
        /// </summary>
        [JsonWebToken(true)]
        [HttpPost()]
        [Route("SendInstructions")]
        [ResponseType(typeof(bool))]
        public IHttpActionResult SendInstructions([FromBody] List<InstructionBrief> instructions)
        {
            try
            {
                var hostIssues = false;
                var blankSchedule = false;
                ServiceReturn sendInstructions = new ServiceReturn();

                // Batches are keyed from 1, with a new key after every 50 instructions. Example:
                // 120 instructions give batch 1 with 50, batch 2 with 50 and batch 3 with 20.
                var bulkInstructions = new Dictionary<int, List<InstructionBrief>>();
                var iCount = 0;
                var iInc = 1;

                foreach (var i in instructions)
                {
                    if (iCount == 50)
                    {
                        iCount = 0;
                        iInc++;
                    }

                    if (!bulkInstructions.ContainsKey(iInc))
                    {
                        bulkInstructions.Add(iInc, new List<InstructionBrief>());
                    }
                    bulkInstructions[iInc].Add(i);
                    iCount++;
                }

                // Shared by reference with HandleSeedToDiskInstruction across every batch of this
                // request.
                var seedFolderCreated = false;

                foreach (var batch in bulkInstructions)
                {
                    var currentBatch = batch.Value;
                    var jobsToAdd = new List<TaggedJob<int>>();

                    foreach (var instruction in currentBatch)
                    {
                        HostBase host = null;
                        VirtualMachineBase virtualMachine = null;

                        var jobType = new JobType
                        {
                            OperationType = instruction.Action,
                            SubOperationType = (JobSubOperationType)instruction.SubAction
                        };

                        // Host details are loaded for all types except VmFileRestore, Verification
                        // and OffsiteBackup. A failed host lookup sets hostIssues and drops only
                        // this instruction.
                        if (jobType.OperationType != JobOperationType.VmFileRestore
                            && jobType.OperationType != JobOperationType.Verification
                            && jobType.OperationType != JobOperationType.OffsiteBackup)
                        {
                            var hostResult = this.agentService.ConfigGetHostBase(instruction.HostId);
                            if (hostResult.ReturnResult != ServiceReturnResult.Success)
                            {
                                hostIssues = true;
                                continue;
                            }

                            host = hostResult.ReturnData;

                            // A VM record is looked up only when the instruction arrives without a
                            // VM name; its name then replaces the blank one.
                            if (host != null && string.IsNullOrWhiteSpace(instruction.VirtualMachineName))
                            {
                                virtualMachine = this.agentService.GetVirtualMachineBase(new ClusterVmIdentifier
                                {
                                    ClusterId = host.ClusterId,
                                    VirtualMachineSystemId = instruction.VirtualMachineSystemId
                                });
                            }
                        }

                        // The restore-to-host entry is rebuilt from stored host details only when
                        // the lookup succeeds and the host has credentials. Otherwise the
                        // instruction keeps what the caller sent.
                        if ((instruction.InstructionParameters != null)
                            && (instruction.InstructionParameters.RestoreToHost != null)
                            && (!string.IsNullOrWhiteSpace(instruction.InstructionParameters.RestoreToHost.Id)))
                        {
                            Host restoreToHost = null;
                            if ((this.agentService.ConfigGetHostDetailsOnly(instruction.InstructionParameters.RestoreToHost.Id, out restoreToHost).ReturnResult == ServiceReturnResult.Success)
                                && (restoreToHost != null)
                                && (restoreToHost.Credentials != null))
                            {
                                // assign restore to hosts password. we do not want to send passwords to the UI.
                                // we assign the result back on the instruction to ensure we send back the same details
                                // back to the server
                                instruction.InstructionParameters.RestoreToHost = HostMapper.Map(restoreToHost, null);
                            }
                        }

                        // Loaded host values win; when no host was loaded (skipped types or a null
                        // result), the instruction's own fields are used.
                        var hostType = host?.HostType ?? (HostType)instruction.HostType;
                        var hostName = host != null ? host.HostName : instruction.HostName;
                        var hostLabel = host != null ? host.HostLabel : instruction.HostLabel;
                        var clusterId = host != null ? host.ClusterId : instruction.ClusterId;
                        var vmName = virtualMachine != null ? virtualMachine.VirtualMachineName : instruction.VirtualMachineName;

                        // An offsite backup may map to several tagged jobs for one VM. A failed VM
                        // lookup sets hostIssues, and Single throws unless exactly one VM is
                        // returned, which ends in the catch with code 042.
                        if (jobType.OperationType == JobOperationType.OffsiteBackup)
                        {
                            var virtualMachineResult = this.agentService.ConfigGetVirtualMachine(string.Empty, new List<string>() { instruction.VirtualMachineDbId }, out var virtualMachines);
                            if (virtualMachineResult.ReturnResult != ServiceReturnResult.Success)
                            {
                                hostIssues = true;
                            }
                            else
                            {
                                var response = InstructionMapper.MapOffsiteBackupInstruction(instruction, jobType, hostType, hostName, hostLabel, virtualMachines.Single());
                                jobsToAdd.AddRange(response);
                            }
                        }
                        else
                        {
                            // Every other instruction gets a new GUID, a Manual trigger, no
                            // scheduled time and the local current time as OperationTime.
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
                                TriggerType = TriggerType.Manual,
                                ScheduledTime = null,
                                OperationTime = DateTime.Now
                            };

                            // Operation types without a case here keep the job exactly as built
                            // above.
                            switch (jobType.OperationType)
                            {
                                case JobOperationType.Backup:
                                    job = InstructionMapper.MapBackupInstruction(vmName, job, null);
                                    break;
                                case JobOperationType.SeedToDisk:
                                    job = HandleSeedToDiskInstruction(instruction, vmName, job, ref seedFolderCreated);
                                    break;
                                case JobOperationType.RestoreOverlay:
                                    job = InstructionMapper.MapDiskRestoreInstruction(instruction, vmName, job);
                                    break;
                                case JobOperationType.VmFileRestore:
                                    job = InstructionMapper.MapRestoreInstruction(instruction, vmName, job);
                                    break;
                                case JobOperationType.OffsiteRestore:
                                    job = InstructionMapper.MapOffsiteRestoreInstruction(instruction, vmName, job);
                                    break;
                                case JobOperationType.InstantBoot:
                                    job = InstructionMapper.MapInstantBootInstruction(instruction, vmName, job);
                                    break;
                                case JobOperationType.Verification:
                                    job = InstructionMapper.MapVerificationInstruction(instruction, vmName, job);
                                    break;
                            }

                            // Tag 0 is used for every non-offsite job. The batch is then sorted by
                            // tag with a stable OrderBy, so jobs with equal tags keep their
                            // insertion order.
                            jobsToAdd.Add(new TaggedJob<int>(job, 0));
                        }
                    }

                    var jobsToAddFinal = jobsToAdd.OrderBy(x => x.Tag).Select(y => y.Job).ToList();
                    // AddJobList is called once per batch, even when every instruction in the
                    // batch was skipped.
                    var srJobList = this.agentService.AddJobList(jobsToAddFinal);
                    // Later batches are still sent after a failure; if several fail, the last
                    // failing result decides the response code.
                    if ((srJobList.ReturnResult != ServiceReturnResult.Success) && (srJobList.ReturnResult != ServiceReturnResult.DuplicateJob))
                    {
                        sendInstructions = srJobList;
                    }
                    // DuplicateJob is not treated as a failure; it only sets the flag reported in
                    // the success payload.
                    if (srJobList.ReturnResult == ServiceReturnResult.DuplicateJob)
                    {
                        blankSchedule = true;
                    }
                }

                // Example: one host lookup failed and one batch hit DuplicateJob, so hostIssues is
                // true and the payload is true. With no host issues, the payload is blankSchedule.
                return sendInstructions.ReturnResult == ServiceReturnResult.Success ? MapSuccess(JsonConvert.SerializeObject(hostIssues ? hostIssues : blankSchedule)) : 
                    MapFail("ALTERR_USERINTERFACESERVICE_041", sendInstructions.ReturnResult, Helpers.ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");

            }
            catch (Exception ex)
            {
                // Exceptions, including one from Single above, are traced and reported as code 042
                // with an empty payload.
                Tracer.Info(string.Empty, ex, this, "SendInstructions");
                return MapFail("ALTERR_USERINTERFACESERVICE_042", ServiceReturnResult.Error, Helpers.ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

    }
}
