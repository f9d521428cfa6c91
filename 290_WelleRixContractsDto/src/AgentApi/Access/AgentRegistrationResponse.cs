/*
 * Returns the agent's connection status as the single result of registration.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.AgentApi.Access
{
    [DataContract]
    public class AgentRegistrationResponse
    {
        [DataMember]
        public AgentConnectionStatus AgentConnectionStatus { get; set; }
    }
}
