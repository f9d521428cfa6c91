/*
 * Restores a Hyper-V virtual machine's backed-up files into an instant-boot session, then attaches
 * the restored disks to the live instant-boot disks and merges them.
 * PlatformSpecificPreRestoreOperations runs first: it checks version compatibility, settles the
 * restore paths, creates the shared restore helper and the VSS restore provider, and checks free
 * space. MainRestoreOperations then maps each backup file to a destination and runs the dedup
 * restore. It calls PostRestoreOperations, then attaches and merges each session disk while
 * polling merge progress. On any failure it deletes the new VM and the restored files. Hosts
 * recorded as Windows Server 2016 take a separate path-mapping and import route from the
 * VSS/GUID-substitution route used for other hosts.
 */
using Lannoto.Base.Errors;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Common.Castle;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Providers.Controllers.Common.Operations;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.HyperV.Utilities;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using D2D = Lannoto.Contracts.Data.DataTransfer.Dedup;
using RestoreContext = Lannoto.Providers.Deduplication.Stores.Contexts.RestoreContext;

namespace Lannoto.Providers.Controllers.CdpLocalControllers
{
    /// <summary>
    /// Instant-boot restore controller for Hyper-V; the fields below carry state from path mapping
    /// through data restore to post-restore import, so one instance serves a single restore run.
    /// </summary>
    public class CdpHyperVInstantBootController : CdpBaseInstantBootController
    {
        private const bool skipCorruption = true;
        /// <summary>
        /// Set only for non-2016 hosts by GetAutorecoverSnapshotDefaultGuid and then passed to
        /// GetDestFile; stays null on 2016 hosts.
        /// </summary>
        private string defaultGuid;
        /// <summary>
        /// Out value from the same metadata call, consumed later by PostRestoreMethods.
        /// </summary>
        private string vssMetadata;
        /// <summary>
        /// Upper-case GUID made once per controller; the same value goes to the VSS provider, to
        /// destination path mapping and to post-restore, and is recorded as the restored VM id on
        /// non-2016 hosts.
        /// </summary>
        private readonly string newGuid;
        /// <summary>
        /// One instance is passed to GetDestFile, AttachRestoreStream and PostRestoreMethods, so
        /// all three steps see the same substitution table.
        /// </summary>
        private readonly SortedList<string, string> substitutions;
        /// <summary>
        /// Handed to RestoreVm and later walked either to delete files after a failure or to log
        /// them after success.
        /// </summary>
        private readonly List<string> restoredFileList;
        /// <summary>
        /// Shared between GetDestFile2016 and PostRestoreOperations2016 on the 2016 path.
        /// </summary>
        private readonly SortedList<string, string> restoreMappings2016;
        /// <summary>
        /// Null until PlatformSpecificPreRestoreOperations runs, so that method must come before
        /// MainRestoreOperations and PostRestoreOperations.
        /// </summary>
        private HyperVSharedRestoreOperations sharedRestoreOperations;
        private IVssRestoreProvider vssRestoreProvider;
        /// <summary>
        /// Guard that makes PostRestoreOperations run its work once per controller.
        /// </summary>
        private bool postRestoreDone;

        public CdpHyperVInstantBootController(
            global::Lannoto.Vmb.SharedContracts.Data.Jobs.Job job, 
            global::Lannoto.Contracts.Interfaces.IProviderFactory providerFactory, 
            global::Lannoto.Contracts.Interfaces.InstantBoot.IInstantBootSessionProvider instantBootSessionProvider, 
            global::Lannoto.Contracts.Interfaces.Logging.ILogProvider logProvider)
            : base(job, providerFactory, instantBootSessionProvider, logProvider)
        {
            newGuid = Guid.NewGuid().ToString().ToUpper();
            substitutions = new SortedList<string, string>();
            restoredFileList = new List<string>();
            restoreMappings2016 = new SortedList<string, string>();
        }

        protected override void PlatformSpecificPreRestoreOperations()
        {
            // Starts as Unknown so the compatibility check below still runs when the OS lookup
            // throws.
            var hostOperatingSystem = global::Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.Unknown;
            try
            {
                hostOperatingSystem = ProviderFactory.AgentEnvironmentProvider.GetOperatingSystem();
            }
            catch (Exception ex)
            {
                Tracer.Warn("Cannot get OS details - HostOperatingSystem in backup history will be empty", ex, this, "PlatformSpecificPreRestoreOperations");
            }
            RestoreProvider.CheckVersionCompatibility(hostOperatingSystem, base.BackupHistoryEntry);
            sharedRestoreOperations = new HyperVSharedRestoreOperations(Job.VirtualMachineSystemId, ProviderFactory.HyperVConfigParser, 
                ProviderFactory.VhdUtilities, ProviderFactory.ProfileFolderProvider, base.Logger);
            // Compared before MainRestorePath is rewritten, so a VHD path equal to the main path
            // (ignoring case) follows the checked main path instead of being checked on its own.
            bool vhdPathIsMainPath = base.InstantBootParams.MainRestorePath.Equals(base.InstantBootParams.VhdRestorePath, StringComparison.OrdinalIgnoreCase);
            base.InstantBootParams.MainRestorePath = RestoreProvider.CheckRestoreLocation(base.InstantBootParams.MainRestorePath, base.InstantBootParams.NewRestoreVmName);
            base.InstantBootParams.VhdRestorePath = (vhdPathIsMainPath ? base.InstantBootParams.MainRestorePath : RestoreProvider.CheckRestoreLocation(base.InstantBootParams.VhdRestorePath, base.InstantBootParams.NewRestoreVmName));
            // Original source paths of every file, used to reject restore locations nested inside
            // the original locations.
            List<string> destinationFilePaths = RestoreFileList.Select((BackupFile backupFile) => backupFile.SourceFilePath).ToList();
            RestoreProvider.CheckForRestoreLocationChildOfOriginalLocation(destinationFilePaths, base.InstantBootParams.MainRestorePath, base.InstantBootParams.VhdRestorePath);
            string vssLogPath = ProviderFactory.GetVssLogPath("RESTORE");
            Tracer.Info("Vss log file to use = " + vssLogPath, this, "PlatformSpecificPreRestoreOperations");
            vssRestoreProvider = ProviderFactory.GetVssRestoreProviderInstance(newGuid, base.InstantBootParams.MainRestorePath, vssLogPath, base.Logger);
            // The free-space check is skipped when the job sets FreeSpaceOverride or the override
            // marker file exists under the profile override folder.
            if (!base.InstantBootParams.FreeSpaceOverride && !FileOp.Exists(Paths.Combine(ProviderFactory.ProfileFolderProvider.OverrideFolderParent, global::Lannoto.Resources.Strings.FileAndFolderNames.OverrideFreeSpaceFile)))
            {
                // Sums OriginalSize of non-excluded files only; for example, files of 10,000 and
                // 500 bytes plus an excluded 2,000-byte file give 10,500.
                long totalFreeSpaceRequired = 0L;
                foreach (BackupFile item in RestoreFileList.Where((BackupFile file) => !file.Excluded))
                {
                    totalFreeSpaceRequired += item.OriginalSize;
                }
                RestoreProvider.CheckFreeSpace(ProviderFactory.DriveProvider, vssRestoreProvider, base.InstantBootParams.MainRestorePath, base.InstantBootParams.VhdRestorePath, totalFreeSpaceRequired);
            }
        }

        protected override void MainRestoreOperations()
        {
            Exception ex = null;
            string name = MethodBase.GetCurrentMethod().Name;
            Tracer.Info("Main restore operations...", this, "MainRestoreOperations");
            // On hosts other than Windows Server 2016 the default GUID and VSS metadata are read
            // first, and any reported exception aborts the restore wrapped in an error code.
            if (base.BackupHistoryEntry.HostOperatingSystem != global::Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsServer2016 && base.BackupHistoryEntry.HostOperatingSystem != global::Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsServer2016)
            {
                defaultGuid = ProviderFactory.VssMetadataProvider.GetAutorecoverSnapshotDefaultGuid(base.BackupHistoryEntry.GuestOsRestoreExtraInfo, Job.VirtualMachineSystemId, base.InstantBootParams.MainRestorePath, out vssMetadata, out ex);
                if (ex != null)
                {
                    throw new Exception("ALTERR_HYPERVRESTORECONTROLLER_001", ex);
                }
            }
            CheckControllerAbort();
            bool restoreSucceeded = false;
            try
            {
                Tracer.Info("Instantiating instant boot provider of Session ID: " + base.InstantBootParams.InstantBootSessionId, this, "MainRestoreOperations");
                // The session's disk names are read before the restore; they are later used as
                // keys into destinationFiles to find each restored copy.
                string[] vmRestoreDisks = base.InstantBootSessionProvider.GetSessionDetails(base.InstantBootParams.InstantBootSessionId).VmRestoreDisks;
                Tracer.Info("Starting to process file list...", this, "MainRestoreOperations");
                ProgressObject.CurrentSubOperationCode = "RESTORING_DATA";
                ProgressObject.Total = 0L;
                SetProgressObject(ProgressObject);
                // Config files come first and the remaining files follow, each group keeping its
                // relative order; RestoreFileList is replaced so every later loop sees this order.
                List<BackupFile> source = RestoreFileList.Where((BackupFile backupFile) => SourceFileTypes.IsConfigFile(backupFile.SourceFilePath)).ToList();
                source.AddRange(RestoreFileList.Where((BackupFile backupFile) => !SourceFileTypes.IsConfigFile(backupFile.SourceFilePath)));
                RestoreFileList = source;
                // SpecifyKind only relabels the value as UTC; it does not shift the time.
                base.InstantBootParams.VersionTime = DateTime.SpecifyKind(base.InstantBootParams.VersionTime, DateTimeKind.Utc);
                D2D.Operations.RestoreDescriptor restoreDescriptor = new D2D.Operations.RestoreDescriptor(base.InstantBootParams.VersionTime, Job.CustomerId, Job.ClusterId, Job.VirtualMachineSystemId, TemporaryFolderProvider.FolderPath, EncKey.ToDedup(), base.Logger);
                List<Lannoto.Providers.Deduplication.Contracts.TargetDescriptor> targetDescriptors = new List<Lannoto.Providers.Deduplication.Contracts.TargetDescriptor>();
                ProgressObject.Current = 0L;
                ProgressObject.Total = 0L;
                ProgressObject.ShowMarquee = true;
                SetProgressObject(ProgressObject);
                bool hyperV2016RestoreTarget = base.BackupHistoryEntry.HostOperatingSystem == global::Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsServer2016 || base.BackupHistoryEntry.HostOperatingSystem == global::Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsServer2016;
                if (hyperV2016RestoreTarget)
                {
                    // A 2016 restore must contain between one and three VM files; a count of 0 or
                    // 4 throws with the count appended after the "|^|" separator.
                    int vmFileCount = RestoreFileList.Count((BackupFile x) => SourceFileTypes.IsHyperV2016OrLaterVmFile(x.PlatformFilePath));
                    if (vmFileCount < 1 || vmFileCount > 3)
                    {
                        throw new Exception(string.Format("{0}|^|{1}", "ALTERR_HYPERVRESTORECONTROLLER_004", vmFileCount));
                    }
                }
                Dictionary<string, string> destinationFiles = new Dictionary<string, string>();
                foreach (BackupFile restoreFile in RestoreFileList)
                {
                    CheckControllerAbort();
                    // 2016 hosts map through restoreMappings2016 using the platform path; other
                    // hosts map through the substitution table with newGuid and defaultGuid.
                    string destFile = (hyperV2016RestoreTarget ? sharedRestoreOperations.GetDestFile2016(base.InstantBootParams, restoreMappings2016, restoreFile.SourceFilePath, restoreFile.PlatformFilePath) : sharedRestoreOperations.GetDestFile(base.InstantBootParams, substitutions, restoreFile.SourceFilePath, restoreFile.SourceFilePath, newGuid, defaultGuid));
                    // On 2016 hosts, disk files are keyed by SourceFilePath and get a stream
                    // factory; all other files are keyed by PlatformFilePath. A repeated key makes
                    // Dictionary.Add throw.
                    if (hyperV2016RestoreTarget && SourceFileTypes.IsFileHyperVDisk(restoreFile.SourceFilePath))
                    {
                        int sectorSize = restoreFile.VHDSectorSize;
                        // The factory is called later by the restore with the destination path and
                        // builds a 2016 disk stream from this file's size, block size and sector
                        // size.
                        targetDescriptors.Add(new Lannoto.Providers.Deduplication.Contracts.TargetDescriptor(restoreFile.SourceFilePath, destFile, restoreFile.FinalSize, (string path) => SharedRestoreOperations2016.Get2016Stream(path, restoreFile.FinalSize, restoreFile.VHDBlockSize, sectorSize, base.Logger, "")));
                        destinationFiles.Add(restoreFile.SourceFilePath, destFile);
                    }
                    else
                    {
                        targetDescriptors.Add(new Lannoto.Providers.Deduplication.Contracts.TargetDescriptor(restoreFile.PlatformFilePath, destFile, restoreFile.FinalSize));
                        destinationFiles.Add(restoreFile.PlatformFilePath, destFile);
                    }
                }
                // Destination paths are taken before the restore but stored in the retrospective
                // only after every merge succeeds.
                List<string> restoreDestinationFiles = targetDescriptors.Select((Lannoto.Providers.Deduplication.Contracts.TargetDescriptor x) => x.DestinationPath).ToList();
                PrimaryRestore primaryRestore = new PrimaryRestore();
                primaryRestore.Progress = base.ProgressObject;
                primaryRestore.ProgressEvent += OnProgressEvent;
                ProgressObject.AllowAbort = true;
                SetProgressObject(ProgressObject);
                // Corrupted blocks are reported through AddCorruptionWarning up to the configured
                // maximum.
                RestoreContext restoreContext = new RestoreContext(RestoreControllerOptions.MaximumCorruptedBlocks, AddCorruptionWarning);
                ControlEvents controlEvents = null;
                try
                {
                    // An entity session is opened first, then a store restore session inside it;
                    // both are disposed as soon as RestoreVm returns or throws.
                    using (Inception.StartEntitySession(EntitySessionOperationDescriptor, cancellationTokenSource.Token))
                    {
                        using (IComponentWrapper<global::Lannoto.Store.Contracts.IStoreRestoreSession> wrapper = Inception.CreateStoreRestoreSession(RestoreOperationDescriptor))
                        {
                            controlEvents = new ControlEvents(this, base.Logger);
                            controlEvents.StateChange += DataTransferProgressEvent;
                            primaryRestore.RestoreVm(ConcurrencyOptionsResolver.Resolve(global::Lannoto.Store.Contracts.SessionType.Restore, base.BackupLocation), TubeControllerOptions, restoreDescriptor, targetDescriptors.ToArray(), restoredFileList, controlEvents, wrapper.Component, base.BackupLocation, base.InstantBootParams.SandboxRestore, false, restoreContext, restoreSessionStarted: false);
                        }
                    }
                }
                finally
                {
                    // controlEvents stays null if opening a session threw before it was assigned;
                    // otherwise its handler is removed and it is disposed even when RestoreVm
                    // fails.
                    if (controlEvents != null)
                    {
                        controlEvents.StateChange -= DataTransferProgressEvent;
                        controlEvents.Dispose();
                    }
                }
                ProgressObject.AllowAbort = false;
                ProgressObject.ShowMarquee = true;
                SetProgressObject(ProgressObject);
                // Post-restore (VM import or VSS steps) runs after the data is on disk and before
                // the disks are attached; the guard inside stops a second run.
                PostRestoreOperations();
                Tracer.Info("All disk files have been restored. Will now open them and bind them to the live instant boot disks", this, "MainRestoreOperations");
                // Each session disk is bound to its restored file looked up by disk name; a
                // session disk with no matching restored file throws KeyNotFoundException.
                for (int i = 0; i < vmRestoreDisks.Length; i++)
                {
                    Tracer.Info("Attaching file: {0}", vmRestoreDisks[i], this, "MainRestoreOperations");
                    base.InstantBootSessionProvider.AttachRestoreStream(base.InstantBootParams.InstantBootSessionId, null, null, destinationFiles[vmRestoreDisks[i]], RestoreFileList, destinationFiles, substitutions);
                }
                Tracer.Info("Starting merge", this, "MainRestoreOperations");
                ProgressObject.CurrentSubOperationCode = "MERGING";
                ProgressObject.ShowMarquee = false;
                ProgressObject.Total = 0L;
                // Total is fixed at 1,000,000 so the merge fraction scales directly: a
                // MergeProgress of 0.25 gives Current 250,000.
                ProgressObject.FileTotal = vmRestoreDisks.Length;
                ProgressObject.Total = 1000000L;
                ProgressObject.FileCurrent = 0;
                ProgressObject.AllowAbort = true;
                ProgressObject.ShowingCurrentInBytes = false;
                foreach (string vmRestoreDisk in vmRestoreDisks)
                {
                    ProgressObject.FileCurrent++;
                    Tracer.Info($"Merging file {ProgressObject.FileCurrent} of {ProgressObject.FileTotal}", this, "MainRestoreOperations");
                    ProgressObject.Current = 0L;
                    SetProgressObject(ProgressObject);
                    DifferencingStream differencingStream;
                    try
                    {
                        // A stream that is not a DifferencingStream becomes null through the cast,
                        // and is reported with the same error code as a failed merge start.
                        differencingStream = (base.InstantBootSessionProvider.MergeVm(base.InstantBootParams.InstantBootSessionId, null, destinationFiles[vmRestoreDisk], vmRestoreDisk) as DifferencingStream);
                    }
                    catch (Exception ex2)
                    {
                        Tracer.Error("An error occurred while starting the merge", ex2, this, "MainRestoreOperations");
                        throw new Exception("ALTERR_INSTANTBOOT_HYPERV_014");
                    }
                    if (differencingStream == null)
                    {
                        Tracer.Error("Stream was null", this, "MainRestoreOperations");
                        throw new Exception("ALTERR_INSTANTBOOT_HYPERV_014");
                    }
                    Tracer.Info("Merge successfully started. Monitoring progress", this, "MainRestoreOperations");
                    MergeProcessState mergeState;
                    // The merge state is polled once a second, and abort is checked before every
                    // poll. An abort throws OperationCanceledException, which leaves restoreSucceeded false so
                    // the cleanup below runs.
                    do
                    {
                        if (AbortPending)
                        {
                            Tracer.Warn("Abort detected", this, "MainRestoreOperations");
                            ProgressObject.CurrentSubOperationCode = "ABORTING";
                            ProgressObject.ShowMarquee = true;
                            ProgressObject.AllowAbort = false;
                            SetProgressObject(ProgressObject);
                            throw new OperationCanceledException();
                        }
                        // The state is read before the one-second sleep, so the loop also waits a
                        // second after the final state is seen.
                        mergeState = differencingStream.MergeState;
                        ProgressObject.Current = (long)(differencingStream.MergeProgress() * 1000000.0);
                        SetProgressObject(ProgressObject);
                        Thread.Sleep(1000);
                    }
                    while (mergeState == MergeProcessState.CopyingParent || mergeState == MergeProcessState.MergingChanges);
                    // Error carries the stream's merge exception; any other state that is neither
                    // Error nor Finished gets a separate error code.
                    if (mergeState == MergeProcessState.Error)
                    {
                        Tracer.Error("An error has occurred while the merge was in progress", differencingStream.MergeException, this, "MainRestoreOperations");
                        throw new Exception("ALTERR_INSTANTBOOT_HYPERV_015", differencingStream.MergeException);
                    }
                    if (mergeState != MergeProcessState.Finished)
                    {
                        throw new Exception("ALTERR_INSTANTBOOT_HYPERV_016");
                    }
                    Tracer.Info("Virtual disk was merged successfully", this, "MainRestoreOperations");
                }
                ((InstantBootRetrospective)base.Job.OperationRetrospective).RestoreDestinationFiles = restoreDestinationFiles;
                // Set only after every disk has merged, so any exception or abort above leaves it
                // false.
                restoreSucceeded = true;
            }
            finally
            {
                // Runs even on failure, so the cleanup below can find a non-2016 VM by newGuid; on
                // 2016 hosts the id is set only if PostRestoreOperations2016 finished.
                if (base.BackupHistoryEntry.HostOperatingSystem != global::Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsServer2016 && base.BackupHistoryEntry.HostOperatingSystem != global::Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsServer2016)
                {
                    ((InstantBootRetrospective)base.Job.OperationRetrospective).RestoredVirtualMachineSystemId = newGuid;
                }
                // On failure the restored VM is deleted when it exists, looked up by the new name
                // and recorded id; an error here is only logged so that file deletion still runs.
                if (!restoreSucceeded)
                {
                    try
                    {
                        IHostEnvironmentProvider hyperVLocalHostEnvironmentProvider = ProviderFactory.GetHyperVLocalHostEnvironmentProvider();
                        VirtualMachine virtualMachine = new VirtualMachine
                        {
                            VirtualMachineName = base.InstantBootParams.NewRestoreVmName,
                            VirtualMachineSystemId = ((InstantBootRetrospective)base.Job.OperationRetrospective).RestoredVirtualMachineSystemId
                        };
                        if (hyperVLocalHostEnvironmentProvider.VirtualMachineExists(base.InstantBootParams.RestoreToHost, virtualMachine))
                        {
                            Tracer.Info("Deleting VM", this, "MainRestoreOperations");
                            hyperVLocalHostEnvironmentProvider.DeleteVirtualMachine(base.InstantBootParams.RestoreToHost, virtualMachine);
                            Tracer.Info("VM Deleted", this, "MainRestoreOperations");
                        }
                    }
                    catch (Exception ex3)
                    {
                        Tracer.Warn("Exception while deleting VM", ex3, this, "MainRestoreOperations");
                    }
                    Tracer.Info("Restore Failure, deleting Files", this, "MainRestoreOperations");
                    // Each restored file is deleted separately; a failure is logged and the loop
                    // moves on to the next file.
                    foreach (string restoredFile in restoredFileList)
                    {
                        Tracer.Info("Deleting: " + restoredFile, this, "MainRestoreOperations");
                        try
                        {
                            FileOp.SafeDelete(restoredFile);
                        }
                        catch (Exception ex4)
                        {
                            Tracer.Warn("Exception when deleting file", ex4, this, "MainRestoreOperations");
                        }
                    }
                }
                else
                {
                    Tracer.Info("RestoreDirectory Success", this, "MainRestoreOperations");
                    foreach (string restoredFile in restoredFileList)
                    {
                        Tracer.Info("Copied File: " + restoredFile, this, "MainRestoreOperations");
                    }
                }
            }
        }

        private void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            // Forwards dedup restore progress straight to the job progress object.
            SetProgressObject(args.Progress);
        }

        protected override void PostRestoreOperations()
        {
            if (postRestoreDone)
            {
                return;
            }
            // The flag is set before any work, so a throw further down still blocks a rerun.
            postRestoreDone = true;
            base.PostRestoreOperations();
            Tracer.Info("Post restore operations...", this, "PostRestoreOperations");
            // 2016 hosts import the VM through the 2016 mappings, record its new id and return
            // without the VSS steps; the first out value is discarded.
            if (base.BackupHistoryEntry.HostOperatingSystem == global::Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsServer2016 || base.BackupHistoryEntry.HostOperatingSystem == global::Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.WindowsServer2016)
            {
                sharedRestoreOperations.PostRestoreOperations2016(ProviderFactory.GetHyperVRestoreImportProvider(base.Logger), restoreMappings2016, base.InstantBootParams, out var _, out var vmId2016);
                ((InstantBootRetrospective)base.Job.OperationRetrospective).RestoredVirtualMachineSystemId = vmId2016;
                return;
            }
            // Non-2016 hosts finish with the VSS and GUID-substitution steps, which report
            // failures through out exceptions instead of throwing.
            sharedRestoreOperations.PostRestoreMethods(newGuid, vssMetadata, base.InstantBootParams, restoredFileList, substitutions, vssRestoreProvider, out var vssRestoreException, out var authoritativeRestoreException);
            if (vssRestoreException != null)
            {
                // A VSS restore failure is added as an error message.
                AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now, vssRestoreException, Job.ID, global::Lannoto.Contracts.Data.Messages.ErrorMessageOperationType.RestoreError, global::Lannoto.Contracts.Data.Messages.ErrorMessageSeverity.Error));
            }
            if (authoritativeRestoreException != null)
            {
                // An authoritative-restore failure is built as an error, lowered to a warning and
                // sets the warning icon.
                global::Lannoto.Contracts.Data.Messages.ErrorMessage errorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, authoritativeRestoreException, Job.ID, global::Lannoto.Contracts.Data.Messages.ErrorMessageOperationType.RestoreError, global::Lannoto.Contracts.Data.Messages.ErrorMessageSeverity.Error);
                errorMessage.Severity = global::Lannoto.Contracts.Data.Messages.ErrorMessageSeverity.Warning;
                WarningIcon = true;
                AddErrorMessage(errorMessage);
            }
        }
    }
}
