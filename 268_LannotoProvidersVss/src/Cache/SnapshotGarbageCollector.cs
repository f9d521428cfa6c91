/*
 * Runs the periodic housekeeping for one host's VSS snapshot requests: stale request deletion,
 * removal of orphaned OS snapshot volumes, job-interest pruning and space-driven consolidation of
 * CBT snapshots. Start launches two one-off background threads and two Rx timers; every tick
 * resolves the host ID first and does nothing until that succeeds. The host ID, once found, is
 * cached in a field shared by the timer callbacks and the startup thread. Every step catches and
 * traces its own exceptions, so a failure in one step or one snapshot never stops the timers or
 * the steps after it. Stop disposes both timer subscriptions and releases the options wrapper.
 */
using Lannoto.Base;
using Lannoto.Base.Drives;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities;
using Lannoto.Common.Castle;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils;
using Lannoto.Constants.Management;
using Lannoto.Contracts.Data.CredentialManagement;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.VSS;
using Lannoto.Contracts.Data.VSS.Repo;
using VolumeDetail = Lannoto.Contracts.Data.VSS.Repo.VolumeDetail;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Cache;
using Lannoto.Contracts.Interfaces.CredentialManagement;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.Overrides;
using Lannoto.Contracts.Interfaces.VSS.Cache;
using Lannoto.Contracts.Interfaces.VSS.Facade;
using Lannoto.Resources.Strings;
using Lannoto.Services.BackupAgent.Interface.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Vss;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading;

namespace Lannoto.Providers.Vss.Cache
{
    /// <summary>
    ///     Provides the functionality for garbage collection of filtered snapshots.
    /// </summary>
    /// <seealso cref="ISnapshotGarbageCollector" />
    public class SnapshotGarbageCollector : ISnapshotGarbageCollector
    {
        private readonly ILogProvider logProvider;
        private readonly IProviderFactory providerFactory;
        private readonly ISnapshotHandler snapshotHandler;
        private readonly IVssManager vssManager;
        private readonly IDatabaseProvider<IConfigurationUow> configProvider;
        private readonly IDriveProvider driveProvider;
        private readonly IServiceCredentialManagement serviceCredentialManagement;
        /// <summary>
        /// Subscriptions returned by Observable.Timer; disposing them in Stop ends the periodic
        /// callbacks, and the null checks in Start keep a second Start from adding another timer.
        /// </summary>
        private IDisposable snapshotCleanerTimer;
        private IDisposable snapshotConsolidatorTimer;
        /// <summary>
        /// ID of the virtual machine host managed by this backup agent. It stays null until
        /// SetHostId finds a match, then keeps that value; every host-scoped step is skipped while
        /// it is null or empty.
        /// </summary>
        private string hostId;
        /// <summary>
        /// Minimum percentage of a volume's free space that a snapshot must occupy before
        /// consolidation is considered; read once from the snapshot override in the constructor.
        /// </summary>
        private readonly double consolidationThresholdPercentage;
        /// <summary>
        /// Maximum percentage of free space a volume may have for consolidation to go ahead; both
        /// thresholds must hold on the same volume.
        /// </summary>
        private readonly double freeSpaceThresholdPercentage;
        /// <summary>
        /// Period of the consolidation timer, used for both its first delay and its repeat
        /// interval.
        /// </summary>
        private readonly int snapshotConsolidationTimerTickMinutes;
        private readonly IComponentWrapper<IVSSOptions> vssOptionsWrapper;

        /// <summary>
        /// Reads through the wrapper on each access rather than caching the options object; the
        /// wrapper itself is released in Stop.
        /// </summary>
        private IVSSOptions VssOptions
        {
            get
            {
                return vssOptionsWrapper.Component;
            }
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="SnapshotGarbageCollector" /> class.
        /// </summary>
        /// <param name="logProvider">Unique instance of the VSS Log provider.</param>
        /// <param name="providerFactory">Instance of the provider factory.</param>
        /// <param name="overrideProvider">The override provider.</param>
        /// <param name="snapshotHandler">Instance of snapshot handler.</param>
        /// <param name="vssManager">Instance of vss manager.</param>
        /// <param name="configProvider">Instance of the config provider.</param>
        /// <param name="driveProvider">Instance of the drive provider.</param>
        /// <param name="serviceCredentialManagement">Instance of the service credential management.</param>
        /// <exception cref="System.ArgumentNullException">
        /// logProvider
        /// or
        /// providerFactory
        /// or
        /// snapshotHandler
        /// or
        /// vssManager
        /// or
        /// configProvider
        /// or
        /// driveProvider
        /// or
        /// serviceCredentialManagement
        /// </exception>
        public SnapshotGarbageCollector(ILogProvider logProvider, IProviderFactory providerFactory, IOverrideProvider overrideProvider, ISnapshotHandler snapshotHandler, IVssManager vssManager, IDatabaseProvider<IConfigurationUow> configProvider, IDriveProvider driveProvider, IServiceCredentialManagement serviceCredentialManagement)
        {
            // Captured once so every trace written during construction carries the same method
            // label.
            var currentMethod = MethodBase.GetCurrentMethod();

            if (logProvider == null)
            {
                throw new ArgumentNullException(nameof(logProvider));
            }

            if (providerFactory == null)
            {
                throw new ArgumentNullException(nameof(providerFactory));
            }

            if (snapshotHandler == null)
            {
                throw new ArgumentNullException(nameof(snapshotHandler));
            }

            if (vssManager == null)
            {
                throw new ArgumentNullException(nameof(vssManager));
            }

            if (configProvider == null)
            {
                throw new ArgumentNullException(nameof(configProvider));
            }

            if (driveProvider == null)
            {
                throw new ArgumentNullException(nameof(driveProvider));
            }

            if (serviceCredentialManagement == null)
            {
                throw new ArgumentNullException(nameof(serviceCredentialManagement));
            }

            this.logProvider = logProvider;
            this.providerFactory = providerFactory;
            this.snapshotHandler = snapshotHandler;
            this.vssManager = vssManager;
            this.configProvider = configProvider;
            this.driveProvider = driveProvider;
            this.serviceCredentialManagement = serviceCredentialManagement;
            vssOptionsWrapper = SblStore.SblStoreHelper.GetInception().GetOptions<IVSSOptions>(true);

            // The existence check only adds a trace line; the values below are read whether or not
            // the file exists.
            if (overrideProvider.GetOverrides().SnapshotOverride.FileExists())
            {
                logProvider.Trace(this, currentMethod, "Snapshot Override File Detected");
            }

            // When the override yields null, SnapshotOverride.Default supplies the values, so the
            // three readonly settings below are always taken from some override object.
            var snapshotOverride = overrideProvider.GetOverrides().SnapshotOverride.GetValue(true) ?? SnapshotOverride.Default;

            consolidationThresholdPercentage = snapshotOverride.SnapshotConsolidationThresholdPercentageValue;

            logProvider.Trace(this, currentMethod, $"Snapshot Consolidation Threshold %: {consolidationThresholdPercentage}");

            freeSpaceThresholdPercentage = snapshotOverride.SnapshotConsolidationFreeSpaceThresholdPercentageValue;

            logProvider.Trace(this, currentMethod, $"Snapshot Consolidation Free Space Threshold %: {freeSpaceThresholdPercentage}");

            snapshotConsolidationTimerTickMinutes = snapshotOverride.SnapshotConsolidationTimerTickMinutesValue;

            logProvider.Trace(this, currentMethod, $"Snapshot Consolidation Timer Tick Minutes: {snapshotConsolidationTimerTickMinutes}");
        }

        /// <summary>
        ///     Starts this instance.
        /// </summary>
        public void Start()
        {
            // Both one-off jobs run on their own threads so Start returns at once; unlike the
            // timers they are not guarded, so each call to Start launches them again.
            Threads.Create(RemoveJobInterests, null).Start();
            Threads.Create(CleanupPelveviaStealth, null).Start();

            if (snapshotCleanerTimer == null)
            {
                // Observable.Timer with the same due time and period first fires one full period
                // after Start and then at every period; the long argument passed to the callback
                // is the Rx tick index and is not used.
                snapshotCleanerTimer = Observable.Timer(VssConstants.SnapshotGarbageCollectorTimerTick, VssConstants.SnapshotGarbageCollectorTimerTick).Subscribe(ProcessSnapshotCleanup);
            }

            if (snapshotConsolidatorTimer == null)
            {
                // A value of N minutes here means the first consolidation pass runs N minutes
                // after Start, not immediately.
                snapshotConsolidatorTimer = Observable.Timer(TimeSpan.FromMinutes(snapshotConsolidationTimerTickMinutes), TimeSpan.FromMinutes(snapshotConsolidationTimerTickMinutes)).Subscribe(ProcessSnapshotConsolidation);
            }
        }

        /// <summary>
        ///     Processes the snapshot cleanup.
        /// </summary>
        /// <param name="count">The count.</param>
        private void ProcessSnapshotCleanup(long count)
        {
            try
            {
                // Host resolution is retried on every tick, so cleanup begins on the first tick
                // after the configuration database has a matching host.
                SetHostId();

                if (!string.IsNullOrEmpty(hostId))
                {
                    // The order is fixed: non-CBT volumes and OS-level orphan volumes are removed
                    // before the unused requests themselves are deleted, and job interests are
                    // pruned last.
                    CleanupVolumesNotUsingCbt();
                    CleanupUnusedVolumesFromOs();
                    CleanupStaleSnapshots();
                    CleanupStaleJobs();
                }
            }
            catch (Exception exc)
            {
                // Catching here keeps an unexpected exception from escaping into the Rx timer,
                // which would end the subscription and stop all later ticks.
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to process cleanup", exc);
            }
        }

        /// <summary>
        ///     Processes the snapshot consolidation.
        /// </summary>
        /// <param name="count">The count.</param>
        private void ProcessSnapshotConsolidation(long count)
        {
            try
            {
                SetHostId();

                if (!string.IsNullOrEmpty(hostId))
                {
                    ConsolidateSnapshots();
                }
            }
            catch (Exception exc)
            {
                // Same reason as in the cleanup callback: an escaping exception would terminate
                // the consolidation timer.
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to process consolidation", exc);
            }
        }

        private void SetHostId()
        {
            // The database is queried only while no host ID is cached; once set, the ID is never
            // looked up again for the life of the instance.
            if (string.IsNullOrEmpty(hostId))
            {
                string currentBackupAgentId = null;
                BackupAgentTwoWaySessionData backupAgentTwoWaySessionData = serviceCredentialManagement.GetBackupAgentTwoWaySessionData();
                // Looks up this agent's own ID in the two-way session data under the backup agent
                // service name; with no session data or no entry, the method returns without
                // touching the database and hostId stays unset.
                bool bBackupAgentsContainsKey = backupAgentTwoWaySessionData != null && backupAgentTwoWaySessionData.BackupAgentId.TryGetValue(BackupAgentStartupHelper.BackupAgentServiceName, out currentBackupAgentId);
                if (bBackupAgentsContainsKey)
                {
                    using (Shell<IContext<IConfigurationUow>> shell = configProvider.DbContext)
                    {
                        using (IConfigurationUow configUow = shell.Object.CreateUnitOfWork(true))
                        {
                            // Takes the first virtual machine host whose ManagedByBackupAgentId
                            // equals the agent ID, compared without regard to case; any further
                            // matches are ignored.
                            var host = configUow.Hosts.GetHostDetailsOnly(HostType.VirtualMachine, false, false).FirstOrDefault(x => x.ManagedByBackupAgentId.Equals(currentBackupAgentId, StringComparison.OrdinalIgnoreCase));

                            // If no host matches, hostId remains null and the lookup simply runs
                            // again on the next call.
                            if (host != null)
                            {
                                hostId = host.ID;
                                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Resolved Host ID as: " + hostId);
                            }

                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Cleanup Pelvevia CSV Stealth Snapshots
        /// </summary>
        private void CleanupPelveviaStealth()
        {
            try
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "starting vss stealth cleanup");
                // The tracking database path is profile folder parent, then the cache folder, then
                // the VSS folder, then VssTrackingDb.dat.
                var path = Path.Combine(providerFactory.ProfileFolderProvider.ProfileFolderParent, FileAndFolderNames.ProfileFolderBackupDataFolderCache);

                path = Path.Combine(path, FileAndFolderNames.VssFolder);
                path = Path.Combine(path, "VssTrackingDb.dat");

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "pelvevia stealth db path: " + path);
                // A missing file is the normal state after a successful run, because the file is
                // renamed at the end, so later starts stop here.
                if (!FileOp.Exists(path))
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "database not found. Nothing to clean up");
                    return;
                }

                var ids = new List<Guid>();
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "opening database");

                ConnectionStringDetails csb = new ConnectionStringDetails
                {
                    DataSource = path
                };

                // The connection is closed at the end of this block, before any snapshot is
                // deleted, so the file is no longer open when it is moved below.
                using (var pc = providerFactory.GetIDatabaseInstance(DefaultSources.Main).GetContext(csb, true))
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "getting list of snapshots used by pelvevia stealth");
                    using (var cmd = pc.CreateCommand())
                    {
                        cmd.CommandText = "select `snapshotid` from `snapshots`";
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Each snapshotid value is parsed as a GUID; a malformed value
                                // throws, which skips the deletion and the rename, so the whole
                                // cleanup is retried on the next Start.
                                ids.Add(new Guid(reader.GetString(0)));
                            }
                        }
                    }
                }

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "deleting snapshots");
                // All collected IDs are deleted in a single call; an empty table gives an empty
                // array and the file is still renamed afterwards.
                vssManager.DeleteSnapshotsById(ids.ToArray());

                // manually move the file.
                var dest = path + ".old";
                // Picks the first unused backup name: VssTrackingDb.dat.old, then
                // VssTrackingDb.1.old, VssTrackingDb.2.old and so on; only the first candidate
                // keeps the .dat part.
                var i = 0;
                while (FileOp.Exists(dest))
                {
                    dest = Path.Combine(Path.GetDirectoryName(path), $"{Path.GetFileNameWithoutExtension(path)}.{++i}.old");
                }

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "renaming database to: " + Path.GetFileName(dest));
                // Runs only after the deletion call returned, so if deletion throws the database
                // stays in place and is processed again next time.
                FileOp.SafeMove(path, dest, false);
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "an error occurred while cleaning up old pelvevia stealth snapshots", ex);
            }
        }

        /// <summary>
        ///     Removes the job interest for cluster with removed nodes.
        /// </summary>
        private void RemoveJobInterests()
        {
            try
            {
                // Waits ten seconds before the single host lookup; if the host is still unknown
                // after that, this method only traces and never retries.
                Thread.Sleep(10000);
                SetHostId();

                if (!string.IsNullOrEmpty(hostId))
                {
                    // Job interests are cleared only for this host's ID; the periodic stale-job
                    // cleanup handles later cases separately.
                    vssManager.RemoveJobInterestForHosts(new List<string> { hostId });
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Job interest for Host removed");
                }
                else
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Host ID not yet set. Job interests could not be removed");
                }
            }
            catch (Exception exc)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to remove job interests", exc);
            }
        }

        /// <summary>
        ///     Cleanups the stale snapshots.
        /// </summary>
        private void CleanupStaleSnapshots()
        {
            try
            {
                List<SnapshotRequest> snapshots = null;
                if (!string.IsNullOrEmpty(hostId))
                {
                    // The host check repeats the caller's so this method does not depend on being
                    // called only with a resolved host.
                    snapshots = vssManager.GetUnusedSnapshotRequests(new List<string> { hostId });
                }

                if (snapshots != null)
                {
                    foreach (var snapshotRequest in snapshots)
                    {
                        // Each delete is wrapped on its own so one failing request is traced and
                        // the remaining requests are still purged.
                        try
                        {
                            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Purging Cluster SnapshotId {snapshotRequest.SnapshotRequestId}");
                            vssManager.DeleteSnapshot(snapshotRequest);
                        }
                        catch (Exception ex)
                        {
                            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), ex);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to delete unused snapshots", exc);
            }
        }

        /// <summary>
        ///     Cleanups the stale jobs.
        /// </summary>
        private void CleanupStaleJobs()
        {
            try
            {
                if (!string.IsNullOrEmpty(hostId))
                {
                    // Host-scoped pruning; a failure here is traced and does not prevent the
                    // second, unscoped pruning below.
                    vssManager.RemoveStaleJobInterestForHosts(new List<string> { hostId });
                }
            }
            catch (Exception exc)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to delete stale jobs for host", exc);
            }

            try
            {
                // Runs without any host argument and even when hostId is empty, because it is
                // outside the host check and in its own try block.
                vssManager.RemoveStaleJobInterestWithInvalidSnapshotReferences();
            }
            catch (Exception exc)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to delete stale jobs with invalid snapshot references", exc);
            }
        }

        /// <summary>
        ///     Cleanups the volumes not using CBT.
        /// </summary>
        private void CleanupVolumesNotUsingCbt()
        {
            try
            {
                if (!string.IsNullOrEmpty(hostId))
                {
                    // The value passed is the garbage collector tick plus five minutes, converted
                    // to whole minutes and truncated; for a hypothetical 30-minute tick it would
                    // pass 35.
                    vssManager.RemoveVolumesNotUsingCbtForHosts(new List<string> { hostId }, (int)VssConstants.SnapshotGarbageCollectorTimerTick.Add(TimeSpan.FromMinutes(5)).TotalMinutes);
                }
            }
            catch (Exception exc)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to cleanup non cbt volumes", exc);
            }
        }

        /// <summary>
        ///     Cleanups the unused volumes from os.
        /// </summary>
        private void CleanupUnusedVolumesFromOs()
        {
            try
            {
                if (!string.IsNullOrEmpty(hostId))
                {
                    // Snapshot IDs currently known to the operating system, read once and used to
                    // skip volumes that no longer exist there.
                    var snapshotIds = vssManager.ListSnapshotIds();

                    foreach (SnapshotRequest snapshot in vssManager.GetActiveSnapshots(hostId))
                    {
                        try
                        {
                            // Only requests with no jobs attached and with stored snapshot details
                            // are examined; the details are JSON deserialized into
                            // SnapshotDetails.
                            if (!snapshot.JobIds.Any() && !string.IsNullOrEmpty(snapshot.SnapshotDetails))
                            {
                                SnapshotDetails resultSnapshotDetails = JsonConvert.DeserializeObject<SnapshotDetails>(snapshot.SnapshotDetails);
                                var deleteVolumes = new HashSet<Guid>();
                                foreach (var vmVssDescriptor in resultSnapshotDetails.VssVmDescriptors)
                                {
                                    foreach (var fileLocationDetails in vmVssDescriptor.FileLocationDetails)
                                    {
                                        // A volume is queued when its snapshot set is non-empty,
                                        // its snapshot ID is not among the request's own
                                        // VolumeDetails, it is not already queued and the OS still
                                        // lists it; the HashSet prevents duplicates across VMs
                                        // sharing a volume.
                                        if (fileLocationDetails.VssSnapshotSet != Guid.Empty && !snapshot.VolumeDetails.Any(x => new Guid(x.SnapshotId) == fileLocationDetails.VssSnapshot) && !deleteVolumes.Contains(fileLocationDetails.VssSnapshot) && snapshotIds.Contains(fileLocationDetails.VssSnapshot))
                                        {
                                            logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Adding Snapshot Volume ID: {fileLocationDetails.VssSnapshot} for deletion");
                                            deleteVolumes.Add(fileLocationDetails.VssSnapshot);
                                        }
                                    }
                                }

                                if (deleteVolumes.Any())
                                {
                                    // One batched delete per request, and only when at least one
                                    // volume qualified.
                                    vssManager.DeleteSnapshotsById(deleteVolumes.ToArray());
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            // Per-request catch: a bad JSON string or a malformed volume snapshot
                            // ID fails only this request and the loop moves on to the next one.
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Failed to cleanup unused volumes for Snapshot Request ID: {snapshot.SnapshotRequestId} with Set ID: {snapshot.SnapshotSetId}", exc);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to cleanup unused volumes", exc);
            }
        }

        /// <summary>
        ///     Consolidates the snapshots.
        /// </summary>
        private void ConsolidateSnapshots()
        {
            MethodBase currentMethod = MethodBase.GetCurrentMethod();
            try
            {
                if (!string.IsNullOrEmpty(hostId))
                {
                    logProvider.Trace(this, currentMethod, "Processing consolidation process");

                    foreach (SnapshotRequest snapshot in vssManager.GetActiveSnapshots(hostId))
                    {
                        try
                        {
                            // Each snapshot is checked and consolidated in turn inside its own
                            // try, so an error on one request leaves the others to be processed.
                            if (SnapshotRequiresConsolidation(snapshot))
                            {
                                ConsolidateSnapshot(snapshot);
                            }
                        }
                        catch (Exception exc)
                        {
                            logProvider.Trace(this, currentMethod, $"Failed to try to process consolidation attempt for Snapshot Request ID: {snapshot.SnapshotRequestId}", exc);
                        }
                    }

                    logProvider.Trace(this, currentMethod, "Consolidation process done");
                }
            }
            catch (Exception exc)
            {
                logProvider.Trace(this, currentMethod, "Failed to consolidate snapshots", exc);
            }
        }

        /// <summary>
        /// Checks to see if a snapshot requires Consolidation
        /// </summary>
        /// <param name="snapshot">The snapshot.</param>
        /// <returns></returns>
        private bool SnapshotRequiresConsolidation(SnapshotRequest snapshot)
        {
            MethodBase currentMethod = MethodBase.GetCurrentMethod();
            logProvider.Trace(this, currentMethod, $"Checking if Snapshot Request ID: {snapshot.SnapshotRequestId} requires consolidation");

            // Skip rules in order: requests in use by jobs, requests not using CBT, requests with
            // no VMs and requests with no volumes never qualify.
            if (snapshot.JobIds.Any())
            {
                logProvider.Trace(this, currentMethod, "Snapshot is being used by jobs. Skipping consolidation for now");
                return false;
            }

            if (!snapshot.UsingCbt)
            {
                logProvider.Trace(this, currentMethod, "Snapshot not using CBT. No need to attempt consolidation");
                return false;
            }

            if (!snapshot.VirtualMachineDetails.Any())
            {
                logProvider.Trace(this, currentMethod, "Snapshot does not have any VMs. Skipping consolidation");
                return false;
            }

            if (!snapshot.VolumeDetails.Any())
            {
                logProvider.Trace(this, currentMethod, "Snapshot does not have any volumes. Skipping consolidation since snapshot will be deleted very soon");
                return false;
            }

            // Declared outside the loop and passed by ref, so after each GetFreeSpace call it
            // holds the total size read back for the current volume and is used as the denominator
            // for the free-space percentage.
            ulong totalNumberOfBytes = 0;
            foreach (VolumeDetail volumeDetail in snapshot.VolumeDetails)
            {
                logProvider.Trace(this, currentMethod, $"Processing Volume: {volumeDetail.VolumeIdentifier}");

                double freeSpacePercentage = 0;
                double snapshotPercentage = 0;
                string mountPoint = VssApi.GetVolume(volumeDetail.VolumeIdentifier);
                logProvider.Trace(this, currentMethod, $"Mount point: {mountPoint}");
                // The snapshot size is computed outside the try below, so a failure here
                // propagates to the per-snapshot catch in ConsolidateSnapshots instead of being
                // treated as zero.
                ulong snapshotSize = VssCppInterop.Calculate(mountPoint, volumeDetail.SnapshotId, null);
                logProvider.Trace(this, currentMethod, $"Snapshot Size for Volume: {volumeDetail.VolumeIdentifier}: {snapshotSize}");

                try
                {
                    ulong totalFreeBytesAvailable = FreeSpace.GetFreeSpace(volumeDetail.VolumeIdentifier, ref totalNumberOfBytes);
                    logProvider.Trace(this, currentMethod, $"Free Space for: {volumeDetail.VolumeIdentifier}: {totalFreeBytesAvailable}");
                    logProvider.Trace(this, currentMethod, $"Total Space for: {volumeDetail.VolumeIdentifier}: {totalNumberOfBytes}");
                    // Free space is a share of the volume's total size, while the snapshot share
                    // is measured against free space, not total size. Example: total 100 GB, free
                    // 8 GB, snapshot 4 GB gives 8% free and 50% snapshot.
                    freeSpacePercentage = (double)totalFreeBytesAvailable / totalNumberOfBytes * 100;
                    snapshotPercentage = (double)snapshotSize / totalFreeBytesAvailable * 100;
                    logProvider.Trace(this, currentMethod, $"Free Space %: {freeSpacePercentage}");
                    logProvider.Trace(this, currentMethod, $"Snapshot Percentage %: {snapshotPercentage}");
                }
                catch (Exception ex)
                {
                    // If the space query fails, both percentages stay at zero; the test below then
                    // passes only when the consolidation threshold is zero or less and the
                    // free-space threshold is zero or more.
                    logProvider.TraceWarning(this, currentMethod, $"Could not get free space for: {volumeDetail.VolumeIdentifier}", ex);
                }

                // Returns true on the first volume meeting both limits. With the example above,
                // thresholds of 40% and 10% qualify (50 >= 40 and 8 <= 10); a 60% consolidation
                // threshold would not.
                if (snapshotPercentage >= consolidationThresholdPercentage && freeSpacePercentage <= freeSpaceThresholdPercentage)
                {
                    logProvider.Trace(this, currentMethod, $"Snapshot Request ID: {snapshot.SnapshotRequestId} requires consolidation");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Consolidates the snapshot.
        /// </summary>
        /// <param name="snapshot">The snapshot.</param>
        private void ConsolidateSnapshot(SnapshotRequest snapshot)
        {
            MethodBase currentMethod = MethodBase.GetCurrentMethod();
            try
            {
                // A fresh job ID identifies this consolidation request to the snapshot handler.
                var jobId = Guid.NewGuid().ToString();
                logProvider.Trace(this, currentMethod, $"Consolidating Snapshot Request ID: {snapshot.SnapshotRequestId}. Job ID: {jobId}");
                // Only snapshots newer than now minus SnapshotNewerThan from the VSS options are
                // accepted by the request below.
                DateTime newerThan = DateTime.UtcNow - VssOptions.SnapshotNewerThan;
                // Requests a snapshot for the same cluster, host, OS type and VMs as the old
                // request; the CSV flag is taken from the first volume, which exists because
                // SnapshotRequiresConsolidation returns true only when VolumeDetails is non-empty.
                SnapshotResult updatedSnapshot = snapshotHandler.GetSnapshot(null, snapshot.ClusterId, snapshot.HostId, snapshot.HostOperatingSystemType, jobId, snapshot.VirtualMachineDetails, false, newerThan, snapshot.VolumeDetails.First().IsCsv, true);
                // Bounds the whole wait by the maximum operation timeout from the VSS options.
                Deadline deadline = new Deadline(VssOptions.MaximumOperationTimeout);
                bool isReady;
                // Polls in 10-second waits; the do-while makes at least one wait even if the
                // deadline has already expired, and the loop ends on readiness or expiry,
                // whichever comes first.
                do
                {
                    isReady = snapshotHandler.WaitForSnapshotReady(ref updatedSnapshot, TimeSpan.FromSeconds(10));
                }
                while (!isReady && !deadline.Expired);
                // Only the outcome is traced; nothing here deletes or changes the old request when
                // the new snapshot is not ready in time.
                logProvider.Trace(this, currentMethod, !isReady ? $"Snapshot Request ID: {updatedSnapshot.SnapshotRequestId} was not consolidated from Snapshot Request ID: {snapshot.SnapshotRequestId}" : $"Snapshot Request ID: {updatedSnapshot.SnapshotRequestId} was consolidated from Snapshot Request ID: {snapshot.SnapshotRequestId}");
            }
            catch (Exception exc)
            {
                logProvider.Trace(this, currentMethod, $"Failed to consolidate Snapshot Request ID: {snapshot.SnapshotRequestId}", exc);
            }
        }

        /// <summary>
        ///     Stops this instance.
        /// </summary>
        public void Stop()
        {
            // Disposing the subscriptions stops further ticks; the null-conditional calls allow
            // Stop before Start, and the options wrapper is released right after.
            snapshotCleanerTimer?.Dispose();
            snapshotConsolidatorTimer?.Dispose();

            ((IReleasable)vssOptionsWrapper).Release();
        }
    }
}
