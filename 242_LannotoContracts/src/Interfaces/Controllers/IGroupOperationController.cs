/*
 * Contract for a controller that runs one job group. It exposes capability and readiness flags,
 * commands to start, abort, throttle, pause and resume, and queries that return per-job progress,
 * results, errors and status in sorted lists keyed by Job. Events are raised when jobs start or
 * become ready.
 */
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Controllers
{
    public interface IGroupOperationController
    {
        JobGroup JobGroup { get; }
        bool SupportsAbort { get; }
        bool SupportsProgress { get; }
        bool SuportsPause { get; }
        bool IsBusy { get; }
        bool IsReady { get; }

        bool CanStartNow();

        #region Commands
        void Start();
        void AbortCurrent();
        /// <summary>
        /// Unlike AbortCurrent and AbortAll, aborting one job by id returns a bool.
        /// </summary>
        bool AbortJob(string jobId);
        void AbortAll();
        void CancelAbort();
        /// <summary>
        /// Throttle limits are given in bytes per second, either for every job or for one job by
        /// id.
        /// </summary>
        void ThrottleAll(long bytesPerSecond);
        void ThrottleJob(string jobId, long bytesPerSecond);
        void Pause();
        void Resume();
        #endregion

        bool IsAborting();
        SortedList<Job, BaseProgressObject> GetProgress();
        SortedList<Job, BaseOperationResult> GetResults();
        OperationControllerStatus GetOperationStatus();
        SortedList<Job, List<ErrorMessage>> GetErrors();
        List<ErrorMessage> GetGlobalGroupErrors();
        SortedList<Job, OperationControllerStatus> GetJobListWithStatus();

        #region Events
        event EventHandler<JobEventArgs> JobStartedEvent;
        event EventHandler<JobEventArgs> JobReadyEvent;
        event EventHandler<JobGroupEventArgs> ReadyEvent;
        event EventHandler<ErrorMessageEventArgs> MessageEvent;
        #endregion
    }
}
