/*
 * Applies the configured retention to the backup store and flags the versions it reports in the
 * result store. PreOperations stops the job if the configured backup location path is blank.
 * MainOperations then opens the store on that location and runs PerformStaleInlineRetention with
 * the job id, retention days and the job's cancellation token. It passes the reported versions to
 * FlagOldVerions, which updates each one in the result store. resultEntry is marked successful
 * only when that whole path completes.
 */
using System;
using System.Collections.Generic;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.PhysicalBackup.Providers.Config;
using Lannoto.PhysicalBackup.Providers.ResultStore;
using Lannoto.WindowsAgent.Common;
using Lannoto.WindowsAgent.Contracts;
using Lannoto.WindowsAgent.Contracts.Exceptions;
using Lannoto.WindowsAgent.Contracts.Interfaces;
using Lannoto.WindowsAgent.Contracts.Interfaces.Repository;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing.Sources;
using Lannoto.WindowsAgent.Factory;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using Lannoto.PhysicalBackup.Resources.Strings;
using System.Threading;

namespace Lannoto.PhysicalBackup.Controllers
{
    /// <summary>
    /// Controller to handle retention functionality.
    /// </summary>
    public class RetentionController : BaseController
    {
        /// <summary>
        /// Initializes a new instance of the RetentionController class.
        /// </summary>
        public RetentionController(Guid jobId, IResultStore resultStore, ITraceSource logger,
            EventHandler<JobProgress> updateProgressEvent, CancellationToken cancellationToken) :
            base(jobId, resultStore, logger, updateProgressEvent, cancellationToken, JobOperationTypes.Retention)
        {
        }

        /// <summary>
        /// Performs the pre-retention operations.
        /// </summary>
        protected override void PreOperations()
        {
            log.Info("PreOperations", "Starting retention operation...", this);
            // A null, empty or whitespace-only path ends the job: the error is logged, its JSON
            // text is stored on resultEntry, and the error is thrown.
            if (string.IsNullOrWhiteSpace(ConfigProvider.GetInstance().GetCurrentConfig().GetBackupSettings()
                .BackupLocationDetails.Path))
            {
                log.Error("Retention cleanup could not start. Backup location not set.", this);
                LannotoError lannotoError = new LannotoError("APB_ERROR_BACKUPLOCATIONNOTSET", typeof(CoreServiceStrings));
                resultEntry.DbErrorText = lannotoError.ErrorInfo.ToJsonString();
                throw lannotoError;
            }
        }

        /// <summary>
        /// Performs the main retention operations.
        /// </summary>
        protected override void MainOperations()
        {
            StartOngoingProgress("retention_cleanup", "");
            WindowsAgent.Factory.Providers provider = GetWindowsAgentProviderFactory();

            BackupSettings backupSettings = ConfigProvider.GetInstance().GetCurrentConfig().GetBackupSettings();
            var backupLocation = new WindowsAgentLocation(backupSettings.BackupLocationDetails);

            IStore sblStore =
                provider.GetSblStoreProvider(backupLocation, log);
            List<VersionsToDelete> versionsToDelete;
            try
            {
                // Init is called with false, true. A StartFromScratchException is logged as backup
                // location not found and the method returns, skipping retention, flagging and the
                // success result.
                sblStore.Init(false, true);
            }
            catch (StartFromScratchException e)
            {
                log.Error("Backup location not found.", e, this);
                return;
            }

            // Retention uses the configured RetentionDays and the job's cancellation token; the
            // versions to delete come back through the out parameter.
            sblStore.PerformStaleInlineRetention(jobId, backupSettings.RetentionDays,
                cancellationToken, out versionsToDelete);
            FlagOldVerions(versionsToDelete);
            // Set only after flagging; per-version flagging errors are only logged, so they do not
            // change this result.
            resultEntry.Result = ResultType.Successful;
        }

        /// <summary>
        /// Flags results to be deleted on result store.
        /// </summary>
        /// <param name="versionsToDelete"></param>
        private void FlagOldVerions(List<VersionsToDelete> versionsToDelete)
        {
            // Uses the ResultStoreProvider singleton rather than the resultStore given to the
            // constructor.
            ResultStoreProvider resultStore = ResultStoreProvider.GetInstance();

            foreach (var deletedVersion in versionsToDelete)
            {
                // Each version is updated on its own; a failure is logged with its RealmId and the
                // loop moves on to the next version.
                try
                {
                    resultStore.UpdateDeletedResultEntriesByRetention(deletedVersion);
                }
                catch (Exception exception)
                {
                    log.Error($"Could not flag as deleted for realm: {deletedVersion.RealmId}", exception, this);
                }
            }
        }

        /// <summary>
        /// Performs post-retention operations.
        /// </summary>
        protected override void PostOperations()
        {
            log.Info("Retention operation done.", this);
        }

        /// <summary>
        /// Performs finalising operations on the result store.
        /// </summary>
        protected override void FinaliseOperations()
        {
            base.FinaliseOperations();
        }

        /// <summary>
        /// Actions to disconnect and abort.
        /// </summary>
        protected override void OnAbort()
        {
        }
    }
}
