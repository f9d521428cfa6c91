/*
 * Runs one disk-image backup job for the local machine through the stage overrides of
 * BaseController, sharing one BackupResultEntry and a set of override flags read from files in the
 * override folder. PreOperations applies tuning overrides and initialises the store.
 * MainOperations picks the requested disks and a realm, prepares the disk layout and snapshots,
 * and decides for each disk between a full copy, a full scan or a changed-block incremental before
 * streaming the disk through the data transfer provider. PostOperations scans the Windows event
 * log for disk and write errors on local or network targets. FinaliseOperations writes the result,
 * ends the store session and logs a statistics summary.
 */
namespace Lannoto.WindowsAgent.Providers.Controller
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.Eventing.Reader;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Lannoto.Base.IO;
    using Lannoto.Common;
    using Lannoto.Common.Backup;
    using Lannoto.Common.Encryption;
    using Lannoto.Common.Error;
    using Lannoto.Common.Tracing.Sources;
    using Lannoto.Store.Contracts;
    using Lannoto.Store.Contracts.Locations;
    using Lannoto.WindowsAgent.Common;
    using Lannoto.WindowsAgent.Contracts;
    using Lannoto.WindowsAgent.Contracts.Data;
    using Lannoto.WindowsAgent.Contracts.Data.Controllers;
    using Lannoto.WindowsAgent.Contracts.Data.Hardware;
    using Lannoto.WindowsAgent.Contracts.Exceptions;
    using Lannoto.WindowsAgent.Contracts.Interfaces;
    using Lannoto.WindowsAgent.Contracts.Interfaces.Repository;
    using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
    using Lannoto.WindowsAgent.Resources.Strings;
    using Newtonsoft.Json;

    /// <summary>
    /// A controller for creating physical machine backups.
    /// </summary>
    public class BackupController
        : BaseController
    {
        /// <summary>
        /// Note: This isn't an Event Log record id, but a "grouping" number used to check different events that cannot be more specifically differentiated.
        /// More info: https://stackoverflow.com/a/29644670
        /// </summary>
        private const int DelayedWriteFailedGrouping = 1;

        /// <summary>
        /// Event filters passed to EventLogQueryProvider by ScanEventLog, which asks only for
        /// records written since the operation timestamp. A filter matches on event id, on a
        /// provider name or provider GUID, and on a level; the same id can appear twice with
        /// different levels, as with the two id 98 entries. Filters carrying Grouping =
        /// DelayedWriteFailedGrouping are counted together in the group that ScanEventLog returns.
        /// Any match at all turns the job result into a warning in PostOperations.
        /// </summary>
        private static readonly EventLogQueryParameters.EventFilter[] SuspiciousEvents =
        {
            // Delayed write failed, Ntfs
            new EventLogQueryParameters.EventFilter
            {
                EventId = 140,
                ProviderGuid = new Guid("{3FF37A1C-A68D-4D6E-8C9B-F79E8B16C482}"),
                Level = EventLogQueryParameters.Levels.Warning
            },

            // The driver detected a controller error on ...
            new EventLogQueryParameters.EventFilter
            {
                EventId = 52,
                ProviderName = "disk",
                Level = EventLogQueryParameters.Levels.Warning
            },

            // The file system structure on the disk is corrupt and unusable
            new EventLogQueryParameters.EventFilter
            {
                EventId = 50,
                ProviderName = "Ntfs",
                Level = EventLogQueryParameters.Levels.Warning,
                Grouping = DelayedWriteFailedGrouping
            },

            // The description for Event ID '{1}' in Source '{0}' cannot be found. (Driver verifier detected violation)
            new EventLogQueryParameters.EventFilter
            {
                EventId = 55,
                ProviderGuid = new Guid("{DD70BC80-EF44-421B-8AC3-CD31DA613A4E}"),
                Level = EventLogQueryParameters.Levels.Error
            },

            // Failed to lock the file '{1}' [gle = {2} - {3}]
            new EventLogQueryParameters.EventFilter
            {
                EventId = 98,
                ProviderGuid = new Guid("{3FF37A1C-A68D-4D6E-8C9B-F79E8B16C482}"),
                Level = EventLogQueryParameters.Levels.Error
            },
            new EventLogQueryParameters.EventFilter
            {
                EventId = 98,
                ProviderGuid = new Guid("{3FF37A1C-A68D-4D6E-8C9B-F79E8B16C482}"),
                Level = EventLogQueryParameters.Levels.Warning
            },

            // The device, \Device\Harddisk# and-or Volume{#}, has a bad block.
            new EventLogQueryParameters.EventFilter
            {
                EventId = 7,
                ProviderName = "disk",
                Level = EventLogQueryParameters.Levels.Error
            },

            // The IO operation at logical block address
            new EventLogQueryParameters.EventFilter
            {
                EventId = 154,
                ProviderName = "disk",
                Level = EventLogQueryParameters.Levels.Error
            },

            // Delayed write failed, mrxsmb
            new EventLogQueryParameters.EventFilter
            {
                EventId = 50,
                ProviderName = "mrxsmb",
                Level = EventLogQueryParameters.Levels.Warning,
                Grouping = DelayedWriteFailedGrouping
            },

            // Delayed write failed, Mup local file, remote file
            new EventLogQueryParameters.EventFilter
            {
                EventId = 50,
                ProviderName = "Mup",
                Level = EventLogQueryParameters.Levels.Warning,
                Grouping = DelayedWriteFailedGrouping
            },
            new EventLogQueryParameters.EventFilter
            {
                EventId = 139,
                ProviderName = "Mup",
                Level = EventLogQueryParameters.Levels.Warning,
                Grouping = DelayedWriteFailedGrouping
            }
        };

        /// <summary>
        /// Job input; MainOperations sets its IsFirstBackup to true when the store asks for a
        /// reset, so the value can differ from what the caller passed in.
        /// </summary>
        private readonly BackupParameters backupParameters;

        /// <summary>
        /// The same object as the inherited resultEntry, cast once in the constructor so
        /// backup-only members such as DiskResults and SnapshotDetails can be set without casting
        /// at each use.
        /// </summary>
        private readonly BackupResultEntry backupResultEntry;

        /// <summary>
        /// Supplies the override folder that SetOverrides and the Check*Override methods probe for
        /// files, and the path passed to OsHelpers.IsLocalWindows2008R2.
        /// </summary>
        private readonly IFolderPaths folderPaths;

        /// <summary>
        /// Deletes snapshots in three places: cleanup after a failure, removal of the previous
        /// backup's snapshots, and the debug pruning of old results.
        /// </summary>
        private readonly IVssProvider vssProvider;

        /// <summary>
        /// Returns the changed ranges of a volume between two snapshots; only GetCbtChanges calls
        /// it.
        /// </summary>
        private readonly ICbtProvider cbtProvider;

        /// <summary>
        /// Lists disks and partitions, builds the machine layout with its snapshots, and opens the
        /// per-disk read stream; its warnings are merged into the result after all disks are done.
        /// </summary>
        private readonly IDiskContents diskContentsProvider;

        /// <summary>
        /// True when debug_output.txt exists in the override folder; SetOverrides reads and logs
        /// the first line of that file.
        /// </summary>
        private bool isDebugOutputOverride;

        /// <summary>
        /// True when debug_shadow_copy.txt exists; after a good run it replaces the removal of the
        /// previous backup's snapshots with DeleteOlderShadowCopiesDebug.
        /// </summary>
        private bool isDebugShadowCopyOverride;

        /// <summary>
        /// True when the file at ShadowCopyDetailsOverridePath exists; while set, no snapshot is
        /// deleted, neither after success nor in the failure cleanup.
        /// </summary>
        private bool existingShadowCopyOverride;

        /// <summary>
        /// True when debug_verbose_logging.txt exists; makes GetCbtChanges log every changed range
        /// it receives.
        /// </summary>
        private bool isDebugVerboseLoggingOverride;

        /// <summary>
        /// Deserialised from corrupted_blocks_override.txt; stays null when the file is absent or
        /// cannot be read, and then no disk gets a corrupted block count.
        /// </summary>
        private CorruptBlocksOverrideDetails corruptedBlocksOverrideDetails;

        /// <summary>
        /// Passed to EndBackupSession in FinaliseOperations; false until InitResultFile succeeds,
        /// so a job that fails earlier never asks the store to upload the results file.
        /// </summary>
        private bool uploadResultFile;

        /// <summary>
        /// Filled by EndBackupSession through an out argument, either on a store reset or at the
        /// end of the job, and copied into the result entry.
        /// </summary>
        private VersionsToDelete versionToDelete;

        /// <summary>
        /// MinValue until MainOperations copies the operation timestamp into it; every metadata
        /// file path and the backup session of this job are keyed by this value.
        /// </summary>
        private DateTime versionTimeStamp = DateTime.MinValue;

        /// <summary>
        /// Only stores dependencies and reads overrides; no disk or store work happens here. The
        /// result entry begins with Result = Error and empty disk and snapshot lists, so a job that
        /// stops before the main loop finishes reports an error.
        /// </summary>
        public BackupController(
            Guid jobId,
            BackupParameters backupParameters,
            IDiskContents diskContentsProvider,
            IDataTransfer dataTransferProvider,
            IStore storeProvider,
            IVssProvider vssProvider,
            ICbtProvider cbtProvider,
            IFolderPaths folderPaths,
            ITraceSource logger,
            CancellationToken cancellationToken)
            : base(jobId, dataTransferProvider, storeProvider, logger, cancellationToken)
        {
            this.backupParameters = backupParameters;
            this.vssProvider = vssProvider;
            this.cbtProvider = cbtProvider;
            this.folderPaths = folderPaths;
            this.diskContentsProvider = diskContentsProvider;

            // Called before the result entry exists and before any stage runs, so the override
            // flags are fixed for the whole job.
            SetOverrides();

            // Assigned to the inherited field, which the base class and the Finalise and Post
            // stages read; backupResultEntry below points to the same object.
            this.resultEntry = new BackupResultEntry
            {
                JobId = this.jobId,
                Result = ResultType.Error,
                DiskResults = new List<DiskResult>(),
                MachineName = Environment.MachineName,
                SnapshotDetails = new List<SnapshotDetails>()
            };

            this.backupResultEntry = this.resultEntry as BackupResultEntry;
        }

        /// <summary>
        /// Records machine and OS details, applies the global tuning overrides, takes the realm
        /// from the parameters and initialises the store for the entity.
        /// </summary>
        protected override void PreOperations()
        {
            this.backupResultEntry.MachineName = Environment.MachineName;
            this.backupResultEntry.OsVersion = Environment.OSVersion.ToString();

            // These three calls assign static members of Constants, so a value read from an
            // override file stays in effect for later jobs in the same process; each call catches
            // its own errors and leaves the value unchanged on failure.
            this.CheckQueueTimeoutOverride();
            this.CheckSplitterBlockSizeOverride();
            this.CheckCorruptBlockLimitOverride();

            // Guid.Empty means no realm was given; MainOperations then asks the store to pick one.
            this.realmId = this.backupParameters.RealmId;

            if (this.realmId != Guid.Empty)
            {
                this.Logger.Info($"Performing backup in realm {this.realmId}", this);
            }

            // The second argument is always true here; IsFirstBackup is still its original value
            // because a store reset only changes it later in MainOperations.
            this.storeProvider.Init(this.backupParameters.IsFirstBackup, true, this.backupParameters.Entity);
        }

        /// <summary>
        /// Does the backup proper. The steps before the try block may throw straight to the caller;
        /// from layout preparation on, any exception first triggers deletion of the snapshots just
        /// created and is then rethrown. A store reset during session setup ends the session, flags
        /// a retry and returns without backing up any disk.
        /// </summary>
        protected override void MainOperations()
        {
            this.Logger.Info("Starting main operations...", this);

            // An empty index list is rejected before any disk enumeration takes place.
            if (this.backupParameters.DiskIndexes.Count == 0)
            {
                throw new LannotoError(
                    nameof(WindowsAgentStrings.NoVolumesFound), typeof(WindowsAgentStrings));
            }

            // The full system view is kept because CheckForGptPartition later looks up partition
            // details in it by disk index.
            Dictionary<PhysicalDisk, List<PartitionDetails>> systemDisks = this.diskContentsProvider.GetDisksAndPartitions();
            this.CheckCancellationToken();

            // Disk indexes arrive as strings and are parsed with int.Parse, so a non-numeric index
            // throws here; requested indexes that match no disk are simply dropped.
            var disksToBackup = systemDisks.Keys
                .Where(d => this.backupParameters.DiskIndexes.Contains(int.Parse(d.Index)))
                .ToList();

            if (disksToBackup.Count == 0)
            {
                throw new LannotoError(
                    nameof(WindowsAgentStrings.NoDisksFoundToBackup), typeof(WindowsAgentStrings));
            }

            // The version timestamp equals the operation timestamp, so the results entry, the
            // metadata files and the session all share one key for this version.
            this.versionTimeStamp = this.resultEntry.OperationTimeStamp;
            this.backupResultEntry.VersionTimestamp = this.versionTimeStamp;

            this.Logger.Info("TIMESTAMP: " + this.versionTimeStamp.ToLongDateString() + " " + this.versionTimeStamp.ToLongTimeString(), this);

            // machineLayout and vssPrepared are declared outside the try block because the catch
            // block uses them to decide whether there are snapshots to clean up.
            MachineLayout machineLayout = null;
            BackupResultEntry previousResult = null;
            bool vssPrepared = false;

            // Running totals summed over all disks and written to the result entry once the loop
            // ends.
            long originalBackupSize = 0;
            long sizeOfDataTransferred = 0;
            long sizeOfDataBackedUp = 0;

            // Filled in the first pass over the disks, passed to SetupBackupSession, and read
            // again in the second pass so both passes use the same decisions.
            Dictionary<int, DiskBackupInfo> diskMetadata = new Dictionary<int, DiskBackupInfo>();

            if (this.realmId == Guid.Empty)
            {
                this.Logger.Info("Performing realm selection", this);
                try
                {
                    // An IOException from realm lookup is turned into StartFromScratchException;
                    // other exceptions pass through unchanged.
                    this.realmId = this.storeProvider.FindRealmId(this.backupParameters.EncryptionKey, this.backupParameters.IsFirstBackup);
                }
                catch (IOException e)
                {
                    this.Logger.Error(string.Empty, e, this);
                    throw new StartFromScratchException(nameof(WindowsAgentStrings.BackupLocationNotFound), typeof(WindowsAgentStrings));
                }
            }

            this.backupResultEntry.RealmId = this.realmId;
            // ECHash holds the key check value of the encryption key, or the string "0" when the
            // backup is not encrypted.
            if (this.backupParameters.EncryptionKey == null)
            {
                this.resultEntry.ECHash = "0";
            }
            else
            {
                this.resultEntry.ECHash = this.backupParameters.EncryptionKey.GenerateKeyCheckValue().ToString();
            }
            this.CheckCancellationToken();

            // The session is opened before the result file is initialised, and EndBackupSession in
            // FinaliseOperations closes it.
            this.storeProvider.StartBackupSession(this.jobId, this.realmId, this.versionTimeStamp, this.cancellationToken);

            try
            {
                this.storeProvider.BackupResultsOperations = this.storeProvider.InitResultFile(
                    this.realmId,
                    out bool _,
                    this.cancellationToken,
                    this.backupParameters.Entity);
            }
            catch (Exception ex)
            {
                // Abort the backup process because an operator will have difficulty interpreting
                // the activity log if there are missing results.
                this.Logger.Error("Failed to download results file, will not upload results at the end of the backup", ex, this);
                // FinaliseOperations passes this flag to EndBackupSession, so the store will not
                // upload a results file that was never downloaded.
                this.uploadResultFile = false;
                throw;
            }

            this.uploadResultFile = true;

            this.Logger.Info("Writing temporary result placeholder...", this);
            // Written before any disk work; it still carries Result = Error, so an interrupted job
            // leaves an error entry in the results file until FinaliseOperations overwrites it.
            this.storeProvider.BackupResultsOperations.WriteResult(this.backupResultEntry);
            this.CheckCancellationToken();

            try
            {
                this.Logger.Info("Preparing layout...", this);
                this.UpdateProgress(JobCodes.PreparingLayout);
                // Excluded volumes are passed in so the layout covers only what will be backed up;
                // the snapshots of this job are taken inside this call.
                machineLayout = this.diskContentsProvider.PrepareDiskLayout(disksToBackup, this.backupParameters.ExcludedVolumes);
                this.CheckCancellationToken();

                // From here on the catch block treats snapshots as existing and deletes them on
                // failure.
                vssPrepared = true;

                // Latest version over the whole results file, as opposed to the per-disk lookup
                // inside the loop; it is only handed on to SetupBackupSession.
                var previousResultDate = this.storeProvider.BackupResultsOperations.GetLatestVersion();

                // First pass: decides, for each disk, full copy versus incremental and builds its
                // change map without reading any disk data.
                foreach (var physicalDisk in machineLayout.PhysicalDisks)
                {
                    var physicalDiskLayout = physicalDisk.Value;
                    PhysicalDisk physicalDiskDetails = physicalDiskLayout.PhysicalDiskDetails;
                    var physicalDiskSize = long.Parse(physicalDiskDetails.Size);

                    var diskIdentifier = $"Disk {physicalDisk.Key}";
                    // Device id and serial joined by "--"; passed with the index-based identifier
                    // to the per-disk version lookup and stored with the disk's result.
                    string diskMetadataRawData = physicalDiskDetails.Pnpid + "--" + physicalDiskDetails.PSerial;

                    // Once any disk has set MachineRequiresUefi, later disks skip the GPT check.
                    if (!this.backupResultEntry.MachineRequiresUefi)
                    {
                        this.CheckForGptPartition(systemDisks, physicalDisk);
                    }

                    // A GPT boot disk on Windows Server 2008 R2 stops the whole backup.
                    if (this.backupResultEntry.MachineRequiresUefi && OsHelpers.IsLocalWindows2008R2(this.folderPaths))
                    {
                        throw new LannotoError(
                            nameof(WindowsAgentStrings.Win2008R2GptBackupNotSupported), typeof(WindowsAgentStrings));
                    }

                    // An empty change map at the end of this pass means the disk will be read in
                    // full; only the incremental branch without a full scan fills it.
                    bool fullBackupNoIncremental = false;
                    SortedDictionary<long, long> cbtChanges = new SortedDictionary<long, long>();

                    DateTime lastBackupVersionTimestamp = this.storeProvider.BackupResultsOperations.GetLatestVersion(diskIdentifier, diskMetadataRawData);
                    this.CheckCancellationToken();

                    // Three cases: no earlier version of this disk gives a full copy;
                    // EnforceFullBackup gives a full copy and resets the previous timestamp to
                    // MinValue so the disk info records none; otherwise the backup is incremental,
                    // by CBT unless a full scan is enforced or the layout changed.
                    if (lastBackupVersionTimestamp == DateTime.MinValue)
                    {
                        this.Logger.Info("NO PREVIOUS CHANGES - DEFAULTING TO FULL COPY", this);
                        fullBackupNoIncremental = true;
                    }
                    else if (this.backupParameters.EnforceFullBackup)
                    {
                        this.Logger.Info("ENFORCING FULL BACKUP (not incremental) FROM BACKUP PARAMS", this);
                        this.Logger.Info("(Actually retrieved previous timestamp: " +
                                         lastBackupVersionTimestamp.ToLongDateString() + " " +
                                         lastBackupVersionTimestamp.ToLongTimeString() + ")", this);
                        fullBackupNoIncremental = true;
                        lastBackupVersionTimestamp = DateTime.MinValue;
                    }
                    else
                    {
                        this.Logger.Info("Retrieved previous timestamp: " + lastBackupVersionTimestamp.ToLongDateString() + " " + lastBackupVersionTimestamp.ToLongTimeString(), this);
                        this.Logger.Info("Getting previous result data...", this);
                        bool fullScanForChanges = this.backupParameters.EnforceFullScan;

                        if (fullScanForChanges)
                        {
                            this.Logger.Info("Enforcing full scan for changes (but incremental backup) from backup parameters.", this);
                        }
                        else
                        {
                            // previousResult is shared by all disks; after the loop it holds the
                            // entry read for the last disk that got here, and stays null if no
                            // disk did. DeleteOlderShadowCopies uses it to remove that version's
                            // snapshots.
                            previousResult = this.storeProvider.BackupResultsOperations.GetResult(lastBackupVersionTimestamp);

                            // A changed disk size, volume count, volume offset or volume capacity
                            // compared with the previous version's metadata makes CBT ranges
                            // unusable, so the disk is scanned in full instead.
                            if (!this.IsSameAsPreviousDiskLayout(physicalDiskLayout, diskIdentifier, lastBackupVersionTimestamp))
                            {
                                this.Logger.Info("Disk layout changed. Enforcing full scan for changes (but incremental backup).", this);
                                fullScanForChanges = true;
                            }
                        }

                        if (!fullScanForChanges)
                        {
                            this.Logger.Info("Getting CBT changes...", this);
                            this.UpdateProgress(JobCodes.GettingChangesBitmap);
                            // GetCbtChanges returns an empty map on any error, which the second
                            // pass treats as a full scan.
                            cbtChanges = this.GetCbtChanges(physicalDisk.Value, previousResult, this.backupParameters.ExcludedVolumes);

                            // Failed ranges are merged only into a non-empty map; adding them to
                            // an empty map would turn a full scan into a partial change list.
                            if (cbtChanges.Count > 0)
                            {
                                // Blocks that could not be read last time are re-read now. Each
                                // range is inserted first and the lower neighbour is then trimmed
                                // so ranges stay ordered. Example: changes {1000:200, 1250:100}
                                // and failed range 1100/200 give {1000:100, 1100:150, 1250:100}.
                                foreach (var failedRange in this.GetFailedRangesToRetry(diskIdentifier, lastBackupVersionTimestamp))
                                {
                                    this.Logger.Info($"Checking failed range {failedRange.Key}/{failedRange.Value}.", this);

                                    // A failed range that already starts at an existing change
                                    // offset leaves the map untouched.
                                    if (!cbtChanges.ContainsKey(failedRange.Key))
                                    {
                                        // Add the failed range as a change
                                        cbtChanges[failedRange.Key] = failedRange.Value;

                                        // Find the change closest to our failed range but with a lower value
                                        var lowerNeighbourKey = cbtChanges.Keys.LastOrDefault(offset => offset < failedRange.Key);
                                        // LastOrDefault returns 0 when no key lies below the
                                        // failed range. When no key lies above it, the upper
                                        // neighbour is the top of the failed range. For example,
                                        // with changes {1000:500} and a failed range 1100/64, the
                                        // lower neighbour is 1000 (top 1500) and the upper
                                        // neighbour is 1164.
                                        var upperNeighbourKey = cbtChanges.Keys.Where(offset => offset > failedRange.Key).DefaultIfEmpty(failedRange.Key + failedRange.Value).First();

                                        var bottomOfFailedRange = failedRange.Key;
                                        var topOfFailedRange = failedRange.Key + failedRange.Value;

                                        // Key 0 comes back when nothing lies below the failed
                                        // range; unless 0 is a real change offset this skips the
                                        // trimming, and the failed range added above stays as
                                        // inserted.
                                        if (!cbtChanges.ContainsKey(lowerNeighbourKey))
                                        {
                                            this.Logger.Warn($"Previous offset {lowerNeighbourKey} not found in list of changes.", this);
                                            continue;
                                        }

                                        var lowerNeighbourLength = cbtChanges[lowerNeighbourKey];
                                        var topOfLowerNeightbour = lowerNeighbourKey + lowerNeighbourLength;

                                        // Failed range inside the lower change. Example:
                                        // {1000:500} with 1100/64 becomes {1000:100, 1100:64,
                                        // 1164:336}, still covering 1000 to 1500.
                                        if (topOfFailedRange < topOfLowerNeightbour)
                                        {
                                            // Resize change to point to the start of the failed range
                                            cbtChanges[lowerNeighbourKey] = failedRange.Key - lowerNeighbourKey;

                                            // Add a new snippet starting at the end of the failed range
                                            // and ending at the end of the original change
                                            cbtChanges[topOfFailedRange] = topOfLowerNeightbour - topOfFailedRange;
                                        }
                                        else
                                        {
                                            // Failed range starting inside the lower change and
                                            // reaching past it. Example: {1000:200} with 1100/200
                                            // becomes {1000:100, 1100:200}; the failed entry ends
                                            // at the upper neighbour, which here is the top of the
                                            // failed range.
                                            if (bottomOfFailedRange < topOfLowerNeightbour && topOfFailedRange > topOfLowerNeightbour)
                                            {
                                                // Make change shorter by ending it at the start of the failed range
                                                cbtChanges[lowerNeighbourKey] = failedRange.Key - lowerNeighbourKey;

                                                // Add a new change starting at the failed range and ending
                                                // at the start of the change above the failed range
                                                cbtChanges[failedRange.Key] = upperNeighbourKey - failedRange.Key;
                                            }

                                            // When the failed range runs past the next change, its
                                            // entry is cut at that change's offset; the following
                                            // change then covers the remainder.
                                            if (topOfFailedRange > upperNeighbourKey)
                                            {
                                                // Make change snippet encompass the failed range
                                                cbtChanges[failedRange.Key] = upperNeighbourKey - failedRange.Key;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Checked once per disk, between deciding the change map and summing the
                    // volume sizes.
                    this.CheckCancellationToken();

                    // Becomes DiskBackupInfo.BackupVolumesSize; counts only volumes that are not
                    // excluded.
                    long backupVolumesSize = 0;

                    foreach (var volumeDetails in physicalDisk.Value.DiskAreaDetails.Values)
                    {
                        if (!this.backupParameters.ExcludedVolumes.Contains(volumeDetails.VolumeName, StringComparer.OrdinalIgnoreCase))
                        {
                            // We're manually working out the used disk space because we're not using
                            // VSS on adjacent aread and the volume doesn't know about them so the sum
                            // of the used area on each volume will be wrong by default
                            if (volumeDetails.TotalUsedBytes > 0)
                            {
                                backupVolumesSize += volumeDetails.TotalUsedBytes;
                            }
                            else
                            {
                                backupVolumesSize += volumeDetails.Length;
                            }

                            // Only named areas appear in OperatingVolumes; raw areas still add to
                            // the size above.
                            if (volumeDetails.VolumeName != null)
                            {
                                OperatingVolume operatingVolume = new OperatingVolume
                                {
                                    VolumeLetter = volumeDetails.VolumeDetails?.DriveLetter,
                                    VolumeName = volumeDetails.VolumeName
                                };
                                this.resultEntry.OperatingVolumes.Add(operatingVolume);
                            }
                        }
                    }

                    // Carries the first-pass decisions to the store during session setup and to
                    // the second pass below.
                    DiskBackupInfo backupMetadata = new DiskBackupInfo
                    {
                        Changes = cbtChanges,
                        DiskMetadata = diskMetadataRawData,
                        BackupVolumesSize = backupVolumesSize,
                        FullBackupNoIncremental = fullBackupNoIncremental,
                        PreviousVersionTimestamp = lastBackupVersionTimestamp,
                        DiskSize = physicalDiskSize
                    };

                    diskMetadata[physicalDisk.Key] = backupMetadata;
                }

                // Inherited counter used for progress reporting; processedDisks is incremented for
                // each disk at the end of the second pass.
                this.numOfDisksToProcess = machineLayout.PhysicalDisks.Count;

                this.UpdateProgress(JobCodes.BackupStarted);
                this.CheckCancellationToken();

                // A layout can come back empty, for example when every volume of the selected
                // disks is excluded, so this check repeats the earlier one after layout
                // preparation.
                if (this.numOfDisksToProcess == 0)
                {
                    throw new LannotoError(
                        nameof(WindowsAgentStrings.NoDisksFoundToBackup), typeof(WindowsAgentStrings));
                }

                try
                {
                    // Sends every disk's change map and metadata to the store before any data is
                    // read; the store may answer with ResetException.
                    this.storeProvider.SetupBackupSession(
                        this.jobId,
                        diskMetadata,
                        true,
                        CancellationToken.None,
                        previousResultDate);
                }
                catch (ResetException)
                {
                    // On reset the session is ended as not successful and without a key, the
                    // version chosen for deletion is recorded, and the inherited retryOperation
                    // flag is set with IsFirstBackup forced to true, so a retry starts with a
                    // first backup.
                    this.storeProvider.EndBackupSession(
                        this.jobId,
                        this.realmId,
                        this.backupParameters.RetentionDays,
                        false,
                        this.backupParameters.EncryptionKey,
                        this.cancellationToken,
                        out this.versionToDelete,
                        false);

                    this.backupResultEntry.VersionToDelete = this.versionToDelete;
                    this.retryOperation = true;
                    this.backupParameters.IsFirstBackup = true;

                    return;
                }

                this.Logger.Info("Layout prepared, VSS taken. Starting main loop...", this);

                // Second pass: reads and sends each disk using the decisions made in the first
                // pass.
                foreach (var physicalDisk in machineLayout.PhysicalDisks)
                {
                    ErrorHelper.StartRegion(this.Logger, $"PROCESSING DISK {physicalDisk.Key}", this);
                    var diskStartTime = DateTime.UtcNow;

                    this.CheckCancellationToken();

                    this.Logger.Info($"Getting global stream for physical disk {physicalDisk.Key}...", this);
                    string diskMetadataRawData = diskMetadata[physicalDisk.Key].DiskMetadata;

                    var diskIdentifier = $"Disk {physicalDisk.Key}";
                    this.Logger.Info("Disk Identifier: " + diskIdentifier, this);

                    this.Logger.Info("Getting previous mapping data...", this);

                    // Paired with EndDiskBackup at the end of this iteration; an exception in
                    // between leaves the pair open and goes to the catch block.
                    this.storeProvider.StartDiskBackup(diskMetadataRawData, diskIdentifier);

                    this.Logger.Info("Updating snapshot IDs in results", this);
                    // Snapshot IDs are saved by volume name so the next backup can look them up in
                    // GetCbtChanges and remove them in DeleteOlderShadowCopies.
                    foreach (var volumeDetails in physicalDisk.Value.DiskAreaDetails.Where(d => d.Value.VssSupported))
                    {
                        DiskAreaDetails diskAreaDetails = volumeDetails.Value;

                        if (diskAreaDetails.ShadowCopyDetails != null)
                        {
                            SnapshotDetails snapshotDetails = new SnapshotDetails
                            {
                                DiskIdentifier = diskIdentifier,
                                Volume = diskAreaDetails.VolumeName,
                                SnapshotId = diskAreaDetails.ShadowCopyDetails.SnapshotId.ToString()
                            };

                            this.backupResultEntry.SnapshotDetails.Add(snapshotDetails);
                        }
                    }

                    var backupMetadata = diskMetadata[physicalDisk.Key];

                    // BytesPerSector arrives as a string; a non-numeric value throws here.
                    int sectorSize = int.Parse(physicalDisk.Value.PhysicalDiskDetails.BytesPerSector);
                    this.Logger.Info($"Using sector size: {sectorSize}", this);

                    var cbtData = backupMetadata.Changes;
                    // True for an empty or null map, which covers full copies as well as full
                    // scans; it is passed to GetGlobalStream and stored as FullScanPerformed.
                    var fastIncremental = cbtData == null || cbtData.Count < 1;
                    var fullBackupNoIncremental = backupMetadata.FullBackupNoIncremental;

                    // The metadata file of this version; it receives the version metadata and this
                    // disk's failed blocks.
                    var metadataFileName = this.storeProvider.GetMetadataFilePath(this.realmId, diskIdentifier, this.versionTimeStamp);

                    // The stream is disposed before warnings and failed blocks are collected
                    // below, but the counters from the transfer provider are read inside the
                    // block.
                    using (Stream fileStream = this.diskContentsProvider.GetGlobalStream(
                        physicalDisk.Value.PhysicalDiskDetails.DeviceId,
                        sectorSize,
                        physicalDisk.Value.DiskAreaDetails,
                        this.backupParameters.ExcludedVolumes,
                        fastIncremental))
                    {
                        this.Logger.Info($"Starting backup transfer for physical disk {physicalDisk.Key}", this);

                        int corruptedBlocks = 0;

                        // The override applies only to disks whose numbers appear in its
                        // DiskNumbers list; other disks pass 0.
                        if (this.corruptedBlocksOverrideDetails != null &&
                            this.corruptedBlocksOverrideDetails.DiskNumbers.Contains(physicalDisk.Key))
                        {
                            this.Logger.Info(
                                $"Setting corrupted blocks override for disk to {this.corruptedBlocksOverrideDetails.NumCorruptedBlocks}", this);
                            corruptedBlocks = this.corruptedBlocksOverrideDetails.NumCorruptedBlocks;
                        }

                        this.dataTransferProvider.BackupTransferDisk(
                            diskIdentifier,
                            diskMetadataRawData,
                            this.backupParameters.EncryptionKey,
                            fileStream,
                            fullBackupNoIncremental,
                            false,
                            cbtData,
                            this.backupParameters.maxKiloBitsPerSecond,
                            this.backupParameters.ConcurrentWrites,
                            corruptedBlocks);

                        // Provider counters read right after the transfer, per disk, so each
                        // DiskResult gets only its own disk's figures.
                        long diskDataTransferred = this.dataTransferProvider.GetBytesReadFromSource();
                        long sizeBeforeCompression = this.dataTransferProvider.GetBytesWrittenToDestination();

                        this.Logger.Info($"Setting version metadata in mapping file for {physicalDisk.Key}", this);
                        this.storeProvider.MetadataOperations.SetVersionMetadata(
                            metadataFileName,
                            diskIdentifier,
                            physicalDisk.Value,
                            this.backupParameters.ExcludedVolumes);

                        this.Logger.Info($"Completed backup transfer for physical disk {physicalDisk.Key}", this);

                        if (this.isDebugOutputOverride)
                        {
                            SortedList<string, ShadowCopyDetails> dump = new SortedList<string, ShadowCopyDetails>();
                            foreach (var volumeDetails in physicalDisk.Value.DiskAreaDetails
                                .Where(d => d.Value.VssSupported))
                            {
                                DiskAreaDetails diskAreaDetails = volumeDetails.Value;

                                dump.Add(
                                    diskAreaDetails.VolumeName,
                                    diskAreaDetails.ShadowCopyDetails);
                            }
                        }

                        var diskDuration = DateTime.UtcNow.Subtract(diskStartTime);
                        var originalSize = this.GetOriginalBackupSize(physicalDisk.Value, this.backupParameters.ExcludedVolumes);
                        var usedSize = this.GetUsedBackupSize(physicalDisk.Value, this.backupParameters.ExcludedVolumes);
                        // A full copy counts the whole size of the included areas as changed; an
                        // incremental counts the bytes actually read. Example: a 500 GB disk read
                        // 12 GB incrementally reports 12 GB.
                        var physicalChangeSize = fullBackupNoIncremental
                            ? originalSize
                            : diskDataTransferred;

                        DiskResult dResult = new DiskResult
                        {
                            TransferredBytes = sizeBeforeCompression,
                            ChangedBytes = physicalChangeSize,
                            Duration = (int)diskDuration.TotalSeconds,
                            OriginalSize = originalSize,
                            UsedSize = usedSize,
                            FullFileAvailable = fullBackupNoIncremental,
                            FullScanPerformed = fastIncremental,
                            DiskIdentifier = diskIdentifier,
                            DiskMetadata = diskMetadataRawData
                        };

                        // Totals for the whole job are built from these same values, so the result
                        // entry's sizes equal the sum over its DiskResults.
                        this.backupResultEntry.DiskResults.Add(dResult);

                        sizeOfDataBackedUp += physicalChangeSize;
                        originalBackupSize += dResult.OriginalSize;
                        sizeOfDataTransferred += sizeBeforeCompression;
                    }

                    // Any warning from the transfer downgrades the result to Warning; DbErrorText
                    // holds one summary message while the individual warnings go to
                    // ExtendedErrors.
                    List<string> dataTransferWarnings = this.dataTransferProvider.GetWarnings();

                    if (dataTransferWarnings.Count > 0)
                    {
                        var warning = new ErrorInfo(nameof(WindowsAgentStrings.BackupSucceededWithWarnings), typeof(WindowsAgentStrings));
                        this.backupResultEntry.Result = ResultType.Warning;
                        this.backupResultEntry.DbErrorText = JsonErrorInfoMappers.ToJsonString(warning);
                        this.backupResultEntry.ExtendedErrors.AddRange(dataTransferWarnings);
                    }

                    // Failed blocks go into this version's metadata, where the next backup reads
                    // them back as ranges to retry, and each one also becomes an extended error.
                    var failedBlocks = this.dataTransferProvider.GetFailedBlocks();
                    this.storeProvider.MetadataOperations.AddFailedBlocks(metadataFileName, failedBlocks);

                    foreach (var failedBlock in failedBlocks)
                    {
                        var error = new ErrorInfo(nameof(WindowsAgentStrings.CannotReadFromSource), typeof(WindowsAgentStrings), failedBlock.ToString());
                        this.backupResultEntry.ExtendedErrors.Add(JsonErrorInfoMappers.ToJsonString(error));
                    }

                    this.storeProvider.EndDiskBackup(
                        this.realmId,
                        diskMetadataRawData,
                        diskIdentifier,
                        this.backupParameters.EncryptionKey);

                    ErrorHelper.EndRegion(this.Logger, $"FINISHED PROCESSING DISK {physicalDisk.Key}", this);

                    this.processedDisks++;
                }

                // Called once after every disk is done.
                this.storeProvider.FinishAllFilesBackup();

                // Warnings from the disk contents provider are merged after all disks, in the same
                // way as the transfer warnings.
                List<string> storeWarnings = this.diskContentsProvider.GetWarnings();
                if (storeWarnings.Count > 0)
                {
                    var warning = new ErrorInfo(nameof(WindowsAgentStrings.BackupSucceededWithWarnings), typeof(WindowsAgentStrings));
                    this.backupResultEntry.Result = ResultType.Warning;
                    this.backupResultEntry.DbErrorText = JsonErrorInfoMappers.ToJsonString(warning);
                    this.backupResultEntry.ExtendedErrors.AddRange(storeWarnings);
                }

                this.backupResultEntry.OriginalSize = originalBackupSize;
                this.backupResultEntry.ChangedBytes = sizeOfDataBackedUp;
                this.backupResultEntry.CompressedSize = sizeOfDataTransferred;

                // After a good run the snapshots of the previous version are removed and this
                // job's snapshots are kept; the debug override prunes by count instead.
                if (!this.existingShadowCopyOverride)
                {
                    if (this.isDebugShadowCopyOverride)
                    {
                        this.DeleteOlderShadowCopiesDebug();
                    }
                    else
                    {
                        this.DeleteOlderShadowCopies(previousResult);
                    }
                }
                else
                {
                    this.Logger.Info("Skipped deletion of shadow copies due to existingShadowCopyOverride", this);
                }
            }
            catch
            {
                try
                {
                    if (vssPrepared && machineLayout != null && !this.existingShadowCopyOverride)
                    {
                        this.UpdateProgress(JobCodes.Cleanup);
                        this.CleanupShadowCopies(machineLayout);
                    }
                    else
                    {
                        this.Logger.Info("Skipped cleanup of shadow copies due to existingShadowCopyOverride", this);
                    }
                }
                catch (Exception e)
                {
                    // Ignore exception while cleaning up shadow copies.
                    this.Logger.Error("Cannot delete current snapshots.", e, this);
                }

                // rethrow
                throw;
            }
        }

        /// <summary>
        /// Runs only for local or network locations, counting records written since the operation
        /// started.
        /// </summary>
        protected override void PostOperations()
        {
            BackupLocation storeLocation = this.storeProvider.GetBackupLocation();

            if (storeLocation.BackupLocationType == BackupLocationType.Local ||
                 storeLocation.BackupLocationType == BackupLocationType.Network)
            {
                // The returned value is the delayed-write group count; the out value counts every
                // suspicious record, so it is never less than the group count.
                uint delayedWriteFailedErrors = this.ScanEventLog(out long suspiciousErrorsCount);

                this.Logger.Info($"Event log indicates {suspiciousErrorsCount} suspicious errors.", this);
                this.Logger.Info($"Event log indicates {delayedWriteFailedErrors} delayed write failed errors.", this);

                if (delayedWriteFailedErrors > 0)
                {
                    // Delayed write failures ask the store for its strongest verification of the
                    // data just written.
                    this.storeProvider.EnableSuperParanoidCheck();
                }

                if (suspiciousErrorsCount > 0)
                {
                    var warning = new ErrorInfo(nameof(WindowsAgentStrings.BackupSucceededWithWarnings), typeof(WindowsAgentStrings));
                    this.resultEntry.Result = ResultType.Warning;
                    this.resultEntry.DbErrorText = JsonErrorInfoMappers.ToJsonString(
                        warning);

                    var eventLogWarning = new ErrorInfo(nameof(WindowsAgentStrings.CheckLogFileForEvents), typeof(WindowsAgentStrings));
                    this.resultEntry.ExtendedErrors.Add(
                        JsonErrorInfoMappers.ToJsonString(
                            eventLogWarning));
                }
            }
        }

        /// <summary>
        /// Writes the result, closes the session and logs statistics. An error here changes a
        /// successful or warning result through HandleFinalResult, while an existing error is only
        /// logged as secondary, so the first failure stays the reported one.
        /// </summary>
        protected override void FinaliseOperations()
        {
            this.Logger.Info($"Backup result: {this.resultEntry.Result}", this);

            try
            {
                this.UpdateProgress(JobCodes.ResultsFileUploading);

                // Null-conditional because BackupResultsOperations is only assigned once the
                // result file has been initialised in MainOperations.
                this.storeProvider.BackupResultsOperations?.WriteResult(this.backupResultEntry);

                // The session is ended as successful for Success and for Warning.
                bool success = this.resultEntry.Result == ResultType.Success || this.resultEntry.Result == ResultType.Warning;

                CancellationTokenSource linkedCts = null;
                CancellationToken token = this.cancellationToken;

                // After an abort the job token is swapped for one that cancels itself after ten
                // seconds, so ending the session is bounded in time instead of following the job
                // token.
                if (this.isControllerAbortCalled)
                {
                    this.Logger.Info("Creating separate cancellation token for result file", this);
                    linkedCts = new CancellationTokenSource();
                    token = linkedCts.Token;
                    linkedCts.CancelAfter(TimeSpan.FromSeconds(10));
                }

                bool endBackupSessionSucceeded;
                try
                {
                    endBackupSessionSucceeded = this.storeProvider.EndBackupSession(
                        this.jobId,
                        this.realmId,
                        this.backupParameters.RetentionDays,
                        success,
                        null, // encryptionKey = null, because the results files are decoded already
                        token,
                        out this.versionToDelete,
                        this.uploadResultFile);
                }
                finally
                {
                    // Disposed whether EndBackupSession returns or throws; linkedCts stays null
                    // when no abort happened.
                    linkedCts?.Dispose();
                }

                // A false return keeps the job's data but turns the result into a warning carrying
                // an inline retention error.
                if (endBackupSessionSucceeded)
                {
                    this.backupResultEntry.VersionToDelete = this.versionToDelete;
                }
                else
                {
                    var warning = new ErrorInfo(nameof(WindowsAgentStrings.BackupSucceededWithWarnings), typeof(WindowsAgentStrings));
                    this.resultEntry.Result = ResultType.Warning;
                    this.backupResultEntry.DbErrorText = JsonErrorInfoMappers.ToJsonString(
                        warning);

                    var eventLogWarning = new ErrorInfo(nameof(WindowsAgentStrings.InlineRetentionError), typeof(WindowsAgentStrings));
                    this.backupResultEntry.ExtendedErrors.Add(
                        JsonErrorInfoMappers.ToJsonString(
                            eventLogWarning));
                }
            }
            catch (Exception e)
            {
                if (this.resultEntry.Result == ResultType.Success ||
                    this.resultEntry.Result == ResultType.Warning)
                {
                    this.HandleFinalResult(e);
                }
                else
                {
                    this.Logger.Error("Secondary exception", e, this);
                }
            }

            // Runs even when the try block failed, because that catch does not rethrow.
            this.DumpStatistics();
        }

        /// <summary>
        /// Reads the override folder once per job. Presence of a file turns on a flag; only the
        /// debug output file and the corrupted blocks JSON are read. A missing file leaves the flag
        /// false, and a bad corrupted blocks file leaves its details null.
        /// </summary>
        private void SetOverrides()
        {
            string debugOutputOverridePath = Path.Combine(this.folderPaths.OverrideFolder, "debug_output.txt");
            string debugVerboseLoggingOverridePath = Path.Combine(this.folderPaths.OverrideFolder, "debug_verbose_logging.txt");
            string debugShadowCopyOverridePath = Path.Combine(this.folderPaths.OverrideFolder, "debug_shadow_copy.txt");
            string corruptedBlocksOverridePath = Path.Combine(this.folderPaths.OverrideFolder, "corrupted_blocks_override.txt");

            this.isDebugOutputOverride = FileOp.Exists(debugOutputOverridePath);
            this.Logger.Info($"debugOutputOverride = {this.isDebugOutputOverride}", this);

            if (this.isDebugOutputOverride)
            {
                using (TextReader tr = new StreamReader(debugOutputOverridePath))
                {
                    string outputPath = tr.ReadLine();

                    this.Logger.Info("debugOutputOverride Path = " + outputPath, this);
                }
            }

            this.isDebugVerboseLoggingOverride = FileOp.Exists(debugVerboseLoggingOverridePath);
            this.Logger.Info($"debugVerboseLoggingOverride = {this.isDebugVerboseLoggingOverride}", this);

            this.isDebugShadowCopyOverride = FileOp.Exists(debugShadowCopyOverridePath);
            this.Logger.Info($"debugShadowCopyOverride = {this.isDebugShadowCopyOverride}", this);

            // This flag uses a path supplied by IFolderPaths and File.Exists, unlike the other
            // flags, which use files in the override folder and FileOp.Exists.
            this.existingShadowCopyOverride = File.Exists(this.folderPaths.ShadowCopyDetailsOverridePath);
            this.Logger.Info($"Existing shadow copy override : {this.existingShadowCopyOverride}", this);

            var corruptedBlocksOverride = FileOp.Exists(corruptedBlocksOverridePath);
            this.Logger.Info($"Corrupted blocks override : {corruptedBlocksOverride}", this);

            try
            {
                if (corruptedBlocksOverride)
                {
                    string json = File.ReadAllText(corruptedBlocksOverridePath);
                    this.corruptedBlocksOverrideDetails = JsonConvert.DeserializeObject<CorruptBlocksOverrideDetails>(json);
                    this.Logger.Info("Corrupted blocks override details : ", this.corruptedBlocksOverrideDetails, this);
                }
            }
            catch (Exception e)
            {
                this.Logger.Warn("Failed to read corrupted blocks override, ignoring override", e, this);
            }
        }

        /// <summary>
        /// Writes a readable summary of the result entry, the store location, the disks and
        /// volumes, the sizes and the tuning constants. Error texts are stored as JSON ErrorInfo
        /// and resolved into message and solution here; text that fails to parse is logged as it
        /// stands.
        /// </summary>
        private void DumpStatistics()
        {
            ErrorHelper.StartRegion(this.Logger, "BACKUP STATISTICS", this);
            this.Logger.Info($"Job ID: {this.backupResultEntry.JobId}", this);
            this.Logger.Info($"Operation timestamp: {this.backupResultEntry.OperationTimeStamp}", this);
            this.Logger.Info($"Version timestamp: {this.backupResultEntry.VersionTimestamp}", this);
            this.Logger.Info($"Result: {this.backupResultEntry.Result}", this);
            this.Logger.Info($"Duration: {this.backupResultEntry.Duration} seconds", this);
            this.Logger.Info(string.Empty, this);

            if (!string.IsNullOrEmpty(this.backupResultEntry.DbErrorText))
            {
                var solution = string.Empty;
                var message = this.backupResultEntry.DbErrorText;
                try
                {
                    var errorInfo = JsonErrorInfoMappers.ToErrorInfo(message).Resolve();
                    solution = errorInfo.Solution;
                    message = errorInfo.Message;
                }
                catch (Exception)
                {
                    // if we can't parse the json string just leave the text as is
                }

                this.Logger.Info("Error: " + message, this);
                if (!string.IsNullOrEmpty(solution))
                {
                    this.Logger.Info("Solution: " + solution, this);
                }

                this.Logger.Info(string.Empty, this);
            }

            if (this.backupResultEntry.ExtendedErrors.Count > 0)
            {
                foreach (string extendedError in this.backupResultEntry.ExtendedErrors)
                {
                    var solution = string.Empty;
                    var message = extendedError;
                    try
                    {
                        var errorInfo = JsonErrorInfoMappers.ToErrorInfo(message).Resolve();
                        solution = errorInfo.Solution;
                        message = errorInfo.Message;
                    }
                    catch (Exception)
                    {
                        // if we can't parse the json string just leave the text as is
                    }

                    this.Logger.Info("Extended error: " + message, this);
                    if (!string.IsNullOrEmpty(solution))
                    {
                        this.Logger.Info("Extended error solution: " + solution, this);
                    }

                    this.Logger.Info(string.Empty, this);
                }
            }

            // Logged only when the repository path is not blank; network credentials are added
            // only for remote locations.
            if (!string.IsNullOrWhiteSpace(this.storeProvider.RepositoryDetails.Path))
            {
                this.Logger.Info("Backup location: " + this.storeProvider.RepositoryDetails.Path, this);
            }

            if (this.storeProvider.RepositoryDetails.LocationType == Contracts.Data.LocationType.Remote)
            {
                this.Logger.Info("Network username: " + this.storeProvider.RepositoryDetails.NetworkUsername, this);
                this.Logger.Info("Network domain: " + this.storeProvider.RepositoryDetails.NetworkDomain, this);
            }

            this.Logger.Info("Machine name: " + this.backupResultEntry.MachineName, this);
            this.Logger.Info("OS version: " + this.backupResultEntry.OsVersion, this);
            this.Logger.Info($"Backup requires UEFI BIOS: {this.backupResultEntry.MachineRequiresUefi}", this);
            this.Logger.Info($"Realm ID: {this.backupResultEntry.RealmId}", this);
            this.Logger.Info(string.Empty, this);

            foreach (var diskId in this.backupParameters.DiskIndexes)
            {
                this.Logger.Info($"Disk ID backed up: {diskId}", this);
            }

            this.Logger.Info(string.Empty, this);

            foreach (OperatingVolume volume in this.resultEntry.OperatingVolumes)
            {
                this.Logger.Info("Backed up volume: " + volume.VolumeLetter + ", " + volume.VolumeName, this);
            }

            this.Logger.Info(string.Empty, this);

            foreach (var excludedVolume in this.backupParameters.ExcludedVolumes)
            {
                this.Logger.Info("Excluded volume: " + excludedVolume, this);
            }

            this.Logger.Info(string.Empty, this);

            this.Logger.Info($"Original size: {this.resultEntry.OriginalSize} bytes " +
                $"({FreeSpaceHelpers.GetFormattedDiskSize(this.resultEntry.OriginalSize)})", this);

            this.Logger.Info($"Changes size: {this.resultEntry.ChangedBytes} bytes " +
                $"({FreeSpaceHelpers.GetFormattedDiskSize(this.resultEntry.ChangedBytes)})", this);

            this.Logger.Info($"Compressed size: {this.resultEntry.CompressedSize} bytes " +
                $"({FreeSpaceHelpers.GetFormattedDiskSize(this.resultEntry.CompressedSize)})", this);

            // These are static values, so the figures show any override applied during
            // PreOperations.
            this.Logger.Info($"Queue size: {Constants.QueueSize}", this);
            this.Logger.Info($"ReadChunkSize: {Constants.ReadChunkSize} bytes", this);
            this.Logger.Info($"MinRabinBlockSize: {Constants.MinRabinBlockSize} bytes", this);
            this.Logger.Info($"MaxRabinBlockSize: {Constants.MaxRabinBlockSize} bytes", this);

            ErrorHelper.EndRegion(this.Logger, "BACKUP STATISTICS", this);
        }

        /// <summary>
        /// Reads queue_timeout.txt as a whole number of seconds into Constants.QueueTimeout; a
        /// missing file or a parse error leaves the current value.
        /// </summary>
        private void CheckQueueTimeoutOverride()
        {
            try
            {
                string splitterBlockFilePath = Path.Combine(this.folderPaths.OverrideFolder, "queue_timeout.txt");
                var queueTimeoutOverrideFileExists = File.Exists(splitterBlockFilePath);

                this.Logger.Info($"Queue timeout override exists: {queueTimeoutOverrideFileExists}", this);

                if (queueTimeoutOverrideFileExists)
                {
                    Constants.QueueTimeout = int.Parse(File.ReadAllText(splitterBlockFilePath));

                    this.Logger.Info(
                        $"Queue timeout override: {Constants.QueueTimeout} seconds", this);
                }
            }
            catch (Exception e)
            {
                this.Logger.Error(string.Empty, e, this);
            }
        }

        /// <summary>
        /// Reads splitter_block_sizes.txt as two kilobyte values joined by "|". Example: "64|256"
        /// sets the minimum to 65536 and the maximum to 262144 bytes. If only the second value
        /// fails to parse, the minimum has already been changed.
        /// </summary>
        private void CheckSplitterBlockSizeOverride()
        {
            try
            {
                string splitterBlockFilePath = Path.Combine(this.folderPaths.OverrideFolder, "splitter_block_sizes.txt");
                var splitterBlockSizeOverrideFileExists = File.Exists(splitterBlockFilePath);

                this.Logger.Info($"Splitter block size override exists: {splitterBlockSizeOverrideFileExists}", this);

                if (splitterBlockSizeOverrideFileExists)
                {
                    string[] blockSizes = File.ReadAllText(splitterBlockFilePath).Split('|');

                    // Multiplication by 1024 is done in int, so the kilobyte values must stay
                    // small enough for the byte size to fit in an int.
                    Constants.MinRabinBlockSize = (int.Parse(blockSizes[0]) * 1024);
                    Constants.MaxRabinBlockSize = (int.Parse(blockSizes[1]) * 1024);

                    this.Logger.Info(
                        $"Splitter block size override minimum block size: {Constants.MinRabinBlockSize}", this);
                    this.Logger.Info(
                        $"Splitter block size override maximum block size: {Constants.MaxRabinBlockSize}", this);
                }
            }
            catch (Exception e)
            {
                this.Logger.Error(string.Empty, e, this);
            }
        }

        /// <summary>
        /// Reads corrupt_block_limit.txt as a whole number into Constants.CorruptBlockThreshold; a
        /// missing file or a parse error leaves the current value.
        /// </summary>
        private void CheckCorruptBlockLimitOverride()
        {
            try
            {
                string corruptBlockLimitFilePath = Path.Combine(this.folderPaths.OverrideFolder, "corrupt_block_limit.txt");
                var corruptBlockLimitOverrideFileExists = File.Exists(corruptBlockLimitFilePath);

                this.Logger.Info(
                    $"Corrupt block limit override exists: {corruptBlockLimitOverrideFileExists}", this);

                if (corruptBlockLimitOverrideFileExists)
                {
                    string numberOfCorruptedBlocks = File.ReadAllText(corruptBlockLimitFilePath);

                    Constants.CorruptBlockThreshold = int.Parse(numberOfCorruptedBlocks);

                    this.Logger.Info(
                        $"Corrupt block limit override: {Constants.CorruptBlockThreshold}", this);
                }
            }
            catch (Exception error)
            {
                this.Logger.Error("Failed to check for a corrupt block limit override.", error, this);
            }
        }

        /// <summary>
        /// Used only by the failure path of MainOperations; removes the snapshot of each
        /// VSS-supported area in the layout, skipping areas that have no snapshot.
        /// </summary>
        private void CleanupShadowCopies(MachineLayout machineLayout)
        {
            this.Logger.Info("Cleaning up just created shadow copies...", this);

            foreach (var physicalDisk in machineLayout.PhysicalDisks)
            {
                var physicalDiskLayout = physicalDisk.Value;

                foreach (var volumeDetails in physicalDiskLayout?.DiskAreaDetails
                    .Where(d => d.Value.VssSupported))
                {
                    DiskAreaDetails diskAreaDetails = volumeDetails.Value;
                    var snapshotId = diskAreaDetails?.ShadowCopyDetails?.SnapshotId;

                    this.Logger.Info($"Deleting: {snapshotId}...", this);

                    if (diskAreaDetails != null &&
                        diskAreaDetails.ShadowCopyDetails != null &&
                        snapshotId.HasValue)
                    {
                        this.vssProvider.DeleteSnapshot(diskAreaDetails.ShadowCopyDetails.SnapshotId);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the snapshots recorded in the previous result, which the new snapshots replace
        /// as the base for the next CBT query. IDs that are not GUIDs are skipped, and any error is
        /// logged without failing the backup.
        /// </summary>
        private void DeleteOlderShadowCopies(BackupResultEntry previousResult)
        {
            try
            {
                this.Logger.Info("Attempt to clean up previous VSS just used in successful backup.", this);

                if (previousResult != null)
                {
                    foreach (SnapshotDetails details in previousResult.SnapshotDetails)
                    {
                        this.Logger.Info(
                            "Deleting: " + details.SnapshotId + " for " + details.DiskIdentifier +
                            " and volume " + details.Volume, this);

                        Guid snapshotId;

                        if (!Guid.TryParse(details.SnapshotId, out snapshotId))
                        {
                            this.Logger.Info(
                                "Cannot parse snapshot ID: " + details.SnapshotId, this);
                            continue;
                        }

                        this.vssProvider.DeleteSnapshot(snapshotId);

                        this.Logger.Info("Deleted.", this);
                    }
                }
                else
                {
                    this.Logger.Info("Previous result is null.", this);
                }
            }
            catch (Exception e)
            {
                this.Logger.Error("Cannot delete older snapshots.", e, this);
            }
        }

        /// <summary>
        /// Copies this disk's partition list from the system view into the layout, then marks the
        /// machine as needing UEFI as soon as a bootable or boot partition has a type starting with
        /// GPT. With no such partition the flag keeps its value.
        /// </summary>
        private void CheckForGptPartition(
            Dictionary<PhysicalDisk, List<PartitionDetails>> systemDisks,
            KeyValuePair<int, PhysicalDiskLayout> physicalDisk)
        {
            // Disk indexes are compared as parsed ints, the same way disks were selected in
            // MainOperations.
            physicalDisk.Value.PartitionDetails = systemDisks.FirstOrDefault(d => int.Parse(d.Key.Index) == physicalDisk.Key).Value;

            this.Logger.Info("Checking for GPT boot partitions...", this);

            foreach (var partitionDetails in physicalDisk.Value.PartitionDetails)
            {
                this.Logger.Info("Checking partition: " + partitionDetails.DeviceId, this);

                if (partitionDetails.Bootable || partitionDetails.BootPartition)
                {
                    this.Logger.Info("Partition is bootable. Type: " + partitionDetails.Type, this);

                    if (partitionDetails.Type.StartsWith("GPT", StringComparison.OrdinalIgnoreCase))
                    {
                        this.Logger.Info("Machine requires Gen 2 VM.", this);
                        this.backupResultEntry.MachineRequiresUefi = true;
                        return;
                    }
                }
            }

            this.Logger.Info("Machine requires Gen 1 VM.", this);
        }

        /// <summary>
        /// Compares the current layout with the primary metadata file of the previous version. The
        /// disk size must equal the stored stream length, the area count must match, and every area
        /// must have a stored volume at the same starting offset with the same capacity. A missing
        /// metadata file counts as a change.
        /// </summary>
        private bool IsSameAsPreviousDiskLayout(PhysicalDiskLayout physicalDiskLayout, string diskIdentifier, DateTime previousVersionTimestamp)
        {
            var physicalDiskSize = long.Parse(physicalDiskLayout.PhysicalDiskDetails.Size);

            string metadataFileName = this.storeProvider.GetMetadataFilePath(this.realmId, diskIdentifier, previousVersionTimestamp);
            var metadataFileExists = this.storeProvider.DownloadMetadataFile(
                diskIdentifier,
                this.realmId,
                previousVersionTimestamp,
                metadataFileName,
                this.backupParameters.EncryptionKey,
                this.cancellationToken,
                secondaryFile: false);

            if (metadataFileExists)
            {
                DiskSpecificRestoreDetails restoreDetails = this.storeProvider.MetadataOperations.GetDiskRestoreDetails(metadataFileName);

                if (restoreDetails.StreamLength != physicalDiskSize)
                {
                    return false;
                }

                var volumesCount = physicalDiskLayout.DiskAreaDetails.Values.Count;
                if (restoreDetails.VolumeDetails.Count != volumesCount)
                {
                    return false;
                }

                foreach (var volume in physicalDiskLayout.DiskAreaDetails)
                {
                    var matchingVolume = restoreDetails.VolumeDetails
                        .FirstOrDefault(v => v.StartingOffset == volume.Key);

                    if (matchingVolume == null)
                    {
                        return false;
                    }

                    if (matchingVolume.StartingOffset != volume.Key)
                    {
                        return false;
                    }

                    DiskAreaDetails diskAreaDetails = volume.Value;
                    // Capacity is the reported volume capacity when volume details exist,
                    // otherwise the area length.
                    long volumeSize = diskAreaDetails.Length;

                    if (diskAreaDetails.VolumeDetails != null)
                    {
                        volumeSize = diskAreaDetails.VolumeDetails.ActualVolumeCapacity;
                    }

                    // A stored capacity of 0 skips the size check for that volume.
                    if (matchingVolume.ActualVolumeCapacity != 0 &&
                        matchingVolume.ActualVolumeCapacity != volumeSize)
                    {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Used size per disk: area length minus free space, for areas that are not excluded. Areas
        /// without volume details count with their full length even if their name is in the
        /// excluded list. Example: a 100 GB volume with 40 GB free adds 60 GB.
        /// </summary>
        private long GetUsedBackupSize(PhysicalDiskLayout physicalDiskLayout, List<string> excludedVolumes)
        {
            long totalSize = 0;

            foreach (var physicalVolume in physicalDiskLayout.DiskAreaDetails.Values)
            {
                if (physicalVolume.VolumeDetails == null ||
                    !excludedVolumes.Contains(physicalVolume.VolumeName, StringComparer.OrdinalIgnoreCase))
                {
                    totalSize += physicalVolume.Length;

                    if (physicalVolume.VolumeDetails != null)
                    {
                        totalSize -= physicalVolume.VolumeDetails.FreeSpace;
                    }
                }
            }

            return totalSize;
        }

        /// <summary>
        /// Counts areas with the same inclusion rule as GetUsedBackupSize but ignores free space,
        /// so it is the full length of every included area.
        /// </summary>
        private long GetOriginalBackupSize(PhysicalDiskLayout physicalDiskLayout, List<string> excludedVolumes)
        {
            long totalSize = 0;

            foreach (var physicalVolume in physicalDiskLayout.DiskAreaDetails.Values)
            {
                if (physicalVolume.VolumeDetails == null ||
                    !excludedVolumes.Contains(physicalVolume.VolumeName, StringComparer.OrdinalIgnoreCase))
                {
                    totalSize += physicalVolume.Length;
                }
            }

            return totalSize;
        }

        /// <summary>
        /// Reads the failed block offsets stored in the previous version's secondary metadata file
        /// and gives each one a length of ReadChunkSize. A missing file gives an empty map; a
        /// repeated offset makes Add throw.
        /// </summary>
        private Dictionary<long, long> GetFailedRangesToRetry(string diskIdentifier, DateTime previousVersionTimestamp)
        {
            Dictionary<long, long> changesMap = new Dictionary<long, long>();

            string metadataFileName = this.storeProvider.GetMetadataFilePath(this.realmId, diskIdentifier, previousVersionTimestamp);

            var metadataFileExists = this.storeProvider.DownloadMetadataFile(
                diskIdentifier,
                this.realmId,
                previousVersionTimestamp,
                metadataFileName,
                this.backupParameters.EncryptionKey,
                this.cancellationToken,
                secondaryFile: true);

            if (metadataFileExists)
            {
                var failedBlocks = this.storeProvider.MetadataOperations.GetFailedBlocks(metadataFileName);

                foreach (var failedBlock in failedBlocks)
                {
                    changesMap.Add(failedBlock, Constants.ReadChunkSize);
                }
            }

            return changesMap;
        }

        /// <summary>
        /// Builds a disk-wide change map keyed by disk offset. Excluded areas are skipped, non-VSS
        /// areas count as fully changed, and VSS areas use the CBT difference between the previous
        /// snapshot of the same volume name and the current one, or the whole volume when there is
        /// no previous snapshot. Any exception, including a repeated offset in
        /// SortedDictionary.Add, discards everything and returns an empty map, which means a full
        /// scan.
        /// </summary>
        private SortedDictionary<long, long> GetCbtChanges(PhysicalDiskLayout physicalDiskLayout, BackupResultEntry previousResult, List<string> excludedVolumes)
        {
            var cbtChanges = new SortedDictionary<long, long>();

            try
            {
                foreach (var numberVolumeEntryPair in physicalDiskLayout
                    .DiskAreaDetails)
                {
                    DiskAreaDetails diskAreaDetails = numberVolumeEntryPair.Value;

                    if (excludedVolumes.Contains(diskAreaDetails.VolumeName, StringComparer.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (diskAreaDetails.VssSupported == false)
                    {
                        this.Logger.Info($"Adding raw/non-NTFS area as a full change: {numberVolumeEntryPair.Key}/{diskAreaDetails.Length}", this);
                        cbtChanges.Add(numberVolumeEntryPair.Key, diskAreaDetails.Length);

                        continue;
                    }

                    this.Logger.Info(
                        "Getting changes for " + diskAreaDetails.VolumeName +
                        " (Drive letter: " + diskAreaDetails.VolumeDetails.DriveLetter + ")", this);

                    var previousSnapshotDetails =
                        previousResult.SnapshotDetails.FirstOrDefault(
                            s => s.Volume == diskAreaDetails.VolumeName);

                    this.Logger.Info(
                        "Got previous snapshot details: " + (previousSnapshotDetails == null ? "NO" : "YES"), this);

                    var previousSnapshotId = previousSnapshotDetails?.SnapshotId;

                    this.Logger.Info("Got previous snapshot id: " +
                        (previousSnapshotId == null ? "NO" : "YES - ") + previousSnapshotId, this);

                    KeyValuePair<long, long>[] changes;
                    if (previousSnapshotId != null)
                    {
                        string currentSnapshotId =
                            diskAreaDetails.ShadowCopyDetails.SnapshotId.ToString();
                        // The area's starting offset is passed so the provider can return ranges
                        // in disk coordinates, which is how the ranges from every volume fit into
                        // one map.
                        changes = this.cbtProvider.GetChanges(previousSnapshotId, currentSnapshotId, numberVolumeEntryPair.Key).ToArray();
                    }
                    else
                    {
                        changes = new[] { new KeyValuePair<long, long>(numberVolumeEntryPair.Key, diskAreaDetails.Length) };
                    }

                    this.Logger.Info($"Number of changes: {changes.Length}", this);

                    if (this.isDebugVerboseLoggingOverride)
                    {
                        this.Logger.Info("CBT CHANGES", "*******************", "GetCbtChanges");
                    }

                    foreach (var changedBlock in changes)
                    {
                        if (this.isDebugVerboseLoggingOverride)
                        {
                            this.Logger.Info(
                                $"{diskAreaDetails.VolumeDetails.DriveLetter} CHANGE {changedBlock.Key}/{changedBlock.Value}", this);
                        }

                        cbtChanges.Add(changedBlock.Key, changedBlock.Value);
                    }

                    if (this.isDebugVerboseLoggingOverride)
                    {
                        ErrorHelper.StartRegion(this.Logger, "CBT CHANGES *******************", this);
                    }
                }
            }
            catch (Exception e)
            {
                this.Logger.Error("CANNOT GET CHANGES BITMAP", e, this);
                this.Logger.Error("DEFAULTING TO FULL SCAN", e, this);

                // Default to full scan
                cbtChanges = new SortedDictionary<long, long>();
            }

            this.Logger.Info("Getting changes done.", this);
            return cbtChanges;
        }

        /// <summary>
        /// Queries the event log with SuspiciousEvents from the operation timestamp on, logs every
        /// matching record as XML, and returns the delayed-write group count while reporting the
        /// total count through the out parameter.
        /// </summary>
        private uint ScanEventLog(out long totalSuspiciousRecords)
        {
            this.Logger.Info("Scanning event logger...", this);

            var provider = new EventLogQueryProvider();

            var queryParameter = new EventLogQueryParameters
            {
                EventFilters = SuspiciousEvents,
                DateFrom = this.resultEntry.OperationTimeStamp
            };

            EventRecord[] eventRecords =
                provider.GetLogEvents(queryParameter, out var eventGroups).ToArray();

            if (eventRecords.Any())
            {
                totalSuspiciousRecords = eventRecords.Length;

                this.Logger.Info($"Found {totalSuspiciousRecords} suspicious records, including {eventGroups[DelayedWriteFailedGrouping]} delayed write failed records.", this);

                foreach (var eventRecord in eventRecords)
                {
                    this.Logger.Info("Suspicious record: " + eventRecord.ToXml(), this);
                }
            }
            else
            {
                totalSuspiciousRecords = 0;
                this.Logger.Info("No suspicious records found.", this);
            }

            return eventGroups[DelayedWriteFailedGrouping];
        }

        /// <summary>
        /// Gathers all Success and Warning results, orders them by version timestamp and deletes
        /// the snapshots of all but the newest five. Example: eight results delete the snapshots of
        /// the three oldest. A repeated timestamp makes SortedList.Add throw, which, like any other
        /// error here, is only logged.
        /// </summary>
        private void DeleteOlderShadowCopiesDebug()
        {
            // DEBUG ONLY
            this.Logger.Info("Deleting all older than last 5 snapshots", this);

            try
            {
                var resultEntries = this.storeProvider.BackupResultsOperations.GetAllBackupResults();

                this.Logger.Info($"Retrieved {resultEntries.Count} results", this);

                var successfulResults = resultEntries.Where(r => r.Result == ResultType.Success || r.Result == ResultType.Warning).ToList();

                this.Logger.Info($"Retrieved {successfulResults.Count} successful results", this);

                SortedList<DateTime, BackupResultEntry> sortedBackupResults = new SortedList<DateTime, BackupResultEntry>();

                foreach (var result in successfulResults)
                {
                    sortedBackupResults.Add(result.VersionTimestamp, result);
                }

                this.Logger.Info($"Sorted results count: {sortedBackupResults.Count}", this);

                if (sortedBackupResults.Count > 5)
                {
                    for (int i = 0; i < sortedBackupResults.Count - 5; i++)
                    {
                        this.Logger.Info("Handling result " + sortedBackupResults.Values[i].VersionTimestamp.ToLongDateString() + " " + sortedBackupResults.Values[i].VersionTimestamp.ToLongTimeString(), this);

                        foreach (var details in sortedBackupResults.Values[i].SnapshotDetails)
                        {
                            this.Logger.Info("Deleting: " + details.SnapshotId + " for " + details.DiskIdentifier + " and volume " + details.Volume, this);

                            Guid snapshotId;

                            if (!Guid.TryParse(details.SnapshotId, out snapshotId))
                            {
                                this.Logger.Info("Cannot parse snapshot ID: " + details.SnapshotId, this);
                                continue;
                            }

                            this.vssProvider.DeleteSnapshot(snapshotId);

                            this.Logger.Info("Deleted", this);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                this.Logger.Error("Cannot delete older snapshots", e, this);
            }
        }
    }
}
