/*
 * Reasons a license key cannot be used; None is zero, Unknown is pinned at eight, and Invalid and
 * ReadyToActivate alias InvalidKey and None.
 */
using System.Runtime.Serialization;

namespace Lannoto.EndPointBackup.Contracts.Data.Licensing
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
        Unknown = 8,
        /// <summary>
        /// These two aliases lack EnumMember, unlike every other name in this data contract.
        /// </summary>
        Invalid = InvalidKey,
        ReadyToActivate = None
    }
}
