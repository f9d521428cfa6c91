/*
 * Connection outcomes as a data contract; every member carries EnumMember, so all six names
 * serialize, and Unknown is the default zero.
 */
using System.Runtime.Serialization;

namespace Lannoto.EndPointBackup.Contracts.Data.ConnectionStatus
{

    [DataContract]
    public enum ConnectionStatus
    {
        [EnumMember]
        Unknown,

        [EnumMember]
        Success,

        [EnumMember]
        Failed,

        [EnumMember]
        FailedAuthentication,

        [EnumMember]
        InvalidCredentials,

        [EnumMember]
        AlreadyManaged
    }

}
