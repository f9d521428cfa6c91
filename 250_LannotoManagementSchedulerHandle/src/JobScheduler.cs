/*
 * Keeps an in-memory table of per-VM scheduling states, keyed by cluster VM identifier plus job
 * type, and turns due entries into jobs on a timer. SyncState rebuilds that table from the
 * configuration database and keeps the runtime data of entries that still exist. Start subscribes
 * ProcessSchedules to a timer; each tick picks due states, builds jobs, registers eligible backup
 * VMs with the snapshot queue as one group, and raises ScheduleTrigger once per VM and job type.
 * UpdateStateForCompletedJob then sets the entry back to Idle and works out its next run. Every
 * read and write of the table happens under the _vmStatesMonitor lock, and SyncState must run
 * before a tick can produce any job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using Lannoto.Common.Tracing;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.CredentialManagement;
using Lannoto.Contracts.Data.EventHandling;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Scheduler;
using Lannoto.Contracts.Data.VSS;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces.Cache;
using Lannoto.Contracts.Interfaces.CredentialManagement;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.DataSync.History;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Overrides;
using Lannoto.Contracts.Interfaces.Scheduler;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.Mappers.Job;
using Lannoto.Contracts.Mappers.Retention;
using Lannoto.Contracts.Mappers.VirtualMachine;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using BackupSchedule = Lannoto.Vmb.SharedContracts.Data.Config.BackupSchedule;
using ClusterVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.ClusterVmIdentifier;
using Job = Lannoto.Vmb.SharedContracts.Data.Jobs.Job;
using JobType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobType;
using TriggerType = Lannoto.Vmb.SharedContracts.Data.Jobs.TriggerType;
using VirtualMachine = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;
using VirtualMachineState = Lannoto.Contracts.Data.Scheduler.VirtualMachineState;
using ClusterHostVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.ClusterHostVmIdentifier;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;
using JobSubOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobSubOperationType;
using LocalBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation;

namespace Lannoto.Management.Scheduler.Handler
{
    /// <summary>
    /// One instance owns one state table and at most one timer subscription, and it raises jobs
    /// through its ScheduleTrigger property rather than running them itself.
    /// </summary>
    public class JobScheduler : IJobScheduler
    {
        /// <summary>
        /// Each method that needs configuration data opens its own DbContext and unit of work from
        /// this provider and disposes both before returning.
        /// </summary>
        private readonly IDatabaseProvider<IConfigurationUow> configurationProvider;
        /// <summary>
        /// Works out the next scheduled time and the matching schedule id from a job type and a
        /// list of backup schedules; it is used when states are created and again after a scheduled
        /// job completes.
        /// </summary>
        private readonly IScheduleSearcher scheduleSearcher;
        private readonly IServiceCredentialManagement serviceCredentialManagement;
        private readonly IConnectionManager connectionManager;
        /// <summary>
        /// Source of the last successful backup for a VM, used when the state table has no usable
        /// backup details for a sandbox restore or verification.
        /// </summary>
        private readonly IJobArchivedSync jobArchivedSync;
        private readonly IOverrideProvider overrideProvider;
        /// <summary>
        /// Receives the group of VMs whose backups were triggered in the same tick, keyed by that
        /// tick's group id.
        /// </summary>
        private readonly ISnapshotQueue snapshotQueue;
        /// <summary>
        /// Stored without a null check; SyncState uses it as the key that selects this service's
        /// backup agent id from the session data.
        /// </summary>
        private readonly string serviceName;
        private readonly ILogProvider logProvider;

        /// <summary>
        /// Holds the timer subscription while the scheduler runs and is null when stopped, which is
        /// how Start knows whether to subscribe.
        /// </summary>
        private IDisposable timer;
        /// <summary>
        /// Set on each SyncState call; hosts are compared with it case-insensitively, and each
        /// built job carries it as TargetBackupAgent.
        /// </summary>
        private string currentBackupAgentId;

        /// <summary>
        /// 0 when idle and 1 while a tick is running; it is only changed through Interlocked so
        /// that overlapping ticks can see each other.
        /// </summary>
        private long processingSchedules = 0;

        /// <summary>
        /// The state table; SyncState replaces the whole list instead of editing it, so code must
        /// reach it through the field under the lock and not hold an older reference.
        /// </summary>
        private List<VirtualMachineState> _vmStates = new List<VirtualMachineState>();
        /// <summary>
        /// Guards _vmStates and the states inside it, because timer ticks, SyncState, job
        /// completions and InvokeFuncForVmState can run on different threads.
        /// </summary>
        private readonly object _vmStatesMonitor = new object();

        /// <summary>
        /// Every dependency except serviceName and logProvider must be non-null or
        /// ArgumentNullException is thrown; a missing logProvider is replaced by a BlankLogProvider
        /// so later log calls need no null checks.
        /// </summary>
        public JobScheduler(
            IDatabaseProvider<IConfigurationUow> configurationProvider, IScheduleSearcher scheduleSearcher, 
            IServiceCredentialManagement serviceCredentialManagement, IConnectionManager connectionManager,
            IJobArchivedSync jobArchivedSync, 
            IOverrideProvider overrideProvider, ISnapshotQueue snapshotQueue, string serviceName,
            ILogProvider logProvider = null)
        {
            if (configurationProvider == null)
            {
                throw new ArgumentNullException(nameof(configurationProvider));
            }
            if (scheduleSearcher == null)
            {
                throw new ArgumentNullException(nameof(scheduleSearcher));
            }
            if (serviceCredentialManagement == null)
            {
                throw new ArgumentNullException(nameof(serviceCredentialManagement));
            }
            if (connectionManager == null)
            {
                throw new ArgumentNullException(nameof(connectionManager));
            }
            if (jobArchivedSync == null)
            {
                throw new ArgumentNullException(nameof(jobArchivedSync));
            }
            if (overrideProvider == null)
            {
                throw new ArgumentNullException(nameof(overrideProvider));
            }
            if (snapshotQueue == null)
            {
                throw new ArgumentNullException(nameof(snapshotQueue));
            }

            this.configurationProvider = configurationProvider;
            this.scheduleSearcher = scheduleSearcher;
            this.serviceCredentialManagement = serviceCredentialManagement;
            this.connectionManager = connectionManager;
            this.jobArchivedSync = jobArchivedSync;
            this.overrideProvider = overrideProvider;
            this.snapshotQueue = snapshotQueue;
            this.serviceName = serviceName;
            this.logProvider = logProvider ?? new BlankLogProvider();

            // Created here, before Start, so that subscribers can attach to the trigger before the
            // first tick can fire.
            ScheduleTrigger = new ScheduleEventTrigger();
        }

        /// <summary>
        /// Has no effect while a subscription already exists, so a second Start does not add a
        /// second timer.
        /// </summary>
        public void Start()
        {
            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Starting Job Scheduler");
            if (timer == null)
            {
                // The first tick comes after the JobSchedulerStartAfter delay and then every 30
                // seconds; the tick count passed to ProcessSchedules is not used.
                timer = Observable.Timer(Lannoto.Constants.Management.JobScheduler.JobSchedulerStartAfter, TimeSpan.FromSeconds(30)).Subscribe(this.ProcessSchedules);
            }
            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Job Scheduler Started");
        }

        /// <summary>
        /// Rebuilds the state table from the database: for each VM on a host this agent manages it
        /// adds a backup state and, where they apply, offsite copy and verification states; a
        /// sandbox restore state is considered for every VM, whatever its host.
        /// </summary>
        public void SyncState()
        {
            //get all the vms and schedules
            //calculate new states
            //delete old states and add new ones but keep state data for any state that didn't get changed

            var newVmStates = new List<VirtualMachineState>();

            var twoWaySessionData = serviceCredentialManagement.GetBackupAgentTwoWaySessionData();
            // Must be set before the Create* helpers run, because CreateSandboxRestoreState
            // compares restore hosts with this id.
            currentBackupAgentId = twoWaySessionData.BackupAgentId[serviceName];

            using (var ctx = configurationProvider.DbContext)
            {
                using (var uow = ctx.Object.CreateUnitOfWork())
                {
                    var vms = uow.VirtualMachines.Get();
                    // A null VM list ends the call before the private SyncState runs, so the table
                    // keeps its previous contents rather than being emptied.
                    if (vms == null)
                    {
                        return;
                    }

                    foreach (var vm in vms)
                    {
                        // A failure for one VM, such as a missing host or settings, is logged with
                        // the VM id and only that VM's states are left out of the new table.
                        try
                        {
                            var schedules = uow.BackupSchedules.GetVirtualMachineSchedules(vm.ID).ToList();
                            var host = uow.Hosts.GetHostDetailsOnly(vm.HostId);

                            var clusterVmIdentifier = new ClusterVmIdentifier
                            {
                                ClusterId = host.ClusterId,
                                VirtualMachineSystemId = vm.VirtualMachineSystemId
                            };

                            // Backup, offsite and verification states are only created for VMs
                            // whose host is managed by this agent; the comparison ignores case.
                            if (host.ManagedByBackupAgentId.Equals(currentBackupAgentId, StringComparison.OrdinalIgnoreCase))
                            {
                                newVmStates.Add(CreateBackupState(clusterVmIdentifier, vm, schedules));

                                var offsiteCopyState = CreateOffsiteState(vm, clusterVmIdentifier, schedules);
                                if (offsiteCopyState != null)
                                {
                                    newVmStates.Add(offsiteCopyState);
                                }

                                var verificationState = CreateVerificationState(uow, clusterVmIdentifier, schedules);
                                if (verificationState != null)
                                {
                                    newVmStates.Add(verificationState);
                                }
                            }

                            // Created outside the host check, because this state depends on the
                            // host the sandbox is restored to, which CreateSandboxRestoreState
                            // checks.
                            var sandboxRestoreState = CreateSandboxRestoreState(uow, clusterVmIdentifier, schedules);
                            if (sandboxRestoreState != null)
                            {
                                newVmStates.Add(sandboxRestoreState);
                            }
                        }
                        catch (Exception ex)
                        {
                            logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "VM ID " + vm.ID, ex);
                        }
                    }
                }

                // Runs after the unit of work is disposed; the private overload needs only the
                // list built above and takes the lock itself.
                SyncState(newVmStates);
            }

        }

        /// <summary>
        /// Matches on both cluster VM identifier and job type; SingleOrDefault returns null when
        /// nothing matches and throws InvalidOperationException if more than one entry matches.
        /// </summary>
        private static VirtualMachineState FindVmState(IEnumerable<VirtualMachineState> vmStates, ClusterVmIdentifier clusterVmIdentifier, JobType jobType)
        {
            return vmStates.SingleOrDefault(x => x.ClusterVmIdentifier.Equals(clusterVmIdentifier) && x.JobType.Equals(jobType));
        }

        /// <summary>
        /// Looks only in the current _vmStates list, so callers must hold _vmStatesMonitor.
        /// </summary>
        private VirtualMachineState FindVmState(ClusterVmIdentifier clusterVmIdentifier, JobType jobType)
        {
            return FindVmState(_vmStates, clusterVmIdentifier, jobType);
        }

        /// <summary>
        /// Builds the identifier from its parts and hands it back through the out parameter so
        /// callers can reuse it.
        /// </summary>
        private VirtualMachineState FindVmState(string clusterId, string vmId, JobType jobType, out ClusterVmIdentifier clusterVmId)
        {
            clusterVmId = new ClusterVmIdentifier
            {
                ClusterId = clusterId,
                VirtualMachineSystemId = vmId
            };

            return FindVmState(clusterVmId, jobType);
        }

        /// <summary>
        /// Looks up the state a job was built from, using the job's cluster id, VM system id and
        /// job type.
        /// </summary>
        private VirtualMachineState FindVmState(Job job)
        {
            ClusterVmIdentifier clusterVmId;
            return FindVmState(job.ClusterId, job.VirtualMachineSystemId, job.JobType, out clusterVmId);
        }

        /// <summary>
        /// Merges freshly computed states into the table: a new entry with no match starts as Idle,
        /// a matching old entry is kept and updated with Sync, so its status, last run and last
        /// success details survive, and old entries with no new match are dropped.
        /// </summary>
        private void SyncState(IEnumerable<VirtualMachineState> newVmStates)
        {
            lock(_vmStatesMonitor)
            {
                var oldVmStates = _vmStates;

                // A new list is built while the old one is still read for matches; the field is
                // swapped at the start, but both happen inside the lock, so no other thread sees
                // the partial list.
                _vmStates = new List<VirtualMachineState>();

                foreach (var newVmState in newVmStates)
                {
                    var oldState = FindVmState(oldVmStates, newVmState.ClusterVmIdentifier, newVmState.JobType);

                    if (oldState == null)
                    {
                        newVmState.CurrentStatus = VirtualMachineStateCurrentStatus.Idle;
                        _vmStates.Add(newVmState);
                    }
                    else
                    {
                        // Removing the matched entry from the old list means each old state can be
                        // carried over only once.
                        oldVmStates.Remove(oldState);
                        oldState.Sync(newVmState);

                        _vmStates.Add(oldState);
                    }
                }
            }
        }

        /// <summary>
        /// The backup state is always enabled; its sub-operation is Replication when the VM's
        /// backup settings ask for replication and None otherwise, so the two variants are stored
        /// under different keys.
        /// </summary>
        private VirtualMachineState CreateBackupState(ClusterVmIdentifier clusterVmIdentifier, VirtualMachine vm, List<BackupSchedule> schedules)
        {
            var jobType = new JobType
            {
                OperationType = JobOperationType.Backup,
                SubOperationType = vm.BackupSettings.PerformReplication ? JobSubOperationType.Replication : JobSubOperationType.None
            };

            // CdpFrequency stays null unless CDP is enabled, and a null value switches off the
            // continuous trigger in CanTriggerRun; when enabled, the stored frequency is converted
            // to minutes by ToCdpFrequency.
            var state = new VirtualMachineState
            {
                Enabled = true,
                ClusterVmIdentifier = clusterVmIdentifier,
                JobType = jobType,
                CdpFrequency = vm.BackupSettings.CdpEnabled == true ? (TimeSpan?)TimeSpan.FromMinutes(vm.BackupSettings.CdpFrequency.ToCdpFrequency()) : null,
            };

            string scheduleId;
            // The backup state is created even when no schedule yields a next run; with a null
            // NextScheduledRun it can still fire on the CDP interval.
            state.NextScheduledRun = scheduleSearcher.NextVirtualMachineScheduledJob(jobType, schedules, out scheduleId);
            state.SelectedScheduleId = scheduleId;

            return state;
        }

        /// <summary>
        /// Returns a state only when the VM has at least one secondary repository pool and the
        /// searcher finds a next run for the offsite job type; otherwise null, and SyncState adds
        /// nothing.
        /// </summary>
        private VirtualMachineState CreateOffsiteState(VirtualMachine vm, ClusterVmIdentifier clusterVmIdentifier, List<BackupSchedule> schedules)
        {
            if (vm.SecondaryRepositoryPools != null && vm.SecondaryRepositoryPools.Any())
            {
                var jobType = new JobType
                {
                    OperationType = JobOperationType.OffsiteBackupCopy,
                    SubOperationType = JobSubOperationType.None
                };

                DateTime? nextScheduledRun;
                string scheduleId;

                nextScheduledRun = scheduleSearcher.NextVirtualMachineScheduledJob(jobType, schedules, out scheduleId);

                if (nextScheduledRun.HasValue)
                {
                    return new VirtualMachineState
                    {
                        Enabled = true,
                        ClusterVmIdentifier = clusterVmIdentifier,
                        JobType = jobType,
                        NextScheduledRun = nextScheduledRun,
                        SelectedScheduleId = scheduleId
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// Only schedules whose primary job type is SandboxRestore are searched, and a state is
        /// returned only when there is both a next run and a schedule id.
        /// </summary>
        private VirtualMachineState CreateSandboxRestoreState(IConfigurationUow uow, ClusterVmIdentifier clusterVmIdentifier, List<BackupSchedule> schedules)
        {
            var sandboxRestoreSchedules = schedules.Where(w => w.PrimaryJobType.OperationType == JobOperationType.SandboxRestore).ToList();

            var jobType = new JobType
            {
                OperationType = JobOperationType.SandboxRestore,
                SubOperationType = JobSubOperationType.Sandbox
            };

            DateTime? nextScheduledRun;
            string scheduleId;

            nextScheduledRun = scheduleSearcher.NextVirtualMachineScheduledJob(jobType, sandboxRestoreSchedules, out scheduleId);

            if (nextScheduledRun.HasValue && !string.IsNullOrEmpty(scheduleId))
            {
                var sandboxRestoreSetting = uow.SandboxRestoreSettings.GetByBackupScheduleId(scheduleId);
                var host = uow.Hosts.GetBase(sandboxRestoreSetting.RestoreToHostId);
                // The state is kept only when the restore target host exists, is managed by this
                // agent (case-insensitive), and the schedule's sandbox setting is of the Automatic
                // type; manual settings produce no state.
                if (host != null && host.ManagedByBackupAgentId.Equals(currentBackupAgentId, StringComparison.OrdinalIgnoreCase) && sandboxRestoreSetting.SandboxRestoreType == Lannoto.Contracts.Data.SandboxRestore.SandboxRestoreType.Automatic)
                {
                    return new VirtualMachineState
                    {
                        Enabled = true,
                        ClusterVmIdentifier = clusterVmIdentifier,
                        JobType = jobType,
                        NextScheduledRun = nextScheduledRun,
                        SelectedScheduleId = scheduleId
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// Same pattern as the sandbox restore state but for StartupVerification schedules, and it
        /// requires the linked sandbox setting to be of the Verification type; it has no host check
        /// because SyncState already checked the VM's host.
        /// </summary>
        private VirtualMachineState CreateVerificationState(IConfigurationUow uow, ClusterVmIdentifier clusterVmIdentifier, List<BackupSchedule> schedules)
        {
            var verificationSchedules = schedules.Where(w => w.PrimaryJobType.OperationType == JobOperationType.StartupVerification).ToList();

            var jobType = new JobType
            {
                OperationType = JobOperationType.StartupVerification,
                SubOperationType = JobSubOperationType.None
            };

            DateTime? nextScheduledRun;
            string scheduleId;

            nextScheduledRun = scheduleSearcher.NextVirtualMachineScheduledJob(jobType, verificationSchedules, out scheduleId);

            if (nextScheduledRun.HasValue && !string.IsNullOrEmpty(scheduleId))
            {
                var sandboxRestoreSetting = uow.SandboxRestoreSettings.GetByBackupScheduleId(scheduleId);
                if (sandboxRestoreSetting.SandboxRestoreType == Lannoto.Contracts.Data.SandboxRestore.SandboxRestoreType.Verification)
                {
                    return new VirtualMachineState
                    {
                        Enabled = true,
                        JobType = jobType,
                        ClusterVmIdentifier = clusterVmIdentifier,
                        NextScheduledRun = nextScheduledRun,
                        SelectedScheduleId = scheduleId
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// Disposes the subscription so no further ticks are scheduled, and clears the field so a
        /// later Start can subscribe again.
        /// </summary>
        public void Stop()
        {
            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Stopping Job Scheduler");
            timer?.Dispose();
            timer = null;
            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Job Scheduler stopped");
        }

        /// <summary>
        /// The event trigger the scheduler fires with each batch of jobs; it can be replaced from
        /// outside.
        /// </summary>
        public ScheduleEventTrigger ScheduleTrigger
        {
            get;
            set;
        }

        /// <summary>
        /// The lack of a default Windows connection is taken as this agent no longer being managed.
        /// </summary>
        private void CheckIfBackupAgentIsManaged()
        {
            var connectionDetails = connectionManager.GetDefaultConnectionDetails(HostOperatingSystemType.Windows);
            if (connectionDetails == null)
            {
                // before raising the error - reset the Scheduler state
                lock (this._vmStatesMonitor)
                {
                    // Clearing the table means no jobs are built and completions find no state
                    // until SyncState fills it again.
                    this._vmStates.Clear();
                }

                // ProcessSchedules catches and logs this exception, so it ends the current tick
                // without stopping the timer.
                throw new Exception("Backup_Agent_No_Longer_Managed");
            }
        }

        /// <summary>
        /// Runs with _vmStatesMonitor held by ProcessSchedules. Every job from this tick shares one
        /// group id; it first collects jobs from due states, then registers eligible backup VMs
        /// with the snapshot queue, then raises the trigger once per VM and job type.
        /// </summary>
        private void ProcessSchedulesCore()
        {
            var groupId = Guid.NewGuid().ToString();
            List<GroupItemIdentifier> groupVms = new List<GroupItemIdentifier>();
            List<TaggedJob<int>> preProcessJobs = new List<TaggedJob<int>>();

            foreach (var vmState in _vmStates)
            {
                try
                {
                    // A state that throws while its jobs are built is logged and skipped, and it
                    // stays Idle so a later tick tries it again.
                    TriggerType triggerType = CanTriggerRun(vmState);
                    if (triggerType != TriggerType.None)
                    {
                        var jobs = BuildJobs(vmState, groupId, triggerType);
                        preProcessJobs.AddRange(jobs);
                    }
                }
                catch (Exception ex)
                {
                    logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "ProcessSchedules", ex);
                }
            }

            // Send the jobs for group creation
            try
            {
                // Failing to register the group only loses batching; the jobs below are still
                // triggered.
                if (preProcessJobs.Any())
                {
                    SetJobGroupedVms(preProcessJobs, groupVms);

                    if (groupVms.Any())
                    {
                        this.snapshotQueue.AddGroup(groupId, groupVms);
                    }
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(),
                    "Could not Add Group ID " + groupId + ". There will be no batching for this request", ex);
            }

            // Trigger the jobs
            var groupByKeys = preProcessJobs.GroupBy(x => new { VirtualMachineId = x.Job.VirtualMachineDbId, x.Job.JobType.OperationType, x.Job.JobType.SubOperationType });
            // Keys on VM database id, operation type and sub-operation type, so the two offsite
            // copy jobs of one VM go out together in one trigger while different job types go out
            // separately.
            foreach (var keyedJobs in groupByKeys)
            {
                var triggeredStates = new List<VirtualMachineState>();
                try
                {
                    var trueJobs = new List<TaggedJob<int>>();

                    foreach (var keyedJob in keyedJobs)
                    {
                        try
                        {
                            var clusterVmIdentifier = new ClusterVmIdentifier()
                            {
                                ClusterId = keyedJob.Job.ClusterId,
                                VirtualMachineSystemId = keyedJob.Job.VirtualMachineSystemId
                            };

                            // Finding no state, or a state that is not Idle, does not drop the
                            // job: it is still added to trueJobs, only the status change is
                            // skipped.
                            var item = this.FindVmState(clusterVmIdentifier, keyedJob.Job.JobType);

                            if (item != null && item.CurrentStatus == VirtualMachineStateCurrentStatus.Idle)
                            {
                                // Marking the state Triggered makes CanTriggerRun skip it on later
                                // ticks until UpdateStateForCompletedJob sets it back to Idle.
                                item.CurrentStatus = VirtualMachineStateCurrentStatus.Triggered;
                                triggeredStates.Add(item);
                            }

                            trueJobs.Add(keyedJob);
                        }
                        catch (Exception ex)
                        {
                            logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(),
                                "Failed to set state for trigger Job ID " + keyedJob.Job.ID, ex);
                        }
                    }

                    // Jobs are ordered by tag, which is 0 except for offsite copies, where it is
                    // the pool's backup priority; Jobs must be set before Trigger is called
                    // because the trigger takes them from this property.
                    ScheduleTrigger.Jobs = trueJobs.OrderBy(x => x.Tag).Select(y => y.Job).ToList();
                    ScheduleTrigger.Trigger();
                }
                catch (Exception ex)
                {
                    logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(),
                        "Failed to trigger Jobs with ID " + string.Join(",",
                            keyedJobs.Select(x => x.Job.ID)), ex);

                    // When the trigger throws, the states marked in this group are set back to
                    // Idle so they can fire again on a later tick instead of waiting for
                    // completions that will not come.
                    foreach (var triggeredState in triggeredStates)
                    {
                        triggeredState.CurrentStatus = VirtualMachineStateCurrentStatus.Idle;
                    }
                }
            }
        }

        /// <summary>
        /// Called on each timer tick. While the pause override's file exists the tick does nothing
        /// at all, not even the management check.
        /// </summary>
        private void ProcessSchedules(long count)
        {
            if (overrideProvider.GetOverrides().PauseScheduler.FileExists())
            {
                return;
            }

            // Only the tick that moves the flag from 0 to 1 does the work; a tick that comes while
            // another is running returns at once and is not queued.
            if (Interlocked.CompareExchange(ref processingSchedules, 1, 0) == 0)
            {
                try
                {
                    CheckIfBackupAgentIsManaged();

                    // The lock is held for the whole core pass, so SyncState, job completions and
                    // InvokeFuncForVmState wait until jobs for this tick are triggered.
                    lock (_vmStatesMonitor)
                    {
                        // if there are scheduled jobs
                        if (_vmStates.Any())
                        {
                            ProcessSchedulesCore();
                        }
                    }
                }
                catch (Exception ex)
                {
                    logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "ProcessSchedules failed", ex);
                }
                finally
                {
                    // Reset in finally so that a thrown exception, including the management
                    // check's, does not block every later tick.
                    Interlocked.Exchange(ref processingSchedules, 0);
                }
            }
        }

        /// <summary>
        /// Fills groupVms with entries for the given jobs rather than returning a list, and opens
        /// one unit of work for all host lookups.
        /// </summary>
        private void SetJobGroupedVms(List<TaggedJob<int>> taggedJobs, List<GroupItemIdentifier> groupVms)
        {
            using (var ctx = configurationProvider.DbContext)
            {
                using (var uow = ctx.Object.CreateUnitOfWork())
                {
                    foreach (var taggedJob in taggedJobs)
                    {
                        try
                        {
                            // Only backup jobs that were not raised as CDP milestones are grouped;
                            // scheduled backups qualify, while offsite, verification and sandbox
                            // jobs never do.
                            if (taggedJob.Job.TriggerType != TriggerType.ScheduledMilestone && taggedJob.Job.JobType.OperationType == JobOperationType.Backup)
                            {
                                // Group the job only if it's not a milestone and it's a backup
                                var clusterHostVmIdentifier = new ClusterHostVmIdentifier()
                                {
                                    ClusterId = taggedJob.Job.ClusterId,
                                    HostId = taggedJob.Job.HostId,
                                    VirtualMachineSystemId = taggedJob.Job.VirtualMachineSystemId
                                };
                                var hostOsType = uow.Hosts.GetHostOperatingSystemType(taggedJob.Job.HostId);
                                // The check uses the enum's order, so any operating system type
                                // whose value falls between HyperVWin2016 and HyperVWin2019
                                // inclusive is accepted.
                                if (hostOsType >= HostOperatingSystemType.HyperVWin2016 && hostOsType <= HostOperatingSystemType.HyperVWin2019)
                                {
                                    // We only add it to the group if the host is a Hyper V 2016 or Hyper V 2019
                                    groupVms.Add(new GroupItemIdentifier()
                                    {
                                       ClusterHostVmIdentifier = clusterHostVmIdentifier,
                                       HostOperatingSystemType = hostOsType
                                    });
                                }
                            }
                        } catch(Exception ex)
                        {
                            // A failed host lookup only leaves that job's VM out of the group; it
                            // is logged as a warning and the remaining jobs are still grouped.
                            logProvider.TraceWarning(this, System.Reflection.MethodBase.GetCurrentMethod(),
                                    "Failed to Group VMs for Job ID: " + taggedJob.Job.ID, ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns Schedule when the scheduled time has passed, ScheduledMilestone when only the
        /// CDP interval is due, and None otherwise; only enabled states in Idle status are
        /// considered, and the times are local time from DateTime.Now.
        /// </summary>
        private TriggerType CanTriggerRun(VirtualMachineState vmState)
        {
            var currentTime = DateTime.Now;

            if (vmState.Enabled && vmState.CurrentStatus == VirtualMachineStateCurrentStatus.Idle)
            {
                // Both tests use lifted nullable comparisons, which are false when a side is null.
                // Example: NextScheduledRun at 22:00, CdpFrequency 15 minutes, LastRun 10:00,
                // PauseCdpUntil not later than now, and now 10:16 gives 10:15 <= 10:16, so the
                // second test holds.
                if ((vmState.NextScheduledRun <= currentTime) ||
                    (vmState.CdpFrequency != null && vmState.LastRun + vmState.CdpFrequency <= currentTime && vmState.PauseCdpUntil <= currentTime))
                {
                    // an offsite copy only runs once the backup has succeeded since its scheduled time
                    var vmBackupTypeTimestamps =
                        vmState.JobType.OperationType != JobOperationType.OffsiteBackupCopy
                        || _vmStates.FirstOrDefault(x => x.JobType.OperationType == JobOperationType.Backup && x.ClusterVmIdentifier.Equals(vmState.ClusterVmIdentifier))?.LastSuccessfulOperationTime >= vmState.NextScheduledRun;

                    // False only for an offsite copy whose backup state is missing or whose last
                    // successful backup is earlier than the offsite copy's scheduled time.
                    if (vmBackupTypeTimestamps)
                    {
                        if (vmState.NextScheduledRun <= currentTime)
                        {
                            return TriggerType.Schedule;
                        }

                        // Reached when the first test failed, so the CDP interval alone made the
                        // state due; in the example above the result is ScheduledMilestone.
                        return TriggerType.ScheduledMilestone;
                    }
                }
            }

            return TriggerType.None;
        }

        

        /// <summary>
        /// Builds the jobs for one due state: one job for most types, none for an unknown type, and
        /// one or two for offsite copies. It also writes last-success details into the state it is
        /// given, which is why it must run under the lock.
        /// </summary>
        private List<TaggedJob<int>> BuildJobs(VirtualMachineState virtualMachineState, string groupId, TriggerType triggerType)
        {
            var jobs = new List<TaggedJob<int>>();
            using (var ctx = configurationProvider.DbContext)
            {
                using (var uow = ctx.Object.CreateUnitOfWork())
                {
                    var vm = uow.VirtualMachines.GetBaseByClusterVmIdentifier(virtualMachineState.ClusterVmIdentifier);
                    var host = uow.Hosts.GetHostDetailsOnly(vm.HostId);
                    // ScheduledTime and OperationTime take this one value, so both match the
                    // moment the job was built.
                    var now = DateTime.Now;

                    var job = new Job
                    {
                        ID = Guid.NewGuid().ToString(),
                        GroupId = groupId,
                        VirtualMachineDbId = vm.ID,
                        VmName = vm.VirtualMachineName,
                        HostId = host.ID,
                        HostName = host.HostName,
                        HostLabel = host.HostLabel,
                        HostType = host.HostType,
                        ClusterId = virtualMachineState.ClusterVmIdentifier.ClusterId,
                        VirtualMachineSystemId = virtualMachineState.ClusterVmIdentifier.VirtualMachineSystemId,
                        JobType = virtualMachineState.JobType,
                        TriggerType = triggerType,
                        ScheduledTime = now,
                        OperationTime = now,
                        PostponedReason = virtualMachineState.PostponedReason,
                        TargetBackupAgent = currentBackupAgentId

                    };

                    string backupEncryptionKey = null;
                    // Stays at DateTime.MinValue when no successful backup version time can be
                    // found.
                    DateTime restorationTimepoint = DateTime.MinValue;
                    BackupLocation backupLocation = null;

                    // Sandbox restore and verification both restore from a previous backup, so
                    // both need the encryption key, the version time and the backup location
                    // worked out here.
                    if (job.JobType.OperationType == JobOperationType.SandboxRestore || job.JobType.OperationType == JobOperationType.StartupVerification)
                    {
                        backupEncryptionKey = uow.MasterEncryptionKeys.Get().Key;

                        //If we have values in the current state that are not null we want to use it. If not then we want to use a fresh backup done in this batch.
                        //Note there might be a backup in this batch that we might want to use but database may not be up to date.
                        //Note: We do not want to use the last primary backup if we just did a failover since if we failed away we might not have a recent enough backup. Instead we rely on agent choosing the last remote backup
                        var lastSuccessfulFromAgent = FindVmState(virtualMachineState.ClusterVmIdentifier, new JobType {OperationType = JobOperationType.Backup});

                        // Copies the last success details of the backup state only when it has a
                        // version time; other fields in the state may stay as they were.
                        if (lastSuccessfulFromAgent != null && lastSuccessfulFromAgent.LastSuccessfulVersionTimeUtc != null)
                        {
                            virtualMachineState.LastSuccessfulBackupLocationId = lastSuccessfulFromAgent.LastSuccessfulBackupLocationId;
                            virtualMachineState.LastSuccessfulVersionTimeUtc = lastSuccessfulFromAgent.LastSuccessfulVersionTimeUtc;
                            virtualMachineState.LastSuccessfulRealmId = lastSuccessfulFromAgent.LastSuccessfulRealmId;
                            virtualMachineState.LastSuccessfulOperationTime = lastSuccessfulFromAgent.LastSuccessfulOperationTime;
                        }

                        // Asks the agent's archive whenever a detail is missing or the last
                        // success is older than this state's own last run.
                        if (lastSuccessfulFromAgent == null || string.IsNullOrEmpty(virtualMachineState.LastSuccessfulBackupLocationId) || virtualMachineState.LastSuccessfulVersionTimeUtc == null || virtualMachineState.LastSuccessfulOperationTime == null
                            || string.IsNullOrEmpty(virtualMachineState.LastSuccessfulRealmId) || virtualMachineState.LastSuccessfulOperationTime < virtualMachineState.LastRun)
                        {
                            UpdateLastSuccessfulDetailsFromAgent(virtualMachineState);
                        }

                        if (virtualMachineState.LastSuccessfulVersionTimeUtc != null)
                        {
                            restorationTimepoint = virtualMachineState.LastSuccessfulVersionTimeUtc.Value;
                        }

                        // The location id may come from the backup state or from the archive; if
                        // it is still empty, what this lookup returns is up to the repository.
                        backupLocation = uow.BackupLocations.Get(virtualMachineState.LastSuccessfulBackupLocationId);

                        //Although this is a clone we still need this info to find the password to decrypt the keys
                        PrepareLocationForSandbox(backupLocation);
                    }

                    // Backup and Cdp share one parameter type; the trigger type is turned into the
                    // CDP trigger type, which tells a milestone apart from a scheduled backup.
                    switch (virtualMachineState.JobType.OperationType)
                    {
                        case JobOperationType.Backup:
                        case JobOperationType.Cdp:
                            job.OperationParameters = new BackupParameters
                            {
                                CdpBackupTriggerType = triggerType.ToCdpBackupTriggerType(),
                                RetentionPolicySettings = vm.BackupSettings.ToPrimaryRetentionSettings(),
                                CdpApplicationConsistentTimeWindow = vm.BackupSettings.CdpAppConsistency.ToTimeSpanMilestoneFreqency()
                            };
                            jobs.Add(new TaggedJob<int>(job, 0));
                            break;
                        case JobOperationType.OffsiteBackupCopy:
                            // Only the first two offsite pools get jobs, in the order the
                            // repository returns them; the tag for each job is the pool's
                            // BackupPriority, or 0 when it has none.
                            var offsiteBackupLocationPools = uow.BackupLocationPools.GetOffsiteByVirtualMachineDbId(job.VirtualMachineDbId).ToList();
                            if (offsiteBackupLocationPools.Any())
                            {
                                job.OperationParameters = new OffsiteCopyParameters
                                {
                                    OffsiteBackupLocationPoolId = offsiteBackupLocationPools[0].ID,
                                    RetentionPolicySettings = vm.BackupSettings.ToSecondaryRetentionSettings()
                                };

                                jobs.Add(new TaggedJob<int>(job, offsiteBackupLocationPools[0].BackupPriority.GetValueOrDefault()));

                                // If a second repository has been assigned to this VM, then clone the main offsite job for the second repository
                                if (offsiteBackupLocationPools.Count > 1)
                                {
                                    // The second job gets a new job id but keeps the first job's
                                    // OperationTime; its parameters are then cast to
                                    // OffsiteCopyParameters and pointed at the second pool.
                                    var secondOffsiteCopyJob = job.CopyBasicJobDetailsAsNewJobIdForRetryPurposes();
                                    secondOffsiteCopyJob.OperationTime = job.OperationTime;
                                    ((OffsiteCopyParameters)secondOffsiteCopyJob.OperationParameters).OffsiteBackupLocationPoolId = offsiteBackupLocationPools[1].ID;
                                    jobs.Add(new TaggedJob<int>(secondOffsiteCopyJob, offsiteBackupLocationPools[1].BackupPriority.GetValueOrDefault()));
                                }
                            }
                            else
                            {
                                // Thrown when the VM has no offsite pools; ProcessSchedulesCore
                                // logs it and no offsite job is built for this tick.
                                throw new Exception($@"VirtualMachine {job.VirtualMachineDbId} is targeted for an offsite copy but it has no offsite backup location pools assigned to!");
                            }
                            break;
                        case JobOperationType.StartupVerification:

                            var sandboxVerifyConfig = new Vmb.SharedContracts.Data.Jobs.PreloadedConfig.VerificationPreloadedConfig();
                            sandboxVerifyConfig.StoreServiceDetails = uow.StoreConfig.Get();
                            job.PreloadedConfig = sandboxVerifyConfig;

                            // Guid.Parse throws if the realm id is null or not a GUID, so a state
                            // with no known realm fails here and is logged by the caller.
                            var additionalInfoForVerify = new RestoreAdditionalInformation
                            {
                                RealmId = Guid.Parse(virtualMachineState.LastSuccessfulRealmId)
                            };

                            job.OperationParameters = new VerificationParameters
                            {
                                DecryptionKey = vm.BackupSettings.UseEncryption ? backupEncryptionKey : string.Empty,
                                VersionTime = restorationTimepoint,
                                VerificationLocation = backupLocation,
                                DeepVerification = false,
                                Sandbox = true,
                                LoadDecryptionKeyFromConfig = true,
                                BackupVersionFormat = vm.BackupSettings.BackupVersionFormat,
                                SerializedExtraInformation = additionalInfoForVerify.Serialize()
                            };

                            jobs.Add(new TaggedJob<int>(job, 0));
                            break;
                        case JobOperationType.SandboxRestore:
                            var restoreConfig = new Vmb.SharedContracts.Data.Jobs.PreloadedConfig.RestorePreloadedConfig();
                            restoreConfig.StoreServiceDetails = uow.StoreConfig.Get();
                            job.PreloadedConfig = restoreConfig;

                            var additionalInfoForSandbox = new RestoreAdditionalInformation
                            {
                                RealmId = Guid.Parse(virtualMachineState.LastSuccessfulRealmId)
                            };

                            // Truncation is applied to the original name before the suffix is
                            // added, and only on Hyper-V and VMware hosts; other host types keep
                            // the full name.
                            var newName = vm.VirtualMachineName;
                            if (job.HostType == HostType.HypervServer)
                            {
                                // Max length for name of VM is 64 characters. Name will be truncated to make sure that the rest 20 characters can be added - Sandbox name will be added based on backup time/version.
                                if (vm.VirtualMachineName.Length > 43)
                                {
                                    newName = newName.Substring(0, 43);
                                }
                            }
                            if (job.HostType == HostType.VmwareHost)
                            {
                                // Max length of VMware VM name is 80 - subtracting length of `-Sandbox-yyyy-MM-dd HH-mm` (26) = 54
                                if (vm.VirtualMachineName.Length > 54)
                                {
                                    newName = newName.Substring(0, 54);
                                }
                            }

                            // The suffix is "-Sandbox-" plus the version time in the yyyy-MM-dd
                            // HH-mm format; with no version time found, the MinValue date is used.
                            newName = newName + "-Sandbox-" + restorationTimepoint.ToString("yyyy-MM-dd HH-mm");

                            if (job.HostType == HostType.VmwareHost)
                            {
                                // VMware doesn't allow white spaces in VM names
                                newName = System.Text.RegularExpressions.Regex.Replace(newName, @"\s+", "-");
                            }

                            // The setting is looked up by the schedule id selected when the state
                            // was created or last rescheduled, so it matches the schedule that
                            // made this state due.
                            var sandboxRestoreSetting = uow.SandboxRestoreSettings.GetByBackupScheduleId(virtualMachineState.SelectedScheduleId);

                            // The restored VM keeps its network card disabled and never overwrites
                            // an existing VM, and the decryption key is only loaded from config
                            // when the source VM uses encryption.
                            job.OperationParameters = new RestoreParameters
                            {
                                NewRestoreVmName = newName,
                                RestoreToHost = uow.Hosts.GetHostDetailsOnly(sandboxRestoreSetting.RestoreToHostId),
                                RestoreFromLocation = backupLocation,
                                MainRestorePath = sandboxRestoreSetting.RestoreToLocation,
                                VhdRestorePath = sandboxRestoreSetting.RestoreToLocation,
                                DataStoreName = sandboxRestoreSetting.RestoreToDatastore,
                                DisableNicCard = true,
                                DecryptionKey = vm.BackupSettings.UseEncryption ? backupEncryptionKey : string.Empty,
                                Overwrite = false,
                                VersionTime = restorationTimepoint,
                                OldRestoreVmName = vm.VirtualMachineName,
                                SandboxRestore = true,
                                RestoreWithChecksumVerifications = true,
                                LoadDecryptionKeyFromConfig = vm.BackupSettings.UseEncryption,
                                BackupVersionFormat = vm.BackupSettings.BackupVersionFormat,
                                SerializedExtraInformation = additionalInfoForSandbox.Serialize()
                            };

                            jobs.Add(new TaggedJob<int>(job, 0));
                            break;
                        default:
                            // Unknown operation types are logged and return an empty list, so
                            // nothing is triggered for them.
                            logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), string.Format("Unable to process job of type {0} for vm {1}", virtualMachineState.JobType.OperationType, job.VirtualMachineDbId));
                            break;
                    }
                }
            }

            return jobs;
        }

        /// <summary>
        /// Leaves the state untouched when the archive has no successful backup, so the caller may
        /// go on with missing details.
        /// </summary>
        private void UpdateLastSuccessfulDetailsFromAgent(VirtualMachineState scheduleState)
        {
            var result = jobArchivedSync.GetLastSuccessfulBackup(scheduleState.ClusterVmIdentifier);
            if (result != null)
            {
                scheduleState.LastSuccessfulBackupLocationId = result.SourceBackupLocationId;
                // The version time recorded is the start time of the archived backup's operation
                // result.
                scheduleState.LastSuccessfulVersionTimeUtc = result.OperationResult.TimeStartedUtc;
                scheduleState.LastSuccessfulOperationTime = result.OperationTime;
                scheduleState.LastSuccessfulRealmId = result.RealmId.ToString();
            }
        }

        /// <summary>
        /// Changes the location object in place and only when it is a LocalBackupLocation; other
        /// location types and null are left as they are.
        /// </summary>
        private void PrepareLocationForSandbox(BackupLocation restoreFromLocation)
        {
            if (restoreFromLocation is LocalBackupLocation)
            {
                var local = (LocalBackupLocation)restoreFromLocation;
                if (!string.IsNullOrEmpty(local.SharedAsPath))
                {
                    local.SharedAsPath = null;
                }

                if (local.SharedAsCredentials != null)
                {
                    local.SharedAsCredentials = null;
                }

                // The directory is saved before the restore starts, so the original path is still
                // known after the share details are removed.
                local.TransientOriginalDirectoryForRestore = local.Directory;
            }
        }

        /// <summary>
        /// Builds a readable key for log messages from the same fields that identify a state.
        /// </summary>
        private static string KeyAsString(string vmId, string clusterId, JobType jobType)
        {
            return $"(VM: {vmId}, Cluster: {clusterId}, OperationType: {jobType.OperationType}, SubOperationType: {jobType.SubOperationType})";
        }

        private static string KeyAsString(Job job)
        {
            return KeyAsString(job.VirtualMachineSystemId, job.ClusterId, job.JobType);
        }

        /// <summary>
        /// Returns all of the VM's schedules, unfiltered, through its own DbContext, because
        /// completions arrive outside any open unit of work.
        /// </summary>
        private IList<BackupSchedule> LoadBackupSchedules(string virtualMachineDbId)
        {
            using (var ctx = configurationProvider.DbContext)
            {
                using (var uow = ctx.Object.CreateUnitOfWork())
                {
                    return uow.BackupSchedules.GetVirtualMachineSchedules(virtualMachineDbId).ToList();
                }
            }
        }

        /// <summary>
        /// Called when a job finishes. A missing state, or one already Idle, is logged and ignored,
        /// so a completion that arrives twice, or after the table was cleared, changes nothing.
        /// </summary>
        public void UpdateStateForCompletedJob(Job job)
        {
            lock(_vmStatesMonitor)
            {
                var item = FindVmState(job);
                if (item == null)
                {
                    Tracer.Warn($"Job state not found for completed job {job.ID} ({KeyAsString(job)})", this,
                        "UpdateStateForCompletedJob");
                    return;
                }

                if (item.CurrentStatus == VirtualMachineStateCurrentStatus.Idle)
                {
                    Tracer.Warn($"Job state is already idle for completed job {job.ID} ({KeyAsString(job)})", this,
                        "UpdateStateForCompletedJob");
                    return;
                }

                item.CurrentStatus = VirtualMachineStateCurrentStatus.Idle;
                // LastRun is set from the job's OperationTime, the build time, not the end time;
                // the CDP interval in CanTriggerRun counts from here.
                item.LastRun = job.OperationTime;

                if (job.JobType.OperationType == JobOperationType.Backup)
                {
                    if (job.OperationResult.JobResult == BaseResult.Success)
                    {
                        // A successful backup clears both the milestone failure flag and any CDP
                        // pause.
                        item.LastCdpFailed = false;
                        item.PauseCdpUntil = DateTime.MinValue;

                        // Assumes a backup job's retrospective and result are the backup types; on
                        // other types these casts throw InvalidCastException.
                        var backupRetro = (BackupRetrospective) job.OperationRetrospective;
                        item.LastSuccessfulBackupLocationId = backupRetro.BackedUpToLocation.ID;
                        item.LastSuccessfulRealmId = backupRetro.RealmId.ToString();

                        // Only a Normal backup type updates the last success time and version
                        // time, the values used by offsite copies and sandbox restores; location
                        // and realm are updated for every successful backup.
                        if (((BackupOperationResult) job.OperationResult).BackupType == CdpBackupType.Normal)
                        {
                            item.LastSuccessfulOperationTime = job.OperationTime;
                            item.LastSuccessfulVersionTimeUtc = job.OperationResult.TimeStartedUtc;
                        }
                    }
                    else
                    {
                        // A TriggeredButAlreadyRunning result means another backup for this VM is still running or queued,
                        // so the state is kept as triggered unless the previous milestone already failed.
                        if (job.OperationResult.JobResult == BaseResult.TriggeredButAlreadyRunning)
                        {
                            if (!item.LastCdpFailed)
                            {
                                // Putting the state back to Triggered blocks new triggers until
                                // another completion for this state arrives.
                                item.CurrentStatus = VirtualMachineStateCurrentStatus.Triggered;
                            }
                        }

                        // Milestone failures back off in two steps. On the first failure
                        // LastCdpFailed is set with no pause; on the next one the pause starts.
                        // Example: a second failed milestone at 10:16 sets PauseCdpUntil to 10:16
                        // plus FailedMilestoneSleep, and CanTriggerRun blocks CDP until then.
                        if (job.TriggerType == TriggerType.ScheduledMilestone &&
                            (job.OperationResult.JobResult == BaseResult.Failure ||
                             job.OperationResult.JobResult == BaseResult.TriggeredButAlreadyRunning))
                        {
                            if (item.LastCdpFailed)
                            {
                                item.PauseCdpUntil = DateTime.Now + Lannoto.Constants.Management.JobScheduler.FailedMilestoneSleep;
                            }
                            else
                            {
                                item.LastCdpFailed = true;
                            }
                        }
                    }
                }
                else if (job.JobType.OperationType == JobOperationType.OffsiteBackupCopy)
                {
                    // A successful offsite copy records its own times in the offsite state; these
                    // do not affect the backup state that CanTriggerRun checks.
                    if (job.OperationResult.JobResult == BaseResult.Success)
                    {
                        item.LastSuccessfulOperationTime = job.OperationTime;
                        item.LastSuccessfulVersionTimeUtc = job.OperationResult.TimeStartedUtc;
                    }
                }

                // Stored so the next job built for this state carries the reason forward.
                item.PostponedReason = job.OperationResult.PostponedReason;

                // Only scheduled runs move the next scheduled time forward; after a milestone
                // NextScheduledRun is left as it is, so the pending scheduled run still fires.
                if (job.TriggerType == TriggerType.Schedule)
                {
                    string scheduleId;
                    item.NextScheduledRun = scheduleSearcher.NextVirtualMachineScheduledJob(job.JobType, LoadBackupSchedules(job.VirtualMachineDbId), out scheduleId);
                    item.SelectedScheduleId = scheduleId;
                }
            }
        }

        /// <summary>
        /// Runs func on the matching state while holding the lock, so a caller can read or change a
        /// state without racing the timer; func should be short because ticks and completions wait
        /// for it.
        /// </summary>
        public TResult InvokeFuncForVmState<TResult>(ClusterVmIdentifier clusterVmIdentifier, JobType jobType, Func<VirtualMachineState, TResult> func, TResult defaultResult = default(TResult))
        {
            if (func != null)
            {
                lock(_vmStatesMonitor)
                {
                    var vmState = FindVmState(clusterVmIdentifier, jobType);
                    if (vmState != null)
                    {
                        return func(vmState);
                    }
                }
            }

            // Also returned when func is null or no state matches the identifier and job type.
            return defaultResult;
        }
    }
}
