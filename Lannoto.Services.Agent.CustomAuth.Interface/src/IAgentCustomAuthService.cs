using System.ServiceModel;
using Lannoto.Contracts.Data.Services;

namespace Lannoto.Services.Agent.CustomAuth.Interface
{
    /// <summary>
    /// The agent's service for calls that carry their own job authentication: it hands the store
    /// and the dedup service the token a job authenticates with, and takes it back when the job
    /// ends. Every call answers with a ServiceReturn whose ReturnResult is OK on success.
    /// </summary>
    [ServiceContract]
    public interface IAgentCustomAuthService
    {
        [OperationContract]
        ServiceReturn AddStoreAuthToken(string jobId, string authToken);

        [OperationContract]
        ServiceReturn RemoveStoreAuthToken(string jobId, string authToken);

        [OperationContract]
        ServiceReturn DedupServiceAddJobToken(string jobId, string authToken);

        [OperationContract]
        ServiceReturn DedupServiceRemoveJobToken(string jobId, string authToken);
    }
}
