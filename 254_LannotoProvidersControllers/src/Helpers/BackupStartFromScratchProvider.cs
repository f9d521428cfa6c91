/*
 * Drives a reset of one backup location through the shared static Inception factory.
 * StartFromScratch builds a start-from-scratch component for the location descriptor and reset
 * detail, attaches a pre-reset action chosen from the reset reason, and runs the reset. CheckSFS
 * runs a separate status check for the same location. For the in-progress-reset reason, the action
 * loads the entity's backup data into a disposable temp folder through the injected history
 * manager factory. It then marks a delete-entity operation as in progress before the reset
 * proceeds.
 */
using System;
using System.Threading;
using Lannoto.Common.Castle;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.SblStore;
using Lannoto.Store.Contracts;
using Lannoto.Store.Operation.Genesis;

namespace Lannoto.Providers.Controllers.Helpers
{
    public class BackupStartFromScratchProvider : IStartFromScratchProvider
    {
        #region Fields

        private readonly Func<IDisposableTemporaryFolderProvider> _getDisposableTempFolderProvider;
        private readonly Func<IStoreQueryOperation, EntityIdentifier, string, string, CancellationToken, IBackupHistoryManager> _getIBackupHistoryManagerInstanceSbl;
        private readonly LocationOperationDescriptor _locationOperationDescriptor;
        private readonly CancellationToken _cancellationToken;

        /// <summary>
        /// Created once for the type and shared by every instance, so all providers in the process
        /// use the same Inception.
        /// </summary>
        private static readonly Inception _inception = SblStoreHelper.GetInception();

        #endregion Fields

        #region Constructor

        public BackupStartFromScratchProvider(
            Func<IDisposableTemporaryFolderProvider> getDisposableTempFolderProvider,
            Func<IStoreQueryOperation, EntityIdentifier, string, string, CancellationToken, IBackupHistoryManager> getIBackupHistoryManagerInstanceSbl,
            LocationOperationDescriptor locationOperationDescriptor,
            CancellationToken cancellationToken)
        {
            _getIBackupHistoryManagerInstanceSbl = getIBackupHistoryManagerInstanceSbl;
            _getDisposableTempFolderProvider = getDisposableTempFolderProvider;
            _locationOperationDescriptor = locationOperationDescriptor;
            _cancellationToken = cancellationToken;
        }

        #endregion Constructor

        #region Public Methods

        public void StartFromScratch(ResetCorruptionDetail resetDetail)
        {
            Tracer.Info("Initiating start from scratch", this);

            // The wrapper owns the component, and disposing it at the end of the block releases
            // the component even when GetPreResetAction or PerformReset throws.
            using (var sfsWrapper = _inception.CreateStartFromScratch(_locationOperationDescriptor, resetDetail, _cancellationToken))
            {
                var sfs = sfsWrapper.Component;
                // Must be set before PerformReset so the component has it to call; an unsupported
                // reason throws here, before any reset work starts.
                sfs.OnReset = GetPreResetAction(resetDetail);
                sfs.PerformReset();
            }

            Tracer.Info("Start from scratch completed", this);
        }

        public void CheckSFS(StartFromScratchStatusParameters startFromScratchStatusParameters)
        {
            // Passes a default token, so this status check is not cancelled by the token given to
            // the constructor.
            using (var sfsSProviderWrapper = _inception.CreateStartFromScratchStatusProvider(_locationOperationDescriptor, default(CancellationToken)))
            {
                var startFromScratchStatusProvider = sfsSProviderWrapper.Component;
                startFromScratchStatusProvider.CheckStartFromScratch(startFromScratchStatusParameters);
            }
        }

        #endregion Public Methods

        #region Non Public Methods

        private Action GetPreResetAction(ResetCorruptionDetail resetDetail)
        {
            // The two grouping reasons need no preparation and get a null action; any reason not
            // listed throws NotSupportedException.
            switch (resetDetail.Reason)
            {
                case ResetBackupReason.GroupingBackupFailedToFinalize:
                case ResetBackupReason.GroupingRestoreFailedToRestoreAllPoints:
                    return null;

                case ResetBackupReason.ResetOperationInProgress:
                    return () => EnsureDeleteEntityInProgress(resetDetail);

                default:
                    throw new NotSupportedException($"Reset reason {resetDetail.Reason} not supported");
            }
        }

        private void EnsureDeleteEntityInProgress(ResetCorruptionDetail resetDetail)
        {
            using (var tempFolder = _getDisposableTempFolderProvider())
            {
                using (var storeQueryOperation = _inception.CreateStoreQueryOperation())
                {
                    // The manager is given the temp folder path and the file name
                    // BackupData.altdb, so its working file lives in a folder that is disposed
                    // after the query operation.
                    var backupHistoryManager = _getIBackupHistoryManagerInstanceSbl(storeQueryOperation.Component, resetDetail.Entity, tempFolder.FolderPath, "BackupData.altdb", _cancellationToken);

                    try
                    {
                        // Load backup data. Treating this as not in progress to not skip jobs
                        backupHistoryManager.GetOrCreateBackupData(_cancellationToken, true);

                        // Marking only when no delete is already recorded keeps a repeated call
                        // from marking twice.
                        if (!backupHistoryManager.IsDeleteEntityInProgress())
                        {
                            // No delete entity in progress, mark it
                            backupHistoryManager.MarkDeleteEntityInProgress();
                        }
                    }
                    finally
                    {
                        // Delete BackupData.altdb from temp folder
                        backupHistoryManager.DeleteBackupDataFromTemp();
                    }
                }
            }
        }

        #endregion Non Public Methods
    }
}
