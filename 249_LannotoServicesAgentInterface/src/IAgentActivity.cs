using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Services;

namespace Lannoto.Services.Agent.Interface
{
    /// <summary>
    /// WCF contract for reading progress of running jobs; each call carries the session token of a
    /// registered client.
    /// </summary>
    [ServiceContract]
    public interface IAgentActivity
    {
        [OperationContract]
        ServiceReturn<List<ProgressContainer>> GetActivity(string sessionToken);

        [OperationContract]
        ServiceReturn<ProgressContainer> GetActivityForJob(string sessionToken, string jobId);
    }
}
