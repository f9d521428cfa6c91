/*
 * Keeps the backup history of one virtual machine copy run in step with the backup data held in
 * the store. A factory delegate supplies the IBackupHistoryManager, and PrepareBackupData or
 * GetBackupDataForRetention must run first because most members use it. A copy run then reads the
 * latest successful entry and checks its encryption hash. It then adds an InProgress entry that
 * mirrors the source entry, fills in sizes from the previous entry or from statistics, and
 * finishes in EndCustomHistoryManager, which stores the entry and writes the backup data back. The
 * gotBackupData flag decides whether that write-back happens, and retention runs only mark entries
 * as maintained.
 */
namespace Lannoto.Providers.Controllers.Common.Data
{
    using System;
    using OperationHelpers = Lannoto.Contracts.Deduplication.Utils.OperationHelpers;
    using SourceDescriptor = Lannoto.Store.Contracts.SourceDescriptor;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading;

    using Lannoto.Base.Errors;
    using Lannoto.Base.Utilities.SourceFileTypes;
    using Lannoto.Base.Utilities.String;
    using Lannoto.Contracts.Data.DataTransfer;
    using Lannoto.Contracts.Data.Database.Enums;
    using Lannoto.Contracts.Data.Messages;
    using Lannoto.Contracts.Deduplication.Utils;
    using Lannoto.Contracts.Interfaces.BackupData;
    using Lannoto.Contracts.Interfaces.PathBuilders;
    using Lannoto.Providers.Controllers.Common.Contracts;
    using Lannoto.Providers.Deduplication.Contracts;
    using Lannoto.Providers.Deduplication.Utils;
    using Lannoto.Store.Contracts;
    using Lannoto.Vmb.SharedContracts.Data.BackupData;
    using Lannoto.Vmb.SharedContracts.Data.Cdp;
    using Lannoto.Vmb.SharedContracts.Data.Controllers;
    using static Lannoto.Vmb.SharedContracts.Data.DataTransfer.Treatment;
    using Lannoto.Vmb.SharedContracts.Data.Jobs;

    using Lannoto.Common.Tracing;

    /// <summary>
    /// Wraps a lazily obtained IBackupHistoryManager and holds three entries for one run: the
    /// source being copied, the previous successful copy and the new copy.
    /// </summary>
    public class VmHistoryManager : IEntityHistoryManager
    {
        /// <summary>
        /// Supplies the VM, host, cluster and customer identity written into backup data, and
        /// OperationTimeUtc, which becomes the operation timestamp of the new entry and of each of
        /// its files.
        /// </summary>
        protected readonly Job job;

        /// <summary>
        /// Hash of the current encryption key; it is compared with the previous entry's hash and
        /// stamped onto the new entry.
        /// </summary>
        private readonly string ecHash;

        /// <summary>
        /// Only its BackupDataDbFileName is used, as the file name handed to the history manager
        /// factory.
        /// </summary>
        protected readonly IBackupPathProviderV7 backupPathProviderV7;

        /// <summary>
        /// Entry being copied; its version timestamp, metadata and file list seed the new entry and
        /// the VersionTimestamp property.
        /// </summary>
        protected readonly BackupHistory sourceBackupHistoryEntry;

        /// <summary>
        /// Called with store query, entity, working directory, database file name and token; each
        /// call replaces BackupHistoryManager with a new instance.
        /// </summary>
        private readonly Func<IStoreQueryOperation, EntityIdentifier, string, string, CancellationToken, IBackupHistoryManager>
            getBackupHistoryManager;

        /// <summary>
        /// Set only after PrepareBackupData has loaded the backup data and cleared by Unlock;
        /// EndCustomHistoryManager writes backup data back only while it is true.
        /// </summary>
        private bool gotBackupData = false;

        /// <summary>
        /// Null until PrepareBackupData or GetBackupDataForRetention has run; calls that use it
        /// before then throw NullReferenceException.
        /// </summary>
        public IBackupHistoryManager BackupHistoryManager { get; private set; }

        /// <summary>
        /// Null until GetPreviousHistoryEntry runs, and it stays null when no successful entry
        /// exists; several methods read null as the first copy of this VM.
        /// </summary>
        public BackupHistory PreviousBackupHistoryEntry { get; private set; }

        /// <summary>
        /// Exposes the private entry through the interface type; it is null until
        /// BuildInProgressEntry runs.
        /// </summary>
        public Lannoto.Common.Backup.ICustomFileEntry NewBackupHistoryEntry => this.newBackupHistoryEntry;

        private BackupHistory newBackupHistoryEntry { get; set; }

        /// <summary>
        /// Comes from the source entry, not from this run's operation time.
        /// </summary>
        public DateTime VersionTimestamp => this.sourceBackupHistoryEntry.VersionTimestamp;

        /// <summary>
        /// Only stores its arguments; no store access happens until a Prepare or Get method is
        /// called.
        /// </summary>
        public VmHistoryManager(
            Job job,
            BackupHistory sourceBackupHistoryEntry,
            string ecHash,
            IBackupPathProviderV7 backupPathProviderV7,
            Func<IStoreQueryOperation, EntityIdentifier, string, string, CancellationToken, IBackupHistoryManager>
                getBackupHistoryManager)
        {
            this.job = job;
            this.ecHash = ecHash;
            this.sourceBackupHistoryEntry = sourceBackupHistoryEntry;
            this.getBackupHistoryManager = getBackupHistoryManager;

            this.backupPathProviderV7 = backupPathProviderV7;
        }

        /// <summary>
        /// Writes the job's identity into the backup data, runs the optional upload callback, then
        /// reloads the data through BackupData. Any failure is traced and rethrown as an exception
        /// whose message is an error code and whose inner exception is the original.
        /// </summary>
        public void ProcessSetBackupData(
            CancellationToken cancellationToken,
            bool verify = false,
            BaseResult result = BaseResult.Unknown,
            Action uploadDb = null)
        {
            Tracer.Info("Setting backup data...", this, nameof(this.ProcessSetBackupData));
            try
            {
                // The plain overload records identity only; the verify overload also records the
                // job's operation time and the given result, and EndCustomHistoryManager asks for
                // it only after a successful run.
                if (!verify)
                {
                    this.BackupHistoryManager.SetBackupData(
                        this.job.VmName,
                        this.job.HostId,
                        this.job.HostName,
                        this.job.ClusterId,
                        this.job.CustomerId,
                        this.job.VirtualMachineDbId,
                        cancellationToken);
                }
                else
                {
                    this.BackupHistoryManager.SetBackupData(
                        this.job.VmName,
                        this.job.HostId,
                        this.job.HostName,
                        this.job.ClusterId,
                        this.job.CustomerId,
                        this.job.VirtualMachineDbId,
                        cancellationToken,
                        this.job.OperationTimeUtc,
                        result);
                }

                // The order is fixed: the callback runs after the job data is written and before
                // the backup data is reloaded.
                if (uploadDb != null)
                    uploadDb();

                // Reload without creating, after the one-second pause in BackupData.
                this.BackupData(cancellationToken);
            }
            catch (Exception e)
            {
                Tracer.Error("Failed to set backup data", e, this, nameof(this.ProcessSetBackupData));
                throw new Exception("ALTERR_SECONDARYTARGETLOGICPROVIDER_001", e);
            }
        }

        /// <summary>
        /// Obtains a fresh history manager from the factory, then loads the backup data, passing
        /// createBackupData on to decide about creating it. gotBackupData becomes true only if the
        /// load returns, so a failed load keeps EndCustomHistoryManager from writing back.
        /// </summary>
        public void PrepareBackupData(
            IStoreQueryOperation storeQueryOperation,
            EntityIdentifier entity,
            bool createBackupData,
            string targetWorkingDirectory,
            CancellationToken cancellationToken)
        {
            Tracer.Info("Getting backup history manager", this, nameof(this.PrepareBackupData));
            this.BackupHistoryManager = this.getBackupHistoryManager(
                storeQueryOperation,
                entity,
                targetWorkingDirectory,
                this.backupPathProviderV7.BackupDataDbFileName,
                cancellationToken);

            Tracer.Info("Preparing backup data", this, nameof(this.PrepareBackupData));
            // The load gets default(CancellationToken), so the caller's token reaches the factory
            // but cannot cancel this load.
            this.BackupHistoryManager.GetOrCreateBackupData(default, createBackupData);
            this.gotBackupData = true;
            Tracer.Info("Backup data prepared", this, nameof(this.PrepareBackupData));
        }

        // Backup data is located through the store (the overload above); the folder-based
        // location of the older generation is not used here.
        public void PrepareBackupData(string vmBackupFolder, bool createBackupData, string targetWorkingDirectory)
        {
            throw new NotSupportedException();
        }

        public void SetBackupData()
        {
            // Token-only overload with no job identity; it cannot be cancelled.
            this.BackupHistoryManager.SetBackupData(CancellationToken.None);
        }

        // The history manager keeps no lock of its own; releasing the loaded backup data means it
        // is no longer written back when the run ends.
        public void Unlock()
        {
            this.gotBackupData = false;
        }

        /// <summary>
        /// Function to be used with throttling
        /// </summary>
        /// <param name="cancellationToken">Cancellation token to stop the uploading process.</param>
        public void BackupData(CancellationToken cancellationToken)
        {
            // Fixed one-second pause that blocks the calling thread; the token does not shorten
            // it.
            Thread.Sleep(1000);

            // false means existing backup data is reloaded and none is created.
            this.BackupHistoryManager.GetOrCreateBackupData(
                cancellationToken,
                false);
        }

        public void GetPreviousHistoryEntry()
        {
            Tracer.Info("Retrieving previous successful history entry", this, nameof(this.GetPreviousHistoryEntry));

            // Asks for at most one successful entry, newest first; FirstOrDefault gives null when
            // there is none.
            this.PreviousBackupHistoryEntry = this.BackupHistoryManager.GetLatestHistoryEntries(
                1,
                BaseResult.Success,
                sorting: Sorting.Descending).FirstOrDefault();

            Tracer.Info(
                this.PreviousBackupHistoryEntry != null
                    ? $"Previous success history entry has Operation Timestamp {this.PreviousBackupHistoryEntry.OperationTimestamp} and Version Timestamp {this.PreviousBackupHistoryEntry.VersionTimestamp}"
                    : "A previous successful backup history entry was not found",
                this,
                nameof(this.GetPreviousHistoryEntry));
        }

        /// <summary>
        /// Must follow GetPreviousHistoryEntry; without a previous entry the check passes as a
        /// first copy. The comparison ignores case, so "AB12" and "ab12" match.
        /// </summary>
        public void CheckEncryptionKeyHash()
        {
            Tracer.Info("Checking encryption key hash", this, nameof(this.CheckEncryptionKeyHash));
            if (this.PreviousBackupHistoryEntry != null)
            {
                if (!string.Equals(this.PreviousBackupHistoryEntry.ECHash, this.ecHash, StringComparison.OrdinalIgnoreCase))
                {
                    Tracer.Error(
                        "EC Hash mismatch detected, Previous EC hash: " + this.PreviousBackupHistoryEntry.ECHash
                        + " compared to current EC hash: " + this.ecHash,
                        this,
                        nameof(this.CheckEncryptionKeyHash));
                    // A mismatch stops the run after both hashes are traced.
                    throw new Exception("ALTERR_SECONDARYTARGETLOGICPROVIDER_004");
                }
            }
            else
            {
                Tracer.Info(
                    "First offsite copy. No need to check for EC hash mismatch",
                    this,
                    nameof(this.CheckEncryptionKeyHash));
            }
        }

        /// <summary>
        /// Creates the InProgress entry for this copy from the source entry, builds one file record
        /// per source file, and stores it at once through AddHistoryEntry. Needs
        /// BackupHistoryManager, and the previous entry if one is to count.
        /// </summary>
        public void BuildInProgressEntry(Action uploadDb = null)
        {
            Tracer.Info("Building in progress history entry", this, nameof(this.BuildInProgressEntry));
            List<BackupFile> backupFilesList = new List<BackupFile>();

            // The operation time comes from the job and the version time from the source.
            // Maintained, FirstBackup, Label, VssResult and Verification take fixed values rather
            // than the source's. FileCount counts every source file, excluded ones included.
            this.newBackupHistoryEntry = new BackupHistory(this.job.OperationTimeUtc, this.sourceBackupHistoryEntry.VersionTimestamp)
                                                {
                                                    BackupIdentifier = this.sourceBackupHistoryEntry.BackupIdentifier,
                                                    BackupResult = BaseResult.InProgress,
                                                    Maintained = false,
                                                    FileCount = this.sourceBackupHistoryEntry.Files.Count(),
                                                    FirstBackup = false,
                                                    Label = string.Empty,
                                                    VssResult = SnapshotResult.Failure,
                                                    VirtualMachineName = this.sourceBackupHistoryEntry.VirtualMachineName,
                                                    VirtualMachineID = this.sourceBackupHistoryEntry.VirtualMachineID,
                                                    ECHash = this.ecHash,
                                                    Verification = BackupVerificationStatus.NotVerified,
                                                    GuestOsRestoreExtraInfo = this.sourceBackupHistoryEntry.GuestOsRestoreExtraInfo,
                                                    BackupVersionFormat = this.sourceBackupHistoryEntry.BackupVersionFormat,
                                                    HostID = this.sourceBackupHistoryEntry.HostID,
                                                    ClusterID = this.sourceBackupHistoryEntry.ClusterID,
                                                    ClusterName = this.sourceBackupHistoryEntry.ClusterName,
                                                    Extra2Internal = this.sourceBackupHistoryEntry.Extra2Internal,
                                                    HostName = this.sourceBackupHistoryEntry.HostName,
                                                    HostOperatingSystem = this.sourceBackupHistoryEntry.HostOperatingSystem,
                                                    HostType = this.sourceBackupHistoryEntry.HostType,
                                                    ManualBackup = this.sourceBackupHistoryEntry.ManualBackup,
                                                    ProductVersion = this.sourceBackupHistoryEntry.ProductVersion,
                                                    TimezoneId = this.sourceBackupHistoryEntry.TimezoneId,
                                                    TimezoneOffset = this.sourceBackupHistoryEntry.TimezoneOffset,
                                                    VirtualMachineHardwareVersion = this.sourceBackupHistoryEntry.VirtualMachineHardwareVersion,
                                                    ReferencePointId = this.sourceBackupHistoryEntry.ReferencePointId,
                                                    CdpBackupHistoryType = CdpBackupHistoryType.InProgress,
                                                    ConsistencyType = this.sourceBackupHistoryEntry.ConsistencyType,
                                                    ConfigurationVersion = this.sourceBackupHistoryEntry.ConfigurationVersion
                                                };

            // Keeps the source file order, one new file record per source file.
            foreach (var sourceBackupFile in this.sourceBackupHistoryEntry.Files)
            {

                // Matched by source path with case ignored; null when there is no previous entry
                // or the path is absent, and the first match wins when paths repeat.
                var previousSourceFile = this.PreviousBackupHistoryEntry?.Files.FirstOrDefault(x => 
                                                         x.SourceFilePath.Equals(
                                                             sourceBackupFile.SourceFilePath,
                                                             StringComparison.OrdinalIgnoreCase));

                // Most fields are copied, with this run's operation time and both Raw and
                // Processed treatment flags. Updated is true for a non-excluded file when there is
                // no previous entry or the versions differ. Example: source and previous both at
                // version 10:00 give Updated false for every file, so end totals skip them unless
                // statistics later set it.
                var newBackupFile = new BackupFile
                                        {
                                            ID = sourceBackupFile.ID,
                                            BackupFileName = sourceBackupFile.BackupFileName,
                                            Key = sourceBackupFile.Key,
                                            OriginalSize = sourceBackupFile.OriginalSize,
                                            SourceFilePath = sourceBackupFile.SourceFilePath,
                                            PlatformFilePath = sourceBackupFile.PlatformFilePath,
                                            AutoRecoverFile = sourceBackupFile.AutoRecoverFile,
                                            VersionTimestamp = sourceBackupFile.VersionTimestamp,
                                            OperationTimestamp = this.job.OperationTimeUtc,
                                            CbtStatus = sourceBackupFile.CbtStatus,
                                            ChangeId = sourceBackupFile.ChangeId,
                                            DirectoryIdentifier = sourceBackupFile.DirectoryIdentifier,
                                            Excluded = sourceBackupFile.Excluded,
                                            Maintained = false,
                                            Modified = sourceBackupFile.Modified,
                                            Treatment = TreatmentType.Raw | TreatmentType.Processed,
                                            TransmittedSize = sourceBackupFile.TransmittedSize,
                                            OriginalDiskCapacity = sourceBackupFile.OriginalDiskCapacity,
                                            PreviousTimestamp = previousSourceFile?.VersionTimestamp,
                                            VssFilePath = sourceBackupFile.VssFilePath,
                                            PreviousChangeId = sourceBackupFile.PreviousChangeId,

                                            Updated = !sourceBackupFile.Excluded
                                                      && (this.PreviousBackupHistoryEntry == null 
                                                             || (this.PreviousBackupHistoryEntry != null && this.sourceBackupHistoryEntry.VersionTimestamp
                                                             != this.PreviousBackupHistoryEntry.VersionTimestamp)),
                                            VHDBlockSize = sourceBackupFile.VHDBlockSize,
                                            VHDSectorSize = sourceBackupFile.VHDSectorSize,
                                            VHDIdentifier = sourceBackupFile.VHDIdentifier,
                                            ParentPath = sourceBackupFile.ParentPath
                                        };

                // SpecifyKind only relabels the value as UTC; the clock time is not converted.
                if (newBackupFile.PreviousTimestamp != null)
                {
                    newBackupFile.PreviousTimestamp =
                        DateTime.SpecifyKind(
                            newBackupFile.PreviousTimestamp.Value,
                            DateTimeKind.Utc);
                }

                // Relabels the entry's three timestamps as UTC on each pass with the same result;
                // with no source files these lines never run.
                this.newBackupHistoryEntry.EndTime = DateTime.SpecifyKind(
                    this.newBackupHistoryEntry.EndTime,
                    DateTimeKind.Utc);
                this.newBackupHistoryEntry.VersionTimestamp = DateTime.SpecifyKind(
                    this.newBackupHistoryEntry.VersionTimestamp,
                    DateTimeKind.Utc);
                this.newBackupHistoryEntry.OperationTimestamp = DateTime.SpecifyKind(
                    this.newBackupHistoryEntry.OperationTimestamp,
                    DateTimeKind.Utc);

                backupFilesList.Add(newBackupFile);
            }

            // Replaces the file list set by the entry's construction with the records built here.
            this.newBackupHistoryEntry.Files = backupFilesList;

            // The entry is stored while still InProgress; EndCustomHistoryManager later updates
            // this same object.
            this.BackupHistoryManager.AddHistoryEntry(this.newBackupHistoryEntry);

            Tracer.Info(
                "Set \"IN PROGRESS\" backup history entry as follows:",
                this.newBackupHistoryEntry,
                this,
                nameof(this.BuildInProgressEntry));
        }

        /// <summary>
        /// Null without a previous entry; otherwise its version time relabelled as UTC without
        /// conversion.
        /// </summary>
        public DateTime? PrevVersionTimestamp
        {
            get
            {
                if (this.PreviousBackupHistoryEntry == null)
                {
                    return null;
                }

                return DateTime.SpecifyKind(
                    this.PreviousBackupHistoryEntry.VersionTimestamp,
                    DateTimeKind.Utc);
            }
        }

        /// <summary>
        /// Used when the version being copied is the one already copied. It requires a previous
        /// entry whose version time equals backupTimestamp, then copies entry and per-file sizes
        /// from it into the new entry. BuildInProgressEntry must have run first.
        /// </summary>
        public BackupHistory UpdateBackupHistory(DateTime backupTimestamp)
        {
            Tracer.Info("Updating backup history entry", this, nameof(this.UpdateBackupHistory));
            // A missing previous entry fails too; DateTime equality compares ticks and ignores
            // Kind.
            if (this.PreviousBackupHistoryEntry == null || this.PreviousBackupHistoryEntry.VersionTimestamp != backupTimestamp)
            {
                // Prints "null" when there is no previous entry.
                Tracer.Warn(
                    "Previous backup history entry timestamp: " + (this.PreviousBackupHistoryEntry?.VersionTimestamp.ToString(
                        @"yyyy - MM - dd HH: mm:ss",
                        CultureInfo.InvariantCulture) ?? @"null"),
                    this,
                    nameof(this.UpdateBackupHistory));
                Tracer.Warn(
                    "BackupDescriptor.BackupTimestamp: " + backupTimestamp.ToString(
                        @"yyyy - MM - dd HH: mm:ss",
                        CultureInfo.InvariantCulture),
                    this,
                    nameof(this.UpdateBackupHistory));
                throw new Exception("ALTERR_SECONDARYTARGETLOGICPROVIDER_002");
            }

            // A non-zero OriginalSize copied here makes EndCustomHistoryManager keep these totals
            // and skip summing them from files.
            this.newBackupHistoryEntry.OriginalSize = this.PreviousBackupHistoryEntry.OriginalSize;
            this.newBackupHistoryEntry.FinalSize = this.PreviousBackupHistoryEntry.FinalSize;

            // Files with no match in the previous entry keep the sizes copied from the source.
            foreach (BackupFile newBackupFiles in this.newBackupHistoryEntry.Files)
            {
                BackupFile sourceBackupFile = this.PreviousBackupHistoryEntry.Files.FirstOrDefault(
                    x => x.SourceFilePath.Equals(newBackupFiles.SourceFilePath, StringComparison.OrdinalIgnoreCase));

                if (sourceBackupFile != null)
                {
                    newBackupFiles.OriginalSize = sourceBackupFile.OriginalSize;
                    newBackupFiles.FinalSize = sourceBackupFile.FinalSize;
                }
            }

            Tracer.Info("Backup history entry updated", this, nameof(this.UpdateBackupHistory));

            return this.newBackupHistoryEntry;
        }

        /// <summary>
        /// Fills per-file sizes from deduplication statistics, matching each statistic's descriptor
        /// OriginalPath to a new-entry file with case ignored. Each matched file is marked Updated,
        /// so it counts in the end totals.
        /// </summary>
        public BackupHistory UpdateBackupHistory(ICollection<BackupStatistics> backupStatistics)
        {
            Tracer.Info("Updating backup history entry from stats", this, nameof(this.UpdateBackupHistory));
            // Materialised with ToList before the loop; the cast to the store SourceDescriptor
            // throws InvalidCastException for any other descriptor type.
            foreach (var item in backupStatistics.Select(stat => new {stat, stat.SourceDescriptor}).ToList())
            {
                var currentEntry = this.newBackupHistoryEntry.Files.FirstOrDefault(x => x.SourceFilePath.Equals(((SourceDescriptor)item.SourceDescriptor).OriginalPath, StringComparison.OrdinalIgnoreCase));

                // Statistics for paths that are not in the new entry are ignored.
                if(currentEntry == null)
                {
                    continue;
                }

                string sizeOrigin;
                // A file is new when there is no previous entry or the previous entry lacks its
                // path; All is true for an empty list. Example: a 40 GiB disk absent from the
                // previous copy gets DeltaSize 40 GiB, and one present gets the sum of its delta
                // blocks.
                if (this.PreviousBackupHistoryEntry == null
                    || this.PreviousBackupHistoryEntry.Files.All(f => StringComparer.OrdinalIgnoreCase.Compare(f.SourceFilePath, ((SourceDescriptor)item.SourceDescriptor).OriginalPath) != 0))
                {
                    currentEntry.DeltaSize = currentEntry.OriginalSize;
                    // Padded to ten characters, the length of "statistics", so traced lines line
                    // up.
                    sizeOrigin = @"source    ";
                }
                else
                {
                    currentEntry.DeltaSize = item.stat.DeltaBlocks.Sum;
                    sizeOrigin = @"statistics";
                }
                // Byte count right-aligned to 15 characters and the readable size to 9.
                Tracer.Info(
                    $"Computed DeltaSize from {sizeOrigin}: {currentEntry.DeltaSize,15} ({currentEntry.DeltaSize.FormatBytesAsHumanReadable(),9}) {currentEntry.SourceFilePath}",
                    this,
                    nameof(this.UpdateBackupHistory));

                // FinalSize is the descriptor's source size, and the two written sizes come from
                // the statistic.
                currentEntry.FinalSize = ((SourceDescriptor)item.SourceDescriptor).SourceSize;
                currentEntry.TransmittedSize = item.stat.WrittenToRawDataFile;
                currentEntry.UncompressedWrittenData = item.stat.UncompressedWrittenToRawDataFile;
                // Forced true, overriding the version check in BuildInProgressEntry for files that
                // received statistics.
                currentEntry.Updated = true;
            }

            Tracer.Info("Backup history entry from stats updated", this, nameof(this.UpdateBackupHistory));

            return this.newBackupHistoryEntry;
        }

        /// <summary>
        /// Finishes the run. With no entry or no manager it only writes back backup data. With a
        /// null result it writes back without updating the entry. Otherwise it fills result,
        /// durations, end time and totals, stores the entry and writes back. Exceptions are traced
        /// as warnings and not rethrown.
        /// </summary>
        public void EndCustomHistoryManager(
            BaseOperationResult returnResult,
            ErrorMessage mainErrorMessage = null,
            Action uploadDb = null)
        {
            // Reached when BuildInProgressEntry or PrepareBackupData never ran; write-back still
            // happens if a manager exists and data was loaded.
            if (this.newBackupHistoryEntry == null || this.BackupHistoryManager == null)
            {
                if (this.BackupHistoryManager != null
                    && this.gotBackupData)
                {
                    this.ProcessSetBackupData(
                        default,
                        false,
                        BaseResult.Unknown,
                        uploadDb);
                }

                Tracer.Info("Returning from end backup due to null references", this, nameof(this.EndCustomHistoryManager));
                return;
            }


            try
            {
                // The single error message is stored as an encoded list of one.
                if (mainErrorMessage != null)
                {
                    this.newBackupHistoryEntry.ErrorMessageEncoded =
                        ErrorMessageHandler.ConvertToBase64String(
                            new List<ErrorMessage>
                                {
                                    mainErrorMessage
                                });
                }

                // With a null result the stored entry is not updated and remains InProgress.
                if (returnResult != null)
                {
                    this.newBackupHistoryEntry.BackupResult = returnResult.JobResult;
                    // The ended copy takes the kind of the version it copied in place of InProgress.
                    this.newBackupHistoryEntry.CdpBackupHistoryType = this.sourceBackupHistoryEntry.CdpBackupHistoryType;
                    // Durations arrive in seconds; ActiveDuration 90 becomes 1 minute 30 seconds.
                    this.newBackupHistoryEntry.ActiveDuration = TimeSpan.FromSeconds(returnResult.ActiveDuration);
                    this.newBackupHistoryEntry.TotalDuration = TimeSpan.FromSeconds(returnResult.TotalDuration);
                    // TimeEnded is converted to UTC; a missing value becomes the MinValueUtc
                    // constant.
                    this.newBackupHistoryEntry.EndTime =
                        returnResult.TimeEnded?.ToUniversalTime() ?? Lannoto.Common.Core.Constants.MinValueUtc;
                    // Totals are summed only when no earlier step set OriginalSize, over files
                    // marked Updated that are not config files. Example: two updated disks
                    // transmitting 3 GiB and 5 GiB plus a config file give 8 GiB.
                    if (this.newBackupHistoryEntry.OriginalSize == 0)
                    {
                        this.newBackupHistoryEntry.TransmittedSize = this.newBackupHistoryEntry.Files
                            .Where(file => file.Updated && !Lannoto.Base.Utilities.SourceFileTypes.SourceFileTypes.IsConfigFile(file.SourceFilePath)).Sum(file => file.TransmittedSize);

                        this.newBackupHistoryEntry.DeltaSize = this.newBackupHistoryEntry.Files
                            .Where(file => file.Updated && !Lannoto.Base.Utilities.SourceFileTypes.SourceFileTypes.IsConfigFile(file.SourceFilePath)).Sum(file => file.DeltaSize);

                        this.newBackupHistoryEntry.OriginalSize = this.newBackupHistoryEntry.Files
                            .Where(file => file.Updated && !Lannoto.Base.Utilities.SourceFileTypes.SourceFileTypes.IsConfigFile(file.SourceFilePath)).Sum(file => file.OriginalSize);
                        
                        this.newBackupHistoryEntry.UncompressedWrittenData = this.newBackupHistoryEntry.Files
                            .Where(file => file.Updated && !Lannoto.Base.Utilities.SourceFileTypes.SourceFileTypes.IsConfigFile(file.SourceFilePath)).Sum(file => file.UncompressedWrittenData);
                    }

                    // Stored before the result is populated from the history manager and before
                    // the write-back.
                    this.BackupHistoryManager.UpdateHistoryEntry(this.newBackupHistoryEntry);

                    OperationHelpers.PopulateTotalProtectedVmDataSizeInResult(returnResult, this.BackupHistoryManager);

                    // Only a successful run uses the verify overload that records operation time
                    // and result; on other results the result argument goes unused.
                    if (this.gotBackupData)
                    {
                        Tracer.Info("Setting backup data...", this, nameof(this.EndCustomHistoryManager));
                        this.ProcessSetBackupData(
                            default,
                            returnResult.JobResult == BaseResult.Success,
                            returnResult.JobResult,
                            uploadDb);
                    }
                }
                else
                {
                    if(this.gotBackupData)
                    {
                        // The entry is not updated on this path, but loaded backup data is still
                        // written back.
                        Tracer.Info("Setting backup data without update db", this, nameof(this.EndCustomHistoryManager));
                        this.ProcessSetBackupData(default, false, BaseResult.Unknown, uploadDb);
                    }
                }

                Tracer.Info("Set FINAL backup history entry as follows:", this.newBackupHistoryEntry, this, nameof(this.EndCustomHistoryManager));
            }
            catch (Exception e)
            {
                // This also runs when the write-back in the try block was what failed, so it is
                // attempted a second time; an exception from it here propagates.
                if (this.gotBackupData)
                {
                    Tracer.Info("Setting backup data...", this, nameof(this.EndCustomHistoryManager));
                    this.ProcessSetBackupData(default, false, BaseResult.Unknown, uploadDb);
                }

                // Other failures end here, so the caller does not see that the history update
                // failed.
                Tracer.Warn("Backup history could not be updated", e, this, nameof(this.EndCustomHistoryManager));
            }
        }

        /// <summary>
        /// Direct pass-through; needs BackupHistoryManager.
        /// </summary>
        public Lannoto.Common.Backup.ICustomFileEntry GetHistoryEntry(DateTime timestamp, TimestampType timestampType, bool includeBackupFiles = true)
        {
            return this.BackupHistoryManager.GetHistoryEntry(timestamp, timestampType, includeBackupFiles);
        }

        /// <summary>
        /// Direct pass-through; needs BackupHistoryManager.
        /// </summary>
        public IEnumerable<BackupFile> GetRestoreFileList(BackupHistory historyEntry)
        {
            return this.BackupHistoryManager.GetRestoreFileList(historyEntry);
        }

        /// <summary>
        /// Same reload as BackupData but without the one-second pause.
        /// </summary>
        public void GetBackupData(CancellationToken cancellationToken)
        {
            this.BackupHistoryManager.GetOrCreateBackupData(
                cancellationToken,
                false);
        }

        /// <summary>
        /// Retention path: a fresh manager loads existing data without creating it. gotBackupData
        /// is not set, so EndCustomHistoryManager will not write this data back.
        /// </summary>
        public void GetBackupDataForRetention(
            IStoreQueryOperation storeQueryOperation,
            EntityIdentifier entity,
            string targetWorkingDirectory,
            CancellationToken cancellationToken)
        {
            this.BackupHistoryManager = this.getBackupHistoryManager(
                storeQueryOperation,
                entity,
                targetWorkingDirectory,
                this.backupPathProviderV7.BackupDataDbFileName,
                cancellationToken);

            this.BackupHistoryManager.GetOrCreateBackupData(default, false);
        }

        /// <summary>
        /// Direct pass-through; needs BackupHistoryManager.
        /// </summary>
        public IEnumerable<BackupHistory> GetLatestHistoryEntries(
            int topEntries,
            BaseResult backupResult,
            bool includeBackupFiles)
        {
            return this.BackupHistoryManager.GetLatestHistoryEntries(
                topEntries,
                backupResult,
                includeBackupFiles);
        }

        /// <summary>
        /// Direct pass-through; needs BackupHistoryManager.
        /// </summary>
        public void DeleteCustomFileFromTemp()
        {
            this.BackupHistoryManager.DeleteBackupDataFromTemp();
        }

        /// <summary>
        /// Nothing is removed: each entry is marked Maintained and updated in place, which changes
        /// the caller's objects. An entry that is not a BackupHistory throws InvalidCastException,
        /// and entries before it stay updated.
        /// </summary>
        public void DeleteHistoryEntries(IList<Lannoto.Common.Backup.ICustomFileEntry> customFileEntries)
        {
            foreach (var fileEntry in customFileEntries)
            {
                Tracer.Info("Setting entry to maintained: " + fileEntry.VersionTimestamp, this, nameof(this.DeleteHistoryEntries));

                var backupHistoryEntry = (BackupHistory)fileEntry;
                backupHistoryEntry.Maintained = true;

                this.UpdateHistoryEntry(backupHistoryEntry);
            }
        }

        /// <summary>
        /// Maintained entries are filtered out after the top entries are taken, so fewer may come
        /// back; top 5 with 2 maintained yields 3.
        /// </summary>
        public IEnumerable<Lannoto.Common.Backup.ICustomFileEntry> GetLatestNonMaintainedHistoryEntries(int topEntries, bool includeBackupFiles = true)
        {
            return this.BackupHistoryManager.GetLatestHistoryEntries(topEntries, includeBackupFiles).Where(entry => !entry.Maintained);
        }

        /// <summary>
        /// Casts to BackupHistory, throwing InvalidCastException for other implementations.
        /// </summary>
        public void UpdateHistoryEntry(Lannoto.Common.Backup.ICustomFileEntry historyEntry)
        {
            this.BackupHistoryManager.UpdateHistoryEntry((BackupHistory)historyEntry);
        }
    }
}
