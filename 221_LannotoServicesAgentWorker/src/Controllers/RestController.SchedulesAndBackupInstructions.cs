/*
 * Exposes HTTP endpoints that read, create and delete backup schedules, and that start manual
 * backups, offsite copies and seed-to-disk copies of virtual machines. Most actions follow the
 * same flow: build a response, call agentService with the session token from the route, then mark
 * the response as success or as a coded failure through ResponseMapper. Exceptions are traced and
 * mapped to a failure code, with AuthenticationException given its own code. The backup actions
 * look up each machine and then its host before building a Job with a Manual trigger and
 * submitting it. The offsite-copy and seed endpoints pass their work to shared helpers in the same
 * class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Authentication;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.LocationManagement;
using Lannoto.Contracts.Data.Rest;
using Lannoto.Contracts.Data.Hardware;
using Lannoto.Contracts.Data.Rest.Responses;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Dto.Rest;
using Lannoto.Contracts.Mappers.Helpers;
using Lannoto.Contracts.Mappers.Rest;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using System.Web.Http;
using Lannoto.Base.Drives;
using Lannoto.Common.Tracing;
using Lannoto.Constants;
using Lannoto.Resources;
using Lannoto.Vmb.SharedContracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using NetworkCredential = Lannoto.Vmb.SharedContracts.Data.Config.NetworkCredential;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using BackupSchedule = Lannoto.Vmb.SharedContracts.Data.Config.BackupSchedule;
using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;
using Job = Lannoto.Vmb.SharedContracts.Data.Jobs.Job;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;
using JobType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobType;
using LocalBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation;
using NetworkBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.NetworkBackupLocation;
using ScheduleType = Lannoto.Vmb.SharedContracts.Data.Config.ScheduleType;
using TriggerType = Lannoto.Vmb.SharedContracts.Data.Jobs.TriggerType;
using VirtualMachine = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;

namespace Lannoto.Services.Agent.Worker.Controllers
{
    public partial class RestController : BaseController
    {
        /// <summary>
        /// Returns backup schedules, sandbox restore schedules or both, as one flat list of REST
        /// DTOs. The two optional route segments choose which kinds are fetched, and each defaults
        /// to "true" when omitted.
        /// </summary>
        [Route("schedules/{sessionToken}/{includeBackupSchedules?}/{includeSandboxRestoreSchedules?}")]
        [HttpGet]
        [JsonWebToken(true)]
        public SchedulesResponse GetSchedules(string sessionToken, string includeBackupSchedules = "true", string includeSandboxRestoreSchedules = "true")
        {
            var response = new SchedulesResponse();

            try
            {
                // Route segments arrive as strings, so each flag is converted with the shared
                // helper before it is used.
                var includeBackupSchedulesBool = Utilities.ConvertUriStringToBoolean(includeBackupSchedules);
                var includeSandboxRestoreSchedulesBool = Utilities.ConvertUriStringToBoolean(includeSandboxRestoreSchedules);
                var backupSchedules = new List<Lannoto.Contracts.Dto.Rest.BackupSchedule>();

                ServiceReturn result = null;

                // With both kinds excluded, no service call is made and success is reported
                // without setting the schedule list.
                if (!includeBackupSchedulesBool && !includeSandboxRestoreSchedulesBool)
                {
                    ResponseMapper.MapSuccess(response);
                    return response;
                }

                // Both collections start empty so the mapping loops below can always run, and an
                // excluded kind adds nothing.
                IEnumerable<Lannoto.Vmb.SharedContracts.Data.Config.BackupSchedule> sources = new List<Lannoto.Vmb.SharedContracts.Data.Config.BackupSchedule>();
                IEnumerable<SandboxRestoreSetting> restoreSettings = new List<SandboxRestoreSetting>();

                if (includeBackupSchedulesBool)
                {
                    // Only BackupSource schedules are requested, and the discarded out value is
                    // not needed for this response.
                    result = (ServiceReturn)this.agentService.ConfigGetSchedules(sessionToken, false,
                       Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType.BackupSource,
                       out sources,
                        out _, false);
                }

                if (includeSandboxRestoreSchedulesBool)
                {
                    // Restore settings are fetched by a separate call, and each one carries its
                    // own BackupSchedule that is mapped below.
                    result = this.agentService.ConfigGetSandboxRestoreSettings(sessionToken, out restoreSettings, out _, false);
                }

                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    // Ordinary schedules are mapped first, so in the returned list they come
                    // before every restore schedule.
                    foreach (var src in sources)
                    {
                        backupSchedules.Add(src.ToDTOBackupSchedule());
                    }

                    foreach (var restoreSetting in restoreSettings)
                    {
                        // The setting is passed along with its schedule so the mapper can build
                        // the DTO from both. For example, two backup schedules and one restore
                        // setting give a three-item list.
                        backupSchedules.Add(restoreSetting.BackupSchedule.ToDTOBackupSchedule(restoreSetting));
                    }

                    response.BackupSchedules = backupSchedules;

                    ResponseMapper.MapSuccess(response);
                    return response;
                }
                // ALTERR_REST_039 carries the service status rather than an exception.
                ResponseMapper.MapFail(response, "ALTERR_REST_039", result.ReturnResult);
                return response;
            }
            catch (AuthenticationException ex)
            {
                // Authentication failures get their own code, 072, so a rejected session can be
                // told apart from other errors, which map to 002.
                Tracer.Error("Call failed", ex, this, MethodBase.GetCurrentMethod().Name);
                ResponseMapper.MapFail(response, "ALTERR_REST_072", ex);
                return response;
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this, MethodBase.GetCurrentMethod().Name);
                ResponseMapper.MapFail(response, "ALTERR_REST_002", ex);
                return response;
            }
        }

        /// <summary>
        /// Deletes one schedule by id through the schedules upsert service call.
        /// </summary>
        [Route("schedules/{sessionToken}/{backupScheduleId}")]
        [HttpDelete]
        [JsonWebToken(true)]
        public SimpleResponse DeleteSchedule(string sessionToken, string backupScheduleId)
        {
            var response = new SimpleResponse();

            try
            {
                // An empty id raises ArgumentNullException before any service call, and the
                // general catch turns it into ALTERR_REST_172.
                if (string.IsNullOrEmpty(backupScheduleId))
                {
                    throw new ArgumentNullException(nameof(backupScheduleId));
                }

                // Only the second argument is non-empty: a one-item list holding the id. Both
                // dictionaries are passed empty and the final flag is false.
                var result = this.agentService.ConfigUpsertVirtualMachinesBackupSchedules(sessionToken, new Dictionary<string, List<string>>(), new List<string> { backupScheduleId }, new Dictionary<string, List<string>>(), false);

                if (result.ReturnResult != ServiceReturnResult.Success)
                {
                    // ALTERR_REST_171 reports a service-level failure with its status, while
                    // exceptions map to 069 or 172 instead.
                    ResponseMapper.MapFail(response, "ALTERR_REST_171", result.ReturnResult);
                    return response;
                }

                ResponseMapper.MapSuccess(response);
                return response;
            }
            catch (AuthenticationException ex)
            {
                Tracer.Error("Call failed", ex, this, MethodBase.GetCurrentMethod().Name);
                ResponseMapper.MapFail(response, "ALTERR_REST_069", ex);
                return response;
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this, MethodBase.GetCurrentMethod().Name);
                ResponseMapper.MapFail(response, "ALTERR_REST_172", ex);
                return response;
            }
        }

        /// <summary>
        /// Creates one backup schedule from the posted data, refuses it when the existence check
        /// returns a message, and returns the new schedule id in Data.
        /// </summary>
        [Route("schedules/{sessionToken}")]
        [HttpPost]
        [JsonWebToken(true)]
        public SimpleResponse SetSchedules(string sessionToken, [FromBody]ScheduleBackupData scheduleBackupData)
        {
            var response = new SimpleResponse();

            try 
            {
                // Validation throws on bad input, and every such exception lands in the general
                // catch below as ALTERR_REST_172.
                this.ValidateParameters(scheduleBackupData);

                string errorMessage = string.Empty;
                ServiceReturn createResult = null;
                IEnumerable<string> createdScheduleIds = new List<string>();

                // The posted data is converted once, and the same object is used for both the
                // existence check and the creation call.
                var scheduleToCreate = scheduleBackupData.ToBackupSchedule();

                // A non-empty errorMessage with a Success status means the existence check
                // rejected the schedule, and nothing is created.
                var existsResult = this.agentService.ConfigBackupScheduleExists(sessionToken, scheduleToCreate, out errorMessage);

                if (existsResult.ReturnResult == ServiceReturnResult.Success && string.IsNullOrEmpty(errorMessage))
                {
                    createResult = this.agentService.ConfigCreateBackupSchedules(sessionToken, new List<Lannoto.Vmb.SharedContracts.Data.Config.BackupSchedule> { scheduleToCreate }, out createdScheduleIds);
                }

                // The status sent with 169 comes from the create call if it ran, otherwise from
                // the existence check. For example, an existence check that succeeds followed by a
                // failed create reports the create call's status.
                if (existsResult.ReturnResult != ServiceReturnResult.Success
                    || (createResult != null && createResult.ReturnResult != ServiceReturnResult.Success))
                {                    
                    ResponseMapper.MapFail(response, "ALTERR_REST_169", (createResult ?? existsResult).ReturnResult);
                    return response;
                }

                if (!string.IsNullOrEmpty(errorMessage))
                {                    
                    // This is reached only when the existence check succeeded but returned a
                    // message, so the status passed here is always Success.
                    ResponseMapper.MapFail(response, "ALTERR_REST_170", existsResult.ReturnResult);
                    return response;
                }

                // Only one schedule is submitted, so the first returned id belongs to it. If no
                // ids come back, Data is null.
                response.Data = createdScheduleIds.FirstOrDefault();

                ResponseMapper.MapSuccess(response);
                return response;
            }
            catch (AuthenticationException ex)
            {
                Tracer.Error("Call failed", ex, this, MethodBase.GetCurrentMethod().Name);
                ResponseMapper.MapFail(response, "ALTERR_REST_069", ex);
                return response;
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this, MethodBase.GetCurrentMethod().Name);
                ResponseMapper.MapFail(response, "ALTERR_REST_172", ex);
                return response;
            }
        }

        /// <summary>
        /// Checks the fields each schedule type needs and throws on the first one that is missing
        /// or invalid. Nothing is returned, so passing means no exception was thrown.
        /// </summary>
        private void ValidateParameters(ScheduleBackupData scheduleBackupData)
        {
            if (string.IsNullOrEmpty(scheduleBackupData.ScheduleType))
            {
                throw new ArgumentNullException(nameof(scheduleBackupData.ScheduleType));
            }

            if (string.IsNullOrEmpty(scheduleBackupData.StartTime))
            {
                throw new ArgumentNullException(nameof(scheduleBackupData.StartTime));
            }

            // Parsing ignores case, so "weekly" and "Weekly" both match. A string that matches no
            // member makes Enum.Parse throw ArgumentException, which the caller's general catch
            // maps.
            var scheduleType = (ScheduleType)Enum.Parse(typeof(ScheduleType), scheduleBackupData.ScheduleType, true);

            // Schedule types not listed in this switch pass with only the ScheduleType and
            // StartTime checks above.
            switch (scheduleType)
            {
                case ScheduleType.Weekly:
                    // Weekly schedules need at least one primary day, and secondary days are
                    // required only when FollowWithOffsite is set.
                    if (scheduleBackupData.PrimaryDays == null || scheduleBackupData.PrimaryDays.Count() == 0)
                    {
                        throw new ArgumentNullException(nameof(scheduleBackupData.PrimaryDays));
                    }

                    if (scheduleBackupData.FollowWithOffsite)
                    {
                        if (scheduleBackupData.SecondaryDays == null || scheduleBackupData.SecondaryDays.Count() == 0)
                        {
                            throw new ArgumentNullException(nameof(scheduleBackupData.SecondaryDays));
                        }
                    }
                    break;

                case ScheduleType.MonthlyWeekOfMonth:
                    // For this type, DayOfMonth must be an integer from 1 to 31 inclusive.
                    this.ParseAndValidateBetween(nameof(scheduleBackupData.DayOfMonth), scheduleBackupData.DayOfMonth, 1, 31);
                    break;

                case ScheduleType.MonthlyDayOfMonth:
                    // Here DayOfMonth is limited to 1 to 5 inclusive, and primary days are also
                    // required. For example, "6" throws out of range, while "3" with no primary
                    // days throws ArgumentNullException.
                    this.ParseAndValidateBetween(nameof(scheduleBackupData.DayOfMonth), scheduleBackupData.DayOfMonth, 1, 5);

                    if (scheduleBackupData.PrimaryDays == null || scheduleBackupData.PrimaryDays.Count() == 0)
                    {
                        throw new ArgumentNullException(nameof(scheduleBackupData.PrimaryDays));
                    }
                    break;
            }

            return;
        }

        /// <summary>
        /// Requires value to be a non-empty integer string within min and max inclusive. Each
        /// failure throws a different exception type: one when the value is missing, one when it is
        /// out of range, and one when it is not a number.
        /// </summary>
        private void ParseAndValidateBetween(string paramName, string value, int min, int max) 
        {
            if (string.IsNullOrEmpty(value)) 
            {
                throw new ArgumentNullException(paramName);
            }

            // With min 1 and max 5, "1" and "5" pass, "0" and "6" throw
            // ArgumentOutOfRangeException, and "x" throws InvalidCastException.
            if (int.TryParse(value, out int intVal))
            {
                if (intVal < min || intVal > max)
                {
                    throw new ArgumentOutOfRangeException($"paramName: should be in the range of {min} to {max}.");
                }
            }
            else
            {
                throw new InvalidCastException(paramName);
            }
        }

        /// <summary>
        /// Queues an immediate manual backup job for one virtual machine and returns the new job id
        /// in Data.
        /// </summary>
        [Route("instructions/take-backup/{sessionToken}/{lannotoVirtualMachineRef}")]
        [HttpPost]
        [JsonWebToken(true)]
        public SimpleResponse BackupVirtualMachine(string sessionToken, string lannotoVirtualMachineRef)
        {
            var response = new SimpleResponse();

            try
            {
                ServiceReturn result = null;
                VirtualMachine vm = null;

                // job starts as an empty Job so it is never null, and only addedJob decides
                // whether its id is returned.
                var addedJob = false;
                var job = new Job();

                List<VirtualMachine> vms;
                // The single reference is wrapped in a list because the lookup takes a collection,
                // and only the first match is used.
                result = this.agentService.ConfigGetVirtualMachine(sessionToken, new[] { lannotoVirtualMachineRef }.ToList(), out vms);

                if (result.ReturnResult == ServiceReturnResult.Success && vms != null)
                {
                    vm = vms.FirstOrDefault();
                    if (vm != null)
                    {
                        Host host;
                        // Host details supply the cluster and host fields the job needs, and a job
                        // is built only if this lookup succeeds and returns a host.
                        result = this.agentService.ConfigGetHostDetailsOnly(vm.HostId, out host);

                        if (result.ReturnResult == ServiceReturnResult.Success && host != null)
                        {
                            // Each job gets a fresh GUID as its id, a Manual trigger with no
                            // scheduled time, and the current local time as OperationTime.
                            job = new Job
                            {
                                ID = Guid.NewGuid().ToString(),
                                ClusterId = host.ClusterId,
                                HostId = host.ID,
                                VmName = vm.VirtualMachineName,
                                VirtualMachineSystemId = vm.VirtualMachineSystemId,
                                VirtualMachineDbId = vm.ID,
                                HostLabel = host.HostLabel,
                                HostName = host.HostName,
                                HostType = host.HostType,
                                JobType = new JobType { OperationType = JobOperationType.BackupSource },
                                OperationTime = DateTime.Now,
                                TriggerType = TriggerType.Manual,
                                ScheduledTime = null,
                                OperationParameters = new Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters.
                                                        BackupParameters
                                {
                                    CdpBackupTriggerType = Vmb.SharedContracts.Data.Cdp.CdpBackupTriggerType.ManualAndDeployment
                                }
                            };

                            result = this.agentService.AddJob(job);
                            if (result.ReturnResult == ServiceReturnResult.Success)
                            {
                                addedJob = true;
                            }
                        }
                    }
                }

                // A missing machine, including a null list from a successful lookup, is reported
                // as ALTERR_REST_096 with the status of the last call made.
                if (vm == null)
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_096", result.ReturnResult);
                    return response;
                }

                if (addedJob)
                {
                    response.Data = job.ID;
                    ResponseMapper.MapSuccess(response);
                    return response;
                }
                // This is reached when the host lookup or AddJob did not succeed, and the status
                // passed comes from whichever of those ran last.
                ResponseMapper.MapFail(response, "ALTERR_REST_042", result.ReturnResult);
                return response;
            }
            catch (AuthenticationException ex)
            {
                Tracer.Error("Call failed", ex, this, MethodBase.GetCurrentMethod().Name);
                ResponseMapper.MapFail(response, "ALTERR_REST_073", ex);
                return response;
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this, MethodBase.GetCurrentMethod().Name);
                ResponseMapper.MapFail(response, "ALTERR_REST_043", ex);
                return response;
            }
        }

        /// <summary>
        /// Batch form of the single-machine backup: it builds one manual backup job per reference
        /// and submits them all with a single AddJobList call.
        /// </summary>
        [Route("instructions/take-backups/{sessionToken}")]
        [HttpPost]
        [JsonWebToken(true)]
        public SimpleResponse BackupVirtualMachines(string sessionToken, [FromBody]BatchOperationData batchOperationData)
        {
            var response = new SimpleResponse();

            try
            {
                ServiceReturn result = null;
                VirtualMachine vm = null;

                var addedJob = false;
                var jobs = new List<Job>();

                // This flag is set when a machine lookup returns a non-success status or a null
                // list, or when a host lookup fails. Once set, it stops the whole list from being
                // submitted.
                var failedToGetVMsHostsOrCreateJobs = false;

                // Machines that cannot be found are skipped. A failed machine or host lookup fails
                // the whole batch, so no job is submitted.
                foreach (var lannotoVirtualMachineRef in batchOperationData.LannotoVirtualMachineRefs)
                {
                    List<VirtualMachine> vms;
                    result = this.agentService.ConfigGetVirtualMachine(sessionToken, new[] { lannotoVirtualMachineRef }.ToList(), out vms);

                    if (result.ReturnResult == ServiceReturnResult.Success && vms != null)
                    {
                        vm = vms.FirstOrDefault();
                        if (vm != null)
                        {
                            Host host;
                            result = this.agentService.ConfigGetHostDetailsOnly(vm.HostId, out host);

                            if (result.ReturnResult == ServiceReturnResult.Success && host != null)
                            {
                                var job = new Job
                                {
                                    ID = Guid.NewGuid().ToString(),
                                    ClusterId = host.ClusterId,
                                    HostId = host.ID,
                                    VmName = vm.VirtualMachineName,
                                    VirtualMachineSystemId = vm.VirtualMachineSystemId,
                                    VirtualMachineDbId = vm.ID,
                                    HostLabel = host.HostLabel,
                                    HostName = host.HostName,
                                    HostType = host.HostType,
                                    JobType = new JobType { OperationType = JobOperationType.BackupSource },
                                    OperationTime = DateTime.Now,
                                    TriggerType = TriggerType.Manual,
                                    ScheduledTime = null,
                                    OperationParameters = new Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters.
                                                            BackupParameters
                                    {
                                        CdpBackupTriggerType = Vmb.SharedContracts.Data.Cdp.CdpBackupTriggerType.ManualAndDeployment
                                    }
                                };

                                jobs.Add(job);
                            }
                            else
                            {
                                failedToGetVMsHostsOrCreateJobs = true;
                            }
                        }
                    }
                    else
                    {
                        failedToGetVMsHostsOrCreateJobs = true;
                    }
                }

                // If any lookup failed, no job is added, not even for machines whose lookups
                // succeeded.
                if (!failedToGetVMsHostsOrCreateJobs)
                {
                    result = this.agentService.AddJobList(jobs);
                    if (result.ReturnResult == ServiceReturnResult.Success)
                    {
                        addedJob = true;
                    }
                }

                // An empty job list is reported as ALTERR_REST_142, checked before the success
                // flag, so a successful call with nothing to add still fails.
                if (!jobs.Any())
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_142", result.ReturnResult);
                    return response;
                }

                if (addedJob)
                {
                    // Ids are joined with commas in the order of the references. For example, two
                    // jobs give "id1,id2".
                    response.Data = string.Join(",", jobs.Select(x => x.ID).ToArray());
                    ResponseMapper.MapSuccess(response);
                    return response;
                }

                // This is reached when a lookup failed or AddJobList did not succeed, and none of
                // the built jobs' ids are returned.
                ResponseMapper.MapFail(response, "ALTERR_REST_042", result.ReturnResult);
                return response;
            }
            catch (AuthenticationException ex)
            {
                Tracer.Error("Call failed", ex, this, MethodBase.GetCurrentMethod().Name);
                ResponseMapper.MapFail(response, "ALTERR_REST_073", ex);
                return response;
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this, MethodBase.GetCurrentMethod().Name);
                ResponseMapper.MapFail(response, "ALTERR_REST_043", ex);
                return response;
            }
        }

        [Route("instructions/take-offsitecopy/{sessionToken}/{lannotoVirtualMachineRef}")]
        [HttpPost]
        [JsonWebToken(true)]
        public SimpleResponse OffsiteCopyVirtualMachine(string sessionToken, string lannotoVirtualMachineRef)
        {
            // Wraps the single reference in a one-item array and calls the same overload as the
            // batch endpoint, so both share one path.
            return OffsiteCopyVirtualMachines(sessionToken, new[] { lannotoVirtualMachineRef });
        }

        [Route("instructions/take-offsitecopies/{sessionToken}")]
        [HttpPost]
        [JsonWebToken(true)]
        public SimpleResponse OffsiteCopyVirtualMachines(string sessionToken, [FromBody]BatchOperationData batchOperationData)
        {
            // Passes the posted references on to the overload that takes a collection of
            // references.
            return OffsiteCopyVirtualMachines(sessionToken, batchOperationData.LannotoVirtualMachineRefs);
        }

        /// <summary>
        /// Builds a backup location from the posted path, either network or local, and hands it to
        /// SeedVirtualMachine as the offsite location with SeedToDisk set.
        /// </summary>
        [Route("instructions/take-seedtodisk/{sessionToken}/{lannotoVirtualMachineRef}")]
        [HttpPost]
        [JsonWebToken(true)]
        public SimpleResponse SeedToDiskVirtualMachine(string sessionToken, string lannotoVirtualMachineRef, [FromBody]SeedToDiskData seedToDiskData)
        {
            // This action has no try/catch, so exceptions raised below leave the method instead of
            // being mapped to a failure code.
            var response = new SimpleResponse();

            // An empty path fails at once with ALTERR_REST_101, and no status is passed with it.
            if (string.IsNullOrEmpty(seedToDiskData.Path))
            {
                ResponseMapper.MapFail(response, "ALTERR_REST_101", null);
                return response;
            }

            BackupLocation location = null;

            // A path that starts with a backslash, such as \\server\share, is treated as a UNC
            // network path; any other path is matched against local drives.
            if (seedToDiskData.Path.StartsWith(@"\"))
            {
                location = new NetworkBackupLocation
                {
                    UncPath = seedToDiskData.Path,
                    Credential = new NetworkCredential(
                        string.Empty,
                        seedToDiskData.Username,
                        seedToDiskData.Password,
                        seedToDiskData.Domain)
                };

                bool locationAvailable = false;
                BackupLocationStatus status;

                // A network location is accepted only if the status call succeeds and reports
                // Connected; any other outcome fails with ALTERR_REST_133.
                var contactedAgentResult = this.agentService.GetBackupLocationStatus(null, location, out status);
                if (contactedAgentResult.ReturnResult == ServiceReturnResult.Success &&
                    status.BackupLocationAvailablity == BackupLocationAvailablityStatus.Connected)
                {
                    locationAvailable = true;
                }

                if (!locationAvailable)
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_133", null);
                    return response;
                }
            }
            else
            {
                // Local paths are matched against each drive's DeviceId by prefix, ignoring case,
                // and the first matching drive wins.
                var driveInfos = LocalDrives.GetLogicalDrivesSync();
                foreach (var logicalDrive in driveInfos)
                {
                    if (seedToDiskData.Path.StartsWith(logicalDrive.DeviceId, StringComparison.OrdinalIgnoreCase))
                    {
                        Tracer.Info("Logical Drive found", this, MethodBase.GetCurrentMethod().Name);

                        // Directory drops the drive id and the backslash after it, so
                        // "D:\Seeds\Vm1" with DeviceId "D:" gives "Seeds\Vm1". Without that
                        // backslash, as in "D:Seeds", Replace finds nothing and Directory keeps
                        // the whole path. Size and FreeSpace fall back to 0 when the drive reports
                        // them empty.
                        location = new LocalBackupLocation
                        {
                            DeviceId = logicalDrive.DeviceId,
                            Directory = seedToDiskData.Path.StartsWith(logicalDrive.DeviceId + "\\", StringComparison.OrdinalIgnoreCase)
                                ? seedToDiskData.Path.Substring(logicalDrive.DeviceId.Length + 1)
                                : seedToDiskData.Path.Replace(logicalDrive.DeviceId + "\\", string.Empty),
                            FileSystem = logicalDrive.FileSystem,
                            DriveTypeId = logicalDrive.DriveTypeId,
                            Size = !string.IsNullOrEmpty(logicalDrive.Size) ? Convert.ToInt64(logicalDrive.Size) : 0,
                            FreeSpace = !string.IsNullOrEmpty(logicalDrive.FreeSpace) ? Convert.ToInt64(logicalDrive.FreeSpace) : 0,
                            Name = logicalDrive.Name,
                            VolumeSerialNumber = logicalDrive.VolumeSerialNumber,
                            VolumeName = logicalDrive.VolumeName,
                            Description = seedToDiskData.Path,
                            ConnectedToHost = null
                        };

                        Tracer.Info("Local backup location built from logical drive", this, MethodBase.GetCurrentMethod().Name);
                        break;
                    }
                }
            }

            // A null location here means a local path matched no drive, because a network path
            // either sets the location or has already returned a failure.
            if (location == null)
            {
                ResponseMapper.MapFail(response, "ALTERR_REST_102", null);
                return response;
            }

            return SeedVirtualMachine(sessionToken, lannotoVirtualMachineRef, new OffsiteCopyParameters { SeedToDisk = true, OffsiteLocationOverride = location });
        }
    }
}
