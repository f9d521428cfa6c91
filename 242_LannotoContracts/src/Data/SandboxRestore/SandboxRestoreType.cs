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
        ReplicaDR
    }
}
