/*
 * Describes one restorable backup version: its time with a timezone offset and id, a format
 * number, realm and customer ids, root and backup folder names, extra info kept as a serialized
 * string, a realm selector, a consistency type and a hash string.
 */
using System;
using WelleRix.Contracts.Dto.Enums.Common;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.InstructionResponses
{
    [DataContract]
    public class RestorableDataVersionDetails
    {
        [DataMember]
        public DateTime Version { get; set; }
        [DataMember]
        public int TimezoneOffset { get; set; }
        [DataMember]
        public string TimezoneId { get; set; }
        [DataMember]
        public int VersionFormat { get; set; }
        [DataMember]
        public Guid RealmId { get; set; }

        [DataMember]
        public string CustomerId { get; set; }

        [DataMember]
        public string RootFolderName { get; set; }
        /// <summary>
        /// Stays a string here, and this class does not define its format.
        /// </summary>
        [DataMember]
        public string SerializedBackupVersionExtraInfo { get; set; }
        [DataMember]
        public RealmSelector RealmSelector { get; set; }
        [DataMember]
        public BackupHistoryConsistencyType ConsistencyType { get; set; }
        [DataMember]
        public string EcHash { get; set; }
        [DataMember]
        public string BackupFolderPath { get; set; }
    }
}
