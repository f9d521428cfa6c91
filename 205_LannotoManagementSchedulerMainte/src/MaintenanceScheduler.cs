/*
 * Runs configured maintenance routines on a repeating timer and turns the due ones into jobs that
 * are handed to an event trigger. Each tick reloads the routines from config and asks
 * CanScheduleRun whether each one is due. Retention cleanup jobs are then built right away, while
 * a config backup is first captured on a background task and its serialized result becomes the
 * routine's Settings before jobs are built. A per-routine cache of last run times stops a routine
 * from firing twice in one minute, and each tick retunes the timer toward the next start time.
 * Manual entry points send given jobs, or a single-location retention cleanup, through the same
 * trigger path, and most callers hold a shared lock around that handoff.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Timers;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.ConfigBackup;
using Lannoto.Contracts.Data.DataVerification;
using Lannoto.Contracts.Data.EventHandling;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Overrides;
using Lannoto.Contracts.Interfaces.Scheduler;
using Lannoto.Contracts.Interfaces.Serialization;
using Lannoto.Contracts.Mappers.Retention;
using Lannoto.Resources.Strings;
using Lannoto.Store.Contracts;


using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using BackupLocationPool = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool;
using LocationType = Lannoto.Vmb.SharedContracts.Data.Config.LocationType;
using LocalBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation;
using ScheduleType = Lannoto.Contracts.Data.Config.ScheduleType;

namespace Lannoto.Management.Scheduler.Maintenance
{
    /// <summary>
    /// Call Start to begin periodic processing and Stop to end it. The manual Start* methods never
    /// touch the timer, so they work whether or not Start was called.
    /// </summary>
    public class MaintenanceScheduler : IMaintenanceScheduler
    {
#region [ Constructor ]
        /// <summary>
        /// The six service dependencies must be non-null. The degree of parallelism is not checked
        /// and is copied into every retention cleanup job as its HostMaxConcurrency.
        /// </summary>
        public MaintenanceScheduler(
            ILogProvider logProvider,
            IConfig config,
            IProductBrandManager productBrandManager,
            IDataSerializer dataSerializer,
            IConfigBackupProvider configBackupProvider,
            IOverrideProvider overrideProvider,
            int retentionLocationDegreeOfParallelism
            )
        {
            if (logProvider == null)
            {
                throw new ArgumentNullException(nameof(logProvider));
            }

            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            if (productBrandManager == null)
            {
                throw new ArgumentNullException(nameof(productBrandManager));
            }

            if (dataSerializer == null)
            {
                throw new ArgumentNullException(nameof(dataSerializer));
            }

            if (configBackupProvider == null)
            {
                throw new ArgumentNullException(nameof(configBackupProvider));
            }

            if (overrideProvider == null)
            {
                throw new ArgumentNullException(nameof(overrideProvider));
            }

            this.logProvider = logProvider;
            this.config = config;
            this.productBrandManager = productBrandManager;
            this.dataSerializer = dataSerializer;
            this.configBackupProvider = configBackupProvider;
            this.retentionLocationDegreeOfParallelism = retentionLocationDegreeOfParallelism;

            // Both override values are read once, at construction. In the code shown they are only
            // reported by the trace messages in Start.
            backupHealthMonitorDisableAbortOverrideExists = overrideProvider.GetOverrides().BackupHealthMonitorDisableAbortOverride.FileExists();
            backupHealthMonitorMaxDurationInMillisecondsOverride =
                overrideProvider.GetOverrides().BackupHealthMonitorMaxDurationOverride.GetValue(false);

            // Keyed by routine Id, each entry holds the UTC time at which the routine was last
            // judged due. CanScheduleRun writes the entries, and ProcessSchedules drops the keys
            // of routines that no longer come back from config.
            routineExecutionCache = new Dictionary<string, DateTime>();
            MaintenanceTrigger = new MaintenanceEventTrigger();
        }

        #endregion


#region [ Fields ]

        readonly ILogProvider logProvider;

        /// <summary>
        /// Start creates the timer and Stop disposes and clears it. ProcessSchedules rewrites its
        /// Interval after every tick.
        /// </summary>
        Timer timer;

        readonly IConfig config;

        readonly IProductBrandManager productBrandManager;

        readonly IDataSerializer dataSerializer;

        private readonly IConfigBackupProvider configBackupProvider;

        readonly Dictionary<string, DateTime> routineExecutionCache;

        /// <summary>
        /// Guards the routine evaluation loop and the handoff of jobs to MaintenanceTrigger.
        /// Monitor locks are re-entrant, so ProcessScheduleMaintenanceRoutine can lock again on the
        /// same thread while ProcessSchedules already holds the lock, without deadlocking.
        /// </summary>
        readonly object lockObject = new object();

        private readonly int retentionLocationDegreeOfParallelism;

        /// <summary>
        /// Since the BackupHealthMonitorMaxDuration and BackupHealthMonitorDisableAbort are both interal advanced properties
        /// that can be overriden via files, we need to read them on the Maintenance Scheduler start (ie. when the service
        /// is started) or if the edit the override files after the service starts they won't be taken into account
        /// therefore cache the override files state on service start
        /// </summary>
        readonly bool backupHealthMonitorDisableAbortOverrideExists;
        readonly int? backupHealthMonitorMaxDurationInMillisecondsOverride;


        #endregion

        #region [ Methods ]

        public void Start()
        {
            var executeMethodBase = logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name);

            logProvider.Trace(executeMethodBase, "Starting Maintenance Scheduler");
            logProvider.Trace(executeMethodBase, "Maintenance Scheduler Started");

            logProvider.Trace(executeMethodBase, "The backup health monitor will be allowed to run for the maximum duration " +
                                                 (!backupHealthMonitorMaxDurationInMillisecondsOverride.HasValue ? "as defined in Backup Health Monitor screen" : $" of {backupHealthMonitorMaxDurationInMillisecondsOverride} ms as defined in the override file"));

            logProvider.Trace(executeMethodBase, $"The backup health monitor {(backupHealthMonitorDisableAbortOverrideExists ? "cannot" : "can")} be interrupted");

            // The first tick comes one minute after Start. System.Timers.Timer repeats by default
            // and raises Elapsed on a thread-pool thread, so the interval chosen by each
            // ProcessSchedules call governs when the next tick fires.
            timer = new Timer(60000);

            timer.Elapsed += MaintenanceSchedulerElapsed;

            timer.Start();
        }

        /// <summary>
        /// Loads the routines, evaluates and dispatches each one under the lock, prunes the
        /// execution cache, and picks the next timer interval from the routines' start times of
        /// day.
        /// </summary>
        void ProcessSchedules()
        {
            List<MaintenanceRoutine> routines = null;
            try
            {
                // If this read fails, routines stays null. Nothing runs this tick, and because
                // idsToRemove still holds every cached key, the whole execution cache is cleared
                // below.
                using (var configUow = config.GetConfigUow())
                {
                    routines = configUow.MaintenanceRoutine.Get();
                }
            }
            catch (Exception ex)
            {
                //a soft ex in case the db is corrupted and reinstalling is causing issues
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), ex);
            }

            // A snapshot of all cached ids. Each id that matches a loaded routine is struck off,
            // so whatever remains belongs to routines that are no longer configured.
            var idsToRemove = routineExecutionCache.Keys.ToList();

            var closestForwardInterval = TimeSpan.MaxValue;

            lock (lockObject)
            {
                if (routines != null)
                {
                    var now = DateTime.UtcNow;

                    foreach (var maintenanceRoutine in routines)
                    {
                        // Only the time of day is compared, so the date part of Start is ignored.
                        // Example: at 10:15:30, routines starting at 10:20:00 and 09:00:00 give
                        // diffs of 4:30 and -1:15:30. Only the positive one counts, so the next
                        // tick is set 270000 ms ahead.
                        var diff = maintenanceRoutine.Start.TimeOfDay - now.TimeOfDay;

                        if (diff > TimeSpan.Zero && diff < closestForwardInterval)
                        {
                            closestForwardInterval = diff;
                        }

                        try
                        {
                            if (idsToRemove.Contains(maintenanceRoutine.Id))
                            {
                                idsToRemove.Remove(maintenanceRoutine.Id);
                            }

                            // Config backup routines take the asynchronous path that first
                            // captures the config. Every other type is built and triggered here on
                            // the timer thread, and BuildJob throws for any type it does not
                            // handle.
                            if (CanScheduleRun(maintenanceRoutine, now))
                            {
                                if (maintenanceRoutine.JobOperationType == JobOperationType.ExecuteBackupConfigRoutine)
                                {
                                    ProcessScheduleMaintenanceConfigBackup(maintenanceRoutine);
                                }
                                else
                                {

                                    ProcessScheduleMaintenanceRoutine(maintenanceRoutine);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            //no rethrow because we want the rest of the maintenance routines to run
                            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), ex);
                        }
                    }
                }
            }

            // An id left in the snapshot had no matching routine in this load, so its last run
            // time is forgotten. If that routine reappears later, it starts again with no cache
            // entry.
            foreach (var idToRemove in idsToRemove)
            {
                //we need to remove ids that are not longer valid
                routineExecutionCache.Remove(idToRemove);
            }

            // With no positive distance, every start time of day has already passed today, so the
            // timer checks each minute until the clock wraps past midnight and the distances turn
            // positive again. The interval is then capped at one hour, so a start 5 hours away
            // (18000000 ms) gives 3600000. A tick that lands near the start time is what lets
            // CanScheduleRun see the matching hour and minute.
            if (closestForwardInterval == TimeSpan.MaxValue || closestForwardInterval == TimeSpan.Zero)
            {
                //if we can't determine an interval set the check every minute
                closestForwardInterval = TimeSpan.FromMinutes(1);
            }

            //default value is 60000 / 1 minute
            //it should never reach higher than 1 hour so we don't need to worry about the timer reliability
            timer.Interval = Math.Min(closestForwardInterval.TotalMilliseconds, 3600000);
        }

        /// <summary>
        /// Hands jobs to the trigger only when at least one job was built. This method is entered
        /// from ProcessSchedules on the timer thread and also from the config backup task on
        /// another thread.
        /// </summary>
        private void ProcessScheduleMaintenanceRoutine(MaintenanceRoutine maintenanceRoutine)
        {
            var jobs = BuildJob(maintenanceRoutine.JobOperationType, maintenanceRoutine);

            if (jobs.Any())
            {
                lock (lockObject)
                {
                    TriggerJobs(jobs);
                }
            }
        }

        /// <summary>
        /// Returns at once. The task changes the routine object itself, and its result reaches
        /// BuildConfigBackup only through the routine's Settings string.
        /// </summary>
        private void ProcessScheduleMaintenanceConfigBackup(MaintenanceRoutine maintenanceRoutine)
        {
            //make sure Config Backup is done as an async task since it can be an expensive operation that can pour outside
            //the current Maintenance Scheduled Routine schedule window
            //setting the backup source config as a write operation since if it was taken automatically then the
            //last submitted by hash should match
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                try
                {
                    logProvider.Trace(this, MethodInfo.GetCurrentMethod(), ">>");

                    // A result flagged with ErrorOccured is turned into an exception, so the catch
                    // below logs it as a warning and no jobs are built for this run.
                    var configBackup = configBackupProvider.BackupSourceConfig(10, false);

                    if (configBackup.ErrorOccured)
                    {
                        throw new Exception(configBackup.ErrorMessage);
                    }

                    // BuildConfigBackup deserializes this string back as a BackupSourceReturn and
                    // reads the file name and checksum for every job from it.
                    maintenanceRoutine.Settings = dataSerializer.Serialize(configBackup, false);

                    // This call takes lockObject itself, so the task may wait here until the timer
                    // thread leaves its routine loop.
                    ProcessScheduleMaintenanceRoutine(maintenanceRoutine);
                }
                catch (Exception ex)
                {
                    logProvider.TraceWarning(this, MethodInfo.GetCurrentMethod(), "Failed while processing config backup source:", ex);
                }
                finally
                {
                    logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "<<");
                }
            });
        }

        private void MaintenanceSchedulerElapsed(object sender, ElapsedEventArgs e)
        {
            ProcessSchedules();
        }

        /// <summary>
        /// Reads the pools and the id of the first backup agent that reports itself as the local
        /// host. First throws if no agent does, and that exception is then logged by the
        /// per-routine catch in ProcessSchedules or by the catch in the config backup task.
        /// </summary>
        private List<Job> BuildJob(JobOperationType jobOperationType, MaintenanceRoutine routine)
        {
            IEnumerable<BackupLocationPool> backupLocationPools;

            string backupAgent;

            using (var configUnitOfWork = config.GetConfigUow())
            {
                backupLocationPools = configUnitOfWork.BackupLocationPools.Get();

                backupAgent = configUnitOfWork.BackupAgents.Get().First(f => f.IsLocalHost()).Id;
            }

            switch (jobOperationType)
            {
                case JobOperationType.ExecuteRetentionCleanup:
                    // Retention cleanup covers every pool, with no single target location.
                    return BuildRetentionCleanup(backupAgent, backupLocationPools.ToList(), null);

                // Config backup targets only primary pools and carries the Settings that the
                // backup task filled in.
                case JobOperationType.ExecuteBackupConfigRoutine:
                    return BuildConfigBackup(backupAgent,
                                             backupLocationPools.Where(w => w.IsPrimary).ToList(),
                                             routine.Settings);

                default:
                    throw new ArgumentOutOfRangeException(nameof(jobOperationType), jobOperationType, null);
            }
        }

        /// <summary>
        /// Builds one retention cleanup job for each non-cloud location in the given pools, or for
        /// just one location when backupLocationToRunRetentionOn is set. All jobs share the same
        /// retention dictionaries and key list instances.
        /// </summary>
        List<Job> BuildRetentionCleanup(
            string agentId,
            List<BackupLocationPool> backupPools,
            BackupLocation backupLocationToRunRetentionOn)
        {
            var jobs = new List<Job>();

            var hostIdToBackupAgentId = new Dictionary<string, string>();

            var backupHealthMonitorEnabled = false;

            // Retention settings keyed by processing unit: one map for primary pools and one for
            // replication (secondary) pools.
            var allVmRetentionPoliciesByProcessingUnits = new Dictionary<string, RetentionSettings>();
            var allVmReplicationRetentionPoliciesByProcessingUnits = new Dictionary<string, RetentionSettings>();

            var allEncryptionKeys = new List<string>();

            using (var configUow = config.GetConfigUow())
            {
                backupHealthMonitorEnabled = configUow.Globals.GetState(Globals.BackupHealthMonitorEnabled);
                var vms = configUow.VirtualMachines.GetVmsBase(false);

                allEncryptionKeys = configUow.MasterEncryptionKeys.GetAllAvailableKeys();

                foreach (var vmBase in vms)
                {
                    var host = configUow.Hosts.GetHostDetailsOnly(vmBase.HostId, false);

                    // RetentionHelper derives the key from the VM system id and its host's cluster
                    // id, so VMs that share both map to one entry. The first VM with a positive
                    // day count sets that entry and later ones are skipped. Example: VMs A (30
                    // days) and B (7 days) with the same key, A listed first, keep A's settings.
                    var retentionProcessingUnitId = RetentionHelper.GetRetentionKey(
                        new VirtualMachineIdentifier(vmBase.VirtualMachineSystemId, host.ClusterId, null));

                    // A unit whose retention days are zero or less gets no entry in the primary
                    // map, and the same rule applies to secondary days for the replication map.
                    if (vmBase.BackupSettings.RetentionDays > 0 && !allVmRetentionPoliciesByProcessingUnits.ContainsKey(retentionProcessingUnitId))
                    {
                        allVmRetentionPoliciesByProcessingUnits.Add(
                            retentionProcessingUnitId,
                            RetentionPolicyMapper.ToPrimaryRetentionSettings(vmBase.BackupSettings));
                    }

                    if (vmBase.BackupSettings.SecondaryRetentionDays > 0 && !allVmReplicationRetentionPoliciesByProcessingUnits.ContainsKey(retentionProcessingUnitId))
                    {
                        allVmReplicationRetentionPoliciesByProcessingUnits.Add(
                            retentionProcessingUnitId,
                            RetentionPolicyMapper.ToSecondaryRetentionSettings(vmBase.BackupSettings));
                    }

                }
            }


            // Single-location mode: the pool that contains that location id is narrowed to just
            // that location and becomes the only pool, so the location must belong to one of the
            // given pools. The pool object itself is modified, and its IsPrimary still decides
            // which retention map the job receives.
            if (backupLocationToRunRetentionOn != null)
            {
                var pool = backupPools.FirstOrDefault(Pool => Pool.BackupLocations.Select(Location => Location.ID).Contains(backupLocationToRunRetentionOn.ID));
                pool.BackupLocations = pool.BackupLocations.Where(Location => Location.ID == backupLocationToRunRetentionOn.ID).ToList();
                backupPools = new List<BackupLocationPool>() { pool };
            }

            foreach (var backupPool in backupPools)
            {
                foreach (var location in backupPool.BackupLocations)
                {
                    // Cloud locations never get a retention cleanup job here.
                    if (location.LocationType == LocationType.Cloud)
                    {
                        continue;
                    }

                    var backupAgentId = agentId;

                    // For a local location attached to a host, the host's ManagedByBackupAgentId
                    // is used when it is present. Otherwise the agent is looked up in config once
                    // per host id and reused for later locations on that host. Locations with no
                    // connected host stay on the local agent.
                    if (location.LocationType == LocationType.Local)
                    {
                        var localLocation = (LocalBackupLocation)location;

                        if (!string.IsNullOrEmpty(localLocation.ConnectedToHost?.ID))
                        {
                            if (string.IsNullOrWhiteSpace(localLocation.ConnectedToHost.ManagedByBackupAgentId))
                            {
                                if (hostIdToBackupAgentId.ContainsKey(localLocation.ConnectedToHost.ID))
                                {
                                    backupAgentId = hostIdToBackupAgentId[localLocation.ConnectedToHost.ID];
                                }
                                else
                                {
                                    using (var configUow = config.GetConfigUow())
                                    {
                                        var managedByAgentId = configUow.Hosts.GetHostManagedById(localLocation.ConnectedToHost.ID);

                                        hostIdToBackupAgentId.Add(localLocation.ConnectedToHost.ID, managedByAgentId);

                                        backupAgentId = managedByAgentId;
                                    }
                                }
                            }
                            else
                            {
                                backupAgentId = localLocation.ConnectedToHost.ManagedByBackupAgentId;
                            }
                        }
                    }

                    // Primary pools get the primary retention map and every other pool gets the
                    // secondary one. The root folder name is a fixed literal here, while config
                    // backup jobs take theirs from the brand manager.
                    var job = new Job()
                    {
                        ID = Guid.NewGuid().ToString(),
                        JobType = new JobType { OperationType = JobOperationType.ExecuteRetentionCleanup, Remote = false },
                        HostMaxConcurrency = retentionLocationDegreeOfParallelism,
                        TriggerType = TriggerType.Scheduled,
                        ScheduledTime = DateTime.Now,
                        OperationTime = DateTime.Now,
                        TargetBackupAgent = backupAgentId,
                        OperationParameters = new RetentionCleanupParameters()
                        {
                            CleanupLocationIsDriveRotation = backupPool.IsDriveRotation(),
                            CleanupLocation = location,
                            RootFolderName = "VMB9",
                            VmsRetentionSettings = backupPool.IsPrimary ? allVmRetentionPoliciesByProcessingUnits : allVmReplicationRetentionPoliciesByProcessingUnits,
                            BackupHealthMonitorEnabled = backupHealthMonitorEnabled,
                            AllEncryptionKeys = allEncryptionKeys
                        }
                    };

                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Maintenance Scheduler RetentionCleanup object created with Id: " + job.ID);

                    jobs.Add(job);
                }
            }

            return jobs;
        }

        /// <summary>
        /// Builds one config backup job for each location in the given pools, cloud locations
        /// included. Every job points at the same backup file and checksum taken from settings.
        /// </summary>
        List<Job> BuildConfigBackup(string agentId, List<BackupLocationPool> backupPools, string settings)
        {
            var jobs = new List<Job>();

            var knownHosts = new Dictionary<string, HostBase>();

            // settings must hold the serialized backup result written by the config backup task.
            var backupSourceReturn = dataSerializer.Deserialize<BackupSourceReturn>(settings);

            foreach (var backupPool in backupPools)
            {
                foreach (var location in backupPool.BackupLocations)
                {
                    var backupAgentId = agentId;

                    if (location.LocationType == LocationType.Local)
                    {
                        var localLocation = (LocalBackupLocation)location;

                        if (!string.IsNullOrEmpty(localLocation.ConnectedToHost?.ID))
                        {
                            if (string.IsNullOrWhiteSpace(localLocation.ConnectedToHost.ManagedByBackupAgentId))
                            {
                                // Unlike the retention path, this caches the whole host record,
                                // keyed by the ID that the returned host carries.
                                if (knownHosts.ContainsKey(localLocation.ConnectedToHost.ID))
                                {
                                    backupAgentId = knownHosts[localLocation.ConnectedToHost.ID].ManagedByBackupAgentId;
                                }
                                else
                                {
                                    using (var configUow = config.GetConfigUow())
                                    {
                                        var host = configUow.Hosts.GetBase(localLocation.ConnectedToHost.ID, false);

                                        knownHosts.Add(host.ID, host);

                                        backupAgentId = host.ManagedByBackupAgentId;
                                    }
                                }
                            }
                            else
                            {
                                backupAgentId = localLocation.ConnectedToHost.ManagedByBackupAgentId;
                            }
                        }
                    }

                    // Primary pools write into the brand's backup folder and every other pool into
                    // its offsite folder.
                    var job = new Job()
                    {
                        ID = Guid.NewGuid().ToString(),
                        JobType =
                            new JobType
                            {
                                OperationType = JobOperationType.ExecuteBackupConfigRoutine,
                                Remote = false
                            },
                        TriggerType = TriggerType.Scheduled,
                        ScheduledTime = DateTime.Now,
                        OperationTime = DateTime.Now,
                        TargetBackupAgent = backupAgentId,
                        OperationParameters = new ConfigBackupParameters()
                        {
                            FileName = backupSourceReturn.FileName,
                            ConfigBackupLocation = location,
                            FileChecksum = backupSourceReturn.Checksum,
                            RootFolderName = backupPool.IsPrimary ? productBrandManager.BackupFolderName : productBrandManager.OffsiteFolderName
                        }
                    };

                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Maintenance Scheduler ConfigBackup object created with Id: " + job.ID);

                    jobs.Add(job);
                }
            }

            return jobs;
        }

        /// <summary>
        /// Decides whether a routine is due at now (UTC) and records the run in
        /// routineExecutionCache whenever it returns true.
        /// </summary>
        bool CanScheduleRun(MaintenanceRoutine routine, DateTime now)
        {
            //must be active
            if (!routine.Active)
            {
                return false;
            }

            //must not be earlier than the start time
            if (now.TimeOfDay < routine.Start.TimeOfDay)
            {
                return false;
            }

            // Weekly routines run only on their listed days. Other schedule types pass this check
            // on any day.
            if (routine.ScheduleType == ScheduleType.Weekly)
            {
                if (routine.ScheduleDays.All(w => w != now.DayOfWeek))
                {
                    return false;
                }
            }

            //enforce config backup to run if the override was setup
            if (routine.JobOperationType == JobOperationType.ExecuteBackupConfigRoutine && configBackupProvider.OverrideConfigBackupSchedule())
            {
                // With the override active, this branch is reached on every tick from the start
                // time of day onward. It bypasses the exact-minute match and the repeat guard
                // below.
                logProvider.Trace(this, MethodInfo.GetCurrentMethod(), "Forcing ConfigBackup");

                if (routineExecutionCache.ContainsKey(routine.Id))
                {
                    routineExecutionCache[routine.Id] = now;
                }
                else
                {
                    routineExecutionCache.Add(routine.Id, now);
                }

                return true;
            }

            // Normal path: the routine is due only in the exact hour and minute of its Start.
            // Example: with Start at 02:00, a tick at 02:00:10 runs and caches 02:00:10. A second
            // tick at 02:00:50 gives 01:59:50, which is earlier than the cached time, so it
            // returns false.
            if (now.TimeOfDay.Hours == routine.Start.TimeOfDay.Hours &&
                now.TimeOfDay.Minutes == routine.Start.TimeOfDay.Minutes)
            {
                if (routineExecutionCache.ContainsKey(routine.Id))
                {
                    //we already run this minute so, we don't want to run again
                    if (now.AddMinutes(-1) < routineExecutionCache[routine.Id])
                    {
                        return false;
                    }

                    routineExecutionCache[routine.Id] = now;
                }
                else
                {
                    routineExecutionCache.Add(routine.Id, now);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Can be called before Start or more than once, because the timer is checked for null. A
        /// later Start creates a fresh timer.
        /// </summary>
        public void Stop()
        {
            timer?.Stop();

            timer?.Dispose();

            timer = null;
        }
        #endregion
        /// <summary>
        /// Bundles a backup location with its pool and an optional verification status, which
        /// defaults to null.
        /// </summary>
        class BackupLocationInfo
        {
            public BackupLocationInfo(BackupLocation loc, BackupLocationPool pool, BackupLocationVerificationStatus status = null)
            {
                Location = loc;
                Pool = pool;
                Status = status;
            }

            public BackupLocation Location { get; set; }

            public BackupLocationPool Pool { get; set; }

            public BackupLocationVerificationStatus Status { get; set; }
        }

        /// <summary>
        /// Receives all triggered jobs. The constructor sets it to a new trigger, and if it is
        /// replaced with null, TriggerJobs drops jobs without raising an error.
        /// </summary>
        public MaintenanceEventTrigger MaintenanceTrigger { get; set; }

        /// <summary>
        /// Triggers the given job as is, under the lock. Returns true if the handoff did not throw;
        /// otherwise it logs the exception and returns false.
        /// </summary>
        public bool StartManualFreeSpaceWizard(Job job)
        {
            try
            {
                lock (lockObject)
                {
                    var jobs = new List<Job>() { job };
                    TriggerJobs(jobs);
                }
                return true;
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), ex);
            }

            return false;
        }

        /// <summary>
        /// Uses the same handoff as StartManualFreeSpaceWizard: the given job is triggered under
        /// the lock, returning true on success and false after a logged exception.
        /// </summary>
        public bool StartManualRdfShrink(Job job)
        {
            try
            {
                var maintenanceRoutine = new MaintenanceRoutine();
                var maintenanceId = Guid.NewGuid();
                maintenanceRoutine.Id = maintenanceId.ToString();
                maintenanceRoutine.JobOperationType = JobOperationType.ExecuteVirtualDiskOptimizationNoWarning;
                maintenanceRoutine.Active = true;

                lock (lockObject)
                {
                    var jobs = new List<Job>() { job };
                    TriggerJobs(jobs);
                }
                return true;
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), ex);
            }

            return false;
        }

        /// <summary>
        /// Runs retention cleanup for one location right away, outside the timer. It resolves the
        /// local agent and the pools the same way BuildJob does, and since nothing here catches
        /// exceptions, failures in these steps reach the caller.
        /// </summary>
        public void StartRetentionCleanup(BackupLocation backupLocation)
        {
            var backupAgentId = string.Empty;
            IEnumerable<BackupLocationPool> backupLocationPools;
            using (var configUnitOfWork = config.GetConfigUow())
            {
                backupLocationPools = configUnitOfWork.BackupLocationPools.Get();

                backupAgentId = configUnitOfWork.BackupAgents.Get().First(f => f.IsLocalHost()).Id;
            }

            var jobs = BuildRetentionCleanup(backupAgentId, backupLocationPools.ToList(), backupLocation);

            TriggerJobs(jobs);
        }

        /// <summary>
        /// Assigns the job list first and then fires the trigger. The lock held by most callers
        /// keeps these two steps paired when several threads trigger jobs.
        /// </summary>
        void TriggerJobs(List<Job> jobs)
        {
            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Trigger Jobs");
            if (MaintenanceTrigger != null)
            {
                MaintenanceTrigger.Jobs = jobs;
                MaintenanceTrigger.Trigger();
            }
        }
    }
}
