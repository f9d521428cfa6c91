using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Services;

namespace Lannoto.Services.Agent.Interface
{
    /// <summary>
    /// WCF contract for reading progress of running jobs.
    /// </summary>
    [ServiceContract]
    public interface IAgentActivity
    {
        [OperationContract]
        ServiceReturn<List<ProgressContainer>> GetActivity();

        [OperationContract]
        ServiceReturn<ProgressContainer> GetActivityForJob(string jobId);
    }
}
