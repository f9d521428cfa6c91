/*
 * Contract for handing jobs to the agent singly or as a list, aborting a job by id, and calling
 * StartRdfShrink for a backup location id.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Services;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Services.Agent.Interface
{
    [ServiceContract]
    public interface IAgentJobManagement
    {
        [OperationContract]
        ServiceReturn AddJob(Job job);
        
        [OperationContract]
        ServiceReturn AddJobList(List<Job> jobs);

        [OperationContract]
        ServiceReturn AbortJob(string jobId);

        [OperationContract]
        ServiceReturn StartRdfShrink(string backupLocationId);
    }
}
