/*
 * Data-contract enum numbered from 1, so the default value 0 names no member.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.InstantBoot
{
    [DataContract]
    public enum InstantBootType
    {
        [EnumMember]
        Type1 = 1,
        [EnumMember]
        Type2 = 2
    }
}
