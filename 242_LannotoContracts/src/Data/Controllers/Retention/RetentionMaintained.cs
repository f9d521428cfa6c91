/*
 * Data-contract enum of whether retention is kept by Period (0) or by Quota (1).
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Controllers.Retention
{
    [DataContract]
    public enum RetentionMaintained
    {
        [EnumMember]
        Period,
        [EnumMember]
        Quota
    }
}
