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
        Queued,
        // Appended for the job scheduler (250): its job is sent and not yet reported back.
        [EnumMember]
        Triggered,
        // The job handler's (281) names, and a job that failed (appended).
        InQueue = Queued,
        InProgress = Running,
        Active = Running,
        [EnumMember] Failed = 10
    }
}
