/*
 * Identifies a backup policy by its own id, scoped by the customer entity id.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk
{
    [DataContract]
    public class BackupPolicyIdentifier
    {
        [DataMember]
        public string BackupPolicyId { get; set; }

        [DataMember]
        public string CustomerEntityId { get; set; }
    }
}
