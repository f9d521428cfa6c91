/*
 * Runs an offsite copy whose target this machine writes. It points the realm selector's partition
 * at the secondary-local target and builds the secondary target logic, which then starts the
 * backup. A store backup session is opened only when that logic reports a backup is required. The
 * VM is then uploaded through a local secondary target provider, and the history entry is updated
 * only if the upload succeeds. Whatever the outcome, the store session is disposed if it was
 * opened.
 */
using Lannoto.Common.Castle;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Providers.Controllers.Common.OffsiteProviders;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.SblStore.Mappers;
using Lannoto.Store.Contracts;

namespace Lannoto.Providers.Controllers.OffsiteControllers
{
    /// <summary>
    /// Offsite copy to a target that this machine writes itself (not an offsite server): the
    /// target side runs here through the secondary target logic and a local target provider.
    /// </summary>
    public partial class LocalSecondaryBackupController
    {
        /// <summary>
        /// Runs on the calling thread. Any exception from the target logic, the session or the
        /// upload propagates to the caller, after the finally block has disposed the session.
        /// </summary>
        private void LocalOffsite(BackupDescriptor backupDescriptor, SecondaryBackup secondaryBackup, IAbortableSessionContext abortableSession)
        {
            Tracer.Info($"Destination location is of type {TargetBackupLocation.LocationType} - Initialising target logic provider", this, "LocalOffsite");

            // The decoded partition is changed and then written back through the Partition setter.
            // This must happen before the target logic is built, because the selector is handed to
            // it there.
            var location = partialTargetRealmSelector.GetDecodedPartition();
            location.TargetLocation = Store.Contracts.Partition.TargetLocations.SecondaryLocal;
            partialTargetRealmSelector.Partition = location;

            // The copy parameters get the latest history entry before the target logic starts,
            // which is also before the upload below runs.
            offsiteCopyParameters.LatestBackupHistory = latestBackupHistoryEntry;
            // Built with the job, the target location, its encryption key location and the
            // factory's providers. The start-from-scratch provider is passed as a method group, so
            // the logic creates one each time it needs one.
            secondaryTargetLogic = new SecondaryTargetLogicProvider(
                TargetBackupLocation,
                Job,
                partialTargetRealmSelector,
                resetFlag,
                offsiteCopyPreloadedConfig.StoreServiceDetails,
                temporaryFolderProvider.FolderPath,
                inception,
                encKeyTargetBackupLocation,
                ProviderFactory.GetStartFromScratchProvider,
                ProviderFactory.BackupPathProviderV7,
                ProviderFactory.BackupLocationPoolManager,
                ProviderFactory.DriveProvider,
                GetEntityHistoryManagerFactory(),
                cancellationTokenSource.Token,
                Logger,
                vmEntity);

            Tracer.Info("Secondary target logic - Starting backup", this, "LocalOffsite");
            // IsBackupRequired, BackupDescriptor, the timestamps and the options used below are
            // read only after this call.
            secondaryTargetLogic.StartBackup();

            var backupRequired = secondaryTargetLogic.IsBackupRequired;

            // Stays null when no backup is required. The target provider then receives a null
            // session through the null-conditional, and the finally block has nothing to dispose.
            IComponentWrapper<IStoreBackupSession> wrappedStoreSession = null;
            try
            {
                // When no backup is required, no store session is opened, but the upload and
                // history update below still run.
                if (backupRequired)
                {
                    var backupOperationDescriptor = new BackupOperationDescriptor(
                        secondaryTargetLogic.BackupDescriptor.CdpBackupType,
                        secondaryTargetLogic.VersionTimestamp,
                        virtualMachine.BackupSettings.DedupEnabled,
                        true,
                        false,
                        secondaryTargetLogic.BackupHistoryManager,
                        secondaryTargetLogic.PrevVersionTimestamp);

                    wrappedStoreSession = inception.CreateStoreBackupSession(backupOperationDescriptor);
                }

                // Retention on the secondary target keeps the VM's SecondaryRetentionDays and
                // works against the same history manager as the target logic.
                var retentionContext = new InlineRetentionTargetContext
                {
                    RetentionSettings = new Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.RetentionSettings
                    {
                        BackupDaysToKeep = virtualMachine.BackupSettings.SecondaryRetentionDays
                    },
                    BackupHistoryManager = secondaryTargetLogic.BackupHistoryManager
                };

                // Receives the wrapped session's component, or null, along with the options and
                // timestamps the target logic produced and a free-space provider for this target
                // location.
                var targetBackupProvider = new LocalSecondaryTargetBackupProvider(
                    wrappedStoreSession?.Component,
                    secondaryTargetLogic.BackupOptions,
                    secondaryTargetLogic.BackupControllerOptions,
                    secondaryTargetLogic.TargetConcurrencyConfig,
                    TubeControllerOptions,
                    secondaryTargetLogic.RetentionCleanupControllerOptions,
                    secondaryTargetLogic.BackupDescriptor,
                    secondaryTargetLogic.BackupDescriptor.FirstBackup,
                    temporaryFolderProvider.FolderPath,
                    secondaryTargetLogic.PrevVersionTimestamp,
                    retentionContext,
                    cancellationTokenSource.Token,
                    ProviderFactory.ProfileFolderProvider,
                    ProviderFactory.GetFreeSpaceProvider(TargetBackupLocation),
                    telemetry);

                Tracer.Info("Uploading to the local secondary target", this, "LocalOffsite");
                // The history is updated only when UploadVm returns true. On false,
                // updatedBackupHistoryEntry keeps whatever value it had before.
                if (UploadVm(backupDescriptor, secondaryBackup, targetBackupProvider, abortableSession))
                {
                    // The new entry is built from the per-file statistics that the target provider
                    // gathered during the upload.
                    updatedBackupHistoryEntry = secondaryTargetLogic.UpdateBackupHistory(targetBackupProvider.StatsAllFiles.Values);
                }
            }
            finally
            {
                // Runs even when the upload throws, so an opened session is always released.
                wrappedStoreSession?.Dispose();
            }

            // Reached only on a normal return. A thrown exception skips this trace.
            Tracer.Info("LocalOffsite completed", this, "LocalOffsite");
        }
    }
}
