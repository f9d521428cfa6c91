using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs
{
    /// <summary>
    /// The members are not in numeric order (SimulateBackup is 6) and 4 and 13 are unused; compare
    /// and store by number, never by position.
    /// </summary>
    [DataContract]
    public enum JobOperationType
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        Backup = 1,
        /// <summary>
        /// Listed out of numeric order, so keep its explicit value when reordering.
        /// </summary>
        [EnumMember]
        SimulateBackup = 6,
        [EnumMember]
        SeedToDisk = 2,
        [EnumMember]
        Restore = 3,
        [EnumMember]
        Migrate = 5,
        [EnumMember]
        OffsiteBackup = 7,
        [EnumMember]
        SecondaryRemoteRestore = 8,
        [EnumMember]
        Verification = 9,
        [EnumMember]
        DedupRebuild = 10,
        [EnumMember]
        InstantBoot = 11,
        [EnumMember]
        SeedImport = 12,
        [EnumMember]
        BackupLocationOptimization = 14,
        [EnumMember]
        DiskRestore = 15,
        [EnumMember]
        RetentionCleanup = 16,
        [EnumMember]
        HostDisconnected = 17,
        [EnumMember]
        ConfigBackup = 18,
        [EnumMember]
        Replication = 19,
        [EnumMember]
        ReplicationImport = 20,
        [EnumMember]
        AOSConfigBackup = 21,
        [EnumMember]
        FreeSpaceWizard = 22,
        [EnumMember]
        BackupAndVerify = 23,
        [EnumMember]
        CopyBackups = 24,
        [EnumMember]
        VmRestore = 25,
        [EnumMember]
        VmFileRestore = 26,
        [EnumMember]
        FastReplicaRestore = 27,
        [EnumMember]
        Export = 28,
        [EnumMember]
        DeleteBackup = 29,
        [EnumMember]
        AzureArchive = 30,
        [EnumMember]
        AcqVssWriter = 31,
        [EnumMember]
        OnsiteBackupFull = 32,
        [EnumMember]
        OnsiteBackupImmutable = 33,
        [EnumMember]
        NodeJournalsMigration = 34,
        [EnumMember]
        ReplicaInstantBoot = 35,
        [EnumMember]
        ReplicaFailover = 36,
        [EnumMember]
        ReplicaVerification = 37,
        [EnumMember]
        ReplicaPromote = 38,
        [EnumMember]
        ReplicaDr = 39,
        [EnumMember]
        Replica = 40,
        [EnumMember]
        ReplicationUpdate = 41,
        [EnumMember]
        RestorePointsPruning = 42,
        [EnumMember]
        RemoteVerification = 43,
        [EnumMember]
        OffsiteReplication = 44,
        [EnumMember]
        NativeBackup = 45,
        [EnumMember]
        ContinuousDataProtectionPruning = 46,
        [EnumMember]
        CheckLicense = 47,
        [EnumMember]
        CdpBackup = 48,
        [EnumMember]
        AzureBackup = 49,
        [EnumMember]
        VeeamBackup = 50,
        [EnumMember]
        RestoreAsClone = 51,
        [EnumMember]
        OffsiteCopyCancel = 52,
        [EnumMember]
        DeactivatedAzureTest = 53,
        [EnumMember]
        FailoverGeneralChecks = 54,
        [EnumMember]
        RemoteBackup = 55,
        [EnumMember]
        ReplicateFromPrimary = 56,
        [EnumMember]
        RestoreFull = 57,
        [EnumMember]
        RestoreByExpress = 58
    }
}
