/*
 * Data-contract enum of a VSS agent's state on a host: not required or not applicable, recommended
 * or required (each with a needs-upgrade variant), and installed, up to date or running. Its
 * thirteen members take values 0 to 12.
 */
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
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
        RequiredNeedsUpgrade,
        [EnumMember]
        NotApplicable,
        [EnumMember]
        NotInstalled,
        [EnumMember]
        UpToDate,
        [EnumMember]
        NeedsUpgrade,
        [EnumMember]
        Operational,
        [EnumMember]
        Installed
    }
}
