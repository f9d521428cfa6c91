/*
 * Turns a job plus its operation parameters into a preloaded configuration, with one method for
 * backups and one for offsite copies.
 */
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig;

namespace Lannoto.Contracts.Interfaces.Controllers.Helpers
{
    public interface IPreloadedConfigProvider
    {
        BackupPreloadedConfig GetBackupConfig(BackupParameters backupParameters, Job job);
        OffsiteCopyPreloadedConfig GetOffsiteCopyConfig(OffsiteCopyParameters offsiteCopyParameters, Job job);
    }
}
