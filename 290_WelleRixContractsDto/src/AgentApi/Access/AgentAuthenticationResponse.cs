/*
 * Answers an agent login with its connection status, the token details and FailedLoginTtl, an
 * integer whose unit this type does not state.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.AgentApi.Access;

[DataContract]
public class AgentAuthenticationResponse
{
    [DataMember]
    public AgentConnectionStatus AgentConnectionStatus { get; set; }

    [DataMember]
    public AgentAuthenticationDetails AgentAuthenticationDetails { get; set; }

    [DataMember]
    public int FailedLoginTtl { get; set; }
}
