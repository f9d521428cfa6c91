/*
 * Carries one account's settings as a data contract. It extends CredentialBrief, so the serialized
 * form also holds that type's credential members. Its backup locations and replication links are
 * nested contracts that serialize inside it.
 */
namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Only members marked DataMember are serialized, and each uses the camel-case name given.
    /// Renaming a property keeps its wire name, but changing a Name value changes the wire format.
    /// </summary>
    [DataContract]
    public class AccountBrief : CredentialBrief
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "backupLocation")]
        public BackupLocationBrief BackupLocation { get; set; }

        [DataMember(Name = "replicationBackupLocation")]
        public BackupLocationBrief ReplicationBackupLocation { get; set; }

        [DataMember(Name = "grantedToEntityId")]
        public string GrantedToEntityId { get; set; }

        [DataMember(Name = "managedByCmc")]
        public bool ManagedByCmc { get; set; }

        [DataMember(Name = "deleteInActive")]
        public bool DeleteInActive { get; set; }

        /// <summary>
        /// A null list and an empty list serialize differently, so readers should allow for both.
        /// </summary>
        [DataMember(Name = "replicationLinks")]
        public List<AccountHostLinkBrief> ReplicationLinks { get; set; }

        [DataMember(Name = "offsiteCopiesEnabled")]
        public bool OffsiteCopiesEnabled { get; set; }

        [DataMember(Name = "hyperVReplicationEnabled")]
        public bool HyperVReplicationEnabled { get; set; }

        [DataMember(Name = "vmwareReplicationEnabled")]
        public bool VmwareReplicationEnabled { get; set; }

        [DataMember(Name = "ignoreDuplicateBackupLocationWarning")]
        public bool IgnoreDuplicateBackupLocationWarning { get; set; }
    }
}
