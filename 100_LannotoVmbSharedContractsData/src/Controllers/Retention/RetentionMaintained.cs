/*
 * Whether retention is kept by time period (0) or by quota (1).
 */
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Controllers.Retention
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
