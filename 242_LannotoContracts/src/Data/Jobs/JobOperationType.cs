/*
 * Data-contract enum of job operation kinds that mixes explicit and implicit numbers, so each
 * member's value must be traced from the nearest explicit member above it.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs
{
    [DataContract]
    public enum JobOperationType
    {
        [EnumMember] 
        Unknown,
        [EnumMember] 
        Backup,
        /// <summary>
        /// SimulateBackup is pinned to 6 and numbering restarts at SeedToDisk = 2, which gives
        /// Restore 3, Retention 4 and Migrate 5.
        /// </summary>
        [EnumMember] 
        SimulateBackup = 6,
        [EnumMember] 
        SeedToDisk = 2,
        [EnumMember] 
        Restore,
        [EnumMember] 
        Retention,
        [EnumMember] 
        Migrate,
        /// <summary>
        /// Pinned to 7 because the implicit next value after Migrate (5) would be 6, which
        /// SimulateBackup already holds; the members that follow run up to AOSConfigBackup (21).
        /// </summary>
        [EnumMember] 
        OffsiteBackup = 7,
        [EnumMember] 
        OffsiteRestore,
        [EnumMember] 
        Verification,
        [EnumMember] 
        DedupRebuild,
        [EnumMember] 
        InstantBoot,
        [EnumMember] 
        SeedImport,
        [EnumMember] 
        DataVerification,
        [EnumMember] 
        RdfOptimization,
        [EnumMember] 
        DiskRestore,
        [EnumMember] 
        RetentionCleanup,
        [EnumMember] 
        HostDisconnected,
        [EnumMember]
        ConfigBackup,
        [EnumMember]
        Replication,
        [EnumMember]
        ReplicationImport,
        [EnumMember]
        AOSConfigBackup,
        // The offsite server library's (264) names.
        None = Unknown,
        NotSpecified = Unknown,
        RestoreOperation = Restore,
        [EnumMember] FileLevelRestore = 22,
        [EnumMember] ReplicationCryptoOperation = 23,
    }
}
