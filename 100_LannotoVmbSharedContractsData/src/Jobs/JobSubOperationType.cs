using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs
{
    /// <summary>
    /// None is 0, so a plain operation has no sub-type.
    /// </summary>
    [DataContract]
    public enum JobSubOperationType
    {
        [EnumMember]
        None = 0,

        [EnumMember]
        SandboxRestore = 1,

        [EnumMember]
        ReverseSeed = 2,

        [EnumMember]
        ReplicationAdd = 3,

        [EnumMember]
        ReplicationAttach = 4,

        [EnumMember]
        CrossPlatform = 5,
        [EnumMember]
        Verification = 6,
        [EnumMember]
        FullVerification = 7,
        [EnumMember]
        RemoteNoneIncremental = 8,
        [EnumMember]
        Restore = 9,
        // The start and stop of a replication session.
        [EnumMember]
        ReplicationStart = 10,
        [EnumMember]
        ReplicationStop = 11,
        [EnumMember]
        RemoteBackupAsDiff = 12,
        // Appended for the MSP configuration provider, which leaves file level restore schedules alone.
        [EnumMember]
        FileLevelRestore = 13,
        // Appended for the job scheduler (250): a backup that also replicates, and its name for a
        // sandbox restore.
        [EnumMember]
        Replication = 14,
        Sandbox = SandboxRestore,
        // Appended for the MSP client (294), which names them.
        [EnumMember] Backup = 15,
        [EnumMember] InitialCopy = 16,
        [EnumMember] IncrementalSync = 17,
        [EnumMember] ReverseReplication = 18,
        [EnumMember] Continuous = 19,
        [EnumMember] Undefined = 20,
        // A plain primary job.
        Primary = None,
        // The job handler's (281) names for the same kinds.
        RunOnceReplication = Replication,
        BACKUP_WITH_REPLICATION = Replication,
        UNDEFINED_OR_DEFAULT = None,
        Any = None,
        // The offsite server library's (264) names.
        Reverse = ReverseSeed,
        // The job handler's controller manager (281): a restore to another platform.
        RestoreToCrossPlatform = CrossPlatform,
        [EnumMember] SeedCopy = 21,
        // Appended for the engine (221), which names them.
        [EnumMember] BackupSchedule = 22,
        // The QA console (165): the sandbox restore made to check a remediation (value chosen in this build).
        [EnumMember] SandboxRestoreForRemediation = 23
    }
}
