/*
 * Describes a connector: names, version, ConnectorType, id, portal and connector passwords and the
 * end-user entity it belongs to. It matches AgentInformation apart from ConnectorType and that
 * class's AllowManagement, VellaRel flag and AccessKey.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.AgentApi.Connector
{
    [DataContract]
    public class ConnectorInformation
    {
        [DataMember]
        public string ConnectorName { get; set; }

        [DataMember]
        public string ConnectorFriendlyName { get; set; }

        [DataMember]
        public string ConnectorVersion { get; set; }

        [DataMember]
        public ConnectorType ConnectorType { get; set; }

        [DataMember]
        public string ConnectorId { get; set; }

        [DataMember]
        public string PortalPassword { get; set; }

        [DataMember]
        public string ConnectorPassword { get; set; }

        [DataMember]
        public string EndUserEntityId { get; set; }
    }
}
