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
        // The offsite server library's (264) names: a discovered host that can be added, one already added, one no longer found.
        Valid = New,
        AlreadyAdded = Configured,
        NotFoundInEnvironment = Stale,
        [EnumMember] Managed = 5,
        [EnumMember] Standalone = 6,
    }
}
