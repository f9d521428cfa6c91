using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using Lannoto.Base.IO;
using Lannoto.Common.Encryption;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils.IO;
using LongPaths = Lannoto.WindowsAgent.Common.LongPaths;
using Lannoto.Store.Contracts.Locations;
using Lannoto.WindowsAgent.Common;
using Lannoto.WindowsAgent.Contracts;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Data.Controllers;
using Lannoto.WindowsAgent.Contracts.Exceptions;
using Lannoto.WindowsAgent.Contracts.Interfaces;
using Lannoto.WindowsAgent.Contracts.Interfaces.Repository;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using Lannoto.WindowsAgent.Providers.SkippedFiles;
using Microsoft.Win32;
using Newtonsoft.Json;
using Lannoto.WindowsAgent.Contracts.Data.Hardware;
using static Lannoto.WindowsAgent.Contracts.Data.Hardware.FileSystem;
using LocationType = Lannoto.WindowsAgent.Contracts.Data.LocationType;
using Lannoto.WindowsAgent.Resources.Strings;

namespace Lannoto.WindowsAgent.Providers.Controller
{
    /// <summary>
    /// Holds the state of one backup job in instance fields that the phase overrides pass between
    /// them; those fields are never reset, so an instance is tied to the job it was built for. The
    /// constructor already rejects an empty include list, so that case fails before any phase runs.
    /// </summary>
    public class FlbController : BaseController
    {
        /// <summary>
        /// Event log filters that ScanEventLog runs against events logged since the job's operation
        /// timestamp. Each filter fixes an event ID and a level, and names its provider either by
        /// GUID or by provider name. Filters whose Grouping is DelayedWriteFailedGrouping are also
        /// counted under that group, and only that group's count decides whether PostOperations
        /// turns on the extra store check.
        /// </summary>
        private static readonly EventLogQueryParameters.EventFilter[] SuspiciousEvents =
        {
            // Volume Snapshot Service had error
            new EventLogQueryParameters.EventFilter
            {
                // This first filter matches on provider GUID rather than on provider name; the
                // same GUID is reused by the two shadow copy filters further down, which differ
                // only in level.
                EventId = 140,
                ProviderGuid = Guid.Parse("{3FF37A1C-A68D-4D6E-8C9B-F79E8B16C482}"),
                Level = EventLogQueryParameters.Levels.Error
            },
            // An error was detected on device \Device\< x >during a paging operation
            new EventLogQueryParameters.EventFilter
            {
                EventId = 52,
                ProviderName = "disk",
                Level = EventLogQueryParameters.Levels.Error
            },
            // Delayed write failed due to hardware failure
            new EventLogQueryParameters.EventFilter
            {
                EventId = 50,
                ProviderName = "Ntfs",
                Level = EventLogQueryParameters.Levels.Error,
                Grouping = DelayedWriteFailedGrouping
            },
            // Backup operation failed
            new EventLogQueryParameters.EventFilter
            {
                EventId = 55,
                ProviderGuid = Guid.Parse("{DD70BC80-EF44-421B-8AC3-CD31DA613A4E}"),
                Level = EventLogQueryParameters.Levels.Warning
            },
            // There is a problem with the shadow copies
            new EventLogQueryParameters.EventFilter
            {
                EventId = 98,
                ProviderGuid = Guid.Parse("{3FF37A1C-A68D-4D6E-8C9B-F79E8B16C482}"),
                Level = EventLogQueryParameters.Levels.Warning
            },
            // There is a problem with the shadow copies
            new EventLogQueryParameters.EventFilter
            {
                EventId = 98,
                ProviderGuid = Guid.Parse("{3FF37A1C-A68D-4D6E-8C9B-F79E8B16C482}"),
                Level = EventLogQueryParameters.Levels.Error
            },
            // The device has a bad block.
            new EventLogQueryParameters.EventFilter
            {
                EventId = 7,
                ProviderName = "disk",
                Level = EventLogQueryParameters.Levels.Warning
            },
            // The IO operation at logical block address for Disk was retried.
            new EventLogQueryParameters.EventFilter
            {
                EventId = 154,
                ProviderName = "disk",
                Level = EventLogQueryParameters.Levels.Warning
            },
            new EventLogQueryParameters.EventFilter
            {
                EventId = 50,
                ProviderName = "mrxsmb",
                Level = EventLogQueryParameters.Levels.Error,
                Grouping = DelayedWriteFailedGrouping
            },
            // Delayed write failed due to hardware failure
            new EventLogQueryParameters.EventFilter
            {
                EventId = 50,
                ProviderName = "Mup",
                Level = EventLogQueryParameters.Levels.Error,
                Grouping = DelayedWriteFailedGrouping
            },
            // Delayed write failed due to network failure
            new EventLogQueryParameters.EventFilter
            {
                EventId = 139,
                ProviderName = "Mup",
                Level = EventLogQueryParameters.Levels.Error,
                Grouping = DelayedWriteFailedGrouping
            }
        };

        /// <summary>
        /// Group key shared by the write-failure filters above and the index that ScanEventLog
        /// reads from the groups result. Because it is a const, the static array above can refer to
        /// it even though it is declared after the array.
        /// </summary>
        private const int DelayedWriteFailedGrouping = 1;

        private readonly FileBackupParameters fileBackupParameters;
        private readonly SkippedFilesProvider skippedFilesProvider;
        private readonly IFolderPaths folderPaths;
        /// <summary>
        /// Used here only to delete snapshots: the current run's snapshots when the main operations
        /// fail, and older snapshots after a run that completes.
        /// </summary>
        private readonly IVssProvider vssProvider;
        /// <summary>
        /// Gives the changed ranges of a volume between a previous and a current snapshot ID,
        /// shifted by the volume's offset on the disk, when GetCbtChanges asks for them.
        /// </summary>
        private readonly ICbtProvider cbtProvider;
        /// <summary>
        /// A single parser instance is reused for every volume scan and for every failed-block
        /// lookup. Each call works on whatever was last loaded by ScanDisks or LoadFromFile, so the
        /// scan of one volume has to be finished before the next one starts.
        /// </summary>
        private readonly INtfsParser ntfsParserProvider;
        private readonly IDiskContents diskContentsProvider;

        /// <summary>
        /// The four flags below and the corrupt block details are filled once by SetOverrides from
        /// the presence of marker files in the override folder, and are read for the rest of the
        /// job.
        /// </summary>
        private bool isDebugOutputOverride;
        private bool isDebugShadowCopyOverride;
        private bool existingShadowCopyOverride;
        private bool isDebugVerboseLoggingOverride;
        private CorruptBlocksOverrideDetails corruptedBlocksOverrideDetails;

        /// <summary>
        /// Indexes of physical disks that hold at least one NTFS volume with an included folder.
        /// Filled in MainOperations, used to pick which disks to prepare, and logged by
        /// DumpStatistics.
        /// </summary>
        private readonly List<int> diskIndexes = new List<int>();
        /// <summary>
        /// Names of volumes that must not be backed up, accumulated over every selected disk. The
        /// same list is passed to layout preparation, CBT lookup, the global stream and the size
        /// calculations, so all of them agree on which areas count.
        /// </summary>
        private readonly List<string> excludedVolumes = new List<string>();
        /// <summary>
        /// Stays at MinValue until SetMainOperationVariablesAndLogTimeStamp copies the operation
        /// timestamp into it; catalogue and metadata file paths are built from it, so it must be
        /// set before any of those paths are requested.
        /// </summary>
        private DateTime versionTimeStamp = DateTime.MinValue;
        /// <summary>
        /// Set by IsDiskBackupNeeded when an included folder sits on a volume that is not NTFS.
        /// Once true it stays true, and each disk pass then marks the result as a warning.
        /// </summary>
        private bool skippedVolumes;
        /// <summary>
        /// True only when the results file was set up without a corruption exception; a reset
        /// during SetupBackupSession clears it. EndBackupSession receives it to decide whether the
        /// results file is uploaded.
        /// </summary>
        private bool uploadResultFile;
        /// <summary>
        /// True only when the skipped files database was set up without a corruption exception;
        /// MainOperations aborts before the main loop when it is false, and
        /// UploadSkippedFilesDatabase does nothing while it is false.
        /// </summary>
        private bool uploadSkippedFilesDatabase;
        /// <summary>
        /// Running count of skipped files across all volumes and disks: sparse and encrypted or
        /// compressed skips from the scans plus files hit by unreadable blocks. Any time it passes
        /// Constants.CorruptFileThreshold the job fails.
        /// </summary>
        private int totalSkippedFiles;
        /// <summary>
        /// Written by both store initialisation calls through their out parameters; whichever call
        /// ran last decides what is rethrown when an upload flag is false.
        /// </summary>
        private Exception fileCorruptedException;
        private Lannoto.WindowsAgent.Providers.Common.Contracts.Data.VersionsToDelete versionToDelete;
        /// <summary>
        /// Collects the cleaned include list and one catalogue entry per scanned volume that had
        /// ranges. UploadFiles serialises it as CustomFileInfo.altj, and the next run reads that
        /// file back in IsSameIncludeFilters; the failed-block lookup also finds catalogue files
        /// through it.
        /// </summary>
        private CustomFileInfo customFileInfo = new CustomFileInfo();
        /// <summary>
        /// The same object as the base class resultEntry, cast to the backup result type; writes
        /// through either reference change the same entry.
        /// </summary>
        private BackupResultEntry backupResultEntry;

        public FlbController(
            Guid jobId,
            FileBackupParameters fileBackupParameters,
            IDiskContents diskContentsProvider,
            IDataTransfer dataTransferProvider,
            IStore storeProvider,
            IVssProvider vssProvider,
            ICbtProvider cbtProvider,
            IFolderPaths folderPaths,
            INtfsParser ntfsParserProvider,
            ITraceSource logger,
            CancellationToken cancellationToken)
            : base(jobId, dataTransferProvider, storeProvider, logger, cancellationToken)
        {
            this.fileBackupParameters = fileBackupParameters;
            this.vssProvider = vssProvider;
            this.cbtProvider = cbtProvider;
            this.folderPaths = folderPaths;
            this.diskContentsProvider = diskContentsProvider;
            this.ntfsParserProvider = ntfsParserProvider;

            // SetOverrides reads files from folderPaths.OverrideFolder, so it has to run after
            // folderPaths is assigned above.
            SetOverrides();
            // Throws when the include list is null or empty, so construction fails before any
            // phase runs.
            SetResultEntryAndPerformFlrBackupInfoCheck();

            skippedFilesProvider = new SkippedFilesProvider(Logger);
        }


        /// <summary>
        /// Each override check below parses a file and, on success, replaces a static value in
        /// Constants for the whole process; a bad file is logged and the previous value stays.
        /// Store initialisation comes last, after realmId has been taken from the parameters.
        /// </summary>
        protected override void PreOperations()
        {
            CheckQueueTimeoutOverride();
            CheckCorruptFileLimitOverride();
            CheckCorruptBlockLimitOverride();
            CheckSplitterBlockSizeOverride();
            SetRealmIdAndInitStoreProvider();
        }

        /// <summary>
        /// Decides whether one disk takes part in the backup. A volume counts when it has a drive
        /// letter and some included directory starts with that letter, compared case-insensitively.
        /// Example: a disk with an NTFS volume C and a FAT volume D, and includes C:\Data and
        /// D:\Photos, returns true with D's volume name excluded, and sets the skippedVolumes field
        /// because D is not NTFS.
        /// </summary>
        private bool IsDiskBackupNeeded(
            List<VolumeDetails> volumeDetailsList,
            List<FlrBackupInfo> flrBackupInfoList,
            out List<string> excludedVolumes)
        {
            // The out parameter hides the field of the same name, so this method never touches the
            // field; the caller merges the returned list into it. The out value stays null
            // whenever the method returns false.
            excludedVolumes = null;
            var diskBackupNeeded = false;
            var volumesToExclude = new List<string>();

            foreach (var volumeDetails in volumeDetailsList)
            {
                var volumeAdded = false;
                // Volumes without a drive letter can never match an include, so they always end up
                // in the exclude list.
                if (!string.IsNullOrEmpty(volumeDetails.DriveLetter))
                {
                    foreach (var backupInfo in flrBackupInfoList)
                    {
                        if (backupInfo.Directory != null &&
                            backupInfo.Directory.StartsWith(volumeDetails.DriveLetter,
                                StringComparison.InvariantCultureIgnoreCase))
                        {
                            // A non-NTFS match does not include the volume, but it records the
                            // skip through the field so MainOperations can add a warning.
                            if (volumeDetails.FileSystemType == FileSystemType.NTFS)
                            {
                                diskBackupNeeded = true;
                                volumeAdded = true;
                            }
                            else
                            {
                                skippedVolumes = true;
                            }
                        }
                    }
                }

                // A volume is excluded unless at least one include matched it and it is NTFS.
                if (!volumeAdded)
                {
                    volumesToExclude.Add(volumeDetails.VolumeName);
                }
            }

            if (diskBackupNeeded)
            {
                excludedVolumes = new List<string>();
                excludedVolumes.AddRange(volumesToExclude);
            }

            return diskBackupNeeded;
        }

        /// <summary>
        /// Logs an MD5 hash of the include list's JSON instead of the paths themselves; the same
        /// serialise-then-hash approach is what IsSameIncludeFilters uses to compare include lists
        /// between versions. A null list logs nothing.
        /// </summary>
        private void LogIncludedFolders(List<FlrBackupInfo> flrBackupInfoList)
        {
            if (flrBackupInfoList == null)
            {
                return;
            }

            var includedDirectoriesInfo = EncryptionHelpers.GetMd5Hash(JsonConvert.SerializeObject(flrBackupInfoList));
            Logger.Info($"Included directory object hash: {includedDirectoriesInfo}", this, nameof(LogIncludedFolders));
        }

        protected override void MainOperations()
        {
            Logger.Info("Starting main operations...", this, nameof(MainOperations));

            // From here on only the cleaned list is used; entries with environment variables are
            // replaced by one entry per expanded folder, so the count can differ from the
            // parameters.
            var cleanedFlrBackupInfoList = CleanPathsFromEnvironmentVariables(fileBackupParameters.FlrBackupInfoList);

            LogIncludedFolders(cleanedFlrBackupInfoList);
            // A deep copy is stored so the list uploaded in CustomFileInfo.altj reflects the
            // includes as cleaned at this point; the next run hashes it against its own cleaned
            // list.
            customFileInfo.FlrBackupInfos = cleanedFlrBackupInfoList.DeepClone();

            // Map of physical disks to their partitions, used below to filter the disks to prepare
            // and by CheckForGptPartition.
            var systemDisks = diskContentsProvider.GetDisksAndPartitions();

            // Volume details are grouped per physical disk; a disk whose Index does not parse as
            // an integer throws here.
            foreach (var systemDisk in diskContentsProvider.GetVolumeDetails(false))
            {
                var volumes = systemDisk.Value;
                if (IsDiskBackupNeeded(
                    volumes,
                    cleanedFlrBackupInfoList,
                    out var excludedVolumesForDisk))
                {
                    // Only disks that need a backup contribute their excluded volumes, so volumes
                    // on disks that are not selected never appear in the exclude list.
                    var diskIndex = int.Parse(systemDisk.Key.Index);
                    diskIndexes.Add(diskIndex);
                    excludedVolumes.AddRange(excludedVolumesForDisk);
                }
            }

            CheckCancellationToken();

            var suitablePhysicalDisks = systemDisks.Keys
                .Where(disk => diskIndexes.Contains(int.Parse(disk.Index)))
                .ToList();

            // Reached when no NTFS volume holds any included folder, for example when every
            // include is on a volume without a drive letter or on a non-NTFS volume.
            if (suitablePhysicalDisks.Count == 0)
            {
                throw new LannotoError(nameof(WindowsAgentStrings.NoDisksFoundToBackup), typeof(WindowsAgentStrings));
            }

            // Sets versionTimeStamp and realmId; StoreProviderOperations and every later path
            // lookup depend on both, so this call has to stay before the session starts.
            SetMainOperationVariablesAndLogTimeStamp();
            CheckCancellationToken();
            StoreProviderOperations();
            // Throws when none of the non-empty included directories exists, and may only add
            // warnings otherwise; it runs after the store session is open so the warnings land in
            // the same result entry.
            CheckIfAllIncludedFoldersExist(cleanedFlrBackupInfoList);
            CheckForConflictingFolders(cleanedFlrBackupInfoList);
            CheckCancellationToken();

            MachineLayout machineLayout = null;
            Providers.Common.Contracts.Data.BackupResultEntry previousResult = null;

            // Becomes true once the layout with its snapshots is prepared; the catch block uses it
            // to decide whether snapshots from this run have to be removed.
            var sourceVolumeMounted = false;

            // Totals summed over all disks in the main loop and copied into the result entry after
            // every disk is done.
            long totalBackedUpChanges = 0;
            long totalOriginalSourceSize = 0;
            long totalAfterCompressionSize = 0;
            // Counters summed from each volume scan, used for the all-skipped check and for the
            // warning texts after the first disk loop.
            ulong totalSparseFilesSkipped = 0;
            ulong totalCompOrEncFilesSkipped = 0;
            ulong totalSpecialFiles = 0;
            ulong totalFilesMatchingFilters = 0;
            var diskDetailsDictionary = new Dictionary<int, DiskBackupInfo>();

            try
            {
                Logger.Info("Preparing layout...", this, nameof(MainOperations));
                UpdateProgress(JobCodes.BackupPartitionDiskAndGettingSnapshots, true);

                // Excluded volumes are passed in so the layout leaves them out; the disk areas it
                // returns carry the shadow copy details that are used below for scanning, CBT and
                // result snapshot IDs.
                machineLayout = diskContentsProvider.PrepareDiskLayout(suitablePhysicalDisks, excludedVolumes);
                CheckCancellationToken();
                sourceVolumeMounted = true;

                // The newest version overall, handed to SetupBackupSession; the per-disk lookups
                // below use the disk identifier and metadata instead.
                var latestVersion = storeProvider.BackupResultsOperations.GetLatestVersion();

                foreach (var entry in machineLayout.PhysicalDisks)
                {
                    var physicalDiskLayout = entry.Value;
                    var physicalDiskDetails = physicalDiskLayout.PhysicalDiskDetails;
                    var size = long.Parse(physicalDiskDetails.Size);
                    // The identifier is "Disk " plus the layout key, and the metadata joins the
                    // PNP ID and serial with a double dash. Together they find this disk's
                    // previous version, so a disk that moves to another index or changes serial is
                    // treated as having no previous version.
                    var diskIdentifier = $"Disk {entry.Key}";
                    var diskMetadata = $"{physicalDiskDetails.Pnpid}--{physicalDiskDetails.PSerial}";

                    // CheckForGptPartition stops setting the flag once set, so after one disk is
                    // found to need UEFI the partition check is skipped for the remaining disks.
                    if (!backupResultEntry.MachineRequiresUefi)
                    {
                        CheckForGptPartition(systemDisks, entry);
                    }

                    // A UEFI machine is rejected on Windows Server 2008 R2; the check sits inside
                    // the loop, so it fires on the first disk after the flag is set.
                    if (backupResultEntry.MachineRequiresUefi && OsHelpers.IsLocalWindows2008R2(folderPaths))
                    {
                        throw new LannotoError("Win2008R2GptBackupNotSupported", typeof(WindowsAgentStrings));
                    }

                    // figure out if we need a full copy
                    var needFullCopy = false;
                    // An empty changes map means no CBT data is used; it is replaced by the file
                    // ranges later, which makes the transfer read every included range of the
                    // disk.
                    var changes = new SortedDictionary<long, long>();
                    var fileRanges = new SortedDictionary<long, long>();

                    var previousVersionTimestamp = storeProvider.BackupResultsOperations.GetLatestVersion(diskIdentifier, diskMetadata);

                    CheckCancellationToken();

                    // Three cases: no previous version gives a full copy; EnforceFullBackup gives
                    // a full copy even though a previous version exists; otherwise the backup is
                    // incremental and CBT is used unless a full scan is forced by parameters, a
                    // changed layout or changed includes.
                    if (previousVersionTimestamp == DateTime.MinValue)
                    {
                        Logger.Info("NO PREVIOUS CHANGES - DEFAULTING TO FULL COPY", this, nameof(MainOperations));
                        needFullCopy = true;
                    }
                    else if (fileBackupParameters.EnforceFullBackup)
                    {
                        Logger.Info("ENFORCING FULL BACKUP (not incremental) FROM BACKUP PARAMS", this, nameof(MainOperations));
                        Logger.Info($"(Actually retrieved previous timestamp: {previousVersionTimestamp.ToLongDateString()} {previousVersionTimestamp.ToLongTimeString()})", this, nameof(MainOperations));
                        needFullCopy = true;

                        // Cleared so the DiskBackupInfo built below records no previous version,
                        // matching a disk that was never backed up.
                        previousVersionTimestamp = DateTime.MinValue;
                    }
                    else
                    {
                        Logger.Info($"Retrieved previous timestamp: {previousVersionTimestamp.ToLongDateString()} {previousVersionTimestamp.ToLongTimeString()}", this, nameof(MainOperations));

                        Logger.Info("Getting previous result data...", this, nameof(MainOperations));
                        // A full scan keeps the backup incremental but leaves the changes map
                        // empty, so every included file range is read and compared instead of
                        // trusting CBT.
                        var enforceFullScan = fileBackupParameters.EnforceFullScan;

                        if (enforceFullScan)
                        {
                            Logger.Info("Enforcing full scan for changes (but incremental backup) from backup parameters.", this, nameof(MainOperations));
                        }
                        else
                        {
                            // The previous result is fetched only on this path. The variable lives
                            // outside the per-disk loop, so the value from the last disk that
                            // fetched it is what DeleteOlderShadowCopies later receives; it stays
                            // null when no disk reached here.
                            previousResult = storeProvider.BackupResultsOperations.GetResult(previousVersionTimestamp);

                            // Compares the stored disk size, volume count, offsets and capacities
                            // with the current layout; a failed metadata download also counts as a
                            // change.
                            if (!IsSameAsPreviousDiskLayout(physicalDiskLayout, diskIdentifier, previousVersionTimestamp))
                            {
                                Logger.Info("Disk layout changed. Enforcing full scan for changes (but incremental backup).", this, nameof(MainOperations));
                                enforceFullScan = true;
                            }

                            // The include comparison is skipped once a full scan is already
                            // forced, which saves downloading the previous CustomFileInfo.altj.
                            if (!enforceFullScan && !IsSameIncludeFilters(previousVersionTimestamp, cleanedFlrBackupInfoList))
                            {
                                Logger.Info("Backup include filters changed. Enforcing full scan for changes (but incremental backup).", this, nameof(MainOperations));
                                enforceFullScan = true;
                            }
                        }

                        if (!enforceFullScan)
                        {
                            Logger.Info("Getting CBT changes...", this, nameof(MainOperations));
                            UpdateProgress(JobCodes.DiskAnalysis, true);

                            // GetCbtChanges returns an empty map on any error, which the code
                            // below treats the same as a full scan.
                            changes = GetCbtChanges(entry.Value, previousResult, excludedVolumes);
                            // Adds back the blocks that failed to read in the previous version so
                            // they are read again; this does nothing when the map is empty, since
                            // a full scan reads them anyway.
                            changes = HandleErrorInCBTChanges(changes, diskIdentifier, previousVersionTimestamp);
                        }
                    }

                    CheckCancellationToken();
                    // Takes the value reported by the last JoinFileRanges call for this disk and
                    // becomes the disk's BackupVolumesSize.
                    long totalRangesSize = 0;

                    foreach (var volume in entry.Value.DiskAreaDetails.Values)
                    {
                        if (!excludedVolumes.Contains(volume.VolumeName, StringComparer.OrdinalIgnoreCase))
                        {
                            // Disk areas without a volume name, such as raw areas outside volumes,
                            // are not scanned for files.
                            if (volume.VolumeName != null)
                            {
                                // A compressed volume stops the whole job rather than being
                                // skipped.
                                if (volume.VolumeDetails.IsCompressedVolume)
                                {
                                    throw new LannotoError("CompressedVolumeDetected", typeof(WindowsAgentStrings));
                                }

                                var resultEntryToAdd = new OperatingVolume
                                {
                                    VolumeLetter = volume.VolumeDetails?.DriveLetter,
                                    VolumeName = volume.VolumeName
                                };

                                // Returns null for areas without snapshot support, and otherwise
                                // the ranges and counters for files that match the includes on
                                // this volume.
                                var fileInfo = PerformVolumeScanAndCreateCatalogue(
                                    diskIdentifier,
                                    cleanedFlrBackupInfoList,
                                    volume);

                                if (fileInfo != null)
                                {
                                    // Only volumes that contribute at least one range are reported
                                    // as operating volumes and counted in the totals.
                                    if (fileInfo.IncludedRanges.Count > 0)
                                    {
                                        resultEntry.OperatingVolumes.Add(resultEntryToAdd);
                                        JoinFileRanges(fileRanges, fileInfo.IncludedRanges, out totalRangesSize);
                                        totalSparseFilesSkipped += fileInfo.SkippedSparseFiles;
                                        totalFilesMatchingFilters += fileInfo.FilesMatchingFilters;
                                        totalSpecialFiles += fileInfo.IncludedSpecialFiles;
                                        totalCompOrEncFilesSkipped += fileInfo.SkippedEncryptedOrCompressedFiles;
                                        // Scan skips are added to the same counter as corrupt
                                        // files found later, so both kinds share
                                        // Constants.CorruptFileThreshold; the check follows every
                                        // volume, so the job stops as soon as the sum goes past
                                        // it.
                                        totalSkippedFiles += (int)(fileInfo.SkippedSparseFiles + fileInfo.SkippedEncryptedOrCompressedFiles);
                                    }
                                }

                                if (totalSkippedFiles > Constants.CorruptFileThreshold)
                                {
                                    throw new LannotoError("TooManySkippedFilesDetected", typeof(WindowsAgentStrings),
                                        Constants.CorruptFileThreshold.ToString());
                                }
                            }
                        }
                    }

                    // Repeated for each disk while the field is set; the extended error is
                    // therefore added once per disk.
                    if (skippedVolumes)
                    {
                        var skippedVolumesEntry = new ErrorInfo("BackupSucceededWithWarnings", typeof(WindowsAgentStrings));
                        backupResultEntry.Result = ResultType.Warning;
                        backupResultEntry.DbErrorText = skippedVolumesEntry.ToJsonString();
                        var extendedErr = new ErrorInfo("IncludedFolderOnUnsupportedVolumeType", typeof(WindowsAgentStrings));
                        backupResultEntry.ExtendedErrors.Add(extendedErr.ToJsonString());
                    }

                    // Without CBT data the file ranges themselves become the change map; with CBT
                    // data only the parts of the changes that overlap included files are kept.
                    if (changes == null || changes.Count == 0)
                    {
                        changes = fileRanges;
                    }
                    else
                    {
                        changes = RemoveExtraChanges(changes, fileRanges, Logger);
                    }

                    // One entry per disk; the whole dictionary is handed to SetupBackupSession
                    // before any disk is transferred, so all per-disk decisions must be made in
                    // the loop above.
                    var diskBackupInfo = new DiskBackupInfo
                    {
                        Changes = changes,
                        DiskSize = size,
                        DiskMetadata = diskMetadata,
                        BackupVolumesSize = totalRangesSize,
                        FullBackupNoIncremental = needFullCopy,
                        PreviousVersionTimestamp = previousVersionTimestamp
                    };

                    diskDetailsDictionary[entry.Key] = diskBackupInfo;
                }

                // Counted from the prepared layout, so it includes disks whose volumes produced no
                // ranges.
                numOfDisksToProcess = machineLayout.PhysicalDisks.Count;

                // Fails when every matching file apart from special files was skipped. Example: 10
                // matching files, 2 special, 5 sparse and 3 encrypted or compressed skips gives 8
                // on both sides, so the job fails; with no matching files and no skips both sides
                // are 0 and it also fails.
                if (totalFilesMatchingFilters - totalSpecialFiles == totalCompOrEncFilesSkipped + totalSparseFilesSkipped)
                {
                    throw new LannotoError(nameof(WindowsAgentStrings.AllSelectedFilesSkipped), typeof(WindowsAgentStrings));
                }

                // Sparse skips only turn the result into a warning when the parameters ask for it;
                // otherwise they still count toward the threshold but leave no message.
                if (totalSparseFilesSkipped > 0 && fileBackupParameters.WarnSkippedSparseFiles)
                {
                    var sparseError = new ErrorInfo("BackupSucceededWithWarnings", typeof(WindowsAgentStrings));
                    backupResultEntry.Result = ResultType.Warning;
                    backupResultEntry.DbErrorText = sparseError.ToJsonString();

                    var extendedErr = new ErrorInfo("SkippedSparseFilesIncTotal", typeof(WindowsAgentStrings),
                        totalSparseFilesSkipped.ToString(),
                        totalFilesMatchingFilters.ToString());
                    backupResultEntry.ExtendedErrors.Add(extendedErr.ToJsonString());
                }

                // Same rule as for sparse files, controlled by its own parameter; when both fire,
                // the second overwrites DbErrorText with the same warning text and both extended
                // errors remain.
                if (totalCompOrEncFilesSkipped > 0 && fileBackupParameters.WarnSkippedCompOrEnc)
                {
                    var compErroror = new ErrorInfo("BackupSucceededWithWarnings", typeof(WindowsAgentStrings));
                    backupResultEntry.Result = ResultType.Warning;
                    backupResultEntry.DbErrorText = compErroror.ToJsonString();

                    var extendedErr = new ErrorInfo("SkippedEncryptedOrCompressedFilesIncTotal", typeof(WindowsAgentStrings),
                        totalCompOrEncFilesSkipped.ToString(),
                        totalFilesMatchingFilters.ToString());
                    backupResultEntry.ExtendedErrors.Add(extendedErr.ToJsonString());
                }

                UpdateProgress(JobCodes.BackupInProgress, true);

                if (numOfDisksToProcess == 0)
                {
                    throw new LannotoError(nameof(WindowsAgentStrings.NoDisksFoundToBackup), typeof(WindowsAgentStrings));
                }

                try
                {
                    // Opens the per-disk backup state for all disks at once; it must come after
                    // every DiskBackupInfo is built and before any StartDiskBackup call.
                    storeProvider.SetupBackupSession(jobId, diskDetailsDictionary, false, cancellationToken, latestVersion);
                }
                catch (Store.Contracts.ResetException)
                {
                    // A reset means the stored results can no longer be trusted, so the results
                    // upload at the end is turned off before the exception is passed on.
                    Logger.Error($"Caught reset exception, will not upload results file at the end of the backup", this, nameof(MainOperations));
                    uploadResultFile = false;
                    throw;
                }

                // The skipped files database setup only records its outcome, so the job stops here
                // rather than there when that setup reported a corrupted file; the stored
                // exception is rethrown because it carries the remediation text.
                if (!uploadSkippedFilesDatabase)
                {
                    if (fileCorruptedException != null)
                    {
                        throw fileCorruptedException;
                    }
                    throw new LannotoError("FailedToDownloadFile", typeof(WindowsAgentStrings));
                }

                Logger.Info("Layout prepared, VSS taken. Starting main loop...", this, nameof(MainOperations));

                // main loop
                foreach (var entry in machineLayout.PhysicalDisks)
                {
                    ErrorHelper.StartRegion(Logger, $"PROCESSING DISK {entry.Key}", this);

                    var start = DateTime.UtcNow;

                    // Checked at the start of each disk, so an abort takes effect between disk
                    // transfers, not in the middle of one.
                    if (isControllerAbortCalled)
                    {
                        throw new OperationCanceledException();
                    }

                    Logger.Info($"Getting global stream for physical disk {entry.Key}...", this, nameof(MainOperations));
                    var diskMetadata = diskDetailsDictionary[entry.Key].DiskMetadata;
                    var diskIdentifier = $"Disk {entry.Key}";

                    Logger.Info("Disk Identifier: " + diskIdentifier, this, nameof(MainOperations));

                    Logger.Info("Getting previous mapping data...", this, nameof(MainOperations));

                    // Paired with EndDiskBackup at the end of this iteration; both use the same
                    // metadata and identifier.
                    storeProvider.StartDiskBackup(diskMetadata, diskIdentifier);

                    Logger.Info("Updating snapshot IDs in results", this, nameof(MainOperations));

                    // Snapshot IDs of this run are stored per volume in the result; the next run's
                    // GetCbtChanges finds its baseline by volume name here, and its
                    // DeleteOlderShadowCopies removes these snapshots once that run has finished.
                    foreach (var kvp in entry.Value.DiskAreaDetails.Where(d => d.Value.VssSupported))
                    {
                        var diskAreaDetails = kvp.Value;

                        if (diskAreaDetails.ShadowCopyDetails != null)
                        {
                            var snapshotDetailsEntry = new SnapshotDetails
                            {
                                DiskIdentifier = diskIdentifier,
                                Volume = diskAreaDetails.VolumeName,
                                SnapshotId = diskAreaDetails.ShadowCopyDetails.SnapshotId.ToString()
                            };

                            backupResultEntry.SnapshotDetails.Add(snapshotDetailsEntry);
                        }
                    }

                    var physicalDiskBackupInfo = diskDetailsDictionary[entry.Key];
                    // The disk's reported sector size is parsed from text and passed to the global
                    // stream so reads line up with the device.
                    var physicalSectorSize = int.Parse(entry.Value.PhysicalDiskDetails.BytesPerSector);

                    Logger.Info($"Using sector size: {physicalSectorSize}", this, nameof(MainOperations));

                    var changesDictionary = physicalDiskBackupInfo.Changes;
                    // Empty only when the disk had neither CBT changes nor file ranges, since the
                    // change map fell back to the file ranges above.
                    var isFullScan = changesDictionary == null || changesDictionary.Count < 1;
                    var isCompleteBackup = physicalDiskBackupInfo.FullBackupNoIncremental;
                    // Built from versionTimeStamp, so this version's metadata file is the one
                    // later read back by the next run's GetFailedRangesToRetry and
                    // IsSameAsPreviousDiskLayout.
                    var metadataFilePath = storeProvider.GetMetadataFilePath(realmId, diskIdentifier, versionTimeStamp);
                    // The stream is disposed when the transfer and the metadata write are done,
                    // before the failed blocks are examined.
                    using (var globalStream = diskContentsProvider.GetGlobalStream(entry.Value.PhysicalDiskDetails.DeviceId, physicalSectorSize, entry.Value.DiskAreaDetails, excludedVolumes, isFullScan))
                    {
                        Logger.Info($"Starting backup transfer for physical disk {entry.Key}", this, nameof(MainOperations));

                        var corruptedBlocksOverride = 0;
                        // The corrupt block override applies only to the disk numbers it lists;
                        // other disks pass 0.
                        if (corruptedBlocksOverrideDetails != null &&
                            corruptedBlocksOverrideDetails.DiskNumbers.Contains(entry.Key))
                        {
                            Logger.Info(
                                $"Setting corrupted blocks override for disk to {corruptedBlocksOverrideDetails.NumCorruptedBlocks}",
                                this, nameof(MainOperations));
                            corruptedBlocksOverride = corruptedBlocksOverrideDetails.NumCorruptedBlocks;
                        }

                        // Reads the given change map through the global stream and writes it to
                        // the store, with the encryption key, bandwidth limit and concurrency
                        // taken from the parameters.
                        dataTransferProvider.BackupTransferDisk(diskIdentifier, diskMetadata,
                            fileBackupParameters.EncryptionKey, globalStream, isCompleteBackup, true,
                            changesDictionary, fileBackupParameters.maxKiloBitsPerSecond, fileBackupParameters.ConcurrentWrites,
                            corruptedBlocksOverride);

                        // The byte counts are read right after this disk's transfer and become
                        // this disk's changed and transferred bytes.
                        var bytesInput = dataTransferProvider.GetBytesReadFromSource();
                        var bytesOutput = dataTransferProvider.GetBytesWrittenToDestination();

                        Logger.Info($"Setting version metadata in mapping file for {entry.Key}", this, nameof(MainOperations));
                        // Writes the layout of this disk and the excluded volumes into the
                        // version's metadata file, which a later run compares against in
                        // IsSameAsPreviousDiskLayout.
                        storeProvider.MetadataOperations.SetVersionMetadata(metadataFilePath, diskIdentifier, entry.Value, excludedVolumes);

                        Logger.Info($"Completed backup transfer for physical disk {entry.Key}", this, nameof(MainOperations));

                        if (isDebugOutputOverride)
                        {
                            var snapShots = new SortedList<string, ShadowCopyDetails>();
                            foreach (var kvp in entry.Value.DiskAreaDetails.Where(d => d.Value.VssSupported))
                            {
                                var diskAreaDetails = kvp.Value;
                                snapShots.Add(diskAreaDetails.VolumeName, diskAreaDetails.ShadowCopyDetails);
                            }
                        }

                        // Whole seconds spent on this disk, from before the exclusive checks to
                        // after the transfer.
                        var duration = DateTime.UtcNow.Subtract(start).TotalSeconds;
                        // Original size counts the full length of included volumes and of areas
                        // without volume details; used size subtracts their free space.
                        var diskOriginalSizeToIncludeInResults = GetOriginalBackupSize(entry.Value, excludedVolumes);
                        var usedSpaceSize = GetUsedBackupSize(entry.Value, excludedVolumes);
                        var changedBytesIncludingZeros = bytesInput;

                        // create the result for this disk
                        var diskResult = new DiskResult
                        {
                            TransferredBytes = bytesOutput,
                            ChangedBytes = changedBytesIncludingZeros,
                            Duration = (int)duration,
                            OriginalSize = diskOriginalSizeToIncludeInResults,
                            UsedSize = usedSpaceSize,
                            FullFileAvailable = isCompleteBackup,
                            FullScanPerformed = isFullScan,
                            DiskIdentifier = diskIdentifier,
                            DiskMetadata = diskMetadata
                        };

                        backupResultEntry.DiskResults.Add(diskResult);

                        totalBackedUpChanges += changedBytesIncludingZeros;
                        totalOriginalSourceSize += diskResult.OriginalSize;
                        totalAfterCompressionSize += bytesOutput;
                    }

                    // check if there's an issue with reading some blocks
                    var changesFailedBlocks = dataTransferProvider.GetFailedBlocks();
                    // Warnings turn the result into a warning even when no block failed; the
                    // failed blocks themselves are handled below.
                    var changesFailedWarnings = dataTransferProvider.GetWarnings();
                    if (changesFailedWarnings.Count > 0 || changesFailedBlocks.Count > 0)
                    {
                        var changedWarningRead =
                            new ErrorInfo("BackupSucceededWithWarnings", typeof(WindowsAgentStrings));

                        backupResultEntry.Result = ResultType.Warning;
                        backupResultEntry.DbErrorText = changedWarningRead.ToJsonString();
                        backupResultEntry.ExtendedErrors.AddRange(changesFailedWarnings);
                    }

                    // Save metadata

                    storeProvider.MetadataOperations.AddFailedBlocks(metadataFilePath, changesFailedBlocks);

                    // FRNs already counted on this disk, so several failed blocks in the same file
                    // count as one skipped file.
                    var failedFiles = new List<ulong>();
                    foreach (var failedBlock in changesFailedBlocks)
                    {
                        try
                        {
                            // Finds the disk area that holds the failed block, then the catalogue
                            // saved for that volume, and loads it with the volume's starting
                            // offset so the block can be mapped to a file record.
                            var failedArea = Utilities.FindDiskArea(entry.Value.DiskAreaDetails, failedBlock);
                            var volume = failedArea.Value.VolumeDetails;
                            var volumeArea = this.customFileInfo.FileCatalogues.FirstOrDefault(x => x.VolumeInfo.VolumeName == volume.VolumeName);

                            if (!this.ntfsParserProvider.LoadFromFile(volumeArea.LocalFilePath, volume.StartingOffset))
                            {
                                throw new Exception("Failed to load file catalogue for volume " +
                                                    volumeArea.VolumeInfo.VolumeName + ".");
                            }

                            // An FRN of 0 is treated as no file found for that block.
                            var failedFileFrn = ntfsParserProvider.FindFileFrnFromBlockPosition(failedBlock);
                            if (failedFileFrn == 0)
                            {
                                throw new Exception("Failed to find file in volume " + volumeArea.VolumeInfo.VolumeName + ".");
                            }

                            if (!failedFiles.Contains(failedFileFrn))
                            {
                                var failedFullPath = ntfsParserProvider.GetFilePath(failedFileFrn);
                                if (string.IsNullOrEmpty(failedFullPath))
                                {
                                    throw new Exception(
                                        $"Failed to find file name for FRN {failedFileFrn} in volume {volumeArea.VolumeInfo.VolumeName}.");
                                }

                                totalSkippedFiles++;
                                failedFiles.Add(failedFileFrn);

                                // An existing entry keeps its Ignored flag; the last argument
                                // tells AddSkippedFile whether the file was not yet in the
                                // database.
                                var skippedFile = skippedFilesProvider.GetSkippedFile(volumeArea.VolumeInfo.VolumeSerialNumber, failedFullPath);
                                var skippedFileIsIgnored = skippedFile != null && skippedFile.Ignored;

                                skippedFilesProvider.AddSkippedFile(volumeArea.VolumeInfo, failedFullPath, backupResultEntry.VersionTimestamp,
                                    SkippedFileReason.Corrupt, skippedFileIsIgnored, skippedFile == null);

                                Logger.Warn("File " + Utilities.MaskFilePaths(failedFullPath) + " skipped. Reason: Corrupt file", this, nameof(MainOperations));

                                // Thrown inside the try, but the catch filter below no longer
                                // matches once the count is over the threshold, so this error
                                // leaves the loop and fails the job.
                                if (totalSkippedFiles > Constants.CorruptFileThreshold)
                                {
                                    throw new LannotoError("TooManySkippedFilesDetected", typeof(WindowsAgentStrings), Constants.CorruptFileThreshold.ToString());
                                }
                            }
                            // The parser is disposed after each lookup, so every failed block
                            // loads its catalogue again.
                            ntfsParserProvider.Dispose();
                        }
                        catch (Exception ex) when (totalSkippedFiles <= Constants.CorruptFileThreshold)
                        {
                            // Reached for lookup failures while the skipped count is within the
                            // threshold; the block is reported by position instead of by file name
                            // and the loop goes on with the next block.
                            Logger.Warn($"Failed to lookup file name corresponding to block {failedBlock}.", ex, this);
                            var extendedErr = new ErrorInfo("CannotReadFromSource", typeof(WindowsAgentStrings), failedBlock.ToString());
                            backupResultEntry.ExtendedErrors.Add(extendedErr.ToJsonString());
                        }
                    }
                    // Counts only files found on this disk, while the total in the message is for
                    // all disks.
                    if (failedFiles.Count > 0)
                    {
                        // An existing warning keeps its DbErrorText, so an earlier, more specific
                        // text is not replaced.
                        if (backupResultEntry.Result != ResultType.Warning)
                        {
                            var failedFileError = new ErrorInfo("BackupSucceededWithWarnings", typeof(WindowsAgentStrings));
                            backupResultEntry.Result = ResultType.Warning;
                            backupResultEntry.DbErrorText = failedFileError.ToJsonString();
                        }

                        var extendedErr = new ErrorInfo("SkippedCorruptFilesIncTotal", typeof(WindowsAgentStrings),
                            failedFiles.Count.ToString(),
                            totalFilesMatchingFilters.ToString());
                        backupResultEntry.ExtendedErrors.Add(extendedErr.ToJsonString());
                    }

                    //clean up
                    storeProvider.EndDiskBackup(realmId, diskMetadata, diskIdentifier, fileBackupParameters.EncryptionKey);

                    // EndDiskBackup runs just before this, so each disk is closed in the store
                    // before the next one starts.
                    ErrorHelper.EndRegion(Logger, $"FINISHED PROCESSING DISK {entry.Key}", this);

                    processedDisks++;
                }

                // The transaction opened in StoreProviderOperations is committed and the database
                // closed before the upload below reads the file.
                skippedFilesProvider.CommitTransaction();
                skippedFilesProvider.Dispose();

                // Uploads the custom file information and every saved catalogue; done for every
                // completed run, not just warnings.
                UploadFiles();

                // The skipped files database is only sent when something went wrong; a clean run
                // leaves the stored database as it was.
                if (resultEntry.Result == ResultType.Failure ||
                    resultEntry.Result == ResultType.Warning)
                {
                    // A checksum mismatch that survives one merge gets a full second attempt;
                    // anything other than Success on that attempt, including Skipped, fails the
                    // job.
                    var skippedFilesUploadResult = UploadSkippedFilesDatabase();
                    if (skippedFilesUploadResult == SkippedFilesUploadResult.ChecksumMismatch)
                    {
                        if (UploadSkippedFilesDatabase() != SkippedFilesUploadResult.Success)
                        {
                            throw new LannotoError("FailedToMergeSkippedDatabases", typeof(WindowsAgentStrings));
                        }
                    }
                }

                // Ends the file part of the backup only after every disk, the uploads and the
                // database merge are done.
                storeProvider.FinishAllFilesBackup();

                // Warnings gathered by the disk contents provider during the whole job are added
                // once, after all disks.
                var changesFinalWarnings = diskContentsProvider.GetWarnings();
                if (changesFinalWarnings.Count > 0)
                {
                    var changedWarningFinal =
                        new ErrorInfo("BackupSucceededWithWarnings", typeof(WindowsAgentStrings));

                    backupResultEntry.Result = ResultType.Warning;
                    backupResultEntry.DbErrorText = changedWarningFinal.ToJsonString();
                    backupResultEntry.ExtendedErrors.AddRange(changesFinalWarnings);
                }

                backupResultEntry.OriginalSize = totalOriginalSourceSize;
                backupResultEntry.ChangedBytes = totalBackedUpChanges;
                backupResultEntry.CompressedSize = totalAfterCompressionSize;

                // When the job reuses existing shadow copies they are left alone; otherwise older
                // snapshots are deleted, by the debug rule or by the previous result.
                if (!existingShadowCopyOverride)
                {
                    if (isDebugShadowCopyOverride)
                    {
                        DeleteOlderShadowCopiesDebug();
                    }
                    else
                    {
                        DeleteOlderShadowCopies(previousResult);
                    }
                }
                else
                {
                    Logger.Info("Skipped deletion of shadow copies due to existingShadowCopyOverride", this, nameof(MainOperations));
                }
            }
            catch (Exception mainOperationException)
            {
                Logger.Fatal("Failed to perform main operations", mainOperationException, this, nameof(MainOperations));
                try
                {
                    if (sourceVolumeMounted && machineLayout != null && !existingShadowCopyOverride)
                    {
                        UpdateProgress(JobCodes.RemovingShadowCopies, true);
                        CleanupShadowCopies(machineLayout);
                    }
                    else if (existingShadowCopyOverride)
                    {
                        Logger.Info("Skipped cleanup of shadow copies due to existingShadowCopyOverride", this, nameof(MainOperations));
                    }
                }
                catch (Exception shadowException)
                {
                    Logger.Error("Cannot delete current snapshots.", shadowException, this, nameof(MainOperations));
                }

                throw;
            }
            finally
            {
                // Runs on both paths, so the parser and the skipped files database are released
                // even when an exception leaves the loop early.
                ntfsParserProvider.Dispose();
                skippedFilesProvider.Dispose();
            }
        }

        /// <summary>
        /// Returns Skipped when uploads are off or the merge download fails, Success on a clean
        /// upload, and otherwise what the forced upload after a merge returned. On a checksum
        /// mismatch it downloads the newest stored database, merges it into the local one and
        /// uploads again with the extra flag set.
        /// </summary>
        private SkippedFilesUploadResult UploadSkippedFilesDatabase()
        {
            var skippedFilesUploadResult = SkippedFilesUploadResult.Skipped;
            if (uploadSkippedFilesDatabase)
            {
                var uploadedDatabase = storeProvider.UploadSkippedFilesDatabase(realmId, fileBackupParameters.EncryptionKey, cancellationToken);
                if (uploadedDatabase == SkippedFilesUploadResult.ChecksumMismatch)
                {
                    //Could happen if some other machine manages to upload in the time from when we activate the activator until we upload
                    Logger.Warn("Checksum mismatch, the database on SBL might have been modified starting merge", this, nameof(UploadSkippedFilesDatabase));

                    // The newest stored database path for this realm; the download writes to it
                    // and the merge reads from it.
                    var latestFilePath = storeProvider.GetLatestSkippedFilesDatabasePath(realmId);

                    if (storeProvider.DownloadSkippedFilesDatabase(latestFilePath, realmId, fileBackupParameters.EncryptionKey, cancellationToken))
                    {
                        var localDatabaseFilePath = storeProvider.GetSkippedFilesDatabasePath(realmId);
                        // The local database takes in the entries of the downloaded one before the
                        // second upload.
                        skippedFilesProvider.MergeDatabase(localDatabaseFilePath, latestFilePath);
                        skippedFilesUploadResult = storeProvider.UploadSkippedFilesDatabase(realmId, fileBackupParameters.EncryptionKey, cancellationToken, true);
                        Logger.Info("Successfully merged and uploaded skipped files database", this, nameof(UploadSkippedFilesDatabase));
                    }
                    else
                    {
                        // Without the remote copy no merge can happen, so the local database is
                        // not sent and the caller treats this as a failure on the retry.
                        skippedFilesUploadResult = SkippedFilesUploadResult.Skipped;
                        Logger.Warn("Could not download latest skipped file database", this, nameof(UploadSkippedFilesDatabase));
                    }
                }
                else if (uploadedDatabase == SkippedFilesUploadResult.Success)
                {
                    skippedFilesUploadResult = SkippedFilesUploadResult.Success;
                }
            }
            else
            {
                skippedFilesUploadResult = SkippedFilesUploadResult.Skipped;
            }

            return skippedFilesUploadResult;
        }

        /// <summary>
        /// Copies every range of one volume into the disk-wide map, overwriting any range with the
        /// same start. The out value covers only this call's ranges. Example: ranges {100:50,
        /// 400:20} give a total of 70.
        /// </summary>
        private void JoinFileRanges(SortedDictionary<long, long> globalIncludedRanges, SortedDictionary<long, long> fileRanges, out long totalRangesSize)
        {
            totalRangesSize = 0;
            foreach (var fileRange in fileRanges)
            {
                globalIncludedRanges[fileRange.Key] = fileRange.Value;
                totalRangesSize += fileRange.Value;
            }
        }

        private void UploadFiles()
        {
            // Serialised at the end of the job, after every volume scan has added its catalogue.
            var customFileInfoJson = JsonConvert.SerializeObject(customFileInfo);
            var customFileInfoPath = storeProvider.GetCustomFileInfoPath();

            try
            {
                // A failed write is only logged; the upload below still runs with whatever is at
                // that path.
                File.WriteAllText(customFileInfoPath, customFileInfoJson);
            }
            catch (Exception ex)
            {
                Logger.Warn("Failed to create custom file information JSON file.", ex, this, nameof(UploadFiles));
            }

            // Uploaded under a fixed name that IsSameIncludeFilters downloads in the next run.
            storeProvider.UploadFile(customFileInfoPath, "CustomFileInfo.altj", fileBackupParameters.EncryptionKey);

            foreach (var catalogue in customFileInfo.FileCatalogues)
            {
                var volumeInfo = catalogue.VolumeInfo;
                // Each catalogue is stored under its volume name, normalised for use as a file
                // name.
                storeProvider.UploadFile(catalogue.LocalFilePath, OsHelpers.NormaliseFileName(volumeInfo.VolumeName), fileBackupParameters.EncryptionKey);
            }
        }

        /// <summary>
        /// Do post backup operations
        /// </summary>
        protected override void PostOperations()
        {
            // Only network and drive rotation locations are checked; other location types skip the
            // event log scan entirely.
            var backupLocation = storeProvider.GetBackupLocation();
            if (backupLocation.BackupLocationType == Store.Contracts.BackupLocationType.Network || backupLocation.BackupLocationType == Store.Contracts.BackupLocationType.DriveRotation)
            {
                //Only scan event log is location is network share or external storage rather than internal drive, because internal disks probably won't have this as an issue
                var ddwfSuspicious = ScanEventLog(out var suspiciousEvents);
                Logger.Info($"Event log indicates {suspiciousEvents} suspicious errors.", this, nameof(PostOperations));
                Logger.Info($"Event log indicates {ddwfSuspicious} delayed write failed errors.", this, nameof(PostOperations));

                // Any write-failure event turns on the stricter store check, whether or not other
                // events were found.
                if (ddwfSuspicious > 0)
                {
                    storeProvider.EnableSuperParanoidCheck();
                }

                // Any matching event, including write failures, makes the result a warning that
                // points the user to the log file.
                if (suspiciousEvents > 0)
                {
                    var errInfo = new ErrorInfo("BackupSucceededWithWarnings", typeof(WindowsAgentStrings));
                    resultEntry.Result = ResultType.Warning;
                    resultEntry.DbErrorText = errInfo.ToJsonString();
                    var extendedErr = new ErrorInfo("CheckLogFileForEvents", typeof(WindowsAgentStrings));
                    resultEntry.ExtendedErrors.Add(extendedErr.ToJsonString());
                }
            }
        }

        /// <summary>
        /// Do file backup finalisation operations
        /// </summary>
        protected override void FinaliseOperations()
        {
            Logger.Info($"Backup result: {backupResultEntry.Result}", this, nameof(FinaliseOperations));

            try
            {
                // Disposed here as well, since MainOperations may not have run to its finally
                // block.
                skippedFilesProvider?.Dispose();

                UpdateProgress(JobCodes.FinishingUp, true);

                // Writes the final entry over the placeholder written in StoreProviderOperations;
                // skipped when the results file was never set up.
                storeProvider.BackupResultsOperations?.WriteResult(backupResultEntry);

                // Warnings count as success for ending the session; only Failure does not.
                var success = (resultEntry.Result == ResultType.Success) || (resultEntry.Result == ResultType.Warning);

                CancellationTokenSource linkedCts = null;
                var usedToken = cancellationToken;

                // After an abort the job's token is probably already cancelled, so a fresh source
                // gives the end of the session up to 10 seconds to write the results.
                if (isControllerAbortCalled)
                {
                    Logger.Info("Creating separate cancellation token for result file", this, nameof(FinaliseOperations));
                    linkedCts = new CancellationTokenSource();
                    usedToken = linkedCts.Token;
                    linkedCts.CancelAfter(TimeSpan.FromSeconds(10));
                }

                bool backupCompleted;

                try
                {
                    // Applies retention and ends the session; it returns the version chosen for
                    // deletion and, when it returns false, the result is turned into a warning.
                    backupCompleted = storeProvider.EndBackupSession(jobId, realmId, fileBackupParameters.RetentionDays, success, fileBackupParameters.EncryptionKey,
                        usedToken, out versionToDelete, uploadResultFile);
                }
                finally
                {
                    // Disposed in a finally block so the timer source is released even when ending
                    // the session throws.
                    linkedCts?.Dispose();
                }

                if (backupCompleted)
                {
                    backupResultEntry.VersionToDelete = versionToDelete;
                }
                else
                {
                    // A retention failure only downgrades the result to a warning; the backup
                    // itself stays.
                    var errInfo = new ErrorInfo("BackupSucceededWithWarnings", typeof(WindowsAgentStrings));
                    resultEntry.Result = ResultType.Warning;
                    backupResultEntry.DbErrorText = errInfo.ToJsonString();
                    var extendedErr = new ErrorInfo("InlineRetentionError", typeof(WindowsAgentStrings));
                    backupResultEntry.ExtendedErrors.Add(extendedErr.ToJsonString());
                }
            }
            catch (Exception secondaryException)
            {
                // A failure here still reaches the base handler when the backup had succeeded or
                // warned; for a failed backup it is only logged.
                if (resultEntry.Result == ResultType.Success || resultEntry.Result == ResultType.Warning)
                {
                    HandleFinalResult(secondaryException);
                }
                else
                {
                    Logger.Error("Secondary exception", secondaryException, this, nameof(FinaliseOperations));
                }
            }

            // Logged after the try block, so statistics are written whether or not ending the
            // session failed.
            DumpStatistics();
        }

        /// <summary>
        /// Each override is switched on by the presence of a file. Only debug_output.txt and the
        /// corrupt blocks file are read; the first line of debug_output.txt is only logged. The
        /// debug_output.txt read is outside the try below, so an error reading it fails
        /// construction.
        /// </summary>
        private void SetOverrides()
        {
            var debugOutputOverridePath = Path.Combine(folderPaths.OverrideFolder, "debug_output.txt");
            var debugVerboseLoggingPath = Path.Combine(folderPaths.OverrideFolder, "debug_verbose_logging.txt");
            var debugShadowCopyOverridePath = Path.Combine(folderPaths.OverrideFolder, "debug_shadow_copy.txt");
            var corruptBlocksOverridePath = Path.Combine(folderPaths.OverrideFolder, "corrupted_blocks_override.txt");

            isDebugOutputOverride = FileOp.Exists(debugOutputOverridePath);
            Logger.Info($"debugOutputOverride = {isDebugOutputOverride}", this, nameof(SetOverrides));
            if (isDebugOutputOverride)
            {
                using (TextReader tr = new StreamReader(debugOutputOverridePath))
                {
                    var debugOverrideOutput = tr.ReadLine();
                    Logger.Info($"debugOutputOverride Path = {debugOverrideOutput}", this, nameof(SetOverrides));
                }
            }

            isDebugVerboseLoggingOverride = FileOp.Exists(debugVerboseLoggingPath);
            Logger.Info($"debugVerboseLoggingOverride = {isDebugVerboseLoggingOverride}", this, nameof(SetOverrides));

            isDebugShadowCopyOverride = FileOp.Exists(debugShadowCopyOverridePath);
            Logger.Info($"debugShadowCopyOverride = {isDebugShadowCopyOverride}", this, nameof(SetOverrides));

            // Unlike the others, this path comes from folderPaths and is tested with File.Exists;
            // when it exists, shadow copies are neither cleaned up on failure nor deleted after
            // success.
            existingShadowCopyOverride = File.Exists(folderPaths.ShadowCopyDetailsOverridePath);
            Logger.Info($"Existing shadow copy override : {existingShadowCopyOverride}", this, nameof(SetOverrides));

            var corruptedBlocksOverride = FileOp.Exists(corruptBlocksOverridePath);
            Logger.Info($"Corrupted blocks override : {corruptedBlocksOverride}", this, nameof(SetOverrides));

            try
            {
                if (corruptedBlocksOverride)
                {
                    var corruptBlocksOverrideJsonContents = File.ReadAllText(corruptBlocksOverridePath);
                    // The JSON lists disk numbers and a corrupt block count; MainOperations
                    // applies the count only to those disks. A parse error is logged and the
                    // override is left unset.
                    corruptedBlocksOverrideDetails = JsonConvert.DeserializeObject<CorruptBlocksOverrideDetails>(corruptBlocksOverrideJsonContents);

                    Logger.Info("Corrupted blocks override details : ", corruptedBlocksOverrideDetails, this, nameof(SetOverrides));
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Failed to read corrupted blocks override, ignoring override", ex, this, nameof(SetOverrides));
            }
        }

        private void SetResultEntryAndPerformFlrBackupInfoCheck()
        {
            // The entry starts as Failure; this class only ever changes it to Warning, so any
            // other result comes from outside this file.
            resultEntry = new BackupResultEntry
            {
                JobId = jobId,
                Result = ResultType.Failure,
                DiskResults = new List<DiskResult>(),
                MachineName = Environment.MachineName,
                SnapshotDetails = new List<SnapshotDetails>()
            };

            backupResultEntry = resultEntry as BackupResultEntry;

            // An empty include list is rejected before anything else is set up.
            if (fileBackupParameters.FlrBackupInfoList == null ||
                fileBackupParameters.FlrBackupInfoList.Count < 1)
            {
                throw new LannotoError("NoFileLevelBackupIncludedFolders", typeof(WindowsAgentStrings));
            }

            backupResultEntry.MachineName = Environment.MachineName;
            backupResultEntry.OsVersion = Environment.OSVersion.ToString();
        }

        private void SetRealmIdAndInitStoreProvider()
        {
            // An empty realm here means MainOperations chooses one later through FindRealmId.
            realmId = fileBackupParameters.RealmId;
            if (realmId != Guid.Empty)
            {
                Logger.Info($"Performing backup in realm {realmId}", this, nameof(SetRealmIdAndInitStoreProvider));
            }
            storeProvider.Init(fileBackupParameters.IsFirstBackup, true, fileBackupParameters.Entity);
        }

        /// <summary>
        /// The file holds a plain integer number of seconds; a parse error is logged and the
        /// current value stays.
        /// </summary>
        private void CheckQueueTimeoutOverride()
        {
            try
            {
                var queueTimeoutOverridePath = Path.Combine(folderPaths.OverrideFolder, "queue_timeout.txt");
                var queueTimeoutOverride = File.Exists(queueTimeoutOverridePath);
                Logger.Info($"Queue timeout override exists: {queueTimeoutOverride}", this, nameof(CheckQueueTimeoutOverride));
                if (queueTimeoutOverride)
                {
                    Constants.QueueTimeout = int.Parse(File.ReadAllText(queueTimeoutOverridePath));
                    Logger.Info($"Queue timeout override: {Constants.QueueTimeout} seconds", this, nameof(CheckQueueTimeoutOverride));
                }
            }
            catch (Exception ex)
            {
                Logger.Error("", ex, this, nameof(CheckQueueTimeoutOverride));
            }
        }

        /// <summary>
        /// The file holds the minimum and maximum block sizes in KiB separated by a pipe. Example:
        /// "64|256" gives 65536 and 262144 bytes. When only the second value fails to parse, the
        /// minimum has already been replaced.
        /// </summary>
        private void CheckSplitterBlockSizeOverride()
        {
            try
            {
                var splitterBlockSizeOverridePath = Path.Combine(folderPaths.OverrideFolder, "splitter_block_sizes.txt");
                var blockSizeOverride = File.Exists(splitterBlockSizeOverridePath);
                Logger.Info($"Splitter block size override exists: {blockSizeOverride}", this, nameof(CheckSplitterBlockSizeOverride));
                if (blockSizeOverride)
                {
                    var blockSizeParameters = File.ReadAllText(splitterBlockSizeOverridePath).Split('|');
                    Constants.MinRabinBlockSize = int.Parse(blockSizeParameters[0]) * 1024;
                    Constants.MaxRabinBlockSize = int.Parse(blockSizeParameters[1]) * 1024;
                    Logger.Info($"Splitter block size override minimum block size: {Constants.MinRabinBlockSize}", this, nameof(CheckSplitterBlockSizeOverride));
                    Logger.Info($"Splitter block size override maximum block size: {Constants.MaxRabinBlockSize}", this, nameof(CheckSplitterBlockSizeOverride));
                }
            }
            catch (Exception ex)
            {
                Logger.Error("", ex, this, nameof(CheckSplitterBlockSizeOverride));
            }
        }
        /// <summary>
        /// The file holds a plain integer that replaces Constants.CorruptBlockThreshold for the
        /// whole process.
        /// </summary>
        private void CheckCorruptBlockLimitOverride()
        {
            try
            {
                var queueTimeoutOverridePath = Path.Combine(folderPaths.OverrideFolder, "corrupt_block_limit.txt");
                var queueTimeoutOverride = File.Exists(queueTimeoutOverridePath);
                Logger.Info($"Corrupt block limit override exists: {queueTimeoutOverride}", this, nameof(CheckCorruptBlockLimitOverride));
                if (queueTimeoutOverride)
                {
                    Constants.CorruptBlockThreshold = int.Parse(File.ReadAllText(queueTimeoutOverridePath));
                    Logger.Info($"Corrupt block limit override: {Constants.CorruptBlockThreshold}", this, nameof(CheckCorruptBlockLimitOverride));
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to check for a corrupt block limit override.", ex, this, nameof(CheckCorruptBlockLimitOverride));
            }
        }
        /// <summary>
        /// The file holds a plain integer that replaces Constants.CorruptFileThreshold, which
        /// MainOperations compares with the running count of skipped files.
        /// </summary>
        private void CheckCorruptFileLimitOverride()
        {
            try
            {
                var queueTimeoutOverridePath = Path.Combine(folderPaths.OverrideFolder, "corrupt_file_limit.txt");
                var queueTimeoutOverride = File.Exists(queueTimeoutOverridePath);
                Logger.Info($"Corrupt file limit override exists: {queueTimeoutOverride}", this, nameof(CheckCorruptFileLimitOverride));
                if (queueTimeoutOverride)
                {
                    Constants.CorruptFileThreshold = int.Parse(File.ReadAllText(queueTimeoutOverridePath));
                    Logger.Info($"Corrupt file limit override: {Constants.CorruptFileThreshold}", this, nameof(CheckCorruptFileLimitOverride));
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to check for a corrupt file limit override.", ex, this, nameof(CheckCorruptFileLimitOverride));
            }
        }

        /// <summary>
        /// Order matters: the session starts, the results file is set up and gets a placeholder,
        /// then the skipped files database is set up, opened and given a transaction that
        /// MainOperations commits after the last disk.
        /// </summary>
        private void StoreProviderOperations()
        {
            storeProvider.StartBackupSession(jobId, realmId, versionTimeStamp, cancellationToken);
            try
            {
                storeProvider.BackupResultsOperations = storeProvider.InitBackupResultFile(realmId, out var collision, out fileCorruptedException, cancellationToken, fileBackupParameters.Entity);
                // A corrupted results file turns the upload off without throwing here; the check
                // below stops the job.
                uploadResultFile = fileCorruptedException == null;
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to download results file, will not upload results at the end of the backup", ex, this, nameof(StoreProviderOperations));
                uploadResultFile = false;

                throw;
            }

            if (!uploadResultFile)
            {
                if (fileCorruptedException != null)
                {
                    // We are throwing the already existing exception of the handle failed to file hash since
                    // it contains the remediation.
                    throw fileCorruptedException;
                }
                throw new LannotoError("FailedToDownloadFile", typeof(WindowsAgentStrings));
            }

            Logger.Info("Writing temporary result placeholder...", this, nameof(StoreProviderOperations));

            // The entry still has Result Failure at this point, so the stored placeholder shows a
            // failure until FinaliseOperations writes the final entry.
            storeProvider.BackupResultsOperations.WriteResult(backupResultEntry);

            try
            {
                // Overwrites fileCorruptedException from the step above, and only records the
                // outcome in the upload flag; MainOperations acts on that flag before the main
                // loop.
                var localSkippedFilesDatabasePath = storeProvider.InitSkippedFilesDatabase(realmId, out var skippedDbCollision, out fileCorruptedException, fileBackupParameters.EncryptionKey, cancellationToken, fileBackupParameters.Entity);
                uploadSkippedFilesDatabase = fileCorruptedException == null;
                skippedFilesProvider.Open(localSkippedFilesDatabasePath);
                skippedFilesProvider.StartTransaction();
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to download skipped files database, will not upload at the end of the backup", ex, this);
                uploadSkippedFilesDatabase = false;

                throw;
            }
        }

        /// <summary>
        /// Builds a change map for one disk. Areas without snapshot support count as changed over
        /// their full length; a snapshot volume with no previous snapshot ID counts as fully
        /// changed; otherwise CBT returns the ranges changed between the previous and current
        /// snapshots. Any exception, including a duplicate key on Add, gives an empty map, which
        /// callers treat as a full scan.
        /// </summary>
        private SortedDictionary<long, long> GetCbtChanges(PhysicalDiskLayout physicalDiskLayout, Providers.Common.Contracts.Data.BackupResultEntry previousResult,
            List<string> excludedVolumes)
        {
            var changes = new SortedDictionary<long, long>();
            try
            {
                foreach (var kvp in physicalDiskLayout.DiskAreaDetails)
                {
                    var diskAreaOffset = kvp.Key;
                    var diskAreaDetails = kvp.Value;
                    if (!excludedVolumes.Contains(diskAreaDetails.VolumeName, StringComparer.OrdinalIgnoreCase))
                    {
                        if (!diskAreaDetails.VssSupported)
                        {
                            // raw non-NTFS area
                            Logger.Info($"Adding raw/non-NTFS area as a full change: {diskAreaOffset}/{diskAreaDetails.Length}", this, nameof(GetCbtChanges));
                            changes.Add(diskAreaOffset, diskAreaDetails.Length);
                            continue;
                        }

                        Logger.Info("Getting changes for " + diskAreaDetails.VolumeName + " (Drive letter: " + diskAreaDetails.VolumeDetails.DriveLetter + ")", this, nameof(GetCbtChanges));

                        // NTFS area
                        var forDiskSnapshot = previousResult.SnapshotDetails.FirstOrDefault(s => s.Volume == diskAreaDetails.VolumeName);

                        Logger.Info("Got previous snapshot details: " + (forDiskSnapshot == null ? "NO" : "YES"), this, nameof(GetCbtChanges));
                        var previousSnapshotId = forDiskSnapshot?.SnapshotId;

                        Logger.Info("Got previous snapshot id: " + (previousSnapshotId == null ? "NO" : "YES - ") + previousSnapshotId, this, nameof(GetCbtChanges));

                        var changesKvps = new KeyValuePair<long, long>[] { };

                        if (previousSnapshotId != null)
                        {
                            var currentSnapshotId = diskAreaDetails.ShadowCopyDetails.SnapshotId.ToString();
                            // Changes come back as offset and length pairs already shifted by the
                            // area's offset on the disk.
                            changesKvps = cbtProvider.GetChanges(previousSnapshotId, currentSnapshotId, diskAreaOffset).ToArray();
                        }
                        else
                        {
                            changesKvps = new[] { new KeyValuePair<long, long>(diskAreaOffset, diskAreaDetails.Length) };
                        }

                        Logger.Info($"Number of changes: {changesKvps.Length}", this, nameof(GetCbtChanges));

                        if (isDebugVerboseLoggingOverride)
                        {
                            Logger.Info($"CBT CHANGES", "*******************", nameof(GetCbtChanges));
                        }

                        foreach (var kvp2 in changesKvps)
                        {
                            if (isDebugVerboseLoggingOverride)
                            {
                                Logger.Info($"{diskAreaDetails.VolumeDetails.DriveLetter} CHANGE {kvp2.Key}/{kvp2.Value}", this, nameof(GetCbtChanges));
                            }

                            changes.Add(kvp2.Key, kvp2.Value);
                        }

                        if (isDebugVerboseLoggingOverride)
                        {
                            ErrorHelper.StartRegion(Logger, "CBT CHANGES *******************", this);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("CANNOT GET CHANGES BITMAP", ex, this, nameof(GetCbtChanges));
                Logger.Error("DEFAULTING TO FULL SCAN", ex, this, nameof(GetCbtChanges));
                changes = new SortedDictionary<long, long>();
            }

            Logger.Info("Getting changes done.", this, nameof(GetCbtChanges));
            return changes;
        }

        /// <summary>
        /// Inserts each block that failed in the previous version, with length ReadChunkSize, and
        /// trims neighbouring changes around it. Example: changes {0:1000} and a failed block
        /// {500:100} give {0:500, 500:100, 600:400}. An empty map is returned as it is, because a
        /// full scan reads those blocks anyway.
        /// </summary>
        private SortedDictionary<long, long> HandleErrorInCBTChanges(SortedDictionary<long, long> changes, string diskIdentifier, DateTime previousVersionTimestamp)
        {
            if (changes.Count > 0)
            {
                foreach (var failedRange in GetFailedRangesToRetry(diskIdentifier, previousVersionTimestamp))
                {
                    Logger.Info($"Checking failed range {failedRange.Key}/{failedRange.Value}.", this, nameof(HandleErrorInCBTChanges));
                    // A failed block whose offset is already a change start is left as it is.
                    if (!changes.ContainsKey(failedRange.Key))
                    {
                        changes[failedRange.Key] = failedRange.Value;
                        var failedEnd = failedRange.Key + failedRange.Value;

                        // LastOrDefault returns 0 when no change starts before the block; if 0 is
                        // not a key the method warns and keeps the inserted block without
                        // trimming.
                        var previousFailedRange = changes.Keys.LastOrDefault(offset => offset < failedRange.Key);
                        var nextFailedRange = changes.Keys.Where(offset => offset > failedRange.Key).DefaultIfEmpty(failedEnd).First();

                        if (!changes.ContainsKey(previousFailedRange))
                        {
                            Logger.Warn($"Previous offset {previousFailedRange} not found in list of changes.", this, nameof(HandleErrorInCBTChanges));
                            continue;
                        }

                        var previousChangeSize = changes[previousFailedRange];
                        var previousChangeEnd = previousFailedRange + previousChangeSize;
                        //if new change doesn't reach end of prev change
                        if (failedEnd < previousChangeEnd)
                        {
                            changes[previousFailedRange] = failedRange.Key - previousFailedRange;
                            changes[failedEnd] = previousChangeEnd - failedEnd;
                            continue;
                        }
                        //gone past end of prev change
                        if (failedRange.Key < previousChangeEnd && failedEnd > previousChangeEnd)
                        {
                            changes[previousFailedRange] = failedRange.Key - previousFailedRange;
                            changes[failedRange.Key] = nextFailedRange - failedRange.Key;
                        }

                        // past end and past next
                        if (failedEnd > nextFailedRange)
                        {
                            changes[failedRange.Key] = nextFailedRange - failedRange.Key;
                        }
                    }
                }
            }
            return changes;
        }

        /// <summary>
        /// Reads the failed block offsets saved in the previous version's metadata file and gives
        /// each the length ReadChunkSize. A failed download returns an empty map, so nothing is
        /// retried.
        /// </summary>
        private Dictionary<long, long> GetFailedRangesToRetry(string diskIdentifier, DateTime previousVersionTimestamp)
        {
            var failedRanges = new Dictionary<long, long>();
            var previousMetadataFile = storeProvider.GetMetadataFilePath(realmId, diskIdentifier, previousVersionTimestamp);
            if (storeProvider.DownloadMetadataFile(diskIdentifier, realmId, previousVersionTimestamp, previousMetadataFile, fileBackupParameters.EncryptionKey, cancellationToken, true))
            {
                var previousFailedRanges = storeProvider.MetadataOperations.GetFailedBlocks(previousMetadataFile);
                foreach (var range in previousFailedRanges)
                {
                    failedRanges.Add(range, Constants.ReadChunkSize);
                }
            }
            return failedRanges;
        }

        /// <summary>
        /// Entries with an empty directory are not counted. When every counted directory is missing
        /// the job fails, and this also happens when no entry has a directory, since 0 equals 0.
        /// Example: three directories with one missing adds a warning only when
        /// WarnMissingDirectory is set.
        /// </summary>
        private void CheckIfAllIncludedFoldersExist(List<FlrBackupInfo> flrBackupInfoList)
        {

            var missingPaths = new List<string>();
            var extendedErrorDetails = new List<string>();
            var noOfPathsToCheck = 0;
            foreach (var flrBackupInfo in flrBackupInfoList)
            {
                if (!string.IsNullOrEmpty(flrBackupInfo.Directory))
                {
                    // LongPaths.Fix prepares the path before the check so long directory paths can
                    // be tested too.
                    if (!Directory.Exists(LongPaths.Fix(flrBackupInfo.Directory)))
                    {
                        missingPaths.Add(flrBackupInfo.Directory);

                        if (fileBackupParameters.WarnMissingDirectory)
                        {
                            var extendedErr = new ErrorInfo("IncludedDirectoryNotFound", typeof(WindowsAgentStrings), flrBackupInfo.Directory);
                            extendedErrorDetails.Add(extendedErr.ToJsonString());
                        }
                    }
                    noOfPathsToCheck += 1;
                }
            }

            if (missingPaths.Count == noOfPathsToCheck)
            {
                var allIncludedFoldersMissing = string.Join(", ", missingPaths);
                throw new LannotoError("NoIncludedDirectoriesFound", typeof(WindowsAgentStrings), allIncludedFoldersMissing);
            }

            if (missingPaths.Count > 0 && fileBackupParameters.WarnMissingDirectory)
            {
                var directoryNotFound = new ErrorInfo("BackupSucceededWithWarnings", typeof(WindowsAgentStrings));
                resultEntry.Result = ResultType.Warning;
                backupResultEntry.DbErrorText = directoryNotFound.ToJsonString();

                backupResultEntry.ExtendedErrors.AddRange(extendedErrorDetails);
            }
        }

        /// <summary>
        /// A directory is reported when any other entry's directory starts with it, since the entry
        /// always matches itself. Example: C:\Data and C:\Data\Sub flag C:\Data, and so do C:\Data
        /// and C:\Database, and two identical entries. Only warnings are added; the include list is
        /// not changed.
        /// </summary>
        private void CheckForConflictingFolders(List<FlrBackupInfo> flrBackupInfoList)
        {
            var conflictedLocations = new List<string>();
            var extendedErrorDetails = new List<string>();
            foreach (var flrBackupInfo in flrBackupInfoList)
            {
                if (!string.IsNullOrEmpty(flrBackupInfo.Directory))
                {
                    var includedDirsInPath =
                        flrBackupInfoList.Where(x => x.Directory != null && x.Directory.StartsWith(flrBackupInfo.Directory)).ToList();
                    if (includedDirsInPath != null &&
                        includedDirsInPath.Count > 1 &&
                        !conflictedLocations.Contains(flrBackupInfo.Directory))
                    {
                        conflictedLocations.Add(flrBackupInfo.Directory);
                        var extendedErr = new ErrorInfo("IncludedFolderConflict", typeof(WindowsAgentStrings), flrBackupInfo.Directory);
                        extendedErrorDetails.Add(extendedErr.ToJsonString());
                    }
                }
            }
            if (extendedErrorDetails.Count > 0)
            {
                var conflictingPaths = new ErrorInfo("BackupSucceededWithWarnings", typeof(WindowsAgentStrings));
                backupResultEntry.Result = ResultType.Warning;
                backupResultEntry.DbErrorText = conflictingPaths.ToJsonString();

                backupResultEntry.ExtendedErrors.AddRange(extendedErrorDetails);
            }
        }

        /// <summary>
        /// Returns null for areas without snapshot support. Otherwise it scans the snapshot path,
        /// registers the volume with the skipped files database, and asks the parser for the ranges
        /// of included files; the catalogue is saved and recorded only when there is at least one
        /// range.
        /// </summary>
        private FilteredFileInfo PerformVolumeScanAndCreateCatalogue(string diskIdentifier,
            List<FlrBackupInfo> flrBackupInfoList,
            DiskAreaDetails volumeDetails)
        {
            Logger.Info("Starting NTFS parser scan...", this, nameof(PerformVolumeScanAndCreateCatalogue));
            if (!volumeDetails.VssSupported)
            {
                return null;
            }

            var path = volumeDetails.ShadowCopyDetails.VssSourcePath;
            // The scan runs on the snapshot path of the volume, so the file layout matches the
            // snapshot that the transfer reads.
            ntfsParserProvider.ScanDisks(path);

            // Cluster and file record sizes are read from the parser after the scan, so this must
            // follow ScanDisks.
            var volumeInfo = new VolumeInfo
            {
                VolumeSize = volumeDetails.Length,
                VolumeName = volumeDetails.VolumeName,
                BlockSize = ntfsParserProvider.GetBytesPerCluster(),
                DriveLetter = volumeDetails.VolumeDetails.DriveLetter,
                StartingOffset = volumeDetails.VolumeDetails.StartingOffset,
                BytesPerFileRecord = ntfsParserProvider.GetBytesPerFileRecord(),
                VolumeSerialNumber = volumeDetails.VolumeDetails.LogicalDrive?.VolumeSerialNumber
            };

            skippedFilesProvider.AddVolumeInfo(volumeInfo);

            // The skipped files database is passed in so files skipped during the scan are
            // recorded in the same transaction as corrupt files found later.
            var catalogueInfo = ntfsParserProvider.GetIncludedFileRanges(
                flrBackupInfoList, volumeInfo, backupResultEntry.VersionTimestamp, skippedFilesProvider);

            if (catalogueInfo != null && catalogueInfo.IncludedRanges.Count > 0)
            {
                var volumeName = OsHelpers.NormaliseFileName(volumeInfo.VolumeName);
                var volumeFilePath = storeProvider.GetCatalogueFilePath(volumeName, versionTimeStamp);

                // A catalogue that cannot be saved stops the job, since failed-block lookups and
                // restore rely on it.
                if (!ntfsParserProvider.SaveToFile(volumeFilePath, volumeInfo))
                {
                    throw new LannotoError("FailedToSaveCatalogue", typeof(WindowsAgentStrings), volumeFilePath);
                }

                var info = new FileCatalogueInfo
                {
                    VolumeInfo = volumeInfo,
                    LocalFilePath = volumeFilePath,
                    DiskIdentifier = diskIdentifier
                };

                // Recorded for upload in UploadFiles and for the failed-block lookup, which finds
                // it by volume name.
                customFileInfo.FileCatalogues.Add(info);
            }

            return catalogueInfo;
        }

        /// <summary>
        /// Keeps only the parts of CBT changes that lie inside file ranges. Example: changes
        /// {500:200, 1000:400} and file ranges {500:100, 800:200} give {500:100}; the second change
        /// only touches 800-1000 at its end point, a zero-size overlap that is dropped. An empty
        /// outcome becomes a one-byte change at the first file range's start.
        /// </summary>
        internal static SortedDictionary<long, long> RemoveExtraChanges(SortedDictionary<long, long> cbtChanges, SortedDictionary<long, long> fileRanges, ITraceSource Logger)
        {
            var methodName = nameof(RemoveExtraChanges);
            var newChangeList = new SortedDictionary<long, long>();

            // create a list with a list of file ranges from the start (key, i)
            var newFileRanges = new SortedDictionary<long, long>();


            Logger.Info($"Number of CBT changes before clean: {cbtChanges.Count}", methodName, nameof(RemoveExtraChanges));

            // some stats for diag
            long totalCbtIntersectSize = 0;
            long totalIntersectSize = 0;

            // a previous file range's tail can overlap the next file range's head
            // for example:


            // CBT BITMAP

            // CHANGE            CHANGE
            // 500 <---------> 700 1000<------->1400
            // |               |   |             |
            // +---------------+   +-------------+

            // FILE RANGES

            //           RANGE             RANGE
            //        500<---->600       800 <-->1000
            //        |        |         |     |
            //        +--------+         +-----+

            // hence the change in range 500 to 700 actually also overlaps with the next range back up

            // however because of this overlap we will need to back up these blocks

            foreach (var kvp in fileRanges)
            {
                // create the file range start & end
                var fileRangeStart = kvp.Key;
                // The new map stores the absolute end rather than the length, so the overlap tests
                // below compare positions directly.
                var fileRangeEnd = kvp.Key + kvp.Value;

                // store it in the new map
                newFileRanges.Add(fileRangeStart, fileRangeEnd);
            }


            // now let's go through the CBT changes and find the intersects
            foreach (var kvp in cbtChanges)
            {
                var cbtChangeStart = kvp.Key;
                var cbtChangeEnd = kvp.Key + kvp.Value;

                foreach (var kvp2 in newFileRanges)
                {
                    var overlap = false;

                    // The three tests cover a file range that starts inside the change, one that
                    // ends inside it, and a change that lies wholly inside the file range;
                    // touching end points count as overlap.
                    if (cbtChangeStart <= kvp2.Key && kvp2.Key <= cbtChangeEnd)
                    {
                        overlap = true;
                    }

                    if (!overlap)
                    {
                        if (cbtChangeStart <= kvp2.Value && kvp2.Value <= cbtChangeEnd)
                        {
                            overlap = true;
                        }
                    }

                    if (!overlap)
                    {
                        if (cbtChangeStart >= kvp2.Key && cbtChangeEnd <= kvp2.Value)
                        {
                            overlap = true;
                        }
                    }

                    if (overlap)
                    {
                        var headOverlap = Math.Max(cbtChangeStart, kvp2.Key);
                        var tailOverlap = Math.Min(cbtChangeEnd, kvp2.Value);

                        var overlapSize = tailOverlap - headOverlap;

                        totalIntersectSize += overlapSize;
                        // These two totals are only logged; a change that overlaps several file
                        // ranges is added to the CBT total once per overlap.
                        totalCbtIntersectSize += cbtChangeEnd - cbtChangeStart;

                        if (overlapSize != 0)
                        {
                            newChangeList.Add(headOverlap, overlapSize);
                        }
                    }

                    // File ranges are sorted by start, so once one starts after the change's end
                    // no later range can overlap it.
                    if (kvp2.Key > cbtChangeEnd)
                    {
                        // no more file ranges to check, will only contain larger keys in future
                        break;
                    }
                }
            }

            if (newChangeList.Count == 0)
            {
                // something went wrong with change detection, perhaps cluster size mismatch
                // or CBT miscalcuations.
                Logger.Info("No real changes found, adding a fake change to go through mapping file.", methodName, nameof(RemoveExtraChanges));
                // The single-byte change keeps the transfer on its incremental path so the mapping
                // file is still processed.
                var firstFileRangeDetails = fileRanges.First();
                newChangeList.Add(firstFileRangeDetails.Key, 1);
            }

            Logger.Info($"CBT intersects size: {totalCbtIntersectSize}", methodName, nameof(RemoveExtraChanges));
            Logger.Info($"Real intersects size: {totalIntersectSize}", methodName, nameof(RemoveExtraChanges));
            Logger.Info($"Number of CBT changes after clean: {newChangeList.Count}", methodName, nameof(RemoveExtraChanges));

            return newChangeList;
        }

        /// <summary>
        /// Writes a summary of the job to the log. DbErrorText and each extended error are resolved
        /// to a message and solution; when that fails, the raw text is logged instead. Paths,
        /// network credentials and the machine name are masked before logging.
        /// </summary>
        private void DumpStatistics()
        {
            ErrorHelper.StartRegion(Logger, "BACKUP STATISTICS", this);

            Logger.Info($"Job ID: {backupResultEntry.JobId}", this, nameof(DumpStatistics));
            Logger.Info($"Operation timestamp: {backupResultEntry.OperationTimeStamp}", this, nameof(DumpStatistics));
            Logger.Info($"Version timestamp: {backupResultEntry.VersionTimestamp}", this, nameof(DumpStatistics));
            Logger.Info($"Result: {backupResultEntry.Result}", this, nameof(DumpStatistics));
            Logger.Info($"Duration: {backupResultEntry.Duration} seconds", this, nameof(DumpStatistics));
            Logger.Info($"", this, nameof(DumpStatistics));

            // Log the db error text of the biggest error we have
            if (!string.IsNullOrEmpty(backupResultEntry.DbErrorText))
            {
                var solution = "";
                var error = backupResultEntry.DbErrorText;

                try
                {
                    var json = backupResultEntry.DbErrorText.ToErrorInfo().Resolve();
                    solution = json.Solution;
                    error = json.Message;
                }
                catch (Exception)
                {
                }
                Logger.Info($"Error: {error}", this, nameof(DumpStatistics));

                if (!string.IsNullOrEmpty(solution))
                {
                    Logger.Info($"Solution: {solution}", this, nameof(DumpStatistics));
                }

                Logger.Info($"", this, nameof(DumpStatistics));
            }

            //Log extended errors as this probably has the reason for the backup failing/warning
            if (backupResultEntry.ExtendedErrors.Count > 0)
            {
                foreach (var extended in backupResultEntry.ExtendedErrors)
                {
                    var solution = "";
                    var error = extended;

                    try
                    {
                        var json = extended.ToErrorInfo().Resolve();
                        solution = json.Solution;
                        error = json.Message;
                    }
                    catch (Exception)
                    {
                    }
                    Logger.Info($"Extended error: {error}", this, nameof(DumpStatistics));

                    if (!string.IsNullOrEmpty(solution))
                    {
                        Logger.Info($"Extended error solution: {solution}", this, nameof(DumpStatistics));
                    }

                    Logger.Info($"", this, nameof(DumpStatistics));
                }
            }

            if (!string.IsNullOrWhiteSpace(storeProvider.RepositoryDetails.Path))
            {
                Logger.Info("Backup location: " + Utilities.MaskFilePaths(storeProvider.RepositoryDetails.Path), this, nameof(DumpStatistics));
            }

            if (storeProvider.RepositoryDetails.LocationType == LocationType.Network)
            {
                Logger.Info("Network username: " + Utilities.MaskEveryTwoCharacters(storeProvider.RepositoryDetails.NetworkUsername), this, nameof(DumpStatistics));
                Logger.Info("Network domain: " + Utilities.MaskEveryTwoCharacters(storeProvider.RepositoryDetails.NetworkDomain), this, nameof(DumpStatistics));
            }

            Logger.Info("Machine name: " + Utilities.MaskEveryTwoCharacters(backupResultEntry.MachineName), this, nameof(DumpStatistics));
            Logger.Info("OS version: " + backupResultEntry.OsVersion, this, nameof(DumpStatistics));
            Logger.Info($"Backup requires UEFI BIOS: {backupResultEntry.MachineRequiresUefi}", this, nameof(DumpStatistics));
            Logger.Info($"Realm ID: {backupResultEntry.RealmId}", this, nameof(DumpStatistics));
            Logger.Info($"", this, nameof(DumpStatistics));


            foreach (var diskIndex in diskIndexes)
            {
                Logger.Info($"Disk ID backed up: {diskIndex}", this, nameof(DumpStatistics));
            }

            Logger.Info($"", this, nameof(DumpStatistics));


            foreach (var operatingVolume in this.resultEntry.OperatingVolumes)
            {
                Logger.Info("Backed up volume: " + operatingVolume.VolumeLetter + ", " + operatingVolume.VolumeName, this, nameof(DumpStatistics));
            }

            Logger.Info($"", this, nameof(DumpStatistics));

            foreach (var excludedVolume in excludedVolumes)
            {
                Logger.Info("Excluded volume: " + excludedVolume, this, nameof(DumpStatistics));
            }

            Logger.Info($"", this, nameof(DumpStatistics));

            Logger.Info($"Original size: {backupResultEntry.OriginalSize} bytes ({FreeSpaceHelpers.GetFormattedDiskSize(backupResultEntry.OriginalSize)})", this, nameof(DumpStatistics));
            Logger.Info($"Changes size: {backupResultEntry.ChangedBytes} bytes ({FreeSpaceHelpers.GetFormattedDiskSize(backupResultEntry.ChangedBytes)})", this, nameof(DumpStatistics));
            Logger.Info($"Compressed size: {backupResultEntry.CompressedSize} bytes ({FreeSpaceHelpers.GetFormattedDiskSize(backupResultEntry.CompressedSize)})", this, nameof(DumpStatistics));
            Logger.Info("Queue size: 8", this, nameof(DumpStatistics));

            Logger.Info($"ReadChunkSize: {Constants.ReadChunkSize} bytes", this, nameof(DumpStatistics));
            Logger.Info($"MinRabinBlockSize: {Constants.MinRabinBlockSize} bytes", this, nameof(DumpStatistics));
            Logger.Info($"MaxRabinBlockSize: {Constants.MaxRabinBlockSize} bytes", this, nameof(DumpStatistics));

            ErrorHelper.EndRegion(Logger, "BACKUP STATISTICS", this);
        }

        private void SetMainOperationVariablesAndLogTimeStamp()
        {
            // The version timestamp is the base class's operation timestamp, so both always match
            // in the result entry and in file paths.
            versionTimeStamp = resultEntry.OperationTimeStamp;
            backupResultEntry.VersionTimestamp = versionTimeStamp;
            Logger.Info("TIMESTAMP: " + versionTimeStamp.ToLongDateString() + " " + versionTimeStamp.ToLongTimeString(), this, nameof(SetMainOperationVariablesAndLogTimeStamp));

            if (realmId == Guid.Empty)
            {
                Logger.Info("Performing realm selection", this, nameof(SetMainOperationVariablesAndLogTimeStamp));
                try
                {
                    // Only an IOException is turned into the start-from-scratch error; other
                    // exceptions from realm selection pass through unchanged.
                    realmId = storeProvider.FindRealmId(fileBackupParameters.EncryptionKey, fileBackupParameters.IsFirstBackup);
                }
                catch (IOException ex)
                {
                    Logger.Error("", ex, this, nameof(SetMainOperationVariablesAndLogTimeStamp));
                    throw new StartFromScratchException("BackupLocationNotFound", typeof(WindowsAgentStrings));
                }
            }

            backupResultEntry.RealmId = realmId;

            if (fileBackupParameters.EncryptionKey == null)
            {
                // Without an encryption key the hash is the literal "0"; otherwise it is the key
                // check value of the key.
                resultEntry.ECHash = "0";
            }
            else
            {
                resultEntry.ECHash = fileBackupParameters.EncryptionKey.GenerateKeyCheckValue().ToString();
            }
        }

        /// <summary>
        /// Deletes the snapshots created for this run, for every area that supports snapshots and
        /// has a snapshot ID; called only from the failure path of MainOperations.
        /// </summary>
        private void CleanupShadowCopies(MachineLayout machineLayout)
        {
            Logger.Info("Cleaning up just created shadow copies...", this, nameof(CleanupShadowCopies));
            foreach (var disk in machineLayout.PhysicalDisks)
            {
                foreach (var entry in disk.Value?.DiskAreaDetails?.Where(d => d.Value.VssSupported))
                {
                    var diskAreaDetails = entry.Value;
                    var snapshotId = diskAreaDetails?.ShadowCopyDetails?.SnapshotId;
                    Logger.Info($"Deleting: {snapshotId}...", this, nameof(CleanupShadowCopies));
                    if (diskAreaDetails != null && diskAreaDetails.ShadowCopyDetails != null && snapshotId != null)
                    {
                        vssProvider.DeleteSnapshot(diskAreaDetails.ShadowCopyDetails.SnapshotId);
                    }
                }
            }
        }

        /// <summary>
        /// After a run that completes, deletes the snapshots recorded in the previous result, which
        /// served as the CBT baseline; this run's snapshots remain and become the next baseline.
        /// IDs that are not GUIDs are skipped, and any exception is logged without failing the job.
        /// </summary>
        private void DeleteOlderShadowCopies(Providers.Common.Contracts.Data.BackupResultEntry previousResult)
        {
            try
            {
                Logger.Info("Attempt to clean up previous VSS just used in successful backup.", this, nameof(DeleteOlderShadowCopies));
                if (previousResult != null)
                {
                    foreach (var snapshotDetailsEntry in previousResult.SnapshotDetails)
                    {
                        Logger.Info("Deleting: " + snapshotDetailsEntry.SnapshotId + " for " + snapshotDetailsEntry.DiskIdentifier + " and volume " + snapshotDetailsEntry.Volume, this, nameof(DeleteOlderShadowCopies));
                        if (!Guid.TryParse(snapshotDetailsEntry.SnapshotId, out var snapshotId))
                        {
                            Logger.Info("Cannot parse snapshot ID: " + snapshotDetailsEntry.SnapshotId, this, nameof(DeleteOlderShadowCopies));
                        }
                        else
                        {
                            vssProvider.DeleteSnapshot(snapshotId);
                            Logger.Info($"Deleted.", this, nameof(DeleteOlderShadowCopies));
                        }
                    }
                }
                else
                {
                    Logger.Info($"Previous result is null.", this, nameof(DeleteOlderShadowCopies));
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Cannot delete older snapshots.", ex, this, nameof(DeleteOlderShadowCopies));
            }
        }

        /// <summary>
        /// Attaches the disk's partition list to the layout, then marks the machine as needing UEFI
        /// when a bootable or boot partition has a type starting with GPT; the first such partition
        /// ends the search.
        /// </summary>
        private void CheckForGptPartition(Dictionary<PhysicalDisk, List<PartitionDetails>> systemDisks, KeyValuePair<int, PhysicalDiskLayout> physicalDisk)
        {
            physicalDisk.Value.PartitionDetails = systemDisks
                    .FirstOrDefault(d => int.Parse(d.Key.Index) == physicalDisk.Key).Value;

            Logger.Info("Checking for GPT boot partitions...", this, nameof(CheckForGptPartition));

            foreach (var partition in physicalDisk.Value.PartitionDetails)
            {
                Logger.Info("Checking partition: " + partition.DeviceId, this, nameof(CheckForGptPartition));
                if (partition.Bootable || partition.BootPartition)
                {
                    Logger.Info("Partition is bootable. Type: " + partition.Type, this, nameof(CheckForGptPartition));
                    if (partition.Type.StartsWith("GPT", StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Info("Machine requires Gen 2 VM.", this, nameof(CheckForGptPartition));
                        backupResultEntry.MachineRequiresUefi = true;
                        return;
                    }
                }
            }

            Logger.Info("Machine requires Gen 1 VM.", this, nameof(CheckForGptPartition));
        }

        /// <summary>
        /// Only these five names, compared in upper case, make the cleaning step map every local
        /// user profile; any other variable is expanded from the agent's own environment.
        /// </summary>
        private bool IsUserExpandableEnvVariable(string envVariableName)
        {
            var envVariable = envVariableName.ToUpper();
            switch (envVariable)
            {
                case "USERPROFILE":
                case "APPDATA":
                case "LOCALAPPDATA":
                case "ONEDRIVE":
                case "ONEDRIVECOMMERCIAL":
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Maps friendly folder names to the value names used under the User Shell Folders key; any
        /// other name, such as AppData, is returned unchanged and used as the value name directly.
        /// </summary>
        private string TranslateToShellFolderName(string folderName)
        {
            var translatedFolderName = folderName;
            if (folderName.Equals("Documents", StringComparison.OrdinalIgnoreCase)) { translatedFolderName = "Personal"; }
            if (folderName.Equals("Downloads", StringComparison.OrdinalIgnoreCase)) { translatedFolderName = "{374DE290-123F-4565-9164-39C4925E467B}"; }
            if (folderName.Equals("LocalAppData", StringComparison.OrdinalIgnoreCase)) { translatedFolderName = "Local AppData"; }
            if (folderName.Equals("Pictures", StringComparison.OrdinalIgnoreCase)) { translatedFolderName = "My Pictures"; }
            if (folderName.Equals("Music", StringComparison.OrdinalIgnoreCase)) { translatedFolderName = "My Music"; }
            if (folderName.Equals("Videos", StringComparison.OrdinalIgnoreCase)) { translatedFolderName = "My Video"; }

            return translatedFolderName;
        }

        /// <summary>
        /// Reads a user's shell folder from that user's registry hive without expanding it,
        /// upper-cases it and swaps in the profile folder. Example: "%USERPROFILE%\Documents" with
        /// profile C:\Users\a gives C:\Users\a\DOCUMENTS. Other variables stay unexpanded. A
        /// missing key or an exception gives an empty string.
        /// </summary>
        private string GetShellFolder(string sid, string profileFolder, string folderName)
        {
            var shellFolderName = TranslateToShellFolderName(folderName);
            try
            {
                var registryKey = Registry.Users.OpenSubKey(sid + "\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\User Shell Folders");
                if (registryKey != null)
                {
                    // The empty default means a missing value also comes back as an empty string
                    // rather than null.
                    var registryValue = (string)registryKey.GetValue(shellFolderName, "", RegistryValueOptions.DoNotExpandEnvironmentNames);
                    if (registryValue != null)
                    {
                        registryValue = registryValue.ToUpper();
                        registryValue = registryValue.Replace("%USERPROFILE%", profileFolder);
                        return registryValue;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"Failed to get shell folder {folderName} for user {sid}.", ex, this);
            }
            return "";
        }

        /// <summary>
        /// Rewrites include entries that contain an environment variable into one entry per
        /// expanded folder, leaving other entries as they are. Profile-based variables expand once
        /// for every local user profile found, OneDrive variables come from each user's Environment
        /// key, and other variables come from the agent's own environment, where a missing variable
        /// fails the job.
        /// </summary>
        private List<FlrBackupInfo> CleanPathsFromEnvironmentVariables(List<FlrBackupInfo> backupFlrs)
        {
            // Captures the text between the first pair of percent signs without the signs.
            // Example: "%APPDATA%\Foo" gives APPDATA. Only the first match is used for an entry.
            var regex = new Regex("(?<=\\%)(.*?)(?=\\%)");
            var updatedFlrs = new List<FlrBackupInfo>();
            var localUserProfiles = new Dictionary<string, string>();

            // Iterate through FLR backup infos to find (possibly multiple) includes involving any environment variable
            foreach (var backupFlr in backupFlrs)
            {
                var folderPaths = new List<string>();
                // Empty directories mark extension exclusions that apply everywhere, so they pass
                // through unchanged.
                if (string.IsNullOrEmpty(backupFlr.Directory))
                {
                    // When server pass null or empty values as directory, that mean file extension exclusion
                    // should be global (not limited to specific directory)
                    Logger.Info($"Detected global file extension exclusion.", this, nameof(CleanPathsFromEnvironmentVariables));
                    updatedFlrs.Add(backupFlr);
                    continue;
                }

                // Look for variable name in the FLR backup Info path
                var isUserExpandableEnvVariable = false;
                var variableMatch = regex.Match(backupFlr.Directory);

                // If variable name is detected - locate folder behind path
                if (variableMatch.Success)
                {
                    Logger.Info($"Detected {variableMatch.Value} variable in an included directory.", this, nameof(CleanPathsFromEnvironmentVariables));
                    isUserExpandableEnvVariable = IsUserExpandableEnvVariable(variableMatch.Value);
                    Logger.Info($"Variable {variableMatch.Value} to be expanded for all users: {isUserExpandableEnvVariable}", this, nameof(CleanPathsFromEnvironmentVariables));

                    // If this is the first expanded variable detected -> map all local user profiles
                    // (Will only happen for profile specific folders and those are always expandable)
                    if (isUserExpandableEnvVariable && localUserProfiles.Count == 0)
                    {
                        var windowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                        var query = new SelectQuery("Win32_UserProfile");

                        using (var searcher = new ManagementObjectSearcher(query))
                        {
                            foreach (var profile in searcher.Get())
                            {
                                var sid = profile.GetPropertyValue("SID").ToString();
                                var localPath = profile.GetPropertyValue("LocalPath").ToString();
                                // Profiles under the Windows folder, profiles whose folder is
                                // missing, and profiles whose NTUSER.dat cannot be loaded under
                                // their SID are skipped; the later lookups under Registry.Users
                                // rely on that SID's hive being present.
                                if (!localPath.Contains(windowsFolder) &&
                                    Directory.Exists(LongPaths.Fix(localPath)) && 
                                    NativeMethods.LoadUserRegistryKey(sid, localPath + "\\NTUSER.dat"))
                                {
                                    // Keyed by profile path, so the SID is found from the folder
                                    // again when building the per-user paths below.
                                    localUserProfiles[localPath] = sid;
                                }
                            }
                            Logger.Info($"Found {localUserProfiles.Count} local user profiles.", this, nameof(CleanPathsFromEnvironmentVariables));
                        }
                    }
                }

                // Lookup variable to translate path
                if (variableMatch.Success)
                {
                    // $profile requires special handling as another variable is injected between the root and each sub folder, hence all root folders need
                    // need to be scanned for each sub folder
                    if (variableMatch.Value.Equals("UserProfile", StringComparison.OrdinalIgnoreCase))
                    {
                        // Currently only one variable ($env:userprofile / $env:profile) can be found in each path, however this is an attempt to future proof
                        // the code in case that we want to allow higher granularity as to which paths it gets applied to
                        foreach (var localUserProfile in localUserProfiles)
                        {
                            // Each profile path becomes a root; the folder after the variable is
                            // resolved per user below through that user's shell folder mapping.
                            folderPaths.Add(localUserProfile.Key);
                        }
                    }
                    else if (variableMatch.Value.Equals("OneDrive", StringComparison.OrdinalIgnoreCase) ||
                            variableMatch.Value.Equals("OneDriveCommercial", StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (var userProfile in localUserProfiles)
                        {
                            var userSid = userProfile.Value;
                            var registryKey = Registry.Users.OpenSubKey(userSid + "\\Environment");
                            if (registryKey != null)
                            {
                                // Read from the user's own Environment key under the variable's
                                // name; users without that value are skipped.
                                var oneDrivePath = (string)registryKey.GetValue(variableMatch.Value);
                                if (!string.IsNullOrEmpty(oneDrivePath))
                                {
                                    folderPaths.Add(oneDrivePath);
                                }
                            }
                        }
                    }
                    else if (variableMatch.Value.Equals("AppData", StringComparison.OrdinalIgnoreCase) ||
                            variableMatch.Value.Equals("LocalAppData", StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (var userProfile in localUserProfiles)
                        {
                            var userSid = userProfile.Value;
                            var profileFolder = userProfile.Key;
                            // The variable name is used as the shell folder name, so AppData is
                            // read as is and LocalAppData becomes Local AppData.
                            var appDataFolder = GetShellFolder(userSid, profileFolder, variableMatch.Value);
                            if (!string.IsNullOrEmpty(appDataFolder))
                            {
                                folderPaths.Add(appDataFolder);
                            }
                        }
                    }
                    else
                    {
                        // Translate user specific path to NT account default
                        var foundFolder = Environment.GetEnvironmentVariable(variableMatch.Value);
                        if (foundFolder != null)
                        {
                            // A value starting with a backslash has no drive, so HOMEDRIVE is put
                            // in front. Example: \Users\a with HOMEDRIVE C: gives C:\Users\a.
                            if (foundFolder.StartsWith("\\"))
                            {
                                var homeDrive = Environment.GetEnvironmentVariable("HOMEDRIVE");
                                foundFolder = homeDrive + foundFolder;
                            }
                            folderPaths.Add(foundFolder);
                        }
                        else
                        {
                            // An unknown variable stops the job rather than dropping the include.
                            throw new LannotoError(nameof(WindowsAgentStrings.IncludedDirectoryNotFound), typeof(WindowsAgentStrings), backupFlr.Directory);
                        }
                    }

                    // There can be several root folders for each specific path (that get injected into
                    // the middle of the path, so a new variant of the path and its involved file wildcards
                    // need to be created for each found root folder

                    foreach (var folder in folderPaths)
                    {
                        var abstractedRootFolder = "";
                        if (variableMatch.Value.Equals("UserProfile", StringComparison.OrdinalIgnoreCase))
                        {
                            // Example: %USERPROFILE%\Documents\Work splits into "", "Documents"
                            // and "Work"; Documents is resolved through the user's shell folder
                            // and Work is appended to give that user's own folder.
                            var folderPathItems = backupFlr.Directory.Replace(
                                "%" + variableMatch.Value + "%", "").Split('\\');
                            // So the actual profile being mapped to
                            var shellFolderName = folderPathItems.Length > 1 ? folderPathItems[1] : string.Empty;
                            // Translate from user folder name to OS understandable shell name (that can be read from
                            // user registry to get users own mapping)
                            var userSid = localUserProfiles[folder];
                            abstractedRootFolder = GetShellFolder(userSid, folder, shellFolderName);
                            // Need to create a new path list excluding the start folder that then can be appended to
                            // the abstracted root
                            var newPaths = folderPathItems.ToList();
                            // Removes the first item equal to the shell folder name so it is not
                            // appended twice after the resolved root.
                            newPaths.Remove(shellFolderName);
                            foreach (var partPath in newPaths)
                            {
                                if (!string.IsNullOrEmpty(partPath))
                                {
                                    abstractedRootFolder = Path.Combine(abstractedRootFolder, partPath);
                                }
                            }
                        }

                        var updatedFlrBackupInfo = new FlrBackupInfo
                        {
                            ExcludedSubDirectories = new List<ExcludedDirectoryInfo>()
                        };

                        // Only Directory and ExcludedSubDirectories are set on the new entry. When
                        // no root was resolved, as for every variable other than UserProfile, the
                        // variable text in the original path is replaced by the found folder.
                        if (!string.IsNullOrEmpty(abstractedRootFolder))
                        {
                            // FLR path has been added for each user so include full path
                            updatedFlrBackupInfo.Directory = abstractedRootFolder;
                        }
                        else
                        {
                            // FLR path has been expanded from environment variable and need to have start removed
                            updatedFlrBackupInfo.Directory = backupFlr.Directory.Replace("%" + variableMatch.Value + "%", folder);
                        }

                        if (backupFlr.ExcludedSubDirectories != null)
                        {
                            foreach (var backupFlrExcludedSubDirectory in backupFlr.ExcludedSubDirectories)
                            {
                                // Writes the relative path back into the input's excluded
                                // directory entries; it is then combined with the new directory to
                                // re-root the exclusion under each expanded folder.
                                backupFlrExcludedSubDirectory.Directory = backupFlrExcludedSubDirectory.Directory.Replace(backupFlr.Directory, "").TrimStart('\\');
                                var excludedDirectory = new ExcludedDirectoryInfo
                                {
                                    Directory = Path.Combine(updatedFlrBackupInfo.Directory, backupFlrExcludedSubDirectory.Directory),
                                    ExcludedFileWildcards = backupFlrExcludedSubDirectory.ExcludedFileWildcards
                                };
                                updatedFlrBackupInfo.ExcludedSubDirectories.Add(excludedDirectory);
                            }
                        }

                        updatedFlrs.Add(updatedFlrBackupInfo);
                    }
                }
                else
                {
                    updatedFlrs.Add(backupFlr);
                }
            }
            return updatedFlrs;
        }

        /// <summary>
        /// Downloads the previous version's CustomFileInfo.altj and compares MD5 hashes of the JSON
        /// of both include lists, so any difference in values or order counts as a change. A failed
        /// download returns false, forcing a full scan.
        /// </summary>
        private bool IsSameIncludeFilters(DateTime previousVersionTimestamp, List<FlrBackupInfo> flrBackupInfoList)
        {
            // The same local path is written again by UploadFiles at the end of the job, replacing
            // the downloaded copy.
            var previousCustomFileInfoLocalPath = storeProvider.GetCustomFileInfoPath();
            var serverFileInfoRemotePath = "CustomFileInfo.altj";

            if (!storeProvider.DownloadFile(previousCustomFileInfoLocalPath, serverFileInfoRemotePath, realmId, previousVersionTimestamp, fileBackupParameters.EncryptionKey, cancellationToken))
            {
                return false;
            }

            var content = File.ReadAllText(previousCustomFileInfoLocalPath);
            var previousCustomFileInfo = JsonConvert.DeserializeObject<CustomFileInfo>(content);

            var previousFilterIncludesJson = JsonConvert.SerializeObject(previousCustomFileInfo.FlrBackupInfos);
            var previousFilterIncludesHash = EncryptionHelpers.GetMd5Hash(previousFilterIncludesJson);

            var currentFilterIncludesJson = JsonConvert.SerializeObject(flrBackupInfoList);
            var currentFilterIncludesHash = EncryptionHelpers.GetMd5Hash(currentFilterIncludesJson);

            return previousFilterIncludesHash == currentFilterIncludesHash;
        }

        /// <summary>
        /// Returns true only when the previous metadata downloads and the disk size, number of
        /// areas, each area's start offset and capacity all match. A stored capacity of 0 skips the
        /// capacity test for that area.
        /// </summary>
        private bool IsSameAsPreviousDiskLayout(PhysicalDiskLayout physicalDiskLayout, string diskIdentifier, DateTime previousVersionTimestamp)
        {
            var size = long.Parse(physicalDiskLayout.PhysicalDiskDetails.Size);

            var previousMetadataFile = storeProvider.GetMetadataFilePath(realmId, diskIdentifier, previousVersionTimestamp);

            if (storeProvider.DownloadMetadataFile(diskIdentifier, realmId, previousVersionTimestamp, previousMetadataFile, fileBackupParameters.EncryptionKey, cancellationToken, false))
            {
                var previousResults = storeProvider.MetadataOperations.GetDiskRestoreDetails(previousMetadataFile);

                if (previousResults.StreamLength != size)
                {
                    return false;
                }
                if (previousResults.VolumeDetails.Count != physicalDiskLayout.DiskAreaDetails.Values.Count)
                {
                    return false;
                }

                foreach (var volume in physicalDiskLayout.DiskAreaDetails)
                {
                    var previousResultsForVolume = previousResults.VolumeDetails.FirstOrDefault(v => v.StartingOffset == volume.Key);
                    if (previousResultsForVolume == null)
                    {
                        return false;
                    }
                    if (previousResultsForVolume.StartingOffset != volume.Key)
                    {
                        return false;
                    }

                    var volumeInfo = volume.Value;
                    var newVolumeSize = volumeInfo.Length;
                    if (volumeInfo.VolumeDetails != null)
                    {
                        // Volumes with details are compared by their actual capacity instead of
                        // the area length.
                        newVolumeSize = volumeInfo.VolumeDetails.ActualVolumeCapacity;
                    }

                    if (previousResultsForVolume.ActualVolumeCapacity != 0 && previousResultsForVolume.ActualVolumeCapacity != newVolumeSize)
                    {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Used is calculated as the space reported by volumes, which need an extra recheck to see if there are free space appreciation 
        /// </summary>
        private long GetUsedBackupSize(PhysicalDiskLayout physicalDiskLayout, List<string> excludedVolumes)
        {
            long bytesUsed = 0;
            foreach (var volumeInfo in physicalDiskLayout.DiskAreaDetails.Values)
            {
                if (volumeInfo.VolumeDetails == null || !excludedVolumes.Contains(volumeInfo.VolumeName, StringComparer.OrdinalIgnoreCase))
                {
                    bytesUsed += volumeInfo.Length;
                    if (volumeInfo.VolumeDetails != null)
                    {
                        bytesUsed = bytesUsed - volumeInfo.VolumeDetails.FreeSpace;
                    }
                }
            }
            return bytesUsed;
        }

        /// <summary>
        /// Original size is the size of the backed up volumes
        /// </summary>
        private long GetOriginalBackupSize(PhysicalDiskLayout physicalDiskLayout, List<string> excludedVolumes)
        {
            long bytesOriginal = 0;
            foreach (var volumeInfo in physicalDiskLayout.DiskAreaDetails.Values)
            {
                if (volumeInfo.VolumeDetails == null || !excludedVolumes.Contains(volumeInfo.VolumeName, StringComparer.OrdinalIgnoreCase))
                {
                    bytesOriginal += volumeInfo.Length;
                }
            }
            return bytesOriginal;
        }

        /// <summary>
        /// Returns how many matching events fell into the write-failure group and gives the total
        /// of all matching events through the out parameter; only events since the operation
        /// timestamp are queried, and each match is logged as XML.
        /// </summary>
        private uint ScanEventLog(out long totalSuspiciousRecords)
        {
            Logger.Info("Scanning event logger...", this, nameof(ScanEventLog));
            var queryProvider = new EventLogQueryProvider();
            var queryParams = new EventLogQueryParameters
            {
                EventFilters = SuspiciousEvents,
                DateFrom = resultEntry.OperationTimeStamp
            };
            var suspiciousRecords = queryProvider.GetLogEvents(queryParams, out var groups).ToArray();
            if (suspiciousRecords.Any())
            {
                totalSuspiciousRecords = suspiciousRecords.Length;
                Logger.Info($"Found {totalSuspiciousRecords} suspicious records, including {groups[DelayedWriteFailedGrouping]} delayed write failed records.", this, nameof(ScanEventLog));

                foreach (var suspiciousRecord in suspiciousRecords)
                {
                    Logger.Info("Suspicious record: " + suspiciousRecord.ToXml(), this, nameof(ScanEventLog));
                }
            }
            else
            {
                totalSuspiciousRecords = 0;
                Logger.Info($"No suspicious records found.", this, nameof(ScanEventLog));
            }

            return groups[DelayedWriteFailedGrouping];
        }

        /// <summary>
        /// Debug rule for shadow copies: among results that succeeded or warned, keeps the
        /// snapshots of the newest five and deletes those of older ones. Example: eight such
        /// results delete the snapshots of the oldest three. Two results with the same timestamp
        /// make Add throw, and the catch only logs it, so nothing is deleted in that pass.
        /// </summary>
        private void DeleteOlderShadowCopiesDebug()
        {
            Logger.Info("Deleting all older than last 5 snapshots", this, nameof(DeleteOlderShadowCopiesDebug));

            try
            {
                // get all results
                var allResults = storeProvider.BackupResultsOperations.GetAllBackupResults();
                Logger.Info($"Retrieved {allResults.Count} results", this, nameof(DeleteOlderShadowCopiesDebug));

                var successfulResults = allResults.Where(r => r.Result == ResultType.Success || r.Result == ResultType.Warning).ToList();
                Logger.Info($"Retrieved {successfulResults.Count} successful results", this, nameof(DeleteOlderShadowCopiesDebug));

                // now sort them by timestamps
                var resultsSorted = new SortedList<DateTime, Providers.Common.Contracts.Data.BackupResultEntry>();
                foreach (var result in successfulResults)
                {
                    resultsSorted.Add(result.VersionTimestamp, result);
                }

                Logger.Info($"Sorted results count: {resultsSorted.Count}", this, nameof(DeleteOlderShadowCopiesDebug));

                // if we have more than 5 results left
                if (resultsSorted.Count > 5)
                {
                    // go through the results and delete the extras
                    for (var i = 0; i < (resultsSorted.Count - 5); i++)
                    {
                        // for each disk in the snapshot details, delete them
                        Logger.Info("Handling result " + resultsSorted.Values[i].VersionTimestamp.ToLongDateString() + " " + resultsSorted.Values[i].VersionTimestamp.ToLongTimeString(), this, nameof(DeleteOlderShadowCopiesDebug));

                        foreach (var snapshotDetailsEntry in resultsSorted.Values[i].SnapshotDetails)
                        {
                            Logger.Info("Deleting: " + snapshotDetailsEntry.SnapshotId + " for " + snapshotDetailsEntry.DiskIdentifier + " and volume " + snapshotDetailsEntry.Volume, this, nameof(DeleteOlderShadowCopiesDebug));
                            if (!Guid.TryParse(snapshotDetailsEntry.SnapshotId, out var snapshotId))
                            {
                                Logger.Info("Cannot parse snapshot ID: " + snapshotDetailsEntry.SnapshotId, this, nameof(DeleteOlderShadowCopiesDebug));
                            }
                            else
                            {
                                vssProvider.DeleteSnapshot(snapshotId);
                                Logger.Info("Deleted", this, nameof(DeleteOlderShadowCopiesDebug));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Cannot delete older snapshots", ex, this, nameof(DeleteOlderShadowCopiesDebug));
            }
        }
    }
}
