/*
 * Pairs a time zone identifier with a short offset whose unit the type leaves unstated.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.AgentApi.Access
{
    [DataContract]
    public class AgentTimezone
    {
        [DataMember]
        public string AgentTzId { get; set; }

        [DataMember]
        public short AgentTzOffset { get; set; }
    }
}
