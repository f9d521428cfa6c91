/*
 * Declares the WCF contract for schedule queries. It returns the next run time, as a nullable
 * DateTime, for a job type on a host and virtual machine, and the jobs missed since a given time.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Agent.Interface.Data;

namespace Lannoto.Agent.Interface
{
    /// <summary>
    /// Methods for determining the next schedules of jobs
    /// </summary>
    [ServiceContract]
    public interface IAgentJobScheduling
    {
        [OperationContract]
        AgentServiceReturn NextScheduledJob(string sessionToken, JobType jobType, string hostId, string virtualMachineDbId, out DateTime? nextScheduledJob);

        [OperationContract]
        AgentServiceReturn GetMissedScheduledJobs(string sessionToken, DateTime missedSince, out IEnumerable<Job> jobs);
    }
}
