namespace Lannoto.UI.Service.Interface.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class BackupVersionBrief
    {
        [DataMember]
        public string TimeStamp { get; set; }

        [DataMember]
        public string FileNameFriendlyTimeStamp { get; set; }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Label { get; set; }

        [DataMember]
        public bool IsPrimary { get; set; }

        [DataMember]
        public string EcHash { get; set; }

        [DataMember]
        public string ActiveEcHashInKeyStore { get; set; }

        [DataMember]
        public BackupLocationBrief BackupLocation { get; set; }

        /// <summary>
        /// Computed property to facilitate the distinguishing of virtual machine and respository backups with the same base file name
        /// </summary>
        [DataMember]
        public string SourcePath { get; set; }

        /// <summary>
        /// BackupLocation starts out as an empty brief, so it is not null for instances built
        /// locally.
        /// </summary>
        public BackupVersionBrief()
        {
            this.BackupLocation = new BackupLocationBrief();
        }
    }
}
