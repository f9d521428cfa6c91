/*
 * Controls a job queue: start and stop it, process the next job, add jobs, list active, pending or
 * all jobs, report progress and abort a job by id.
 */
using Lannoto.Contracts.Data.Controllers;
using System.Collections.Generic;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Contracts.Interfaces.Managers {
    public interface IJobManager {

        void Start();

        void Stop();

        void ProcessNext();

        void AddJobs(List<Job> jobs);

        IEnumerable<Job> GetActiveJobList();

        IEnumerable<Job> GetPendingJobList();

        IEnumerable<Job> GetJobList();

        IEnumerable<ProgressContainer> GetProgress();

        void Abort(string jobId);
    }
}
