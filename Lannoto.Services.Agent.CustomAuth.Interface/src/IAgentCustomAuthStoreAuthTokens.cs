using System.ServiceModel;
using Lannoto.Contracts.Data.Services;

namespace Lannoto.Services.Agent.CustomAuth.Interface
{
    /// <summary>
    /// Hands the store the token a job authenticates with (the job id as text), and takes it back
    /// when the job ends.
    /// </summary>
    [ServiceContract]
    public interface IAgentCustomAuthStoreAuthTokens
    {
        [OperationContract]
        ServiceReturn AddStoreAuthToken(string jobId, string authToken);

        [OperationContract]
        ServiceReturn RemoveStoreAuthToken(string jobId, string authToken);
    }
}
