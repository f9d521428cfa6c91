/*
 * Abstract base for per-job preloaded configuration, so only its subclasses are ever created. The
 * KnownType list names twelve of them so that DataContractSerializer can carry any of them where
 * this base type is declared. A new job config must be added to this list.
 */
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig
{
    [DataContract]
    [KnownType(typeof(BackupPreloadedConfig))]
    [KnownType(typeof(OffsiteCopyPreloadedConfig))]
    [KnownType(typeof(RestorePreloadedConfig))]
    [KnownType(typeof(InstantBootPreloadedConfig))]
    [KnownType(typeof(OffsiteRestorePreloadedConfig))]
    [KnownType(typeof(VerificationPreloadedConfig))]
    [KnownType(typeof(FreeSpaceWizardPreloadedConfig))]
    [KnownType(typeof(DataVerificationPreloadedConfig))]
    [KnownType(typeof(BackupLocationOptimizationPreloadedConfig))]
    [KnownType(typeof(RetentionCleanupPreloadedConfig))]
    [KnownType(typeof(ConfigBackupPreloadedConfig))]
    [KnownType(typeof(AOSConfigBackupPreloadedConfig))]
    public abstract class BasePreloadedConfig
    {
    }
}
