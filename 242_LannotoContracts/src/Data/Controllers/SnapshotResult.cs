/*
 * Data-contract enum of snapshot outcomes; None is 0, followed by Success, Failure,
 * CrashConsistent and Removed (4).
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Controllers
{
    [DataContract]
    public enum SnapshotResult
    {
        [EnumMember]
        None,
        [EnumMember]
        Success,
        [EnumMember]
        Failure,
        [EnumMember]
        CrashConsistent,
        [EnumMember]
        Removed,
    }
}
