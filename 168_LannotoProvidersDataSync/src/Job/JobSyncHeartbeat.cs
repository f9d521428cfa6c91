/*
 * Pushes archived jobs and errors to a server on a fixed interval. Start subscribes an Rx timer to
 * SyncConfiguration, and Stop disposes that subscription. On each tick, SyncConfiguration reads up
 * to JobArchivedSync.JobSyncRecordLimit records from both the job cache and the error repository.
 * It then passes them to JobArchivedSync.JobFailed with false as the third argument and blocks
 * until that call finishes. The syncInProgress flag, checked and set under a lock on the
 * subscription object, is shared between ticks.
 */
using System;
using System.Reflection;
using Lannoto.Common.Tracing;
using Lannoto.Constants.BackupAgent;
using Lannoto.Contracts.Interfaces.DataSync.History;
using Lannoto.Contracts.Interfaces.HistoryCache;
using Lannoto.Contracts.Interfaces.Logging;
using System.Reactive.Linq;

namespace Lannoto.Providers.Data.Sync.Job
{
    public class JobSyncHeartbeat : IJobSyncHeartbeat
    {
        private readonly ILogProvider logProvider;
        private readonly IJobArchivedSync jobArchivedSync;
        private readonly IJobCache archivedJobProvider;
        private readonly IErrorRepositoryProvider errorRepositoryProvider;

        private IDisposable timer;
        /// <summary>
        /// Set under the lock at the start of a sync and cleared in the finally block of
        /// SyncConfiguration on every exit path.
        /// </summary>
        private bool syncInProgress;

        /// <summary>
        /// All four dependencies are required: a null argument throws ArgumentNullException naming
        /// it, before any field is assigned.
        /// </summary>
        public JobSyncHeartbeat(ILogProvider logProvider, 
            IJobArchivedSync jobArchivedSync,
            IJobCache archivedJobProvider,
            IErrorRepositoryProvider errorRepositoryProvider)
        {
            if (logProvider == null)
                throw new ArgumentNullException(nameof(logProvider));
            if (jobArchivedSync == null)
                throw new ArgumentNullException(nameof(jobArchivedSync));
            if(archivedJobProvider == null)
                throw new ArgumentNullException(nameof(archivedJobProvider));
            if(errorRepositoryProvider == null)
                throw new ArgumentNullException(nameof(errorRepositoryProvider));          

            this.logProvider = logProvider;
            this.jobArchivedSync = jobArchivedSync;
            this.archivedJobProvider = archivedJobProvider;
            this.errorRepositoryProvider = errorRepositoryProvider;
        }

        public void Start()
        {
            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), "Starting Heartbeat");

            // The first tick arrives one interval after Start and later ticks follow once per
            // interval. The subscription is kept in timer so Stop can end it.
            this.timer = Observable.Timer(TimeSpan.FromSeconds(JobArchivedSync.HeartbeatFreqencyInSeconds),
                                          TimeSpan.FromSeconds(JobArchivedSync.HeartbeatFreqencyInSeconds))
                                   .Subscribe(SyncConfiguration);
        }

        public void Stop()
        {
            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), "Stopping Heartbeat");

            // The null-conditional call lets Stop run before Start or twice without throwing.
            timer?.Dispose();
            timer = null;
        }

        /// <summary>
        /// count is the tick number passed by the timer and is not read here.
        /// </summary>
        private void SyncConfiguration(long count)
        {            
            try
            {
                // The timer subscription object serves as the lock target, so the flag check and
                // set happen as one step.
                lock (timer)
                {
                    if (syncInProgress)
                    {
                        Tracer.Info("Sync is still running skipping this check", this, nameof(SyncConfiguration));
                        return;
                    }

                    syncInProgress = true;
                }

                //fetch all jobs/errors in archive
                var jobs = this.archivedJobProvider.Get(JobArchivedSync.JobSyncRecordLimit);
                var errors = this.errorRepositoryProvider.Get(JobArchivedSync.JobSyncRecordLimit);
                // When both sources are empty no server call is made.
                if(jobs.Count == 0 && errors.Count == 0)
                {
                    return;
                }

                // The following JobFailed call blocks this timer callback until its task
                // completes, and any exception it throws leaves the method after the finally
                // block.
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), $"Attempting to Sync Jobs {jobs.Count} and errors {errors.Count}, Archives Configuration");

                //Sync with server
                this.jobArchivedSync.JobFailed(jobs, errors, false).Wait();

                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name, null), $"Completed Sync Jobs of {jobs.Count} and errors {errors.Count}, Archives Configuration");
            }
            finally
            {
                // Runs on every exit, including the early returns and exceptions.
                syncInProgress = false;
            }
        }
    }
}
