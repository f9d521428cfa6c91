using System.Runtime.Serialization;

namespace Lannoto.Store.Foundation.Contracts.FileDetails
{
    /// <summary>
    /// The numeric values are serialized through DataContract and stored as a byte, so existing
    /// values must never be renumbered or reused. New members need unused numbers.
    /// </summary>
    [DataContract]
    public enum FileCategory : byte
    {
        /// <summary>
        /// 255 is the largest value a byte can hold, which keeps it clear of every real category.
        /// </summary>
        [EnumMember]
        Invalid = 255,

        [EnumMember]
        MappingDb = 2,  //MappingDb - inaccurately named, addresses to bricks (AKA Payload blocks) which comprise a block in MappingDb (AKA Mapping group block)

        [EnumMember]
        VmConfig = 4, // Stores VM config of the protected VMs

        [EnumMember]
        LegacyBlackBlockListDb = 7,  // URL goes to the Black Block List of all of the PPFs (Pools Payload Factories)

        [EnumMember]
        BlackBlockListDb = 29, // URL goes to the Black Block List of all of the PPFs (Pools Payload Factories)

        [EnumMember]
        InterimMappingDb = 9, // Midway Mapping lists between 2 backups

        [EnumMember]
        LastSuccessfulBackup = 10, 

        [EnumMember]
        LinkMaster = 11,   // Link Master List

        [EnumMember]
        Lifespan = 12,

        [EnumMember]
        LinkSolo = 14, // Link Solo List for the given Mapping Group

        [EnumMember]
        IntegrityCheck = 15, // Used To check integrity of the given file list  

        /// <summary>
        /// Value 18 stays reserved for this member, and the name PPF must not return as a category.
        /// </summary>
        [EnumMember]
        CustomFile = 18, // Used to be PPF. PPF is no longer a category.

        [EnumMember]
        PagedPayloadFile = 20, // Represents PayloadFactory Payload Information

        [EnumMember]
        RetentionCleanupCutoff = 21,

        [EnumMember]
        EntityDetails = 22, // Entity/PPF info needed by the cloud engine

        [EnumMember]
        PPFStatistics = 23, // PPF statistics necessary for Cloud engine

        /// <summary>
        /// Retained so that files written with value 24 can still be read.
        /// </summary>
        [EnumMember]
        LegacyHealthMonitorContinuationInfo = 24, // Deprecated in favor of HealthMonitorContinuationInfo, since Health Monitoring became an Automated mechanism

        [EnumMember]
        HealthMonitorContinuationInfo = 30, // Information about last _but_ one processed PPF, for continuation purposes.

        [EnumMember]
        PPFMetadata = 26, // PPF metadata needed by the cloud engine 

        [EnumMember]
        EntityMiscFile = 28, // Entity + File name based file category

        // Names under which other parts of the product address the categories above (aliases stay
        // out of the data contract, which keeps one name a value).
        DeadLink = MappingDb,
        Milestone = MappingDb,
        EntityMilestone = MappingDb,
        Map = MappingDb,
        Mapping = MappingDb,
        Map_Milestone = MappingDb,
        EntityMappings = MappingDb,
        MAPPING = MappingDb,
        LivingLink = InterimMappingDb,
        Interim = InterimMappingDb,
        InterimMetadataProvider = InterimMappingDb,
        Map_Interim = InterimMappingDb,
        EntityInterims = InterimMappingDb,
        Cfg = VmConfig,
        CfgId = VmConfig,
        Configuration = VmConfig,
        VmConfigurationFile = VmConfig,
        DeadPpfCollector = LegacyBlackBlockListDb,
        LegacyBlacklistDatabase = LegacyBlackBlockListDb,
        LegacyBlacklistDbFile = LegacyBlackBlockListDb,
        BLDB = BlackBlockListDb,
        BlackList = LegacyBlackBlockListDb,
        BlacklistDatabase = BlackBlockListDb,
        BlacklistDb = BlackBlockListDb,
        BlacklistDbFile = BlackBlockListDb,
        GarbageCollectionMap = BlackBlockListDb,
        LastSuccessfulTimestamp = LastSuccessfulBackup,
        LastSuccessfulState = LastSuccessfulBackup,
        LastSuccessfulSnapshot = LastSuccessfulBackup,
        LastSuccessfulBackupInfo = LastSuccessfulBackup,
        IndividualLink = LinkMaster,
        LifespanDB = Lifespan,
        MetadataProvider = Lifespan,
        EntityLifespan = Lifespan,
        LIFESPAN = Lifespan,
        // The entity's block index that the inline retention reads (a lifespan database).
        BlockIndex = Lifespan,
        SoloLinkForEntity = LinkSolo,
        // An entity's per-version file in a data folder, as the inline retention names it.
        Version = LinkSolo,
        IntegrityLog = IntegrityCheck,
        IntegrityFile = IntegrityCheck,
        EntityCustom = CustomFile,
        Custom = CustomFile,
        PPF = PagedPayloadFile,
        PagedPayload = PagedPayloadFile,
        Payload = PagedPayloadFile,
        CloudPayload = PagedPayloadFile,
        CleanupCutoff = RetentionCleanupCutoff,
        RetentionCleanupCutoffFile = RetentionCleanupCutoff,
        SpecialTimestamp = EntityDetails,
        EntityDetailsFile = EntityDetails,
        PPFStats = PPFStatistics,
        PpfStatisticsFile = PPFStatistics,
        StatisticsCloud = PPFStatistics,
        HealthMonitor = LegacyHealthMonitorContinuationInfo,
        HealthMonitorInformation = LegacyHealthMonitorContinuationInfo,
        DeprecatedHealthContinuation = LegacyHealthMonitorContinuationInfo,
        HealthMonitorContinuation = HealthMonitorContinuationInfo,
        PPFHealthMonitorInformation = HealthMonitorContinuationInfo,
        HealthContinuationMonitor = HealthMonitorContinuationInfo,
        PartitionMarker = PPFMetadata,
        CloudPPFMetadata = PPFMetadata,
        // The cloud block manager's name for it (PM_<timestamp>.bin, stored uncompressed).
        CloudPayloadFooter = PPFMetadata,
        Misc = EntityMiscFile,
        MiscFile = EntityMiscFile,

        // Categories the foundation providers use beyond those above, numbered from 100.
        [EnumMember] FreeSpaceDb = 100,
        BP = FreeSpaceDb,
        FreeSpaceDatabase = FreeSpaceDb,
        [EnumMember] LinkMerged = 101,
        MergedRdf = LinkMerged,
        [EnumMember] LinkMerging = 102,
        [EnumMember] VersionInfo = 103,
        [EnumMember] PPFInfo = 104,
        [EnumMember] ChainRdf = 105,
        [EnumMember] Index = 106,
        [EnumMember] RemovedIndex = 107,
        // A version's mapping file (Map_M_ milestone, Map_I_ interim) and the entity's details
        // file (named after the entity in its E folder), as the realm info and sessions name them.
        TimestampedFile = MappingDb,
        EntityTimestamp = MappingDb,
        TIMESTAMP = MappingDb,
        EntityTimestampUnverified = InterimMappingDb,
        [EnumMember] EntityVersion = 110,
        Entity = EntityDetails,
        EntityMarker = EntityDetails,
        [EnumMember] BackupVolumeCatalog = 113,
        [EnumMember] OEMConfigFile = 114,
        // The entity's config file that backup sessions save by cfg id and restores read back.
        ConfigFile = VmConfig,
        // The same config file as the store deletes it with a version and uploads it as the client gives it.
        BackupDescriptor = VmConfig,
        [EnumMember] InterimChunk = 116,
        [EnumMember] PendingInterims = 117,
        [EnumMember] Metadata = 118,

        [EnumMember] OwnershipInfo = 119,
        [EnumMember] RestoreChainMetadata = 120,
        [EnumMember] LocalFile = 121,
        [EnumMember] SBLLogFolder = 122,
        [EnumMember] SBLEventLogsXmlFolder = 123,
        [EnumMember] Lifetime = 124,
        [EnumMember] PartialMap = 125,
        [EnumMember] TopLevelMap = 126,
        [EnumMember] TopLevelPartialMap = 127,
        [EnumMember] Mapping_Encrypted = 128,
        [EnumMember] Mapping_UnEncrypted = 129,
        [EnumMember] DefaultCompletedMilestone = 130,
        [EnumMember] DefaultCompletedMilestoneBitmap = 131,
        [EnumMember] DefaultCompletedMilestoneHeader = 132,
        [EnumMember] DefaultCompletedMilestoneMetadata = 133,
        [EnumMember] PagedCompletedMilestone = 134,
        [EnumMember] PagedCompletedMilestoneBitmap = 135,
        [EnumMember] PagedCompletedMilestoneHeader = 136,
        [EnumMember] PagedCompletedMilestoneMetadata = 137,
        [EnumMember] InterimEntryMetadata550 = 138,
        [EnumMember] InterimsEnvelopeMetadata550 = 139,
        [EnumMember] RECOVERY_SEED = 140,
        [EnumMember] LAST_MAPPING_CHANGE_LOG = 141,
        [EnumMember] SetMetadata = 142
    }
}
