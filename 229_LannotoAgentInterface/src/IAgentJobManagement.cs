/*
 * Declares the WCF contract for submitting job groups and reading them back. AddJobGroup submits a
 * group, three list calls return active, pending or all groups, and AbortJob aborts a single job
 * by id.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Agent.Interface.Data;

namespace Lannoto.Agent.Interface
{
    /// <summary>
    /// Manages groups of backup and export jobs
    /// </summary>
    [ServiceContract]
    public interface IAgentJobManagement
    {
        /// <summary>
        /// oneOrMoreRequestsFailed reports a partial failure separately from the
        /// AgentServiceReturn.
        /// </summary>
        [OperationContract]
        AgentServiceReturn AddJobGroup(string sessionToken, JobGroup jobGroup, out bool oneOrMoreRequestsFailed, bool fastLane);

        [OperationContract]
        AgentServiceReturn GetActiveJobGroupList(string sessionToken, out IEnumerable<JobGroup> activeJobGroups);

        [OperationContract]
        AgentServiceReturn GetPendingJobGroupList(string sessionToken, out IEnumerable<JobGroup> pendingJobGroups);

        [OperationContract]
        AgentServiceReturn GetJobGroupList(string sessionToken, out IEnumerable<JobGroup> jobGroups);

        [OperationContract]
        AgentServiceReturn AbortJob(string sessionToken, string jobId);
    }
}
