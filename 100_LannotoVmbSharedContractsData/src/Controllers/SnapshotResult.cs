using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Controllers
{
    /// <summary>
    /// None is 0, so a snapshot never attempted is distinct from Failure at 2.
    /// </summary>
    [DataContract]
    public enum SnapshotResult
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        Success = 1,
        [EnumMember]
        Failure = 2,
        [EnumMember]
        CrashConsistent = 3,
        [EnumMember]
        Removed = 4,
    }
}
