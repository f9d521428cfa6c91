using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Services;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Job = Lannoto.Vmb.SharedContracts.Data.Jobs.Job;

namespace Lannoto.Services.Agent.CustomAuth.Interface
{
    /// <summary>
    /// Job history and error history that a backup agent hands to the agent, which answers with
    /// the reset flags the configuration cache must apply.
    /// </summary>
    [ServiceContract]
    public interface IAgentCustomAuthDataSync
    {
        /// <summary>
        /// The configuration cache (as JSON) that the agent keeps for this backup agent: the backup
        /// agent downloads it on its config timer.
        /// </summary>
        [OperationContract]
        ServiceReturn<string> GetConfigurationCache(string backupAgentId);

        [OperationContract]
        ServiceReturn<List<ArchivedJob>> GetLatestArchivedJobs(List<ClusterVmIdentifier> clusterVmIdentifiers);

        [OperationContract]
        ServiceReturn<List<string>> SyncErrorHistory(List<ErrorMessage> errorMessages);

        [OperationContract]
        ServiceReturn<List<ResetFlag>> SyncJobsAfterFailedRequest(string backupAgentId, JobErrorSync syncData);

        [OperationContract]
        ServiceReturn<JobSyncResult> SyncJobHouseKeepingCompleted(string backupAgentId, List<Job> jobs, List<InterimJobValues> interimJobs);

        [OperationContract]
        ServiceReturn VirtualMachineMovedBetweenHosts(string targetHostName, Job job);
    }
}
