using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.SandboxRestore
{
    /// <summary>
    /// TestRestore is 0 and is the default.
    /// </summary>
    [DataContract]
    public enum SandboxRestoreType
    {
        [EnumMember]
        TestRestore,
        [EnumMember]
        Verification,
        [EnumMember]
        Replica,
        [EnumMember]
        ReplicaDR,
        // Appended for the job scheduler (250): a sandbox restore that runs on its schedule.
        [EnumMember]
        Automatic,
        // Appended for the engine (221), which names them.
        [EnumMember] VirtualDisk = 5
    }
}
