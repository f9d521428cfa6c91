/*
 * Data contract enum of grid item kinds; Email is its only member.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.FileLevelRestore
{
    [DataContract]
    public enum GridItemType
    {
        [EnumMember]
        Email
    }
}
