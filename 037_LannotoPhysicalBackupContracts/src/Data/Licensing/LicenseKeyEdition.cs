/*
 * License editions, serialized by name; Trial is zero and so the default, Unknown is 5 and
 * UnlimitedPlus is 6.
 */
using System.Runtime.Serialization;

namespace Lannoto.PhysicalBackup.Contracts.Data.Licensing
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
        [EnumMember]
        Unknown,
        [EnumMember]
        UnlimitedPlus
    }
}
