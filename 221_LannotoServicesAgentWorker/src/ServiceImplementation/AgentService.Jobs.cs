/*
 * Accepts backup-agent jobs, aborts running jobs, starts manual backup-location optimization, and
 * manages license keys for the agent service. AddJob and AddJobList both go through AddJobs.
 * AddJobs first groups qualifying Hyper-V backups and registers that group with the snapshot
 * queue. It then works out which backup agent should run each job and forwards the job through the
 * proxy helper. GetHostForId and GetCompatibleHost share a host cache that lives for one AddJobs
 * call. The licensing methods read license rows from the configuration store, can verify them
 * through the licensing provider, and persist generated trial keys.
 */
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Activity.Cache;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Interfaces.Scheduler;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.VSS;
using Lannoto.Contracts.Mappers.Service;
using Lannoto.PortalModels.SubscriptionApi;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.BackupAgent.Interface;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace Lannoto.Services.Agent.Worker.ServiceImplementation {
    public partial class AgentService : IAgentService, IAgentConnectivity, IAgentConfiguration, IAgentInstallers, IAgentCharts, IAgentCallbacks, IAgentLicensing, IAgentVirtualMachineSummary, IAgentHostEnvironment, IAgentErrorHistory, IAgentErrorReport, IAgentHistory, IAgentDriveManagement, IAgentExchangeItemLevelRestore, IAgentReports, IAgentInstantBoot, IAgentNotifications, IAgentMspLink, IAgentJobManagement, IAgentItemLevelRestore, IAgentFileSystem, IAgentActivity, IAgentRestoreOperations, IAgentMaintenance, IAgentCentralMonitoringConsole, IAgentDataVerification, IAgentReplication, IAgentProxySettings, IAgentProfileMigration
    {
        #region Misc
        #region Jobs
        /// <summary>
        /// Tries every job in the list even after one fails. The returned result is an aggregate:
        /// Error if any job could not be routed, got no response, or got a non-Success response,
        /// and otherwise Success. Per-job outcomes are not reported. An exception outside the
        /// per-job grouping block stops the remaining jobs and returns Error.
        /// </summary>
        private ServiceReturn AddJobs(List<Job> jobs)
        {
            // Starts true and is only ever cleared, so a single failed job turns the whole call
            // into Error.
            bool success = true;
            try
            {
                MethodBase method = MethodBase.GetCurrentMethod();
                // Host cache keyed by host ID, filled lazily by GetHostForId and
                // GetCompatibleHost, so several jobs on the same host read the configuration only
                // once per call.
                Dictionary<string, HostBase> hosts = new Dictionary<string, HostBase>();


                // One group ID per call; every job receives it at dispatch even when no group was
                // registered with the snapshot queue.
                string groupId = Guid.NewGuid().ToString();
                List<GroupItemIdentifier> groupItems = new List<GroupItemIdentifier>();

                // One configuration unit of work serves the whole grouping pass; host OS lookups
                // happen only for jobs that pass the filter.
                using (IConfigUow configUow = configProvider.GetConfigUow(true))
                {
                    foreach (Job job in jobs)
                    {
                        // A job qualifies for grouping only if it is a non-CDP Hyper-V backup not
                        // already grouped. Duplicates are detected by cluster ID plus VM system
                        // ID, compared case-insensitively. For example, two backup jobs for the
                        // same VM in the same cluster yield one group item. An exception for one
                        // job only logs a warning and leaves that job ungrouped; it is still
                        // dispatched later.
                        try
                        {
                            //Filter out restores and non VSS jobs
                            if (job.TriggerType != TriggerType.Cdp &&
                                job.JobType.OperationType == JobOperationType.Backup &&
                                job.HostType == HostType.HyperV &&
                                !groupItems.Any(x => x.ClusterHostVmIdentifier.ClusterId.Equals(job.ClusterId, StringComparison.OrdinalIgnoreCase) && x.ClusterHostVmIdentifier.VirtualMachineSystemId.Equals(job.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase)))
                            {
                                HostOperatingSystemType hostOperatingSystem = configUow.Hosts.GetHostOperatingSystemType(job.HostId);
                                // Relies on the enum ordering of HostOperatingSystemType: only
                                // values from WindowsServer2012R2 through WindowsServer2016
                                // inclusive are grouped, and hosts outside that range are not
                                // batched.
                                if (hostOperatingSystem >= HostOperatingSystemType.WindowsServer2012R2 &&
                                    hostOperatingSystem <= HostOperatingSystemType.WindowsServer2016)
                                {
                                    ClusterHostVmIdentifier identifier = new ClusterHostVmIdentifier()
                                    {
                                        ClusterId = job.ClusterId,
                                        HostId = job.HostId,
                                        VirtualMachineSystemId = job.VirtualMachineSystemId
                                    };
                                    groupItems.Add(new GroupItemIdentifier()
                                    {
                                        ClusterHostVmIdentifier = identifier,
                                        HostOperatingSystemType = hostOperatingSystem
                                    });
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            logProvider.TraceWarning(this, method, $"Could not process group for Job ID: {job.ID}", ex);
                        }
                    }
                }               

                // A failure to register the group is logged and does not stop dispatch; the jobs
                // then run without batching.
                try
                {
                    // The queue is not called when no job qualified.
                    if (groupItems.Any())
                    {
                        snapshotQueue.AddGroup(groupId, groupItems);
                    }
                }
                catch (Exception ex)
                {
                    logProvider.TraceWarning(this, method, $"Could not Add Job Group ID: {groupId}. There will be no batching for this request", ex);
                }

                foreach (Job job in jobs)
                {
                    job.GroupId = groupId;
                    // Remains null if the proxy callback never runs, which the check after
                    // dispatch treats as a failure.
                    ServiceReturn proxyResponse = null;

                    IServiceConnectionDetails backupAgentConnectionDetails = null;
                    bool isDiskMountRestore = false;

                    // Only a MountRestore whose parameters are DiskRestoreParameters with
                    // MountDrive set counts as a disk mount; any other parameter type gives false
                    // through the null-conditional.
                    if (job.JobType.OperationType == JobOperationType.MountRestore)
                    {
                        isDiskMountRestore = (job.OperationParameters as DiskRestoreParameters)?.MountDrive ?? false;
                    }

                    // Routing is checked in this order: optimize-offsite with no target agent,
                    // then an explicit target agent, then a disk mount restore, then a lookup
                    // through the host.
                    if (string.IsNullOrWhiteSpace(job.TargetBackupAgent) && job.JobType.OperationType == JobOperationType.OptimizeOffsite)
                    {
                        // Both casts expect optimization parameters holding a LocalBackupLocation.
                        // Any other type throws into the outer catch, which ends the loop for the
                        // remaining jobs.
                        BackupLocationOptimizationParameters operationParameters = (BackupLocationOptimizationParameters)job.OperationParameters;
                        // The connection comes from the backup location itself, while the recorded
                        // TargetBackupAgent is resolved separately below.
                        backupAgentConnectionDetails = connectionManager.GetConnectionByBackupLocation(operationParameters.BackupLocation);

                        LocalBackupLocation localBackupLocation = (LocalBackupLocation)operationParameters.BackupLocation;
                        // With no connected host, the job is assigned to the local host's backup
                        // agent; otherwise it goes to the agent that manages the connected host.
                        if (string.IsNullOrEmpty(localBackupLocation.ConnectedToHost?.ID))
                        {
                            using (IConfigUow configUow = configProvider.GetConfigUow(true))
                            {
                                job.TargetBackupAgent = configUow.BackupAgents.Get().FirstOrDefault(f => f.IsLocalHost()).Id;
                            }
                        }
                        else
                        {
                            job.TargetBackupAgent = localBackupLocation.ConnectedToHost.ManagedByBackupAgentId;
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(job.TargetBackupAgent))
                    {
                        // An explicitly set target agent is kept as is and only its connection is
                        // resolved.
                        backupAgentConnectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(job.TargetBackupAgent);
                    }
                    else if (job.JobType.OperationType == JobOperationType.MountRestore && isDiskMountRestore)
                    {
                        DiskRestoreParameters operationParamaters = job.OperationParameters as DiskRestoreParameters;
                        string hostId = job.HostId;

                        // Tries the job's own host first, then falls back to a host of the same
                        // type with a compatible OS.
                        HostBase host = GetHostForId(hosts, hostId) ?? GetCompatibleHost(hosts, job);

                        // A remote Hyper-V host cannot mount disks, so the local backup agent runs
                        // the job while RestoreToHost still names the remote host.
                        if (!host.IsLocalHost() && host.HostType == HostType.HyperV)
                        {
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Disk Mount Restore is not available for remote hosts");
                            Lannoto.Contracts.Data.Config.BackupAgent backupAgent = null;
                            using (IConfigUow config = configProvider.GetConfigUow(true))
                            {
                                backupAgent = config.BackupAgents.Get().FirstOrDefault(x => x.IsLocalHost());
                            }
                            // Without a local backup agent this job is skipped and the call as a
                            // whole reports Error.
                            if (backupAgent == null)
                            {
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Localhost backupagent not found");
                                success = false;
                                continue;
                            }

                            operationParamaters.RestoreToHost = host;
                            job.TargetBackupAgent = backupAgent.Id;
                            backupAgentConnectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(backupAgent.Id);
                        }
                        else
                        {
                            // Local hosts and non-Hyper-V hosts are handled by the agent that
                            // manages the selected host.
                            operationParamaters.RestoreToHost = host;
                            job.TargetBackupAgent = host.ManagedByBackupAgentId;
                            backupAgentConnectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
                        }
                    }
                    else
                    {
                        string hostId = string.Empty;
                        // Restore-type operations are routed to the agent of the restore target
                        // host. This step casts the parameters to RestoreParameters.
                        if (job.JobType.OperationType == JobOperationType.Restore ||
                            job.JobType.OperationType == JobOperationType.ImportToProvider ||
                            job.JobType.OperationType == JobOperationType.MountRestore)
                        {
                            hostId = ((RestoreParameters)job.OperationParameters).RestoreToHost.ID;
                        }

                        // Falls back to the job's own host when the operation is not a restore or
                        // the restore target has no ID.
                        if (string.IsNullOrWhiteSpace(hostId))
                        {
                            hostId = job.HostId;
                        }

                        HostBase host = GetHostForId(hosts, hostId);
                        // An unknown host, which is also cached as null, skips the job and marks
                        // the call failed.
                        if (host == null)
                        {
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Host not found for job " + job.ID);
                            success = false;
                            continue;
                        }
                        job.TargetBackupAgent = host.ManagedByBackupAgentId;
                        backupAgentConnectionDetails = connectionManager.GetConnectionByManagedByBackupAgentId(host.ManagedByBackupAgentId);
                    }

                    // The callback receives the proxy for the chosen agent; its response is
                    // captured in the enclosing variable.
                    this.backupAgentProxyHelper.OpenConnection(backupAgentConnectionDetails, proxy =>
                    {
                        proxyResponse = proxy.AddJob(job);
                    });

                    if (proxyResponse == null || proxyResponse.ReturnResult != ServiceReturnResult.Success)
                    {
                        success = false;
                    }
                }

                // A failed single-job call returns Error here; larger lists fall through to the
                // same mapping at the end.
                if (!success && jobs.Count == 1)
                {
                    return Response.Map(ServiceReturnResult.Error);
                }
            }
            catch (Exception ex)
            {
                // Logs the exception with a type and method label and reports Error for the whole
                // call.
                success = false;

                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
            }

            return Response.Map(success ? ServiceReturnResult.Success : ServiceReturnResult.Error);
        }

        /// <summary>
        /// Loads every host of the job's host type and caches each one visited. It picks a host
        /// whose OS is at least the job's OS. An exact OS match stops the search at once; otherwise
        /// the last qualifying host in enumeration order wins. For example, with hosts ordered
        /// [newer A, newer B] the result is B, and with [newer A, exact C] it is C. It returns null
        /// when no host qualifies.
        /// </summary>
        private HostBase GetCompatibleHost(Dictionary<string, HostBase> hosts, Job job)
        {
            HostBase host = null;
            using (IConfigUow configUow = configProvider.GetConfigUow(true))
            {
                IEnumerable<HostBase> suitableHosts = configUow.Hosts.GetHostDetailsOnly(job.HostType);
                foreach (HostBase potentialHost in suitableHosts)
                {
                    if (!hosts.ContainsKey(potentialHost.ID))
                    {
                        hosts.Add(potentialHost.ID, potentialHost);
                    }

                    // The comparison depends on the numeric ordering of the OS enum.
                    if (potentialHost.HostOperatingSystemType >= job.HostOperatingSystem)
                    {
                        host = potentialHost;

                        if (potentialHost.HostOperatingSystemType == job.HostOperatingSystem)
                        {
                            break;
                        }
                    }
                }
            }
            return host;
        }

        /// <summary>
        /// Reads a host from the cache or loads it from configuration. A null result is cached too,
        /// so a missing host is looked up only once per AddJobs call.
        /// </summary>
        private HostBase GetHostForId(Dictionary<string, HostBase> hosts, string hostId)
        {
            HostBase host = null;
            if (!hosts.ContainsKey(hostId))
            {
                using (IConfigUow configUow = configProvider.GetConfigUow(true))
                {
                    host = configUow.Hosts.GetHostDetailsOnly(hostId, false);
                    hosts.Add(hostId, host);
                }
            }
            else
            {
                host = hosts[hostId];
            }
            return host;
        }

        /// <summary>
        /// Wraps a single job as a one-item list. Exceptions that escape AddJobs are mapped to
        /// ALTERR_AGENTSERVICE_145.
        /// </summary>
        public ServiceReturn AddJob(Job job)
        {
            try
            {
                return this.AddJobs(new List<Job>() { job });
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_145", ex));
            }
        }

        /// <summary>
        /// Same wrapper for a list; the result is the aggregate outcome from AddJobs, not one
        /// result per job.
        /// </summary>
        public ServiceReturn AddJobList(List<Job> jobs)
        {
            try
            {
                return this.AddJobs(jobs);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_145", ex));
            }
        }

        /// <summary>
        /// Finds the job's activity state to decide which backup agent to contact, then asks that
        /// agent to abort. A missing state or job, a null response, a non-Success response, or any
        /// exception all map to ALTERR_AGENTSERVICE_149.
        /// </summary>
        public ServiceReturn AbortJob(string jobId)
        {
            try
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Received user abort");

                ProgressContainer activityProgress = null;
                // The unit of work is disposed before its context, and only the progress object is
                // kept past both.
                using (Shell<IContext<IActivityStateUow>> context = activityStateDatabase.DbContext)
                {
                    using (IActivityStateUow activityUow = context.Object.CreateUnitOfWork(false))
                    {
                        activityProgress = activityUow.ActivityState.Get(jobId);
                    }
                }

                if (activityProgress?.Job == null)
                {
                    return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_149"));
                }

                // Prefers the agent recorded as running the job; when none is recorded, the
                // connection is resolved through the job's host ID.
                IServiceConnectionDetails backupAgentConnectionDetails =
                            string.IsNullOrEmpty(activityProgress.Job.RunningOnBackupAgentId) ?
                            connectionManager.GetConnectionByHostId(activityProgress.Job.HostId) :
                            connectionManager.GetConnectionByManagedByBackupAgentId(activityProgress.Job.RunningOnBackupAgentId);

                ServiceReturn proxyResponse = null;

                backupAgentProxyHelper.OpenConnection(backupAgentConnectionDetails, proxy =>
                {
                    proxyResponse = proxy.AbortJob(jobId);
                });

                if (proxyResponse == null || proxyResponse.ReturnResult != ServiceReturnResult.Success)
                {
                    return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_149"));
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_149", ex));
            }
        }
        #endregion
        #region RDF
        /// <summary>
        /// Builds a manual OptimizeOffsite job for one backup location and hands it to the
        /// maintenance scheduler. A false return from the scheduler maps to
        /// ALTERR_AGENTSERVICE_557, as does any exception, including a missing location or missing
        /// local agent.
        /// </summary>
        public ServiceReturn StartRdfShrink(string backupLocationId)
        {
            try
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Received data verification trigger: " + backupLocationId);

                BackupLocation backupLocation;
                string targetBackupAgent;
                BackupLocationPool backupLocationPool;
                JobType jobType;
                Job job;

                using (IConfigUow configUow = configProvider.GetConfigUow(true))
                {
                    backupLocation = configUow.BackupLocations.Get(backupLocationId);
                    backupLocationPool = configUow.BackupLocationPools.Get(backupLocation.BackupLocationPoolId);
                    // First throws when no local backup agent exists; the catch turns that into
                    // error 557. The local agent is the default target.
                    targetBackupAgent = configUow.BackupAgents.Get().First(f => f.IsLocalHost()).Id;
                }

                // A local location attached to a host is handled by that host's managing agent
                // instead.
                if (backupLocation.LocationType == LocationType.Local)
                {
                    LocalBackupLocation localBackupLocation = (LocalBackupLocation)backupLocation;
                    if (!string.IsNullOrEmpty(localBackupLocation.ConnectedToHost?.ID))
                    {
                        targetBackupAgent = localBackupLocation.ConnectedToHost.ManagedByBackupAgentId;
                    }
                }

                jobType = new JobType()
                {
                    OperationType = JobOperationType.OptimizeOffsite,
                    SubOperationType = JobSubOperationType.Undefined
                };

                // Each call creates a new job with a fresh GUID, so repeated calls are separate
                // jobs.
                job = new Job()
                {
                    ID = Guid.NewGuid().ToString(),
                    JobType = jobType,
                    TriggerType = TriggerType.Manual,
                    OperationParameters = new BackupLocationOptimizationParameters()
                    {
                        BackupLocation = backupLocation,
                        RootFolderName = "VMB9"
                    },
                    PreloadedConfig = new BackupLocationOptimizationPreloadedConfig()
                    {
                        BackupLocationPool = backupLocationPool,
                        StoreServiceDetails = providerFactory.StoreServiceProvider.GetStoreServiceDetails()
                    },
                    TargetBackupAgent = targetBackupAgent
                };

                if (maintenanceScheduler.StartManualRdfShrink(job))
                {
                    return Response.Map(ServiceReturnResult.Success);
                }
                else
                {
                    return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_557"));
                }
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_557", ex));
            }
        }
        #endregion
        #endregion

        #region Licensing
        /// <summary>
        /// Refuses hosts that already have a license key by throwing inside the try, which returns
        /// ALTERR_AGENTSERVICE_152. It generates a key, stores it, links it to the host's virtual
        /// machines and to the host, then saves once. If the save fails after generation,
        /// licenseDetails still holds the generated key while the result is Error.
        /// </summary>
        public ServiceReturn GenerateAndAssignTrialKey(HostBase host, out LicenseDetails licenseDetails)
        {
            licenseDetails = null;
            try
            {
                if (!string.IsNullOrEmpty(host.LicenseKeyId))
                {
                    throw new Exception("ALTERR_STUB_HostAlreadyHasALicenseKeyLinkCannotGenerateTrialKey");
                }

                // Only an explicit true uses the Azure Stack HCI expiry overload; false and null
                // both take the default overload.
                if(host.IsAzureStackHci.HasValue)
                {
                    if(host.IsAzureStackHci.Value)
                    {
                        providerFactory.LicensingProvider.GenerateTrialKey(azureStackHciTrialExpriesIn, out licenseDetails);
                    }
                    else
                    {
                        providerFactory.LicensingProvider.GenerateTrialKey(out licenseDetails);
                    }
                }
                else
                {
                    providerFactory.LicensingProvider.GenerateTrialKey(out licenseDetails);
                }



                using (IConfigUow configUow = providerFactory.Config.GetConfigUow(false))
                {
                    // The null-to-false rule is applied again when the license row is created.
                    configUow.Licenses.Create(licenseDetails, host.IsAzureStackHci.HasValue ? host.IsAzureStackHci.Value : false);
                    configUow.VirtualMachines.UpdateLicenseKeyIdByHostId(host.ID, licenseDetails.LicenseKey);
                    configUow.Hosts.SetLicense(host.ID, licenseDetails.LicenseKey);
                    // All three writes are committed by this single SaveChanges call.
                    configUow.SaveChanges();
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_152", ex));
            }
        }

        /// <summary>
        /// Collects license details for each host returned for HostType.Unknown. The ServiceReturn
        /// of each per-host call is ignored. A failed lookup therefore shows up as null details
        /// with the reason None, because those out values are set before any failure.
        /// </summary>
        public List<(HostBase host, CannotUseLicenseKeyReason failureReason, LicenseDetails licenseDetails)> GetLicenseDetailsForHosts(bool verifyKey)
        {
            IEnumerable<HostBase> hosts;
            using (IConfigUow configUow = providerFactory.Config.GetConfigUow(true))
            {
                hosts = configUow.Hosts.GetHostDetailsOnly(HostType.Unknown);
            }

            List<(HostBase host, CannotUseLicenseKeyReason failureReason, LicenseDetails licenseDetails)> results = new List<(HostBase host, CannotUseLicenseKeyReason failureReason, LicenseDetails licenseDetails)>();

            foreach (HostBase host in hosts)
            {
                GetLicenseDetailsForHost(host.ID, verifyKey, out LicenseDetails licenseDetails, out CannotUseLicenseKeyReason failureReason);
                results.Add((host, failureReason, licenseDetails));
            }

            return results;
        }

        /// <summary>
        /// Verifies each stored license with a non-None edition when verifyKey is set and adds the
        /// verified result. A license whose verification throws is silently left out. Null entries,
        /// None editions, and every license when verifyKey is false are added unchanged.
        /// Verification failure reasons are not returned.
        /// </summary>
        public ServiceReturn<List<LicenseDetails>> GetLicenseDetailsForAllHost(bool verifyKey)
        {
            List<LicenseDetails> result = new List<LicenseDetails>();
            LicenseDetails licenseResult = default;
            CannotUseLicenseKeyReason failureReason = default;
            try
            {
                IEnumerable<LicenseDetails> licenseDetails;
                using (IConfigUow configUow = providerFactory.Config.GetConfigUow(true))
                {
                    licenseDetails = configUow.Licenses.Get();
                }
                foreach (LicenseDetails license in licenseDetails)
                {
                    if (license != null && license.Edition != LicenseKeyEdition.None && verifyKey)
                    {
                        try
                        {
                            providerFactory.LicensingProvider.VerifyLicenseKey(
                                license.SignedLicenseKey,
                                license.Deactivated,
                                license.DeactivationDate,
                                out licenseResult,
                                out failureReason);

                            result.Add(licenseResult);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    else
                    {
                        result.Add(license);
                    }
                }
                return Response.MapSuccess(result);
            }
            catch (Exception ex)
            {
                return Response.Map<List<LicenseDetails>>(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_156", ex));
            }
        }

        /// <summary>
        /// Returns Success even when the host has no license, leaving licenseDetails null. An empty
        /// host ID throws inside the try and maps to ALTERR_AGENTSERVICE_156.
        /// </summary>
        public ServiceReturn GetLicenseDetailsForHost(string hostId, bool verifyKey, out LicenseDetails licenseDetails, out CannotUseLicenseKeyReason failureReason)
        {
            licenseDetails = null;
            failureReason = CannotUseLicenseKeyReason.None;
            LicenseDetails newLicenseDetails = default;

            try
            {
                if (string.IsNullOrEmpty(hostId))
                {
                    throw new Exception("ALTERR_STUB");
                }

                using (IConfigUow configUow = providerFactory.Config.GetConfigUow(true))
                {
                    licenseDetails = configUow.Licenses.GetByHostId(hostId);
                }
                // Verification replaces the stored details with the verifier's output and sets
                // failureReason from it. If verification throws, the details become null while the
                // call still reports Success.
                if (licenseDetails != null && licenseDetails.Edition != LicenseKeyEdition.None && verifyKey)
                {
                    try
                    {
                        providerFactory.LicensingProvider.VerifyLicenseKey(
                            licenseDetails.SignedLicenseKey,
                            licenseDetails.Deactivated,
                            licenseDetails.DeactivationDate,
                            out newLicenseDetails,
                            out failureReason);
                        licenseDetails = newLicenseDetails;
                    }
                    catch (Exception)
                    {
                        licenseDetails = null;
                    }
                }

                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_156", ex));
            }
        }


        #endregion
    }
}
