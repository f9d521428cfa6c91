using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs
{
    /// <summary>
    /// Unknown is value 0; Cdp comes last so earlier numbers stay stable.
    /// </summary>
    [DataContract]
    public enum TriggerType
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        Manual,
        [EnumMember]
        Msp,
        [EnumMember]
        Schedule,
        [EnumMember]
        Cdp,
        [EnumMember]
        ExternalApi,
        [EnumMember]
        Retry,
        [EnumMember]
        OnlineBackupPermissionRequest,
        [EnumMember]
        Unattended,
        // Appended for the activity processor, which hides pending jobs of these triggers: jobs
        // the agent queues at its start and jobs waiting in a queue behind another.
        [EnumMember]
        OnStartup,
        [EnumMember]
        Queuing,
        // The name the maintenance scheduler (205) gives a scheduled trigger.
        Scheduled = Schedule,
        // The job scheduler's (250) names: no trigger due, and a continuous-protection milestone.
        None = Unknown,
        ScheduledMilestone = Cdp,
        // Appended for the MSP client (294), which names them.
        [EnumMember] NewVmInBackedUpGroup = 11,
        [EnumMember] VmAssociation = 12,
        [EnumMember] Api = 13,
        // The job handler's (281) names: API, user and backup schedules, continuous protection,
        // and a mesh trigger no other part names (appended).
        API = ExternalApi,
        UserSchedule = Schedule,
        ScheduledBackup = Schedule,
        CdpSchedule = Cdp,
        [EnumMember] Mesh = 50,
        // The instant boot manager's (217) name for a job its operator started.
        CustomByOperator = Manual,
        // Appended for the engine (221), which names them.
        [EnumMember] Agent = 51,
        [EnumMember] ScheduledCatchUp = 52
    }
}
