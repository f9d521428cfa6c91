using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Scheduler
{
    /// <summary>
    /// Unknown is 0, so an unset status reads as Unknown.
    /// </summary>
    public enum VirtualMachineStateCurrentStatus
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        Running,
        [EnumMember]
        Idle,
        [EnumMember]
        Queued
    }
}
