using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    /// <summary>
    /// Unknown is value 0 and the default for an unset status; append new states at the end.
    /// </summary>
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
        ConfigurationIssue,
    }
}
