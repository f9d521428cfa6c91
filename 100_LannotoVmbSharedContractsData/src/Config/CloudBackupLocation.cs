/*
 * Cloud subtype of BackupLocation that carries its own user-account credential, a cloud type and a
 * container name. Its constructor marks the location as Cloud after the base constructor has set
 * Unknown.
 */
using Lannoto.Vmb.SharedContracts.DataBehaviors;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    [DataContract]
    public class CloudBackupLocation : BackupLocation
    {
        public CloudBackupLocation() : base()
        {
            LocationType = LocationType.Cloud;
        }

        [DataMember]
        public UserAccountCredential Credential { get; set; }

        [DataMember]
        public CloudBackupLocationType CloudType { get; set; }

        [DataMember]
        public string ContainerName { get; set; }

        /// <summary>
        /// Renders as the credential's username, so Credential must be set before this is called.
        /// </summary>
        public override string ToString()
        {
            return Credential.Username;
        }

        public override bool IsLannotoShared() => false;

        /// <summary>
        /// None shares the value 0 with Unknown, so the two compare equal and are interchangeable.
        /// </summary>
        public enum CloudBackupLocationType
        {
            [EnumMember]
            Unknown = 0,
            [EnumMember]
            Azure = 1,
            // The MSP client's name for Unknown.
            None = Unknown
        }
    }
}
