using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Services;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Services.Agent.Interface
{
    /// <summary>
    /// Job submission and control on the agent.
    /// </summary>
    [ServiceContract]
    public interface IAgentJobManagement
    {
        [OperationContract]
        ServiceReturn AddJob(string sessionToken, Job job);
        
        [OperationContract]
        ServiceReturn AddJobList(string sessionToken, List<Job> jobs);

        [OperationContract]
        ServiceReturn AbortJob(string sessionToken, string jobId);

        /// <summary>
        /// This runs on a single backup location, given by its id.
        /// </summary>
        [OperationContract]
        ServiceReturn StartRdfShrink(string sessionToken, string backupLocationId);
    }
}
