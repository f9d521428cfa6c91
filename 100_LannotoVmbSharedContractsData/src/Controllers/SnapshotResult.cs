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
        // Appended for the MSP client (294), which names them.
        [EnumMember] NotNecessary = 5,
        [EnumMember] Failed = 6,
        [EnumMember] Partial = 7,
        [EnumMember] Undefined = 8,
        // Appended for the offsite server library (264), which names them.
        [EnumMember] NoSnapshot = 9,
        [EnumMember] NotApplicable = 10,
        [EnumMember] NotSelected = 11,
    }
}
