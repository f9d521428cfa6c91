/*
 * License editions numbered in declaration order from Trial at zero; Unknown is five and
 * UnlimitedPlus six, so appending new names keeps earlier values.
 */
using System.Runtime.Serialization;

namespace Lannoto.EndPointBackup.Contracts.Data.Licensing
{
    [DataContract]
    public enum LicenseKeyEdition
    {
        [EnumMember]
        Trial = 0,

        [EnumMember]
        Freeware,

        [EnumMember]
        Standard,

        [EnumMember]
        Unlimited,

        [EnumMember]
        Custom,

        // Use this for invalid license key.
        [EnumMember]
        Unknown,

        [EnumMember]
        UnlimitedPlus
    }
}
