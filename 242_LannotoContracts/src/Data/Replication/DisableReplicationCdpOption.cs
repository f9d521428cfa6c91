using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Replication
{
    /// <summary>
    /// Disable is 0, so a default value of this type means Disable.
    /// </summary>
    [DataContract]
    public enum DisableReplicationCdpOption
    {
        [EnumMember]
        Disable,
        [EnumMember]
        LeaveEnabled,
        // Appended for the engine (221), which names them.
        [EnumMember] EnforceSeed = 2
    }
}
