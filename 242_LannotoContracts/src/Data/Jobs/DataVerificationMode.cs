/*
 * Data-contract enum of data verification depth, numbered 0 to 3 in declaration order;
 * CheckBlockTreatedChecksum is the default.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs
{
    [DataContract]
    public enum DataVerificationMode
    {
        [EnumMember]
        CheckBlockTreatedChecksum,

        [EnumMember]
        CheckBlockHeader,

        [EnumMember]
        WholeRDFIncludingHeaderCheck,

        [EnumMember]
        DataPayloadOnlyNoHeaderCheck
    }
}
