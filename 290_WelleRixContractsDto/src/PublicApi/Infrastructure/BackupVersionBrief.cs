/*
 * Describes one backup version: its timestamps, id and label, hash values, source virtual machine
 * and path, the backup location that holds it, format and realm details, and an extra-info string
 * that is already serialized.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    public class BackupVersionBrief
    {
        /// <summary>
        /// Gives every new instance an empty BackupLocationBrief, so a builder can fill the
        /// location's members without allocating one first. A later set, including a set to null,
        /// replaces it.
        /// </summary>
        public BackupVersionBrief()
        {
            BackupLocation = new BackupLocation.BackupLocationBrief();
        }

        [System.Runtime.Serialization.DataMember]
        public string TimeStamp { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string FileNameFriendlyTimeStamp { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string Id { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string Label { get; set; }
        [System.Runtime.Serialization.DataMember]
        public bool IsPrimary { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string EcHash { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string ActiveEcHashInKeyStore { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string OriginalVirtualMachineName { get; set; }
        [System.Runtime.Serialization.DataMember]
        public BackupLocation.BackupLocationBrief BackupLocation { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string SourcePath { get; set; }
        [System.Runtime.Serialization.DataMember]
        public int VersionFormat { get; set; }
        /// <summary>
        /// RealmId is a non-nullable Guid, so an unset value is Guid.Empty rather than null.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public System.Guid RealmId { get; set; }
        /// <summary>
        /// Holds the extra information as text. This type does not parse it.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string SerializedBackupVersionExtraInfo { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string CustomerId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string RootFolderName { get; set; }
        [System.Runtime.Serialization.DataMember]
        public WelleRix.Contracts.Dto.Enums.Common.BackupHistoryConsistencyType ConsistencyType { get; set; }
        [System.Runtime.Serialization.DataMember]
        public BackupLocation.RealmSelectorBrief RealmSelector { get; set; }
    }
}
