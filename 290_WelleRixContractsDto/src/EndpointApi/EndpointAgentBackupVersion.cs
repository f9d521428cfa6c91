/*
 * A realm id, an EndpointIdentifier and a DateTime together name one backup version of an
 * endpoint; all three are serialized as a data contract.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointApi
{
    [DataContract]
    public class EndpointAgentBackupVersion
    {
        [DataMember]
        public string RealmId { get; set; }

        [DataMember]
        public EndpointSdk.EndpointIdentifier EndpointIdentifier { get; set; }

        [DataMember]
        public DateTime Version { get; set; }
    }
}
