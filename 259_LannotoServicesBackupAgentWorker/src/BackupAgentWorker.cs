/*
 * Starts and stops a backup agent worker process. Start brings parts up in a fixed order: it
 * builds the service host under a named cross-process mutex, then sets up a config download timer,
 * the job manager, the job scheduler, the log rotator, the heartbeat, the activity processor and
 * the snapshot garbage collector. Stop tears them down in roughly reverse order, then kills
 * leftover helper processes whose name carries this node's number. Both Start and Stop catch and
 * log every exception, so a failing step skips the steps after it without reaching the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using Lannoto.Common.Tracing;
using Lannoto.Constants;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.BackupAgents;
using Lannoto.Contracts.Data.EventHandling;
using Lannoto.Contracts.Data.Exceptions;
using Lannoto.Contracts.Interfaces.Activity;
using Lannoto.Contracts.Interfaces.Cache;
using Lannoto.Contracts.Interfaces.DataSync.History;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Interfaces.Scheduler;
using Lannoto.Contracts.Interfaces.VSS.Cache;
using Lannoto.Contracts.Interfaces.Workers;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Lannoto.Services.BackupAgent.Interface.Helpers;
using Lannoto.Services.BackupAgent.Worker.Helpers;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Timer = Lannoto.Base.Utilities.Timer;

namespace Lannoto.Services.BackupAgent.Worker
{
    public partial class BackupAgentWorker : IWorker
    {
        private readonly Contracts.Interfaces.Proxy.IServiceManager backupAgentServiceManager;

        private readonly ILogProvider logProvider;

        private readonly IJobManager jobManager;

        private readonly IJobScheduler jobScheduler;

        private readonly IDatabaseProvider<IConfigurationUow> configurationProvider;

        private readonly ILogRotator logRotator;

        private readonly IProxyHelper<IAgentCustomAuthService> customAuthProxyHelper;

        private readonly IJobSyncHeartbeat jobSyncHeartbeat;

        private readonly IConnectionManager connectionManager;

        private readonly IActivityProcessor activityProcessor;

        private readonly ISnapshotGarbageCollector snapshotGarbageCollector;

        /// <summary>
        /// Not assigned by any code here; Stop never touches it.
        /// </summary>
        private SchedulerEventHandler schedulerEventHandler;

        /// <summary>
        /// Disposed in Stop with a null check, because nothing here guarantees it was ever
        /// assigned.
        /// </summary>
        private IDisposable scheduleTriggerSubscription;

        private readonly string typeName;

        /// <summary>
        /// Stays null when LoadConfigCache finds no default connection details or throws, so Stop
        /// must dispose it with a null check.
        /// </summary>
        private Timer.SlidingTimer configSlidingTimer;

        /// <summary>
        /// Every dependency is required and rejected with ArgumentNullException if null; typeName
        /// is cached once and used as the log label prefix by most methods.
        /// </summary>
        public BackupAgentWorker(Contracts.Interfaces.Proxy.IServiceManager backupAgentServiceManager, IJobManager jobManager, ILogProvider logProvider, IJobScheduler jobScheduler, IDatabaseProvider<IConfigurationUow> configurationProvider, ILogRotator logRotator, IProxyHelper<IAgentCustomAuthService> customAuthProxyHelper, IJobSyncHeartbeat jobSyncHeartbeat, IConnectionManager connectionManager, IActivityProcessor activityProcessor, ISnapshotGarbageCollector snapshotGarbageCollector)
        {
            this.backupAgentServiceManager = backupAgentServiceManager ?? throw new ArgumentNullException(nameof(backupAgentServiceManager));
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.jobManager = jobManager ?? throw new ArgumentNullException(nameof(jobManager));
            this.jobScheduler = jobScheduler ?? throw new ArgumentNullException(nameof(jobScheduler));
            this.configurationProvider = configurationProvider ?? throw new ArgumentNullException(nameof(configurationProvider));
            this.logRotator = logRotator ?? throw new ArgumentNullException(nameof(logRotator));
            this.customAuthProxyHelper = customAuthProxyHelper ?? throw new ArgumentNullException(nameof(customAuthProxyHelper));
            this.jobSyncHeartbeat = jobSyncHeartbeat ?? throw new ArgumentNullException(nameof(jobSyncHeartbeat));
            this.connectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));
            this.activityProcessor = activityProcessor ?? throw new ArgumentNullException(nameof(activityProcessor));
            this.snapshotGarbageCollector = snapshotGarbageCollector ?? throw new ArgumentNullException(nameof(snapshotGarbageCollector));
            this.typeName = GetType().ToString();
        }

        /// <summary>
        /// Other processes opening a mutex of the same name are serialised here, so only one
        /// service host is built at a time.
        /// </summary>
        private void StartWcfService()
        {
            try
            {
                using (var mutex = new Mutex(false, "Lannoto Service Startup Mutex: 38900115-aaf4-4c5a-9e59-67e334934bf3"))
                {
                    var isAcquired = false;
                    try
                    {
                        // Waits at most 20 seconds; on timeout isAcquired stays false but
                        // BuildService still runs on the next line, so a stuck holder delays
                        // startup rather than blocking it.
                        isAcquired = mutex.WaitOne(new TimeSpan(0, 0, 0, 20));
                        backupAgentServiceManager.BuildService();
                        this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Started Backup WCF Services");
                    }
                    catch (AbandonedMutexException)
                    {
                        // In .NET an AbandonedMutexException means this thread now owns the mutex,
                        // so it is marked acquired to be released below, and the build is retried.
                        isAcquired = true;
                        backupAgentServiceManager.BuildService();
                    }
                    finally
                    {
                        try
                        {
                            // ReleaseMutex throws if the thread does not own the mutex, so it is
                            // called only after a successful wait or an abandoned one.
                            if (isAcquired)
                            {
                                mutex.ReleaseMutex();
                            }
                        }
                        catch (Exception ex)
                        {
                            this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), "Failed to Release Vellarel Service Startup Mutex", ex);
                            // A release failure is rethrown, and the outer catch then logs it a
                            // second time before rethrowing again.
                            throw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), ex);
                // Rethrown so Start stops here and skips config, jobs and the other parts; Start
                // then logs the failure itself.
                throw;
            }
        }

        /// <summary>
        /// Startup order matters to the callers: a failure in any step is logged, and every later
        /// step is skipped, leaving the earlier parts running.
        /// </summary>
        public void Start()
        {
            try
            {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.typeName, System.Reflection.MethodBase.GetCurrentMethod().Name), "Starting Vellarel Backup Agent");

                StartWcfService();

                LoadConfigCache();

                LoadJobManager();

                LoadJobScheduler();

                LoadLogRotator();

                // The three background parts are started last, after the service host, config
                // timer, job manager and scheduler are in place.
                this.jobSyncHeartbeat.Start();

                this.activityProcessor.Start();

                this.snapshotGarbageCollector.Start();

                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.typeName, System.Reflection.MethodBase.GetCurrentMethod().Name), "Vellarel Backup Agent Started");
            }
            catch (Exception ex)
            {
                // Swallowed after logging, so the host sees Start return normally even when
                // startup only partly completed.
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.typeName, System.Reflection.MethodBase.GetCurrentMethod().Name), ex);
            }
        }

        /// <summary>
        /// Each step runs only if the ones before it did not throw; for example, a throw from
        /// UnloadService leaves the helper processes, timers and background parts running.
        /// </summary>
        public void Stop()
        {
            try
            {
                this.backupAgentServiceManager.UnloadService();

                // Runs before the timers and background parts are stopped, and catches its own
                // errors, so a failed kill does not abort the rest of Stop.
                StopVddkManagedProcesses();

                // Called whether or not LoadLogRotator started the rotator on this node.
                this.logRotator.Stop();
                this.scheduleTriggerSubscription?.Dispose();
                this.configSlidingTimer?.Dispose();
                this.jobSyncHeartbeat.Stop();
                this.activityProcessor.Stop();
                this.snapshotGarbageCollector.Stop();
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.typeName, System.Reflection.MethodBase.GetCurrentMethod().Name), ex);
            }
        }

        /// <summary>
        /// The config timer is only created when a default Windows connection exists; otherwise the
        /// agent runs without periodic config loading until restarted.
        /// </summary>
        private void LoadConfigCache()
        {
            try
            {
                var defaultAgentConnectionDetails = this.connectionManager.GetDefaultConnectionDetails(HostOperatingSystemType.Windows);
                if (defaultAgentConnectionDetails == null)
                {
                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.typeName, System.Reflection.MethodBase.GetCurrentMethod().Name), "Backup Agent is not yet Configured. Agent Connection Details is null or doesn't have the current service name");
                    return;
                }

                // The loader built by ConfigDownloadHelper is handed to a SlidingTimer with the
                // arguments 10, 1 and 300 as they stand; the timer is kept so Stop can dispose it.
                this.configSlidingTimer =
                    new Timer.SlidingTimer(
                        ConfigDownloadHelper.GetConfigLoader(this.logProvider, this.customAuthProxyHelper, this.configurationProvider, this.jobScheduler,
                            this.connectionManager), 10, 1, 300);
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.typeName, System.Reflection.MethodBase.GetCurrentMethod().Name), ex);
            }
        }

        private void LoadJobManager()
        {
            jobManager.Start();
        }

        /// <summary>
        /// Other service nodes skip the rotator, so only one node does log rotation.
        /// </summary>
        private void LoadLogRotator()
        {
            // Only Rotate logs for N1 service
            if (BackupAgentStartupHelper.ServiceNode == BackupAgentNodes.N1)
            {
                Tracer.Info("N1 Detected - Log Rotator Enabled", this);
                logRotator.Start();
            }
        }

        /// <summary>
        /// Kills helper processes for this node in up to two passes, re-reading the process list
        /// after each pass so that ones still alive get another attempt.
        /// </summary>
        private void StopVddkManagedProcesses()
        {
            try
            {
                var tries = 0;
                var processesStopped = 0;

                // The name depends on this node's number, so each node kills only its own helpers;
                // for a node whose value is 1 the name is VddkManagedProcess-1.
                var vddkProcessName = GetVddkManagedProcessName();

                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(typeName, System.Reflection.MethodBase.GetCurrentMethod().Name), "Stopping processes: " + vddkProcessName);

                var processes = Process.GetProcessesByName(vddkProcessName);

                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(typeName, System.Reflection.MethodBase.GetCurrentMethod().Name), $"Stopping {processes.Count()} processes");

                // The loop ends as soon as a fresh lookup finds none, or after two passes; tries
                // then holds the number of passes made, 0 to 2.
                for (; processes.Any() && tries < 2; tries++)
                {
                    foreach (var process in processes)
                    {
                        // A process still listed in the second pass is killed and counted again,
                        // so processesStopped counts successful Kill calls, not distinct
                        // processes.
                        if (StopProcess(process))
                        {
                            processesStopped++;
                        }
                    }

                    processes = Process.GetProcessesByName(vddkProcessName);
                }

                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(typeName, System.Reflection.MethodBase.GetCurrentMethod().Name), $"Number of tries: {tries}");
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(typeName, System.Reflection.MethodBase.GetCurrentMethod().Name), $"Number of processes stopped: {processesStopped}");
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(typeName, System.Reflection.MethodBase.GetCurrentMethod().Name), "Could not stop all VddkManagedProcesses", ex);
            }
        }

        private string GetVddkManagedProcessName()
        {
            this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(typeName, System.Reflection.MethodBase.GetCurrentMethod().Name), $"Getting VddkManagedProcesses for service {BackupAgentStartupHelper.ServiceNode}");

            // GetProcessesByName wants a name without extension, so the .exe added by the format
            // string is stripped off again.
            return Path.GetFileNameWithoutExtension(string.Format("VddkManagedProcess-{0}.exe", (int)BackupAgentStartupHelper.ServiceNode));
        }

        /// <summary>
        /// Returns true only when the process was still running and Kill returned without throwing;
        /// an exited process, or any exception such as denied access or the process ending between
        /// the check and the kill, gives false.
        /// </summary>
        private bool StopProcess(Process process)
        {
            try
            {
                if (process.HasExited == false)
                {
                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(typeName, System.Reflection.MethodBase.GetCurrentMethod().Name), "Stopping process " + process.ProcessName);
                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(typeName, System.Reflection.MethodBase.GetCurrentMethod().Name), $"ID               {process.Id}");
                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(typeName, System.Reflection.MethodBase.GetCurrentMethod().Name), "Arguments        " + process.StartInfo.Arguments);

                    // The process is killed outright, with no graceful shutdown request first.
                    process.Kill();
                    
                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(typeName, System.Reflection.MethodBase.GetCurrentMethod().Name), "Process stopped");

                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(typeName, System.Reflection.MethodBase.GetCurrentMethod().Name), "Failed to stop process", ex);
                // Errors are logged and reported as not stopped, so one process that cannot be
                // killed does not stop the loop from trying the others.
                return false;
            }
        }
    }
}
