/*
 * Data contract for a user account implementing IIdentifiable: id, display name, credentials, an
 * integer storage quota, the entity it is granted to, and flags for CMC management and activity.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.DataBehaviors;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Data.Config
{
    [DataContract]
    public class UserAccount : IIdentifiable
    {
        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public Credential Credentials { get; set; }

        [DataMember]
        public int StorageQuota { get; set; }

        [DataMember]
        public string GrantedToEntityId { get; set; }

        [DataMember]
        public bool ManagedByCmc { get; set; }

        [DataMember]
        public bool Active { get; set; }
    }
}
