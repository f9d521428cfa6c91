/*
 * Data contract enum that records whether all, not all, or none of the items are compressed.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.History
{
    [DataContract]
    public enum VmCompression
    {
        [EnumMember]
        AllCompressed,
        [EnumMember]
        NotAllCompressed,
        [EnumMember]
        NoneCompressed
    }
}
