/*
 * Handles three kinds of REST work for virtual machines: queuing manual offsite copy or seed jobs,
 * checking a supplied decryption key against the hash stored with a neighbouring restorable
 * version, and building backup, offsite, restore and history reports. The job methods look up each
 * VM and its host through the shared agentService, build Job objects from that data and queue them
 * with AddJob or AddJobList. Failures become responses filled by ResponseMapper with an error code
 * instead of exceptions. The backup report opens a job history query, reads it page by page and
 * then ends it, so Begin, GetNext and End must be called in that order for each query.
 */
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Rest.Responses;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Dto.Rest;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Mappers.Rest;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Web;
using System.Web.Http;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;
using Job = Lannoto.Vmb.SharedContracts.Data.Jobs.Job;
using JobType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobType;
using TriggerType = Lannoto.Vmb.SharedContracts.Data.Jobs.TriggerType;

namespace Lannoto.Services.Agent.Worker.Controllers
{
    /// <summary>
    /// Rest controller for /api/rest/* endpoints
    /// </summary>
    public partial class RestController : BaseController
    {
        /// <summary>
        /// Triggers a seeding operation for a given virtual machine
        /// </summary>
        /// <param name="sessionToken">Session token</param>
        /// <param name="lannotoVirtualMachineRef">Lannoto virtual machine reference</param>
        /// <param name="offsiteCopyParameters">Optional operation parameters</param>
        /// <returns>Rest response dto</returns>
        private SimpleResponse SeedVirtualMachine(string sessionToken, string lannotoVirtualMachineRef, OffsiteCopyParameters offsiteCopyParameters)
        {
            // The response is created before the try block so every catch branch can fill in and
            // return the same object; this method reports failures in the response rather than
            // throwing them.
            SimpleResponse response = new SimpleResponse();
            try
            {
                // Stays false unless AddJob succeeds, so a failed VM lookup or host lookup falls
                // through to the fail branch.
                bool queueSuccess = false;
                Job job = new Job();
                List<Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine> virtualMachines;
                // The single reference is wrapped in a list because the lookup takes many
                // references; the out list is checked for null but not for being empty.
                ServiceReturn serviceResult = agentService.ConfigGetVirtualMachine(sessionToken, new List<string>() { lannotoVirtualMachineRef }, out virtualMachines);
                if (serviceResult.ReturnResult == ServiceReturnResult.Success && virtualMachines != null)
                {
                    // First() on an empty list throws InvalidOperationException, which the general
                    // catch maps to ALTERR_REST_001.
                    Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine vm = virtualMachines.First();
                    Lannoto.Vmb.SharedContracts.Data.Config.Host host;
                    // The host supplies the cluster id, label, name and type that are copied into
                    // the job.
                    serviceResult = agentService.ConfigGetHostDetailsOnly(vm.HostId, out host);
                    if (serviceResult.ReturnResult == ServiceReturnResult.Success && host != null)
                    {
                        // SeedToDisk picks the operation type: true gives SeedToDisk and false
                        // gives OffsiteCopy. The caller's parameters are attached as they are, and
                        // a null parameter object throws here and ends in ALTERR_REST_001. The job
                        // is manual, has no scheduled time and is stamped with local time.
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
                            JobType = new JobType
                            {
                                OperationType = offsiteCopyParameters.SeedToDisk ? JobOperationType.SeedToDisk : JobOperationType.OffsiteCopy
                            },
                            OperationTime = DateTime.Now,
                            TriggerType = TriggerType.Manual,
                            ScheduledTime = null,
                            OperationParameters = offsiteCopyParameters
                        };
                        // Only a Success return counts as queued; any other result is reported
                        // through serviceResult below.
                        serviceResult = agentService.AddJob(job);
                        if (serviceResult.ReturnResult == ServiceReturnResult.Success)
                        {
                            queueSuccess = true;
                        }
                    }
                }

                if (queueSuccess)
                {
                    // The new GUID is returned so the caller can follow the queued job.
                    response.Data = job.ID;
                    ResponseMapper.MapSuccess(response);
                    return response;
                }
                else
                {
                    // serviceResult holds the result of the last step that ran, which is the VM
                    // lookup, the host lookup or AddJob, so the reported status names the step
                    // that stopped the flow.
                    ResponseMapper.MapFail(response, "ALTERR_REST_054", serviceResult.ReturnResult);
                    return response;
                }
            }
            catch (AuthenticationException authEx)
            {
                // Authentication failures are logged and given their own code, 078, so callers can
                // tell them apart from the general failure code 001.
                Tracer.Error("Call failed", authEx, this, "SeedVirtualMachine");
                ResponseMapper.MapFail(response, "ALTERR_REST_078", authEx);
                return response;
            }
            catch (Exception ex)
            {
                // Any other exception, including those from First() or a null parameter object,
                // ends here.
                Tracer.Error("Call failed", ex, this, "SeedVirtualMachine");
                ResponseMapper.MapFail(response, "ALTERR_REST_001", ex);
                return response;
            }
        }

        /// <summary>
        /// Triggers an offsite copy for a given list of virtual machines
        /// </summary>
        /// <param name="sessionToken">Session token</param>
        /// <param name="lannotoVirtualMachineRefs">Lannoto virtual machine reference</param>
        /// <returns>Rest response dto</returns>
        private SimpleResponse OffsiteCopyVirtualMachines(string sessionToken, IEnumerable<string> lannotoVirtualMachineRefs)
        {
            // Follows the same response pattern as the seed method, but for many VMs and one job
            // per secondary repository pool.
            SimpleResponse response = new SimpleResponse();
            try
            {
                // Stays null until the first lookup runs; with an empty reference list it is never
                // set by a lookup.
                ServiceReturn serviceResult = null;
                bool queueSuccess = false;
                // Assigned only when every VM has passed, and read only after a successful queue.
                List<Job> jobs = null;
                // Set when a VM lookup fails, a VM has no secondary pools or its host lookup
                // failed; once set, nothing is queued for any VM in the request.
                bool isFailStep = false;

                // Each job is tagged with its pool's BackupPriority so the whole batch can be
                // ordered before queuing.
                List<TaggedJob<int>> taggedJobs = new List<TaggedJob<int>>();

                // Each reference gets its own lookup call. With no references the loop is skipped
                // and an empty list reaches AddJobList.
                foreach (var lannotoVirtualMachineRef in lannotoVirtualMachineRefs)
                {
                    List<Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine> virtualMachines;
                    serviceResult = agentService.ConfigGetVirtualMachine(sessionToken, new List<string>() { lannotoVirtualMachineRef }, out virtualMachines);
                    if (serviceResult.ReturnResult == ServiceReturnResult.Success && virtualMachines != null)
                    {
                        // Single() throws if the lookup returns zero or several VMs, and the
                        // general catch maps that to ALTERR_REST_001.
                        Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine vm = virtualMachines.Single();
                        Lannoto.Vmb.SharedContracts.Data.Config.Host host;
                        // The result of this host lookup is checked inside the pool loop, so a VM
                        // with no pools fails on the pool check first.
                        serviceResult = agentService.ConfigGetHostDetailsOnly(vm.HostId, out host);

                        // One job is built per secondary pool; for example, a VM with two pools
                        // gives two jobs that differ only in target pool id and priority tag.
                        if (vm.SecondaryRepositoryPools.Any())
                        {
                            foreach (Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool secondaryRepositoryPool in vm.SecondaryRepositoryPools)
                            {
                                // When the host lookup failed, this break leaves only the pool
                                // loop. The outer loop goes on to the next VM, but isFailStep
                                // stays set, so the batch is still not queued.
                                if (serviceResult.ReturnResult == ServiceReturnResult.Success && host != null)
                                {
                                    // Every job here is a plain offsite copy with SeedToDisk
                                    // false, aimed at the current pool's id.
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
                                        JobType = new JobType
                                        {
                                            OperationType = JobOperationType.OffsiteCopy
                                        },
                                        OperationTime = DateTime.Now,
                                        TriggerType = TriggerType.Manual,
                                        ScheduledTime = null,
                                        OperationParameters = new OffsiteCopyParameters()
                                        {
                                            SeedToDisk = false,
                                            OffsiteBackupLocationPoolId = secondaryRepositoryPool.ID
                                        }
                                    };
                                    // A pool with no priority is tagged 0 by GetValueOrDefault,
                                    // which sorts it ahead of positive priorities.
                                    taggedJobs.Add(new TaggedJob<int>(job, secondaryRepositoryPool.BackupPriority.GetValueOrDefault()));
                                }
                                else
                                {
                                    isFailStep = true;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // A VM without secondary pools stops the outer loop at once, so later
                            // references are not looked up.
                            isFailStep = true;
                            break;
                        }
                    }
                    else
                    {
                        // A failed or null VM lookup also stops the outer loop.
                        isFailStep = true;
                        break;
                    }
                }

                if (!isFailStep)
                {
                    // OrderBy sorts by ascending priority and is stable, so jobs with equal
                    // priority keep their VM and pool order; tags 2, 0, 1 are queued as 0, 1, 2.
                    // The whole list is queued in one AddJobList call.
                    jobs = taggedJobs.OrderBy(x => x.Tag).Select(y => y.Job).ToList();
                    serviceResult = agentService.AddJobList(jobs);
                    if (serviceResult.ReturnResult == ServiceReturnResult.Success)
                    {
                        queueSuccess = true;
                    }
                }

                if (queueSuccess)
                {
                    // The ids are joined in queued order, so two jobs give "id1,id2".
                    response.Data = string.Join(",", jobs.Select(x => x.ID).ToArray());
                    ResponseMapper.MapSuccess(response);
                    return response;
                }
                else
                {
                    // serviceResult holds the last lookup or the AddJobList result, whichever ran
                    // last.
                    ResponseMapper.MapFail(response, "ALTERR_REST_054", serviceResult.ReturnResult);
                    return response;
                }
            }
            catch (AuthenticationException authEx)
            {
                // Authentication failures get code 078, as in the seed method.
                Tracer.Error("Call failed", authEx, this, "OffsiteCopyVirtualMachines");
                ResponseMapper.MapFail(response, "ALTERR_REST_078", authEx);
                return response;
            }
            catch (Exception ex)
            {
                // Exceptions from Single() and other unexpected errors are mapped to
                // ALTERR_REST_001.
                Tracer.Error("Call failed", ex, this, "OffsiteCopyVirtualMachines");
                ResponseMapper.MapFail(response, "ALTERR_REST_001", ex);
                return response;
            }
        }

        /// <summary>
        /// Compares a supplied key with the EcHash stored for the version before versionToVerify,
        /// or for the last version when deleteAll is set. The method returns true when there is
        /// nothing earlier to check or no hash is stored, and false on any exception.
        /// </summary>
        private bool PreviousDecryptionKeyValid(string sessionToken, string providedDecryptionKey, string clusterId, string virtualMachineSystemId, string lannotoVirtualMachineRef, string backupLocationId, bool isPrimary, string versionToVerify, bool versionToVerifyIsUtc, bool deleteAll)
        {
            try
            {
                VirtualMachineRestoreDetailsResponse restorableVersions = null;
                // A configured VM is found by its reference; without one, the cluster id, system
                // id and isPrimary flag are used to list the restorable versions of an
                // unconfigured VM.
                if (!string.IsNullOrEmpty(lannotoVirtualMachineRef))
                {
                    restorableVersions = GetVirtualMachineRestoreableVersions(sessionToken, lannotoVirtualMachineRef, backupLocationId);
                }
                else
                {
                    restorableVersions = GetUnconfiguredVirtualMachineRestoreableVersions(sessionToken, clusterId, virtualMachineSystemId, backupLocationId, isPrimary);
                }
                // Versions from all restore details are merged into one list. The map keeps only
                // the first EcHash seen for each version string, but a repeated version is still
                // added to the list again.
                List<string> versions = new List<string>();
                Dictionary<string, string> ecHashByVersion = new Dictionary<string, string>();
                foreach (VirtualMachineRestoreDetails vmrd in restorableVersions.VirtualMachineRestoreDetails)
                {
                    // The flag picks the UTC or the local version strings, so versionToVerify must
                    // be given in the same form.
                    if (versionToVerifyIsUtc)
                    {
                        foreach (var versionUtc in vmrd.VersionsUtc)
                        {
                            versions.Add(versionUtc);
                            if (!ecHashByVersion.ContainsKey(versionUtc))
                            {
                                ecHashByVersion.Add(versionUtc, vmrd.EcHash);
                            }
                        }
                    }
                    else
                    {
                        foreach (var version in vmrd.Versions)
                        {
                            versions.Add(version);
                            if (!ecHashByVersion.ContainsKey(version))
                            {
                                ecHashByVersion.Add(version, vmrd.EcHash);
                            }
                        }
                    }
                }
                // This is a string sort, so "previous" means the neighbour in text order, not a
                // parsed date order.
                versions.Sort();
                // IndexOf returns -1 when the version is not in the list.
                int versionToVerifyIndex = versions.IndexOf(versionToVerify);
                // Index 0 is the first version in sorted order; nothing comes before it, so it
                // passes without checking the key.
                if (versionToVerifyIndex == 0)
                {
                    return true;
                }

                // With deleteAll the last version in the list is checked instead of the
                // predecessor. For versions A, B, C and versionToVerify B, the check uses A
                // normally and C with deleteAll. If versionToVerify is missing and deleteAll is
                // false, the index becomes -2, ElementAt throws and the catch returns false.
                int indexOfPreviousVersion = versions.Count() - 1;
                if (!deleteAll)
                {
                    indexOfPreviousVersion = versionToVerifyIndex - 1;
                }
                string previousVersion = versions.ElementAt(indexOfPreviousVersion);

                string previousVersionEcHash;
                // TryGetValue leaves the hash null when the version has no entry, and a null or
                // empty hash is treated as nothing to check.
                ecHashByVersion.TryGetValue(previousVersion, out previousVersionEcHash);
                if (string.IsNullOrEmpty(previousVersionEcHash))
                {
                    return true;
                }

                // Two candidate values are derived from the supplied key. One is a password hash
                // using the upper-cased VM system id. The other is the key check value of an
                // AES128_CBC key built with the shared pepper constant.
                string hash = passwordSecurity.HashPassword(virtualMachineSystemId.ToUpper(), providedDecryptionKey);
                string kcvHash = Lannoto.Common.Encryption.EncryptionKey.Create(Lannoto.Common.Encryption.EncryptionAlgorithm.AES128_CBC, providedDecryptionKey, Lannoto.Contracts.Data.DataTransfer.Constants.DedupPwdPepper, 100000).GenerateKeyCheckValue().ToString();

                // The key is accepted if either derived value equals the stored EcHash exactly.
                bool result = hash.Equals(previousVersionEcHash);
                if (!result)
                {
                    result = kcvHash.Equals(previousVersionEcHash);
                }
                return result;
            }
            catch (Exception)
            {
                // Failed lookups, a null response, a bad index or a failed key derivation all end
                // here as false.
                return false;
            }
        }

        /// <summary>
        /// Obtains the last backup report for a given virtual machine
        /// </summary>
        /// <param name="sessionToken">Session token</param>
        /// <param name="lannotoVirtualMachineRef">Lannoto virtual machine reference</param>
        /// <param name="filter">Result type</param>
        /// <param name="itemsToRetrieve">Number of items to retrieve</param>
        /// <param name="dateTimeFrom">Date time from</param>
        /// <param name="dateTimeTo">Date time to</param>
        /// <returns>Rest response dto</returns>
        [Lannoto.Services.Agent.Worker.Attributes.JsonWebToken(logAsVmbClient: true)]
        [Route("reports/backup/{sessionToken}/{lannotoVirtualMachineRef}/{filter?}/{itemsToRetrieve?}/{dateTimeFrom?}/{dateTimeTo?}")]
        [HttpGet]
        public OperationBackupDetailsResponse GetLastBackupDetails(string sessionToken, string lannotoVirtualMachineRef, short filter = 0, int itemsToRetrieve = 1, string dateTimeFrom = null, string dateTimeTo = null)
        {
            // Passes the Backup operation type, so the shared report builder queries backup jobs
            // only.
            return GetBackupReport(sessionToken, lannotoVirtualMachineRef, filter, itemsToRetrieve, dateTimeFrom, dateTimeTo, Vmb.SharedContracts.Data.Jobs.JobOperationType.Backup);
        }

        /// <summary>
        /// Obtains the last offsite report for a given virtual machine
        /// </summary>
        /// <param name="sessionToken">Session token</param>
        /// <param name="lannotoVirtualMachineRef">Lannoto virtual machine reference</param>
        /// <param name="filter">Result type</param>
        /// <param name="itemsToRetrieve">Number of items to retrieve</param>
        /// <param name="dateTimeFrom">Date time from</param>
        /// <param name="dateTimeTo">Date time to</param>
        /// <returns>Rest response dto</returns>
        [Lannoto.Services.Agent.Worker.Attributes.JsonWebToken(logAsVmbClient: true)]
        [Route("reports/offsitecopy/{sessionToken}/{lannotoVirtualMachineRef}/{filter?}/{itemsToRetrieve?}/{dateTimeFrom?}/{dateTimeTo?}")]
        [HttpGet]
        public OperationBackupDetailsResponse GetLastOffsiteDetails(string sessionToken, string lannotoVirtualMachineRef, short filter = 0, int itemsToRetrieve = 1, string dateTimeFrom = null, string dateTimeTo = null)
        {
            // Uses the same report builder and response type as backups, with the OffsiteCopy
            // operation type.
            return GetBackupReport(sessionToken, lannotoVirtualMachineRef, filter, itemsToRetrieve, dateTimeFrom, dateTimeTo, Vmb.SharedContracts.Data.Jobs.JobOperationType.OffsiteCopy);
        }

        /// <summary>
        /// Obtains the last restore report for a given virtual machine
        /// </summary>
        /// <param name="sessionToken">Session token</param>
        /// <param name="lannotoVirtualMachineRef">Lannoto virtual machine reference</param>
        /// <param name="filter">Result type</param>
        /// <param name="itemsToRetrieve">Number of items to retrieve</param>
        /// <param name="dateTimeFrom">Date time from</param>
        /// <param name="dateTimeTo">Date time to</param>
        /// <returns>Rest response dto</returns>
        [Lannoto.Services.Agent.Worker.Attributes.JsonWebToken(logAsVmbClient: true)]
        [Route("reports/restore/{sessionToken}/{lannotoVirtualMachineRef}/{filter?}/{itemsToRetrieve?}/{dateTimeFrom?}/{dateTimeTo?}")]
        [HttpGet]
        public OperationRestoreDetailsResponse GetLastRestoreDetails(string sessionToken, string lannotoVirtualMachineRef, short filter = 0, int itemsToRetrieve = 1, string dateTimeFrom = null, string dateTimeTo = null)
        {
            // Passes the Restore operation type to the restore report builder.
            return GetRestoreReport(sessionToken, lannotoVirtualMachineRef, filter, itemsToRetrieve, dateTimeFrom, dateTimeTo, Vmb.SharedContracts.Data.Jobs.JobOperationType.Restore);
        }

        /// <summary>
        /// Obtains the last offsite restore report for a given virtual machine
        /// </summary>
        /// <param name="sessionToken">Session token</param>
        /// <param name="lannotoVirtualMachineRef">Lannoto virtual machine reference</param>
        /// <param name="filter">Result type</param>
        /// <param name="itemsToRetrieve">Number of items to retrieve</param>
        /// <param name="dateTimeFrom">Date time from</param>
        /// <param name="dateTimeTo">Date time to</param>
        /// <returns>Rest response dto</returns>
        [Lannoto.Services.Agent.Worker.Attributes.JsonWebToken(logAsVmbClient: true)]
        [Route("reports/obs-restore/{sessionToken}/{lannotoVirtualMachineRef}/{filter?}/{itemsToRetrieve?}/{dateTimeFrom?}/{dateTimeTo?}")]
        [HttpGet]
        public OperationRestoreDetailsResponse GetLastObsRestoreDetails(string sessionToken, string lannotoVirtualMachineRef, short filter = 0, int itemsToRetrieve = 1, string dateTimeFrom = null, string dateTimeTo = null)
        {
            // Passes the OffsiteRestore operation type to the same restore report builder.
            return GetRestoreReport(sessionToken, lannotoVirtualMachineRef, filter, itemsToRetrieve, dateTimeFrom, dateTimeTo, Vmb.SharedContracts.Data.Jobs.JobOperationType.OffsiteRestore);
        }

        /// <summary>
        /// Obtains the last history report for a given virtual machine
        /// </summary>
        /// <param name="sessionToken">Session token</param>
        /// <param name="virtualMachineRef">Lannoto virtual machine reference</param>
        /// <param name="itemsToRetrieve">Number of items to retrieve</param>
        /// <param name="dateTimeFrom">Date time from</param>
        /// <param name="dateTimeTo">Date time to</param>
        /// <returns>Rest response dto</returns>
        [Lannoto.Services.Agent.Worker.Attributes.JsonWebToken(logAsVmbClient: true)]
        [Route("reports/history/{sessionToken}/{virtualMachineRef}/{itemsToRetrieve?}/{dateTimeFrom?}/{dateTimeTo?}")]
        [HttpGet]
        public OperationHistoryDetailsResponse GetHistoryDetails(string sessionToken, string virtualMachineRef, int itemsToRetrieve = 1, string dateTimeFrom = null, string dateTimeTo = null)
        {
            // The history report takes no result filter, only a count and an optional time range.
            return GetHistoryReport(sessionToken, virtualMachineRef, itemsToRetrieve, dateTimeFrom, dateTimeTo);
        }

        /// <summary>
        /// Obtains a backup report for a given virtual machine
        /// </summary>
        /// <param name="sessionToken">Session token</param>
        /// <param name="lannotoVirtualMachineRef">Lannoto virtual machine reference</param>
        /// <param name="filterInteger">Result type</param>
        /// <param name="topItemsCountInteger">Number of items to retrieve</param>
        /// <param name="dateTimeFrom">Date time from</param>
        /// <param name="dateTimeTo">Date time to</param>
        /// <param name="jobOperationType">Job operation type</param>
        /// <returns>Rest response dto</returns>
        private OperationBackupDetailsResponse GetBackupReport(string sessionToken, string lannotoVirtualMachineRef, short filterInteger,
            int topItemsCountInteger, string dateTimeFrom, string dateTimeTo, JobOperationType jobOperationType)
        {
            // Failures are returned in this response; exceptions are not passed on to the caller.
            OperationBackupDetailsResponse response = new OperationBackupDetailsResponse();
            try
            {
                ServiceReturn serviceResult = null;
                DateTime? initialDateTime = null;
                DateTime? finalDateTime = null;
                Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine vm = null;
                if (!string.IsNullOrEmpty(dateTimeFrom))
                {
                    // The bounds must match yyyy-MM-dd-HH-mm-ss exactly, or ParseExact throws
                    // FormatException, which is mapped to ALTERR_REST_056. A missing bound stays
                    // null, leaving that side of the range open.
                    initialDateTime = DateTime.ParseExact(dateTimeFrom, "yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture);
                }
                if (!string.IsNullOrEmpty(dateTimeTo))
                {
                    finalDateTime = DateTime.ParseExact(dateTimeTo, "yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture);
                }
                bool isFailStep = false;
                List<OperationBackupDetails> backupReportsList = new List<OperationBackupDetails>();
                ArchivedJobQueryParameters archivedJobQueryParameters = new ArchivedJobQueryParameters();
                // backupReports refers to the same list as backupReportsList.
                var backupReports = backupReportsList;

                List<Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine> virtualMachines;
                serviceResult = agentService.ConfigGetVirtualMachine(sessionToken, new List<string>() { lannotoVirtualMachineRef }, out virtualMachines);
                // Any() is called on the out list, so a null list throws and ends in
                // ALTERR_REST_056; a failed or empty lookup leaves vm null and leads to
                // ALTERR_REST_095.
                if (serviceResult.ReturnResult == ServiceReturnResult.Success && virtualMachines.Any())
                {
                    vm = virtualMachines.First();
                    // The history query is narrowed to this VM by its host id and system id.
                    archivedJobQueryParameters.HostVmIdentifiers = new List<Lannoto.Vmb.SharedContracts.Data.Config.HostVmIdentifier>()
                    {
                        new Lannoto.Vmb.SharedContracts.Data.Config.HostVmIdentifier()
                        {
                            HostId = vm.HostId,
                            VirtualMachineSystemId = vm.VirtualMachineSystemId
                        }
                    };
                    // The mapper converts the shared-contracts operation type into the contracts
                    // type that the query parameters use.
                    archivedJobQueryParameters.JobType = new Lannoto.Contracts.Data.Jobs.JobType()
                    {
                        OperationType = Lannoto.Services.Agent.Worker.Mappers.JobOperationTypeMapper.ToContract(jobOperationType)
                    };
                    // Filter 1 returns only successes and 2 only failures; 0 and any other value
                    // leave ResultTypes unset, so no result filter is applied.
                    switch (filterInteger)
                    {
                        case 1:
                            archivedJobQueryParameters.ResultTypes = new List<BaseResult>()
                            {
                                BaseResult.Success
                            };
                            break;
                        case 2:
                            archivedJobQueryParameters.ResultTypes = new List<BaseResult>()
                            {
                                BaseResult.Fail
                            };
                            break;
                        default:
                            break;
                    }
                }

                if (vm != null)
                {
                    string queryId;
                    // The query id returned here is needed for paging and must later be passed to
                    // EndJobHistoryQuery.
                    serviceResult = agentService.BeginJobHistoryQuery(sessionToken, out queryId, initialDateTime, finalDateTime, archivedJobQueryParameters);
                    if (serviceResult.ReturnResult == ServiceReturnResult.Success)
                    {
                        bool hasNextEntry;
                        do
                        {
                            List<Lannoto.Contracts.Data.Jobs.ArchivedJob> archivedJobs;
                            // The requested count is used as the page size. Paging goes on while
                            // more entries exist and fewer than that count have been gathered. A
                            // page is added whole, so the list can grow past the count, and with a
                            // count of 0 or less the loop stops after the first page.
                            serviceResult = agentService.GetNextJobHistoryEntries(sessionToken, queryId, out archivedJobs, out hasNextEntry, topItemsCountInteger);
                            if (serviceResult.ReturnResult != ServiceReturnResult.Success)
                            {
                                // The query is ended before the early return so it is not left
                                // open.
                                agentService.EndJobHistoryQuery(sessionToken, queryId);
                                ResponseMapper.MapFail(response, "ALTERR_REST_055", serviceResult.ReturnResult);
                                return response;
                            }
                            foreach (Lannoto.Contracts.Data.Jobs.ArchivedJob archivedJob in archivedJobs)
                            {
                                // Each archived job is mapped to a report entry that includes the
                                // branded product name.
                                backupReports.Add(JobMapper.MapBackup(archivedJob, productBrandManager.ProductName));
                            }
                        }
                        while (hasNextEntry && backupReports.Count < topItemsCountInteger);

                        // If ending the query fails, the request fails with ALTERR_REST_055 even
                        // when reports were gathered.
                        serviceResult = agentService.EndJobHistoryQuery(sessionToken, queryId);
                        if (serviceResult.ReturnResult != ServiceReturnResult.Success)
                        {
                            isFailStep = true;
                        }
                    }
                    else
                    {
                        isFailStep = true;
                    }
                }
                // A missing VM is reported with code 095 and the status from the last lookup.
                if (vm == null)
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_095", serviceResult.ReturnResult);
                    return response;
                }
                // A failed query start or query end is reported with code 055.
                if (isFailStep)
                {
                    ResponseMapper.MapFail(response, "ALTERR_REST_055", serviceResult.ReturnResult);
                    return response;
                }

                // ToList copies the gathered entries into a new list, which becomes the response
                // payload.
                backupReportsList = backupReports.ToList();
                response.BackupReports = backupReportsList;
                ResponseMapper.MapSuccess(response);
                return response;
            }
            catch (AuthenticationException authEx)
            {
                // Authentication failures get code 079 here rather than the 078 used by the job
                // methods.
                Tracer.Error("Call failed", authEx, this, "GetBackupReport");
                ResponseMapper.MapFail(response, "ALTERR_REST_079", authEx);
                return response;
            }
            catch (Exception ex)
            {
                // Date parse errors, a null VM list and other exceptions are mapped to
                // ALTERR_REST_056.
                Tracer.Error("Call failed", ex, this, "GetBackupReport");
                ResponseMapper.MapFail(response, "ALTERR_REST_056", ex);
                return response;
            }
        }
    }
}
