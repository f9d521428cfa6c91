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
        // The secondary target logic's (254) name for the offsite copy, whose target it writes as a seed.
        RemoteBackup = OffsiteBackup,
        [EnumMember]
        ReplicateFromPrimary = 56,
        [EnumMember]
        RestoreFull = 57,
        [EnumMember]
        RestoreByExpress = 58,
        // Appended for the activity processor, which hides pending jobs of these types: a job that
        // cannot run yet, and a job grouping a hypervisor with its cluster.
        [EnumMember]
        JobUnexecutable = 59,
        [EnumMember]
        UnionHypervisorAndCluster = 60,
        // The name most callers give the offsite copy job.
        OffsiteCopy = OffsiteBackup,
        // The names the maintenance scheduler (205) gives the jobs its routines run.
        ExecuteRetentionCleanup = RetentionCleanup,
        ExecuteBackupConfigRoutine = ConfigBackup,
        ExecuteVirtualDiskOptimizationNoWarning = BackupLocationOptimization,
        // The names the job scheduler (250) gives its scheduled jobs: a sandbox restore is a
        // restore (under a new name), a startup verification boots a backup to verify it.
        Cdp = CdpBackup,
        OffsiteBackupCopy = OffsiteBackup,
        SandboxRestore = Restore,
        StartupVerification = Verification,
        // Appended for the MSP client (294), which names them.
        [EnumMember] BackupHyperV = 61,
        [EnumMember] BackupVmware = 62,
        [EnumMember] ReplicationHyperV = 63,
        [EnumMember] ReplicationVmware = 64,
        [EnumMember] ActiveSync = 65,
        [EnumMember] ReplicationPlannedFailover = 66,
        [EnumMember] BackupAgentVhdOnLocalDrive = 67,
        [EnumMember] BackupCloud = 68,
        [EnumMember] ReplicationCloud = 69,
        [EnumMember] ActiveSyncCloud = 70,
        [EnumMember] BackupAgentFile = 71,
        [EnumMember] BackupAgentFolder = 72,
        [EnumMember] BackupAgentPhysical = 73,
        [EnumMember] SbsCohoAddition = 74,
        [EnumMember] SbsCohoDeletion = 75,
        [EnumMember] RecoveryRealVm = 76,
        [EnumMember] RecoveryNutanix = 77,
        [EnumMember] RecoveryAzure = 78,
        [EnumMember] Undefined = 79,
        [EnumMember] Retention = 80,
        [EnumMember] LocalRetentionMerge = 81,
        [EnumMember] LannotoSelfBackup = 82,
        // A primary backup, and a restore from an offsite location.
        BackupToDisk = Backup,
        // The engine's manual RDF shrink (221), a backup location optimization.
        OptimizeOffsite = BackupLocationOptimization,
        OffsiteRestore = SecondaryRemoteRestore,
        // The upper-case name some callers (168, 281) give a backup.
        BACKUP = Backup,
        // The job handler's (281) names: other spellings of the types above, and the types it
        // names that no other part does (values chosen in this build, from 200).
        Offsite = OffsiteBackup,
        OffSiteCopy = OffsiteBackup,
        OFFSITE_COPY = OffsiteBackup,
        ConfigSync = ConfigBackup,
        InstantRecovery = InstantBoot,
        INSTANT_RESTORE = InstantBoot,
        RestoreFiles = VmFileRestore,
        RESTORE = Restore,
        CDP_REPLICATE = Replication,
        [EnumMember] Cleanup = 200,
        [EnumMember] PerformanceTest = 201,
        [EnumMember] Virtualise = 202,
        [EnumMember] CopyReplica = 203,
        [EnumMember] RESTORE_AND_START = 204,
        [EnumMember] FLUSH_CLUSTER_CONFIG = 205,
        [EnumMember] MODIFY_OS_SERVICES = 206,
        [EnumMember] AGENT_VM_NAME_RESET_REGISTRY_CHANGE = 207,
        [EnumMember] CREATE_NEW_CLUSTER = 208,
        [EnumMember] ADD_BARE_METAL_RECOVERY_TEMPLATE_TEST = 209,
        [EnumMember] BACKFLUSH = 210,
        // The instant boot manager's (217) name for the job that starts an instant boot.
        StartInstantBoot = InstantBoot,
        // The offsite server library's (264) names: the jobs the agent starts on the server (offsite copy, offsite restore, retention, seed import, configuration backup, free space) and the history's operation kinds.
        RemoteSecondaryBackup = OffsiteBackup,
        VMOffsiteBackup = OffsiteBackup,
        VmOffsiteCopy = OffsiteBackup,
        RemoteSecondaryRestore = SecondaryRemoteRestore,
        RemoteRetentionCleanup = RetentionCleanup,
        SeededImport = SeedImport,
        AosConfigBackup = AOSConfigBackup,
        RemoteFreeSpaceWizard = FreeSpaceWizard,
        CopyOfBackup = CopyBackups,
        [EnumMember] ReverseSeedExport = 211,
        [EnumMember] RemoteSecondaryReplicationSeedImport = 212,
        [EnumMember] BackupToSeed = 213,
        [EnumMember] CentralBackup = 214,
        [EnumMember] CentralRetention = 215,
        [EnumMember] CentralRetentionSnapshot = 216,
        [EnumMember] Custom_Replication_AOSConfig = 217,
        [EnumMember] FreeSpaceWizardEnd = 218,
        [EnumMember] MigrationRestore = 219,
        [EnumMember] OffsiteCopyMaintenance = 220,
        [EnumMember] OffsiteCopyReplicationSync = 221,
        [EnumMember] OffsiteCopySync = 222,
        [EnumMember] RefreshCbt = 223,
        [EnumMember] ScheduledRetentionCleanup = 224,
        [EnumMember] SelfRetentionDelete = 225,
        [EnumMember] VerificationByBackup = 226,
        // The job handler's controller manager (281): a secondary (offsite) backup, which shares
        // the offsite copy's controller; its other names for existing operations.
        [EnumMember] SecondaryBackup = 227,
        BackupSimulation = SimulateBackup,
        SecondaryRestore = SecondaryRemoteRestore,
        InstantRestore = InstantBoot,
        FreeSpaceWizardOperation = FreeSpaceWizard,
        // Appended for the engine (221), which names them.
        [EnumMember] RestoreOverlay = 228,
        [EnumMember] BackupSource = 229,
        [EnumMember] OffsiteReset = 230,
        [EnumMember] ResetSquareCrescentEula = 231,
        [EnumMember] RestoreExchange = 232,
        [EnumMember] RestoreExchangeSbl = 233,
        [EnumMember] AgentBackup = 234,
        [EnumMember] Seeding = 235,
        [EnumMember] OffsiteServerSideSubJob = 236,
        [EnumMember] RestoreDestinationSide = 237,
        [EnumMember] RestorePreviousBackup = 238,
        [EnumMember] SourceSideGenericValidation = 239,
        [EnumMember] SingleSolutionDiskRestore = 240,
        [EnumMember] BackupFromCdpToDataStore = 241,
        [EnumMember] RestoreFromCdpToHost = 242,
        [EnumMember] CopyBackupsToArchive = 243,
        [EnumMember] ReplicateVMsToAP = 244,
        [EnumMember] Test = 245,
        [EnumMember] VirtualLab = 246,
        [EnumMember] DatastoreMaintenance = 247,
        [EnumMember] BackfillFromCdpToDataStore = 248,
        [EnumMember] BackfillFromCdpToHost = 249,
        [EnumMember] CopyServerSettingsToLannotoHost = 250,
        [EnumMember] VirtualDiskSandboxRestore = 251,
        [EnumMember] VirtualMachineSandboxRestore = 252,
        [EnumMember] MountRestore = 253,
        [EnumMember] ImportToProvider = 254
    }
}
