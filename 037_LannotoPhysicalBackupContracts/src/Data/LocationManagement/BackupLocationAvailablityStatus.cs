/*
 * Results of IAgentService.VerifyNetworkBackupLocation, serialized by name; Unknown (0) is the
 * default and SomeException (5) is the last member.
 */
using System.Runtime.Serialization;

namespace Lannoto.PhysicalBackup.Contracts.Data.LocationManagement
{
    [DataContract]
    public enum BackupLocationAvailablityStatus
    {
        [EnumMember]
        Unknown = 0,

        [EnumMember]
        Connected,

        [EnumMember]
        NotConnected,

        [EnumMember]
        IncorrectCredentials,

        [EnumMember]
        NoWriteAccess,

        [EnumMember]
        SomeException
    }
}
