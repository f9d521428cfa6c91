/*
 * Reasons a license key cannot be used, sent by name through data contract serialization; None (0)
 * is the default, and Unknown sits at 8.
 */
using System.Runtime.Serialization;

namespace Lannoto.PhysicalBackup.Contracts.Data.Licensing
{
    [DataContract]
    public enum CannotUseLicenseKeyReason
    {
        [EnumMember]
        None = 0,

        [EnumMember]
        BlackListed,

        [EnumMember]
        Expired,

        [EnumMember]
        MaxActivationsReached,

        [EnumMember]
        WrongProductVersion,

        [EnumMember]
        InvalidKey,

        [EnumMember]
        ClusterSupportRequired,

        [EnumMember]
        ConnectionIssue,

        [EnumMember]
        Unknown,

        [EnumMember]
        ProductConnectedToCloud
    }
}
