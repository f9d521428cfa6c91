/*
 * Outcomes of a connection test, marked DataContract with every member an EnumMember, so the
 * serializer sends each member by name; Unknown (0) is the default.
 */
using System.Runtime.Serialization;

namespace Lannoto.PhysicalBackup.Contracts.Data.ConnectionStatus
{
    [DataContract]
    public enum ConnectionStatus
    {
        [EnumMember]
        Unknown = 0,

        [EnumMember]
        Success,

        [EnumMember]
        Failed,

        [EnumMember]
        FailedAuthentication,

        [EnumMember]
        InvalidCredentials,

        [EnumMember]
        AlreadyManaged,

        [EnumMember]
        RestrictedModeOn,

        [EnumMember]
        LicenseUnlicensed
    }
}
