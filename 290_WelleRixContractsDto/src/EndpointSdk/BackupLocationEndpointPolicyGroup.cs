/*
 * Describes one backup location in a retrieve-backup-locations response. It carries the location's
 * identifier, description and connection string, how many endpoints use it, and the ids of the
 * policies tied to it.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk
{
    [DataContract]
    public class BackupLocationEndpointPolicyGroup
    {
        [DataMember]
        public BackupLocationIdentifier BackupLocationIdentifier { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string ConnectionString { get; set; }

        [DataMember]
        public int NumberOfEndpoints { get; set; }

        [DataMember]
        public List<string> PolicyIds { get; set; }
    }
}
