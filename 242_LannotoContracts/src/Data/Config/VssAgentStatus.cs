/*
 * Data-contract enum of Vss agent state, from Unknown (0) through running, recommended and
 * required levels. The recommended and required levels each have a needs-upgrade variant.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public enum VssAgentStatus
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        NotRequired,
        [EnumMember]
        Running,
        [EnumMember]
        Recommended,
        [EnumMember]
        RecommendedNeedsUpgrade,
        [EnumMember]
        Required,
        [EnumMember]
        RequiredNeedsUpgrade
    }
}
