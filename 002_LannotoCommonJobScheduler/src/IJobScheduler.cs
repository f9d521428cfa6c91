/*
 * Declares the contract a job scheduler implements to track jobs, which are identified either by
 * their Job instance or by a Guid.
 */
namespace Lannoto.Common.JobScheduler {
    using System;
    using System.Collections.Generic;
    using Tracing.Sources;

    internal interface IJobScheduler {
        void Init(ITraceSource logger);
        void AddJob(Job job);
        void JobFinished(Guid jobId);
        void RemoveJob(Job job);
        List<Job> GetInProgressJobsWithTypes(List<Type> jobTypes = null);
        /// <summary>
        /// When the arguments are omitted, the abort is asynchronous and no job type is given.
        /// </summary>
        bool AbortAllJobsWithType(bool isAsync = true, Type jobType = null);
        bool AbortJobById(Guid jobId, bool isAsync = true);
        bool ClearScheduledJobs(Type jobType = null);
    }
}
