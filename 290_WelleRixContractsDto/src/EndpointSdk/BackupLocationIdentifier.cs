/*
 * Identifies a backup location by its own id, scoped by the customer entity id.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk
{
    [DataContract]
    public class BackupLocationIdentifier
    {
        [DataMember]
        public string BackupLocationId { get; set; }

        [DataMember]
        public string CustomerEntityId { get; set; }
    }
}
