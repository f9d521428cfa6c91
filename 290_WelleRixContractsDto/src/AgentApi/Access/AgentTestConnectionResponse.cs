/*
 * Returns only the agent's connection status as the result of a connection test.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.AgentApi.Access
{
    [DataContract]
    public class AgentTestConnectionResponse
    {
        [DataMember]
        public AgentConnectionStatus AgentConnectionStatus { get; set; }
    }
}
