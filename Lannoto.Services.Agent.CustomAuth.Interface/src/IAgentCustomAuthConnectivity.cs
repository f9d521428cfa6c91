using System.ServiceModel;
using Lannoto.Contracts.Data.Services;

namespace Lannoto.Services.Agent.CustomAuth.Interface
{
    /// <summary>
    /// A backup agent checks that it reaches the agent, and whether an address is the agent's own.
    /// </summary>
    [ServiceContract]
    public interface IAgentCustomAuthConnectivity
    {
        [OperationContract]
        ServiceReturn TestAgentCustomAuthConnection();

        [OperationContract]
        ServiceReturn<bool> IsOwnerOfIp(string ipAddress);
    }
}
