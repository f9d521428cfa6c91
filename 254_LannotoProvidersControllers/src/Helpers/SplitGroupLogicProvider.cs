/*
 * Implements job-group splitting as a no-op: the out list always holds just the given group, and
 * the files manager and logger are not used.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.Controllers.Helpers
{
    public class SplitGroupLogicProvider : ISplitGroupLogicProvider
    {
        public void SplitJobGroup(JobGroup jobGroup, out List<JobGroup> splitJobGroup,
            IBackupFilesManager backupFilesManager, ILogProvider logProvider)
        {
            splitJobGroup = new List<JobGroup>{jobGroup};
        }
    }
}
