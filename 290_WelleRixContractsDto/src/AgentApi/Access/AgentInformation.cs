/*
 * Describes an agent: its names, version and identity, its portal and agent passwords and
 * AccessKey, whether management is allowed, which end-user entity it belongs to and whether the
 * installation supports VellaRel. All credentials travel as plain string members.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.AgentApi.Access
{
    [DataContract]
    public class AgentInformation
    {
        [DataMember]
        public string AgentName { get; set; }

        [DataMember]
        public string AgentFriendlyName { get; set; }

        [DataMember]
        public string AgentVersion { get; set; }

        [DataMember]
        public string AgentId { get; set; }

        [DataMember]
        public string PortalPassword { get; set; }

        [DataMember]
        public string AgentPassword { get; set; }

        [DataMember]
        public bool AllowManagement { get; set; }

        [DataMember]
        public string EndUserEntityId { get; set; }

        [DataMember]
        public bool InstallationSupportsVellaRel { get; set; }

        [DataMember]
        public string AccessKey { get; set; }
    }
}
