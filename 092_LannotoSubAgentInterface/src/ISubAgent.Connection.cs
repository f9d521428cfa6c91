using System.ServiceModel;
using Lannoto.SubAgent.Interface.Data;
namespace Lannoto.SubAgent.Interface
{
    /// <summary>
    /// Every operation returns a SubAgentServiceReturn, and out parameters carry the payload.
    /// Callers must check ReturnResult before reading the out values.
    /// </summary>
    [ServiceContract]
    public interface ISubAgentConnectionManagement
    {
        [OperationContract]
        SubAgentServiceReturn TestConnection();

        /// <summary>
        /// Test to see if a given user session is authenticated.
        /// </summary> 
        [OperationContract]
        SubAgentServiceReturn IsAuthenticated(string sessionToken, out bool authenticated);

        /// <summary>
        /// Request authentication with the given credentials.
        /// </summary>
        [OperationContract]
        SubAgentServiceReturn Authenticate(string username, string password, string domain, out string authenticationToken);

        [OperationContract]
        SubAgentServiceReturn GetHostName(out string hostName);

        [OperationContract]
        SubAgentServiceReturn GetProtocolVersion(out string version);

        [OperationContract]
        SubAgentServiceReturn GetHardwareId(out string id);
    }
}
