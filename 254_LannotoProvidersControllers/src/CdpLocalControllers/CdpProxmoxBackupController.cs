/*
 * Runs a continuous-data-protection backup of one Proxmox virtual machine by filling in the hooks
 * of the base backup controller. PlatformSpecificPreBackupCalls checks the fleecing storage name
 * and builds a backup opera over an SSH password connection. It then starts the host backup, takes
 * the version time from it, queries the disks and builds the list of source files.
 * MainBackupOperations adjusts file sizes and builds one source descriptor per changed disk, each
 * with a stream that opens lazily and is held in fileLease until PrimaryBackup reports the file
 * done. It then runs the data transfer inside a store backup session that ends as Success, Fail or
 * Cancelled. When a previous version exists, RestoreContext lazily opens a restore session so each
 * disk stream can be given the prior version's content. Afterwards
 * PlatformSpecificFollowUpOperations finishes the host backup, and OnStartDoWorkCompleted disposes
 * the opera and the operation tracer.
 */
using Lannoto.Common.Castle;
using Lannoto.Common.Compression;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Encryption;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils;
using Lannoto.Constants;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DriveSharing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.Replication;
using Lannoto.Contracts.OffsiteServer;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.CoreStuff;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Contracts.Statistics;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.OffsiteServer.Client;
using Lannoto.Providers.Proxmox;
using Lannoto.Providers.Proxmox.Contracts;
using Lannoto.Providers.Proxmox.Errors;
using Lannoto.Providers.Proxmox.Opera;
using Lannoto.Providers.Proxmox.Opera.Data;
using Lannoto.Providers.Replication;
using Lannoto.Providers.Ssh;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Resources.Strings;
using Lannoto.Store.Contracts;
using Lannoto.Store.Operation.Genesis;
using Lannoto.Store.OnePass;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ErrorMessageHandler = Lannoto.Base.Errors.ErrorMessageHandler;
using FileOp = Lannoto.Base.IO.FileOp;
using JobPostponedException = Lannoto.Contracts.Data.Controllers.JobPostponedException;
using Paths = Lannoto.Base.IO.Paths;

namespace Lannoto.Providers.Controllers.CdpLocalControllers
{
    public sealed class CdpProxmoxBackupController : CdpBaseBackupController
    {
        #region Properties

        /// <summary>
        /// Read from optionsManager on every access rather than cached, so each call sees the
        /// options as they are at that moment.
        /// </summary>
        private IProxmoxControllerOptions ProxmoxOptions => optionsManager.GetOption<IProxmoxControllerOptions>();

        /// <summary>
        /// Created in PlatformSpecificPreBackupCalls and disposed and nulled in
        /// OnStartDoWorkCompleted; the null-conditional calls there cover a run that failed before
        /// the opera was created.
        /// </summary>
        private IBackupOpera _proxmoxBackupOpera;

        /// <summary>
        /// Set to an empty VmConfigFile by CreateConfig; it is attached to the config source entry
        /// and its ToString is sent with the replication version.
        /// </summary>
        private VmConfigFile configFile;

        /// <summary>
        /// Filled by QueryDevices; later lookups use Single on Name, so every backed-up disk file
        /// must match exactly one disk by name or the lookup throws.
        /// </summary>
        private IList<IVmDevice> proxmoxDisks;

        /// <summary>
        /// Holds at most one open disk stream: the stream factory throws if a lease is still held,
        /// and OnFileBackedUp disposes and clears it, so files must be read one after another.
        /// </summary>
        private IReleasableLease<Stream> fileLease;

        /// <summary>
        /// A name must start with a letter, end with a letter or digit and have up to 198 letters,
        /// digits, '-', '_' or '.' between them, so 2 to 200 characters: "local-lvm" matches, "a"
        /// and "-x" do not.
        /// </summary>
        private static readonly Regex PveStorageRegex = new Regex(
            "^[A-Za-z][-A-Za-z0-9_.]{0,198}[A-Za-z0-9]$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Copy of the ReasonableSync profile whose cancellation is tied to this controller's
        /// token, so cancelling the job also cancels SSH commands that use it.
        /// </summary>
        private readonly SshCommandProfile _cancellableSshProfile;

        /// <summary>
        /// Non-null only while an incremental backup runs; created when PreviousTimestamp has a
        /// value and disposed and nulled once all disks are transferred.
        /// </summary>
        private RestoreContext _restoreContext;

        /// <summary>
        /// Per-operation tracer handed to every opera; created in the constructor and disposed,
        /// together with the collected errors, in OnStartDoWorkCompleted.
        /// </summary>
        private ITraceSource OperaTracer;

        #endregion Properties

        public CdpProxmoxBackupController(
            Job job,
            IProviderFactory providerFactory,
            IDriveSharing driveSharing,
            IReplicationDataTransmitterFactory replicationDataTransmitterFactory,
            ILogProvider logProvider)
            : base(job, providerFactory, driveSharing, replicationDataTransmitterFactory, logProvider)
        {
            OperaTracer = ControllerTraceManager.CreateOperationControllerTraceSource(this, Job, ControllerTraceManager.TracerTypes.Operation);
            // The with expression makes a new profile instance, so the shared ReasonableSync value
            // keeps its own cancellation setting.
            _cancellableSshProfile = SshCommandProfile.ReasonableSync with
            {
                Cancellation = cancellationTokenSource.Token
            };
        }

        /// <summary>
        /// Opens its own short-lived EnvironmentOpera over SSH, separate from the backup opera, and
        /// records the PVE version so AddReplicationVersion can send it later.
        /// </summary>
        protected override HostOperatingSystemType GetHostOperatingSystemType()
        {
            // The cast throws InvalidCastException when the host credentials are not a
            // UserAccountCredential; the first listed port is used, and FirstOrDefault yields 0
            // when no port is listed.
            UserAccountCredential credentials = (UserAccountCredential)HostMachine.Credentials;

            using EnvironmentOpera environmentOpera = new EnvironmentOpera(
                new PasswordConnectionInfo(
                    HostMachine.HostAddress,
                    HostMachine.HostPorts.FirstOrDefault(),
                    credentials.Username,
                    credentials.Password),
                OperaHelper.ProxmoxOptions,
                OperaTracer);

            // The version comes back through the out parameter; ConfigurationVersion keeps it and
            // AddReplicationVersion replaces an empty value with "0.0".
            var hostOs = environmentOpera.GetOperatingSystem(out var pveVersion, _cancellableSshProfile);
            ConfigurationVersion = pveVersion.Version;
            return hostOs;
        }

        /// <summary>
        /// Returns one entry per non-null disk and then one config entry, so two disks give three
        /// entries with the config last; null disk entries are skipped without a message.
        /// </summary>
        private List<BackupSourceFile> GetBackupSourceFiles()
        {
            Tracer.Info("Getting backup source files", this, nameof(GetBackupSourceFiles));
            var backupSourceFiles = new List<BackupSourceFile>();
            foreach (var proxmoxDisk in proxmoxDisks)
            {
                if (proxmoxDisk != null)
                {
                    Tracer.Info("Adding: " + proxmoxDisk.Name, this, nameof(GetBackupSourceFiles));
                    backupSourceFiles.Add(new BackupSourceFile
                    {
                        IsVmConfigFile = false,
                        DiskCapacity = proxmoxDisk.PhysicalSizeInBytes,
                        SourcePath = proxmoxDisk.Name,
                        PlatformPath = proxmoxDisk.File,
                        DataStore = proxmoxDisk.StorageId,
                        VssPath = proxmoxDisk.Name,
                    });
                }
            }

            Tracer.Info("Adding config file", this, nameof(GetBackupSourceFiles));
            // The config entry carries Key = ConfigPath; the later loops skip history files with
            // that key, so the lookups by disk name see only disks.
            backupSourceFiles.Add(new BackupSourceFile
            {
                SourcePath = Paths.Combine(FileAndFolderNames.ConfigPath, FileAndFolderNames.ConfigFile),
                Key = FileAndFolderNames.ConfigPath,
                VmConfigFile = configFile,
                IsVmConfigFile = true
            });

            return backupSourceFiles;
        }

        /// <summary>
        /// Streams the VM config from the opera into the store session with the SBL encryption key;
        /// the using block closes the stream even when the save throws.
        /// </summary>
        private void SaveConfigSbl(IStoreBackupSession storeBackupSession)
        {
            Tracer.Info("Saving config...", this, nameof(SaveConfigSbl));
            using (var configStream = _proxmoxBackupOpera.OpenVirtualMachineConfigStream())
            {
                storeBackupSession.SaveVmConfigFileToBackupLocation(configStream, "PMX", false, SblEncKey);
            }
            Tracer.Info("Config Saved", this, nameof(SaveConfigSbl));
        }

        private void LoadConfig()
        {
        }

        /// <summary>
        /// Copies a guest log to the guest log folder under a name built from the timestamp
        /// extension, VM name and system id; every failure, including a null or empty path, is
        /// caught and logged only as a warning.
        /// </summary>
        private void SaveGuestLogFiles(string logFilePath)
        {
            try
            {
                if (string.IsNullOrEmpty(logFilePath))
                {
                    throw new ArgumentNullException();
                }
                // Substring(1) drops the first character of the timestamp extension before the
                // name is joined.
                var CmdFileName = ProviderFactory.PathTimestampProvider.GetDateTimeExtension(Job.OperationTime).Substring(1);
                // Takes the last four characters of the system id, so "100123" gives "0123"; an id
                // shorter than four characters makes Substring throw, which the catch turns into a
                // warning.
                CmdFileName = CmdFileName + "_" + Job.VmName + "_" + Job.VirtualMachineSystemId.Substring(Job.VirtualMachineSystemId.Length - 4) + ".zip";

                CmdFileName = Paths.Combine(Path.Combine(ProviderFactory.ProfileFolderProvider.LogFolderParent, FileAndFolderNames.GuestLogFolder), CmdFileName);
                FileOp.SafeCopy(logFilePath, CmdFileName, true);
            }
            catch (Exception ex)
            {
                Tracer.Warn("Cannot get Guest Agent log files!", ex, this, nameof(SaveGuestLogFiles));
            }
        }

        /// <summary>
        /// The order matters: validation precedes any host connection, the host backup must start
        /// before the version time is read, and disks and config must exist before
        /// GetBackupSourceFiles uses them.
        /// </summary>
        protected override void PlatformSpecificPreBackupCalls()
        {
            Tracer.Info("Starting platform specific calls...", this, nameof(PlatformSpecificPreBackupCalls));

            // Rejects a bad fleecing storage name before anything is started on the host.
            ValidateFleecingStorage();
            UserAccountCredential credentials = (UserAccountCredential)HostMachine.Credentials;

            ConnectionInfo connectionInfo = new PasswordConnectionInfo(
                    HostMachine.HostAddress,
                    HostMachine.HostPorts.FirstOrDefault(),
                    credentials.Username,
                    credentials.Password);

            // DateTime.MinValue means no earlier successful backup and is passed on as null; the
            // debug line prints "<<null>>" in that case.
            DateTime? backupVersionTimeToCompareToForTimeZoneCheck = LastSuccessfulBackupForTimezoneCheck == DateTime.MinValue ? null : LastSuccessfulBackupForTimezoneCheck;
            Tracer.Debug($"Previous version: {backupVersionTimeToCompareToForTimeZoneCheck?.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK") ?? "<<null>>"}", this, nameof(PlatformSpecificPreBackupCalls));

            // long.Parse throws FormatException or OverflowException if the system id is not a
            // number that fits in a long.
            _proxmoxBackupOpera = ProxmoxBackupOperaFactory.CreateBackupOpera(
                connectionInfo,
                HostMachine.HostName,
                long.Parse(VirtualMachine.VirtualMachineSystemId),
                backupVersionTimeToCompareToForTimeZoneCheck,
                VirtualMachine.BackupSettings.CbtEnabled,
                ProxmoxOptions,
                cancellationTokenSource.Token,
                OperaTracer);

            // Shows an indeterminate, abortable progress bar while the host snapshot is taken.
            ProgressObject.CurrentSubOperationCode = "Taking Shadow Copy";
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = true;
            SetProgressObject(ProgressObject, false);

            // PrepareForBackup runs before StartHostBackup; both take the controller's
            // cancellation token.
            _proxmoxBackupOpera.PrepareForBackup(storeInstallationId, cancellationTokenSource.Token);

            _proxmoxBackupOpera.StartHostBackup(HostMachine.FleecingStorage, cancellationTokenSource.Token);

            // Both the backup parameters and the descriptor get the same opera version time, so
            // the stored version and the history entry carry one timestamp.
            BackupParameters.VersionTime = _proxmoxBackupOpera.BackupVersionTimeUtc;
            BackupDescriptor.BackupTimestamp = _proxmoxBackupOpera.BackupVersionTimeUtc;

            // Must run before GetBackupSourceFiles, which enumerates proxmoxDisks; it throws if no
            // disk is found.
            QueryDevices();

            // Runs after the version time is set, so the time zone check sees the new version's
            // timestamp.
            PostVssTimeZoneCheck();

            // CreateConfig must precede GetBackupSourceFiles because the config entry holds a
            // reference to configFile.
            CreateConfig();

            LoadConfig();

            BackupParameters.BackupSourceFiles = GetBackupSourceFiles();

            Tracer.Info("BackupParameters: version time: " + BackupParameters.VersionTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK"), this, nameof(PlatformSpecificPreBackupCalls));
            Tracer.Info($"BackupParameters: snapshot result: {BackupParameters.SnapshotResult}", this, nameof(PlatformSpecificPreBackupCalls));
            Tracer.Info($"BackupParameters: backup source files count: {BackupParameters.BackupSourceFiles.Count}", this, nameof(PlatformSpecificPreBackupCalls));
            foreach (var file in BackupParameters.BackupSourceFiles)
            {
                Tracer.Info("BackupSourceFile: file: " + file.SourcePath, this, nameof(PlatformSpecificPreBackupCalls));
                Tracer.Info("BackupSourceFile: disk controller: " + file.PlatformPath, this, nameof(PlatformSpecificPreBackupCalls));
            }
        }

        /// <summary>
        /// Regex.IsMatch throws ArgumentNullException for a null storage name; a non-matching name
        /// throws InvalidDataException naming the value.
        /// </summary>
        private void ValidateFleecingStorage()
        {
            if (!PveStorageRegex.IsMatch(HostMachine.FleecingStorage))
            {
                throw new InvalidDataException("The FleecingStorage value " + HostMachine.FleecingStorage + " is not valid");
            }
        }

        private void CreateConfig()
        {
            configFile = new VmConfigFile();
        }

        /// <summary>
        /// A null or empty disk list ends the backup with ProxmoxException NoDiskToBackupFound
        /// instead of producing a version without disks.
        /// </summary>
        private void QueryDevices()
        {
            proxmoxDisks = _proxmoxBackupOpera.QueryDevicesToBackup();
            Tracer.Info("Got disks", proxmoxDisks, this, nameof(QueryDevices));
            if (proxmoxDisks == null || proxmoxDisks.Count == 0)
            {
                Tracer.Info("NO VIRTUAL DISKS TO BACKUP WERE FOUND", this, nameof(QueryDevices));
                throw new ProxmoxException(ProxmoxException.Codes.NoDiskToBackupFound);
            }
        }

        /// <summary>
        /// The AddedCbtWarning flag lets the warning be added at most once per controller, and it
        /// also sets the warning icon.
        /// </summary>
        private void AddCbtWarning(Exception innerEx)
        {
            if (!AddedCbtWarning)
            {
                AddedCbtWarning = true;
                AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_VMWARECBT_001", innerEx), Job.ID,
                    ErrorMessageOperationType.BackupError, ErrorMessageSeverity.Warning));
                WarningIcon = true;
            }
        }

        /// <summary>
        /// For each changed disk, sums the lengths of Data extents reported by the volume info and
        /// uses that sum as OriginalSize; for example Data extents of 1 MiB and 3 MiB give 4 MiB
        /// whatever other extent categories are present.
        /// </summary>
        private void AdjustOriginalSizeOfFiles()
        {
            var mappingAdjusted = false;
            foreach (var file in NewBackupHistoryEntry.Files.Where(file => file.Modified && !file.Excluded && file.Key != FileAndFolderNames.ConfigPath))
            {
                // Checks for abort before each volume query, so a long run over many disks can
                // stop between them.
                CheckControllerAbort();
                var proxDisk = proxmoxDisks.Single(disk => disk.Name == file.BackupFileName);
                var volumeInfo = _proxmoxBackupOpera.GetVolumeInfo(proxDisk, cancellationTokenSource.Token);
                Extent<BaseAllocationStates>[] discoveredBaseAllocationExtents = volumeInfo.DiscoveredBaseAllocationExtents;

                if (discoveredBaseAllocationExtents != null)
                {
                    var profilerBasedExtentsSum = discoveredBaseAllocationExtents
                        .Where(extent => extent.Category == BaseAllocationStates.Data)
                        .Sum(extent => extent.Length);
                    // A zero sum or a missing extent list leaves OriginalSize as it was; only a
                    // positive sum that differs counts as an adjustment.
                    if (profilerBasedExtentsSum > 0 && profilerBasedExtentsSum != file.OriginalSize)
                    {
                        Tracer.Debug($"Adjusting '{file.BackupFileName}' OriginalSize from {file.OriginalSize} to {profilerBasedExtentsSum}", this, nameof(AdjustOriginalSizeOfFiles));
                        file.OriginalSize = profilerBasedExtentsSum;
                        mappingAdjusted = true;
                    }
                }
            }
            // The history entry's total is recomputed only if at least one file changed, so an
            // unchanged entry keeps its total.
            if (mappingAdjusted)
            {
                BackupProviderSbl.CalculateBackupHistoryOriginalSize(NewBackupHistoryEntry);
            }
            else
            {
                Tracer.Trace("No adjustment", this, nameof(AdjustOriginalSizeOfFiles));
            }
        }

        /// <summary>
        /// Asks the opera for a disk stream together with a callback that can supply that disk's
        /// stream from the previous version.
        /// </summary>
        private IReleasableLease<Stream> CreateSourceStream(IVmDevice proxDrive)
        {
            // The lambda reads _restoreContext when it is invoked, not when it is created, so it
            // yields null on a first backup and after the context is released.
            return _proxmoxBackupOpera.OpenBackupStream(proxDrive, 
                () => _restoreContext?.GetRestoreStream(proxDrive.Name),
                cancellationTokenSource.Token);
        }

        /// <summary>
        /// Lazy iterator: volume info is queried and descriptors are built only when
        /// MainBackupOperations enumerates it with ToArray, once per changed, non-excluded disk.
        /// </summary>
        private IEnumerable<ExtendedStoreSourceDescriptor> GetSourceDescriptors()
        {
            foreach (var file in NewBackupHistoryEntry.Files.Where(file => file.Modified && !file.Excluded && file.Key != FileAndFolderNames.ConfigPath))
            {
                Tracer.Info("Getting source descriptor for: " + file.SourceFilePath, this, nameof(GetSourceDescriptors));

                var excludedFiles = BackupParameters.AdditionalExclusions;
                // Files whose path equals any additional exclusion value, ignoring case, get no
                // descriptor and so are not transferred.
                if (excludedFiles.Any(excludedFilePair => excludedFilePair.Value.Equals(file.SourceFilePath, StringComparison.OrdinalIgnoreCase)))
                {
                    Tracer.Info("Skipping additional exclude: " + file.SourceFilePath, this, nameof(GetSourceDescriptors));
                    continue;
                }

                Tracer.Info("Building source descriptor...", this, nameof(GetSourceDescriptors));

                var proxDevice = proxmoxDisks.Single(disk => disk.Name == file.BackupFileName);

                VolumeInfo volumeInfo = _proxmoxBackupOpera.GetVolumeInfo(proxDevice, cancellationTokenSource.Token);

                var source = new ExtendedStoreSourceDescriptor(
                    file,
                    filename =>
                    {
                        // A lease still held here means the previous file's stream was never
                        // released through OnFileBackedUp.
                        if (fileLease != null)
                        {
                            throw new InvalidOperationException("Files stream wasn't disposed properly");
                        }

                        // The lease stays in the field so OnFileBackedUp can dispose it once the
                        // file is done.
                        fileLease = CreateSourceStream(proxDevice);

                        return fileLease.Instance;
                    },
                    volumeInfo.ChangeRanges,
                    volumeInfo.HasActiveAreas);

                yield return source;


            }
        }

        /// <summary>
        /// Flow: CBT recovery and size adjustment, progress setup, optional restore context,
        /// descriptors and free-space check, then the store session that checks for healable
        /// blocks, saves details and config, transfers data, records statistics, finishes, applies
        /// retention and ends.
        /// </summary>
        protected override void MainBackupOperations()
        {
            Tracer.Info("Main backup operations...", this, nameof(MainBackupOperations));

            // Runs the replication CBT recovery step against the previous timestamp before any
            // size or descriptor work; the flag tells it whether this is a log-history backup.
            replicationSourceManager.RecoveryPreHandleCbtLogic(PreviousTimestamp, CdpBackupType == Store.Contracts.CdpBackupType.LogHistory);

            AdjustOriginalSizeOfFiles();

            using (Tracer.Region("Listing Proxmox files", this))
            {
                foreach (var file in NewBackupHistoryEntry.Files)
                {
                    Tracer.Info("FILE: " + file.SourceFilePath + ", Controller = "
                        + file.BackupFileName + (file.Excluded ? " (EXCLUDED)" : "") + (file.Modified ? "" : " (NOT MODIFIED)"), this);
                }
            }

            // All returns true on an empty set, so a run with no changed disks is also reported as
            // a first backup.
            var isFirstBackup = NewBackupHistoryEntry.Files.
                Where(file => file.Modified && !file.Excluded && file.Key != FileAndFolderNames.ConfigPath).
                All(backupFile => backupFile.FullBackupReason == FullBackupReason.First);

            ProgressObject.CurrentSubOperationCode = isFirstBackup ? "FIRST_BACKUP" : "UPDATING_DATA";
            SetProgressObject(ProgressObject, false);

            Tracer.Info("Starting file backups...", this, nameof(MainBackupOperations));

            // This loop only resets per-file progress and checks for abort; no data is read here.
            foreach (var file in NewBackupHistoryEntry.Files.Where(file => file.Modified && !file.Excluded && file.Key != FileAndFolderNames.ConfigPath))
            {
                ProgressObject.Current = 0;
                ProgressObject.Total = 0;
                ProgressObject.ShowMarquee = true;
                ProgressObject.AllowAbort = false;
                ProgressObject.CurrentFilePath = file.SourceFilePath;
                ProgressObject.ShowingCurrentInBytes = false;

                SetProgressObject(ProgressObject, false);

                CheckControllerAbort();
            }

            Tracer.Info("Set Progress Total as: " + ProgressObject.Total.ToString(), this, nameof(MainBackupOperations));

            // If we don't reset the progress between the sub-operations, the previous value (1/1 file) is shown.
            ProgressObject.Current = 0;
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;
            SetProgressObject(ProgressObject, false);

            // Only incremental runs get a restore context; its store session is opened only when a
            // disk stream first asks for previous data.
            if (PreviousTimestamp.HasValue)
            {
                _restoreContext = new RestoreContext(
                    Job,
                    Entity,
                    PreviousTimestamp.Value,
                    BackupPreloadedConfig.SblStoreServiceDetails.Address,
                    inception,
                    SblEncKey);
            }

            // ToArray enumerates the lazy iterator once, so each disk's volume info is fetched a
            // single time and the array is reused below.
            SourceDescriptors = GetSourceDescriptors().ToArray();

            Tracer.Info("Operation information", new Dictionary<string, object>
            {
                ["BackupDescriptor"] = BackupDescriptor,
                ["SourceDescriptors"] = SourceDescriptors.ToDictionary(
                    d => d.SourcePath,
                    d =>
                    {
                        var dict = new Dictionary<string, object>();
                        d.RenderTo(dict);
                        return dict;
                    })
            }, this, nameof(MainBackupOperations));

            // Free space is checked before any store session is opened, so a shortage fails the
            // run before data is written.
            CheckFreeSpace(SourceDescriptors);


            // OnFileBackedUp releases the current disk stream, which the next descriptor's factory
            // requires before it opens another.
            var operation = new PrimaryBackup
            {
                Progress = ProgressObject,
                OnFileBackedUp = filename =>
                {
                    Tracer.Info($"Disposing {filename}", this, nameof(MainBackupOperations));
                    fileLease?.Dispose();
                    fileLease = null;
                },
            };
            operation.ProgressEvent += OnProgressEvent;

            try
            {
                ProgressObject.Current = 0;
                ProgressObject.Total = 0;

                // Progress total adds the summed change range values for descriptors that have
                // ranges and the full size otherwise; for example ranges of 10 and 5 units on one
                // disk plus a 100-unit disk without ranges give 115.
                foreach (var source in SourceDescriptors)
                {
                    if (source.ChangeRanges != null)
                    {
                        ProgressObject.Total += source.ChangeRanges.Select(x => x.Value).Sum();
                    }
                    else
                    {
                        ProgressObject.Total += source.SourceSize;
                    }
                }
                ProgressObject.ShowMarquee = false;
                ProgressObject.AllowAbort = true;
                SetProgressObject(ProgressObject, false);

                // Needs SourceDescriptors, so it must come after they are built.
                AddReplicationVersion();

                ControlEvents controlEvents = null;

                try
                {
                    controlEvents = new ControlEvents(this, BackupDescriptor.Logger);
                    controlEvents.StateChange += DataTransferProgressEvent;

                    var storeBackupOperationDescriptor = GetBackupOperationDescriptor(isFirstBackup);

                    using (var storeOper = inception.CreateStoreBackupSession(storeBackupOperationDescriptor))
                    {
                        var storeBackupSession = storeOper.Component;

                        try
                        {
                            storeBackupSession.SetupBackupSession();

                            // If any bad blocks can be healed, the job is postponed with reason
                            // HealBlocks; the catch below then ends the session as Cancelled
                            // before rethrowing.
                            var badBlocksThatCanBeHealed = storeBackupSession.GetBlocksThatCanBeHealed(SourceDescriptors);
                            if (badBlocksThatCanBeHealed.Any())
                            {
                                Tracer.Error("Some bad blocks can be healed, restarting to take a full backup", storeBackupSession.GetBlocksThatCanBeHealed(SourceDescriptors), this, nameof(MainBackupOperations));
                                var errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new ProxmoxException(ProxmoxException.Codes.PostponeToHeal), Job.ID, ErrorMessageOperationType.BackupError, ErrorMessageSeverity.Warning);
                                throw new JobPostponedException(errorMessage, PostponedReason.HealBlocks);
                            }

                            // VM details and config are saved before disk data is transferred.
                            BackupControllerCdpProvider.SaveVmDetails(LocalFolderCache, VirtualMachine.VirtualMachineName, HostMachine.ClusterId, Job.HostId, Job.HostName);

                            SaveConfigSbl(storeBackupSession);

                            var backupResult = operation.BackupVm(
                                BackupOptions,
                                ConcurrencyOptionsResolver.Resolve(SessionType.Backup, SblBackupLocation),
                                TubeControllerOptions,
                                BackupDescriptor,
                                SourceDescriptors,
                                controlEvents,
                                replicationSourceManager,
                                storeBackupOperationDescriptor,
                                storeBackupSession,
                                blockSizeParameters,
                                Telemetry);

                            foreach (var errMessage in operation.WarningMessages)
                            {
                                WarningIcon = true;
                                AddErrorMessage(errMessage);
                            }

                            foreach (var source in SourceDescriptors)
                            {
                                var file = source.BackupFile;
                                // First throws if the backup result has no statistics for a
                                // descriptor.
                                var backupStats = backupResult.SourceFileStats.First(s => s.SourceDescriptor == source);
                                // On a first backup with change ranges, the delta is the summed
                                // range values; otherwise it is the delta block total from the
                                // transfer statistics.
                                if (source.FirstBackup && source.ChangeRanges != null)
                                {
                                    file.DeltaSize = source.ChangeRanges.Sum(x => x.Value);
                                }
                                else
                                {
                                    file.DeltaSize = backupStats.DeltaBlocks.Sum;
                                }

                                file.FinalSize = source.SourceSize;
                                file.TransmittedSize = backupStats.WrittenToRawDataFile;
                                file.UncompressedWrittenData = backupStats.UncompressedWrittenToRawDataFile;
                                file.Updated = true;
                            }

                            // The previous-version restore session is ended before the backup
                            // session finishes, and the callback returns null from here on.
                            _restoreContext?.Dispose();
                            _restoreContext = null;

                            // The finish results are merged into the backup result before it is
                            // reported.
                            var finishResult = storeBackupSession.FinishAllFilesBackup();
                            backupResult.AggregateFrom(finishResult);
                            backupResult.Report();

                            UploadReplicationMapping();

                            // Retention runs inside the session; the session then ends as Success
                            // only if retention succeeded, otherwise as Fail.
                            PerformInlineRetention(storeBackupSession);

                            var result = storeBackupSession.EndBackupSession(RetentionSuccess ? GroundLayerOperationStatus.Success : GroundLayerOperationStatus.Fail);

                            AffectedEntities = result.AffectedEntities;
                        }
                        catch (Exception ex)
                        {
                            // Any failure, including the postponement, ends the store session as
                            // Cancelled, keeps its affected entities and rethrows.
                            Tracer.Error("Ending SBL backup session due to exception", ex, this, nameof(MainBackupOperations));
                            var result = storeBackupSession.EndBackupSession(GroundLayerOperationStatus.Cancelled);
                            AffectedEntities = result.AffectedEntities;
                            throw;
                        }
                    }
                }
                finally
                {
                    // Unsubscribes and disposes the control events whether or not the transfer
                    // succeeded; the null check covers a failure inside the ControlEvents
                    // constructor.
                    if (controlEvents != null)
                    {
                        controlEvents.StateChange -= DataTransferProgressEvent;
                        controlEvents.Dispose();
                    }
                }
            }
            finally
            {
                // Detaches the progress handler on every exit path.
                operation.ProgressEvent -= OnProgressEvent;
            }
            // After a successful transfer, progress goes back to an indeterminate, non-abortable
            // state.
            ProgressObject.AllowAbort = false;
            ProgressObject.ShowMarquee = true;
            SetProgressObject(ProgressObject, false);
        }

        /// <summary>
        /// This function is used to check the progress of the backup.
        /// It passes the progress object into SetProgressObject to report this info back to the parent application.
        /// </summary>
        private void OnProgressEvent(object sender, Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.DedupProgressEventArgs args)
        {            
            SetProgressObject(args.Progress, false);
        }

        /// <summary>
        /// Finishes the host backup with the job's result; a failure there never fails the job and
        /// is recorded as a warning only when the job otherwise succeeded.
        /// </summary>
        protected override void PlatformSpecificFollowUpOperations(BaseOperationResult returnResult)
        {
            try
            {
                _proxmoxBackupOpera?.FinishHostBackup(returnResult.JobResult);
            }
            catch (Exception ex)
            {
                Tracer.Warn("Failed to finish host backup", ex, this, nameof(PlatformSpecificFollowUpOperations));

                if (returnResult.JobResult == BaseResult.Success)
                {
                    AddErrorMessage(ex, ErrorMessageOperationType.BackupError, ErrorMessageSeverity.Warning);
                    returnResult.HasWarnings = true;
                }
            }
        }

        /// <summary>
        /// Disposes the opera and the operation tracer, with the collected errors, before the base
        /// completion runs; the null-conditional call covers runs where the opera was never
        /// created.
        /// </summary>
        protected override void OnStartDoWorkCompleted(BaseOperationResult result, Exception exception)
        {
            _proxmoxBackupOpera?.Dispose();
            _proxmoxBackupOpera = null;
            ControllerTraceManager.DisposeOperationControllerTraceSource(OperaTracer, GetErrors());
            base.OnStartDoWorkCompleted(result, exception);
        }

        protected override void PlatformSpecificReleaseOperations(BaseOperationResult returnResult)
        {
        }

        #region Replication

        /// <summary>
        /// Registers the new version with the replication manager, passing consistency, log-history
        /// type, timestamp, descriptors, files, OS info, configuration version ("0.0" when empty)
        /// and the config text.
        /// </summary>
        private void AddReplicationVersion()
        {
            replicationSourceManager.AddVersion(
                SnapshotConsistencyType == BackupHistoryConsistencyType.ApplicationConsistent,
                CdpBackupType == Store.Contracts.CdpBackupType.LogHistory,
                BackupDescriptor.BackupTimestamp,
                SourceDescriptors,
                NewBackupHistoryEntry.Files.ToList(),
                NewBackupHistoryEntry.GuestOsRestoreExtraInfo,
                OperatingSystemType,
                string.IsNullOrEmpty(ConfigurationVersion) ? "0.0" : ConfigurationVersion,
                configFile.ToString());
        }

        /// <summary>
        /// Gives read access to the previous backup version: the restore session is opened on first
        /// use, the mapping is read once, and each disk gets its own OnePassStream.
        /// </summary>
        private sealed class RestoreContext : Releasable
        {
            /// <summary>
            /// Each context uses a freshly generated id as the restore job id.
            /// </summary>
            private readonly Guid _jobId = Guid.NewGuid();

            private Inception _inception;

            private readonly EncryptionKey _encKey;

            private readonly RestoreOperationDescriptor _restoreOperationDescriptor;

            private IComponentWrapper<IStoreRestoreSession> _storeRestoreSessionWrapper;

            private SourceFile[] _sourceFiles;

            public RestoreContext(
                Job backupJob,
                EntityIdentifier entity,
                DateTime versionTime,
                string storeServiceAddress,
                Inception inception,
                EncryptionKey encKey)
            {
                _inception = inception;
                _encKey = encKey;

                // Uses the backup job's store token and operation time, and
                // UseExistingMappingIfFound is set on the descriptor.
                _restoreOperationDescriptor = new RestoreOperationDescriptor(
                    _jobId,
                    backupJob.StoreAuthToken,
                    backupJob.OperationTimeUtc,
                    entity,
                    versionTime,
                    true,
                    storeServiceAddress)
                {
                    UseExistingMappingIfFound = true
                };
            }

            private IComponentWrapper<IStoreRestoreSession> StoreRestoreSessionWrapper
            {
                get
                {
                    // The session is created and started on first access only, so a run that never
                    // asks for previous data opens no restore session.
                    if (_storeRestoreSessionWrapper == null)
                    {
                        _storeRestoreSessionWrapper = _inception.CreateStoreRestoreSession(_restoreOperationDescriptor);
                        _storeRestoreSessionWrapper.Component.StartRestoreSession();
                    }
                    return _storeRestoreSessionWrapper;
                }
            }

            private IStoreRestoreSession StoreRestoreSession => StoreRestoreSessionWrapper.Component;

            private SourceFile[] SourceFiles
            {
                get
                {
                    // The ??= caches the source files, so the mapping file is read at most once
                    // per context.
                    _sourceFiles ??= StoreRestoreSession.GetBackupVersionMappingFile().GetSourceFiles().ToArray();
                    return _sourceFiles;
                }
            }

            public Stream GetRestoreStream(string filename)
            {
                // Single throws if no source file, or more than one, in the previous version has
                // this name.
                var sourceFile = SourceFiles.Single(file => file.Filename == filename);
                return new OnePassStream(StoreRestoreSession, sourceFile, _encKey);
            }

            public override void Release()
            {
                _inception = null;
                // Clears the field before ending the session, so a second Release finds null and
                // does not end the session again.
                var storeRestoreSessionWrapper = _storeRestoreSessionWrapper;
                _storeRestoreSessionWrapper = null;
                if (storeRestoreSessionWrapper != null)
                {
                    Tracer.Trace("Releasing restore session", this, nameof(Release));
                    // Ends the restore session with Unspecified status before the wrapper itself
                    // is released.
                    storeRestoreSessionWrapper.Component.EndRestoreSession(GroundLayerOperationStatus.Unspecified);
                    storeRestoreSessionWrapper.Release();
                    Tracer.Trace("Released restore session", this, nameof(Release));
                }
            }
        }

        #endregion Replication
    }
}
