/*
 * Serializable description of a mail database inside a backup: backup drive and restore paths,
 * local and UTC timestamps as strings, the database file location, an encryption flag with its
 * password, the host type and extra backup version info in serialized text form. HostType here is
 * an enum, unlike the int host types in EnableReplicationBrief.
 */
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class ExchangeStreamBrief
    {
        [DataMember]
        public string BackupDrivePath { get; set; }

        [DataMember]
        public string DtRestorePath { get; set; }

        [DataMember]
        public string Timestamp { get; set; }

        [DataMember]
        public string UtcTimestamp { get; set; }

        [DataMember]
        public string EdbLocation { get; set; }

        [DataMember]
        public bool Encrypted { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public HostType HostType { get; set; }

        [DataMember]
        public string SerializedBackupVersionExtraInfo { get; set; }
    }
}
