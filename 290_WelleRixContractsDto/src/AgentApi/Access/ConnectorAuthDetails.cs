/*
 * Carries the credentials a connector presents: entity, connector identifier and password, plus a
 * ConnectorType so the receiver can tell which kind of connector is calling.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.AgentApi.Access
{
    [DataContract]
    public class ConnectorAuthDetails
    {
        [DataMember]
        public string EntityId { get; set; }

        [DataMember]
        public string ConnectorId { get; set; }

        [DataMember]
        public string ConnectorPassword { get; set; }

        [DataMember]
        public ConnectorType ConnectorType { get; set; }
    }
}
