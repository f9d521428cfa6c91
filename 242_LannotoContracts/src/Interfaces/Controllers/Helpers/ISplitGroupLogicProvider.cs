/*
 * Splits one job group into a list of job groups, returned through an out parameter, using the
 * given backup files manager and log provider.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Contracts.Interfaces.Controllers.Helpers
{
    public interface ISplitGroupLogicProvider
    {
        void SplitJobGroup(JobGroup jobGroup, out List<JobGroup> splitJobGroup, IBackupFilesManager backupFilesManager, ILogProvider logProvider);
    }
}
