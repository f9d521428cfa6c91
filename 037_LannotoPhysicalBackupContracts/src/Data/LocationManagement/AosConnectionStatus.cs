/*
 * Results of IAgentService.TestAosConnection, serialized by name through the data contract;
 * Unknown (0) is the default and StorageNotFound is 5.
 */
using System.Runtime.Serialization;

namespace Lannoto.PhysicalBackup.Contracts.Data.LocationManagement
{
    [DataContract]
    public enum AosConnectionStatus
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
        Unsupported,

        [EnumMember]
        StorageNotFound
    }
}
