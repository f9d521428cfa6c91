/*
 * Backup location availability as a data contract; Available aliases Connected (one), Failed
 * aliases NotConnected (two), and every name is marked EnumMember.
 */
using System.Runtime.Serialization;

namespace Lannoto.EndPointBackup.Contracts.Data.LocationManagement
{

    [DataContract]
    public enum BackupLocationAvailablityStatus
    {
        [EnumMember]
        Unknown,

        [EnumMember]
        Connected,

        [EnumMember]
        NotConnected,

        [EnumMember]
        IncorrectCredentials,

        [EnumMember]
        NoWriteAccess,
        [EnumMember] Available = Connected,
        [EnumMember] Failed = NotConnected
    }

}
