/*
 * Runs retention through a RetentionController, either on demand or at a timed run, with the same
 * two constructor forms as BackupJob. Its Completed only defers to the base class, so it produces
 * no notification or event log entry.
 */
using Lannoto.PhysicalBackup.Common;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.PhysicalBackup.Controllers;
using Lannoto.PhysicalBackup.Providers.Config;
using Lannoto.PhysicalBackup.Providers.Notifications;
using Lannoto.PhysicalBackup.Providers.ResultStore;
using Lannoto.PhysicalBackup.Providers.Security;
using Lannoto.PhysicalBackup.Providers.UiFunctions.JobTypes;
using Lannoto.WindowsAgent.Common;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using System;
using static Lannoto.PhysicalBackup.Contracts.Data.JobOperationTypes;

namespace Lannoto.PhysicalBackup.Providers.UIFunctions.JobTypes
{
    /// <summary>
    /// Has no access modifier, so the class is internal to its assembly.
    /// </summary>
    class RetentionJob : BaseJob
    {
        private EventHandler<JobProgress> updateJobProgress;
        public RetentionJob(EventHandler<JobProgress> updateJobProgress)
            : base(false, cancelEventHandler: updateJobProgress)
        {
            this.updateJobProgress = updateJobProgress;
        }

        /// <summary>
        /// timeToRun goes to BaseJob along with the same cancel tolerance that timed backups use.
        /// </summary>
        public RetentionJob(EventHandler<JobProgress> updateJobProgress, string timeToRun)
            //24h cancel tolerance
            : base(false, timeToRun, TimeSpan.FromHours(24), updateJobProgress)
        {
            this.updateJobProgress = updateJobProgress;
        }

        private RetentionController CreateRetentionController()
        {
            var config = ConfigProvider.GetInstance().GetCurrentConfig();
            var resultStoreProvider = ResultStoreProvider.GetInstance();
            // The controller receives the job id, result store, logger, progress handler and
            // cancel token.
            return new RetentionController(this.JobId, resultStoreProvider, log, updateJobProgress, this.CancelToken);
        }

        public override object DoWork()
        {
            base.DoWork();
            var controller = CreateRetentionController();
            using (new ScopedTraceSource(log))
            {
                resultEntry = controller.Run();
                return resultEntry;
            }
        }

        /// <summary>
        /// No result handling here: success or failure alike only reaches base.Completed.
        /// </summary>
        public override void Completed(object resultObj)
        {
            base.Completed(resultObj);
        }
    }
}
