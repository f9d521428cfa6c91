/*
 * Carries only the password an agent sends when registering.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.AgentApi.Access
{
    [DataContract]
    public class AgentRegistrationDetails
    {
        [DataMember]
        public string Password { get; set; }
    }
}
