using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.HostManagement
{
    /// <summary>
    /// SubAgentNotRunning means the host can be reached but its agent service is not running.
    /// </summary>
    [DataContract]
    public enum InfrastructureStatus
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        Online,
        [EnumMember]
        Offline,
        [EnumMember]
        Limited,
        [EnumMember]
        Busy,
        [EnumMember]
        SubAgentNotRunning,
        [EnumMember]
        Healthy,
        [EnumMember]
        Maintenance,
        [EnumMember]
        Unaccounted,
        /// <summary>
        /// A cluster node whose cluster service is paused.
        /// </summary>
        [EnumMember]
        Paused,
        [EnumMember]
        Removed,
        // Appended for the engine's infrastructure tree (221): a node in its usual state, and a
        // node whose parent is gone.
        [EnumMember]
        Normal,
        [EnumMember]
        Orphan,
        // Appended for the engine (221), which names them.
        [EnumMember] Protected = 13
    }
}
