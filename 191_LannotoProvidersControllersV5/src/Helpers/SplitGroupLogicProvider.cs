/*
 * Leaves a job group undivided: SplitJobGroup outputs a list holding only the given group and
 * ignores the backup files manager and the logger.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.ControllersV5.Helpers
{
    public class SplitGroupLogicProvider : ISplitGroupLogicProvider
    {
        public void SplitJobGroup(JobGroup jobGroup, out List<JobGroup> splitJobGroup, IBackupFilesManager backupFilesManager, ILogProvider logProvider)
        {
            // A one-element list holding the same group instance that was passed in.
            splitJobGroup = new List<JobGroup> { jobGroup };
        }
    }
}
