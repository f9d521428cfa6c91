/*
 * Restores one backed-up server version from an offsite store onto this machine, either as virtual
 * disk files or into a virtual machine on a host. PreOperations logs the parameters, builds the
 * RestoreResultEntry and checks the target. MainOperations opens the offsite restore session,
 * downloads the version's metadata files, checks free space and starts the transfer. The store
 * then calls StreamFactory once per source disk to get a writable stream. CacheMetadataFiles fills
 * sourceFileMapping and StreamFactory reads it, so the metadata must be cached before
 * StartRestoreAos runs. FinaliseOperations ends the session, committing only on a success result,
 * then logs statistics, while Report turns the store's progress callbacks into job progress codes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Lannoto.Common.Backup;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils.IO;
using Lannoto.Common.Utils.Serialization;
using Lannoto.WindowsAgent.Common;
using Lannoto.WindowsAgent.Contracts;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Data.Controllers;
using Lannoto.WindowsAgent.Contracts.Data.Repository;
using Lannoto.WindowsAgent.Contracts.Interfaces;
using Lannoto.WindowsAgent.Contracts.Interfaces.Repository;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using Lannoto.WindowsAgent.Resources.Strings;
using Lannoto.Store.Contracts;
using Lannoto.Store.Operation.Contracts.Restore;
using Lannoto.Store.Operation.Essential.Contracts.Progress;

namespace Lannoto.WindowsAgent.Providers.Controller
{
    /// <summary>
    /// Also serves as the progress sink: MainOperations passes this instance to
    /// StartRestoreSessionAos, and the store reports through Report.
    /// </summary>
    public class OffsiteRestoreController : BaseController,
        IProgress<SecondaryRestoreProgress>
    {
        #region Properties

        protected readonly IFolderPaths folderPaths;
        /// <summary>
        /// Set by StreamFactory to the disk whose metadata file the store reports as a system disk;
        /// stays null if no disk is reported that way.
        /// </summary>
        protected DiskSpecificRestoreDetails systemDiskDetails;
        /// <summary>
        /// Deserialized from the entity details JSON in PreOperations; DumpStatistics checks it for
        /// null before reading it.
        /// </summary>
        protected RestorableServerDetailsAos restorableServerDetailsAos;

        protected readonly RestoreHelpers restoreHelpers;

        protected readonly OffsiteRestoreParameters offsiteRestoreParams;

        /// <summary>
        /// Gets one entry appended for each stream StreamFactory hands out, in the order the store
        /// asks for disks.
        /// </summary>
        protected readonly List<DiskSpecificRestoreDetails> diskSpecificRestoreDetailsList;
        /// <summary>
        /// Maps the unique id read from each downloaded metadata file to its local path.
        /// StreamFactory looks up sourceFile.Filename here, so that filename must equal a cached
        /// unique id.
        /// </summary>
        private readonly Dictionary<string, string> sourceFileMapping;

        #endregion

        /// <summary>
        /// RestoreHelpers is given the base class's Logger, so it is created after the base
        /// constructor has run.
        /// </summary>
        public OffsiteRestoreController(
            Guid jobId,
            OffsiteRestoreParameters offsiteRestoreParams,
            IStore storeProvider,
            IHyperOperations hyperOperations,
            ITimeStamps timeStampsProvider,
            IFolderPaths folderPaths,
            ITraceSource logger,
            CancellationToken cancellationToken)
            : base(jobId, null, storeProvider, logger, cancellationToken)
        {
            // Store some parameters
            this.folderPaths = folderPaths;
            this.offsiteRestoreParams = offsiteRestoreParams;
            this.sourceFileMapping = new Dictionary<string, string>();

            // Initialise storage
            diskSpecificRestoreDetailsList = new List<DiskSpecificRestoreDetails>();

            // Create helpers
            restoreHelpers = new RestoreHelpers(hyperOperations, timeStampsProvider, folderPaths, Logger);
        }

        #region Main Operation

        protected override void PreOperations()
        {
            Logger.Info("Preparing offsite restore...", this);
            UpdateProgress(JobCodes.OffsiteRestore_PreparingOffsiteRestore);

            // Log initial state
            var aosServerDetails = offsiteRestoreParams.AosServerDetails;
            ErrorHelper.StartRegion(Logger, "OFFSITE RESTORE PARAMETERS", this);
            Logger.Info("Server address: " + aosServerDetails.ServerAddress, this);
            Logger.Info("Username: " + aosServerDetails.Username, this);
            Logger.Info($"Password present: {!string.IsNullOrEmpty(aosServerDetails.Password)}", this);
            Logger.Info($"Encryption key present: {offsiteRestoreParams.DecryptionKey != null}", this);
            Logger.Info($"Control port: {aosServerDetails.ControlPort}", this);
            Logger.Info($"Transmit port: {aosServerDetails.DataPort}", this);
            Logger.Info("Restore entity details: " + offsiteRestoreParams.EntityDetails, this);
            ErrorHelper.EndRegion(Logger, "OFFSITE RESTORE PARAMETERS", this);

            // Create result entry
            resultEntry.OperationTimeStamp = DateTime.UtcNow;
            // The key check value is stored as ECHash, recording which key was used without
            // storing the key itself.
            if (offsiteRestoreParams.DecryptionKey != null)
            {
                var keyCheckValue = offsiteRestoreParams.DecryptionKey.GenerateKeyCheckValue();
                resultEntry.ECHash = keyCheckValue.ToString();
            }
            // Replaces the entry with a RestoreResultEntry, copying over the timestamp and hash
            // just set on the previous entry. This means resultEntry must already be non-null on
            // entry to this method.
            resultEntry = new RestoreResultEntry
            {
                JobId = jobId,
                Result = ResultType.RestoreInProgress,
                MachineName = Environment.MachineName,
                OperationTimeStamp = resultEntry.OperationTimeStamp,
                VersionTimestamp = offsiteRestoreParams.VersionTimestamp,
                ECHash = resultEntry.ECHash
            };

            // Decode the entity details
            restorableServerDetailsAos = JsonSerializerHelper
                .DeserializeFromString<RestorableServerDetailsAos>(offsiteRestoreParams.EntityDetails);

            // This cast cannot fail, since a RestoreResultEntry was assigned just above.
            var restoreResultEntry = (RestoreResultEntry) resultEntry;

            // A VM name selects a VM restore. RestoreToHost is then dereferenced without a check,
            // so a VM restore needs a host. A local host address is recorded as this machine's
            // name.
            if (!string.IsNullOrEmpty(offsiteRestoreParams.RestoreVmName))
            {
                restoreResultEntry.RestoreType = RestoreTypes.VmRestore;
                restoreResultEntry.RestorePath = offsiteRestoreParams.RestoreVmName;
                if (NetworkHelpers.IsLocalMachine(offsiteRestoreParams.RestoreToHost.HostAddress))
                {
                    restoreResultEntry.RestoreHost = Environment.MachineName;
                }
                else
                {
                    restoreResultEntry.RestoreHost = offsiteRestoreParams.RestoreToHost.HostAddress;
                }
            }
            else
            {
                // With no VM name, the entry records a physical disk restore to
                // RestoreLocation.Path on this machine.
                restoreResultEntry.RestoreHost = Environment.MachineName;
                restoreResultEntry.RestoreType = RestoreTypes.PhysicalDisk;
                restoreResultEntry.RestorePath = offsiteRestoreParams.RestoreLocation.Path;
            }

            // Restoring on a local Windows 2008 R2 machine is not supported
            if (OsHelpers.IsLocalWindows2008R2(folderPaths))
            {
                // Stops the job before any session is opened; the message is looked up by resource
                // key from WindowsAgentStrings.
                throw new LannotoError(nameof(WindowsAgentStrings.RestoringFromWin2008R2NotSupported), typeof(WindowsAgentStrings));
            }

            // Otherwise, we will continue with restoring using the V7 repository methods.

            UpdateProgress(JobCodes.OffsiteRestore_CheckingLocalRestoreTarget);

            // Check the restore location is valid
            if (!offsiteRestoreParams.RestoreToPhysicalDisk)
            {
                // Location checks apply only when not restoring to a physical disk; the source
                // machine name is passed to the helper.
                restoreHelpers.CheckRestoreLocation(offsiteRestoreParams, restorableServerDetailsAos.MachineName);
            }
            else
            {
                Logger.Info("Restoring to physical disk.", this);
            }

            // Done
            Logger.Info("Offsite restore prepared.", this);
        }

        protected override void MainOperations()
        {
            UpdateProgress(JobCodes.OffsiteRestore_RestoringVirtualDisks);

            // Start the restore session
            var restoreHost = Environment.MachineName;
            // The session target host defaults to this machine unless a RestoreToHost is given.
            if (offsiteRestoreParams.RestoreToHost != null)
            {
                restoreHost = offsiteRestoreParams.RestoreToHost.HostAddress;
            }
            // The target label defaults to the localized virtual disks string, and the VM name is
            // used when one is set.
            var restoreTarget = WindowsAgentStrings.VirtualDisks;
            if (!string.IsNullOrEmpty(offsiteRestoreParams.RestoreVmName))
            {
                restoreTarget = offsiteRestoreParams.RestoreVmName;
            }
            // Passing this as the progress argument is what routes the store's progress updates to
            // Report for the rest of the session.
            storeProvider.StartRestoreSessionAos(jobId,
                offsiteRestoreParams.AosServerDetails,
                offsiteRestoreParams.EntityDetails,
                offsiteRestoreParams.VersionTimestamp,
                offsiteRestoreParams.DecryptionKey,
                restoreHost,
                restoreTarget,
                this,
                cancellationToken);

            // Cache all necessary metadata files
            CacheMetadataFiles();
            
            // Only the presence of freespace_override.txt in the override folder matters, and its
            // contents are never read. If the file exists, the free-space check is skipped
            // entirely.
            var isFreeSpaceOverrideFileExists =
                File.Exists(Path.Combine(folderPaths.OverrideFolder, "freespace_override.txt"));
            Logger.Info($"Free space override exists: {isFreeSpaceOverrideFileExists}", this);
            if (!isFreeSpaceOverrideFileExists)
            {
                // Check if there's enough free space
                UpdateProgress(JobCodes.OffsiteRestore_CheckingFreeSpaceOnTarget);
                var freeSpaceLeeway = GetFreeSpaceLeeway();
                restoreHelpers.CheckFreeSpaceAos(jobId, offsiteRestoreParams, storeProvider, freeSpaceLeeway);
            }
            
            // Start restore
            var stats = storeProvider.StartRestoreAos(StreamFactory);

            // Check for any warnings
            var warnings = storeProvider.GetOffsiteRestoreWarnings();
            // Any warning downgrades the result to Success_WithWarnings. The main error text holds
            // a generic warning, and each individual warning is appended to ExtendedErrors as
            // JSON.
            if (warnings.Count > 0)
            {
                var warning = new ErrorInfo(nameof(WindowsAgentStrings.OffsiteCopySucceededWithWarnings), typeof(WindowsAgentStrings));
                resultEntry.Result = ResultType.Success_WithWarnings;
                resultEntry.DbErrorText = warning.ToJsonString();
                
                foreach (var warn in warnings)
                {
                    resultEntry.ExtendedErrors.Add(warn.ToJsonString());
                }
            }

            // Update entry
            // We need to grab the statistics from inside the operation to properly deal with a possible immediate abort request.
            resultEntry.OriginalSize = stats.RestoredSize;
            // TransmittedSize, the bytes received from the store, is what gets recorded as the
            // compressed size.
            resultEntry.CompressedSize = stats.TransmittedSize;
        }

        /// <summary>
        /// Returns the free-space margin in bytes passed to CheckFreeSpaceAos. It defaults to
        /// 2147483648 (2^31, 2 GiB). An unreadable or unparsable override file is logged, and the
        /// method falls back to the default.
        /// </summary>
        private ulong GetFreeSpaceLeeway()
        {
            ulong defaultFreeSpaceLeeway = 2147483648UL;
            try
            {
                var freeSpaceLeewayOverrideFilepath = Path.Combine(folderPaths.OverrideFolder, "restore_space_leeway.txt");
                var freeSpaceLeewayOverrideFileExists = File.Exists(freeSpaceLeewayOverrideFilepath);
                Logger.Info($"Free space leeway override exists: {freeSpaceLeewayOverrideFileExists}", this);
                if (freeSpaceLeewayOverrideFileExists)
                {
                    // Convert.ToUInt64 tolerates surrounding whitespace, so a file holding
                    // "5368709120" plus a newline gives 5 GiB. Text that is negative, non-numeric
                    // or too large throws, and the catch below then keeps the 2 GiB default.
                    defaultFreeSpaceLeeway =
                        Convert.ToUInt64(File.ReadAllText(freeSpaceLeewayOverrideFilepath));
                    Logger.Info($"Free space leeway override: {defaultFreeSpaceLeeway}", this);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed to check for a free space leeway override.", e, this);
            }

            return defaultFreeSpaceLeeway;
        }
        
        /// <summary>
        /// Downloads every metadata file of the chosen version to the path the store assigns for
        /// this job, id and version. It records each one in sourceFileMapping under its unique id,
        /// and a later duplicate id overwrites the earlier path.
        /// </summary>
        private void CacheMetadataFiles()
        {
            Logger.Info("Caching all metadata files for this version...", this);

            var metadataFileList = storeProvider.GetMetadataFileIdsAos();

            foreach (var metadataFileId in metadataFileList)
            {
                var targetMetadataFilePath = storeProvider.GetMetadataFilePath(
                    jobId, 
                    metadataFileId, 
                    offsiteRestoreParams.VersionTimestamp);

                if (!storeProvider.DownloadMetadataFileAos(metadataFileId, targetMetadataFilePath))
                {
                    // One failed download aborts the whole restore, because StreamFactory could
                    // not find that disk's metadata later.
                    throw new Exception($"Failed to download metadata file for {metadataFileId} to {targetMetadataFilePath}.");
                }

                var uniqueId = storeProvider.MetadataOperations.GetUniqueId(targetMetadataFilePath);
                sourceFileMapping[uniqueId] = targetMetadataFilePath;
                
                Logger.Info($"Downloaded metadata file for {metadataFileId}.", this);
            }
        }

        /// <summary>
        /// Called by the store once per source disk. It looks up that disk's restore details from
        /// its cached metadata, fills in the stream length and paths, and records the disk. It then
        /// opens the target virtual disk and returns it wrapped in a buffering stream. An uncached
        /// filename throws KeyNotFoundException.
        /// </summary>
        private Stream StreamFactory(SourceFile sourceFile)
        {
            Logger.Info($"VHD stream requested for source file {sourceFile.Id}.", this);

            // Get the restore data for the specific disk that we're interested in
            Logger.Info("Getting disk restore data from database...", this);
            var sourceFilePath = sourceFileMapping[sourceFile.Filename];
            var diskSpecificRestoreDetails = storeProvider.MetadataOperations.GetDiskRestoreDetails(sourceFilePath);

            // Calculate the space of the used volumes on the source machine
            // Note: Don't have to count all volume IDs because we only backup the original volume IDs
            var backedUpSourceMachineUsedSpaceInBytes = 0L;
            Logger.Info("Checking volumes available for restore...", this);
            foreach (var volume in diskSpecificRestoreDetails.VolumeDetails)
            {
                if (volume.IsBackedUp)
                {
                    // Add to detailed restore result information
                    if (!string.IsNullOrEmpty(volume.VolumeName))
                    {
                        var operatingVolume = new OperatingVolume
                        {
                            VolumeName = volume.VolumeName,
                            VolumeLetter = volume.DriveLetter
                        };
                        resultEntry.OperatingVolumes.Add(operatingVolume);
                    }

                    // log size
                    backedUpSourceMachineUsedSpaceInBytes += (volume.ActualVolumeCapacity - volume.FreeSpace);
                }
            }

            // Add stream length info
            diskSpecificRestoreDetails.StreamLength = sourceFile.Size;

            // Get restore path
            diskSpecificRestoreDetails.RestorePath = 
                restoreHelpers.GetRestorePath(offsiteRestoreParams, diskSpecificRestoreDetails.DiskIdentifier);

            // Get local vhd path
            diskSpecificRestoreDetails.LocalVhdPath = restoreHelpers
                .GetLocalVhdPath(offsiteRestoreParams, diskSpecificRestoreDetails.DiskIdentifier);

            // Log all these important parameters
            Logger.Info($"Stream length: {diskSpecificRestoreDetails.StreamLength}", this);
            Logger.Info($"Sector size: {diskSpecificRestoreDetails.SectorSize}", this);
            Logger.Info("Restore path: " + diskSpecificRestoreDetails.RestorePath, this);
            Logger.Info("Local path: " + diskSpecificRestoreDetails.LocalVhdPath, this);
            Logger.Info($"Disk size excluding free space: {backedUpSourceMachineUsedSpaceInBytes}", this);

            // We keep a pointer to the disks that we want to restore
            diskSpecificRestoreDetailsList.Add(diskSpecificRestoreDetails);

            // Check if this is the system drive
            if (storeProvider.MetadataOperations.IsSystemDisk(sourceFilePath))
            {
                // If more than one disk is reported as a system disk, the last one requested wins.
                systemDiskDetails = diskSpecificRestoreDetails;
                Logger.Info($"System disk: {diskSpecificRestoreDetails.DiskIdentifier}", this);
            }

            // Open and return the stream
            Logger.Info("Opening virtual disk...", this);
            Logger.Info("Starting restore transfer for " + diskSpecificRestoreDetails.DiskIdentifier + "...", this);

            // Wrap with a write buffered zero-ed out stream
            return new WriteBufferedZeroStream(
                restoreHelpers.OpenVirtualDisk(
                    diskSpecificRestoreDetails.RestorePath,
                    diskSpecificRestoreDetails.StreamLength,
                    0,
                    diskSpecificRestoreDetails.SectorSize,
                    false),
                    (int) (Constants.MaxRabinBlockSize * 8),
                    false);
        }
        #endregion

        #region Post and Finalise operations

        /// <summary>
        /// Empty, because this restore has no post-operation step.
        /// </summary>
        protected override void PostOperations()
        {
        }

        protected override void FinaliseOperations()
        {
            Logger.Info("Finalizing offsite restore...", this);
            UpdateProgress(JobCodes.OffsiteRestore_EndingOffsiteRestore);

            try
            {
                // The session is committed only when the result is Success or
                // Success_WithWarnings. Any other result ends the session without committing.
                var commit = resultEntry.Result == ResultType.Success || resultEntry.Result == ResultType.Success_WithWarnings;
                storeProvider.EndRestoreSessionAos(commit);
            }
            catch (Exception e)
            {
                // A session-close failure on a job that had succeeded goes to HandleFinalResult.
                // On a job that had already failed, it is only logged, so the recorded result
                // stays as it was.
                var skipEntryError = resultEntry.Result == ResultType.Success || resultEntry.Result == ResultType.Success_WithWarnings;
                if (skipEntryError)
                {
                    HandleFinalResult(e);
                }
                else
                {
                    Logger.Error("Secondary exception", e, this);
                }
            }

            // Runs whether or not ending the session threw.
            DumpStatistics();
            
            Logger.Info("Offsite restore finalized.", this);
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Writes a summary block to the log covering the result, errors, repository, restore
        /// target, volumes and sizes. Passwords are not written out.
        /// </summary>
        private void DumpStatistics()
        {
            var restoreResultEntry = (RestoreResultEntry) resultEntry;
            ErrorHelper.StartRegion(Logger, "OFFSITE RESTORE STATISTICS", this);
            Logger.Info($"Job ID: {resultEntry.JobId}", this);
            Logger.Info($"Operation timestamp: {resultEntry.OperationTimeStamp}", this);
            Logger.Info($"Backup version to restore: {offsiteRestoreParams.VersionTimestamp}", this);
            Logger.Info($"Result: {resultEntry.Result}", this);
            Logger.Info($"Duration: {resultEntry.Duration} seconds", this);
            Logger.Info("", this);
            // DbErrorText is expected to be serialized ErrorInfo. If parsing or resolving it
            // fails, the raw text is logged as the message with no solution.
            if (!string.IsNullOrEmpty(resultEntry.DbErrorText))
            {
                var solutionString = "";
                var messageString = resultEntry.DbErrorText;

                try
                {
                    var errorInfo = resultEntry.DbErrorText.ToErrorInfo();
                    var resolvedErrorInfo = errorInfo.Resolve(null);
                    solutionString = resolvedErrorInfo.Solution;
                    messageString = resolvedErrorInfo.Message;
                }
                catch (Exception)
                {
                    /* ignore */
                }

                Logger.Info("Error: " + messageString, this);

                if (solutionString?.Length > 0)
                {
                    Logger.Info("Solution: " + solutionString, this);
                }

                Logger.Info("", this);

            }

            // Each extended error is resolved the same way as the main error, falling back to its
            // raw text.
            if (resultEntry.ExtendedErrors.Count > 0)
            {
                foreach (var resultEntryErrorsError in resultEntry.ExtendedErrors)
                {
                    var solutionString = "";
                    var messageString = resultEntryErrorsError;

                    try
                    {
                        var errorInfo = resultEntryErrorsError.ToErrorInfo();
                        var resolvedErrorInfo = errorInfo.Resolve(null);
                        solutionString = resolvedErrorInfo.Solution;
                        messageString = resolvedErrorInfo.Message;

                    }
                    catch (Exception)
                    {
                        /* ignore */
                    }

                    Logger.Info("Extended error: " + messageString, this);

                    if (solutionString?.Length > 0)
                    {
                        Logger.Info("Extended error solution: " + solutionString, this);
                    }

                    Logger.Info("",this);
                }
            }

            // Repository info
            Logger.Info("Backup location: " + storeProvider.RepositoryDetails.Path, this);
            Logger.Info($"Backup location type: {storeProvider.RepositoryDetails.LocationType}", this);
            // Network username and domain are logged only for share locations.
            if (storeProvider.RepositoryDetails.LocationType == LocationType.Share)
            {
                Logger.Info("Network username: " + storeProvider.RepositoryDetails.NetworkUsername, this);
                Logger.Info("Network domain: " + storeProvider.RepositoryDetails.NetworkDomain, this);
            }

            // Local info
            Logger.Info("Restore location: " + offsiteRestoreParams.RestoreLocation.Path, this);
            Logger.Info($"Restore location type: {offsiteRestoreParams.RestoreLocation.LocationType}", this);
            if (offsiteRestoreParams.RestoreLocation.LocationType == LocationType.Share)
            {
                Logger.Info("Network username: " + offsiteRestoreParams.RestoreLocation.NetworkUsername, this);
                Logger.Info("Network domain: " + offsiteRestoreParams.RestoreLocation.NetworkDomain, this);
            }

            Logger.Info("", this);
            Logger.Info($"Restore type: {restoreResultEntry.RestoreType}", this);
            // VM details are logged only when a target host was given.
            if (offsiteRestoreParams.RestoreToHost != null)
            {
                Logger.Info("", this);
                Logger.Info("Restored to host: " + offsiteRestoreParams.RestoreToHost.HostAddress, this);
                Logger.Info("Virtual machine name: " + offsiteRestoreParams.RestoreVmName, this);
                Logger.Info($"Virtual machine memory: {offsiteRestoreParams.RestoreVmMemory}", this);
                // The entity details are only present if PreOperations got as far as deserializing
                // them.
                if (restorableServerDetailsAos != null)
                {
                    Logger.Info($"Generation 2 virtual machine: {restorableServerDetailsAos.MachineRequiresUefi}", this);
                }
            }

            Logger.Info("", this);
            foreach (var operatingVolume in resultEntry.OperatingVolumes)
            {
                Logger.Info("Restored volume: " + operatingVolume.VolumeLetter + ", " + operatingVolume.VolumeName, this);
            }
            Logger.Info("", this);
            

            // Data
            
            Logger.Info($"Version timestamp: {resultEntry.VersionTimestamp}", this);

            // Sizes
            Logger.Info("", this);
            // Each size is logged both in raw bytes and in formatted form.
            Logger.Info($"Original size: {resultEntry.OriginalSize} bytes ({FreeSpaceHelpers.GetFormattedDiskSize(resultEntry.OriginalSize)})", this);
            Logger.Info($"Compressed size: {resultEntry.CompressedSize} bytes ({FreeSpaceHelpers.GetFormattedDiskSize(resultEntry.CompressedSize)})", this);

            ErrorHelper.EndRegion(Logger, "OFFSITE RESTORE STATISTICS", this);
        }

        /// <summary>
        /// Maps the store's restore state to a job progress code. The handshake, protocol switch
        /// and transfer states each have their own code, and every other state reports as
        /// OffsiteRestore_RestoringData.
        /// </summary>
        private JobCodes GetJobCodeFromOperationState(RestoreProgressState progressState)
        {
            switch (progressState)
            {
                case RestoreProgressState.HandshakeInProgress:
                    return JobCodes.Progress_TransferAuthentication;
                case RestoreProgressState.SwitchingToTelemetryProtocol:
                    return JobCodes.Progress_TransferSwitchingToTelemetryProtocol;
                case RestoreProgressState.TransferInProgress:
                    return JobCodes.Progress_TransferDataToDestinationRepository;
                default:
                    return JobCodes.OffsiteRestore_RestoringData;
            }
        }
        #endregion

        #region IProgress

        /// <summary>
        /// Logs the raw state and counters, then forwards the mapped code, the current and total
        /// counts, and whether abort is allowed to UpdateProgress.
        /// </summary>
        public void Report(SecondaryRestoreProgress secondaryRestoreProgress)
        {
            Logger.Info(
                $"{secondaryRestoreProgress.OperationState} - {secondaryRestoreProgress.Current} - {secondaryRestoreProgress.Total}",
                this);
            var jobCodeForProgress = GetJobCodeFromOperationState(secondaryRestoreProgress.OperationState);
            UpdateProgress(jobCodeForProgress, secondaryRestoreProgress.Current, secondaryRestoreProgress.Total,
                secondaryRestoreProgress.IsAbortAllowed());
        }
        #endregion
    }
}
