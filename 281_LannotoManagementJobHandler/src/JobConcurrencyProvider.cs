using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Interfaces.Cache;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;

namespace Lannoto.Management.Job.Handler
{
    /// <summary>
    /// Calculates private concurrency identifiers and max concurrency limits
    /// </summary>
    public class JobConcurrencyProvider : IJobConcurrencyProvider
    {
        readonly ILogProvider logProvider;

        /// <summary>
        /// Default cap on active VMware jobs across all hosts. It can only be raised or lowered to
        /// a positive value through SetMaxVmwareConcurrency.
        /// </summary>
        int maxVmwareConcurrencyLimit = 5;

        #region Constructors

        /// <summary>
        /// Default Constructor
        /// </summary>
        /// <param name="logProvider">Log Provider</param>
        public JobConcurrencyProvider(ILogProvider logProvider = null)
        {
            // Without a logger, a blank one is used so that the trace calls never need null
            // checks.
            this.logProvider = logProvider ?? new BlankLogProvider();
        }
        #endregion

        /// <summary>
        /// Executes critical backup or dr jobs in their given scope. Non-critical jobs may be concurrent for the same machine.
        /// </summary>
        /// <param name="job">Job</param>
        /// <returns>A unique identifier for the critical job or machine id for non-critical jobs</returns>
        public string GetConcurrencyIdentifier(Vmb.SharedContracts.Data.Jobs.Job job)
        {
            string concurrencyIdentifier;
            // Jobs that share an identifier run one after another. Backup and offsite jobs are
            // keyed per machine, so a backup and an offsite copy of the same machine can still run
            // in parallel.
            switch (job.JobType.OperationType)
            {
                case JobOperationType.Backup:
                    concurrencyIdentifier = job.VirtualMachineSystemId + "-BACKUP";
                    break;
                case JobOperationType.Offsite:
                    concurrencyIdentifier = job.VirtualMachineSystemId + "-OFFSITE";
                    break;
                case JobOperationType.ConfigSync:
                    // Every config sync shares one fixed key, so only one runs at a time across
                    // all machines.
                    concurrencyIdentifier = "CONFIG-BACKUP";
                    break;
                case JobOperationType.RetentionCleanup:
                    // With more than one allowed per host, cleanups are grouped per backup
                    // location pool, so different pools can clean up in parallel. The parameters
                    // are cast directly, so any other parameter type throws InvalidCastException.
                    if (job.HostMaxConcurrency > 1)
                    {
                            concurrencyIdentifier = ((RetentionCleanupParameters) job.OperationParameters).CleanupLocation
                                                                                                          .BackupLocationPoolId +
                                                    "-RETENTIONCLEANUP";
                        break;
                    }
                    else
                    // We dont want to lump all cleanups into one pool if we are configured to allow higher concurrency
                    {
                        // With a host concurrency of 1 or less, the cleanup falls through to the
                        // default rules below.
                        goto default;
                    }
                default:
                    if (IsDisasterRecovery(job.JobType.OperationType))
                    {
                        concurrencyIdentifier = job.VirtualMachineSystemId + "-DISASTERRECOVERY";
                        break;
                    }
                    // A job with a machine DB id is keyed per machine. Without one, it joins the
                    // single shared MAIN key.
                    if (!String.IsNullOrEmpty(job.VirtualMachineDbId))
                    {
                        concurrencyIdentifier = job.VirtualMachineSystemId + "-MISC";
                        break;
                    }
                    concurrencyIdentifier = "MAIN";
                    break;
            }
            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), "Concurrency Identifier Calculated as: " + concurrencyIdentifier);
            return concurrencyIdentifier;
        }

        /// <summary>
        /// Unknown hosts will have a default of 1, but configured hosts can have any balance of concurrency largely factoring in the type of host. The idea being
        /// to not load too many jobs onto a single host excessively increasing the backup window.
        /// </summary>
        /// <param name="job"></param>
        /// <param name="configProvider"></param>
        /// <returns></returns>
        public int GetHostMaxConcurrency(Vmb.SharedContracts.Data.Jobs.Job job, IDatabaseProvider<IConfigurationUow> configProvider)
        {
            // The order of checks matters. Containers always get 1, even for disaster recovery
            // jobs, because this check comes first.
            if (job.HostOperatingSystem == HostOperatingSystemType.Container)
            {
                return 1;
            }

            if (IsDisasterRecovery(job.JobType.OperationType) && job.HostType != HostType.Stub)
            {
                return 4;
            }

            // A non-stub job with no host ID has no host record to look up. It gets 1 for offsite
            // and 4 for everything else.
            if (string.IsNullOrEmpty(job.HostId) && job.HostType != HostType.Stub)
            {
                if (job.JobType.OperationType == JobOperationType.Offsite)
                {
                    return 1;
                }
                return 4;
            }

            using (var dbContext = configProvider.DbContext)
            {
                using (var uow = dbContext.Object.CreateUnitOfWork())
                {
                    var host = uow.Hosts.GetBase(job.HostId);
                    // No host record falls back to the host type's default limit, except offsite,
                    // which is pinned to 1.
                    if (host == null)
                    {
                        // In-Guest machines (which are unmanaged yet still have jobs (from scheduled actions)
                        return job.JobType.OperationType != JobOperationType.Offsite
                            ? HostBase.GetDefaultConcurrency(job.HostType)
                            : 1;
                    }

                    // A negative configured limit is clamped to 1. A limit of 0 is returned
                    // unchanged, and since MaxConcurrencyReached checks currentJobs >= 0, that
                    // blocks every job.
                    if (job.JobType.OperationType != JobOperationType.Offsite && host.MaxConcurrency < 0)
                    {
                        return 1;
                    }

                    if (job.JobType.OperationType == JobOperationType.Offsite && host.MaxOffsiteConcurrency < 0)
                    {
                        return 1;
                    }

                    return job.JobType.OperationType != JobOperationType.Offsite 
                        ? host.MaxConcurrency 
                        : host.MaxOffsiteConcurrency;
                }
            }
        }

        /// <summary>
        /// Max concurrency of different jobs on the same host
        /// </summary>
        /// <param name="job"></param>
        /// <param name="jobManager"></param>
        /// <param name="configurationProvider"></param>
        /// <returns></returns>
        public bool MaxConcurrencyReached(Vmb.SharedContracts.Data.Jobs.Job job, IJobManager jobManager, IDatabaseProvider<IConfigurationUow> configurationProvider)
        {
            var procName = MethodBase.GetCurrentMethod().Name;

            // Special case for VMware
            if (job.HostType == HostType.VMware)
            {
                // The VMware cap counts active VMware jobs on all hosts and all job types, not
                // just this host.
                var vmwareJobsCount = jobManager.GetActiveJobList().Count(x => x.HostType == HostType.VMware);
                if (job.HostType == HostType.VMware && vmwareJobsCount >= maxVmwareConcurrencyLimit)
                {
                    return true;
                }
            }

            // Special case for stub over mesh.  We permit jobs against at most 4 machines, with the same restrictions as hosts regarding specific job
            // type
            if (job.HostType == HostType.Stub)
            {
                var hostsAndCounts = new Dictionary<string, Dictionary<string, int>>();
                var hitMaxUniqueHosts = false;
                foreach (var otherJob in jobManager.GetActiveJobList())
                {
                    if (otherJob.HostType == HostType.Stub)
                    {
                        Dictionary<string, int> jobSubTypeCounts;
                        if (!hostsAndCounts.TryGetValue(otherJob.HostId, out jobSubTypeCounts))
                        {
                            jobSubTypeCounts = new Dictionary<string, int>();
                            hostsAndCounts[otherJob.HostId] = jobSubTypeCounts;
                        }

                        var jobSubType = GetGroupIdentifier(otherJob);
                        int count;
                        jobSubTypeCounts[jobSubType] = jobSubTypeCounts.TryGetValue(jobSubType, out count) ? count + 1 : 1;

                        // The first four distinct stub hosts fill the slots. Once a fifth host
                        // would be needed and this job's host is not among those already seen, the
                        // job is refused.
                        if (hostsAndCounts.Count >= 4 && !hostsAndCounts.ContainsKey(job.HostId))
                        {
                            hitMaxUniqueHosts = true;
                            break;
                        }
                    }
                }

                if (hitMaxUniqueHosts)
                {
                    return true;
                }

                var incJobHostMaxConcurrency = job.JobType.OperationType == JobOperationType.Offsite ? job.HostMaxOffsiteConcurrency : job.HostMaxConcurrency;
                Dictionary<string, int> subTypeCounts;
                int existingJobCount;
                // A job is blocked only if its host already has jobs in the same group and that
                // count has reached the host limit. A host with no matching active job is always
                // allowed.
                return hostsAndCounts.TryGetValue(job.HostId, out subTypeCounts)
                       && subTypeCounts.TryGetValue(GetGroupIdentifier(job), out existingJobCount)
                       && !(existingJobCount < incJobHostMaxConcurrency);
            }

            // For all other host types, only active jobs with the same operation type on the same
            // host are counted. Host IDs are compared case-insensitively.
            var currentJobs = jobManager.GetActiveJobList().Count(x => x.JobType.OperationType == job.JobType.OperationType && String.Equals(x.HostId, job.HostId, StringComparison.OrdinalIgnoreCase));
            var hostMaxConcurrency = job.JobType.OperationType == JobOperationType.Offsite ? job.HostMaxOffsiteConcurrency : job.HostMaxConcurrency;

            // Additional backup robustness - in case the controller miscalculated the max concurrency for this job or the host was removed
            // after it had been allocated - even if the current limit is "reached" we want to check that all the other jobs for the
            // same host were calculated to have the same concurrency.  This allows a scale in for max concurrency.
            if (currentJobs >= 1 && hostMaxConcurrency <= 1)
            {
                try
                {
                    hostMaxConcurrency = GetHostMaxConcurrency(job, configurationProvider);
                }
                catch (Exception ex)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), procName, null), ex);
                }
            }

            if (currentJobs >= hostMaxConcurrency)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the maximum number of vSphere jobs
        /// </summary>
        /// <param name="limit"></param>
        public void SetMaxVmwareConcurrency(int limit)
        {
            var procName = MethodBase.GetCurrentMethod().Name;
            // Zero and negative limits are ignored without any message, and the current cap stays
            // in place.
            if (limit > 0)
            {
                maxVmwareConcurrencyLimit = limit;
                logProvider.Trace(procName, $"Max VMWare Concurrency limit set to {limit}");
            }
        }

        private static string GetGroupIdentifier(Vmb.SharedContracts.Data.Jobs.Job currentJob)
        {
            var jobType = currentJob.JobType.OperationType;
            // This loop runs at most once, because it returns on the first pass, so it works like
            // an if.
            while (IsDisasterRecovery(jobType))
            {
                return "DISASTERRECOVERY";
            }
            switch (jobType)
            {
                case JobOperationType.Backup:
                    return "PRIMARYBACKUP";
                case JobOperationType.Offsite:
                    return "SECONDARYBACKUP";
                default:
                    return "MISC";
            }
        }

        private static bool IsDisasterRecovery(JobOperationType jobType)
        {
            return jobType == JobOperationType.InstantRecovery
                   || jobType == JobOperationType.Virtualise
                   || jobType == JobOperationType.Export
                   || jobType == JobOperationType.RestoreFiles;
        }

    }
}
