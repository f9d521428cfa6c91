// ReSharper disable InconsistentNaming

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased
{
    /// <summary>
    /// Category byte stored with each record; values are not in numeric order and must stay fixed
    /// once written.
    /// </summary>
    public enum Categories : byte
    {
        /// <summary>
        /// 0xff is the highest byte value and lies outside the assigned range 0–20.
        /// </summary>
        Invalid = 0xff,
        FreeSpaceDb = 0,
        LifetimeDb = 1,
        MappingDb = 2,
        VersionInfo = 3,
        VmConfig = 4,
        BackupData = 5,
        RawDataFile = 6,
        BlackBlockListDb = 7,
        PartialMappingDb = 8,
        InterimMappingDb = 9,
        PartialInterimMappingDb = 16,
        CustomFile = 18,
        BlockSizes = 20,
        LastSuccessfulBackup = 10,
        LinkMaster = 11,
        Lifespan = 12,
        LinkMerging = 13,
        LinkSolo = 14,
        IntegrityCheck = 15,
        LinkMerged = 17,
        UnlinkAllEntityBlocks = 19,
        // Categories of the later generations of the deduplication provider, numbered after
        // the highest assigned value (BlockSizes = 20) so that no two share a byte.
        FileSystem = 21,
        FileSystemTreated = 22,
        VssConfig = 23,
        VmwareVmConfig = 24,
        BackedUpItemMetadata = 25,
        BackedUpVolumeMetadata = 26,
        WriterMetadata = 27,
        VmSignature = 28,
        EntityLifetimeContents = 29,
        FreeSpaceLifetime = 30,
        Revisions = 31,
        RestrictedDelta = 32,
        ConfigEquivalencyDB = 33,
        ActiveRCTDB = 34,
        DiskMappingDB = 35,
        DedupDB = 36,
        KillListDB = 37,
        VolumeSnapshotRelationDB = 38,
        CheckpointDB = 39,
        BitlevelTablesDB = 40,
        ActiveReplicaDB = 41,
        OldLayoutMarkerDB = 42,
        ActiveLifetimeDatabase = 43,
        // Protection database of the offsite (S3) stores; it has no object of its own in the bucket.
        OffsiteProtectionDb = 44,
        // Appended for the offsite server library (264), which names them.
        Entity = 30,
        EntityList = 31,
    }
}
