/*
 * Data-contract enum of a host's connection and install state, from Unknown (0) to
 * InstallInProgress (5), numbered in declaration order.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public enum HostAccessibilityStatus
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        Disconnected,
        [EnumMember]
        Connected,
        [EnumMember]
        InstallRequired,
        [EnumMember]
        UpdateRequired,
        [EnumMember]
        InstallInProgress,
    }
}
