/*
 * Runs an offsite copy job: it copies the stored backups of this machine's realm to an offsite
 * server and records the outcome in an OffsiteCopyResultEntry. The stages must run in order,
 * because PreOperations creates the result entry that MainOperations casts and fills, and
 * MainOperations sets realmId, which GetExcludedVolumesSize and the later stages read.
 * PostOperations applies retention and collects the available offsite versions, and
 * FinaliseOperations logs the gathered statistics and ends the offsite session. The controller
 * passes itself to the store as the progress sink, and Report turns each progress state into a job
 * code for UpdateProgress.
 */
using System;
using System.IO;
using System.Threading;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils.Serialization;
using Lannoto.Store.Contracts;
using Lannoto.Store.Operation.Essential.Contracts.Progress;
using Lannoto.WindowsAgent.Contracts;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Data.Controllers;
using Lannoto.WindowsAgent.Contracts.Interfaces.Repository;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using Lannoto.WindowsAgent.Resources.Strings;

namespace Lannoto.WindowsAgent.Providers.Controller
{
    using Lannoto.Store.Operation.Essential.Contracts.Progress;
    using Lannoto.WindowsAgent.Common;
    using Common.Contracts.Data;

    public class OffsiteCopyController : BaseController, IProgress<SecondaryBackupProgress>
    {
        /// <summary>
        /// Job settings supplied by the caller; every stage reads them and nothing replaces them.
        /// </summary>
        private readonly OffsiteCopyParameters offsiteCopyParams;

        public OffsiteCopyController(
            Guid jobId,
            OffsiteCopyParameters offsiteCopyParams,
            IStore storeProvider,
            ITraceSource logger,
            CancellationToken cancellationToken)
            : base(jobId, null, storeProvider, logger, cancellationToken)
        {
            this.offsiteCopyParams = offsiteCopyParams;
        }

        protected override void PreOperations()
        {
            this.Logger.Info("Preparing offsite copy...", this, nameof(this.PreOperations));
            var aosServerDetails = this.offsiteCopyParams.AosServerDetails;

            this.Logger.StartRegion("OFFSITE COPY PARAMETERS", this);
            this.Logger.Info($"Retention days: {this.offsiteCopyParams.RetentionDays}", this, nameof(this.PreOperations));
            this.Logger.Info($"Server address: {aosServerDetails.ServerAddress}", this, nameof(this.PreOperations));
            this.Logger.Info($"Username: {aosServerDetails.Username}", this, nameof(this.PreOperations));
            // Only whether a password or key exists is logged, not the value itself.
            this.Logger.Info($"Password present: {!string.IsNullOrEmpty(aosServerDetails.Password)}", this, nameof(this.PreOperations));
            this.Logger.Info($"Is primary backup encrypted: {this.offsiteCopyParams.IsPrimaryBackupEncrypted}", this, nameof(this.PreOperations));
            this.Logger.Info($"Encryption key present: {this.offsiteCopyParams.EncryptionKey != null}", this, nameof(this.PreOperations));
            this.Logger.Info($"Can create realm: {this.offsiteCopyParams.CanCreateRealm}", this, nameof(this.PreOperations));
            this.Logger.Info($"Control port: {aosServerDetails.ControlPort}", this, nameof(this.PreOperations));
            this.Logger.Info($"Transmit port: {aosServerDetails.DataPort}", this, nameof(this.PreOperations));
            this.Logger.Info($"Reset permission granted: {this.offsiteCopyParams.ResetPermissionGranted}", this, nameof(this.PreOperations));
            this.Logger.Info($"Reset corruption detail: {this.offsiteCopyParams.ResetCorruptionDetail}", this, nameof(this.PreOperations));
            this.Logger.EndRegion("OFFSITE COPY PARAMETERS", this);

            // Starts the entry as Processing with a UTC operation time; MainOperations later fills
            // in realm, machine and size details and sets Skipped when nothing was copied.
            this.resultEntry = new OffsiteCopyResultEntry
                                   {
                                       JobId = this.jobId,
                                       Result = ResultType.Processing,
                                       OperationTimeStamp = DateTime.UtcNow
                                   };

            if (this.offsiteCopyParams.EncryptionKey != null)
            {
                // A key check value derived from the encryption key is stored instead of the key,
                // and is later passed to GetAllVersionsAos.
                var ecHash = this.offsiteCopyParams.EncryptionKey.GenerateKeyCheckValue();
                this.resultEntry.ECHash = ecHash.ToString();
            }

            this.Logger.Info("Offsite copy prepared.", this, nameof(this.PreOperations));
        }

        /// <summary>
        /// Copies the primary location's backups of this machine's realm to the offsite server.
        /// The result entry takes the machine details of the latest primary backup, and the copy's
        /// original size leaves out the disk areas that no backed-up volume covers.
        /// </summary>
        protected override void MainOperations()
        {
            this.Logger.Info("Taking offsite copy...", this, nameof(this.MainOperations));
            // Reports the generic offsite copy job code before any store call; finer codes arrive
            // through Report while the copy runs.
            this.UpdateProgress(JobCodes.OffsiteCopy);

            // The realm is looked up from the encryption key, and its ID then drives the result
            // file, the metadata downloads and the copy itself.
            this.realmId = this.storeProvider.FindRealmId(this.offsiteCopyParams.EncryptionKey, false);
            this.resultEntry.RealmId = this.realmId;
            // The result file operations must be set on the store before GetLatestVersion is
            // called on them just below.
            this.storeProvider.BackupResultsOperations = this.storeProvider.InitResultFile(this.realmId, out _, this.cancellationToken);

            // No latest version means there is no primary backup to copy, so the job fails with
            // the primary disk info error.
            var latestVersion = this.storeProvider.BackupResultsOperations.GetLatestVersion()
                ?? throw new LannotoError(nameof(WindowsAgentStrings.FailedToGetPrimaryDiskInfo), typeof(WindowsAgentStrings));
            var latestBackup = this.storeProvider.BackupResultsOperations.GetResult(latestVersion);
            this.resultEntry.VersionTimestamp = latestBackup.VersionTimestamp;
            this.resultEntry.MachineName = latestBackup.MachineName;
            this.resultEntry.MachineRequiresUefi = latestBackup.MachineRequiresUefi;
            // Computed before the copy starts, so a metadata download failure aborts the job
            // before anything is sent.
            long excludedVolumesSize = this.GetExcludedVolumesSize(latestBackup, this.cancellationToken);
            // Checked after the metadata downloads so a cancel stops the job before the transfer
            // begins.
            this.CheckCancellationToken();

            // A null or empty detail string becomes null; any other value is parsed as JSON into a
            // ResetCorruptionDetail.
            var resetCorruptionDetail = string.IsNullOrEmpty(this.offsiteCopyParams.ResetCorruptionDetail)
                ? null
                : JsonSerializerHelper.DeserializeFromString<ResetCorruptionDetail>(this.offsiteCopyParams.ResetCorruptionDetail);
            // Passing this as the IProgress sink makes the store call Report during the copy; the
            // store also receives the result entry.
            var result = this.storeProvider.TakeOffsiteCopy(this.jobId, this.realmId, this.offsiteCopyParams.AosServerDetails,
                this.offsiteCopyParams.IsPrimaryBackupEncrypted, this.offsiteCopyParams.EncryptionKey, this.resultEntry,
                this.offsiteCopyParams.CanCreateRealm, this.offsiteCopyParams.ResetPermissionGranted, resetCorruptionDetail,
                this, this.cancellationToken);

            // The entry created in PreOperations is an OffsiteCopyResultEntry, so this cast holds
            // when the stages run in order.
            var offsiteCopyResultEntry = (OffsiteCopyResultEntry)this.resultEntry;
            // Example: a total original size of 800 GB with 300 GB excluded gives 500 GB; Math.Max
            // keeps the value at 0 if the exclusions exceed the total.
            offsiteCopyResultEntry.OriginalSize = Math.Max(0, result.TotalOriginalSize - excludedVolumesSize);
            offsiteCopyResultEntry.ChangedBytes = result.OriginalSizeProcessed;
            offsiteCopyResultEntry.CompressedSize = result.TransferredSize;
            offsiteCopyResultEntry.TotalTrackedSize = result.TotalTrackedSize;
            // Skipped is set only when the store reports that no copy was taken; otherwise the
            // result is left as it is.
            if (!result.BackupTaken)
            {
                offsiteCopyResultEntry.Result = ResultType.Skipped;
            }

            this.Logger.Info("Offsite copy taken.", this, nameof(this.MainOperations));
        }

        /// <summary>
        /// For each disk of the given version, downloads that disk's metadata file and adds its
        /// stream length minus the capacities of the volumes marked backed up. Example: a 1000 GB
        /// disk stream with backed-up volumes of 400 GB and 100 GB adds 500 GB. A failed download
        /// throws and ends the job.
        /// </summary>
        private long GetExcludedVolumesSize(BackupResultEntry backupResultEntry, CancellationToken cancellationToken)
        {
            long excludedVolumesSize = 0;

            foreach (var diskResult in backupResultEntry.DiskResults)
            {
                var metadataPath = this.storeProvider.GetMetadataFilePath(
                    this.realmId,
                    diskResult.DiskIdentifier,
                    backupResultEntry.VersionTimestamp);

                if (!this.storeProvider.DownloadMetadataFile(diskResult.DiskIdentifier, this.realmId, backupResultEntry.VersionTimestamp, metadataPath,
                                                            this.offsiteCopyParams.EncryptionKey,
                                                            cancellationToken))
                {
                    this.Logger.Error("Failed to get disk infromation from primary backup version.", this, nameof(this.GetExcludedVolumesSize));
                    throw new LannotoError(nameof(WindowsAgentStrings.FailedToGetPrimaryDiskInfo), typeof(WindowsAgentStrings));
                }

                long backedUpVolumesSize = 0;
                var diskRestoreDetails = storeProvider.MetadataOperations.GetDiskRestoreDetails(metadataPath);
                foreach (var volumeDetails in diskRestoreDetails.VolumeDetails)
                {
                    if (volumeDetails.IsBackedUp)
                    {
                        backedUpVolumesSize += volumeDetails.ActualVolumeCapacity;
                    }
                }

                // Any part of the disk stream not covered by a backed-up volume lands in this
                // difference; if the capacities exceed the stream length, the term is negative.
                excludedVolumesSize += diskRestoreDetails.StreamLength - backedUpVolumesSize;
            }

            return excludedVolumesSize;
        }

        protected override void PostOperations()
        {
            this.Logger.Info("Starting post offsite copy operations...", this, nameof(this.PostOperations));

            // A negative retention value leaves the offsite retention policy untouched, while zero
            // is still applied.
            if (this.offsiteCopyParams.RetentionDays >= 0)
            {
                this.Logger.Info($"Setting offsite copy retention policy to {this.offsiteCopyParams.RetentionDays} days...", this, nameof(this.PostOperations));
                this.storeProvider.SetAosRetentionPolicy(this.offsiteCopyParams.AosServerDetails, this.resultEntry.RealmId, this.offsiteCopyParams.RetentionDays);
            }

            this.Logger.Info("Getting all available Aos versions to be returned to APB", this, nameof(this.PostOperations));
            // Uses the realm, key check value and machine details recorded earlier, so it relies
            // on PreOperations and MainOperations having filled the result entry.
            var availableAosVersions = this.storeProvider.GetAllVersionsAos(this.offsiteCopyParams.AosServerDetails, this.resultEntry.RealmId, this.resultEntry.ECHash, this.resultEntry.MachineName, this.resultEntry.MachineRequiresUefi);
            (this.resultEntry as OffsiteCopyResultEntry).AvailableAosVersions = availableAosVersions;

            this.Logger.Info("Post-offsite copy operations done.", this, nameof(this.PostOperations));
        }

        protected override void FinaliseOperations()
        {
            this.Logger.Info("Finalising offsite copy...", this, nameof(this.FinaliseOperations));
            this.DumpStatistics();

            // Ends the offsite session only after the statistics have been logged.
            this.storeProvider.EndBackupSessionAos();

            this.Logger.Info("Offsite copy finalised.", this, nameof(this.FinaliseOperations));
        }

        /// <summary>
        /// Collapses the store's progress states into job codes; several states share one code, and
        /// any state not listed here falls back to OffsiteCopy.
        /// </summary>
        private JobCodes GetJobCodeFromOperationState(ProgressState progressState)
        {
            switch (progressState)
            {
                case ProgressState.Uploading:
                    return JobCodes.SendingChanges;
                case ProgressState.Synchronizing:
                case ProgressState.PreallocatingSpaceOffsite:
                    return JobCodes.AllocatingCloudSpace;
                case ProgressState.Received:
                    return JobCodes.Transfered;
                case ProgressState.OffsiteVerificationAllocatingSpace:
                    return JobCodes.OffsiteVerificatonAllocatingSpace;
                case ProgressState.OffsiteVerificationGeneratingVolumeProofs:
                    return JobCodes.OffsiteVerificatonGeneratingProofs;
                case ProgressState.OffsiteVerificationVerifyingVolumeProofs:
                    return JobCodes.OffsiteVerificatonVerifyingProofs;
                case ProgressState.GettingAvailableVersions:
                case ProgressState.DeletingOlderAosVersions:
                case ProgressState.Completing:
                    return JobCodes.OffsiteCopyFinalActions;
                default:
                    return JobCodes.OffsiteCopy;
            }
        }

        public void Report(SecondaryBackupProgress secondaryBackupProgress)
        {
            Logger.Info($"{secondaryBackupProgress.OperationState} - {secondaryBackupProgress.Current} - {secondaryBackupProgress.Total}", this);
            var progressWeight = GetJobCodeFromOperationState(secondaryBackupProgress.OperationState);
            // The current and total counts and the progress object's IsAbortAllowed result are
            // forwarded together with the mapped job code.
            UpdateProgress(progressWeight, secondaryBackupProgress.Current, secondaryBackupProgress.Total, secondaryBackupProgress.IsAbortAllowed());
        }

        /// <summary>
        /// Writes the final result, errors, backup location, machine details and sizes to the log
        /// inside one named region.
        /// </summary>
        private void DumpStatistics()
        {
            this.Logger.StartRegion("OFFSITE COPY STATISTICS", this);

            this.Logger.Info($"Job ID: {this.resultEntry.JobId}", this, nameof(DumpStatistics));
            this.Logger.Info($"Operation timestamp: {this.resultEntry.OperationTimeStamp}", this, nameof(DumpStatistics));
            this.Logger.Info($"Version timestamp: {this.resultEntry.VersionTimestamp}", this, nameof(DumpStatistics));
            this.Logger.Info($"Result: {this.resultEntry.Result}", this, nameof(DumpStatistics));
            this.Logger.Info($"Duration: {this.resultEntry.Duration} seconds", this, nameof(DumpStatistics));
            this.Logger.Info(string.Empty, this, nameof(DumpStatistics));

            if (!string.IsNullOrEmpty(this.resultEntry.DbErrorText))
            {
                string result = string.Empty;
                string message = this.resultEntry.DbErrorText;

                try
                {
                    // Tries to turn the stored error text into a message and a solution; if
                    // resolving throws, the raw text is logged and no solution line is written.
                    var resolvedErrorInfo = this.resultEntry.DbErrorText.ToErrorInfo().Resolve();
                    result = resolvedErrorInfo.Solution;
                    message = resolvedErrorInfo.Message;
                }
                catch (Exception e)
                {
                    // ignored
                }

                this.Logger.Info($"Error: {message}", this, nameof(DumpStatistics));
                if (!string.IsNullOrEmpty(result))
                {
                    this.Logger.Info($"Solution: {result}", this, nameof(DumpStatistics));
                }

                this.Logger.Info(string.Empty, this, nameof(DumpStatistics));
            }

            if (this.resultEntry.ExtendedErrors.Count > 0)
            {
                foreach (var error in this.resultEntry.ExtendedErrors)
                {
                    string result = string.Empty;
                    string message = error;

                    try
                    {
                        // Each extended error is resolved the same way, falling back to its raw
                        // text when resolving throws.
                        var resolvedErrorInfo = error.ToErrorInfo().Resolve();
                        result = resolvedErrorInfo.Solution;
                        message = resolvedErrorInfo.Message;
                    }
                    catch (Exception e)
                    {
                        // ignored
                    }

                    this.Logger.Info($"Extended error: {message}", this, nameof(DumpStatistics));
                    if (!string.IsNullOrEmpty(result))
                    {
                        this.Logger.Info($"Extended error solution: {result}", this, nameof(DumpStatistics));
                    }

                    this.Logger.Info(string.Empty, this, nameof(DumpStatistics));
                }
            }

            this.Logger.Info($"Backup location: {this.storeProvider.RepositoryDetails.Path}", this, nameof(DumpStatistics));
            // Username and domain are logged only for network share locations.
            if (this.storeProvider.RepositoryDetails.LocationType == LocationType.NetworkShare)
            {
                this.Logger.Info($"Network username: {this.storeProvider.RepositoryDetails.NetworkUsername}", this, nameof(DumpStatistics));
                this.Logger.Info($"Network domain: {this.storeProvider.RepositoryDetails.NetworkDomain}", this, nameof(DumpStatistics));
            }

            this.Logger.Info($"Machine name: {this.resultEntry.MachineName}", this, nameof(DumpStatistics));
            this.Logger.Info($"Realm ID: {this.resultEntry.RealmId}", this, nameof(DumpStatistics));
            this.Logger.Info(string.Empty, this, nameof(DumpStatistics));

            // Each size is logged both as raw bytes and in formatted units.
            this.Logger.Info($"Original size: {this.resultEntry.OriginalSize} bytes ({this.resultEntry.OriginalSize.GetFormattedDiskSize()})", this, nameof(DumpStatistics));
            this.Logger.Info($"Changes size: {this.resultEntry.ChangedBytes} bytes ({this.resultEntry.ChangedBytes.GetFormattedDiskSize()})", this, nameof(DumpStatistics));
            this.Logger.Info($"Compressed size: {this.resultEntry.CompressedSize} bytes ({this.resultEntry.CompressedSize.GetFormattedDiskSize()})", this, nameof(DumpStatistics));
            this.Logger.EndRegion("OFFSITE COPY STATISTICS", this);
        }
    }
}
