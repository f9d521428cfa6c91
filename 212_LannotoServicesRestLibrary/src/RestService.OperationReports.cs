/*
 * Exposes REST-facing operations that each turn a session token into an agent connection, run one
 * or more agent service calls inside the callback given to proxy.OpenConnection, and turn the
 * outcome into a response object through ResponseMapper. The callbacks write their outcomes into
 * local variables such as result, flags and lists, and the code after OpenConnection reads them to
 * choose between success and a specific error code. Offsite copy builds one job per virtual
 * machine and secondary pool and queues them in a single call. The report methods query archived
 * jobs, match them to job configs and schedule histories, and map them to DTOs. The MSP methods
 * forward portal credentials, and a private helper checks a supplied decryption key against the
 * hash stored for the version before the one to be deleted.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.ServiceModel;
using System.Globalization;
using System.Security.Authentication;
using System.IO;

using Lannoto.Common.Tracing;
using Lannoto.Common.Encryption;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Contracts.Data.Services;
using Lannoto.Vmb.SharedContracts.Data;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Services.Agent.Interface;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Services.Rest.Library.Interface;
using Lannoto.Services.Rest.Library.Interface.DTO;
using Lannoto.Services.Rest.Library.Interface.POST;
using Lannoto.Services.Rest.Library.Mappers;
using Lannoto.Services.Rest.Library.Helpers;
using Lannoto.Factories;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Services.Rest.Library.Interface.Responses;
using Lannoto.Contracts.Data.DataTransfer;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;
using Job = Lannoto.Vmb.SharedContracts.Data.Jobs.Job;
using TriggerType = Lannoto.Vmb.SharedContracts.Data.Jobs.TriggerType;
using VirtualMachine = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;

namespace Lannoto.Services.Rest.Library
{
    public partial class RestService : IRestService
    {
        #region Functions
        
        #region OFFSITE
        /// <summary>
        /// Queues one offsite copy job for every secondary repository pool of every referenced
        /// virtual machine, in a single AddJobList call. On success, Data holds the new job IDs
        /// joined by commas. If any virtual machine cannot be resolved, has no secondary pools, or
        /// its host cannot be fetched, no job is queued at all.
        /// </summary>
        private SimpleResponse OffsiteCopyVirtualMachines(string sessionToken, IEnumerable<string> lannotoVirtualMachineRefs)
        {
            // Holds the status of the most recent agent call made inside the callback. On failure
            // it supplies the return code passed to MapFail, so it reflects whichever call failed
            // last.
            ServiceReturn result = null;
            var operationSuccess = false;
            // Set only when every job was built, and read after OpenConnection returns to produce
            // the comma-joined ID list. It stays null on any failure path, which is why it is used
            // only when operationSuccess is true.
            List<Job> jobList = null;

            var response = new SimpleResponse();
            try
            {
                AgentConnectionDetails serviceConnectionDetails = GetConnectionFromSessionToken(sessionToken);
                // Makes the request all-or-nothing. Any single lookup failure sets this flag, and
                // the flag alone stops AddJobList from running, even if other virtual machines
                // produced jobs.
                var oneOrMoreJobsCouldNotBeAdded = false;
                proxy.OpenConnection(serviceConnectionDetails, delegate (IAgentService serviceProxy)
                {
                    // Each job carries its pool's backup priority as a tag, so the jobs can be
                    // queued in priority order across all virtual machines rather than in lookup
                    // order.
                    var taggedJobs = new List<TaggedJob<int>>();
                    // For each selected vmRef id get teh vm details
                    foreach (var lannotoVirtualMachineRef in lannotoVirtualMachineRefs)
                    {
                        List<VirtualMachine> virtualMachines;
                        // Looks up one reference per call, so the following Single() expects
                        // exactly one match. Zero or several matches make Single() throw, and the
                        // general catch reports that as ALTERR_REST_001.
                        result = serviceProxy.ConfigGetVirtualMachine(sessionToken, new List<string>() { lannotoVirtualMachineRef }, out virtualMachines);
                        // Ensure we got valid data
                        if (result.ReturnResult == ServiceReturnResult.OK && virtualMachines != null)
                        {
                            // If we found a vm matching this id
                            var loopedVM = virtualMachines.Single();
                            Host host;
                            // Fetches the host once per virtual machine, but its result is only
                            // checked inside the pool loop. A failed host fetch therefore fails
                            // the request at the first pool, and is never checked when the virtual
                            // machine has no pools.
                            result = serviceProxy.ConfigGetHost(sessionToken, loopedVM.HostId, true, out host);
                            // If there is any off site locations defined build the relevant offsite copy job object
                            if (loopedVM.SecondaryRepositoryPools.Any())
                            {
                                foreach (var loopedLocation in loopedVM.SecondaryRepositoryPools)
                                {
                                    // Ensure we had a successful host data fetch
                                    if (result.ReturnResult == ServiceReturnResult.OK && host != null)
                                    {
                                        // Each job gets a fresh GUID as its ID and runs
                                        // immediately with no scheduled time. Cluster and host
                                        // fields come from the fetched host, and the virtual
                                        // machine fields from the config lookup. SeedToDisk is
                                        // false and the pool ID tells the job which offsite
                                        // location to copy to.
                                        Job newJob = new Job()
                                        {
                                            ID = Guid.NewGuid().ToString(),
                                            ClusterId = host.ClusterId,
                                            HostId = host.ID,
                                            VmName = loopedVM.VirtualMachineName,
                                            VirtualMachineSystemId = loopedVM.VirtualMachineSystemId,
                                            VirtualMachineDbId = loopedVM.ID,
                                            HostLabel = host.HostLabel,
                                            HostName = host.HostName,
                                            HostType = host.HostType,
                                            JobType = new Vmb.SharedContracts.Data.Jobs.JobType() {OperationType = JobOperationType.Type_OffsiteCopy},
                                            OperationTime = DateTime.Now,
                                            TriggerType = TriggerType.Immediate,
                                            ScheduledTime = null,
                                            OperationParameters = new OffsiteCopyParameters()
                                            {
                                                SeedToDisk = false,
                                                OffsiteBackupLocationPoolId = loopedLocation.ID
                                            },
                                        };
                                        // A pool with no BackupPriority sorts as priority 0, so it
                                        // is queued ahead of pools with positive priorities.
                                        taggedJobs.Add(new TaggedJob<int>(newJob, loopedLocation.BackupPriority ?? 0));
                                    }
                                    else
                                    {
                                        // This break leaves only the pool loop, so the outer loop
                                        // may continue to later virtual machines. The flag already
                                        // guarantees that nothing will be queued.
                                        oneOrMoreJobsCouldNotBeAdded = true;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // A virtual machine with no secondary pools has nothing to copy
                                // offsite, and the whole request is treated as failed rather than
                                // skipping it.
                                oneOrMoreJobsCouldNotBeAdded = true;
                                break;
                            }
                        }
                        else
                        {
                            // Reached when the config lookup did not return OK or returned a null
                            // list. Breaking here stops lookups for the remaining references.
                            oneOrMoreJobsCouldNotBeAdded = true;
                            break;
                        }
                    }
                    if (!oneOrMoreJobsCouldNotBeAdded)
                    {
                        // OrderBy sorts by ascending priority and is stable, so equal priorities
                        // keep their lookup order. For example, pools tagged 2, null and 1 for one
                        // virtual machine are queued as null (0), then 1, then 2. An empty
                        // reference list yields an empty jobList, which is still sent to
                        // AddJobList.
                        jobList = taggedJobs.OrderBy(x => x.Tag).Select(y => y.Job).ToList();
                        // Add all the jobs to the queue in one go
                        result = serviceProxy.AddJobList(sessionToken, jobList);
                        // Job added to the queue
                        if (result.ReturnResult == ServiceReturnResult.OK)
                        {
                            operationSuccess = true;
                        }
                    }
                }, null, ServiceTimeoutType.Normal, false);
                // operationSuccess is set only when AddJobList returned OK, so any earlier lookup
                // failure and a rejected queue request both end up in the failure branch below.
                if (operationSuccess)
                {
                    // The IDs appear in the same priority order in which the jobs were queued. An
                    // empty input list gives an empty string with a success status.
                    response.Data = string.Join(",", jobList.Select(x => x.ID).ToArray());
                    ResponseMapper.MapSuccess(response);
                    return response;
                }
                else
                {
                    // result.ReturnResult here is the status of the last agent call made, which is
                    // the failing lookup or the AddJobList rejection.
                    ResponseMapper.MapFail(response, "ALTERR_REST_054", result.ReturnResult);
                    return response;
                }
            }
            catch (AuthenticationException e)
            {
                // Authentication failures get a separate error code from all other exceptions, so
                // callers can distinguish a session problem from a processing failure.
                Tracer.Error("Call failed", e, this, "OffsiteCopyVirtualMachines");
                ResponseMapper.MapFail(response, "ALTERR_REST_078", e);
                return response;
            }
            catch (Exception e)
            {
                Tracer.Error("Call failed", e, this, "OffsiteCopyVirtualMachines");
                ResponseMapper.MapFail(response, "ALTERR_REST_001", e);
                return response;
            } 
        }
        #endregion

        #region PRIVATE
        /// <summary>
        /// Decides whether a restoreable version may be deleted by checking the supplied key
        /// against the encryption hash recorded for a reference version. Without deleteAll, the
        /// reference is the version just before versionToVerify. With deleteAll, it is the newest
        /// version. The method returns true when the target is the oldest version or when the
        /// reference version has no hash. Any exception makes it return false.
        /// </summary>
        private bool PreviousDecryptionKeyValid(string sessionToken, string providedDecryptionKey, string clusterId, string virtualMachineSystemId, string lannotoVirtualMachineRef, string backupLocationId, bool isPrimary, string versionToVerify, bool versionToVerifyIsUtc, bool deleteAll)
        {
            try
            {
                // Get a list of all the versions
                VirtualMachineRestoreDetailsResponse result = null;
                // A non-empty reference selects the configured virtual machine's versions.
                // Otherwise the versions are looked up by cluster, system ID and primary flag, for
                // a machine that is not configured.
                if (!string.IsNullOrEmpty(lannotoVirtualMachineRef))
                {
                    result = this.GetVirtualMachineRestoreableVersions(sessionToken, lannotoVirtualMachineRef, backupLocationId);
                }
                else
                {
                    result = this.GetUnconfiguredVirtualMachineRestoreableVersions(sessionToken, clusterId, virtualMachineSystemId, backupLocationId, isPrimary);
                }

                var versionList = new List<string>();
                // Maps each version string to the EcHash of the restore details it came from. When
                // the same version string appears under more than one entry, only the first hash
                // is kept, while versionList still holds every occurrence.
                var versionHashDict = new Dictionary<string, string>();
                foreach (VirtualMachineRestoreDetails loopedVmRestoreDetails in result.VirtualMachineRestoreDetails)
                {
                    // The UTC or local version list is chosen to match the form of
                    // versionToVerify. IndexOf uses exact string comparison, so mixing the two
                    // forms would never find the target.
                    if (versionToVerifyIsUtc)
                    {
                        foreach (var loopedVersion in loopedVmRestoreDetails.VersionsUtc)
                        {
                            versionList.Add(loopedVersion);
                            if (!versionHashDict.ContainsKey(loopedVersion))
                            {
                                versionHashDict.Add(loopedVersion, loopedVmRestoreDetails.EcHash);
                            }
                        }
                    }
                    else
                    {
                        foreach (var loopedVersion in loopedVmRestoreDetails.Versions)
                        {
                            versionList.Add(loopedVersion);
                            if (!versionHashDict.ContainsKey(loopedVersion))
                            {
                                versionHashDict.Add(loopedVersion, loopedVmRestoreDetails.EcHash);
                            }
                        }
                    }
                }

                // Sort the versions from oldest to latest
                versionList.Sort();
                // If versionToVerify is not in the list, IndexOf returns -1. Without deleteAll the
                // previous index becomes -2, ElementAt throws, and the catch returns false.
                var idxOfVersionProvidedToDelete = versionList.IndexOf(versionToVerify);
                // Version providid is the oldest, there is no previous version, just return true is should be able to delete
                if(idxOfVersionProvidedToDelete == 0)
                {
                    return true;
                }
                // With deleteAll the reference is the last element after sorting. For example,
                // with versions v1, v2, v3 and target v2, deleteAll checks v3's hash, while a
                // single delete checks v1's. An empty list gives -1 here and ends in the catch.
                var idxOfPreviousVersion = versionList.Count() - 1;
                if(!deleteAll)
                {
                    idxOfPreviousVersion = idxOfVersionProvidedToDelete - 1;
                }
                var previousVersion = versionList.ElementAt((idxOfPreviousVersion));
                // Check if the previous version was encrypted
                versionHashDict.TryGetValue(previousVersion, out string versionHash);
                // If the version was not encrypted, we dont need to do any further checks, return version is deletable
                if(String.IsNullOrEmpty(versionHash))
                {
                    return true;
                }
                // The key is accepted if it matches either of two hash schemes, so versions
                // encrypted under the legacy scheme and under the newer derived-key scheme both
                // remain deletable with their key.
                var _passwordSecurity = this.providerFactory.PasswordSecurity;
                // Check for legacy encryption
                var keyLegacyHash = _passwordSecurity.HashPassword(virtualMachineSystemId.ToUpper(), providedDecryptionKey);
                // Check for new enncryption
                EncryptionKey key = EncryptionKey.Create(EncryptionAlgorithm.Rfc2898, providedDecryptionKey, Constants.DedupPwdPepper, 100000);
                var keyHash = key.GenerateKeyCheckValue().ToString();
                // The string comparison is ordinal and case-sensitive, so the stored hash must
                // have exactly the textual form produced by HashPassword or by
                // GenerateKeyCheckValue().ToString().
                var decryptionKeyVerfied = keyLegacyHash.Equals(versionHash);
                if(!decryptionKeyVerfied)
                {
                    decryptionKeyVerfied = keyHash.Equals(versionHash);
                }
                return decryptionKeyVerfied;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

        #endregion
        #region LAST OPERATION RESULTS
        /// <summary>
        /// Backup report for one virtual machine. The filter, count and date arguments arrive as
        /// strings and are parsed in GetBackupReport.
        /// </summary>
        public OperationBackupDetailsResponse GetLastBackupDetails(string sessionToken, string lannotoVirtualMachineRef, string filter, string topItemsCount, string dateTimeFrom, string dateTimeTo)
        {
            return GetBackupReport(sessionToken, lannotoVirtualMachineRef, filter, topItemsCount, dateTimeFrom, dateTimeTo, JobOperationType.Type_Backup);
        }

        /// <summary>
        /// Offsite copy report. It shares GetBackupReport, which switches schedule type and history
        /// options on the operation type.
        /// </summary>
        public OperationBackupDetailsResponse GetLastOffsiteDetails(string sessionToken, string lannotoVirtualMachineRef, string filter, string topItemsCount, string dateTimeFrom, string dateTimeTo)
        {
            return GetBackupReport(sessionToken, lannotoVirtualMachineRef, filter, topItemsCount, dateTimeFrom, dateTimeTo, JobOperationType.Type_OffsiteCopy);
        }

        /// <summary>
        /// Restore report for one virtual machine, handled by GetRestoreReport.
        /// </summary>
        public OperationRestoreDetailsResponse GetLastRestoreDetails(string sessionToken, string lannotoVirtualMachineRef, string filter, string topItemsCount, string dateTimeFrom, string dateTimeTo)
        {
            return GetRestoreReport(sessionToken, lannotoVirtualMachineRef, filter, topItemsCount, dateTimeFrom, dateTimeTo, JobOperationType.Type_Restore);
        }

        /// <summary>
        /// History report for one virtual machine, with no status filter.
        /// </summary>
        public OperationHistoryDetailsResponse GetHistoryDetails(string sessionToken, string virtualMachineRef, string topItemsCount, string dateTimeFrom, string dateTimeTo)
        {
            return GetHistoryReport(sessionToken, virtualMachineRef, topItemsCount, dateTimeFrom, dateTimeTo);
        }
        /// <summary>
        /// Builds backup or offsite report rows for one virtual machine. It resolves the machine,
        /// queries archived jobs with the status, count and date filters, matches each operation to
        /// a schedule history and a job config, and maps the matches to DTOs. Operations without a
        /// matching history or config are left out of the report.
        /// </summary>
        private OperationBackupDetailsResponse GetBackupReport(string sessionToken, string lannotoVirtualMachineRef, string filter, string topItemsCount, string dateTimeFrom, string dateTimeTo, JobOperationType jobOperationType)
        {
            ServiceReturn result = null;

            var response = new OperationBackupDetailsResponse();
            try
            {
                // Convert.ToInt16 returns 0 for a null string, so a missing filter means "All".
                // Non-numeric text throws FormatException, which the general catch reports as
                // ALTERR_REST_056. The same rules apply to topItemsCount below.
                var filterInteger = Convert.ToInt16(filter);
                var topItemsCountInteger = Convert.ToInt32(topItemsCount);
                DateTime? convertedDateTimeFrom = null;
                DateTime? convertedDateTimeTo = null;
                VirtualMachine resolvedVirtualMachine = null;
                // Dates must match "yyyy-MM-dd-HH-mm-ss" exactly in invariant culture. Parsing
                // happens before any agent call, so a malformed date fails without contacting the
                // agent.
                if (!string.IsNullOrEmpty(dateTimeFrom))
                {
                    convertedDateTimeFrom = DateTime.ParseExact(dateTimeFrom, "yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture);
                }
                if (!string.IsNullOrEmpty(dateTimeTo))
                {
                    convertedDateTimeTo = DateTime.ParseExact(dateTimeTo, "yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture);
                }
                var failed = false;
                var details = new List<OperationBackupDetails>();
                AgentConnectionDetails serviceConnectionDetails = GetConnectionFromSessionToken(sessionToken);
                var queryParams = new ArchivedJobQueryParameters();
                proxy.OpenConnection(serviceConnectionDetails, delegate (IAgentService serviceProxy)
                {
                    result = serviceProxy.ConfigGetVirtualMachine(sessionToken, new List<string>() { lannotoVirtualMachineRef }, out List<VirtualMachine> virtualMachines);
                    // An unknown reference or a failed lookup leaves resolvedVirtualMachine null,
                    // and the code after OpenConnection maps that to ALTERR_REST_095 rather than
                    // to a query failure.
                    if (result.ReturnResult != ServiceReturnResult.OK || virtualMachines == null || !virtualMachines.Any())
                    {
                        return;
                    }
                    resolvedVirtualMachine = virtualMachines.First();
                    // filter of 0 is the `All` option, not specific success or failed so retrieve both success and failed
                    if(filterInteger == 0)
                    {
                        // A filter of 0 expands to these eight statuses, so "All" covers
                        // in-progress, queued, aborted and timed-out operations as well as
                        // completed ones.
                        queryParams.Status.Add(JobOperationStatus.Status_Success);
                        queryParams.Status.Add(JobOperationStatus.Status_Failure);
                        queryParams.Status.Add(JobOperationStatus.Status_Cancelled);
                        queryParams.Status.Add(JobOperationStatus.Status_Corrupt);
                        queryParams.Status.Add(JobOperationStatus.Status_In_Progress);
                        queryParams.Status.Add(JobOperationStatus.Status_Queued);
                        queryParams.Status.Add(JobOperationStatus.Status_Aborted);
                        queryParams.Status.Add(JobOperationStatus.Status_TimeoutWaitingInput);
                    }
                    else
                    {
                        // Any other filter value is cast directly to a status without a range
                        // check, so it must match a defined JobOperationStatus value for the query
                        // to return anything.
                        queryParams.Status.Add((JobOperationStatus)filterInteger);
                    }
                    
                    // The parsed count limits how many archived jobs the agent returns. A missing
                    // count parses as 0.
                    queryParams.IDisplayLength = topItemsCountInteger;
                    queryParams.SelectedOperationsType.Add(jobOperationType);
                    if (!string.IsNullOrEmpty(dateTimeFrom))
                    {
                        // Only the date part is sent, so the time in the supplied value is dropped
                        // and filtering works at whole-day granularity.
                        queryParams.TimeStartedFrom = convertedDateTimeFrom.Value.ToString("yyyy-MM-dd");
                    }
                    if (!string.IsNullOrEmpty(dateTimeTo))
                    {
                        queryParams.TimeStartedTo = convertedDateTimeTo.Value.ToString("yyyy-MM-dd");
                    }
                    // The query is restricted to the single requested reference, in addition to
                    // the operation type added above.
                    queryParams.SelectedVirtualMachinesIds.Add(lannotoVirtualMachineRef);
                    // This first query is used only to check that the query succeeds. Its out
                    // values and the returned data are discarded, and a non-OK status sets failed.
                    result = serviceProxy.GetArchivedJobsForReporting(sessionToken, queryParams, out string ignore, out long iIgnore, true, true);
                    if (result.ReturnResult != ServiceReturnResult.OK)
                    {
                        failed = true;
                    }
                    else
                    {
                        // Only backup and offsite types are handled here. Any other type returns
                        // from the callback with an empty details list, which is reported as
                        // success.
                        if (!(jobOperationType == JobOperationType.Type_Backup || jobOperationType == JobOperationType.Type_OffsiteCopy))
                        {
                            return;
                        }
                        // If we found no archived jobs, the null return indicates no results
                        var backupOperationDetails = serviceProxy.GetArchivedJobsForReporting(sessionToken, queryParams, out ignore, out iIgnore, false, false, true);
                        // Get the job config details
                        var includeLogItems = false;
                        var activeHistoryJobsInformation = false;
                        GetScheduleJobResult scheduleJobResult;
                        // Backup reports use backup schedules with no log items or active history
                        // data. Offsite reports switch both flags on and read offsite schedules
                        // instead.
                        if (jobOperationType == JobOperationType.Type_Backup)
                        {
                            result = serviceProxy.GetJobSchedule(sessionToken, JobOperationType.Type_Backup, out scheduleJobResult);
                        }
                        else
                        {
                            includeLogItems = true;
                            activeHistoryJobsInformation = true;
                            result = serviceProxy.GetJobSchedule(sessionToken, JobOperationType.Type_OffsiteCopy, out scheduleJobResult);
                        }
                        if (result.ReturnResult == ServiceReturnResult.OK)
                        {
                            var jobConfigDetails = scheduleJobResult;
                            // The value assigned here is replaced by the schedule history call on
                            // the next line, so only the history call's status decides whether
                            // rows are built.
                            result = serviceProxy.GetArchivedJobsForReporting(sessionToken, queryParams, out ignore, out iIgnore, false, activeHistoryJobsInformation, includeLogItems);
                            List<JobScheduleHistoryBase> jobScheduleHistories;
                            // Histories are requested for every job config ID in the schedule,
                            // giving the in-progress and latest run of each config. Their IDs are
                            // matched to operation IDs below.
                            result = serviceProxy.GetInProgessAndLatestJobScheduleHistory(sessionToken, jobConfigDetails.JobConfigList.Select(x => x.ID).ToList(), out jobScheduleHistories);

                            if (result.ReturnResult == ServiceReturnResult.OK)
                            {
                                foreach (var loopedBackupOperationDetails in backupOperationDetails)
                                {
                                    // An operation is reported only if it is the latest backup or
                                    // latest offsite copy recorded by some schedule history. Older
                                    // runs find no history and are skipped.
                                    var latestJobScheduleHistory = jobScheduleHistories.Where(x => x.LastBackupJobId == loopedBackupOperationDetails.OperationId || x.LastOffsiteCopyJobId == loopedBackupOperationDetails.OperationId).FirstOrDefault();
                                    if (latestJobScheduleHistory == null)
                                    {
                                        continue;
                                    }
                                    Job job = null;
                                    // The config list is scanned from the end, so when several
                                    // configs match, the last one in the list wins.
                                    for (int i = jobConfigDetails.JobConfigList.Count - 1; i >= 0; i--)
                                    {
                                        var jobConfig = jobConfigDetails.JobConfigList[i];
                                        // A backup operation must match the config's cluster,
                                        // system ID and history config ID. For offsite copies the
                                        // history config ID alone is enough, since the offsite
                                        // config need not carry the copied machine's details.
                                        if ((loopedBackupOperationDetails.ClusterId == jobConfig.VirtualMachine.ClusterId &&
                                            loopedBackupOperationDetails.VirtualMachineId == jobConfig.VirtualMachine.VirtualMachineSystemId &&
                                            latestJobScheduleHistory.JobConfigId == jobConfig.ID) || (jobOperationType == JobOperationType.Type_OffsiteCopy && latestJobScheduleHistory.JobConfigId == jobConfig.ID))
                                        {
                                            job = jobConfig;
                                            break;
                                        }
                                    }

                                    if (job != null)
                                    {
                                        var operationDetails = MapPOCOTODTO<OperationBackupDetails>(loopedBackupOperationDetails);
                                        operationDetails.JobName = job.JobName;
                                        operationDetails.OperationDescription = GetResultDescription(operationDetails.Result);
                                        // Elapsed time is truncated to whole minutes. For example,
                                        // a run of 2 minutes 45 seconds gives 2.75, which the int
                                        // cast turns into 2.
                                        operationDetails.TimeTaken = (int)operationDetails.EndTime.Subtract(operationDetails.StartTime).TotalMinutes;
                                        // Dormant jobs report no next run. Active ones get an
                                        // estimate derived from the job config.
                                        operationDetails.WhenNextScheduled = job.IsDormant ? null : GetEstimatedScheduledDate(job);
                                        details.Add(operationDetails);
                                    }
                                }
                            }
                        }
                    }
                }, null, ServiceTimeoutType.Normal, false);
                // Checked first, so a failed or empty virtual machine lookup is reported with
                // ALTERR_REST_095 even though failed is still false.
                if (resolvedVirtualMachine == null)
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_095", result.ReturnResult);
                    return response;
                }
                else
                {
                    // failed is set only by the first archived-job query. Failures of the schedule
                    // or history calls leave it false and produce a success response with whatever
                    // rows were collected.
                    if (failed)
                    {
                        ResponseMapper.MapFail(response, "ALTERR_REST_055", result.ReturnResult);
                        return response;
                    }
                    else
                    {
                        details = details.ToList();
                        response.BackupReports = details;
                        ResponseMapper.MapSuccess(response);
                        return response;
                    }
                }
            }
            catch (AuthenticationException e)
            {
                Tracer.Error("Call failed", e, this, "GetBackupReport");
                ResponseMapper.MapFail(response, "ALTERR_REST_079", e);
                return response;
            }
            catch (Exception e)
            {
                Tracer.Error("Call failed", e, this, "GetBackupReport");
                ResponseMapper.MapFail(response, "ALTERR_REST_056", e);
                return response;
            }
        }

        /// <summary>
        /// Builds restore report rows for one virtual machine in the same way as GetBackupReport.
        /// The differences are that restore operations are matched through the restore histories
        /// held on backup job configs, and that different error codes are used.
        /// </summary>
        private OperationRestoreDetailsResponse GetRestoreReport(string sessionToken, string lannotoVirtualMachineRef, string filter, string topItemsCount, string dateTimeFrom, string dateTimeTo, JobOperationType jobOperationType)
        {
            ServiceReturn result = null;

            var response = new OperationRestoreDetailsResponse();
            try
            {
                // A null filter or count parses as 0 and non-numeric text throws. A filter of 0
                // selects all statuses below.
                var filterInteger = Convert.ToInt16(filter);
                var topItemsCountInteger = Convert.ToInt32(topItemsCount);
                DateTime? convertedDateTimeFrom = null;
                DateTime? convertedDateTimeTo = null;
                VirtualMachine resolvedVirtualMachine = null;
                // Dates use the same exact format as the backup report and are parsed before the
                // agent is contacted.
                if (!string.IsNullOrEmpty(dateTimeFrom))
                {
                    convertedDateTimeFrom = DateTime.ParseExact(dateTimeFrom, "yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture);
                }
                if (!string.IsNullOrEmpty(dateTimeTo))
                {
                    convertedDateTimeTo = DateTime.ParseExact(dateTimeTo, "yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture);
                }
                var failed = false;
                var details = new List<OperationRestoreDetails>();
                AgentConnectionDetails serviceConnectionDetails = GetConnectionFromSessionToken(sessionToken);
                var queryParams = new ArchivedJobQueryParameters();
                proxy.OpenConnection(serviceConnectionDetails, delegate (IAgentService serviceProxy)
                {
                    result = serviceProxy.ConfigGetVirtualMachine(sessionToken, new List<string>() { lannotoVirtualMachineRef }, out List<VirtualMachine> virtualMachines);
                    // A missing or failed virtual machine lookup leaves resolvedVirtualMachine
                    // null, which maps to ALTERR_REST_103 after the callback.
                    if (result.ReturnResult != ServiceReturnResult.OK || virtualMachines == null || !virtualMachines.Any())
                    {
                        return;
                    }
                    resolvedVirtualMachine = virtualMachines.First();
                    // filter of 0 is the `All` option, not specific success or failed so retrieve both success and failed
                    if (filterInteger == 0)
                    {
                        queryParams.Status.Add(JobOperationStatus.Status_Success);
                        queryParams.Status.Add(JobOperationStatus.Status_Failure);
                        queryParams.Status.Add(JobOperationStatus.Status_Cancelled);
                        queryParams.Status.Add(JobOperationStatus.Status_Corrupt);
                        queryParams.Status.Add(JobOperationStatus.Status_In_Progress);
                        queryParams.Status.Add(JobOperationStatus.Status_Queued);
                        queryParams.Status.Add(JobOperationStatus.Status_Aborted);
                        queryParams.Status.Add(JobOperationStatus.Status_TimeoutWaitingInput);
                    }
                    else
                    {
                        queryParams.Status.Add((JobOperationStatus)filterInteger);
                    }

                    // The count and date filters are applied in the same way as in the backup
                    // report, with dates cut down to their day.
                    queryParams.IDisplayLength = topItemsCountInteger;
                    queryParams.SelectedOperationsType.Add(jobOperationType);
                    if (!string.IsNullOrEmpty(dateTimeFrom))
                    {
                        queryParams.TimeStartedFrom = convertedDateTimeFrom.Value.ToString("yyyy-MM-dd");
                    }
                    if (!string.IsNullOrEmpty(dateTimeTo))
                    {
                        queryParams.TimeStartedTo = convertedDateTimeTo.Value.ToString("yyyy-MM-dd");
                    }
                    queryParams.SelectedVirtualMachinesIds.Add(lannotoVirtualMachineRef);
                    // This first query only validates that the filters are accepted. A non-OK
                    // status sets failed, which maps to ALTERR_REST_104.
                    result = serviceProxy.GetArchivedJobsForReporting(sessionToken, queryParams, out string ignore, out long iIgnore, true, true);
                    if (result.ReturnResult != ServiceReturnResult.OK)
                    {
                        failed = true;
                    }
                    else
                    {
                        // Only the restore type continues. Any other type returns from the
                        // callback with an empty, successful report.
                        if (!(jobOperationType == JobOperationType.Type_Restore))
                        {
                            return;
                        }
                        // If we found no archived jobs, the null return indicates no results
                        var restoreOperationDetails = serviceProxy.GetArchivedJobsForReporting(sessionToken, queryParams, out ignore, out iIgnore, false, false, true);
                        // Get the job config details

                        var includeLogItems = true;
                        var activeHistoryJobsInformation = true;
                        // Restore histories are attached to backup job configs, so the backup
                        // schedule is fetched even though restores are being reported.
                        result = serviceProxy.GetJobSchedule(sessionToken, JobOperationType.Type_Backup, out GetScheduleJobResult scheduleJobResult);
                        if (result.ReturnResult == ServiceReturnResult.OK)
                        {
                            var jobConfigDetails = scheduleJobResult;
                            result = serviceProxy.GetArchivedJobsForReporting(sessionToken, queryParams, out ignore, out iIgnore, false, activeHistoryJobsInformation, includeLogItems);
                            // Collects the operation IDs of every restore history across all
                            // backup job configs and uses them as the keys for the schedule
                            // history lookup.
                            var restoreHistoryIds = jobConfigDetails.JobConfigList.SelectMany(job => job.RestoreHistories).Select(history => history.OperationId).ToList();
                            List<JobScheduleHistoryBase> jobScheduleHistories;
                            result = serviceProxy.GetInProgessAndLatestJobScheduleHistory(sessionToken, restoreHistoryIds, out jobScheduleHistories);

                            if (result.ReturnResult == ServiceReturnResult.OK)
                            {
                                // Each restore operation is kept only if some backup config for
                                // the same cluster and system ID has a schedule history whose
                                // latest restore histories include that operation ID.
                                foreach (var loopedRestoreOperationDetails in restoreOperationDetails)
                                {
                                    var latestJobScheduleHistory = jobScheduleHistories.Where(x => x.LastRestoreJobId == loopedRestoreOperationDetails.OperationId)
                                        .FirstOrDefault();
                                    Job job = null;
                                    // The scan runs from the last config to the first, so the last
                                    // matching config supplies the job name and schedule estimate.
                                    for (int i = jobConfigDetails.JobConfigList.Count - 1; i >= 0; i--)
                                    {
                                        var jobConfig = jobConfigDetails.JobConfigList[i];
                                        if ((loopedRestoreOperationDetails.ClusterId == jobConfig.VirtualMachine.ClusterId &&
                                             loopedRestoreOperationDetails.VirtualMachineId == jobConfig.VirtualMachine.VirtualMachineSystemId) && (jobScheduleHistories.Any(x => x.JobConfigId == jobConfig.ID && x.LatestRestoreHistories.Any(y => y.OperationId == loopedRestoreOperationDetails.OperationId))))
                                        {
                                            job = jobConfig;
                                            break;
                                        }
                                    }

                                    if (job != null)
                                    {
                                        var operationDetails = MapPOCOTODTO<OperationRestoreDetails>(loopedRestoreOperationDetails);
                                        operationDetails.JobName = job.JobName;
                                        operationDetails.OperationDescription = GetResultDescription(operationDetails.Result);
                                        // Elapsed minutes are truncated. For example, a run of 59
                                        // seconds reports 0.
                                        operationDetails.TimeTaken = (int)operationDetails.EndTime.Subtract(operationDetails.StartTime).TotalMinutes;
                                        operationDetails.WhenNextScheduled = job.IsDormant ? null : GetEstimatedScheduledDate(job);
                                        details.Add(operationDetails);
                                    }
                                }
                            }
                        }
                    }
                }, null, ServiceTimeoutType.Normal, false);
                // The virtual machine check takes precedence over failed, as in the backup report.
                if (resolvedVirtualMachine == null)
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_103", result.ReturnResult);
                    return response;
                }
                else
                {
                    if (failed)
                    {
                        ResponseMapper.MapFail(response, "ALTERR_REST_104", result.ReturnResult);
                        return response;
                    }
                    else
                    {
                        // An empty details list is still a success, for example when no restore
                        // matched a config.
                        details = details.ToList();
                        response.RestoreReports = details;
                        ResponseMapper.MapSuccess(response);
                        return response;
                    }
                }
            }
            catch (AuthenticationException e)
            {
                Tracer.Error("Call failed", e, this, "GetRestoreReport");
                ResponseMapper.MapFail(response, "ALTERR_REST_105", e);
                return response;
            }
            catch (Exception e)
            {
                Tracer.Error("Call failed", e, this, "GetRestoreReport");
                ResponseMapper.MapFail(response, "ALTERR_REST_106", e);
                return response;
            }
        }

        /// <summary>
        /// Queries archived operations for one virtual machine, with an optional count limit and
        /// date range. The callback sets failed on a non-OK status, and the result is then mapped
        /// to a success or an error code.
        /// </summary>
        private OperationHistoryDetailsResponse GetHistoryReport(string sessionToken, string virtualMachineRef, string topItemsCount, string dateTimeFrom, string dateTimeTo)
        {
            ServiceReturn result = null;
            ServiceReturn licenseResult = null;

            var response = new OperationHistoryDetailsResponse();
            try
            {
                // Convert.ToInt32 gives 0 for null, but int.Parse on the same string below throws
                // on null. A missing count therefore ends in the general catch with
                // ALTERR_REST_106.
                var topItemsCountInteger = Convert.ToInt32(topItemsCount);
                string convertedDateTimeFrom = null;
                string convertedDateTimeTo = null;
                List<ArchivedJob> archivedJobs = new List<ArchivedJob>();
                List<OperationHistoryDetails> details = new List<OperationHistoryDetails>();
                if (!string.IsNullOrEmpty(dateTimeFrom))
                {
                    // This query type takes dates as "dd/MM/yyyy" strings, unlike the "yyyy-MM-dd"
                    // form used by the backup and restore reports. Time of day is dropped.
                    convertedDateTimeFrom = DateTime.ParseExact(dateTimeFrom, "yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture).ToString("dd/MM/yyyy");
                }
                if (!string.IsNullOrEmpty(dateTimeTo))
                {
                    convertedDateTimeTo = DateTime.ParseExact(dateTimeTo, "yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture).ToString("dd/MM/yyyy");
                }
                var failed = false;
                var licenseIssues = false;

                AgentConnectionDetails serviceConnectionDetails = GetConnectionFromSessionToken(sessionToken);
                var queryParams = new ArchivedOperationsQueryParameters();
                queryParams.IDisplayLength = int.Parse(topItemsCount);
                queryParams.TimeStartedFrom = convertedDateTimeFrom;
                queryParams.TimeStartedTo = convertedDateTimeTo;
                // The selected IDs list is replaced rather than appended to, so exactly one
                // virtual machine is queried.
                queryParams.SelectedVirtualMachinesIds = new List<string>() { virtualMachineRef };
                proxy.OpenConnection(serviceConnectionDetails, delegate (IAgentService serviceProxy)
                {
                    // The archived jobs come back through an out parameter, and the paging outputs
                    // are ignored.
                    result = serviceProxy.GetArchivedOperation(sessionToken, queryParams, out archivedJobs, out string ignore, out int ignore2);
                    if (result.ReturnResult != ServiceReturnResult.OK)
                    {
                        failed = true;
                    }
                }, null, ServiceTimeoutType.Normal, false);
                if(licenseIssues)
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_188", licenseResult.ReturnResult);
                    return response;
                }
                else
                {
                    if (failed)
                    {
                        ResponseMapper.MapFail(response, "ALTERR_REST_104", result.ReturnResult);
                        return response;
                    }
                    else
                    {
                        // A successful call that still yields a null job list is reported as
                        // ALTERR_REST_103.
                        if (archivedJobs == null)
                        {
                            ResponseMapper.MapFail(response, "ALTERR_REST_103", result.ReturnResult);
                            return response;
                        }
                        response.HistoryReports = details;
                        ResponseMapper.MapSuccess(response);
                        return response;
                    }
                }
            }
            catch (AuthenticationException e)
            {
                Tracer.Error("Call failed", e, this, "GetHistoryReport");
                ResponseMapper.MapFail(response, "ALTERR_REST_105", e);
                return response;
            }
            catch (Exception e)
            {
                Tracer.Error("Call failed", e, this, "GetHistoryReport");
                ResponseMapper.MapFail(response, "ALTERR_REST_106", e);
                return response;
            }
        }
        #endregion 
        #region MSP
        /// <summary>
        /// Checks portal credentials through the agent's TestMspLogin without connecting. Only the
        /// returned status decides the response, and the MSP status output is not read.
        /// </summary>
        public BaseResponse TestConnectionToMsp(string sessionToken, PortalAuthenticationData portalAuthenticationData)
        {
            ServiceReturn result = null;

            var response = new BaseResponse();
            try
            {
                AgentConnectionDetails serviceConnectionDetails = GetConnectionFromSessionToken(sessionToken);

                
                MspStatus mspStatus = null;
                proxy.OpenConnection(serviceConnectionDetails, delegate (IAgentService serviceProxy)
                {
                    result = serviceProxy.TestMspLogin(sessionToken, portalAuthenticationData.EntityId, portalAuthenticationData.PortalKeyOrUsername, portalAuthenticationData.PortalPassword, out mspStatus);
                }, null, ServiceTimeoutType.Normal, false);

                // A non-OK login test maps to ALTERR_REST_141. This is the same code ConnectToMsp
                // uses for its own failure.
                if (result.ReturnResult == ServiceReturnResult.OK)
                {
                    ResponseMapper.MapSuccess(response);
                    return response;
                }
                else
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_141", result.ReturnResult);
                    return response;
                }
            }
            catch (AuthenticationException e)
            {
                Tracer.Error("Call failed", e, this, "TestConnectionToMsp");
                ResponseMapper.MapFail(response, "ALTERR_REST_136", e);
                return response;
            }
            catch (Exception e)
            {
                Tracer.Error("Call failed", e, this, "TestConnectionToMsp");
                ResponseMapper.MapFail(response, "ALTERR_REST_137", e);
                return response;
            }
        }

        /// <summary>
        /// Connects the agent to the MSP portal with the supplied entity, credentials and
        /// management permission, and maps the agent's status to the response.
        /// </summary>
        public BaseResponse ConnectToMsp(string sessionToken, PortalAuthenticationData portalAuthenticationData)
        {
            ServiceReturn result = null;

            var response = new BaseResponse();
            try
            {
                AgentConnectionDetails serviceConnectionDetails = GetConnectionFromSessionToken(sessionToken);
                proxy.OpenConnection(serviceConnectionDetails, delegate (IAgentService serviceProxy)
                {
                    // Null or empty credentials are sent as empty strings, so the agent receives a
                    // non-null key and password even when none were given. EntityId and
                    // AllowManagement are passed through unchanged.
                    result = serviceProxy.MspConnect(sessionToken, portalAuthenticationData.EntityId, !string.IsNullOrEmpty(portalAuthenticationData.PortalKeyOrUsername) ? portalAuthenticationData.PortalKeyOrUsername : "", !string.IsNullOrEmpty(portalAuthenticationData.PortalPassword) ? portalAuthenticationData.PortalPassword : "", portalAuthenticationData.AllowManagement);
                }, null, ServiceTimeoutType.Normal, false);

                // Only an OK status counts as connected. Any other status maps to ALTERR_REST_141.
                if (result.ReturnResult == ServiceReturnResult.OK)
                {
                    ResponseMapper.MapSuccess(response);
                    return response;
                }
                else
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_141", result.ReturnResult);
                    return response;
                }
            }
            catch (AuthenticationException e)
            {
                // Authentication failures use ALTERR_REST_136 and any other exception uses
                // ALTERR_REST_137. These match the codes of the test-connection method.
                Tracer.Error("Call failed", e, this, "ConnectToMsp");
                ResponseMapper.MapFail(response, "ALTERR_REST_136", e);
                return response;
            }
            catch (Exception e)
            {
                Tracer.Error("Call failed", e, this, "ConnectToMsp");
                ResponseMapper.MapFail(response, "ALTERR_REST_137", e);
                return response;
            }
        }
        #endregion
    }
}
