/*
 * Exposes HTTP endpoints that do two jobs: queue fresh backup or off-site reset jobs for chosen
 * virtual machines, and report which machines carry reset flags after a change to settings, the
 * encryption key or the primary location. Every action works through the injected agent service.
 * Reset flags come from ConfigGetResetFlags and location ids from ConfigGetBackupLocationPools.
 * ResetFlagMapper turns each flag into a ResetFlagBrief, which is then filled with host and
 * machine details from the request or from the machine summaries. Query results are serialized
 * with Json.NET and passed to MapSuccess; each failure path returns MapFail with its own error
 * code, and any exception is traced and reported as ServiceReturnResult.Error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Services.Agent.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Newtonsoft.Json;

namespace Lannoto.Services.Agent.Worker.Controllers
{
    /// <summary>
    /// Routes join this prefix with each action's Route, so the job endpoint is
    /// api/StartFromScratch/StartFromScratch. All four actions carry the same JsonWebToken
    /// attribute with preventXsrf enabled.
    /// </summary>
    [RoutePrefix(@"api/StartFromScratch")]
    public class StartFromScratchController : BaseController
    {
        /// <summary>
        /// Every action reads configuration, activity and machine summaries, and submits jobs,
        /// through this one service.
        /// </summary>
        private readonly IAgentService agentService;
        private readonly IConfig config;
        private readonly ISessionProvider sessionProvider;

        /// <summary>
        /// Stores the dependencies as given, with no null checks. A null agent service would show
        /// up only inside an action, where the exception is caught and reported as an error.
        /// </summary>
        public StartFromScratchController(IAgentService agentService, IConfig config, ISessionProvider sessionProvider)
        {
            this.agentService = agentService;
            this.config = config;
            this.sessionProvider = sessionProvider;
        }

        [JsonWebToken(preventXsrf: true)]
        [HttpPost]
        [Route("StartFromScratch")]
        public IHttpActionResult StartFromScratch([FromBody] List<ResetParametersUiBrief> resetParametersBriefs)
        {
            try
            {
                List<Job> jobs = new List<Job>();

                foreach (var brief in resetParametersBriefs)
                {
                    // Each job gets a new GUID and runs at once: OperationTime is the local
                    // current time and ScheduledTime stays null. A primary brief gives a Backup
                    // operation and any other brief an OffsiteReset. HostLabel is filled from
                    // HostName. HostType is converted by a direct cast, so the two enums must keep
                    // matching numeric values.
                    Job job = new Job()
                    {
                        ID = Guid.NewGuid().ToString(),
                        HostId = brief.HostId,
                        HostName = brief.HostName,
                        HostLabel = brief.HostName,
                        ClusterId = brief.ClusterId,
                        VirtualMachineSystemId = brief.VirtualMachineSystemId,
                        VirtualMachineDbId = brief.VirtualMachineDbId,
                        JobType = new JobType()
                        {
                            OperationType = brief.IsPrimary ? JobOperationType.Backup : JobOperationType.OffsiteReset
                        },
                        HostType = (Vmb.SharedContracts.Data.Config.HostType)brief.HostType,
                        TriggerType = TriggerType.Manual,
                        ScheduledTime = null,
                        OperationTime = DateTime.Now
                    };
                    // The mapper's return value replaces the job, so whatever it builds is what
                    // gets submitted. A brief without ResetLocation passes a null pool id.
                    job = InstructionMapper.MapBackupInstruction(brief.VmName, job, brief.ResetLocation?.BackupLocationPoolId);
                    jobs.Add(job);
                }
                ServiceReturn serviceReturn = null;
                ServiceReturn jobServiceReturn = null;
                // Parameters are upserted before any job is added. If the upsert fails, nothing is
                // queued; if AddJobList fails afterwards, the stored parameters remain.
                if (resetParametersBriefs.Count > 0)
                {
                    serviceReturn = this.agentService.ConfigUpsertResetParameters(resetParametersBriefs, true);
                    if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                    {
                        return MapFail(@"ALTERR_USERINTERFACESERVICE_278", serviceReturn.ReturnResult);
                    }
                    jobServiceReturn = this.agentService.AddJobList(jobs);
                    // Any result other than Success, DuplicateJob included, is reported as the
                    // _279 failure.
                    if (jobServiceReturn.ReturnResult != ServiceReturnResult.Success || jobServiceReturn.ReturnResult == ServiceReturnResult.DuplicateJob)
                    {
                        return MapFail(@"ALTERR_USERINTERFACESERVICE_279", jobServiceReturn.ReturnResult);
                    }
                }
                return MapSuccess(string.Empty);
            }
            catch (Exception exception)
            {
                // The exception is traced at Info level with an empty message, and the caller
                // receives only a generic Error result.
                Tracer.Info(string.Empty, exception, this, nameof(StartFromScratch));
                return MapFail(@"ALTERR_USERINTERFACESERVICE_280", ServiceReturnResult.Error);
            }
        }

        [JsonWebToken(preventXsrf: true)]
        [HttpPost]
        [Route("GetResetFlagsForChangeInSettings")]
        public IHttpActionResult GetResetFlagsForChangeInSettings([FromBody] List<BackupSettingsBrief> backupSettingsBriefs)
        {
            try
            {
                IEnumerable<Lannoto.Vmb.SharedContracts.Data.Config.ResetFlag> resetFlags = new List<Lannoto.Vmb.SharedContracts.Data.Config.ResetFlag>();
                List<ResetFlagBrief> resetFlagBriefs = new List<ResetFlagBrief>();
                List<BackupSettingsBrief> backupSettingsInReset = new List<BackupSettingsBrief>();

                ServiceReturn serviceReturn = null;
                ServiceReturn<List<Contracts.Data.Controllers.ProgressContainer>> jobsInProgress = null;

                // This result decides success for the whole call, but it is checked only after the
                // activity scan. The in-reset list is therefore built even when the flags could
                // not be read.
                serviceReturn = agentService.ConfigGetResetFlags(out resetFlags);

                jobsInProgress = agentService.GetActivity();
                // If activity cannot be read, no settings are reported as in reset, and the call
                // can still succeed on the flag result alone.
                if (jobsInProgress.ReturnResult == ServiceReturnResult.Success)
                {
                    // Matching uses cluster id and machine system id. The Any check keeps each
                    // settings brief once, so a machine with two unprocessed jobs adds its brief a
                    // single time.
                    foreach(var progress in jobsInProgress.ReturnData.Where(x => x.Status != Contracts.Data.Controllers.OperationControllerStatus.Processed))
                    {
                        BackupSettingsBrief settings = backupSettingsBriefs.FirstOrDefault(x => x.ClusterId == progress.Job.ClusterId && x.VirtualMachineSystemId == progress.Job.VirtualMachineSystemId);
                        if(settings != null && !backupSettingsInReset.Any(x => x.ClusterId == progress.Job.ClusterId && x.VirtualMachineSystemId == progress.Job.VirtualMachineSystemId))
                        {
                            backupSettingsInReset.Add(settings);
                        }
                    }
                }

                if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                {
                    // Only the pools placed in the out parameter are used; their location ids are
                    // passed to the mapper for every flag.
                    agentService.ConfigGetBackupLocationPools(out IEnumerable<Vmb.SharedContracts.Data.Config.BackupLocationPool> primaryLocationPools);

                    //Get all available on-prem location Ids
                    HashSet<string> primaryLocationIds = primaryLocationPools.SelectMany(s => s.BackupLocations.Select(sub => sub.ID)).ToHashSet();

                    foreach (var brief in backupSettingsBriefs)
                    {
                        // Flags that already have reset permission are excluded. One brief is
                        // produced per remaining flag, so a machine with two such flags yields two
                        // entries.
                        foreach (var resetFlag in resetFlags.Where(x => x.ClusterId == brief.ClusterId && x.VirtualMachineSystemId == brief.VirtualMachineSystemId && !x.ResetPermissionGranted))
                        {
                            ResetFlagBrief resetFlagBrief = ResetFlagMapper.Map(resetFlag, brief, primaryLocationIds);
                            // Host and machine fields are overwritten from the request brief after
                            // mapping, so these values come from the caller rather than from the
                            // flag.
                            resetFlagBrief.ClusterId = brief.ClusterId;
                            resetFlagBrief.HostId = brief.HostId;
                            resetFlagBrief.HostType = brief.HostType;
                            resetFlagBrief.HostDescription = brief.HostDescription;
                            resetFlagBrief.HostAddress = brief.HostAddress;
                            resetFlagBrief.VirtualMachineSystemId = brief.VirtualMachineSystemId;
                            resetFlagBrief.VirtualMachineId = brief.VirtualMachineId;
                            resetFlagBrief.VirtualMachineType = brief.VirtualMachineType;
                            resetFlagBrief.VirtualMachineName = brief.VirtualMachineName;
                            resetFlagBriefs.Add(resetFlagBrief);
                        }
                    }
                }

                var jsonResults = new KeyValuePair<List<ResetFlagBrief>, List<BackupSettingsBrief>>(resetFlagBriefs, backupSettingsInReset);

                // If the flags could not be read, the collected lists are dropped and _281 is
                // returned with the service's own result code.
                return serviceReturn.ReturnResult != ServiceReturnResult.Success ? MapFail(@"ALTERR_USERINTERFACESERVICE_281", serviceReturn.ReturnResult) : MapSuccess(JsonConvert.SerializeObject(jsonResults));
            }
            catch (Exception exception)
            {
                Tracer.Info(string.Empty, exception, this, nameof(GetResetFlagsForChangeInSettings));
                return MapFail(@"ALTERR_USERINTERFACESERVICE_282", ServiceReturnResult.Error);
            }
        }

        [JsonWebToken(preventXsrf: true)]
        [HttpGet]
        [Route("GetResetFlagsForChangeInEncryptionKey")]
        public IHttpActionResult GetResetFlagsForChangeInEncryptionKey()
        {
            try
            {
                List<BackupSettingsBrief> backupSettingsBriefs = new List<BackupSettingsBrief>();
                // Each summary returned for a null argument is mapped to a settings brief, giving
                // one brief per listed machine.
                var clusterVmInstructions = agentService.GetVirtualMachineSummary(null).Select(VirtualMachineSummaryMapper.MapVmBackupSettings);
                backupSettingsBriefs.AddRange(clusterVmInstructions);
                IEnumerable<Lannoto.Vmb.SharedContracts.Data.Config.ResetFlag> resetFlags = new List<Lannoto.Vmb.SharedContracts.Data.Config.ResetFlag>();
                List<ResetFlagBrief> resetFlagBriefs = new List<ResetFlagBrief>();
                ServiceReturn serviceReturn = null;
                IEnumerable<Vmb.SharedContracts.Data.Config.BackupLocationPool> backupLocationPools = new List<Vmb.SharedContracts.Data.Config.BackupLocationPool>();
                serviceReturn = agentService.ConfigGetResetFlags(out resetFlags);

                if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                {
                    //Passing true as we dont want to get CloudDrive Pools
                    agentService.ConfigGetBackupLocationPools(out backupLocationPools);

                    //Get all available on-prem location Ids
                    HashSet<string> availableLocationIds = backupLocationPools.SelectMany(s => s.BackupLocations.Select(sub => sub.ID)).ToHashSet();

                    // A flag is considered when it matches the brief's cluster and machine system
                    // id and has no reset permission yet. It is kept when its location is not
                    // among the available ids, or when the machine uses encryption.
                    foreach (var brief in backupSettingsBriefs)
                    {
                        foreach (var resetFlag in resetFlags.Where(x => x.ClusterId == brief.ClusterId && x.VirtualMachineSystemId == brief.VirtualMachineSystemId && !x.ResetPermissionGranted))
                        {
                            //Append ResetFlagsCollection if User has LocalPrimaryEncryption ON and selects new Encryption Key
                            if (!availableLocationIds.Contains(resetFlag.BackupLocationId) || brief.UseEncryption)
                            {
                                //The Reset Flags will be created only if they have a valid reason to Reset
                                //If the Encryption key is changed and the EncryptionKeyHashes are the same, then no Reset flags will be created
                                //Since the valid Reason won't be known earlier , assign 'EncryptionKeyChange' reason for mere checking
                                if (resetFlag.ResetRequiredReason == Store.Contracts.ResetBackupReason.Unknown)
                                {
                                    resetFlag.ResetRequiredReason = Store.Contracts.ResetBackupReason.EncryptionKeyChange;
                                }
                                // This mapper overload receives no settings brief, so host and
                                // machine details, VirtualMachineType included, are copied
                                // afterwards from the summary-based brief.
                                ResetFlagBrief resetFlagBrief = ResetFlagMapper.Map(resetFlag, availableLocationIds);
                                resetFlagBrief.ClusterId = brief.ClusterId;
                                resetFlagBrief.HostId = brief.HostId;
                                resetFlagBrief.HostType = brief.HostType;
                                resetFlagBrief.HostDescription = brief.HostDescription;
                                resetFlagBrief.HostAddress = brief.HostAddress;
                                resetFlagBrief.VirtualMachineSystemId = brief.VirtualMachineSystemId;
                                resetFlagBrief.VirtualMachineId = brief.VirtualMachineId;
                                resetFlagBrief.VirtualMachineType = brief.VirtualMachineType;
                                resetFlagBrief.VirtualMachineName = brief.VirtualMachineName;
                                //Carry forward the ResetRequiredReason for front-end display
                                resetFlagBrief.ResetRequiredReason = resetFlag.ResetRequiredReason;
                                resetFlagBriefs.Add(resetFlagBrief);
                            }
                        }
                    }
                }
                // On success the payload is the flag brief array only; it is empty when no machine
                // has a qualifying flag.
                return serviceReturn.ReturnResult != ServiceReturnResult.Success ? MapFail(@"ALTERR_USERINTERFACESERVICE_283", serviceReturn.ReturnResult) : MapSuccess(JsonConvert.SerializeObject(resetFlagBriefs));
            }
            catch (Exception exception)
            {
                // Unlike the other handlers, this one also uses the error code as the trace
                // message.
                Tracer.Info(@"ALTERR_USERINTERFACESERVICE_285", exception, this, nameof(GetResetFlagsForChangeInEncryptionKey));
                return MapFail(@"ALTERR_USERINTERFACESERVICE_285", ServiceReturnResult.Error);
            }
        }

        [JsonWebToken(preventXsrf: true)]
        [HttpPost]
        [Route("GetResetFlagsForChangeInPrimaryLocation")]
        public IHttpActionResult GetResetFlagsForChangeInPrimaryLocation([FromBody] List<BackupLocationPoolBrief> backupLocationPoolBriefs)
        {
            try
            {
                IEnumerable<Lannoto.Vmb.SharedContracts.Data.Config.ResetFlag> resetFlags = new List<Lannoto.Vmb.SharedContracts.Data.Config.ResetFlag>();
                List<ResetFlagBrief> resetFlagBriefs = new List<ResetFlagBrief>();
                List<SummaryVirtualMachineBrief> vmsToBeReset = new List<SummaryVirtualMachineBrief>();
                IEnumerable<Vmb.SharedContracts.Data.Config.BackupLocationPool> onPremBackupLocationPools = new List<Vmb.SharedContracts.Data.Config.BackupLocationPool>();
                IEnumerable<Vmb.SharedContracts.Data.Config.BackupLocationPool> cloudDriveLocationPools = new List<Vmb.SharedContracts.Data.Config.BackupLocationPool>();
                ServiceReturn serviceReturn = null;

                agentService.ConfigGetBackupLocationPools(out cloudDriveLocationPools);
                agentService.ConfigGetBackupLocationPools(out onPremBackupLocationPools);
                // The summary view is read once and then searched for each requested machine by
                // cluster id and machine system id.
                var vmList = agentService.GetVirtualMachineSummaryView();
                serviceReturn = agentService.ConfigGetResetFlags(out resetFlags);
                if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                {
                    //Get all available on-prem location Ids
                    HashSet<string> primaryLocationIds = onPremBackupLocationPools.SelectMany(s => s.BackupLocations.Select(sub => sub.ID)).ToHashSet();

                    // Only pool briefs marked as primary in the request are examined; the rest are
                    // ignored.
                    foreach (var newLocationToUse in backupLocationPoolBriefs.Where(x => x.IsPrimary))
                    {
                        foreach (var virtualMachine in newLocationToUse.VirtualMachines)
                        {
                            // A machine is skipped if it is missing from the view or has no
                            // locations summary. It is listed only if its current primary pool id
                            // is empty or differs from the new pool id, and if at least one
                            // off-site summary is not marked for unassignment. All returns true
                            // for an empty sequence, so a machine with no off-site summaries is
                            // skipped too.
                            var vm = vmList.FirstOrDefault(x => x.ClusterId == virtualMachine.ClusterId && x.VirtualMachineSystemId == virtualMachine.VirtualMachineSystemId);
                            //Make sure the vm has not just been assigned off-site only
                            if (vm != null && vm.BackupLocationsSummary != null)
                            {
                                //Make sure the selected location is not currently off-site only
                                if (string.IsNullOrWhiteSpace(vm.BackupLocationsSummary.PrimaryBackupLocationPoolId) || !vm.BackupLocationsSummary.PrimaryBackupLocationPoolId.Equals(newLocationToUse.Id))
                                {
                                    //Make sure we are not about to unassign the vm from off-site
                                    if (!virtualMachine.OffsiteLocationPoolSummaries.All(x => x.MarkedForOffsiteUnassignment))
                                    {
                                        // A VM with reset flags is listed once, with one brief per flag.
                                        var vmResetFlags = resetFlags.Where(x => x.ClusterId == virtualMachine.ClusterId && x.VirtualMachineSystemId == virtualMachine.VirtualMachineSystemId).ToList();
                                        // Flags are taken here whatever their
                                        // ResetPermissionGranted value, unlike in the other two
                                        // query endpoints.
                                        if (vmResetFlags.Any())
                                        {
                                            vmsToBeReset.Add(virtualMachine);
                                            foreach (var resetFlag in vmResetFlags)
                                            {
                                                // Host description and address come from the
                                                // request's HostLabel and HostName;
                                                // VirtualMachineType is not set here.
                                                ResetFlagBrief resetFlagBrief = ResetFlagMapper.Map(resetFlag, primaryLocationIds);
                                                resetFlagBrief.ClusterId = virtualMachine.ClusterId;
                                                resetFlagBrief.HostId = virtualMachine.HostId;
                                                resetFlagBrief.HostType = virtualMachine.HostType;
                                                resetFlagBrief.HostDescription = virtualMachine.HostLabel;
                                                resetFlagBrief.HostAddress = virtualMachine.HostName;
                                                resetFlagBrief.VirtualMachineSystemId = virtualMachine.VirtualMachineSystemId;
                                                resetFlagBrief.VirtualMachineId = virtualMachine.VirtualMachineId;
                                                resetFlagBrief.VirtualMachineName = virtualMachine.VirtualMachineName;
                                                resetFlagBriefs.Add(resetFlagBrief);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                var jsonResults = new KeyValuePair<List<ResetFlagBrief>, List<SummaryVirtualMachineBrief>>(resetFlagBriefs, vmsToBeReset);
                // Both failure paths of this endpoint return the same _515 code.
                return serviceReturn.ReturnResult != ServiceReturnResult.Success ? MapFail(@"ALTERR_USERINTERFACESERVICE_515", serviceReturn.ReturnResult) : MapSuccess(JsonConvert.SerializeObject(jsonResults));
            }
            catch (Exception exception)
            {
                Tracer.Info(string.Empty, exception, this, nameof(GetResetFlagsForChangeInPrimaryLocation));
                return MapFail(@"ALTERR_USERINTERFACESERVICE_515", ServiceReturnResult.Error);
            }
        }
    }
}
