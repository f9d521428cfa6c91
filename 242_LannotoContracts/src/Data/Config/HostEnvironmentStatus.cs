/*
 * Data-contract enum of a host environment's configuration state; Unknown is 0, followed by New,
 * Stale, Configured and ConfigurationIssue.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public enum HostEnvironmentStatus
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        New,
        [EnumMember]
        Stale,
        [EnumMember]
        Configured,
        [EnumMember]
        ConfigurationIssue
    }
}
