/*
 * Editions a license key can carry. Trial, not Unknown, is the zero value, so an unset field reads
 * as Trial.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Licensing
{
    [DataContract]
    public enum LicenseKeyEdition
    {
        [EnumMember]
        Trial,
        [EnumMember]
        Freeware,
        [EnumMember]
        Standard,
        [EnumMember]
        Unlimited,
        [EnumMember]
        Custom,
        [EnumMember]
        Unknown,
        [EnumMember]
        UnlimitedPlus
    }
}
