/*
 * Drives one VMware virtual machine backup. It settles change block tracking (CBT) on each disk
 * and takes a guest-coordinated snapshot. It then stores the VM configuration in the repository,
 * decides per disk whether to send the whole disk or only changed ranges, and feeds the result to
 * a deduplicating backup. PlatformSpecificPreBackupCalls fills diskCbtStatus and the snapshot
 * results in BackupParameters; MainBackupOperations turns those into backupTypeDecisions and
 * change lists; PlatformSpecificReleaseOperations reads guestOperationDetails to close the guest
 * and VMware side. When a changed-block query fails, a reset flag file in the VM backup folder and
 * a postponed follow-up job carry the CBT reset into the next run, where the preliminary CBT step
 * picks the flag up.
 */
namespace Lannoto.Providers.Controllers.LocalControllers
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Timers;
    using Microsoft.Win32.SafeHandles;
    using Lannoto.Contracts.Data.BackupData;
    using Lannoto.Contracts.Data.Config;
    using Lannoto.Contracts.Data.Controllers;
    using Lannoto.Contracts.Data.DataTransfer;
    using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
    using Lannoto.Contracts.Data.Jobs;
    using Lannoto.Contracts.Data.Messages;
    using Lannoto.Contracts.Data.Vmware;
    using Lannoto.Contracts.Data.Vmware.GuestHelper;
    using Lannoto.Contracts.Interfaces;
    using Lannoto.Contracts.Interfaces.Controllers.Helpers;
    using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Contracts.Interfaces.PathBuilders;
    using Lannoto.Contracts.Interfaces.Vmware;
    using Lannoto.Base.Errors;
    using Lannoto.Base.IO;
    using Lannoto.Base.Streams;
    using Lannoto.Base.Utilities.String;
    using Lannoto.Providers.Controllers.Common;
    using Lannoto.Providers.Controllers.Helpers;
    using Lannoto.Providers.Deduplication.Contracts;
    using Lannoto.Providers.Deduplication.Operations;
    using Lannoto.Providers.Deduplication.Providers;
    using Lannoto.Providers.Deduplication.Utils;
    using Lannoto.Resources.Strings;

    /// <summary>
    /// Backup controller for VMware guests. All host and guest work goes through
    /// vmwareBackupProvider and guestHelperProvider, while repository, logging, error and progress
    /// plumbing come from BaseBackupController.
    /// </summary>
    public class VmwareBackupController : BaseBackupController
    {
        #region Member Variables

        /// <summary>
        /// Created at the start of PlatformSpecificPreBackupCalls. Every later step, including the
        /// keep-alive timer handler and the release, calls through it.
        /// </summary>
        private IVmwareBackupProvider vmwareBackupProvider;

        /// <summary>
        /// Replaced by SaveConfig with a new object that GetBackupSourceFiles attaches to the
        /// config entry, so SaveConfig has to run first.
        /// </summary>
        private VmwareConfigFile configFile;

        /// <summary>
        /// Created in PerformVmwareVss; it stays null if that method fails before the provider is
        /// built, which is why the release and keep-alive paths test it.
        /// </summary>
        private IVmwareGuestHelperProvider guestHelperProvider;

        /// <summary>
        /// Outcome of the guest shadow copy. Its Result decides the snapshot consistency, which
        /// cleanup PlatformSpecificReleaseOperations performs, and whether the keep-alive also
        /// pings the guest.
        /// </summary>
        private OperationDetails guestOperationDetails;

        /// <summary>
        /// CBT state per disk, keyed by the file name of the disk's source path. Filled by
        /// HandlePreliminarlyCbtLogic and looked up by HandleCbtLogic, which stops the backup if a
        /// disk has no entry.
        /// </summary>
        private SortedList<string, BackupCbtStatus> diskCbtStatus;

        /// <summary>
        /// Backup decision per disk, keyed by BackupFileName. HandleCbtLogic and
        /// HandleGetChangedBlocksFailed fill it and GetSourceDescriptors reads it; being readonly,
        /// it is emptied with Clear rather than replaced.
        /// </summary>
        private readonly SortedList<string, CbtDecision> backupTypeDecisions;

        /// <summary>
        /// True when the CBT reset flag file existed at the start of this run and the first-backup
        /// path did not clear it; while set, HandleGetChangedBlocksFailed does not postpone the job
        /// again unless forced.
        /// </summary>
        private bool resetCbtFlagFileFound;

        /// <summary>
        /// Starts from the backup settings and is replaced by the guest's answer only when log
        /// truncation is requested; truncation is asked for only when this ends up Active.
        /// </summary>
        private VssAgentStatus agentStatus;

        #endregion

        public VmwareBackupController(
            Contracts.Data.Jobs.Job job,
            IProviderFactory providerFactory,
            IControllerLoggerPathBuilder controllerLoggerPathBuilder,
            ILogProviderFactory logProviderFactory,
            ILogProvider logProvider)
            : base(job, providerFactory, controllerLoggerPathBuilder, logProviderFactory, logProvider)
        {
            // Both maps start empty for each controller instance; SortedList.Add throws on a
            // duplicate key, so each disk can be entered only once per run.
            diskCbtStatus = new SortedList<string, BackupCbtStatus>();
            backupTypeDecisions = new SortedList<string, CbtDecision>();
            resetCbtFlagFileFound = false;
        }

        /// <summary>
        /// Maps each non-null disk to a source entry whose SourcePath comes from the backup
        /// provider and whose VssPath carries the disk UUID, then appends one entry for the VM
        /// configuration. Null disks are skipped without a log line; the config entry is appended
        /// even when no disk was added.
        /// </summary>
        private List<BackupSourceFile> GetBackupSourceFiles(IEnumerable<Vmdk> virtualDisks)
        {
            MethodBase currentMethod = MethodBase.GetCurrentMethod();

            Log(currentMethod.Name, "Getting backup source files");

            List<BackupSourceFile> backupFiles = new List<BackupSourceFile>();

            foreach (Vmdk vmdk in virtualDisks)
            {
                if (vmdk != null)
                {
                    Log(currentMethod.Name, "Adding: " + vmdk.Uuid + " (" + vmdk.Filename + " / Key = " + vmdk.Key + ")");

                    // The source path is looked up by UUID; the datastore file name is kept
                    // separately as PlatformPath for logging and history.
                    string vmdkPath = BackupProvider.GetVmdkPath(vmdk.Uuid);

                    backupFiles.Add
                    (
                        new BackupSourceFile
                        {
                            SourcePath = vmdkPath,
                            PlatformPath = vmdk.Filename,
                            VssPath = vmdk.Uuid,
                            IsVmwareConfigFile = false,
                            Key = vmdk.Key,
                            DiskCapacity = vmdk.DiskCapacity,
                            ChangeId = vmdk.ChangeId,
                            DataStore = vmdk.Datastore
                        }
                    );
                }
            }

            Log(currentMethod.Name, "Adding config file");

            // The config entry's Key is FileAndFolderNames.ConfigPath, the key every disk loop in
            // this class filters out, so it never gets a CBT decision or a source descriptor.
            backupFiles.Add
            (
                new BackupSourceFile
                {
                    SourcePath = Paths.Combine(FileAndFolderNames.ConfigPath, FileAndFolderNames.ConfigFile),
                    Key = FileAndFolderNames.ConfigPath,
                    VmwareConfigFile = configFile,
                    IsVmwareConfigFile = true
                }
            );

            return backupFiles;
        }

        /// <summary>
        /// Opens the existing repository and realm (FileMode.Open on both, so neither is created
        /// here), records the realm base path and stores the VM configuration under the cluster, VM
        /// id and BackupParameters.VersionTime. VersionTime must already hold the snapshot time set
        /// by PerformVmwareVss.
        /// </summary>
        private void SaveConfig()
        {
            string methodName = MethodBase.GetCurrentMethod().Name;

            Log(methodName, "Saving config...");

            RepositoryProvider repositoryProvider = new RepositoryProvider
            (
                BackupLocation,
                ConfigurationProvider,
                TemporaryFolderProvider.FolderPath,
                Logger,
                FileAndFolderNames.V7BasePath
            );

            repositoryProvider.Open(FileMode.Open);

            repositoryProvider.SelectRealm(RealmId, FileMode.Open);

            // RealmPath is taken from the realm selected just above.
            RealmPath = repositoryProvider.SelectedRealmPathProvider.RealmBasePath;

            // Only this empty object is attached to the config entry; the configuration contents
            // go to the repository through PutVmConfigFile.
            configFile = new VmwareConfigFile();

            MemoryStream vmxStream = vmwareBackupProvider.GetVirtualMachineConfigStream();

            // needed here because the operation machine might have used the buffer
            vmxStream.Position = 0;

            repositoryProvider.PutVmConfigFile
            (
                null,
                Job.ClusterId,
                VirtualMachine.VirtualMachineSystemId,
                "VMW",
                BackupParameters.VersionTime,
                vmxStream,
                EncKey
            );

            Log(methodName, "Config Saved");
        }

        /// <summary>
        /// Copies the guest agent's log archive into the guest log folder under the profile's log
        /// folder parent. Any failure, including a null or empty path, which is turned into an
        /// ArgumentNullException on purpose, is caught and only logged.
        /// </summary>
        private void SaveGuestLogFiles(string logFilePath)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;

            try
            {
                if (string.IsNullOrEmpty(logFilePath))
                {
                    throw new ArgumentNullException();
                }

                // Name parts: the timestamp extension for the job's operation time without its
                // first character, the VM name, and the last four characters of the VM system id.
                // For example, VM "web" with id "vm-1234567" ends the name in "_web_4567.zip". An
                // id shorter than four characters makes Substring throw, which the catch logs.
                string guestAddInLogFilename = ProviderFactory.PathTimestampProvider.GetDateTimeExtension(Job.OperationTime).Substring(1);

                guestAddInLogFilename = guestAddInLogFilename + "_" + Job.VmName + "_" + Job.VirtualMachineSystemId.Substring(Job.VirtualMachineSystemId.Length - 4) + ".zip";

                guestAddInLogFilename = Paths.Combine(Path.Combine(ProviderFactory.ProfileFolderProvider.LogFolderParent, FileAndFolderNames.GuestLogFolder), guestAddInLogFilename);

                FileOp.SafeCopy(logFilePath, guestAddInLogFilename, true);
            }
            catch (Exception ex)
            {
                Log(methodName, "Cannot get Guest Agent log files!", ex);
            }
        }

        /// <summary>
        /// Runs the guest shadow copy and turns its result into BackupParameters.SnapshotResult,
        /// SnapshotMetadata and VersionTime, adding a warning where the snapshot lost guest
        /// coordination. Every exception, including the one raised for CannotPerformBackupingOther
        /// and unknown results, marks the snapshot Failed and is rethrown as a ControllerException
        /// with Failure, which ends PlatformSpecificPreBackupCalls.
        /// </summary>
        private void PerformVmwareVss()
        {
            string methodName = MethodBase.GetCurrentMethod().Name;

            try
            {
                // The sub-operation code is shown before the guest work starts, since the shadow
                // copy can take long.
                ProgressObject.CurrentSubOperationCode = "SHADOW_COPY";

                SetProgressObject(ProgressObject, false);

                Log(methodName, "PERFORMING VSS...");

                Log(methodName, "Getting Vmware guest provider...");

                // The helper gets the guest credentials from the preloaded config and the backup
                // provider just created; its methods are used again at release and by the
                // keep-alive timer.
                guestHelperProvider = ProviderFactory.GetVmwareGuestHelperProvider
                    (
                    HostMachine,
                    VirtualMachine,
                    vmwareBackupProvider,
                    BackupPreloadedConfig.GuestCredentials,
                    TemporaryFolderProvider.FolderPath,
                    Logger);

                Log(methodName, "Calling PerformSnapshot");

                // The settings value is used as-is unless log truncation is on; then the guest is
                // asked, the answer is also stored in AgentStatus, and a query error is logged
                // without stopping the snapshot.
                agentStatus = VirtualMachine.BackupSettings.VssAgentStatus;
                Log(methodName, $"Current status of agent from Backup Settings = {agentStatus}");
                Log(methodName, $"Truncate logs set to: {VirtualMachine.BackupSettings.TruncateLogs}");
                // check agent status
                if (VirtualMachine.BackupSettings.TruncateLogs)
                {
                    // call to get agent status
                    agentStatus = guestHelperProvider.CheckServiceStatus(out Exception innerEx);

                    Log(methodName, $"Guest helper returned agent status of: {agentStatus}");

                    AgentStatus = agentStatus;

                    if (innerEx != null)
                    {
                        Log(methodName, "Guest helper returned exception", innerEx);
                    }
                }

                // Truncation is requested only when the settings ask for it and the agent reported
                // Active. For example, TruncateLogs true with an inactive agent still takes the
                // snapshot, only without truncation.
                guestHelperProvider.PerformShadowCopy
                (
                    VirtualMachine.BackupSettings.TruncateLogs && agentStatus == VssAgentStatus.Active,
                    VirtualMachine.BackupSettings.SkipVss,
                    out string logFilePath,
                    out guestOperationDetails
                );

                Log(methodName, $"Perform snapshot returned: {guestOperationDetails.Result}");

                // Logs are saved here for every result except Success and
                // CannotPerformBackupingFailure; for those two, PlatformSpecificReleaseOperations
                // saves the logs returned by BackupComplete instead.
                if (guestOperationDetails.Result != OperationResult.CannotPerformBackupingFailure &&
                    guestOperationDetails.Result != OperationResult.Success &&
                    !string.IsNullOrEmpty(logFilePath))
                {
                    SaveGuestLogFiles(logFilePath);
                }

                switch (guestOperationDetails.Result)
                {
                    // Both results give a Consistent snapshot; the guest's backup components
                    // document is kept as metadata and the version time comes from the snapshot.
                    case OperationResult.Success:
                    case OperationResult.SuccessPartialFailure:
                        BackupParameters.SnapshotResult = SnapshotResult.Consistent;
                        BackupParameters.SnapshotMetadata = guestOperationDetails.BackupComponentsDocument;
                        BackupParameters.VersionTime = vmwareBackupProvider.GetSnapshotCreateTime(true);

                        break;
                    // Still Consistent, but a warning is added: wrapping the guest error when one
                    // was reported, otherwise a warning flagged as an agent error when log
                    // truncation was requested. With neither, no message is added.
                    case OperationResult.SuccessWithPartialWarning:
                        BackupParameters.SnapshotResult = SnapshotResult.Consistent;
                        BackupParameters.SnapshotMetadata = guestOperationDetails.BackupComponentsDocument;
                        BackupParameters.VersionTime = vmwareBackupProvider.GetSnapshotCreateTime(true);

                        Log(methodName, "Adding VSS warning..");

                        if (guestOperationDetails.LannotoError != null)
                        {
                            BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException
                            (
                                DateTime.Now,
                                new Exception
                                (
                                    "ALTERR_VMWAREBACKUPCONTROLLER_851",
                                    guestOperationDetails.LannotoError
                                ),
                                Job.ID,
                                ErrorMessageOperationType.ShadowCopy,
                                ErrorMessageSeverity.Warning
                            );

                            AddErrorMessage(BackupParameters.SnapshotErrorMessage);

                            WarningIcon = true;
                        }
                        else if (VirtualMachine.BackupSettings.TruncateLogs)
                        {
                            BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException
                            (
                                DateTime.Now,
                                new Exception
                                (
                                    "ALTERR_VMWAREBACKUPCONTROLLER_852"
                                ),
                                Job.ID,
                                ErrorMessageOperationType.ShadowCopy,
                                ErrorMessageSeverity.Warning
                            );

                            BackupParameters.SnapshotErrorMessage.VssAgentError = true;

                            AddErrorMessage(BackupParameters.SnapshotErrorMessage);

                            WarningIcon = true;
                        }

                        break;
                    // The snapshot exists without guest coordination, so it is CrashConsistent
                    // with a warning wrapping the guest error; no metadata is kept.
                    case OperationResult.CannotPerformBackupingFailure:
                        BackupParameters.SnapshotResult = SnapshotResult.CrashConsistent;
                        BackupParameters.VersionTime = vmwareBackupProvider.GetSnapshotCreateTime(true);

                        BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException
                        (
                            DateTime.Now,
                            new Exception
                            (
                                "ALTERR_VMWAREBACKUPCONTROLLER_853",
                                guestOperationDetails.LannotoError
                            ),
                            Job.ID,
                            ErrorMessageOperationType.ShadowCopy,
                            ErrorMessageSeverity.Warning
                        );

                        AddErrorMessage(BackupParameters.SnapshotErrorMessage);

                        WarningIcon = true;

                        break;
                    // Same handling as above, but the warning wraps the VMware Tools error.
                    case OperationResult.CannotPerformBackupingVmwareToolsFailure:
                        BackupParameters.SnapshotResult = SnapshotResult.CrashConsistent;
                        BackupParameters.VersionTime = vmwareBackupProvider.GetSnapshotCreateTime(true);

                        BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException
                        (
                            DateTime.Now,
                            new Exception
                            (
                                "ALTERR_VMWAREBACKUPCONTROLLER_854",
                                guestOperationDetails.VmwareToolsError
                            ),
                            Job.ID,
                            ErrorMessageOperationType.ShadowCopy,
                            ErrorMessageSeverity.Warning
                        );

                        AddErrorMessage(BackupParameters.SnapshotErrorMessage);

                        WarningIcon = true;

                        break;
                    // Crash-consistent because of a tools problem. If the user chose SkipVss, this
                    // is the requested mode, so the result is raised to Consistent without a
                    // warning; otherwise the warning wraps the tools error when present, else the
                    // guest error.
                    case OperationResult.VmwareToolsFailureSkippedVss:
                        BackupParameters.SnapshotResult = SnapshotResult.CrashConsistent;
                        BackupParameters.VersionTime = vmwareBackupProvider.GetSnapshotCreateTime(true);

                        if (!VirtualMachine.BackupSettings.SkipVss)
                        {
                            Log(methodName, "Adding VSS warning..");

                            if (guestOperationDetails.VmwareToolsError != null)
                            {
                                BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException
                                (
                                    DateTime.Now,
                                    new Exception
                                    (
                                        "ALTERR_VMWAREBACKUPCONTROLLER_855",
                                        guestOperationDetails.VmwareToolsError
                                    ),
                                    Job.ID,
                                    ErrorMessageOperationType.ShadowCopy,
                                    ErrorMessageSeverity.Warning
                                );
                            }
                            else
                            {
                                BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException
                                (
                                    DateTime.Now,
                                    new Exception
                                    (
                                        "ALTERR_VMWAREBACKUPCONTROLLER_856",
                                        guestOperationDetails.LannotoError
                                    ),
                                    Job.ID,
                                    ErrorMessageOperationType.ShadowCopy,
                                    ErrorMessageSeverity.Warning
                                );
                            }

                            AddErrorMessage(BackupParameters.SnapshotErrorMessage);

                            WarningIcon = true;
                        }
                        else
                        {
                            Log(methodName, "User selected Crash-Consistent - not issuing warning.");

                            BackupParameters.SnapshotResult = SnapshotResult.Consistent;
                        }

                        break;
                    // No usable snapshot: the exception is caught below and becomes the Failed
                    // result.
                    case OperationResult.CannotPerformBackupingOther:
                    default:
                        throw new Exception("ALTERR_VMWAREBACKUPCONTROLLER_857", guestOperationDetails.CrashConsistentException);
                }

                // VersionTime is cut to whole seconds and labelled UTC without any conversion; for
                // example, 10:15:30.789 becomes 10:15:30 (Utc). The timezone check in
                // PlatformSpecificPreBackupCalls also compares at whole seconds.
                BackupParameters.VersionTime = new DateTime
                (
                    BackupParameters.VersionTime.Year,
                    BackupParameters.VersionTime.Month,
                    BackupParameters.VersionTime.Day,
                    BackupParameters.VersionTime.Hour,
                    BackupParameters.VersionTime.Minute,
                    BackupParameters.VersionTime.Second,
                    DateTimeKind.Utc
                );
            }
            catch (Exception ex)
            {
                // The original error is wrapped as the snapshot error and carried out in the
                // ControllerException.
                BackupParameters.SnapshotResult = SnapshotResult.Failed;

                BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException
                (
                    DateTime.Now,
                    new Exception("ALTERR_VMWAREBACKUPCONTROLLER_858", ex),
                    Job.ID,
                    ErrorMessageOperationType.ShadowCopy,
                    ErrorMessageSeverity.Error
                );

                throw new ControllerException(BaseResult.Failure, BackupParameters.SnapshotErrorMessage);
            }
        }

        /// <summary>
        /// Order matters here. CBT state is settled before the snapshot; the snapshot sets
        /// VersionTime, which the timezone check and SaveConfig both use; and the disk list used
        /// for the backup is read only after the snapshot exists.
        /// </summary>
        protected override void PlatformSpecificPreBackupCalls()
        {
            string methodName = MethodBase.GetCurrentMethod().Name;

            Log(methodName, "Starting platform specific calls...");

            // Ensure that we have a backup provider:
            vmwareBackupProvider = ProviderFactory.GetVmwareBackupProvider
                (
                Logger,
                HostMachine,
                VirtualMachine,
                ConfigurationProvider
                );

            Log(methodName, "Got Vmware backup provider, checking CBT status...");

            // Must come after the provider is created and before the snapshot, so CBT resets and
            // enables apply to the disks being captured.
            HandlePreliminarlyCbtLogic();

            PerformVmwareVss();

            Log(methodName, $"LastSuccessfulBackupForTimezoneCheck = {LastSuccessfulBackupForTimezoneCheck.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}");

            Log(methodName, $"BackupParameters.VersionTime = {BackupParameters.VersionTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}");

            // Skipped on a first backup (MinValue). Otherwise both times are cut to whole seconds,
            // and if the last successful backup is at or after the new version time, the run is
            // refused with that time appended after "|^|". For example, last 10:15:30.900 and new
            // 10:15:30.100 are equal once cut, so the run throws. CompareTo compares ticks only,
            // so the different Kind of the two values does not matter.
            if (LastSuccessfulBackupForTimezoneCheck != DateTime.MinValue)
            {
                DateTime timeNoMillis = new DateTime
                (
                    LastSuccessfulBackupForTimezoneCheck.Year,
                    LastSuccessfulBackupForTimezoneCheck.Month,
                    LastSuccessfulBackupForTimezoneCheck.Day,
                    LastSuccessfulBackupForTimezoneCheck.Hour,
                    LastSuccessfulBackupForTimezoneCheck.Minute,
                    LastSuccessfulBackupForTimezoneCheck.Second
                );

                DateTime versionTimeNoMillis = new DateTime
                (
                    BackupParameters.VersionTime.Year,
                    BackupParameters.VersionTime.Month,
                    BackupParameters.VersionTime.Day,
                    BackupParameters.VersionTime.Hour,
                    BackupParameters.VersionTime.Minute,
                    BackupParameters.VersionTime.Second
                );

                // Just test once
                if (timeNoMillis.CompareTo(versionTimeNoMillis) >= 0)
                {
                    throw new Exception(string.Concat("ALTERR_VMWAREBACKUPCONTROLLER_015",
                        "|^|", LastSuccessfulBackupForTimezoneCheck.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
                }
            }

            // Runs after the time check, so a refused run stores no configuration.
            SaveConfig();

            Log(methodName, "Getting virtual disks...");

            // Read again with true after the snapshot; the preliminary CBT step used the false
            // variant before it.
            var VLDs = vmwareBackupProvider.GetVirtualDisksAndConvertToVmdks(true);

            // get  all the disks
            IEnumerable<Vmdk> virtualDisks = VLDs;

            // Materialized once, so the emptiness test and GetBackupSourceFiles see the same
            // disks; no disks at all aborts the backup.
            IList<Vmdk> vmdks = virtualDisks as IList<Vmdk> ?? virtualDisks.ToList();

            if (virtualDisks == null || !vmdks.Any())
            {
                Log(methodName, "NO VIRTUAL DISKS TO BACKUP WERE FOUND");

                throw new Exception("ALTERR_VMWAREBACKUPCONTROLLER_016");
            }

            // The result always includes the config entry, so the count logged below is the number
            // of non-null disks plus one.
            BackupParameters.BackupSourceFiles = GetBackupSourceFiles(vmdks);

            Log(methodName, "BackupParameters: version time: " + BackupParameters.VersionTime.ToLongDateString() + " " + BackupParameters.VersionTime.ToLongTimeString());
            Log(methodName, "BackupParameters: snapshot result: " + BackupParameters.SnapshotResult);
            Log(methodName, "BackupParameters: backup source files count: " + BackupParameters.BackupSourceFiles.Count);

            foreach (BackupSourceFile bsf in BackupParameters.BackupSourceFiles)
            {
                Log(methodName, "BackupSourceFile: path: " + bsf.SourcePath);
                Log(methodName, "BackupSourceFile: platform path: " + bsf.PlatformPath);
            }
        }

        /// <summary>
        /// Sets CBT on the VM and records a status for each disk in diskCbtStatus before the
        /// snapshot. At most one VM-wide CBT change (reset, re-enable or enable) is made per run,
        /// guarded by cbtResetPerformed. A failure inside the try leaves every disk Disabled, so
        /// the run continues without change lists; only a disk without a UUID aborts.
        /// </summary>
        private void HandlePreliminarlyCbtLogic()
        {
            string methodName = MethodBase.GetCurrentMethod().Name;

            Log(methodName, "Entered method");

            IEnumerable<Vmdk> allVirtualDisks = vmwareBackupProvider.GetVirtualDisksAndConvertToVmdks(false);

            Log(methodName, "Got list of disks");

            Vmdk[] virtualDisks = allVirtualDisks as Vmdk[] ?? allVirtualDisks.ToArray();

            // Every later path lookup uses the UUID, so a disk without one stops the whole backup;
            // this check sits outside the try, so the Disabled fallback below does not absorb it.
            foreach (Vmdk vmdk in virtualDisks)
            {
                Log(methodName, "VMDK: " + vmdk.Uuid);

                if (string.IsNullOrEmpty(vmdk.Uuid))
                {
                    throw new Exception("ALTERR_VMWAREBACKUPCONTROLLER_859");
                }
            }

            bool cbtResetPerformed = false;
            // The same flag file path is written by HandleGetChangedBlocksFailed when a
            // changed-block query fails.
            string resetFlagFilePath = Paths.Combine(VmBackupFolder, FileAndFolderNames.CbtResetFlag);
            // A run counts as first when there is no previous successful backup time.
            bool isFirstBackup = LastSuccessfulBackupForTimezoneCheck == DateTime.MinValue;

            try
            {
                resetCbtFlagFileFound = FileOp.Exists(resetFlagFilePath);

                Log(methodName, "Reenable required = " + resetCbtFlagFileFound);

                // On a first backup CBT is always reset, and turned back on only when the user has
                // CBT enabled and allows auto-enable. A leftover flag file is deleted since this
                // reset covers it, and cbtResetPerformed blocks any second VM-wide change in the
                // disk loop.
                if (isFirstBackup)
                {
                    Log(methodName, "This is the first backup - reset CBT to prevent previous occurrences of 128GB boundary bug");

                    if (resetCbtFlagFileFound)
                    {
                        Log(methodName, "Deleting pending reset file");

                        resetCbtFlagFileFound = false;

                        FileOp.SafeDelete(resetFlagFilePath);
                    }

                    cbtResetPerformed = true;

                    vmwareBackupProvider.ReenableCbt
                    (
                        VirtualMachine.BackupSettings.CbtEnabled && VirtualMachine.BackupSettings.AutoEnableCbt
                    );

                    Log(methodName, "Done");
                }

                // With CBT disabled by the user, every disk gets DisabledByUser and no disk is
                // queried.
                if (!VirtualMachine.BackupSettings.CbtEnabled)
                {
                    Log(methodName, "CBT is disabled by user, marking all disks as disabled");

                    foreach (Vmdk vmdk in virtualDisks)
                    {
                        Log(methodName, "Processing " + vmdk.Uuid);

                        // get virtual disk
                        string diskPath = BackupProvider.GetVmdkPath(vmdk.Uuid) ?? "";
                        string filename = Path.GetFileName(diskPath);

                        diskCbtStatus.Add(filename, BackupCbtStatus.DisabledByUser);
                    }

                    return;
                }

                // Each disk ends up NotSupported, Enabled or Disabled; a duplicate file name makes
                // Add throw, which sends the run into the Disabled fallback.
                foreach (Vmdk vmdk in virtualDisks)
                {
                    // get virtual disk
                    string diskPath = BackupProvider.GetVmdkPath(vmdk.Uuid) ?? "";
                    string filename = Path.GetFileName(diskPath);

                    Log(methodName, "Checking VMDK with UUID: " + vmdk.Uuid + " (Key = " + vmdk.Key + ", PlatformPath = " + vmdk.Filename + ")");

                    if (!vmwareBackupProvider.IsCbtSupported(vmdk.Uuid))
                    {
                        Log(methodName, "CBT is not supported for this disk");

                        diskCbtStatus.Add(filename, BackupCbtStatus.NotSupported);
                    }
                    else
                    {
                        Log(methodName, "Cbt is supported for this disk");

                        // see if CBT is enabled
                        if (vmwareBackupProvider.IsCbtEnabled(vmdk.Uuid))
                        {
                            Log(methodName, "Cbt is enabled for this disk");

                            diskCbtStatus.Add(filename, BackupCbtStatus.Enabled);

                            // A pending flag from an earlier failed run triggers one VM-wide
                            // re-enable at the first CBT-enabled disk, and the flag file is then
                            // deleted; later disks skip this because cbtResetPerformed is set.
                            if (resetCbtFlagFileFound && !cbtResetPerformed)
                            {
                                cbtResetPerformed = true;

                                Log(methodName, "Attempting reenable for this VM");

                                vmwareBackupProvider.ReenableCbt(true);

                                Log(methodName, "Reenable succeeded");

                                FileOp.SafeDelete(resetFlagFilePath);
                            }
                        }
                        else // cbt not enabled
                        {
                            // CBT off on this disk with auto-enable allowed: CBT is enabled once
                            // for the VM and this disk is counted as Enabled. Any later disk that
                            // still reports CBT off falls through to Disabled.
                            if (!cbtResetPerformed && VirtualMachine.BackupSettings.AutoEnableCbt)
                            {
                                cbtResetPerformed = true;

                                Log(methodName, "Trying to enable CBT for VM");

                                vmwareBackupProvider.EnableCbt();

                                Log(methodName, "Enable succeeded");

                                diskCbtStatus.Add(filename, BackupCbtStatus.Enabled);

                                continue;
                            }

                            // A disk left without CBT gets a warning, except on a first backup;
                            // AddCbtWarning keeps only the first such warning.
                            if (!isFirstBackup)
                            {
                                AddCbtWarning(new Exception("ALTERR_VMWARECBT_800"));
                            }

                            diskCbtStatus.Add(filename, BackupCbtStatus.Disabled);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(methodName, "Exception while handling preliminary CBT logic", ex);

                // just come up with "safe" disk map
                diskCbtStatus = new SortedList<string, BackupCbtStatus>();

                foreach (Vmdk vmdk in virtualDisks)
                {
                    // get virtual disk
                    string diskPath = BackupProvider.GetVmdkPath(vmdk.Uuid) ?? "";
                    string filename = Path.GetFileName(diskPath);

                    diskCbtStatus.Add(filename, BackupCbtStatus.Disabled);
                }

                // Warning choice: a failure whose message starts with the 805 code is reported as
                // that code in any run. Otherwise, on a non-first backup, the code depends on
                // whether a VM-wide reset was already attempted; a first backup gets no warning.
                if (ex.Message.StartsWith("ALTERR_VMWARECBT_805"))
                {
                    AddCbtWarning(new Exception("ALTERR_VMWARECBT_805"));
                }
                else if (!isFirstBackup)
                {
                    if (cbtResetPerformed)
                    {
                        AddCbtWarning(new Exception("ALTERR_VMWARECBT_801"));
                    }
                    else
                    {
                        AddCbtWarning(new Exception("ALTERR_VMWARECBT_802"));
                    }
                }
            }

            Log(methodName, "Exiting method");
        }

        /// <summary>
        /// Adds one CBT warning wrapping innerEx; once AddedCbtWarning is set, later calls return
        /// at once, so only the first cause is reported. A null innerEx still produces the warning.
        /// </summary>
        private void AddCbtWarning(Exception innerEx)
        {
            if (AddedCbtWarning)
            {
                return;
            }

            AddedCbtWarning = true;

            AddErrorMessage
            (
                ErrorMessageHandler.BuildFromException
                (
                    DateTime.Now,
                    new Exception("ALTERR_VMWARECBT_001", innerEx),
                    Job.ID,
                    ErrorMessageOperationType.ShadowCopy,
                    ErrorMessageSeverity.Warning
                ),
                false
            );

            WarningIcon = true;
        }

        /// <summary>
        /// Queries the ranges changed since changesetToUse and stores them in CbtChangeLists under
        /// the file's SourceFilePath, optionally measuring the active-area size too. Returns true
        /// even when only the separate active-area scan failed (activeAreasFailed true,
        /// activeAreasSize -1); returns false with outEx set when the change query itself failed.
        /// </summary>
        private bool PopulateChangedBlocks(BackupFile backupFile, string changesetToUse, bool activeAreasSupported, out bool activeAreasFailed, out Exception outEx, out long activeAreasSize)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;

            outEx = null;

            activeAreasFailed = false;

            // -1 means the active-area size is unknown; callers only use values of zero or more.
            activeAreasSize = -1;

            try
            {
                Log
                (
                    methodName,
                    "Populating changed blocks for: " + backupFile.BackupFileName +
                    " with changeset to use = " + changesetToUse + " (active areas" + (activeAreasSupported ? "" : " not") + " supported)"
                );

                // A separate "*" scan is only needed for an incremental changeset. When the change
                // query itself uses "*" or an empty changeset, its ranges are summed as they
                // arrive, so the size starts at 0 here.
                bool doActiveAreaScan = !string.IsNullOrEmpty(changesetToUse) && changesetToUse != "*" && activeAreasSupported;

                if (activeAreasSupported && !doActiveAreaScan)
                {
                    Log(methodName, "Calculating active area size immediately");

                    activeAreasSize = 0;
                }

                // The region groups the per-range log lines and is closed in the finally, even
                // when the query throws.
                Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), methodName), "Logging all CBT changes and active areas");

                try
                {
                    int changeCount = 0;

                    SortedList<long, long> changedBlocks = new SortedList<long, long>();

                    Log(methodName, "Logging changes since: + " + changesetToUse);

                    IEnumerable<ChangedBlock> blocks = vmwareBackupProvider.GetChangedBlocks
                        (backupFile.BackupFileName,
                            changesetToUse,
                            false,
                            131072);

                    foreach (ChangedBlock block in blocks)
                    {
                        changeCount++;

                        Log(methodName, "Range: " + block.Offset + ", " + block.Length);

                        // Offsets are the keys, so a repeated offset throws, and the method
                        // returns false.
                        changedBlocks.Add(block.Offset, block.Length);

                        if (activeAreasSize >= 0)
                        {
                            // For example, ranges (0, 65536) and (1048576, 131072) give an active
                            // size of 196608 bytes.
                            activeAreasSize += block.Length;
                        }
                    }

                    // GetSourceDescriptors reads this list back under the same SourceFilePath key.
                    CbtChangeLists.Add(backupFile.SourceFilePath, changedBlocks);

                    if (changeCount == 0 && changesetToUse == "*")
                    {
                        Log(methodName, "No active areas - file is empty");
                    }

                    Log(methodName, "Completed adding " + changeCount + " changes");

                    if (doActiveAreaScan)
                    {
                        Log(methodName, "Logging active areas and calculating active area size");

                        try
                        {
                            // Restarted from 0 because the "*" scan replaces the unknown value
                            // with a full total.
                            activeAreasSize = 0;

                            foreach (ChangedBlock activeBlock in vmwareBackupProvider.GetChangedBlocks
                            (backupFile.BackupFileName,
                                "*",
                                false,
                                131072))
                            {
                                Log(methodName, "Active range: " + activeBlock.Offset + ", " + activeBlock.Length);

                                activeAreasSize += activeBlock.Length;
                            }

                            Log(methodName, "Completed adding changes");
                        }
                        catch (Exception ex)
                        {
                            // A failed active-area scan only marks the size unknown; the change
                            // list already stored stays in use.
                            activeAreasFailed = true;
                            activeAreasSize = -1;

                            Log(methodName, "CANNOT LOG ALL ACTIVE AREAS", ex);
                        }
                    }
                }
                finally
                {
                    Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), methodName), "Finished logging all CBT changes and active areas");
                }

                Log(methodName, "Returning");

                return true;
            }
            catch (Exception ex)
            {
                Log(methodName, "Cannot get changed blocks for VMDK with UUID: " + backupFile.BackupFileName, ex);

                // The wrapped error depends on whether the settings allow auto-enabling CBT.
                if (VirtualMachine.BackupSettings.AutoEnableCbt)
                {
                    outEx = new Exception("ALTERR_VMWARECBT_803", ex);
                }
                else
                {
                    outEx = new Exception("ALTERR_VMWARECBT_804", ex);
                }

                activeAreasSize = -1;

                return false;
            }
        }

        /// <summary>
        /// Handles a failed or untrusted change query. It postpones when forced, or when
        /// auto-enable is on, no reset flag was found at the start of this run and the job is not
        /// already a follow-up. In that case it writes the reset flag file and throws
        /// JobPostponedException with Follow_Up_Backup, and the follow-up run finds the flag in
        /// HandlePreliminarlyCbtLogic. Otherwise it rewrites every decision so this run uses no
        /// change lists.
        /// </summary>
        private void HandleGetChangedBlocksFailed(bool force, bool firstBackup, Exception innerEx)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;

            Log(methodName, "Handling failure of get changed blocks. Force = " + force);

            string resetFlagFilePath = Paths.Combine(VmBackupFolder, FileAndFolderNames.CbtResetFlag);
            int loops = 0;

            Log(methodName, "Auto-enable CBT = " + VirtualMachine.BackupSettings.AutoEnableCbt);
            Log(methodName, "CBT reset flag file found = " + resetCbtFlagFileFound);
            Log(methodName, "Job is follow up = " + Job.PostponedReason);

            // The follow-up test keeps a follow-up run from postponing itself again; force
            // bypasses all of it, so a forced call always ends in an exception.
            if (force || (VirtualMachine.BackupSettings.AutoEnableCbt && !resetCbtFlagFileFound && Job.PostponedReason != PostponedReason.Follow_Up_Backup))
            {
                Log(methodName, "Creating CBT reset flag file");

                // create size bug file..
                while (!FileOp.Exists(resetFlagFilePath))
                {
                    Log(methodName, "Creating: " + resetFlagFilePath);

                    SafeFileHandle handle = FileOp.Open(resetFlagFilePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite, FileOp.FileAttrib.Temporary | FileOp.FileAttrib.SequentialScan);

                    // create some delay to make sure VMware back-end has time to balance load
                    System.Threading.Thread.Sleep(500);

                    FileOp.Close(handle);

                    if (loops++ > 3)
                    {
                        throw new Exception("ALTERR_VMWARECBT_005");
                    }
                }

                Log(methodName, "Re-adding Job...");

                throw new JobPostponedException(ErrorMessageHandler.BuildFromException
                    (
                        DateTime.Now,
                        new Exception("ALTERR_VMWARECBT_100"),
                        Job.ID,
                        ErrorMessageOperationType.ShadowCopy,
                        ErrorMessageSeverity.Warning
                    ),
                    PostponedReason.Follow_Up_Backup);
            }

            Log(methodName, "Updating backup decisions");
            // Old decisions are dropped and each included disk is rebuilt. Its status becomes
            // Retry, so GetSourceDescriptors passes it no change list. Its decision is FullForced
            // when a full backup was already due, else ForceResetNoFullForWholeJob.
            backupTypeDecisions.Clear();
            foreach (BackupFile file in
                NewBackupHistoryEntry.Files.Where(file => !file.Excluded && file.Modified && file.Key != FileAndFolderNames.ConfigPath))
            {
                file.CbtStatus = BackupCbtStatus.Retry;

                backupTypeDecisions.Add(file.BackupFileName,
                    file.FullBackupReason == FullBackupReason.NotPerformed ? CbtDecision.ForceResetNoFullForWholeJob : CbtDecision.FullForced);

                Log(methodName, "Updated backup decision to " + backupTypeDecisions[file.BackupFileName]);
            }

            // No warning on a first backup.
            if (!firstBackup)
            {
                AddCbtWarning(innerEx);
            }
        }

        /// <summary>
        /// Finds the smallest boundary of 128 GiB (128 * 2^30 bytes) times a power of two that is
        /// at least the previous size, and reports whether the disk has now grown past it. With 100
        /// GiB before and 150 GiB now, the boundary stays at 128 GiB and the result is true. With
        /// 200 GiB before and 250 GiB now, the boundary doubles to 256 GiB and the result is false.
        /// </summary>
        private static bool CbtVmwareBugDetected(long diskCapacityInBytes, long previousDiskCapacityInBytes)
        {
            const long oneHundredAndTwentyEightGbInBytes = 137438953472;

            long boundaryCheckpoint = oneHundredAndTwentyEightGbInBytes;

            while (boundaryCheckpoint < previousDiskCapacityInBytes)
            {
                // double boundary
                boundaryCheckpoint *= 2;
            }

            return previousDiskCapacityInBytes <= boundaryCheckpoint && diskCapacityInBytes > boundaryCheckpoint;
        }

        /// <summary>
        /// Picks a CbtDecision for each included disk, loads the change list where the decision
        /// needs one and, when active areas were measured, replaces OriginalSize with that size.
        /// Needs diskCbtStatus from HandlePreliminarlyCbtLogic. Stops at the first failed change
        /// query, leaving HandleGetChangedBlocksFailed to rewrite all decisions.
        /// </summary>
        private void HandleCbtLogic()
        {
            string methodName = MethodBase.GetCurrentMethod().Name;

            Log(methodName, "Handling Cbt Logic");

            //for debug purposes
            bool alwaysFullBackupForDebugPurpose = FileOp.Exists(Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent, "CbtNoActive.dat"));
            bool alwaysResetCbtForDebugPurpose = FileOp.Exists(Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent, "CbtForceReset.dat"));

            Log(methodName, "Override files exising: ScanLegacy = " + alwaysFullBackupForDebugPurpose + ", ScanQactive = " + alwaysResetCbtForDebugPurpose);

            bool sizeUpdated = false;

            foreach (BackupFile backupFile in
                 NewBackupHistoryEntry.Files.Where(file => !file.Excluded && file.Modified && file.Key != FileAndFolderNames.ConfigPath))
            {
                // the operation is cancellable..
                CheckControllerAbort();

                Log(methodName, "Checking VMDK with key: " + backupFile.Key + " - Filename = " + backupFile.PlatformFilePath);

                Log(methodName, "Source Filepath: " + backupFile.SourceFilePath);

                Log(methodName, "BackupFileName: " + backupFile.BackupFileName);

                Log(methodName, "Previous changeID = " + backupFile.PreviousChangeId);

                // A disk missing from diskCbtStatus stops the backup.
                if (!diskCbtStatus.ContainsKey(backupFile.BackupFileName))
                {
                    throw new Exception("ALTERR_VMWARECBT_002");
                }

                Log(methodName, "Got CBT status as: " + diskCbtStatus[backupFile.BackupFileName]);

                if (diskCbtStatus[backupFile.BackupFileName] == BackupCbtStatus.Enabled)
                {
                    Log(methodName, "Cbt is available");

                    // Here we detect if we have crossed past the VMware 128GB threshold..
                    if (backupFile.FullBackupReason != FullBackupReason.UserForcedAll &&
                        Job.PostponedReason != PostponedReason.Follow_Up_Backup)
                    {
                        Log(methodName, "Not first backup, checking for CBT 128GB boundary problem with sizes: "
                            + backupFile.OriginalDiskCapacity + " / " + backupFile.PreviousVersionFileSize);

                        if (CbtVmwareBugDetected(backupFile.OriginalDiskCapacity, backupFile.PreviousVersionFileSize))
                        {
                            Log(methodName, "Boundary crossed! Resetting CBT");

                            HandleGetChangedBlocksFailed(true, false, null);
                        }
                    }

                    bool activeAreasFailed;
                    Exception innerEx;
                    long activeAreasSize;

                    // With active areas, a due full backup and a required CBT reset both query
                    // "*", while the plain incremental case queries from the previous change id.
                    if (vmwareBackupProvider.IsActiveDiskAreasSupported(backupFile.BackupFileName)
                        && !alwaysFullBackupForDebugPurpose)
                    {
                        Log(methodName, "Active disk areas is available");

                        if (backupFile.FullBackupReason != FullBackupReason.NotPerformed)
                        {
                            Log(methodName, "Full backup with active areas");

                            backupTypeDecisions.Add(backupFile.BackupFileName, CbtDecision.FullForcedChangeAndActiveArea);

                            Log(methodName, "Backup decision set to: " + backupTypeDecisions[backupFile.BackupFileName]);

                            if (!PopulateChangedBlocks(backupFile, "*", true, out activeAreasFailed, out innerEx, out activeAreasSize))
                            {
                                HandleGetChangedBlocksFailed(false, true, innerEx);

                                return;
                            }
                        }
                        else
                        {
                            Log(methodName, "Not full backup...");

                            if (vmwareBackupProvider.IsCbtResetRequired(backupFile.BackupFileName, backupFile.PreviousChangeId) || alwaysResetCbtForDebugPurpose)
                            {
                                Log(methodName, "CBT reset required");

                                backupTypeDecisions.Add(backupFile.BackupFileName, CbtDecision.CbtResetAndChangeAndActiveAreas);

                                Log(methodName, "Backup decision set to: " + backupTypeDecisions[backupFile.BackupFileName]);

                                if (!PopulateChangedBlocks(backupFile, "*", true, out activeAreasFailed, out innerEx, out activeAreasSize))
                                {
                                    HandleGetChangedBlocksFailed(false, false, innerEx);

                                    return;
                                }
                            }
                            else
                            {
                                Log(methodName, "CBT reset NOT required");

                                if (!PopulateChangedBlocks(backupFile, backupFile.PreviousChangeId, true, out activeAreasFailed, out innerEx, out activeAreasSize))
                                {
                                    HandleGetChangedBlocksFailed(false, false, innerEx);

                                    return;
                                }

                                // The active-area decision is kept only if the "*" scan worked;
                                // the change list from the previous change id is used either way.
                                backupTypeDecisions.Add(backupFile.BackupFileName,
                                    activeAreasFailed ? CbtDecision.IncrementalWithCbtChanges : CbtDecision.IncrementalWithCbtChangesAndActiveArea);

                                Log(methodName, "Backup decision set to: " + backupTypeDecisions[backupFile.BackupFileName]);
                            }
                        }

                        Log(methodName, string.Format("Updating OriginalFileSize to {0,15} ({1,9}) {2}", activeAreasSize, StringUtilities.FormatBytesAsHumanReadable(activeAreasSize), backupFile.SourceFilePath));

                        // A measured 0 becomes OriginalSize 1, and -1 (unknown or failed) leaves
                        // OriginalSize unchanged.
                        if (activeAreasSize >= 0)
                        {
                            backupFile.OriginalSize = Math.Max(1, activeAreasSize);
                            sizeUpdated = true;
                        }
                    }
                    else
                    {
                        // Without active areas, FullForced and ForceResetNoFullForWholeJob load no
                        // change list; only the incremental case queries ranges, and its decision
                        // is set before the query.
                        Log(methodName, "Active disk areas not supported");

                        if (backupFile.FullBackupReason != FullBackupReason.NotPerformed)
                        {
                            Log(methodName, "Full backup without active areas");

                            backupTypeDecisions.Add(backupFile.BackupFileName, CbtDecision.FullForced);

                            Log(methodName, "Backup decision set to: " + backupTypeDecisions[backupFile.BackupFileName]);
                        }
                        else if (vmwareBackupProvider.IsCbtResetRequired(backupFile.BackupFileName, backupFile.PreviousChangeId) || alwaysResetCbtForDebugPurpose)
                        {
                            Log(methodName, "CBT reset required");

                            backupTypeDecisions.Add(backupFile.BackupFileName, CbtDecision.ForceResetNoFullForWholeJob);

                            Log(methodName, "Backup decision set to: " + backupTypeDecisions[backupFile.BackupFileName]);
                        }
                        else
                        {
                            Log(methodName, "CBT reset NOT required");

                            backupTypeDecisions.Add(backupFile.BackupFileName, CbtDecision.IncrementalWithCbtChanges);

                            Log(methodName, "Backup decision set to: " + backupTypeDecisions[backupFile.BackupFileName]);

                            if (!PopulateChangedBlocks(backupFile, backupFile.PreviousChangeId, false, out activeAreasFailed, out innerEx, out activeAreasSize))
                            {
                                HandleGetChangedBlocksFailed(false, false, innerEx);

                                return;
                            }
                        }
                    }
                }
                else
                {
                    Log(methodName, "Cbt is not supported or not available");

                    // No CBT: full when one was already due, otherwise the reset decision, neither
                    // with a change list.
                    backupTypeDecisions.Add(backupFile.BackupFileName,
                        backupFile.FullBackupReason != FullBackupReason.NotPerformed ? CbtDecision.FullForced : CbtDecision.ForceResetNoFullForWholeJob);

                    Log(methodName, "Backup decision set to: " + backupTypeDecisions[backupFile.BackupFileName]);
                }

                // needed by controller
                backupFile.CbtStatus = diskCbtStatus[backupFile.BackupFileName];

                Log(methodName, "FINAL DECISION FOR DISK = " + backupTypeDecisions[backupFile.BackupFileName]);
            }

            // The history total is recalculated only when at least one disk size was replaced.
            if (sizeUpdated)
            {
                BackupProvider.CalculateBackupHistoryOriginalSize(NewBackupHistoryEntry);
                Log(methodName, string.Format("Re-calculated OriginalSize = {0,15} ({1,9}) in {2} changes", NewBackupHistoryEntry.OriginalSize, StringUtilities.FormatBytesAsHumanReadable(NewBackupHistoryEntry.OriginalSize), NewBackupHistoryEntry.Changes));
            }
        }

        /// <summary>
        /// Lazily builds one SourceDescriptor per included disk and skips files whose
        /// SourceFilePath matches an AdditionalExclusions value, ignoring case. A change list is
        /// passed only for CBT-enabled disks whose decision is neither FullForced nor
        /// ForceResetNoFullForWholeJob; HandleCbtLogic loaded a list for each of the remaining
        /// decisions, so the CbtChangeLists lookup finds one.
        /// </summary>
        private IEnumerable<SourceDescriptor> GetSourceDescriptors()
        {
            IEnumerable<BackupFile> includedFiles = NewBackupHistoryEntry.Files.Where(file => !file.Excluded && file.Modified && file.Key != FileAndFolderNames.ConfigPath);

            foreach (BackupFile backupFile in includedFiles)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Getting source descriptor for: " + backupFile.SourceFilePath);

                // Only the values of the exclusion pairs are compared.
                if (BackupParameters.AdditionalExclusions.Any(excludedFilePair => excludedFilePair.Value.Equals(backupFile.SourceFilePath, StringComparison.OrdinalIgnoreCase)))
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Skipping additional exclude: " + backupFile.SourceFilePath);

                    continue;
                }

                SortedList<long, long> changes = null;

                if (backupFile.CbtStatus == BackupCbtStatus.Enabled)
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Cbt status for disk is available.");

                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Backup type decision: " + backupTypeDecisions[backupFile.BackupFileName].ToString());

                    if (backupTypeDecisions[backupFile.BackupFileName] != CbtDecision.FullForced
                        && backupTypeDecisions[backupFile.BackupFileName] != CbtDecision.ForceResetNoFullForWholeJob)
                    {
                        // We can use CBT since its not fully overridden
                        changes = CbtChangeLists[backupFile.SourceFilePath];
                    }
                }

                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Building source descriptor...");

                // The stream factory runs later, when the backup opens the disk, so it captures
                // this iteration's file for the capacity passed to BlockSafeStream.
                BackupFile backupFileForClosure = backupFile;

                // The lookup succeeds for every disk, because HandleCbtLogic or
                // HandleGetChangedBlocksFailed gave each included disk a decision.
                CbtDecision backupDecisionResolved = backupTypeDecisions[backupFile.BackupFileName];

                // Marks the two decisions whose change list came from a "*" query;
                // MainBackupOperations then takes DeltaSize from the list.
                bool firstBackup = backupDecisionResolved == CbtDecision.FullForcedChangeAndActiveArea
                    || backupDecisionResolved == CbtDecision.CbtResetAndChangeAndActiveAreas;

                SourceDescriptor sourceDescriptor = new SourceDescriptor
                (
                    backupFile,
                    backupFilename =>
                        new BlockSafeStream
                        (
                            vmwareBackupProvider.GetBackupStream
                            (
                                backupFilename,
                                Job.HostOperatingSystem
                            ),
                            512,
                            backupFileForClosure.OriginalDiskCapacity,
                            true,
                            true
                        ),
                    changes,
                    firstBackup
                );

                yield return sourceDescriptor;
            }
        }

        /// <summary>
        /// Settles CBT decisions, builds the backup and source descriptors, checks free space,
        /// starts the dedup service, runs the realm rebuild check and then PrimaryBackup.BackupVm,
        /// copying the per-source statistics into the history entries. The dedup service, progress
        /// handler and keep-alive timer are released in finally blocks; the temporary folder is
        /// deleted only after success.
        /// </summary>
        protected override void MainBackupOperations()
        {
            string methodName = MethodBase.GetCurrentMethod().Name;

            Log(methodName, "Main backup operations...");

            Log(methodName, "Setting up total file sizes, first backups etc...");

            // Has to run first, since GetSourceDescriptors needs the decisions and change lists it
            // produces.
            HandleCbtLogic();

            Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), methodName), "Listing Vmware files");
            bool isFirstBackup;
            IPersistentTemporaryFolderProvider persistentTemporaryFolderProvider;
            BackupDescriptor backupDescriptor;
            SourceDescriptor[] sourceDescriptors;
            IDedupService dedupService;
            PrimaryBackup primaryBackup;

            try
            {
                foreach (BackupFile backupFile in NewBackupHistoryEntry.Files)
                {
                    var log = "FILE: " + backupFile.PlatformFilePath + ", Key = " + backupFile.Key + ", UUID = " +
                              backupFile.SourceFilePath + (backupFile.Excluded ? " (EXCLUDED)" : "") +
                              (backupFile.Modified ? "" : " (NOT MODIFIED)");
                    Log(methodName, log);
                }
            }
            finally
            {
                Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), methodName), "Finished listing Vmware files");
            }

            // All() is true for an empty set, so a run with no included disks also shows
            // "FIRST_BACKUP"; otherwise every included disk must be a user-forced full backup.
            isFirstBackup = NewBackupHistoryEntry.Files
                .Where(file => !file.Excluded && file.Modified && file.Key != FileAndFolderNames.ConfigPath)
                .All(backupFile => backupFile.FullBackupReason == FullBackupReason.UserForcedAll);

            ProgressObject.CurrentSubOperationCode = isFirstBackup
                ? "FIRST_BACKUP"
                : "UPDATING_DATA";

            SetProgressObject(ProgressObject, false);

            Log(methodName, "Starting file backups...");

            // Nothing is copied in this loop; it shows each file in turn and gives a cancellation
            // point before the transfer starts.
            foreach (BackupFile backupFile in NewBackupHistoryEntry.Files.Where(file => !file.Excluded && file.Modified && file.Key != FileAndFolderNames.ConfigPath))
            {
                ProgressObject.Current = 0;
                ProgressObject.Total = 0;
                ProgressObject.ShowMarquee = true;
                ProgressObject.AllowAbort = false;
                ProgressObject.CurrentFilePath = backupFile.SourceFilePath;
                ProgressObject.ShowingCurrentInBytes = false;

                SetProgressObject(ProgressObject, false);

                CheckControllerAbort();
            }

            Log(MethodBase.GetCurrentMethod().Name, "Set Progress Total as: " + ProgressObject.Total);

            ProgressObject.Current = 0;
            ProgressObject.ShowMarquee = true;
            ProgressObject.AllowAbort = false;

            SetProgressObject(ProgressObject, false);

            persistentTemporaryFolderProvider = ProviderFactory.GetIPersistentTempFolderProvider(Logger, FileAndFolderNames.DataTransferTemp);

            // The version time is the whole-second UTC snapshot time set by PerformVmwareVss.
            backupDescriptor = new BackupDescriptor
            (
                BackupLocation,
                RealmId,
                BackupParameters.VersionTime,
                null, // Required only for backup server recovery
                Job.ClusterId,
                VirtualMachine.VirtualMachineSystemId,
                persistentTemporaryFolderProvider.FolderPath,
                EncKey,
                Logger,
                JobOperationType.Backup
            );

            // ToArray runs the iterator once, so the same descriptor objects are traced, checked
            // for space, summed and later matched by reference to the statistics.
            sourceDescriptors = GetSourceDescriptors().ToArray();

            using (Logger.TraceRegion(this, MethodBase.GetCurrentMethod(), "Operation information"))
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), ConfigurationProvider);

                Logger.Trace(this, MethodBase.GetCurrentMethod(), backupDescriptor);

                foreach (SourceDescriptor sourceDescriptor in sourceDescriptors)
                {
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), sourceDescriptor);
                }
            }

            // Runs before the dedup service starts, so a lack of space stops the run before any
            // transfer.
            CheckFreeSpace(sourceDescriptors);

            dedupService = ProviderFactory.DedupProvider.CreateDedupService
            (
                DedupServiceDetails,
                VirtualMachine.BackupSettings.DedupEnabled,
                Job.ID,
                Job.DedupServiceAuthenticationToken,
                backupDescriptor.RealmId,
                ConfigurationProvider,
                Logger
            );

            primaryBackup = new PrimaryBackup();

            primaryBackup.Progress = ProgressObject;

            primaryBackup.ProgressEvent += OnProgressEvent;

            // Ten-minute interval (600000 ms). Created disabled, started only after the dedup
            // service and realm check, and disposed in the outer finally.
            Timer esxiSessionKeepAliveTimer = new Timer { Interval = 600000, Enabled = false };

            try
            {
                dedupService.Start(backupDescriptor.RealmId);

                // Start has to leave the service Running; any other state aborts before the realm
                // check and the transfer.
                if (dedupService.ServiceState != DedupServiceState.Running)
                {
                    throw new InvalidOperationException("DedupService is not functional");
                }

                IDataVerificationProvider dataVerificationProvider = ProviderFactory.GetDataVerificationProvider
                    (
                        dedupService,
                        ConfigurationProvider,
                        backupDescriptor.SessionFolder,
                        Logger
                    );

                RealmRebuildLogicProvider.CheckAndPerformRealmRebuild
                (
                    dedupService,
                    ProgressObject,
                    ProgressObjectAction,
                    backupDescriptor.Location,
                    ConfigurationProvider,
                    backupDescriptor.SessionFolder,
                    FileAndFolderNames.V7BasePath,
                    RepositoryProvider.BackupPartitionType.Full,
                    dataVerificationProvider,
                    Logger,
                    false,
                    true
                );

                // The rebuild received the same progress object, so its counters are reset before
                // the transfer total is summed.
                ProgressObject.Current = 0;
                ProgressObject.Total = 0;

                foreach (SourceDescriptor sourceDecriptor in sourceDescriptors)
                {
                    if (sourceDecriptor.ChangeRanges != null)
                    {
                        // Sources with a change list count the sum of their range lengths, others
                        // their full SourceSize; for example, ranges of 65536 and 131072 bytes add
                        // 196608.
                        ProgressObject.Total += sourceDecriptor.ChangeRanges.Select(x => x.Value).Sum(); // Add sum of changes
                    }
                    else
                    {
                        ProgressObject.Total += sourceDecriptor.SourceSize;
                    }
                }

                ProgressObject.ShowMarquee = false;
                ProgressObject.AllowAbort = true;

                SetProgressObject(ProgressObject, false);

                // Attached just before starting, so the first ping comes ten minutes into the
                // transfer.
                esxiSessionKeepAliveTimer.Elapsed += EsxiSessionKeepAliveElapsedEvent;

                esxiSessionKeepAliveTimer.Start();

                using (ControlEvents controlEvents = new ControlEvents(this, backupDescriptor.Logger))
                {
                    controlEvents.StateChange += DataTransferProgressEvent;

                    try
                    {
                        BackupStatistics[] statisticsList = primaryBackup.BackupVm
                        (
                            dedupService,
                            ConfigurationProvider,
                            backupDescriptor,
                            sourceDescriptors,
                            null,
                            controlEvents,
                            dataVerificationProvider
                        ).ToArray();

                        // Update backup statistics for VMware
                        foreach (SourceDescriptor source in sourceDescriptors)
                        {
                            BackupFile backupFileForCacheClosure = source.BackupFile;

                            // First() matches descriptors by reference and throws if BackupVm
                            // returned no statistics for one of them.
                            BackupStatistics backupStatistics = statisticsList.First(s => s.SourceDescriptor == source);

                            if (source.FirstBackup && source.ChangeRanges != null)
                            {
                                // The stat from the back-end isn't accurate at this point: It needs to do: OriginalSize - Zeroed = Delta size, but it doesnt have
                                // OriginalSize being passed, so we approximate. It will be #changes + Zero-ed for first backups.
                                backupFileForCacheClosure.DeltaSize = source.ChangeRanges.Sum(x => x.Value);
                            }
                            else
                            {
                                backupFileForCacheClosure.DeltaSize = backupStatistics.DeltaBlocks.Sum;
                            }

                            // FinalSize is the source size, and TransmittedSize is what was
                            // written to the raw data file.
                            backupFileForCacheClosure.FinalSize = source.SourceSize;
                            backupFileForCacheClosure.TransmittedSize = backupStatistics.WrittenToRawDataFile;
                            backupFileForCacheClosure.UncompressedWrittenData = backupStatistics.UncompressedWrittenToRawDataFile;
                            backupFileForCacheClosure.Updated = true;
                        }
                    }
                    finally
                    {
                        // Runs whether or not BackupVm succeeded, before the event handler is
                        // detached.
                        SetAffectedVMs(dataVerificationProvider, backupDescriptor.RealmId.ToString());

                        controlEvents.StateChange -= DataTransferProgressEvent;
                    }

                }
            }
            finally
            {
                // Stop is called even when Start failed or the service never reached Running.
                primaryBackup.ProgressEvent -= OnProgressEvent;

                dedupService.Stop();

                esxiSessionKeepAliveTimer.Stop();

                esxiSessionKeepAliveTimer.Dispose();
            }

            ProgressObject.AllowAbort = false;
            ProgressObject.ShowMarquee = true;

            SetProgressObject(ProgressObject, false);

            // Reached only without an exception, so a failed run keeps the temporary folder.
            persistentTemporaryFolderProvider.Delete();
        }

        /// <summary>
        /// Runs on the timer every ten minutes during the transfer. A server-time call keeps the
        /// host session active, and for Success and CannotPerformBackupingFailure the guest helper
        /// is also kept alive. Every failure is only logged, and the timer keeps firing.
        /// </summary>
        private void EsxiSessionKeepAliveElapsedEvent(object sender, ElapsedEventArgs args)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;

            try
            {
                vmwareBackupProvider.GetServerTime();

                // These are the same two results for which release calls BackupComplete on the
                // guest.
                switch (guestOperationDetails.Result)
                {
                    case OperationResult.Success:
                    case OperationResult.CannotPerformBackupingFailure:

                        if (guestHelperProvider != null)
                        {
                            guestHelperProvider.KeepAlive();

                            Log(methodName, "Guest is responsive = " + guestHelperProvider.IsHelperResponsive());
                        }

                        break;
                }
            }
            catch (Exception ex)
            {
                Log(methodName, "Keep alive failed", ex);
            }
        }

        /// <summary>
        /// Forwards dedup progress into the controller's progress display.
        /// </summary>
        private void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            SetProgressObject(args.Progress, false);
        }

        /// <summary>
        /// Closes the guest and VMware side of the snapshot once the backup has a result. Success
        /// and CannotPerformBackupingFailure report completion to the guest helper, save the
        /// returned logs and release the VMware backup. The other successful or crash-consistent
        /// results only release the VMware backup; any other result, or a null
        /// guestOperationDetails, does nothing. Problems are added as warnings and the job result
        /// itself is left unchanged.
        /// </summary>
        protected override void PlatformSpecificReleaseOperations(BaseOperationResult returnResult)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;

            try
            {
                Log(methodName, "Processing platform specific release operations");

                if (guestOperationDetails != null)
                {
                    Log(methodName, "Result = " + guestOperationDetails.Result);

                    switch (guestOperationDetails.Result)
                    {
                        case OperationResult.Success:
                        case OperationResult.CannotPerformBackupingFailure:
                            // Without a guest helper, this branch also skips ReleaseBackup.
                            if (guestHelperProvider != null)
                            {
                                Log(methodName, "Calling backup complete with success = " + (returnResult.JobResult == BaseResult.Success));

                                // Success is reported to the guest only when the job result is
                                // Success.
                                guestHelperProvider.BackupComplete(returnResult.JobResult == BaseResult.Success, out string logFilePath, out Exception innerEx);

                                Log(methodName, "Completed with errors present = " + (innerEx != null));

                                Log(methodName, "Saving log files...");

                                SaveGuestLogFiles(logFilePath);

                                Log(methodName, "Calling Vmware provider release backup");

                                vmwareBackupProvider.ReleaseBackup(true);

                                Log(methodName, "Done");

                                // A guest error at completion marks the result as having warnings;
                                // the message is built with Error severity and then lowered to
                                // Warning.
                                if (innerEx != null)
                                {
                                    WarningIcon = true;

                                    returnResult.HasWarnings = true;

                                    Log(methodName, "ADDITIONAL EXCEPTION (Backup has already " + (returnResult.JobResult != BaseResult.Success ? "failed" : "succeeded") + "): Cannot release Vmware backup", innerEx);

                                    ErrorMessage lannotoError = ErrorMessageHandler.BuildFromException(DateTime.Now, innerEx, Job.ID, ErrorMessageOperationType.ShadowCopy, ErrorMessageSeverity.Error);

                                    lannotoError.Severity = ErrorMessageSeverity.Warning;

                                    AddErrorMessage(lannotoError);
                                }
                            }

                            break;
                        case OperationResult.SuccessPartialFailure:
                        case OperationResult.SuccessWithPartialWarning:
                        case OperationResult.CannotPerformBackupingVmwareToolsFailure:
                        case OperationResult.VmwareToolsFailureSkippedVss:
                            Log(methodName, "Calling Vmware provider release backup");

                            vmwareBackupProvider.ReleaseBackup(true);

                            Log(methodName, "Done");

                            break;
                        default:
                            Log(methodName, "Nothing to do since guest operation details result requires no action.");

                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // returnResult is checked for null only here, inside the failure path.
                Log(methodName, "ADDITIONAL EXCEPTION (Backup has already " + (returnResult != null && returnResult.JobResult != BaseResult.Success ? "failed" : "succeeded") + "): Cannot release Vmware backup", ex);

                ErrorMessage lannotoError = ErrorMessageHandler.BuildFromException
                (
                    DateTime.Now,
                    new Exception
                    (
                        "ALTERR_VMWAREBACKUPCONTROLLER_003",
                        ex
                    ),
                    Job.ID,
                    ErrorMessageOperationType.ShadowCopy,
                    ErrorMessageSeverity.Error
                );

                // Lowered to Warning, so a release failure does not count as a job error.
                lannotoError.Severity = ErrorMessageSeverity.Warning;

                AddErrorMessage(lannotoError);
            }
        }

        /// <summary>
        /// Callback for the realm rebuild check, reporting its progress through the controller's
        /// display.
        /// </summary>
        private void ProgressObjectAction(BaseProgressObject prog)
        {
            SetProgressObject(prog, false);
        }
    }
}
