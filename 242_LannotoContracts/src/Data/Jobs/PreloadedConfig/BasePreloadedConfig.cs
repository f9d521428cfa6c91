/*
 * Abstract root of the preloaded config types held in Job.PreloadedConfig, which the Job
 * constructor leaves null.
 */
namespace Lannoto.Contracts.Data.Jobs.PreloadedConfig {
    using System.Runtime.Serialization;

    /// <summary>
    /// Each subtype that may travel in a base-typed member must be listed here so
    /// DataContractSerializer can deserialize it.
    /// </summary>
    [DataContract]
    [KnownType(typeof(BackupPreloadedConfig))]
    [KnownType(typeof(OffsiteCopyPreloadedConfig))]
    [KnownType(typeof(RestorePreloadedConfig))]
    [KnownType(typeof(InstantBootPreloadedConfig))]
    [KnownType(typeof(OffsiteRestorePreloadedConfig))]
    [KnownType(typeof(VerificationPreloadedConfig))]
    [KnownType(typeof(RetentionV7PreloadedConfig))]
    [KnownType(typeof(DedupRebuildPreloadedConfig))]
    [KnownType(typeof(DataVerificationPreloadedConfig))]
    [KnownType(typeof(RdfOptimizationPreloadedConfig))]
    [KnownType(typeof(RetentionCleanupPreloadedConfig))]
    [KnownType(typeof(ConfigBackupPreloadedConfig))]
    [KnownType(typeof(AOSConfigBackupPreloadedConfig))]
    public abstract class BasePreloadedConfig { }
}
