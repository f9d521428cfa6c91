/*
 * Runs the VMware steps of a backup job on top of BaseBackupController. Before the backup it opens
 * a VMware backup provider and starts a ten-minute keep-alive timer. It then works out a CBT
 * status per disk, asks the guest helper for a shadow copy, checks the version time, copies the VM
 * configuration to a temporary file and lists the disks plus the config as source files. During
 * the backup it picks a CBT decision per disk, builds changed-block databases, saves the config
 * and streams each modified disk through a polled data transfer provider. Afterwards it stops the
 * timer and releases the guest helper and snapshot according to the shadow copy result, with
 * private fields carrying state between these stages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Vmware;
using Lannoto.Contracts.Data.Vmware.GuestHelper;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Providers.DataTransfer;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.ControllersV5.LocalControllers
{
    /// <summary>
    /// The fields below are filled stage by stage: the provider and CBT status before the backup,
    /// the decisions and database paths at its start, and the guest details are read again at
    /// release.
    /// </summary>
    public class VmwareBackupController : BaseBackupController
    {
        /// <summary>
        /// Created first in PlatformSpecificPreBackupCalls; every later VMware call (CBT checks,
        /// disk lists, snapshot time, backup streams, release and keep-alive) goes through it.
        /// </summary>
        private IVmwareBackupProvider vmwareBackupProvider;
        /// <summary>
        /// Built in CreateConfig; GetBackupSourceFiles reads its BackupFilePath, so CreateConfig
        /// has to run first.
        /// </summary>
        private Contracts.Data.Controllers.VmwareConfigFile configFile;     // Passed to the backup server - it needs to know details of where to save it
        /// <summary>
        /// Set in PerformVmwareVss; release and keep-alive check it for null before using it.
        /// </summary>
        private IVmwareGuestHelperProvider guestHelperProvider;         // ONLY if required - a VSS enquiry succeeded
        /// <summary>
        /// Stays null until PerformShadowCopy returns it through its out parameter; release treats
        /// null as no shadow copy result, and its Result chooses what gets released.
        /// </summary>
        private OperationDetails guestOperationDetails;

        /// <summary>
        /// Keyed by the file-name part of each disk's backup path; filled by
        /// HandlePreliminarlyCbtLogic and read by HandleCbtLogic, which throws if a modified disk
        /// has no entry. Not readonly because the exception path replaces the whole list.
        /// </summary>
        private SortedList<string, BackupCbtStatus> diskCbtStatus = new SortedList<string, BackupCbtStatus>();
        /// <summary>
        /// One CBT decision per modified disk, keyed by BackupFileName; MainBackupOperations looks
        /// every transferred disk up here, and HandleGetChangedBlocksFailed clears and rebuilds it.
        /// </summary>
        private readonly SortedList<string, CbtDecision> backupTypeDecisions = new SortedList<string, CbtDecision>();
        /// <summary>
        /// Active-areas database path per disk, or an empty string when none was requested; only
        /// read for decisions that also use the CBT database.
        /// </summary>
        private readonly SortedList<string, string> cbtActiveAreasFiles = new SortedList<string, string>();

        /// <summary>
        /// Set from the flag file in HandlePreliminarlyCbtLogic; while true,
        /// HandleGetChangedBlocksFailed does not postpone the job again unless forced.
        /// </summary>
        private bool resetCbtFlagFileFound = false;     // If special file is found to say 'please reset the CBT' - reset all CBT

        /// <summary>
        /// Temporary copy of the config written by CreateConfig under a name with a new GUID;
        /// SaveConfig copies it to its final path.
        /// </summary>
        private string configFilePath;

        /// <summary>
        /// Starts from the backup settings and is replaced by the guest helper's answer only when
        /// log truncation is on.
        /// </summary>
        private VssAgentStatus agentStatus;

        /// <summary>
        /// Fires every ten minutes while the backup runs; stopped and disposed in
        /// PlatformSpecificReleaseOperations.
        /// </summary>
        private Timer esxiSessionKeepAliveTimer;

        /// <summary>
        /// Only forwards to the base constructor; the fields above are filled later by the override
        /// methods.
        /// </summary>
        public VmwareBackupController(Job job, IProviderFactory providerFactory, ILogProvider logProvider, bool remote, string remoteInvokerAddress = "")
            : base(job, providerFactory, logProvider, remote, remoteInvokerAddress)
        {
        }

        #region Main files method - constructs the list of files to include

        /// <summary>
        /// Returns a list of all files to be saved during this backup
        /// </summary>
        /// <returns></returns>
        private List<Contracts.Data.Controllers.BackupSourceFile> GetBackupSourceFiles(IEnumerable<Vmdk> virtualDisks)
        {
            // Builds one source entry per disk, then appends the config entry last. Disk entries
            // use the UUID as the VSS path and carry key, capacity, change ID and datastore.
            Log(MethodBase.GetCurrentMethod().Name, "Getting backup source files");

            var backupFiles = new List<Contracts.Data.Controllers.BackupSourceFile>();

            foreach (var vmdk in virtualDisks)
            {
                // Null entries in the sequence are skipped instead of failing the whole list.
                if (vmdk == null) continue;
                Log(MethodBase.GetCurrentMethod().Name, "Adding: " + vmdk.Uuid + " (" + vmdk.Filename + " / Key = " + vmdk.Key + ")");
                // SourcePath is the backup provider's path for the UUID, the same path whose file
                // name HandlePreliminarlyCbtLogic uses as the diskCbtStatus key.
                backupFiles.Add(new Contracts.Data.Controllers.BackupSourceFile
                {
                    SourcePath = BackupProvider.GetVmdkPath(vmdk.Uuid),
                    PlatformPath = vmdk.Filename,
                    VssPath = vmdk.Uuid,
                    IsVmwareConfigFile = false,
                    Key = vmdk.Key,
                    DiskCapacity = vmdk.DiskCapacity,
                    ChangeId = vmdk.ChangeId,
                    DataStore = vmdk.Datastore
                });
            }

            // Add also the configuration file
            var configFileFullPath = Paths.Combine(FileAndFolderNames.ConfigPath, FileAndFolderNames.ConfigFile);
            // configFile must already be set by CreateConfig; otherwise reading BackupFilePath
            // here throws.
            Log(MethodBase.GetCurrentMethod().Name, "Adding config file: " + configFile.BackupFilePath);
            // Key set to ConfigPath is how SaveConfig finds the config and how the CBT and
            // transfer loops leave it out; IsVmwareConfigFile marks it as the config entry.
            backupFiles.Add(new Contracts.Data.Controllers.BackupSourceFile { SourcePath = configFileFullPath, Key = FileAndFolderNames.ConfigPath, VmwareConfigFile = configFile, IsVmwareConfigFile = true });

            return (backupFiles);
        }


        #endregion

        #region Config method
        /// <summary>
        /// Reads the configuration file into a temporary file so the host is free again, and works out where it should be saved.
        /// </summary>
        private void CreateConfig()
        {
            // Reads the VM configuration stream, asks the path provider where the config belongs
            // in the VM backup folder (also getting its directory identifier), then writes the
            // stream to a temporary file; SaveConfig later copies that file into place once the
            // version time is known.
            string methodName = MethodBase.GetCurrentMethod().Name;
            Log(methodName, "Saving config...");

            // GET CONFIG AS A STREAM
            configFile = new Contracts.Data.Controllers.VmwareConfigFile();
            var configFileStream = vmwareBackupProvider.GetVirtualMachineConfigStream();

            // WORK OUT WHERE THIS FILE SHOULD GO
            var dirMappingsMgr = ProviderFactory.GetDirectoryMappingsManager(VmBackupFolder, TemporaryFolderProvider.FolderPath, ProviderFactory.BackupPathProvider.FoldersDbFileName, Logger);
            string identifier;
            // TranslateDestination maps the relative path ConfigPath/ConfigFile through the
            // directory mappings manager for this VM's backup folder; the identifier it returns is
            // kept with the path in configFile.
            configFile.BackupFilePath = ProviderFactory.BackupPathProvider.TranslateDestination(dirMappingsMgr, Paths.Combine(FileAndFolderNames.ConfigPath, FileAndFolderNames.ConfigFile), out identifier);
            configFile.DirectoryIdentifier = identifier;

            Log(methodName, "Calculated config backup file directory identifier as: " + identifier);
            Log(methodName, "Calculated config backup file path as: " + configFile.BackupFilePath);

            // COPY CONFIG FILE STREAM TO TEMP FOLDER
            configFilePath = Paths.Combine(TemporaryFolderProvider.FolderPath, FileAndFolderNames.ConfigFile + Guid.NewGuid());
            // The temporary name is ConfigFile plus a new GUID under the temporary folder, so each
            // run writes to a fresh file.
            using (var outputFile = new AltFileStream(configFilePath, AltFileStream.OpenMode.Create))
            {
                // Size is the stream length, and the buffer is sized to that length so the config
                // goes out in a single write; the source stream is closed inside the using block.
                configFile.Size = configFileStream.Length;
                var buffer = new byte[configFileStream.Length];
                configFileStream.Read(buffer, 0, (int)configFileStream.Length);
                outputFile.Write(buffer, 0, buffer.Length);
                configFileStream.Close();
            }

            Log(methodName, "Saved as: " + configFilePath);
            Log(methodName, "Saved size = " + configFile.Size);
        }

        /// <summary>
        /// Copies the temporary configuration file to its final backup destination.
        /// </summary>
        private void SaveConfig()
        {
            // Needs the config history entry and BackupParameters.VersionTime, so it runs in
            // MainBackupOperations after PerformVmwareVss has set the version time.
            string methodName = MethodBase.GetCurrentMethod().Name;
            Log(methodName, "Saving config...");

            var configBackupHistory = NewBackupHistoryEntry.Files.FirstOrDefault(f => f.Key == FileAndFolderNames.ConfigPath);
            // A missing config entry in the new history throws and no copy is made.
            if (configBackupHistory == null)
                throw new Exception("ALTERR_VMWARECONTROLLER_055");

            // COPY CONFIG FILE TO FINAL DESTINATION
            Log(methodName, "Starting express DT provider");
            var dtProviderBase = new ExpressTransferProvider();

            // Final path is the config backup path plus the timestamp extension for VersionTime,
            // passed through StandardExtension.
            var finalConfigBackupFilePath = BackupFileTypes.StandardExtension(configFile.BackupFilePath + ProviderFactory.PathTimestampProvider.GetDateTimeExtension(BackupParameters.VersionTime));
            Log(methodName, "Calculated final config backup file path as: " + finalConfigBackupFilePath);

            // The copy uses the history entry's Treatment and the job password, so the config is
            // stored with the treatment recorded for it.
            dtProviderBase.Copy(configFilePath, finalConfigBackupFilePath, false, configBackupHistory.Treatment, Password, Logger);

            Log(methodName, "Copied to final path");
        }

        #endregion

        #region Guest Agent and Guest Helper

        /// <summary>
        /// Copies guest agent files if present
        /// </summary>
        /// <param name="logFilePath"></param>
        private void SaveGuestLogFiles(string logFilePath)
        {
            // Copies a guest agent log archive into GuestLogFolder under the log folder parent;
            // every failure, including an empty path, is only logged, so log collection never
            // fails the backup.
            var currentMethod = MethodBase.GetCurrentMethod().Name;
            try
            {
                if (string.IsNullOrEmpty(logFilePath))
                {
                    // Thrown only to reach the catch below, which logs it.
                    throw new ArgumentNullException();
                }

                // Generate destination log file path
                var logFileName = ProviderFactory.PathTimestampProvider.GetDateTimeExtension(Job.OperationTime).Substring(1);
                // Name is the OperationTime timestamp extension without its first character, then
                // _VmName_, then the last four characters of VirtualMachineSystemId, then .zip;
                // for VmName web and an ID ending a1b2 it ends in _web_a1b2.zip. An ID shorter
                // than four characters makes Substring throw, which the catch logs.
                logFileName = logFileName + "_" + Job.VmName + "_" + Job.VirtualMachineSystemId.Substring(Job.VirtualMachineSystemId.Length - 4) + ".zip";
                logFileName = Paths.Combine(Path.Combine(ProviderFactory.ProfileFolderProvider.LogFolderParent, FileAndFolderNames.GuestLogFolder), logFileName);

                FileOp.SafeCopy(logFilePath, logFileName, true);
            }
            catch (Exception ex)
            {
                Log(currentMethod, "Cannot get Guest Agent log files!", ex);
            }
        }

        private void PerformVmwareVss()
        {
            // Gets a guest helper, optionally re-checks the VSS agent, asks for a shadow copy and
            // turns its result into SnapshotResult, SnapshotMetadata, VersionTime and any warning.
            // Any exception, including the deliberate one for UnknownException and
            // ShadowCopyException, ends as SnapshotResult.Failed and a ControllerException with
            // BaseResult.Failed.
            var currentMethod = MethodBase.GetCurrentMethod().Name;
            try
            {
                // Progress shows the shadow-copy sub-operation while the guest helper works.
                ProgressObject.CurrentSubOperationCode = "SHADOW_COPY";
                SetProgressObject(ProgressObject);

                Log(currentMethod, "PERFORMING VSS...");

                // Get the vmware guest provider
                Log(currentMethod, "Getting Vmware guest provider...");
                // The helper gets the host, VM, VMware provider and temporary folder; it is kept
                // in a field because release and keep-alive use it later.
                guestHelperProvider = ProviderFactory.GetVmwareGuestHelperProvider(HostMachine, VirtualMachine, vmwareBackupProvider, TemporaryFolderProvider.FolderPath, Logger);

                Log(currentMethod, "Calling PerformSnapshot");

                // The settings value is the default; only with TruncateLogs on is the helper asked
                // for a live status, which also updates the base AgentStatus.
                agentStatus = VirtualMachine.BackupSettings.VssAgentStatus;
                Log(currentMethod, "Current status of agent from Backup Settings = " + agentStatus);
                Log(currentMethod, "Truncate logs set to: " + VirtualMachine.BackupSettings.TruncateLogs);

                if (VirtualMachine.BackupSettings.TruncateLogs)
                {
                    Exception lastEnquiryFailureException;
                    agentStatus = guestHelperProvider.CheckServiceStatus(out lastEnquiryFailureException);
                    Log(currentMethod, "Guest helper returned agent status of: " + agentStatus);
                    AgentStatus = agentStatus;
                    // An enquiry error is only logged; the status already returned still decides
                    // truncation below.
                    if (lastEnquiryFailureException != null)
                    {
                        Log(currentMethod, "Guest helper returned exception", lastEnquiryFailureException);
                    }
                }

                string guestAgentLogPath;
                // Truncation is requested only when TruncateLogs is on and the status is Verified,
                // so TruncateLogs with an unverified agent passes false; SkipVss is passed
                // through. The returned guestOperationDetails is what release and keep-alive read
                // later.
                guestHelperProvider.PerformShadowCopy(VirtualMachine.BackupSettings.TruncateLogs && agentStatus == VssAgentStatus.Verified, VirtualMachine.BackupSettings.SkipVss, out guestAgentLogPath, out guestOperationDetails);
                Log(currentMethod, "Perform snapshot returned: " + guestOperationDetails.Result);

                // Save the log files if possible
                if (guestOperationDetails.Result != OperationResult.Success && guestOperationDetails.Result != OperationResult.SuccessCrashConsistent && !string.IsNullOrEmpty(guestAgentLogPath))
                {
                    SaveGuestLogFiles(guestAgentLogPath);
                }

                // Every listed result except the two exception cases sets VersionTime from the
                // snapshot creation time, which the timezone check and SaveConfig rely on. A
                // result not listed here leaves BackupParameters unchanged.
                switch (guestOperationDetails.Result)
                {
                    case OperationResult.Success:
                    case OperationResult.FrozenSuccess:
                    case OperationResult.SuccessCrashConsistent:
                        BackupParameters.SnapshotResult = SnapshotResult.Success;
                        BackupParameters.SnapshotMetadata = guestOperationDetails.BackupComponentsDocument;
                        // VersionTime is the snapshot's creation time from the host, not the local
                        // clock.
                        BackupParameters.VersionTime = vmwareBackupProvider.GetSnapshotCreateTime();
                        break;
                    // Still counted as a successful snapshot; a warning carries the helper's error
                    // when there is one, is flagged as a VSS agent error when truncation was
                    // requested, and is not added otherwise.
                    case OperationResult.ShadowCopyErrors:
                        BackupParameters.SnapshotResult = SnapshotResult.Success;
                        BackupParameters.SnapshotMetadata = guestOperationDetails.BackupComponentsDocument;
                        BackupParameters.VersionTime = vmwareBackupProvider.GetSnapshotCreateTime();

                        Log(currentMethod, "Adding VSS warning..");
                        if (guestOperationDetails.LannotoError != null)
                        {
                            BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                                new Exception("ALTERR_VMWAREBACKUPCONTROLLER_851", guestOperationDetails.LannotoError), Job.ID, ErrorMessageOperationType.Backup,
                                ErrorMessageSeverity.Warning);
                            AddErrorMessage(BackupParameters.SnapshotErrorMessage);
                            WarningIcon = true;
                        }
                        else if (VirtualMachine.BackupSettings.TruncateLogs)
                        {
                            BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                                new Exception("ALTERR_VMWAREBACKUPCONTROLLER_852"), Job.ID, ErrorMessageOperationType.Backup,
                                ErrorMessageSeverity.Warning);
                            BackupParameters.SnapshotErrorMessage.VssAgentError = true;
                            AddErrorMessage(BackupParameters.SnapshotErrorMessage);
                            WarningIcon = true;
                        }
                        break;
                    // The snapshot is kept with SnapshotResult.Error and a warning instead of
                    // failing the backup.
                    case OperationResult.NoToolsRunning:
                        BackupParameters.SnapshotResult = SnapshotResult.Error;
                        BackupParameters.VersionTime = vmwareBackupProvider.GetSnapshotCreateTime();
                        BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                            new Exception("ALTERR_VMWAREBACKUPCONTROLLER_853", guestOperationDetails.LannotoError), Job.ID, ErrorMessageOperationType.Backup,
                            ErrorMessageSeverity.Warning);
                        AddErrorMessage(BackupParameters.SnapshotErrorMessage);
                        WarningIcon = true;
                        break;
                    case OperationResult.NoVmwareToolsDesignatedVolume:
                        BackupParameters.SnapshotResult = SnapshotResult.Error;
                        BackupParameters.VersionTime = vmwareBackupProvider.GetSnapshotCreateTime();
                        BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                            new Exception("ALTERR_VMWAREBACKUPCONTROLLER_854", guestOperationDetails.VmwareToolsError), Job.ID, ErrorMessageOperationType.Backup,
                            ErrorMessageSeverity.Warning);
                        AddErrorMessage(BackupParameters.SnapshotErrorMessage);
                        WarningIcon = true;
                        break;

                    // Starts as Error; when SkipVss is set the result is turned back into Success
                    // with no warning.
                    case OperationResult.UserEnabledCrashConsistency:
                        BackupParameters.SnapshotResult = SnapshotResult.Error;
                        BackupParameters.VersionTime = vmwareBackupProvider.GetSnapshotCreateTime();
                        if (!VirtualMachine.BackupSettings.SkipVss)        // error the user enabled it and we don't know
                        {
                            Log(currentMethod, "Adding VSS warning..");
                            // The VMware Tools error is preferred as the inner exception;
                            // otherwise the helper's own error is used.
                            if (guestOperationDetails.VmwareToolsError != null)
                            {
                                BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                                    new Exception("ALTERR_VMWAREBACKUPCONTROLLER_855", guestOperationDetails.VmwareToolsError), Job.ID, ErrorMessageOperationType.Backup,
                                    ErrorMessageSeverity.Warning);
                            }
                            else
                            {
                                BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                                    new Exception("ALTERR_VMWAREBACKUPCONTROLLER_856", guestOperationDetails.LannotoError), Job.ID, ErrorMessageOperationType.Backup,
                                    ErrorMessageSeverity.Warning);
                            }
                            AddErrorMessage(BackupParameters.SnapshotErrorMessage);
                            WarningIcon = true;
                        }
                        else
                        {
                            Log(currentMethod, "User selected crash consistent - not issuing warning.");
                            BackupParameters.SnapshotResult = SnapshotResult.Success;
                        }
                        break;


                    // Thrown on purpose so the catch below converts it like any other failure.
                    case OperationResult.UnknownException:
                    case OperationResult.ShadowCopyException:
                        throw new Exception("ALTERR_VMWAREBACKUPCONTROLLER_857", guestOperationDetails.CrashConsistentException);
                }
            }
            catch (Exception ex)
            {
                // Catches every failure in this method, including the throw above, records Failed
                // with a wrapped message and rethrows as ControllerException carrying
                // BaseResult.Failed.
                BackupParameters.SnapshotResult = SnapshotResult.Failed;
                BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                    new Exception("ALTERR_VMWAREBACKUPCONTROLLER_858", ex), Job.ID, ErrorMessageOperationType.Backup);
                throw new ControllerException(BaseResult.Failed, BackupParameters.SnapshotErrorMessage);
            }
        }


        #endregion

        #region Overrides

        /// <summary>
        /// ***PLATFORM SPECIFIC***
        /// Any platform specific calls that should be made before backup.
        /// </summary>
        protected override void PlatformSpecificPreBackupCalls()
        {
            // Order matters: the provider must exist before the timer and CBT checks use it, CBT
            // status is gathered before the shadow copy, VersionTime must be set by
            // PerformVmwareVss before it is compared, and CreateConfig must run before
            // GetBackupSourceFiles reads configFile.
            var currentMethod = MethodBase.GetCurrentMethod().Name;
            Log(currentMethod, "Starting platform specific calls...");
            vmwareBackupProvider = ProviderFactory.GetVmwareBackupProvider(Logger, HostMachine, VirtualMachine);

            Log(currentMethod, "Got Vmware backup provider");

            // KEEP ALIVE TIMER - call every 10 minutes
            esxiSessionKeepAliveTimer = new Timer(10 * 60 * 1000)
                                            {
                                                Enabled = false
                                            };
            // Interval is 10 * 60 * 1000 = 600000 ms; Start sets Enabled back to true and
            // AutoReset defaults to true, so the handler runs every ten minutes on a thread-pool
            // thread until release stops it.
            esxiSessionKeepAliveTimer.Elapsed += EsxiSessionKeepAliveElapsedEvent;
            esxiSessionKeepAliveTimer.Start();

            Log(currentMethod, "Keep alive timer started");

            Log(currentMethod, "Checking CBT status...");
            // Must run before PerformVmwareVss; it may reset or enable CBT and may delete the
            // reset flag file.
            HandlePreliminarlyCbtLogic();

            PerformVmwareVss();

            Log(currentMethod, "LastSuccessfulBackupForTimezoneCheck = " + LastSuccessfulBackupForTimezoneCheck.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            Log(currentMethod, "BackupParameters.VersionTime = " + BackupParameters.VersionTime.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));

            // MinValue means no earlier successful backup, so the check is skipped;
            // HandlePreliminarlyCbtLogic uses the same test to detect a first backup.
            if (LastSuccessfulBackupForTimezoneCheck != DateTime.MinValue)
            {
                // Both times are rebuilt from year down to second, dropping fractions of a second
                // and the DateTime Kind, so only whole seconds are compared.
                var lastBackupTime = new DateTime(LastSuccessfulBackupForTimezoneCheck.Year, LastSuccessfulBackupForTimezoneCheck.Month, LastSuccessfulBackupForTimezoneCheck.Day,
                    LastSuccessfulBackupForTimezoneCheck.Hour, LastSuccessfulBackupForTimezoneCheck.Minute, LastSuccessfulBackupForTimezoneCheck.Second);
                var versionTime = new DateTime(BackupParameters.VersionTime.Year, BackupParameters.VersionTime.Month, BackupParameters.VersionTime.Day, BackupParameters.VersionTime.Hour,
                    BackupParameters.VersionTime.Minute, BackupParameters.VersionTime.Second);

                // Fails unless the new version time is later than the last successful backup.
                // Example: last 10:00:05.900 and version 10:00:05.200 both become 10:00:05,
                // compare equal, and the job throws.
                if (lastBackupTime.CompareTo(versionTime) >= 0)
                {
                    // The message carries the last backup time after the |^| separator in
                    // invariant yyyy-MM-dd HH:mm:ss form.
                    throw new Exception("ALTERR_VMWAREBACKUPCONTROLLER_015|^|" + LastSuccessfulBackupForTimezoneCheck.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                }
            }

            CreateConfig();

            // Need to get all attached Vmdks - they all are included as source files
            Log(currentMethod, "Getting virtual disks...");
            // This disk list becomes BackupParameters.BackupSourceFiles: one entry per disk plus
            // the config entry.
            var vmdks = vmwareBackupProvider.GetVirtualDisksAndConvertToVmdks(true);
            BackupParameters.BackupSourceFiles = GetBackupSourceFiles(vmdks);

            Log(currentMethod, "BackupParameters: version time: " + BackupParameters.VersionTime.ToLongDateString() + " " + BackupParameters.VersionTime.ToLongTimeString());
            Log(currentMethod, "BackupParameters: snapshot result: " + BackupParameters.SnapshotResult);
            Log(currentMethod, "BackupParameters: backup source files count: " + BackupParameters.BackupSourceFiles.Count);
            foreach (var fi in BackupParameters.BackupSourceFiles)
            {
                Log(currentMethod, "BackupSourceFile: path: " + fi.SourcePath);
                Log(currentMethod, "BackupSourceFile: platform path: " + fi.PlatformPath);
            }
        }

        /// <summary>
        /// Cbt handling is done BEFORE VSS.
        /// </summary>
        private void HandlePreliminarlyCbtLogic()
        {
            // Assigns one BackupCbtStatus per disk, keyed by the file name of its backup path, and
            // resets or enables CBT for the VM when needed. hasResetCbtBeenDone limits the VM-wide
            // reset and enable calls to one per run even though the checks run per disk.
            var currentMethod = MethodBase.GetCurrentMethod().Name;
            Log(currentMethod, "Entered method");

            var vmdks = vmwareBackupProvider.GetVirtualDisksAndConvertToVmdks(false);
            Log(currentMethod, "Got list of disks");
            // The list is materialised once so the catch block can walk the same disks again.
            var vmdkArray = vmdks as Vmdk[] ?? vmdks.ToArray();
            var hasResetCbtBeenDone = false;
            // HandleGetChangedBlocksFailed creates this flag file in the VM backup folder when it
            // postpones a job; finding it here triggers a CBT re-enable.
            var resetCbtFlagFile = Paths.Combine(VmBackupFolder, FileAndFolderNames.CbtResetFlag);
            // A first backup is one with no previous successful backup time.
            var isFirstBackup = LastSuccessfulBackupForTimezoneCheck == DateTime.MinValue;

            try
            {
                // A failure reading the flag file goes to the catch and marks every disk
                // Unavailable.
                resetCbtFlagFileFound = FileOp.Exists(resetCbtFlagFile);
                Log(currentMethod, "Reenable required = " + resetCbtFlagFileFound);

                // On a first backup any pending flag file is dropped because the reset below
                // already covers it, and hasResetCbtBeenDone is set so no per-disk enable or
                // re-enable follows.
                if (isFirstBackup)
                {
                    Log(currentMethod, "This is the first backup - reset CBT to prevent previous occurrences of 128GB boundary bug");
                    if (resetCbtFlagFileFound)
                    {
                        Log(currentMethod, "Deleting pending reset file");
                        resetCbtFlagFileFound = false;
                        FileOp.SafeDelete(resetCbtFlagFile);
                    }

                    hasResetCbtBeenDone = true;
                    // The argument is true only when CBT is both enabled and set to auto-enable in
                    // the VM settings.
                    vmwareBackupProvider.ReenableCbt(VirtualMachine.BackupSettings.CbtEnabled && VirtualMachine.BackupSettings.AutoEnableCbt);
                    Log(currentMethod, "Done");
                }

                // With CBT turned off in settings every disk gets Disabled and the method returns
                // at once, skipping the per-disk checks and the exit log.
                if (!VirtualMachine.BackupSettings.CbtEnabled)
                {
                    Log(currentMethod, "CBT is disabled by user, marking all disks as disabled");
                    foreach (var vmdk in vmdkArray)
                    {
                        var backupFileName = Path.GetFileName(BackupProvider.GetVmdkPath(vmdk.Uuid)) ?? "";
                        Log(currentMethod, "Processing " + vmdk.Uuid);
                        // SortedList.Add throws on a duplicate key, so two disks whose backup
                        // paths share a file name end in the catch below.
                        diskCbtStatus.Add(backupFileName, BackupCbtStatus.Disabled);
                    }

                    return;
                }

                foreach (var vmdk in vmdkArray)
                {
                    var backupFileName = Path.GetFileName(BackupProvider.GetVmdkPath(vmdk.Uuid)) ?? "";

                    Log(currentMethod, "Checking VMDK with UUID: " + vmdk.Uuid + " (Key = " + vmdk.Key + ", PlatformPath = " + vmdk.Filename + ")");
                    // Each disk gets exactly one entry: NotSupported, Available when already
                    // enabled, Available after auto-enable, otherwise Unavailable.
                    if (!vmwareBackupProvider.IsCbtSupported(vmdk.Uuid))
                    {
                        Log(currentMethod, "CBT is not supported for this disk");
                        diskCbtStatus.Add(backupFileName, BackupCbtStatus.NotSupported);
                        continue;
                    }

                    Log(currentMethod, "Cbt is supported for this disk");

                    if (vmwareBackupProvider.IsCbtEnabled(vmdk.Uuid))
                    {
                        Log(currentMethod, "Cbt is enabled for this disk");
                        // Only the first enabled disk can trigger the re-enable; the flag file is
                        // deleted only after ReenableCbt returns, so a throw leaves it for the
                        // next run.
                        diskCbtStatus.Add(backupFileName, BackupCbtStatus.Available);

                        // Now look to reenable - where required
                        if (resetCbtFlagFileFound && !hasResetCbtBeenDone)         // Reset CBT as a re-enable is required
                        {
                            hasResetCbtBeenDone = true;
                            Log(currentMethod, "Attempting reenable for this VM");
                            vmwareBackupProvider.ReenableCbt(true);
                            Log(currentMethod, "Reenable succeeded");
                            FileOp.SafeDelete(resetCbtFlagFile);
                        }
                        continue;
                    }

                    // EnableCbt takes no disk argument, so it is called for the first such disk
                    // only and later disks are just marked Available; on a first backup the reset
                    // above already counts, so none is called.
                    if (VirtualMachine.BackupSettings.AutoEnableCbt)      // Enable CBT since we don't have it.
                    {
                        if (!hasResetCbtBeenDone)
                        {
                            hasResetCbtBeenDone = true;
                            Log(currentMethod, "Trying to enable CBT for VM");
                            vmwareBackupProvider.EnableCbt();
                            Log(currentMethod, "Enable succeeded");
                        }
                        else
                        {
                            Log(currentMethod, "CBT Already enabled for this VM");
                        }

                        Log(currentMethod, "Setting status for disk as available");
                        diskCbtStatus.Add(backupFileName, BackupCbtStatus.Available);
                        continue;
                    }

                    // The warning is raised for later backups only, and AddCbtWarning keeps it to
                    // one per run.
                    if (!isFirstBackup)     // Don't issue warning - user must enable when they do the first backup
                    {
                        AddCbtWarning(new Exception("ALTERR_VMWARECBT_800"));
                    }
                    Log(currentMethod, "Setting status for disk as unavailable");
                    diskCbtStatus.Add(backupFileName, BackupCbtStatus.Unavailable);
                }
            }
            catch (Exception ex)                        // Couldn't find the CBT file at all or couldn't access it - no CBT available.
            {
                // Any failure above discards partial results and marks every disk Unavailable, so
                // HandleCbtLogic gives all of them non-CBT decisions.
                Log(currentMethod, "Exception while handling preliminary CBT logic", ex);

                // Treat all disks as if CBT is coming but unavailable
                diskCbtStatus = new SortedList<string, BackupCbtStatus>();
                foreach (var vmdk in vmdkArray)
                {
                    var backupFileName = Path.GetFileName(BackupProvider.GetVmdkPath(vmdk.Uuid)) ?? "";
                    diskCbtStatus.Add(backupFileName, BackupCbtStatus.Unavailable);
                }

                // The 805 prefix is passed on as its own warning; otherwise later backups get 801
                // if a reset or enable was attempted in this run and 802 if not, and first backups
                // get none.
                if (ex.Message.StartsWith("ALTERR_VMWARECBT_805"))        // Special case for an issue associated with encrypted volumes
                {
                    AddCbtWarning(new Exception("ALTERR_VMWARECBT_805"));
                }
                else if (!isFirstBackup)    // Don't issue warning - user must enable once if first backup anyway
                {
                    if (hasResetCbtBeenDone)
                    {
                        AddCbtWarning(new Exception("ALTERR_VMWARECBT_801"));
                    }
                    else
                    {
                        AddCbtWarning(new Exception("ALTERR_VMWARECBT_802"));
                    }
                }
            }

            Log(currentMethod, "Exiting method");
        }

        private void AddCbtWarning(Exception innerEx)
        {
            // AddedCbtWarning limits the CBT warning to one per run; later calls are ignored even
            // with a different inner exception. The warning wraps innerEx in ALTERR_VMWARECBT_001
            // and sets the warning icon.
            if (!AddedCbtWarning)
            {
                AddedCbtWarning = true;
                AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now,
                                                                        new Exception("ALTERR_VMWARECBT_001", innerEx), Job.ID, ErrorMessageOperationType.Backup,
                                                                        ErrorMessageSeverity.Warning));
                WarningIcon = true;
            }
        }

        private bool PopulateChangedBlocks(BackupFile backupFile, string changesetToUse, bool activeAreasSupported, out bool activeAreasFailed, out Exception outEx)
        {
            // Writes the changed blocks for changesetToUse into CBT_<BackupFileName> in the
            // temporary folder and, for an incremental changeset with active areas supported, also
            // writes all active areas into CBTACTIVE_<BackupFileName>. Returns false with outEx
            // when the first database fails; a failed active-areas database only sets
            // activeAreasFailed and still returns true.
            var currentMethod = MethodBase.GetCurrentMethod().Name;
            outEx = null;
            activeAreasFailed = false;

            try
            {
                Log(currentMethod, "Populating changed blocks for: " + backupFile.BackupFileName + " with changeset to use = " + changesetToUse);
                var cbtChangeProvider = ProviderFactory.GetCbtChangesProviderInstance();
                // Names derive from BackupFileName, so each disk gets its own database files.
                var cbtDbFile = Paths.Combine(TemporaryFolderProvider.FolderPath, "CBT_" + backupFile.BackupFileName);
                var cbtActiveDbFile = "";

                // With "*" the main database is already filled from the "*" query, so no second
                // file is made; an empty changeset or no support also gives none. Example: "*"
                // yields only CBT_, a previous change ID with support yields both files.
                if (!string.IsNullOrEmpty(changesetToUse) && changesetToUse != "*" && activeAreasSupported)
                {
                    cbtActiveDbFile = Paths.Combine(TemporaryFolderProvider.FolderPath, "CBTACTIVE_" + backupFile.BackupFileName);
                }

                // First stage - Get CBT into it's DB file
                try
                {
                    Log(currentMethod, "Creating CBT database: " + cbtDbFile);
                    cbtChangeProvider.CreateDatabase(cbtDbFile, Logger);

                    var changesAdded = 0;

                    // Each changed range from the VMware provider is stored as offset and length,
                    // the length cast to int.
                    foreach (var cbtParts in vmwareBackupProvider.GetChangedBlocks(backupFile.BackupFileName, changesetToUse, true))
                    {
                        changesAdded++;
                        cbtChangeProvider.AddCbtChange(cbtParts.Offset, (int)cbtParts.Length, false);
                    }
                    // Zero ranges for "*" is logged as an empty disk and still counts as success.
                    if (changesAdded == 0 && changesetToUse == "*")
                    {
                        Log(currentMethod, "No active areas - file is empty");
                    }

                    Log(currentMethod, "Completed adding " + changesAdded + " changes");
                }
                finally
                {
                    Log(currentMethod, "Closing CBT database");
                    // Closing in finally closes the database even when reading blocks throws; the
                    // exception then reaches the outer catch and the method returns false.
                    cbtChangeProvider.CloseCbtChanges();
                }

                // This dbfile is legacy and we want it all the time so add it to the standard cbtdatabase - next stage creates the ActiveDbFile
                // if the system supports it
                CbtDatabaseFiles.Add(backupFile.BackupFileName, cbtDbFile);

                // Now get the ActiveArea database only if needed
                if (cbtActiveDbFile != "")
                {
                    // A new provider instance is taken for the second database instead of reusing
                    // the closed one.
                    cbtChangeProvider = ProviderFactory.GetCbtChangesProviderInstance();
                    var success = false;
                    try
                    {
                        Log(currentMethod, "Creating Previous CBT database with active areas: " + cbtActiveDbFile);
                        cbtChangeProvider.CreateDatabase(cbtActiveDbFile, Logger);

                        var changesAdded = 0;

                        // The active-areas database always queries "*", whatever changeset the
                        // main one used.
                        foreach (var cbtParts in vmwareBackupProvider.GetChangedBlocks(backupFile.BackupFileName, "*", true))
                        {
                            changesAdded++;
                            cbtChangeProvider.AddCbtChange(cbtParts.Offset, (int)cbtParts.Length, false);
                        }

                        Log(currentMethod, "Completed adding " + changesAdded + " changes");
                        success = true;
                    }
                    catch (Exception ex)
                    {
                        // The main CBT database stays usable; the caller then picks
                        // DiskModifiedWithoutActiveAreas.
                        activeAreasFailed = true;
                        Log(currentMethod, "CANNOT CREATE ALL ACTIVE AREAS DATABASE", ex);
                    }
                    finally
                    {
                        Log(currentMethod, "Closing CBT database");
                        cbtChangeProvider.CloseCbtChanges();
                        // On failure the partial file is deleted after a 200 ms pause, once the
                        // database has been closed.
                        if (!success)
                        {
                            System.Threading.Thread.Sleep(200);
                            FileOp.SafeDelete(cbtActiveDbFile);
                        }
                    }
                }

                // It doesn't matter if active areas is there or not - need to store nothing.
                cbtActiveAreasFiles.Add(backupFile.BackupFileName, cbtActiveDbFile);

                // cbtActiveAreasFiles gets an entry on every successful path, so
                // MainBackupOperations can index it for any CBT decision.
                Log(currentMethod, "Returning success");
                return true;
            }
            catch (Exception ex)        // Failed to access the CBT data, and it did exist. Controller should back off now.
            {
                Log(currentMethod, "Cannot get changed blocks for VMDK with UUID: " + backupFile.BackupFileName, ex);
                // The message code depends only on the AutoEnableCbt setting; the caller passes it
                // on to HandleGetChangedBlocksFailed.
                if (VirtualMachine.BackupSettings.AutoEnableCbt)  // enable was selected - error we couldn't do it
                {
                    outEx = new Exception("ALTERR_VMWARECBT_803", ex);
                }
                else                                             // we tried but couldn't access it, not a bug, more like the user disabled it
                {
                    outEx = new Exception("ALTERR_VMWARECBT_804", ex);
                }


                return false;
            }
        }

        private void HandleGetChangedBlocksFailed(bool force, bool firstBackup, Exception innerEx)
        {
            // Either postpones the job with a CBT reset flag file and a follow-up job, or
            // downgrades every disk to a non-CBT decision. The postpone path always ends by
            // throwing, so callers continue only after the fallback path.
            var currentMethod = MethodBase.GetCurrentMethod().Name;

            Log(currentMethod, "Handling failure of get changed blocks. Force = " + force);

            // Two choices depending on the preferred action
            var resetCbtFlagFile = Paths.Combine(VmBackupFolder, FileAndFolderNames.CbtResetFlag);

            var retry = 0;

            Log(currentMethod, "Auto-enable CBT = " + VirtualMachine.BackupSettings.AutoEnableCbt);
            Log(currentMethod, "CBT reset flag file found = " + resetCbtFlagFileFound);
            Log(currentMethod, "Job is follow up = " + Job.IsFollowUpJob);

            // Postpones when forced, or when auto-enable is on, no flag file was found this run
            // and the job is not already a follow-up. Example: a follow-up job whose changed
            // blocks fail again takes the fallback path, so one failure does not postpone
            // repeatedly.
            if (force || (VirtualMachine.BackupSettings.AutoEnableCbt && !resetCbtFlagFileFound && !Job.IsFollowUpJob))          // Either forced, or AutoEnabled CBT is set, and there is no reset flag file found
            {   // In theory every backup will go down this route when the preference is to AutoEnable CBT: behaviour is that it will reset the VMDK for CBT
                Log(currentMethod, "Creating CBT reset flag file");
                // Loops until the flag file exists; retry++ > 3 first holds on the fifth pass, so
                // after five attempts without the file the method throws ALTERR_VMWARECBT_005.
                while (!FileOp.Exists(resetCbtFlagFile))
                {
                    Log(currentMethod, "Creating: " + resetCbtFlagFile);
                    var rfh = FileOp.Open(resetCbtFlagFile, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite,
                                          FileOp.FileAttrib.Normal);
                    System.Threading.Thread.Sleep(500);
                    FileOp.Close(rfh);
                    if (retry++ > 3)
                    {
                        throw new Exception("ALTERR_VMWARECBT_005");      // Internal file error here
                    }
                }
                Log(currentMethod, "Re-adding Job...");
                // The follow-up job is a copy of this job with a new ID; a run that finds the flag
                // file re-enables CBT in HandlePreliminarlyCbtLogic.
                Job.FollowUpJob = Job.CopyBasicJobDetailsAsNewJobIdForRetryPurposes();
                throw new JobPostponedException(ErrorMessageHandler.BuildFromException(DateTime.Now,
                    new Exception("ALTERR_VMWARECBT_100"), Job.ID, ErrorMessageOperationType.Backup, ErrorMessageSeverity.Warning));
            }

            // In the case where multiple backups have been set to fail, but we don't want to reset CBT on each one.
            //
            // All disks to full since the array is now empty - want a full backup of this disk, and WAIT for the CBT reset to complete next time to get an incremental
            // Update the UI to reflect this.
            Log(currentMethod, "Updating backup decisions");
            // Earlier decisions are cleared because SortedList.Add throws on existing keys; then
            // every modified, non-excluded disk except the config gets Failed CBT status and
            // FullBackupAndDiskModified when it has a full backup reason, else
            // AutomaticFullDueToOtherReasons.
            backupTypeDecisions.Clear();
            foreach (var file in NewBackupHistoryEntry.Files.Where(file => !file.Excluded && file.Modified && file.Key != FileAndFolderNames.ConfigPath))
            {
                file.CbtStatus = BackupCbtStatus.Failed;
                backupTypeDecisions.Add(file.BackupFileName, file.FullBackupReason != FullBackupReason.None ? CbtDecision.FullBackupAndDiskModified : CbtDecision.AutomaticFullDueToOtherReasons);
                Log(currentMethod, "Updated backup decision to " + backupTypeDecisions[file.BackupFileName]);
            }

            // Callers pass true only for a disk that already had a full backup reason, which
            // suppresses the warning.
            if (!firstBackup)       // Don't issue warning, User has to enable CBT on first run.
            {
                AddCbtWarning(innerEx);
            }
        }

        private static bool CbtVmwareBugDetected(long diskCapacityInBytes, long previousDiskCapacityInBytes)
        {
            // Boundary starts at 128 * 1024 * 1024 * 1024 = 137438953472 bytes (the int product
            // 134217728 fits before the long multiply) and doubles until it reaches the previous
            // size; true means the disk grew from at or below that boundary to above it. Example:
            // 200 GiB previous gives 256 GiB, so 300 GiB is true and 250 GiB false; 100 GiB
            // previous keeps 128 GiB, so 200 GiB is true.
            var boundary = 128 * 1024 * 1024 * (long)1024;
            while (boundary < previousDiskCapacityInBytes)
            {
                boundary *= 2;
            }

            return previousDiskCapacityInBytes <= boundary && diskCapacityInBytes > boundary;
        }

        private void HandleCbtLogic()
        {
            // Runs at the start of MainBackupOperations and fills backupTypeDecisions for every
            // modified, non-excluded disk other than the config, building CBT databases where a
            // decision uses them. CbtNoActive.dat in the override folder skips active areas and
            // CbtForceReset.dat forces the reset branch.
            var currentMethod = MethodBase.GetCurrentMethod().Name;

            Log(currentMethod, "Handling Cbt Logic");
            // Each override is only the presence of a file; its contents are never read.
            var skipGetActiveAreas = FileOp.Exists(Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent, "CbtNoActive.dat"));
            var forceReset = FileOp.Exists(Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent, "CbtForceReset.dat"));

            Log(currentMethod, "Override files exising: ScanLegacy = " + skipGetActiveAreas + ", ScanQactive = " + forceReset);

            foreach (var file in NewBackupHistoryEntry.Files.Where(file => !file.Excluded && file.Modified && file.Key != FileAndFolderNames.ConfigPath))
            {
                // Checked per disk so an abort stops before more CBT queries.
                CheckControllerAbort();
                Log(currentMethod, "Checking VMDK with key: " + file.Key + " - Filename = " + file.PlatformFilePath);
                Log(currentMethod, "Source Filepath: " + file.SourceFilePath);
                Log(currentMethod, "BackupFileName: " + file.BackupFileName);
                Log(currentMethod, "Previous changeID = " + file.PreviousChangeId);

                // Each disk reaching here needs a status from HandlePreliminarlyCbtLogic under the
                // same file name; a missing one throws.
                if (!diskCbtStatus.ContainsKey(file.BackupFileName))
                {
                    throw new Exception("ALTERR_VMWARECBT_002");
                }

                var backupCbtStatus = diskCbtStatus[file.BackupFileName];

                Log(currentMethod, "Got CBT status as: " + backupCbtStatus);
                if (backupCbtStatus == BackupCbtStatus.Available)
                {
                    Log(currentMethod, "Cbt is available");

                    // SPECIAL CASE - VMware CBT BUG WE NEED TO CHECK FOR
                    if (file.FullBackupReason != FullBackupReason.Forced && !Job.IsFollowUpJob)
                    {
                        // Check if the disk hasn't exceeded the boundary somehow
                        Log(currentMethod, "Not first backup, checking for CBT 128GB boundary problem with sizes: " + file.OriginalDiskCapacity + " / " + file.PreviousVersionFileSize);
                        // Skipped for forced full backups and follow-up jobs; it compares this
                        // disk's capacity with the previous version's file size.
                        if (CbtVmwareBugDetected(file.OriginalDiskCapacity, file.PreviousVersionFileSize))
                        {
                            Log(currentMethod, "Boundary crossed! Resetting CBT");
                            // force is true, so this call always throws: it postpones the job or
                            // fails creating the flag file.
                            HandleGetChangedBlocksFailed(true, false, null);
                        }
                    }

                    bool activeAreasFailed;
                    // Outcomes with active areas: a full reason gives FullBackupWithActiveAreas
                    // with "*" blocks; a required or forced reset gives FullBackupAndCbtReset with
                    // "*"; otherwise blocks since PreviousChangeId give DiskModified, or
                    // DiskModifiedWithoutActiveAreas if the active-areas database failed.
                    if (vmwareBackupProvider.IsActiveDiskAreasSupported(file.BackupFileName) && !skipGetActiveAreas)
                    {
                        Log(currentMethod, "Active disk areas is available");
                        Exception innerEx;

                        // A disk with any full-backup reason still reads "*" blocks into its
                        // database; a failure here passes firstBackup as true, which suppresses
                        // the warning.
                        if (file.FullBackupReason != FullBackupReason.None)
                        {
                            Log(currentMethod, "Full backup with active areas");

                            backupTypeDecisions.Add(file.BackupFileName, CbtDecision.FullBackupWithActiveAreas);
                            Log(currentMethod, "Backup decision set to: " + backupTypeDecisions[file.BackupFileName]);
                            if (!PopulateChangedBlocks(file, "*", true, out activeAreasFailed, out innerEx))
                            {
                                HandleGetChangedBlocksFailed(false, true, innerEx);
                                // return leaves all disks with the decisions
                                // HandleGetChangedBlocksFailed wrote and skips overwriting this
                                // disk's CbtStatus.
                                return;
                            }
                        }
                        else
                        {
                            Log(currentMethod, "Not full backup...");
                            // The single | evaluates IsCbtResetRequired even when forceReset is
                            // already true.
                            if (vmwareBackupProvider.IsCbtResetRequired(file.BackupFileName, file.PreviousChangeId) | forceReset)
                            {
                                Log(currentMethod, "CBT reset required");
                                backupTypeDecisions.Add(file.BackupFileName, CbtDecision.FullBackupAndCbtReset);
                                Log(currentMethod, "Backup decision set to: " + backupTypeDecisions[file.BackupFileName]);
                                if (!PopulateChangedBlocks(file, "*", true, out activeAreasFailed, out innerEx))
                                {
                                    HandleGetChangedBlocksFailed(false, false, innerEx);
                                    return;
                                }
                            }
                            else
                            {
                                Log(currentMethod, "CBT reset NOT required");
                                // Not required by the API or by the user - we are updating the active areas file.
                                if (!PopulateChangedBlocks(file, file.PreviousChangeId, true, out activeAreasFailed, out innerEx))
                                {
                                    HandleGetChangedBlocksFailed(false, false, innerEx);
                                    return;
                                }

                                // If source failed - just do a full incrmental to get things rolling.
                                backupTypeDecisions.Add(file.BackupFileName, activeAreasFailed ? CbtDecision.DiskModifiedWithoutActiveAreas : CbtDecision.DiskModified);
                                Log(currentMethod, "Backup decision set to: " + backupTypeDecisions[file.BackupFileName]);
                            }
                        }
                    }
                    else
                    {
                        Log(currentMethod, "Active disk areas not supported");
                        // Without active areas only the incremental case reads changed blocks; the
                        // full and reset cases get decisions that use no CBT database, and
                        // MainBackupOperations never asks for one for them.
                        if (file.FullBackupReason != FullBackupReason.None)
                        {
                            Log(currentMethod, "Full backup without active areas");
                            backupTypeDecisions.Add(file.BackupFileName, CbtDecision.FullBackupAndDiskModified);
                            Log(currentMethod, "Backup decision set to: " + backupTypeDecisions[file.BackupFileName]);
                        }
                        else if (vmwareBackupProvider.IsCbtResetRequired(file.BackupFileName, file.PreviousChangeId) | forceReset)
                        // We always need to check for CBT resets though.  Without active areas, we will need to do a full system
                        {
                            Log(currentMethod, "CBT reset required");
                            backupTypeDecisions.Add(file.BackupFileName, CbtDecision.AutomaticFullDueToOtherReasons);
                            Log(currentMethod, "Backup decision set to: " + backupTypeDecisions[file.BackupFileName]);
                        }
                        else
                        {
                            Log(currentMethod, "CBT reset NOT required");
                            backupTypeDecisions.Add(file.BackupFileName, CbtDecision.DiskModifiedWithoutActiveAreas);
                            Log(currentMethod, "Backup decision set to: " + backupTypeDecisions[file.BackupFileName]);
                            Exception innerEx;
                            // activeAreasSupported is false, so only the CBT_ database is built
                            // and the active-areas entry is an empty string.
                            if (!PopulateChangedBlocks(file, file.PreviousChangeId, false, out activeAreasFailed, out innerEx))
                            {
                                HandleGetChangedBlocksFailed(false, false, innerEx);
                                return;
                            }
                        }
                    }
                }
                else
                {
                    Log(currentMethod, "Cbt is not supported or not available");
                    // NotSupported, Disabled and Unavailable disks all get a non-CBT decision.
                    backupTypeDecisions.Add(file.BackupFileName, file.FullBackupReason != FullBackupReason.None ? CbtDecision.FullBackupAndDiskModified : CbtDecision.AutomaticFullDueToOtherReasons);
                    Log(currentMethod, "Backup decision set to: " + backupTypeDecisions[file.BackupFileName]);
                }
                // Reached only when no failure handler ran for this disk; the fallback path
                // already set Failed and returned.
                file.CbtStatus = backupCbtStatus;
                Log(currentMethod, "FINAL DECISION FOR DISK = " + backupTypeDecisions[file.BackupFileName]);
            }
        }

        /// <summary>
        /// ***PLATFORM SPECIFIC***
        /// Main backup code.
        /// </summary>
        protected override void MainBackupOperations()
        {
            long lastDeltaSizeBytes, lastTransmittedSizeBytes, lastTotalDeltaSizeBytes, lastTotalTransmittedSizeBytes, transferSizeBytes, finalSizeBytes;

            // Decides CBT use per disk, saves the config, logs the file list, then transfers each
            // modified, non-excluded disk other than the config one at a time, writing sizes back
            // to its history entry. A failed, aborted or unexpected transfer result throws and
            // stops the remaining disks.
            var currentMethod = MethodBase.GetCurrentMethod().Name;
            Log(currentMethod, "Main backup operations...");

            Log(currentMethod, "Setting up total file sizes, first backups etc...");

            // HandleCbtLogic may throw JobPostponedException before anything is saved; SaveConfig
            // runs only after it and needs VersionTime from the shadow copy step.
            HandleCbtLogic();

            // Save config
            SaveConfig();

            Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), currentMethod), "Listing Vmware files");
            try
            {
                foreach (var backupFile in NewBackupHistoryEntry.Files)
                {
                    Log(currentMethod, "FILE: " + backupFile.PlatformFilePath + ", Key = " + backupFile.Key + ", UUID = " + backupFile.SourceFilePath +
                        (backupFile.Excluded ? " (EXCLUDED)" : "") + (backupFile.Modified ? "" : " (NOT MODIFIED)"));
                }
            }
            finally
            {
                Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), currentMethod));
            }

            // NOW BACKUP ALL THE FILES
            ProgressObject.CurrentSubOperationCode = "BACKING_UP";
            SetProgressObject(ProgressObject);

            Log(currentMethod, "Starting file backups...");
            foreach (var file in NewBackupHistoryEntry.Files.Where(file => !file.Excluded && file.Modified && file.Key != FileAndFolderNames.ConfigPath))
            {
                // SET ALL PROGRESS OBJECT ITEMS
                ProgressObject.Current = 0L;
                ProgressObject.Total = 0L;
                ProgressObject.CurrentSubOperationCode = "BACKING_UP";
                // FileCurrent counts disks as they start; byte counters are reset for each disk.
                ProgressObject.FileCurrent++;
                ProgressObject.ShowMarquee = true;
                ProgressObject.AllowAbort = false;
                ProgressObject.CurrentFilePath = file.SourceFilePath;
                ProgressObject.ShowingCurrentInBytes = false;
                SetProgressObject(ProgressObject);

                CheckControllerAbort();

                Logger.StartRegion(Logger.GetTypeMethodLabel(GetType().ToString(), currentMethod), "Processing data transfer for: " + file.SourceFilePath);

                try
                {
                    var fullBackup = file.FullBackupReason != FullBackupReason.None;
                    // Every disk in this loop has a decision from HandleCbtLogic; a missing key
                    // would throw KeyNotFoundException.
                    var cbtDecision = backupTypeDecisions[file.BackupFileName];
                    // DiskModified sets both flags; DiskModifiedWithoutActiveAreas only
                    // cbtIncremental; FullBackupWithActiveAreas and FullBackupAndCbtReset only
                    // isCbtSupported; every other decision neither. Either flag means
                    // PopulateChangedBlocks succeeded for this disk, so the database dictionaries
                    // have its entry.
                    var cbtIncremental = cbtDecision == CbtDecision.DiskModified ||
                                         cbtDecision == CbtDecision.DiskModifiedWithoutActiveAreas;
                    var isCbtSupported = cbtDecision == CbtDecision.DiskModified || cbtDecision == CbtDecision.FullBackupWithActiveAreas || cbtDecision == CbtDecision.FullBackupAndCbtReset;

                    Log(currentMethod, "Backup decision = " + cbtDecision);

                    Log(currentMethod, "Incremental CBT = " + cbtIncremental);
                    Log(currentMethod, "CBT Supported = " + isCbtSupported);

                    Log(currentMethod, "Opening backup stream");
                    // The disk's stream is disposed when its transfer finishes or throws.
                    using (var backupStream = vmwareBackupProvider.GetBackupStream(file.BackupFileName, Job.HostOperatingSystem))
                    {
                        // A persistent temp folder is created only for delta-type source paths,
                        // and it is deleted only after a successful transfer.
                        Log(currentMethod, "Stream opened");
                        // Create source/mirror provider for mirror comparison during delta compression, but only when needed for a delta file format
                        var dataTransferTempProvider =
                            SourceFileTypes.IsFileDeltaType(file.SourceFilePath)
                                ? ProviderFactory.GetIPersistentTempFolderProvider(Logger, FileAndFolderNames.DataTransferTemp)
                                : null;

                        // If CBT database is still there - copy it to log file, or on error.
                        try
                        {
                            if (cbtIncremental || isCbtSupported)       // Only copy your CBT file if you are going to use it.
                            {
                                // Copies the CBT database to LogFolderParent/VmwareCbtData/<system
                                // id>/<Key>-<date>.dat, the date being the version timestamp
                                // extension without its first character; any failure here is only
                                // logged.
                                var datestring = ProviderFactory.PathTimestampProvider.GetDateTimeExtension(file.VersionTimestamp).Substring(1);

                                Log(currentMethod, "Saving CBT files");
                                var targetCbtFile = Paths.Combine(ProviderFactory.ProfileFolderProvider.LogFolderParent, "VmwareCbtData");
                                targetCbtFile = Paths.Combine(targetCbtFile, VirtualMachine.VirtualMachineSystemId);
                                targetCbtFile = Paths.Combine(targetCbtFile, file.Key + "-" + datestring);
                                targetCbtFile += ".dat";
                                if (FileOp.Exists(CbtDatabaseFiles[file.BackupFileName]))
                                {
                                    new ExpressTransferProvider().Copy(CbtDatabaseFiles[file.BackupFileName], targetCbtFile, false, Treatment.TreatmentType.Plaintext);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log(currentMethod, "Cannot save CBT files", ex);
                        }

                        // Per log file, info about backup about to run
                        var dataTransferDescriptor = DataTransferDescriptor.GetBackupDescriptor(
                                                                         file.SourceFilePath,
                                                                         backupStream,
                                                                         file.TemporaryWorkingBackupFullPath,
                                                                         fullBackup,
                                                                         file.FullBackupReason == FullBackupReason.Forced,
                                                                         true,
                                                                         cbtIncremental,
                                                                         isCbtSupported,
                                                                         file.OperationTimestamp,
                                                                         file.VersionTimestamp,
                                                                         previousTimestamp: DateTime.MinValue,
                                                                         previousArchiveTimestamp: file.PreviousTimestamp ?? DateTime.MinValue,
                                                                         retentionDateTimeForDtRestore: RetentionDateTimeForDtRestore,
                                                                         dataTransferTreatment: file.Treatment,
                                                                         dataTransferTempFolder: dataTransferTempProvider == null ? "" : dataTransferTempProvider.FolderPath,
                                                                         password: Password,
                                                                         verificationKeyDatabase: Paths.Combine(VmBackupFolder, FileAndFolderNames.VerificationDatabase),
                                                                         overrideFreeSpaceChecks: BackupParameters.FreeSpaceOverride || FileOp.Exists(Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.OverrideFreeSpaceFile)),
                                                                         cbtDataBasePath: cbtIncremental || isCbtSupported ? CbtDatabaseFiles[file.BackupFileName] : "",
                                                                         activeAreasDatabasePath: cbtIncremental || isCbtSupported ? cbtActiveAreasFiles[file.BackupFileName] : "",
                                                                         pathTimestampProvider: ProviderFactory.PathTimestampProvider,
                                                                         pathsBackupProvider: BackupProvider,
                                                                         profileFolderProvider: ProviderFactory.ProfileFolderProvider,
                                                                         logProvider: Logger);


                        // Process info about backup type - Delta / local archive / Remote server / etc (fill in the extra data as well within dtProvider)
                        var dtProvider = ProviderFactory.GetDataTransferProviderInstance(dataTransferDescriptor);
                        // The descriptor gets CBT and active-areas paths only when one of the
                        // flags is set, else empty strings. Progress then arrives both through
                        // this event and the polling loop, and both go to CommonDtProgressHandler.
                        dtProvider.DataTransferProgressEvent += dtProvider_DataTransferProgressEvent;

                        Log(currentMethod, "Starting transfer");
                        // ProcessFile starts the transfer; the loop polls once per second until
                        // the result leaves InProgress, checking abort, pause and throttle on each
                        // pass.
                        dtProvider.ProcessFile(currentMethod);
                        BaseResult dtResult;
                        do
                        {
                            System.Threading.Thread.Sleep(1000);
                            CommonDtProgressHandler(dtProvider.GetProgress());
                            dtResult = dtProvider.GetResult();
                            CheckAbortPauseThrottle(dtProvider);
                        } while (dtResult == BaseResult.InProgress);
                        dtProvider.DataTransferProgressEvent -= dtProvider_DataTransferProgressEvent;

                        Log(currentMethod, "Transfer completed: " + dtResult);
                        switch (dtResult)
                        {
                            case BaseResult.Success:

                                dtProvider.GetFileSizes(out lastDeltaSizeBytes, out lastTransmittedSizeBytes, out lastTotalDeltaSizeBytes, out lastTotalTransmittedSizeBytes, out transferSizeBytes, out finalSizeBytes);

                                // Full backups record transferSizeBytes as delta, incrementals
                                // lastDeltaSizeBytes. Plaintext takes final and transmitted sizes
                                // from the transfer or delta size, other treatments from
                                // finalSizeBytes (full) or lastTransmittedSizeBytes (incremental).
                                // Example: a plaintext incremental stores lastDeltaSizeBytes as
                                // DeltaSize and TransmittedSize and transferSizeBytes as
                                // FinalSize.
                                file.DeltaSize = file.FullBackupReason != FullBackupReason.None ? transferSizeBytes : lastDeltaSizeBytes;
                                file.FinalSize = Treatment.IsPlaintext(file.Treatment) ? transferSizeBytes : finalSizeBytes;
                                file.TransmittedSize = Treatment.IsPlaintext(file.Treatment) ? (file.FullBackupReason != FullBackupReason.None ? transferSizeBytes : lastDeltaSizeBytes)
                                                       : file.FullBackupReason != FullBackupReason.None ? finalSizeBytes : lastTransmittedSizeBytes;
                                // The history entry is marked updated only on success.
                                file.Updated = true;

                                // Delete of the temporary data transfer temporary backup folder is dependent on data transfer task success
                                if (dataTransferTempProvider != null)
                                {
                                    dataTransferTempProvider.Delete();
                                }

                                break;

                            case BaseResult.Failed:

                                // The provider's exception is rethrown; the finally still closes
                                // the log region.
                                throw dtProvider.GetException();

                            case BaseResult.Aborted:

                                throw new OperationCanceledException();

                            default:

                                throw new ArgumentOutOfRangeException();
                        }
                    }
                }
                finally
                {
                    Logger.EndRegion(Logger.GetTypeMethodLabel(GetType().ToString(), currentMethod), "Finished processing data transfer: " + file.SourceFilePath);
                }
            }
        }

        /// <summary>
        /// Null progress payloads are ignored.
        /// </summary>
        private void dtProvider_DataTransferProgressEvent(object sender, DataTransferProgressEventArgs e)
        {
            if (e.DataTransferProgress != null)
            {
                CommonDtProgressHandler(e.DataTransferProgress);
            }
        }

        /// <summary>
        /// ***PLATFORM SPECIFIC***
        /// Release any platform specific resources here.  Called when the backup is over.
        /// </summary>
        protected override void PlatformSpecificReleaseOperations(BaseOperationResult returnResult)
        {
            // Stops the keep-alive timer, then completes the guest helper and releases the VMware
            // backup as the shadow copy result requires. Every exception is reported as a warning
            // message and not rethrown.
            var currentMethod = MethodBase.GetCurrentMethod().Name;
            try
            {
                Log(currentMethod, "Processing platform specific release operations");

                // KEEPALIVE TIMER
                if (esxiSessionKeepAliveTimer != null)
                {
                    Log(currentMethod, "Stopping keep alive timer");
                    // Stopping and disposing first means no further keep-alive calls are scheduled
                    // while the backup is released.
                    esxiSessionKeepAliveTimer.Stop();
                    esxiSessionKeepAliveTimer.Dispose();
                    Log(currentMethod, "Keep alive timer stopped");
                }

                // When PerformVmwareVss failed before PerformShadowCopy returned, only the timer
                // is stopped.
                if (guestOperationDetails != null)      // This check implies a VSS has been done
                {
                    Log(currentMethod, "Result = " + guestOperationDetails.Result);
                    switch (guestOperationDetails.Result)
                    {
                        // Only Success and ShadowCopyErrors call BackupComplete, passing whether
                        // the job succeeded, and save the agent logs it returns; with no helper
                        // nothing at all is released in this case.
                        case OperationResult.Success:
                        case OperationResult.ShadowCopyErrors:
                            if (guestHelperProvider == null) break;

                            Log(currentMethod, "Calling backup complete with success = " + (returnResult.JobResult == BaseResult.Success));
                            string guestAgentLogFilePath;
                            Exception guestHelperException;
                            guestHelperProvider.BackupComplete(returnResult.JobResult == BaseResult.Success, out guestAgentLogFilePath, out guestHelperException);
                            Log(currentMethod, "Completed with errors present = " + (guestHelperException != null));
                            Log(currentMethod, "Saving log files...");
                            SaveGuestLogFiles(guestAgentLogFilePath);
                            Log(currentMethod, "Calling Vmware provider release backup");
                            // ReleaseBackup runs after BackupComplete and only if nothing before
                            // it threw; a throw goes to the catch below.
                            vmwareBackupProvider.ReleaseBackup(true);
                            Log(currentMethod, "Done");

                            // A helper error leaves the job result as it is but flags warnings on
                            // it.
                            if (guestHelperException != null)
                            {
                                WarningIcon = true;
                                returnResult.HasWarnings = true;
                                Log(currentMethod, "ADDITIONAL EXCEPTION (Backup has already " + (returnResult.JobResult != BaseResult.Success ? "failed" : "succeeded") + "): Cannot release Vmware backup", guestHelperException);
                                var message = ErrorMessageHandler.BuildFromException(DateTime.Now,
                                                                                     guestHelperException, Job.ID,
                                                                                     ErrorMessageOperationType.Backup,
                                                                                     ErrorMessageSeverity.Failure);       // Mark as failure so it gets highlighted on the log
                                // Severity is switched to Warning after building, so the stored
                                // message counts as a warning.
                                message.Severity = ErrorMessageSeverity.Warning;
                                AddErrorMessage(message);
                            }

                            break;
                        // These results skip BackupComplete and only release the VMware backup.
                        case OperationResult.FrozenSuccess:
                        case OperationResult.SuccessCrashConsistent:
                        case OperationResult.NoToolsRunning:
                        case OperationResult.NoVmwareToolsDesignatedVolume:
                        case OperationResult.UserEnabledCrashConsistency:
                            Log(currentMethod, "Calling Vmware provider release backup");
                            vmwareBackupProvider.ReleaseBackup(true);
                            Log(currentMethod, "Done");
                            break;
                        default:
                            // For anything else - nothing has been set up so nothing will need released
                            Log(currentMethod, "Nothing to do since guest operation details result requires no action.");
                            break;

                    }
                }
            }
            catch (Exception ex)
            {
                // returnResult is null-checked only for this log text.
                Log(currentMethod, "ADDITIONAL EXCEPTION (Backup has already " + (returnResult != null && returnResult.JobResult != BaseResult.Success ? "failed" : "succeeded") + "): Cannot release Vmware backup", ex);
                var errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                                                                          new Exception(
                                                                              "ALTERR_VMWAREBACKUPCONTROLLER_003",
                                                                              ex), Job.ID,
                                                                          ErrorMessageOperationType.Backup,
                                                                          ErrorMessageSeverity.Failure);        // Mark as failure so it gets highlighted on the log
                errorMessage.Severity = ErrorMessageSeverity.Warning;
                AddErrorMessage(errorMessage);
            }
        }

        #endregion

        private void EsxiSessionKeepAliveElapsedEvent(object sender, ElapsedEventArgs args)
        {
            // Runs on a timer thread every ten minutes: pings the host with GetServerTime, waits
            // two seconds, and for Success or ShadowCopyErrors also keeps the guest helper alive
            // and logs whether it responds. Every exception is logged and swallowed, so the timer
            // keeps firing; before PerformShadowCopy sets guestOperationDetails, reading its
            // Result throws into the same catch.
            var currentMethod = MethodBase.GetCurrentMethod().Name;
            try
            {
                Log(currentMethod, "Keep alive called");
                vmwareBackupProvider.GetServerTime();
                System.Threading.Thread.Sleep(2000);
            
                var operationResult = guestOperationDetails.Result;

                if (operationResult == OperationResult.Success || operationResult == OperationResult.ShadowCopyErrors)
                {
                    if (guestHelperProvider != null)
                    {
                        guestHelperProvider.KeepAlive();
                        Log(currentMethod, "Guest is responsive = " + guestHelperProvider.IsHelperResponsive());
                    }
                }
            }
            catch(Exception ex)
            {
                Log(currentMethod, "Keep alive failed", ex);
            }
        }
    }
}
