/*
 * Queues jobs and starts their operations, exposing pending jobs, a current count, peeks, job
 * lists, progress and abort. EnqueueOrReplace returns a string, while Enqueue returns nothing.
 */
using Lannoto.Contracts.Data.Controllers;
using System.Collections.Generic;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Contracts.Interfaces.Managers {
    public interface IJobWorker {

        IEnumerable<Job> PendingJobs { get; }
        int CurrentCount { get; }

        void Begin();

        void End();

        string EnqueueOrReplace(Job job);

        void Enqueue(Job job);

        void AttemptDequeueAndStartOperation();

        Job Peek();

        /// <summary>
        /// Unlike Peek, this also gives back an int through the out parameter index.
        /// </summary>
        Job PeekNextAllowedOperation(out int index);

        List<Job> GetJobs();

        List<Job> GetPendingJobs();

        List<Job> GetActiveJobs();

        List<ProgressContainer> GetProgress();

        /// <summary>
        /// Returns a bool, unlike the void Abort of IJobManager.
        /// </summary>
        bool Abort(string jobId);
    }
}
