/*
 * Runs a Hyper-V virtual machine backup into a deduplicated repository realm, deciding for each
 * modified disk file whether changed-block tracking ranges can replace a full read.
 * MainBackupOperations sets the order: HandleCbtLogic stamps each file's CbtStatus and fills
 * CbtChangeLists and CbtChangeSizes. SaveConfigFiles copies the VM configuration files into the
 * temporary folder, rewrites and uploads them, then GetSourceDescriptors turns the remaining files
 * into descriptors and PrimaryBackup.BackupVm streams them through the dedup service. Per-file
 * statuses, change lists and the tempConfigFiles list are shared state that later steps look up by
 * source path, so the steps must run in that order. After a job that ends as Done,
 * PlatformSpecificFollowUpOperations asks the changeset provider to delete old changesets.
 */
namespace Lannoto.Providers.ControllersV7.LocalControllers
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    using Lannoto.Base;
    using Lannoto.Base.Errors;
    using Lannoto.Base.IO;
    using Lannoto.Base.Parallel;
    using Lannoto.Base.Streams;
    using Lannoto.Base.Utilities.String;
    using Lannoto.Contracts;
    using Lannoto.Contracts.Data.BackupData;
    using Lannoto.Contracts.Data.CBT;
    using Lannoto.Contracts.Data.DataStructures;
    using Lannoto.Contracts.Data.DataTransfer;
    using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
    using Lannoto.Contracts.Data.Jobs;
    using Lannoto.Contracts.Data.Simulation;
    using Lannoto.Contracts.Data.Simulation.SimInput.Core;
    using Lannoto.Contracts.Data.Simulation.Simulations;
    using Lannoto.Contracts.Interfaces;
    using Lannoto.Contracts.Interfaces.CBT;
    using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Contracts.Interfaces.OffsiteServer;
    using Lannoto.Providers.CommonControllers;
    using Lannoto.Providers.ControllersV7.Helpers;
    using Lannoto.Providers.ControllersV7.Result;
    using Lannoto.Providers.Deduplication.Contracts;
    using Lannoto.Providers.Deduplication.Operations;
    using Lannoto.Providers.Deduplication.Providers;
    using Lannoto.Providers.Deduplication.Utils;
    using Lannoto.Providers.HyperV.Utilities;
    using Lannoto.Resources.Strings.Common;

    /// <summary>
    /// The hyper v controller.
    /// </summary>
    public class HyperVBackupController : BaseBackupController
    {
        // CBT skipped reason data
        private SortedList<string, string> cbtSkippedReason = new SortedList<string, string>();

        // Source Descriptors
        protected SourceDescriptor[] sourceDescriptors;

        // Added for Lannoto Drives - as we have to store the config files locally and cannot rely on the consistency of the shadow copy storage
        protected readonly List<string> tempConfigFiles = new List<string>();

        // VHD GetParentPaths utility
        private VhdUtilities vhdUtilitiesProvider = new VhdUtilities();

        /// <summary>
        /// Initializes a new instance of the <see cref="HyperVBackupController"/> class.
        /// </summary>
        /// <param name="job">The HyperVJob.</param>
        /// <param name="providerFactory">The provider factory to use.</param>
        /// <param name="logProvider">The log provider to use.</param>
        /// <param name="remote">If true the controller has been invoked remotely.</param>
        /// <param name="remoteInvokerAddress">If is the non-empty string and therefore the controller has been invoked remotely the argument should be set to the IP of the Server Agent that invoked the operation otherwise.</param>
        public HyperVBackupController(
            Job job,
            IProviderFactory providerFactory,
            ILogProvider logProvider,
            bool remote,
            string remoteInvokerAddress = "")
            : base(job, providerFactory, logProvider, remote, remoteInvokerAddress)
        {
        }

        /// <summary>
        /// Reads the VM's last powered-on time from its Hyper-V configuration XML so HandleCbtLogic
        /// can pass it to ValidateCbtForDrive, or returns DateTime.MinValue when it cannot.
        /// </summary>
        private DateTime GetVmLastPoweredOn(string vmId)
        {
            var methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            try
            {
                if (string.IsNullOrEmpty(vmId))
                {
                    throw new ArgumentNullException(nameof(vmId));
                }

                this.Log(methodName, "Getting file list from XML files", null);
                // Falls back to a fixed ProgramData path when the environment variable is not set;
                // the path is then extended with the Hyper-V folder name and vmId plus .xml, so
                // for vmId abc the file read ends in abc.xml.
                var localAppData = Environment.GetEnvironmentVariable("PROGRAMDATA");
                localAppData = localAppData ?? @"C:\\ProgramData\\";

                localAppData = Paths.Combine(localAppData, Lannoto.Resources.Strings.FileAndFolderNames.MicrosoftHyperVFolder);
                localAppData = Paths.Combine(localAppData, vmId + ".xml");
                this.Log(methodName, "Calculated config file path as: " + localAppData, null);
                // GetHyperVConfig parses that XML; a result of DateTime.MinValue means the value
                // was missing or could not be parsed, and it is turned into an exception so the
                // single catch below handles every failure alike.
                var lastPoweredOn = this.ProviderFactory.GetHyperVConfig(localAppData, this.Logger).LastPoweredOnDateTime;
                if (lastPoweredOn == DateTime.MinValue)
                {
                    throw new Exception("LastPoweredOnDateTime is null or minvalue/unable to parse");
                }

                this.Log(methodName, "vmId: " + vmId + " LastPoweredOnDateTime: " + lastPoweredOn, null);
                return lastPoweredOn;
            }
            catch (Exception ex)
            {
                // Every failure, including an empty vmId, is logged and returned as
                // DateTime.MinValue rather than thrown, so HandleCbtLogic passes MinValue on to
                // ValidateCbtForDrive instead of stopping.
                this.Log(methodName, "Cannot get VM last powered on time", ex);
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Receives the error code that HandleCbtLogic attaches to a CBT fallback, and returns
        /// straight away once AddedCbtWarning is set.
        /// </summary>
        private void AddCbtWarning(string exceptionText)
        {
            if (this.AddedCbtWarning)
            {
                return;
            }

            if (this.VirtualMachine.BackupSettings.CbtEnabled)
            {
                var cbtHidden = CbtStealthMode.Enabled;
            }
        }

        /// <summary>
        /// Builds a list ordered by start offset from the (start, length) pairs and sums the
        /// lengths into totalChangedSize; for (0, 4096) and (65536, 8192) it returns two entries
        /// and a total of 12288. The ranges are enumerated here, so errors raised while the
        /// provider yields them surface inside this loop. A repeated start offset makes
        /// SortedList.Add throw, which is rethrown below.
        /// </summary>
        private SortedList<long, long> ConvertRangesToSortedList(IEnumerable<LannotoTuple<long, long>> ranges, out long totalChangedSize)
        {
            totalChangedSize = 0;
            try
            {
                var sortedList = new SortedList<long, long>();
                foreach (var changeTuple in ranges)
                {
                    sortedList.Add(changeTuple.Item1, changeTuple.Item2);
                    totalChangedSize += changeTuple.Item2;
                }

                return sortedList;
            }
            catch (Exception ex)
            {
                // An exception whose message is exactly CBT_FAULTED becomes a null result with a
                // zero total; any other exception resets the total and propagates to the catch
                // around this call in HandleCbtLogic.
                totalChangedSize = 0;
                if (ex.Message == "CBT_FAULTED")
                {
                    return null;
                }

                throw;
            }
        }

        /// <summary>
        /// Sets CbtStatus, and where a changeset exists a new ChangeId, on every modified,
        /// non-excluded file. For files whose previous change id still validates, it stores the
        /// change ranges and changed byte total under the source path. A single failed validation
        /// ends the loop and reclassifies every file through SkipCbtForAllBackupFiles.
        /// </summary>
        protected virtual void HandleCbtLogic()
        {
            // Starts as NoCbtDataFile and is only overwritten by ValidateCbtForDrive; it becomes
            // the reason recorded when validation fails.
            var validationStatus = ValidationStatus.NoCbtDataFile;
            var methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;

            ICbtChangesetProvider cbtChangesetProvider;
            ICbtCoreProvider cbtCoreProvider;

            try
            {
                // A non-empty TempFolderOverride moves the tracking folder under the override with
                // the same folder name; PlatformSpecificFollowUpOperations repeats this logic, so
                // both methods use the same folder.
                var profileFolder = this.ProviderFactory.ProfileFolderProvider.CbtTrackingFolder;
                if (!string.IsNullOrEmpty(this.ProviderFactory.ProfileFolderProvider.TempFolderOverride))
                {
                    profileFolder = Paths.Combine(
                        this.ProviderFactory.ProfileFolderProvider.TempFolderOverride,
                        Lannoto.Resources.Strings.FileAndFolderNames.CbtTrackingFolder);
                    this.Log(methodName, $"Override CBT Tracking Path path set to {profileFolder}", null);
                }

                this.Log(methodName, "Getting CBT providers...", null);
                this.ProviderFactory.GetCbtProviders(profileFolder, out cbtCoreProvider, out cbtChangesetProvider);
                this.Log(methodName, "Done.", null);
            }
            catch (Exception ex)
            {
                // A load failure is logged, not thrown; both providers become null, and each file
                // then takes the provider-not-loaded branch below whenever CBT or stealth mode is
                // on.
                this.Log(methodName, "GetCbtProviders", ex);
                cbtChangesetProvider = null;
                cbtCoreProvider = null;
            }

            // When providers failed to load, they stay null. The null check also applies in
            // stealth mode, because the else branch dereferences the changeset provider then.
            var backupFiles = this.NewBackupHistoryEntry.Files.Where(file => file.Modified && !file.Excluded);
            foreach (var backupFile in backupFiles)
            {
                this.Log(methodName, "Processing: " + backupFile.SourceFilePath, null);

                if ((this.VirtualMachine.BackupSettings.CbtEnabled || CbtStealthMode.Enabled) &&
                    (cbtCoreProvider == null || cbtChangesetProvider == null))
                {
                    // this has to be set somewhere. setting it here seems correct.
                    backupFile.CbtStatus = BackupCbtStatus.CBTProviderNotLoaded;

                    // this result isn't visible to the user so we do not call base.AddErrorMessage(). We just save the status down to see if the code coverage goes through this section.
                    this.SavedCbtStatusForBackupResult = BackupCbtStatus.CBTProviderNotLoaded;

                    this.Log(methodName, "One or more CBT providers is null.", null);

                    this.AddCbtWarning("ALTERR_HYPERVCBT_001");
                    // continue skips the rest of the loop body, so such a file gets no new
                    // ChangeId and no change ranges.
                    continue;
                }

                // This faulted check runs only when the user enabled CBT; with stealth mode alone,
                // a faulted provider is not caught here and the file goes on to the branches
                // below.
                if (this.VirtualMachine.BackupSettings.CbtEnabled &&
                    (cbtCoreProvider.FaultedState || cbtChangesetProvider.FaultedState))
                {
                    // this has to be set somewhere. setting it here seems correct.
                    backupFile.CbtStatus = BackupCbtStatus.CBTProviderFaulted;

                    // this result isn't visible to the user so we do not call base.AddErrorMessage(). We just save the status down to see if the code coverage goes through this section.
                    this.SavedCbtStatusForBackupResult = BackupCbtStatus.CBTProviderFaulted;

                    this.Log(methodName, "One or more CBT providers is in a faulted state.", null);

                    this.AddCbtWarning("ALTERR_HYPERVCBT_001");
                    continue;
                }

                // We need to skip CBT and store the reason
                if (!this.VirtualMachine.BackupSettings.CbtEnabled && !CbtStealthMode.Enabled)
                {
                    // this result isn't visible to the user so we do not call base.AddErrorMessage(). We just save the status down to see if the code coverage goes through this section.
                    this.SavedCbtStatusForBackupResult = BackupCbtStatus.CBTDisabled;

                    backupFile.CbtStatus = BackupCbtStatus.CBTDisabled;

                    this.Log(methodName, "CBT is disabled by user", null);
                }
                else if (!SourceFileTypes.IsFileChangeBlockTrackable(backupFile.SourceFilePath))
                {
                    backupFile.CbtStatus = BackupCbtStatus.FileIsNonTrackable;
                    this.Log(methodName, "CBT is not supported - file is non-trackable", null);
                }
                else
                {
                    // if a changeset is available, set updated changeid and unprotect it
                    var backupFileCbt = this.BackupParameters.CbtChangesets.Any(changeset => changeset.Key.Equals(backupFile.SourceFilePath, StringComparison.OrdinalIgnoreCase));
                    this.Log(methodName, "Changeset available: " + backupFileCbt, null);
                    this.Log(methodName, "Stealth mode: " + CbtStealthMode.Enabled, null);

                    // The changeset lookup compares paths case-insensitively, and the value of the
                    // first matching entry becomes the file's new ChangeId before the old one is
                    // validated.
                    if (backupFileCbt)
                    {
                        // Get new ChangeId for this backup
                        backupFile.ChangeId = this.BackupParameters.CbtChangesets.First(f => f.Key.Equals(backupFile.SourceFilePath, StringComparison.OrdinalIgnoreCase)).Value;
                        this.Log(methodName, "Set change id to " + backupFile.ChangeId, null);

                        // With no PreviousChangeId there is nothing to diff against, so the file
                        // is read in full and marked CBTAvailableNoPreviousBackup.
                        if (!string.IsNullOrEmpty(backupFile.PreviousChangeId))
                        {
                            this.Log(methodName, "Checking validity of previous change ID: " + backupFile.PreviousChangeId, null);

                            // ValidateCbtForDrive receives the last powered-on time and the path
                            // of CbtIgnoreUptime.dat under OverrideFolderParent. It decides
                            // whether the previous change id can still be used and reports the
                            // reason through validationStatus when it cannot.
                            var vmLastPoweredOn = this.GetVmLastPoweredOn(this.VirtualMachine.VirtualMachineSystemId);
                            var cbtIgnoreFile = Paths.Combine(this.ProviderFactory.ProfileFolderProvider.OverrideFolderParent, "CbtIgnoreUptime.dat");
                            if (cbtChangesetProvider.ValidateCbtForDrive(
                                    this.VirtualMachine.VirtualMachineSystemId,
                                    backupFile.SourceFilePath,
                                    backupFile.PreviousChangeId,
                                    vmLastPoweredOn,
                                    cbtIgnoreFile,
                                    out validationStatus))
                            {
                                this.Log(methodName, "CBT is available", null);

                                // Only CBTAvailable makes GetSourceDescriptors and
                                // SetTotalFilesProgress use the stored ranges; in stealth mode the
                                // status is CBTAvailableButHidden, so ranges are still computed
                                // and stored but the file is read in full.
                                backupFile.CbtStatus = CbtStealthMode.Enabled ? BackupCbtStatus.CBTAvailableButHidden : BackupCbtStatus.CBTAvailable;

                                try
                                {
                                    long totalSize;
                                    // Ranges are requested from the previous change id over the
                                    // file's OriginalSize, and both results are stored under
                                    // SourceFilePath, which is how GetSourceDescriptors and
                                    // SetTotalFilesProgress find them later.
                                    var changeRanges = this.ConvertRangesToSortedList(
                                        cbtChangesetProvider.GetRanges(
                                            this.Job.VirtualMachineSystemId,
                                            backupFile.SourceFilePath,
                                            backupFile.PreviousChangeId,
                                            backupFile.OriginalSize,
                                            67108864),
                                        out totalSize);

                                    this.CbtChangeLists.Add(backupFile.SourceFilePath, changeRanges);
                                    this.CbtChangeSizes.Add(backupFile.SourceFilePath, totalSize);
                                }
                                catch (Exception exception)
                                {
                                    // A range failure only moves this file to a full read; other
                                    // files keep their own status, and the backup-wide saved
                                    // status changes only if it was still CBTAvailable.
                                    this.AddCbtWarning("ALTERR_HYPERVCBT_002");

                                    // this has to be set somewhere. setting it here seems correct.
                                    backupFile.CbtStatus = BackupCbtStatus.CBTAvailableButChangeRangesGenerateError;

                                    // this result isn't visible to the user so we do not call base.AddErrorMessage(). We just save the status down to see if the code coverage goes through this section.
                                    if (this.SavedCbtStatusForBackupResult == BackupCbtStatus.CBTAvailable)
                                    {
                                        this.SavedCbtStatusForBackupResult = BackupCbtStatus.CBTAvailableButChangeRangesGenerateError;
                                    }

                                    this.Log(methodName, "Exception during cbt GetChangeSetForDrive_YieldPair", exception);
                                }
                            }
                            else
                            {
                                // A failed validation applies to the whole VM: every modified
                                // file, including those already handled in this loop, is
                                // reclassified by SkipCbtForAllBackupFiles and the method returns.
                                // Ranges already stored for earlier files stay in CbtChangeLists
                                // but go unused, because none of them keeps the CBTAvailable
                                // status.
                                this.Log(methodName, "CBT failed validation: " + validationStatus, null);
                                this.Log(methodName, "Skipping CBT for all drives in VM due to reason: " + validationStatus, null);

                                // Status and validation reason are saved together, and only while
                                // no more specific status has replaced CBTAvailable.
                                if (this.SavedCbtStatusForBackupResult == BackupCbtStatus.CBTAvailable)
                                {
                                    this.SavedCbtStatusForBackupResult = BackupCbtStatus.CBTAvailableButFailedValidation;
                                    this.SavedCbtValidationForBackupResult = validationStatus;
                                }

                                this.SkipCbtForAllBackupFiles(this.NewBackupHistoryEntry.Files.Where(file => file.Modified && !file.Excluded), validationStatus, cbtCoreProvider.FaultedState, cbtChangesetProvider.FaultedState);
                                this.AddCbtWarning("ALTERR_HYPERVCBT_002");
                                return;
                            }
                        }
                        else
                        {
                            this.Log(methodName, "CBT: no previous change id", null);
                            backupFile.CbtStatus = BackupCbtStatus.CBTAvailableNoPreviousBackup;

                            // this result isn't visible to the user so we do not call base.AddErrorMessage(). We just save the status down to see if the code coverage goes through this section.
                            if (this.SavedCbtStatusForBackupResult == BackupCbtStatus.CBTAvailable)
                            {
                                this.SavedCbtStatusForBackupResult = BackupCbtStatus.CBTAvailableNoPreviousBackup;
                            }
                        }
                    }
                    else
                    {
                        // Files the driver holds no changeset for get no new ChangeId and are read
                        // in full.
                        this.Log(methodName, "CBT: File does not have a changeset and is not being tracked by driver", null);

                        backupFile.CbtStatus = BackupCbtStatus.FileNotTrackedByDriver;
                    }
                }

                this.Log(methodName, "PreviousChangeId: " + backupFile.PreviousChangeId + " ChangeId: " + backupFile.ChangeId, null);
            }
        }

        /// <summary>
        /// Gives every file in backupFiles a non-CBT status after a VM-wide validation failure,
        /// checking in order for faulted providers, CBT disabled, a non-trackable type and then a
        /// changeset from the driver. Files that have a changeset still take the new ChangeId and
        /// have the validation reason recorded in cbtSkippedReason. Each file is handled in its own
        /// try, so one exception marks only that file CBTProviderNotLoaded.
        /// </summary>
        private void SkipCbtForAllBackupFiles(IEnumerable<BackupFile> backupFiles, ValidationStatus reason, bool isCbtCoreProviderFaulted, bool isCbtChangesetProviderFaulted)
        {
            var methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            foreach (var backupFileToSkip in backupFiles)
            {
                try
                {
                    this.Log(methodName, "Backup file: " + backupFileToSkip.SourceFilePath, null);

                    // lannoto drives start - if the CBT providers have faulted, don't mess around, just track skipping CBT
                    if (isCbtCoreProviderFaulted || isCbtChangesetProviderFaulted)
                    {
                        backupFileToSkip.CbtStatus = BackupCbtStatus.CBTProviderFaulted;
                        this.SavedCbtStatusForBackupResult = BackupCbtStatus.CBTProviderFaulted;
                        this.Log(methodName, "One or more CBT providers is in a faulted state.", null);
                        continue;
                    }

                    // lannoto drives end
                    // We need to skip CBT and store the reason
                    if (!this.VirtualMachine.BackupSettings.CbtEnabled && !CbtStealthMode.Enabled)
                    {
                        backupFileToSkip.CbtStatus = BackupCbtStatus.CBTDisabled;
                        this.SavedCbtStatusForBackupResult = BackupCbtStatus.CBTDisabled;
                        this.Log(methodName, "CBT is disabled by user", null);
                        continue;
                    }

                    if (!SourceFileTypes.IsFileChangeBlockTrackable(backupFileToSkip.SourceFilePath))
                    {
                        backupFileToSkip.CbtStatus = BackupCbtStatus.FileIsNonTrackable;
                        this.Log(methodName, "CBT is not supported - file is non-trackable", null);
                        continue;
                    }

                    // if a changeset is available, set updated changeid and unprotect it
                    var backupFileCbt = this.BackupParameters.CbtChangesets.Any(changeset => changeset.Key.Equals(backupFileToSkip.SourceFilePath, StringComparison.OrdinalIgnoreCase));
                    this.Log(methodName, "Changeset available: " + backupFileCbt, null);

                    if (backupFileCbt)
                    {
                        // cbtSkippedReason is a SortedList keyed by path, so adding the same path
                        // twice throws, and the catch below then marks that file
                        // CBTProviderNotLoaded.
                        this.cbtSkippedReason.Add(backupFileToSkip.SourceFilePath, reason.ToString());
                        backupFileToSkip.CbtStatus = BackupCbtStatus.CBTAvailableButFailedValidation;

                        // Get new ChangeId for this backup
                        backupFileToSkip.ChangeId = this.BackupParameters.CbtChangesets.First(f => f.Key.Equals(backupFileToSkip.SourceFilePath, StringComparison.OrdinalIgnoreCase)).Value;
                        this.Log(methodName, $"Setting cbtstatus to {backupFileToSkip.CbtStatus} and changeId to {backupFileToSkip.ChangeId}", null);
                    }
                    else
                    {
                        this.Log(methodName, "File does not have a changeset and is not being tracked by driver", null);

                        backupFileToSkip.CbtStatus = BackupCbtStatus.FileNotTrackedByDriver;
                    }
                }
                catch (Exception exception)
                {
                    backupFileToSkip.CbtStatus = BackupCbtStatus.CBTProviderNotLoaded;

                    // this has to be set somewhere. setting it here seems correct.
                    this.SavedCbtStatusForBackupResult = BackupCbtStatus.CBTProviderNotLoaded;

                    this.Log(methodName, "Exception during SkipCbtForAllBackupFiles", exception);
                }
            }
        }

        /// <summary>
        /// Yields one SourceDescriptor for each modified, non-excluded file, lazily, so nothing
        /// here runs until MainBackupOperations calls ToArray. It must come after HandleCbtLogic,
        /// which supplies CbtChangeLists, and after SaveConfigFiles, which fills tempConfigFiles.
        /// </summary>
        protected virtual IEnumerable<SourceDescriptor> GetSourceDescriptors()
        {
            var fileCollection =
                from backupFile in this.NewBackupHistoryEntry.Files
                where !backupFile.Excluded && backupFile.Modified
                select backupFile;

            foreach (var backupFile in fileCollection)
            {
                // AdditionalExclusions are matched here by their Value, case-insensitively, while
                // GetAndUpdateXmlFileExclusions strips their Key from the XML.
                if (this.BackupParameters.AdditionalExclusions.Any(excludedFilePair => excludedFilePair.Value.Equals(backupFile.SourceFilePath, StringComparison.OrdinalIgnoreCase)))
                {
                    // skip additional blocked paths
                    this.Logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Skipping additional exclude: " + backupFile.SourceFilePath);
                    continue;
                }

                // First throws if BackupSourceFiles has no entry for the path; the entry found
                // supplies only the cluster shared volume flag.
                var currentFile = this.BackupParameters.BackupSourceFiles.First(b => b.SourcePath.Equals(backupFile.SourceFilePath, StringComparison.OrdinalIgnoreCase));

                // Process file
                var changeRanges = backupFile.CbtStatus == BackupCbtStatus.CBTAvailable ? this.CbtChangeLists[backupFile.SourceFilePath] : null;

                // lannoto drives start - store config files in a separate folder because they do not persist correctly in the shadow copy hiberfil.sys folder
                if (SourceFileTypes.IsConfigFile(backupFile.BackupFileName) || SourceFileTypes.IsHyperV2016VmFile(backupFile.BackupFileName))
                {
                    // Config and Hyper-V 2016 VM files are read from the copy that SaveConfigFiles
                    // made and UpdateXmlReferences edited, found by an ordinal, case-sensitive
                    // file-name match; First throws if no copy has that name.
                    backupFile.TemporaryWorkingBackupFullPath =
                        this.tempConfigFiles.First(
                            configFile => Paths.GetFileName(configFile).Equals(Paths.GetFileName(backupFile.SourceFilePath)));
                }

                // lannoto drives end
                var sourceDescriptor = this.CreateSourceDescriptor(backupFile, changeRanges, currentFile.IsFileOnClusterSharedVolume);

                // changeRanges is null for every status except CBTAvailable, and
                // MainBackupOperations counts a descriptor with null ranges at its full
                // SourceSize.
                yield return sourceDescriptor;
            }
        }

        /// <summary>
        /// Wraps the backup file, its ranges and the cluster shared volume flag; only the size
        /// argument varies by file type.
        /// </summary>
        protected virtual SourceDescriptor CreateSourceDescriptor(BackupFile backupFile, SortedList<long, long> changeRanges, bool isFileOnClusterSharedVolume)
        {
            // File size only needs to be set for a hyper-v disk so verification can pass otherwise -1 (don't pay attention to it)
            return new SourceDescriptor(backupFile, changeRanges, isFileOnClusterSharedVolume, SourceFileTypes.IsFileHyperVDisk(backupFile.SourceFilePath) ? backupFile.OriginalSize : -1L);
        }

        /// <summary>
        /// Opens the repository realm and stores its base path in RealmPath. It then copies each
        /// modified config file out of the snapshot into the temporary folder, rewrites the copies
        /// with UpdateXmlReferences and uploads each copy as a VM config file under a shortened id.
        /// The copies stay listed in tempConfigFiles, so GetSourceDescriptors backs up the edited
        /// copies rather than the snapshot originals.
        /// </summary>
        protected virtual void SaveConfigFiles()
        {
            // We store the XML and the VMConfig snapshot in the repository. 
            // The files are stored in their original binary form.
            var lockingProvider = new RepositoryProvider(this.BackupLocation, this.ConfigurationProvider, this.TemporaryFolderProvider.FolderPath, this.Logger, Lannoto.Resources.Strings.FileAndFolderNames.V7BasePath);
            lockingProvider.Open(FileMode.Open);
            lockingProvider.SelectRealm(this.RealmId, FileMode.Open);

            this.RealmPath = lockingProvider.SelectedRealmPathProvider.RealmBasePath;

            // lannoto drives start - on client pcs, the local shadow copies do not persist correctly when un-mounted, which means the config files will not be available during the config files only backup.
            // So, we copy the config files to the backup folder in the temporary folder location first and then upload them to the offsite.
            foreach (var backupFile in this.NewBackupHistoryEntry.Files.Where(file => file.Modified && !file.Excluded && SourceFileTypes.IsConfigFile(file.BackupFileName)))
            {
                // Copies land in the temporary folder under their BackupFileName, so two config
                // files with the same BackupFileName go to the same destination path.
                var tempConfigDestination = Path.Combine(this.TemporaryFolderProvider.FolderPath, backupFile.BackupFileName);

                FileOp.SafeCopy(backupFile.VssFilePath, tempConfigDestination, true);

                this.tempConfigFiles.Add(tempConfigDestination);
            }

            // Editing happens before the upload loop, so the repository receives the rewritten XML
            // with skipped ISO and excluded disk references removed.
            this.UpdateXmlReferences(this.tempConfigFiles);

            // lannoto drives end

            // Save config file
            var fileList = this.tempConfigFiles.Select(path => new { Path = path, FileName = Path.GetFileNameWithoutExtension(path) });
            // Ids come from file names without extension, shortened by UniqueHelper while kept
            // distinct from each other; the map is keyed by the full unshortened name, which the
            // lookup below uses.
            IDictionary<string, string> selectedFileNamesMap = UniqueHelper.ShortenNamesButKeepUnique(fileList.Select(x => x.FileName), 3);

            foreach (var fileData in fileList)
            {
                // Get file from the temp folder we copied it to above
                using (var configFile = new CompatibleFileStream(fileData.Path, FileMode.Open, FileAccess.Read, FileShare.Read, FileOp.FileAttrib.Temporary, null))
                {
                    var shortenedConfigId = selectedFileNamesMap[fileData.FileName];

                    this.Log(System.Reflection.MethodInfo.GetCurrentMethod().Name, string.Format("Shortened VM config ID to '{0}' from '{1}'", shortenedConfigId, fileData.FileName), null);

                    // Each upload is tied to the cluster id, the VM system id, the backup's
                    // VersionTime and the encryption key, and reads from the edited temp copy.
                    lockingProvider.PutVmConfigFile(null, this.Job.ClusterId, this.VirtualMachine.VirtualMachineSystemId, shortenedConfigId, this.BackupParameters.VersionTime, configFile, this.EncKey);
                }
            }
        }

        /// <summary>
        /// Sets the progress total to the bytes the backup expects to read: the stored changed size
        /// for CBTAvailable files and OriginalSize for all others. For example, a CBT file with
        /// 2,097,152 changed bytes plus a 10,737,418,240-byte disk without CBT gives
        /// 10,739,515,392. It counts every modified, non-excluded file, including the additional
        /// exclusions that GetSourceDescriptors drops, and MainBackupOperations later recomputes
        /// the total from the descriptors.
        /// </summary>
        protected virtual void SetTotalFilesProgress()
        {
            this.ProgressObject.Total = 0;

            this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Setting progress total", null);

            var backupFiles = this.NewBackupHistoryEntry.Files.Where(file => file.Modified && !file.Excluded);
            foreach (var backupFile in backupFiles)
            {
                if (backupFile.CbtStatus == BackupCbtStatus.CBTAvailable)
                {
                    // The indexer needs the entry written by HandleCbtLogic; a file keeps
                    // CBTAvailable only when that entry was added without an exception.
                    this.ProgressObject.Total += this.CbtChangeSizes[backupFile.SourceFilePath];
                    this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Adding CBT size of " + this.CbtChangeSizes[backupFile.SourceFilePath] + " for " + backupFile.SourceFilePath, null);
                }
                else
                {
                    this.ProgressObject.Total += backupFile.OriginalSize;
                    this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Adding full scan size of " + backupFile.OriginalSize + " for " + backupFile.SourceFilePath, null);
                }
            }

            this.Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Set Progress Total as: " + this.ProgressObject.Total, null);

            this.ProgressObject.Current = 0;
            this.ProgressObject.ShowMarquee = false;

            this.SetProgressObject(this.ProgressObject);
        }

        /// <summary>
        /// Drives the whole backup: it classifies files for CBT, saves the config files, builds the
        /// descriptors, sets progress and checks free space. It then starts the dedup service,
        /// rebuilds the realm if needed and runs BackupVm. Finally it writes the per-source
        /// statistics back onto each BackupFile's size fields.
        /// </summary>
        protected override void MainBackupOperations()
        {
            var thisMethod = System.Reflection.MethodBase.GetCurrentMethod();
            this.Logger.Trace(this, thisMethod, "Main backup operations...");

            // CBT Logic
            this.HandleCbtLogic();

            // Set Sub operation code
            this.ProgressObject.CurrentSubOperationCode = this.BackupProvider.PreviousSuccessfulBackupEntry == null ? "FIRST_BACKUP" : "UPDATING_DATA";
            this.SetProgressObject(this.ProgressObject);

            // This persistent temporary folder for data transfer is deleted at the end only when
            // no exception escapes the blocks below.
            var tempFolder = this.ProviderFactory.GetIPersistentTempFolderProvider(this.Logger, Lannoto.Resources.Strings.FileAndFolderNames.DataTransferTemp);

            this.SaveConfigFiles();

            var backupDescriptor = new BackupDescriptor(
                this.BackupLocation,
                this.RealmId,
                this.BackupParameters.VersionTime,
                null, // This controller is used for client pcs so we use VirtualMachineSystemId instead of this value for uniqueness.
                this.Job.ClusterId,
                this.VirtualMachine.VirtualMachineSystemId,
                tempFolder.FolderPath,
                this.EncKey,
                this.Logger);

            // ToArray runs the lazy GetSourceDescriptors once, so the same descriptor objects are
            // logged, checked, backed up and later matched to statistics by reference.
            this.sourceDescriptors = this.GetSourceDescriptors().ToArray();

            // This early total is shown while free space is checked and the realm rebuilt; it is
            // replaced after the rebuild.
            this.SetTotalFilesProgress();

            using (this.Logger.TraceRegion(this, thisMethod, "Operation information"))
            {
                this.Logger.Trace(this, thisMethod, this.ConfigurationProvider);
                this.Logger.Trace(this, thisMethod, backupDescriptor);
                foreach (var sourceDescriptor in this.sourceDescriptors)
                {
                    this.Logger.Trace(this, thisMethod, sourceDescriptor);
                }
            }

            // Free space is checked before the dedup service is created or started.
            this.CheckFreeSpace(this.sourceDescriptors);

            var dedupService = this.ProviderFactory.DedupProvider.CreateDedupService(
                this.DedupServiceDetails,
                this.VirtualMachine.BackupSettings.DedupEnabled,
                this.Job.ID,
                this.Job.DedupServiceAuthenticationToken,
                backupDescriptor.RealmId,
                this.ConfigurationProvider,
                this.Logger);

            var backup = new PrimaryBackup
                             {
                                 Progress = this.ProgressObject
                             };
            backup.ProgressEvent += this.OnProgressEvent;

            try
            {
                dedupService.Start(backupDescriptor.RealmId);

                // A service state other than Running after Start is turned into an exception, and
                // the outer finally still calls Stop.
                if (dedupService.ServiceState != DedupServiceState.Running)
                {
                    throw new InvalidOperationException("DedupService is not functional");
                }

                var dataVerificationProvider = this.ProviderFactory.GetDataVerificationProvider(
                    dedupService,
                    this.ConfigurationProvider,
                    backupDescriptor.SessionFolder,
                    this.Logger);

                // A realm rebuild reports its own progress through SetProgressObject, so Current
                // and Total are reset afterwards.
                RealmRebuildLogicProvider.CheckAndPerformRealmRebuild(
                    dedupService,
                    this.ProgressObject,
                    (prog) => this.SetProgressObject(prog),
                    backupDescriptor.Location,
                    this.ConfigurationProvider,
                    backupDescriptor.SessionFolder,
                    Lannoto.Resources.Strings.FileAndFolderNames.V7BasePath,
                    RepositoryProvider.BackupPartitionType.Client,
                    dataVerificationProvider,
                    this.Logger);

                this.ProgressObject.Current = 0;
                this.ProgressObject.Total = 0;
                // The total is recomputed from the descriptors: the sum of range lengths when
                // ranges were supplied, otherwise SourceSize, so ranges of 4,096 and 8,192 bytes
                // add 12,288.
                foreach (var sourceDescriptor in this.sourceDescriptors)
                {
                    if (sourceDescriptor.ChangeRanges != null)
                    {
                        this.ProgressObject.Total += sourceDescriptor.ChangeRanges.Select(x => x.Value).Sum();
                    }
                    else
                    {
                        this.ProgressObject.Total += sourceDescriptor.SourceSize;
                    }
                }

                this.ProgressObject.ShowMarquee = false;
                this.ProgressObject.AllowAbort = true;
                this.SetProgressObject(this.ProgressObject);

                ControlEvents controlEvents = null;
                try
                {
                    // ControlEvents is created inside the try so the finally can unsubscribe and
                    // dispose it even when BackupVm throws; it stays null if construction fails.
                    controlEvents = new ControlEvents(this, backupDescriptor.Logger);
                    controlEvents.StateChange += this.DataTransferProgressEvent;

                    // ToArray makes BackupVm finish every source before any statistic is read.
                    var statistics = backup.BackupVm(
                        dedupService,
                        this.ConfigurationProvider,
                        backupDescriptor,
                        this.sourceDescriptors,
                        controlEvents,
                        dataVerificationProvider).ToArray();
                    foreach (var source in this.sourceDescriptors)
                    {
                        var backupFile = source.BackupFile;
                        // Statistics are matched to sources by reference, and First throws if
                        // BackupVm returned none for a source.
                        var statistic = statistics.First(s => s.SourceDescriptor == source);

                        string computedDeltaSizeFrom;
                        if (source.FirstBackup && (source.ChangeRanges != null))
                        {
                            /*
                             * Compute DeltaSize for changed size only.
                             * source.ChangeRanges is not null for first backups only when CBT was used.
                             */
                            backupFile.DeltaSize = source.ChangeRanges.Sum(x => x.Value);
                            computedDeltaSizeFrom = "change ranges";
                        }
                        else
                        {
                            // Otherwise the delta is the sum of the delta blocks reported by the
                            // dedup backup.
                            backupFile.DeltaSize = statistic.DeltaBlocks.Sum;
                            computedDeltaSizeFrom = "statistics   ";
                        }

                        try
                        {
                            // Parent paths are resolved only for Hyper-V disks on hosts older than
                            // Windows2016Client: a differencing disk stores its parent's absolute
                            // path, any other disk the literal text Parent. Errors are only traced
                            // and do not fail the backup.
                            if (SourceFileTypes.IsFileHyperVDisk(source.SourcePath) && this.NewBackupHistoryEntry.HostOperatingSystem < OperatingSystemVersions.Windows2016Client)
                            {
                                this.vhdUtilitiesProvider.GetParentPaths(source.SourcePath, out var isAVhdxDiff, out var relativePath, out var volumePath, out var absolutePath);
                                this.Logger.Trace(this, thisMethod, $"Source path: {source.SourcePath}, has parent: {isAVhdxDiff}, relativePath: {relativePath}, volume path: {volumePath} and absolute path: {absolutePath}");
                                backupFile.ParentPath = isAVhdxDiff ? absolutePath : "Parent";
                            }
                        }
                        catch (Exception ex)
                        {
                            this.Logger.Trace(this, thisMethod, $"Exception: {ex.Message}");
                        }

                        this.Logger.Trace(this, thisMethod, $"Computed DeltaSize from {computedDeltaSizeFrom}: {backupFile.DeltaSize,15} ({backupFile.DeltaSize.FormatBytesAsHumanReadable(),9}) {backupFile.SourceFilePath}");
                        // FinalSize comes from the descriptor, the transmitted and uncompressed
                        // sizes from the statistic, and Updated marks the file as written by this
                        // backup.
                        backupFile.FinalSize = source.SourceSize;
                        backupFile.TransmittedSize = statistic.WrittenToRawDataFile;
                        backupFile.UncompressedWrittenData = statistic.UncompressedWrittenToRawDataFile;
                        backupFile.Updated = true;
                    }
                }
                finally
                {
                    // SetAffectedVMs runs even when BackupVm throws, and receives the realm id as
                    // text.
                    this.SetAffectedVMs(dataVerificationProvider, backupDescriptor.RealmId.ToString());

                    if (controlEvents != null)
                    {
                        controlEvents.StateChange -= this.DataTransferProgressEvent;
                        controlEvents.Dispose();
                    }
                }
            }
            finally
            {
                // The handler is removed and the dedup service stopped whether the backup finished
                // or threw.
                backup.ProgressEvent -= this.OnProgressEvent;
                dedupService.Stop();
            }

            this.ProgressObject.AllowAbort = false;
            this.ProgressObject.ShowMarquee = true;
            this.SetProgressObject(this.ProgressObject);

            // Reached only when nothing above threw.
            tempFolder.Delete();
        }

        // Handles dedup progress
        private void OnProgressEvent(object sender, DedupProgressEventArgs args)
        {
            // Forwards the dedup backup's progress object as the controller's current progress.
            this.SetProgressObject(args.Progress);
        }

        /// <summary>
        /// Maps the snapshot result: Success passes, SuccessWithWarning records a warning message
        /// and sets WarningIcon, and every other value throws a ControllerException that fails the
        /// job. The snapshot's own error message is used when present, and only when it is null is
        /// one built from a fixed error code.
        /// </summary>
        protected override void HandleVssResult()
        {
            var methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            this.Log(methodName, "Handling VSS issues...", null);
            switch (this.BackupParameters.SnapshotResult)
            {
                case Contracts.Data.Controllers.SnapshotResult.Success:
                    break;
                case Contracts.Data.Controllers.SnapshotResult.SuccessWithWarning:
                    this.AddErrorMessage(this.BackupParameters.SnapshotErrorMessage ?? ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_HYPERVBACKUPCONTROLLER_001")));
                    this.WarningIcon = true;
                    break;
                default:
                    throw new Contracts.Data.Controllers.ControllerException(
                        Contracts.Data.Controllers.BaseResult.Failed,
                        this.BackupParameters.SnapshotErrorMessage ?? ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_HYPERVBACKUPCONTROLLER_002")));
            }

            this.Log(methodName, "Exiting method", null);
        }

        protected override void PlatformSpecificPreBackupCalls()
        {
        }

        protected override void PlatformSpecificReleaseOperations(Contracts.Data.Controllers.BaseOperationResult returnResult)
        {
        }

        /// <summary>
        /// Runs only after a job that ended as Done. It loads the CBT providers the same way
        /// HandleCbtLogic does and asks the changeset provider to delete old changesets for the VM.
        /// Failures to load the providers or to delete are logged and never change the job result.
        /// </summary>
        protected override void PlatformSpecificFollowUpOperations(Contracts.Data.Controllers.BaseOperationResult returnResult)
        {
            var methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;

            if (returnResult.JobResult != Contracts.Data.Controllers.BaseResult.Done)
            {
                return;
            }

            ICbtChangesetProvider cbtChangesetProvider;
            ICbtCoreProvider cbtCoreProvider;

            try
            {
                var profileFolder = this.ProviderFactory.ProfileFolderProvider.CbtTrackingFolder;
                if (!string.IsNullOrEmpty(this.ProviderFactory.ProfileFolderProvider.TempFolderOverride))
                {
                    profileFolder = Paths.Combine(
                        this.ProviderFactory.ProfileFolderProvider.TempFolderOverride,
                        Lannoto.Resources.Strings.FileAndFolderNames.CbtTrackingFolder);
                    this.Log(methodName, $"Override CBT Tracking Path path set to {profileFolder}", null);
                }

                this.Log(methodName, "Getting CBT providers...", null);
                this.ProviderFactory.GetCbtProviders(profileFolder, out cbtCoreProvider, out cbtChangesetProvider);
                this.Log(methodName, "Done.", null);
            }
            catch (Exception ex)
            {
                this.Log(methodName, "GetCbtProviders", ex);
                cbtChangesetProvider = null;
                cbtCoreProvider = null;
            }

            // Optional change set cleanup, skipped when CBT is unavailable or faulted
            if (cbtCoreProvider != null && cbtChangesetProvider != null && !cbtCoreProvider.FaultedState && !cbtChangesetProvider.FaultedState)
            {
                try
                {
                    cbtChangesetProvider.DeleteOldChangeSets(this.Job.VirtualMachineSystemId);
                }
                catch (Exception exception)
                {
                    this.Log(methodName, "Cannot delete changesets", exception);
                }
            }
        }

        /// <summary>
        /// Rewrites the main VM XML in place. Every occurrence of each skipped ISO path is removed
        /// from every line, matched literally and case-insensitively through Regex.Escape, and
        /// every ISO type tag in the file is set to NONE, whether or not its path was skipped. The
        /// file is then written back as UTF-16 and followed by a 200 ms pause.
        /// </summary>
        private void GetAndUpdateXmlFileIsoFiles(string workingFile, List<BackupFile> skippedIsos)
        {
            var methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            this.Log(methodName, "Updating: " + workingFile, null);
            var temp = File.ReadAllLines(workingFile);

            this.Log(methodName, "Updating ISOs", null);
            for (var i = 0; i < temp.Length; i++)
            {
                // Bulk Removal
                foreach (var backupFile in skippedIsos)
                {
                    temp[i] = Regex.Replace(temp[i], Regex.Escape(backupFile.SourceFilePath), "", RegexOptions.IgnoreCase);
                }

                // Set type to none
                temp[i] = Regex.Replace(temp[i], "<type type=\"string\">ISO</type>", "<type type=\"string\">NONE</type>", RegexOptions.IgnoreCase);
            }

            this.Log(methodName, "Writing file", null);
            // Encoding.Unicode writes UTF-16 with a byte order mark, and WriteAllLines ends each
            // line with the platform newline.
            File.WriteAllLines(workingFile, temp, Encoding.Unicode);
            Thread.Sleep(200);

            this.Log(methodName, "Exiting method", null);
        }

        /// <summary>
        /// Rewrites one config file so that excluded disks drop out: wherever an excluded path
        /// appears on a line, the path text is removed and the VHD or VHDX type tag on the
        /// following lines is changed to NONE. This runs twice, first for the
        /// ExcludedVirtualDiskList values and then for the Key of each AdditionalExclusions pair,
        /// before the file is written back as UTF-16.
        /// </summary>
        private void GetAndUpdateXmlFileExclusions(string workingFile)
        {
            var methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            this.Log(methodName, "Updating: " + workingFile, null);
            var temp = File.ReadAllLines(workingFile);

            this.Log(methodName, "Updating exclusions", null);
            foreach (var excludedFile in this.VirtualMachine.BackupSettings.ExcludedVirtualDiskList)
            {
                this.Log(methodName, "Processing " + excludedFile, null);

                // Empty entries are skipped because IndexOf finds an empty string in every line.
                if (string.IsNullOrEmpty(excludedFile))
                {
                    continue;
                }

                for (var i = 0; i < temp.Length; i++)
                {
                    if (temp[i].IndexOf(excludedFile, StringComparison.OrdinalIgnoreCase) <= -1)
                    {
                        continue;
                    }

                    temp[i] = Regex.Replace(temp[i], Regex.Escape(excludedFile), "", RegexOptions.IgnoreCase);
                    for (var j = i + 1; j < (i + 3) && temp[j].IndexOf("<drive", StringComparison.OrdinalIgnoreCase) == -1; j++)
                    {
                        temp[j] = Regex.Replace(temp[j], "<type type=\"string\">VHD</type>", "<type type=\"string\">NONE</type>", RegexOptions.IgnoreCase);
                        temp[j] = Regex.Replace(temp[j], "<type type=\"string\">VHDX</type>", "<type type=\"string\">NONE</type>", RegexOptions.IgnoreCase);
                    }
                }
            }

            this.Log(methodName, "Updating additional exclusions", null);
            foreach (var excludedFile in this.BackupParameters.AdditionalExclusions)
            {
                this.Log(methodName, "Processing " + excludedFile.Key, null);

                for (var i = 0; i < temp.Length; i++)
                {
                    if (temp[i].IndexOf(excludedFile.Key, StringComparison.OrdinalIgnoreCase) <= -1)
                    {
                        continue;
                    }

                    // Additional exclusions are matched and removed by their Key here, with the
                    // same two-line type rewrite as above.
                    temp[i] = Regex.Replace(temp[i], Regex.Escape(excludedFile.Key), "", RegexOptions.IgnoreCase);
                    for (var j = i + 1; j < (i + 3) && temp[j].IndexOf("<drive", StringComparison.OrdinalIgnoreCase) == -1; j++)
                    {
                        temp[j] = Regex.Replace(temp[j], "<type type=\"string\">VHD</type>", "<type type=\"string\">NONE</type>", RegexOptions.IgnoreCase);
                        temp[j] = Regex.Replace(temp[j], "<type type=\"string\">VHDX</type>", "<type type=\"string\">NONE</type>", RegexOptions.IgnoreCase);
                    }
                }
            }

            this.Log(methodName, "Writing file", null);
            File.WriteAllLines(workingFile, temp, Encoding.Unicode);
            Thread.Sleep(200);

            this.Log(methodName, "Exiting method", null);
        }

        /// <summary>
        /// Edits the temp config copies before upload. An ISO file counts as skipped when ISO
        /// backup is off or the file no longer exists, and skipped ISO references are stripped from
        /// the main XML only. Exclusion edits run on every file in filesToProcess.
        /// </summary>
        private void UpdateXmlReferences(List<string> filesToProcess)
        {
            var methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            this.Log(methodName, "Update XML Iso and excluded disk references...", null);

            // required for backups of Iso's
            var skippedIsos = new List<BackupFile>();
            // This loop looks at every history entry, modified or not, unlike the other loops in
            // this class.
            foreach (var backupFile in this.NewBackupHistoryEntry.Files)
            {
                this.Log(methodName, "Checking if file is an excluded ISO: " + backupFile.SourceFilePath, null);
                if (SourceFileTypes.IsIsoFile(backupFile.SourceFilePath) && (!this.VirtualMachine.BackupSettings.BackupIsos || !FileOp.Exists(backupFile.SourceFilePath)))
                {
                    // isos get added to skipped
                    this.Log(methodName, "Adding to skipped Isos", null);
                    skippedIsos.Add(backupFile);
                }
            }

            // The main XML is the first path ending in the job's VirtualMachineSystemId plus .xml,
            // compared case-insensitively; without one the method returns before any edit, so
            // exclusions are not applied either.
            var mainXmlFile = filesToProcess.FirstOrDefault(file => file.EndsWith(this.Job.VirtualMachineSystemId + ".xml", StringComparison.OrdinalIgnoreCase));
            if (mainXmlFile == null)
            {
                this.Log(methodName, "CANNOT CALCULATE MAIN XML FILE", null);
                return;
            }

            this.Log(methodName, "Calculated main xml file as: " + mainXmlFile, null);

            if (skippedIsos.Count > 0)
            {
                this.Log(methodName, "Skipped isos not zero", null);
                this.GetAndUpdateXmlFileIsoFiles(mainXmlFile, skippedIsos);
            }

            // Exclusions are applied when ExcludedVirtualDiskList or the additional exclusions are
            // non-empty, because both are handled inside GetAndUpdateXmlFileExclusions.
            if (this.VirtualMachine.BackupSettings.ExcludedVirtualDiskList.Count > 0 || this.BackupParameters.AdditionalExclusions.Any())
            {
                this.Log(methodName, "Exclusions not zero", null);
                foreach (var @file in filesToProcess)
                {
                    this.Log(methodName, "Processing exclusions in: " + file, null);
                    this.GetAndUpdateXmlFileExclusions(file);
                }
            }

            this.Log(methodName, "Exiting method", null);
        }
    }
}
