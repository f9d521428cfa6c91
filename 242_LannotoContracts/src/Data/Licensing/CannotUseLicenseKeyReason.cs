/*
 * Reasons a license key cannot be used; each value is serialized by its member name.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Licensing
{
    [DataContract]
    public enum CannotUseLicenseKeyReason
    {
        /// <summary>
        /// None is the zero value, so an unset field reads as None.
        /// </summary>
        [EnumMember]
        None,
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
        LicenseAlreadyInUse
    }
}
