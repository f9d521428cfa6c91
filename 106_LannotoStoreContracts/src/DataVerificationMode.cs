/*
 * Verification levels for stored blocks, all DataContract enum members; None comes last, so its
 * value is 3.
 */
using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts
{
    [DataContract]
    public enum DataVerificationMode
    {
        [EnumMember]
        CheckBlockExist,
        [EnumMember]
        CheckBlockHeader,
        [EnumMember]
        CheckBlockTreatedChecksum,
        [EnumMember] None,
    }
}
