/*
 * Coordinates VSS shadow copies for backup jobs. Each request is first matched against existing
 * snapshot requests in the repository; on a miss it is queued and the shadow copy is taken on a
 * background thread, which then records volume details and change-tracking bitmaps. Each VSS
 * operation creates a fresh IVssBackupProvider from the factory, with its own uniquely named log
 * file and the three override file paths, and releases it in a finally block. The SnapshotResult
 * returned to the caller is shared with that worker thread, which writes its status and details
 * and then signals its AutoResetEvent. Deletion removes shadows from the OS first and drops the
 * repository entry only when that step reports success. Polling, job interest and stale-entry
 * cleanup pass through to the coordinated VSS handler, using thresholds read once from the
 * snapshot override in the constructor.
 */
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using Lannoto.Common.Castle;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.VSS;
using Lannoto.Contracts.Data.VSS.Repo;
using VolumeDetail = Lannoto.Contracts.Data.VSS.Repo.VolumeDetail;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces.CredentialManagement;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.Interfaces.VSS.Cache;
using Lannoto.Contracts.Interfaces.Cache;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Vss;
using Lannoto.Contracts.Interfaces.Overrides;
using Lannoto.Providers.SblStore;
using Lannoto.Resources.Strings;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading;

namespace Lannoto.Providers.Vss.Cache
{
    /// <summary>
    /// Every field is assigned at construction and none is written afterwards, so concurrent
    /// requests and worker threads share only the injected collaborators and the SnapshotResult
    /// objects passed to each worker.
    /// </summary>
    public class VssManager : IVssManager
    {
        /// <summary>
        /// Source of the override folder and log folder roots used for every VSS provider created
        /// here.
        /// </summary>
        private readonly IProfileFolderProvider profileFolderProvider;
        /// <summary>
        /// Only supplies the timestamp part of VSS log file names in GetVssLogPath.
        /// </summary>
        private readonly IPathTimestampProvider pathTimestampProvider;
        /// <summary>
        /// Every provider this factory creates in this class is released back to it in a finally
        /// block once the operation ends.
        /// </summary>
        private readonly IVssBackupProviderFactory vssBackupProviderFactory;
        /// <summary>
        /// Repository of snapshot requests: matching lookups for cache hits, polling, job interest,
        /// CBT-ready marks and deletion all go through it.
        /// </summary>
        private readonly IVssHandler coordinatedVssHandler;
        /// <summary>
        /// Queue that orders snapshot taking across jobs: it issues queue items, says when a
        /// request may proceed, receives keep-alive timestamps and takes the final SnapshotReady
        /// report.
        /// </summary>
        private readonly ISnapshotQueue snapshotQueueWcf;
        /// <summary>
        /// Receives the pair of previous and current snapshots for each volume from ProcessCbt.
        /// </summary>
        private readonly ICbtProvider cbtProvider;
        private readonly IServiceCredentialManagement serviceCredentialManagement;
        /// <summary>
        /// Opened only by UpdateVmsCsvState to load virtual machine records.
        /// </summary>
        private readonly IDatabaseProvider<IConfigurationUow> configProvider;
        private readonly ILogProvider logProvider;
        /// <summary>
        /// Read through the vssOptions property on every use, so GetVssTotalWaitTime uses whatever
        /// component the wrapper holds at that moment rather than a value copied at construction.
        /// </summary>
        private IComponentWrapper<IVSSOptions> vssOptionsWrapper;
        private IVSSOptions vssOptions { get { return vssOptionsWrapper.Component; } }

        /// <summary>
        /// Per-volume snapshot count at or above which IsVolumeLimitReached refuses a new snapshot.
        /// </summary>
        private readonly int volumeMaxLimit;
        /// <summary>
        /// Passed as the age in hours to GetUnusedSnapshotRequests when the handler picks out
        /// unused repository entries.
        /// </summary>
        private readonly int snapshotStaleHours;
        /// <summary>
        /// Passed to RemoveStaleJobInterestForHosts as the number of minutes after which job
        /// interest counts as stale.
        /// </summary>
        private readonly int snapshotStaleJobMinutes;
        /// <summary>
        /// Passed together with snapshotStaleHours to GetUnusedSnapshotRequests for requests whose
        /// snapshot was never taken.
        /// </summary>
        private readonly int snapshotStaleSnapshotNotTakenMinutes;

        private string backupAgentId = string.Empty;

        /// <summary>
        /// Initialises a new instance of the <see cref="VssManager" /> class
        /// </summary>
        /// <param name="overrideProvider">An override provider which allows us to get overrides</param>
        /// <param name="profileFolderProvider">A profile folder provider for getting required folders</param>
        /// <param name="pathTimestampProvider">A path timestamp provider</param>
        /// <param name="vssBackupProviderFactory">A VSS backup provider factory</param>
        /// <param name="coordinatedVssHandler">A VSS handler that handles caching and storing of snapshots</param>
        /// <param name="snapshotQueueWcf">The operation queue</param>
        /// <param name="cbtProvider">A CBT provider</param>
        /// <param name="configProvider">A configuration provider to get the needed schedule</param>
        /// <param name="serviceCredentialManagement">A credential manager</param>
        /// <param name="logProvider">A log provider</param>
        public VssManager(IOverrideProvider overrideProvider, IProfileFolderProvider profileFolderProvider,
            IPathTimestampProvider pathTimestampProvider, IVssBackupProviderFactory vssBackupProviderFactory,
            IVssHandler coordinatedVssHandler, ISnapshotQueue snapshotQueueWcf, ICbtProvider cbtProvider,
            IDatabaseProvider<IConfigurationUow> configProvider,
            IServiceCredentialManagement serviceCredentialManagement, 
            ILogProvider logProvider = null)
        {
            // Every collaborator except the log provider is required; a null one fails
            // construction at once instead of on first use.
            if (overrideProvider == null) throw new ArgumentNullException("overrideProvider");
            if (profileFolderProvider == null) throw new ArgumentNullException("profileFolderProvider");
            if (pathTimestampProvider == null) throw new ArgumentNullException("pathTimestampProvider");
            if (vssBackupProviderFactory == null) throw new ArgumentNullException("vssBackupProviderFactory");
            if (coordinatedVssHandler == null) throw new ArgumentNullException("coordinatedVssHandler");
            if (snapshotQueueWcf == null) throw new ArgumentNullException("snapshotQueueWcf");
            if (cbtProvider == null) throw new ArgumentNullException("cbtProvider");
            if (configProvider == null) throw new ArgumentNullException("configProvider");
            if (serviceCredentialManagement == null) throw new ArgumentNullException("serviceCredentialManagement");

            this.profileFolderProvider = profileFolderProvider;
            this.pathTimestampProvider = pathTimestampProvider;
            this.vssBackupProviderFactory = vssBackupProviderFactory;
            this.coordinatedVssHandler = coordinatedVssHandler;
            this.snapshotQueueWcf = snapshotQueueWcf;
            this.cbtProvider = cbtProvider;
            this.configProvider = configProvider;
            this.serviceCredentialManagement = serviceCredentialManagement;

            // A missing log provider is replaced by BlankLogProvider, so every later Trace call
            // can go ahead without a null check.
            this.logProvider = logProvider ?? new BlankLogProvider();

            MethodBase currentMethod = MethodBase.GetCurrentMethod();

            // Only the presence of the override file is logged here; its values are read a few
            // lines below either way.
            if (overrideProvider.GetOverrides().SnapshotOverride.FileExists())
            {
                this.logProvider.Trace(this, currentMethod, "Snapshot Override File Detected");
            }

            // The options come as a wrapper and are read lazily through the vssOptions property.
            vssOptionsWrapper = SblStoreHelper.GetInception().GetOptions<IVSSOptions>(true);

            // When the override yields null, SnapshotOverride.Default supplies all four
            // thresholds, so the readonly fields below are always assigned.
            SnapshotOverride snapshotOverride = overrideProvider.GetOverrides().SnapshotOverride.GetValue(true) ?? SnapshotOverride.Default;

            // Each threshold is logged once here and keeps its value for the lifetime of this
            // instance.
            volumeMaxLimit = snapshotOverride.VolumeMaxLimitValue;
            this.logProvider.Trace(this, currentMethod, string.Format("Volume Max Limit: {0}", volumeMaxLimit));

            snapshotStaleHours = snapshotOverride.SnapshotRepoStaleHoursValue;
            this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Snapshot Stale Hours: {0}", snapshotStaleHours));

            snapshotStaleJobMinutes = snapshotOverride.SnapshotRepoStaleJobMinutesValue;
            this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Snapshot Stale Job Minutes: {0}", snapshotStaleJobMinutes));

            snapshotStaleSnapshotNotTakenMinutes = snapshotOverride.SnapshotStaleSnapshotNotTakenMinutesValue;
            this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Snapshot Stale Snapshot Not Taken Minutes: {0}", snapshotStaleSnapshotNotTakenMinutes));
        }

        #region IVssManager Implementation

        /// <summary>
        /// Order matters: the queue is told the backup is ready before the job's interest is
        /// removed from the repository. If BackupReady throws, the interest stays in place and the
        /// exception reaches the caller.
        /// </summary>
        public void BackupCompleted(string groupId, string jobId, string snapshotId, ClusterVmIdentifier clusterVmIdentifier, HostOperatingSystemType hostOsType)
        {
            // No more open file handles since snapshot has been taken and is done being processed
            MethodBase currentMethod = MethodBase.GetCurrentMethod();

            logProvider.Trace(this, currentMethod, "Processing Backup Completed for Job ID: " + jobId + " and Snapshot ID: " + snapshotId);

            snapshotQueueWcf.BackupReady(groupId, snapshotId, clusterVmIdentifier, hostOsType);

            logProvider.Trace(this, currentMethod, "Backup Ready for Job ID: " + jobId + " and Snapshot ID: " + snapshotId + " completed");

            coordinatedVssHandler.RemoveJobInterest(jobId);

            logProvider.Trace(this, currentMethod, "Interest for Job ID: " + jobId + " removed");
        }

        /// <summary>
        /// Returns the provider's map of volume name to existing snapshot count, which
        /// IsVolumeLimitReached compares with volumeMaxLimit. Each call creates a new provider and
        /// a new log file tagged CNT.
        /// </summary>
        public Dictionary<string, int> ListVolumeSnapshots()
        {
            string vssLogPath = GetVssLogPath("CNT");

            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Snapshot drives Vss log file to use = " + vssLogPath);

            // The three override paths are rebuilt on every call from OverrideFolderParent, the
            // same way in every method that creates a provider.
            string vssOverrideWriters = Paths.Combine(profileFolderProvider.OverrideFolderParent, FileAndFolderNames.VssWriterOverride);
            string vssEnableProviders = Paths.Combine(profileFolderProvider.OverrideFolderParent, FileAndFolderNames.VssEnableProviders);
            string vssOverrideProviders = Paths.Combine(profileFolderProvider.OverrideFolderParent, FileAndFolderNames.VssOverrideProviders);

            IVssBackupProvider vssBackupProvider = null;

            try
            {
                vssBackupProvider = vssBackupProviderFactory.CreateVssBackupProvider(logProvider, vssLogPath, vssOverrideWriters, vssEnableProviders, vssOverrideProviders);

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "VssBackupProvider Created");

                // Returning inside the try still runs the finally block, so the provider is
                // released after the list has been produced.
                return vssBackupProvider.ListVolumeSnapshots();
            }
            finally
            {
                // The provider is null when CreateVssBackupProvider threw; then there is nothing
                // to release and the original exception propagates.
                if (vssBackupProvider != null)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Releasing VssBackupProvider");
                    vssBackupProviderFactory.Release(vssBackupProvider);
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "VssBackupProvider Released");
                }
            }
        }

        /// <summary>
        /// Same create, use and release pattern as ListVolumeSnapshots, with the log file tagged
        /// SID; the result is the provider's list of snapshot GUIDs.
        /// </summary>
        public List<Guid> ListSnapshotIds()
        {
            string vssLogPath = GetVssLogPath("SID");

            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Snapshot IDs Vss log file to use = " + vssLogPath);

            string vssOverrideWriters = Paths.Combine(profileFolderProvider.OverrideFolderParent, FileAndFolderNames.VssWriterOverride);
            string vssEnableProviders = Paths.Combine(profileFolderProvider.OverrideFolderParent, FileAndFolderNames.VssEnableProviders);
            string vssOverrideProviders = Paths.Combine(profileFolderProvider.OverrideFolderParent, FileAndFolderNames.VssOverrideProviders);

            IVssBackupProvider vssBackupProvider = null;

            try
            {
                vssBackupProvider = vssBackupProviderFactory.CreateVssBackupProvider(logProvider, vssLogPath, vssOverrideWriters, vssEnableProviders, vssOverrideProviders);

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "VssBackupProvider Created");

                return vssBackupProvider.ListSnapshotIds();
            }
            finally
            {
                if (vssBackupProvider != null)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Releasing VssBackupProvider");
                    vssBackupProviderFactory.Release(vssBackupProvider);
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "VssBackupProvider Released");
                }
            }
        }
        /// <summary>
        /// Asks the provider for the file lists of the given VMs and keeps only the drive list; the
        /// VM descriptors produced by the same call are discarded.
        /// </summary>
        public List<string> GetDrivesToShadow(List<VirtualMachineBase> virtualMachines)
        {
            string vssLogPath = GetVssLogPath("PRE");

            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Snapshot drives Vss log file to use = " + vssLogPath);

            string vssOverrideWriters = Paths.Combine(profileFolderProvider.OverrideFolderParent, FileAndFolderNames.VssWriterOverride);
            string vssEnableProviders = Paths.Combine(profileFolderProvider.OverrideFolderParent, FileAndFolderNames.VssEnableProviders);
            string vssOverrideProviders = Paths.Combine(profileFolderProvider.OverrideFolderParent, FileAndFolderNames.VssOverrideProviders);

            IVssBackupProvider vssBackupProvider = null;

            try
            {
                vssBackupProvider = vssBackupProviderFactory.CreateVssBackupProvider(logProvider, vssLogPath, vssOverrideWriters, vssEnableProviders, vssOverrideProviders);

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "VssBackupProvider Created");

                Exception exception;
                List<VmVssDescriptor> vmVssDescriptors;
                List<string> drivesToShadow;

                // GetFileLists reports failure through its exception out parameter instead of
                // throwing, so the check below is what turns a provider error into an exception
                // for the caller.
                vssBackupProvider.GetFileLists(virtualMachines, out vmVssDescriptors, out drivesToShadow, out exception);

                if (exception != null)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Exception occured when retrieving Drives to shadow", exception);

                    throw exception;
                }

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Vss Drives to Shadow retrieved");

                return drivesToShadow;
            }
            finally
            {
                if (vssBackupProvider != null)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Releasing VssBackupProvider");
                    vssBackupProviderFactory.Release(vssBackupProvider);
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "VssBackupProvider Released");
                }
            }
        }
        /// <summary>
        /// Mirror of GetDrivesToShadow that returns the per-VM descriptors instead of the drive
        /// list. UpdateVmsCsvState calls it once per VM to learn where that VM's files live.
        /// </summary>
        public List<VmVssDescriptor> GetFileList(List<VirtualMachineBase> virtualMachines)
        {
            string vssLogPath = GetVssLogPath("PRE");

            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Snapshot drives Vss log file to use = " + vssLogPath);

            string vssOverrideWriters = Paths.Combine(profileFolderProvider.OverrideFolderParent, FileAndFolderNames.VssWriterOverride);
            string vssEnableProviders = Paths.Combine(profileFolderProvider.OverrideFolderParent, FileAndFolderNames.VssEnableProviders);
            string vssOverrideProviders = Paths.Combine(profileFolderProvider.OverrideFolderParent, FileAndFolderNames.VssOverrideProviders);

            IVssBackupProvider vssBackupProvider = null;

            try
            {
                vssBackupProvider = vssBackupProviderFactory.CreateVssBackupProvider(logProvider, vssLogPath, vssOverrideWriters, vssEnableProviders, vssOverrideProviders);

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "VssBackupProvider Created");

                Exception exception;
                List<VmVssDescriptor> vmVssDescriptors;
                List<string> drivesToShadow;

                vssBackupProvider.GetFileLists(virtualMachines, out vmVssDescriptors, out drivesToShadow, out exception);

                if (exception != null)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Exception occured when retrieving VSS file list", exception);

                    throw exception;
                }

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Vss File List retrieved");

                return vmVssDescriptors;
            }
            finally
            {
                if (vssBackupProvider != null)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Releasing VssBackupProvider");
                    vssBackupProviderFactory.Release(vssBackupProvider);
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "VssBackupProvider Released");
                }
            }
        }

        /// <summary>
        /// Thin entry point that binds the shared coordinated handler; the cache-hit and queue
        /// logic is in GetCrashConsistentSnapshot.
        /// </summary>
        public SnapshotResult GetCrashConsistentSnapshotRequest(string groupId, string clusterId, string hostId, HostOperatingSystemType hostOsType, string jobId, List<VirtualMachineBase> virtualMachines, List<string> volumes, DateTime snapshotNewerThan, bool isCsv, bool cbtEnabled)
        {
            return GetCrashConsistentSnapshot(coordinatedVssHandler, groupId, clusterId, hostId, hostOsType, jobId, virtualMachines, volumes, snapshotNewerThan, isCsv, cbtEnabled);
        }

        /// <summary>
        /// Thin entry point that binds the shared coordinated handler; the cache-hit and queue
        /// logic is in GetAppConsistentSnapshot.
        /// </summary>
        public SnapshotResult GetAppConsistentSnapshotRequest(string groupId, string clusterId, string hostId, HostOperatingSystemType hostOsType, string jobId, List<VirtualMachineBase> virtualMachines,
            List<string> volumes, DateTime snapshotNewerThan, bool isCsv, bool cbtEnabled)
        {
            return GetAppConsistentSnapshot(coordinatedVssHandler, groupId, clusterId, hostId, hostOsType, jobId, virtualMachines, volumes, snapshotNewerThan, isCsv, cbtEnabled);
        }

        /// <summary>
        /// ProcessCbt uses this to find the newest earlier snapshot of a volume, passing a null
        /// hostId for CSV volumes.
        /// </summary>
        public SnapshotRequest GetPreviousSnapshotRequest(string clusterId, string hostId, string volume, DateTime latestSnapshotTime)
        {
            return coordinatedVssHandler.GetPreviousSnapshotRequest(clusterId, hostId, volume, latestSnapshotTime);
        }

        /// <summary>
        /// Poll snapshot request
        /// Calling this function will ensure that this request is not marked as stale and not used by the cleaner
        /// </summary>
        /// <param name="snapshotRequestId">The snapshot request identifier</param>
        /// <param name="hostOsType">The host OS type</param>
        public void PollSnapshotRequest(string snapshotRequestId, HostOperatingSystemType hostOsType)
        {
            // The repository is polled for every host type; only Win2008 hosts also refresh the
            // queue timestamp.
            this.PollSnapshotRequest(snapshotRequestId);

            // Update snapshot queue wcf timestamp for down level hosts to be ensure that snapshots are going to be 
            // reused for the duration of the backup process
            if (hostOsType == HostOperatingSystemType.Win2008)
            {
                snapshotQueueWcf.UpdateSnapshotTimestamp(snapshotRequestId);
            }
        }

        /// <summary>
        /// Poll snapshot request
        /// Calling this function will ensure that this request is not marked as stale and not used by the cleaner
        /// </summary>
        /// <param name="snapshotRequestId">The snapshot request identifier</param>
        public void PollSnapshotRequest(string snapshotRequestId)
        {
            this.coordinatedVssHandler.PollSnapshotRequest(snapshotRequestId);
        }

        /// <summary>
        /// Poll snapshot requests
        /// Calling this function will ensure that these requests are not marked as stale and not used by the cleaner
        /// </summary>
        /// <param name="snapshotRequestIds">The snapshot request IDs to be polled</param>
        public void PollSnapshotRequests(List<string> snapshotRequestIds) => this.coordinatedVssHandler.PollSnapshotRequests(snapshotRequestIds);

        public List<SnapshotRequest> GetActiveSnapshots(string hostId)
        {
            return this.coordinatedVssHandler.GetSnapshotRequests(hostId);
        }

        /// <summary>
        /// Links a job to an existing snapshot request; BackupCompleted later removes the link by
        /// job ID.
        /// </summary>
        public void AddJobInterest(string snapshotRequestId, string jobId) => this.coordinatedVssHandler.AddJobInterest(snapshotRequestId, jobId);

        public void RemoveJobInterestForHosts(List<string> hostIds) => this.coordinatedVssHandler.RemoveJobInterestForHosts(hostIds);
        /// <summary>
        /// Unlike its neighbours, this one adds the stale-minutes threshold read from the override
        /// in the constructor.
        /// </summary>
        public void RemoveStaleJobInterestForHosts(List<string> hostIds) => this.coordinatedVssHandler.RemoveStaleJobInterestForHosts(hostIds,this.snapshotStaleJobMinutes);
        public void RemoveStaleJobInterestWithInvalidSnapshotReferences() => this.coordinatedVssHandler.RemoveStaleJobInterestWithInvalidSnapshotReferences();

        /// <summary>
        /// The caller's heartbeat age is passed straight through; no override value is applied
        /// here.
        /// </summary>
        public void RemoveVolumesNotUsingCbtForHosts(List<string> hostIds, int heartbeatOlderThanMinutes)
        {
            coordinatedVssHandler.
                RemoveVolumesNotUsingCbtForHosts(hostIds, heartbeatOlderThanMinutes);
        }

        /// <summary>
        /// Deletes each given snapshot ID separately through a single provider. A failure or false
        /// result for one ID is only logged and the loop moves on, so the method returns normally
        /// even when nothing was deleted. A null array is rejected before any log file is created.
        /// </summary>
        public void DeleteSnapshotsById(Guid[] snapshotIds)
        {
            if (snapshotIds == null) throw new ArgumentNullException("snapshotIds");

            string vssLogPath = GetVssLogPath("DELETE");

            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Delete log file to use = " + vssLogPath);

            string vssOverrideWriters = Paths.Combine(profileFolderProvider.OverrideFolderParent, FileAndFolderNames.VssWriterOverride);
            string vssEnableProviders = Paths.Combine(profileFolderProvider.OverrideFolderParent, FileAndFolderNames.VssEnableProviders);
            string vssOverrideProviders = Paths.Combine(profileFolderProvider.OverrideFolderParent, FileAndFolderNames.VssOverrideProviders);

            // This provider is released in the finally block below.
            IVssBackupProvider vssBackupProvider = vssBackupProviderFactory.CreateVssBackupProvider(logProvider, vssLogPath, vssOverrideWriters, vssEnableProviders, vssOverrideProviders);

            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "VssBackupProvider Created");

            // If provider creation throws, the exception leaves the method before this try, so the
            // finally below only ever sees a provider that was created.
            try
            {
            foreach (Guid snapshotId in snapshotIds)
            {
                try
                {
                    // A false return and an exception are handled the same way apart from the log
                    // text.
                    bool result = vssBackupProvider.DeleteShadow(snapshotId);

                    if (result)
                    {
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Deleted Snapshot ID: {0}", snapshotId));
                    }
                    else
                    {
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Could not delete Snapshot ID: {0}", snapshotId));
                    }
                }
                catch (Exception e)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("An error occurred while Deleting Snapshot ID: {0}", snapshotId), e);
                }
            }
            }
            finally
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Releasing VssBackupProvider");
                vssBackupProviderFactory.Release(vssBackupProvider);
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "VssBackupProvider Released");
            }
        }

        /// <summary>
        /// Removes one repository request and its shadows. A request with no SnapshotDetails never
        /// had its snapshot taken, so only its snapshot set is deleted, by the set ID stored on the
        /// request. Otherwise every snapshot ID recorded in the details is collected and deleted.
        /// </summary>
        public void DeleteSnapshot(SnapshotRequest snapshotRequest)
        {
            MethodBase currentMethod = MethodBase.GetCurrentMethod();

            if (string.IsNullOrEmpty(snapshotRequest.SnapshotDetails))
            {
                logProvider.Trace(this, currentMethod, "Snapshot Request ID: " + snapshotRequest.SnapshotRequestId + " was never taken. Deleting");

                // Passing null IDs sends DeleteShadowCopyFromOs down its delete-the-whole-set
                // branch. new Guid throws a FormatException if SnapshotSetId is not a GUID string.
                DeleteShadowCopy(coordinatedVssHandler, snapshotRequest.SnapshotRequestId, null, new Guid(snapshotRequest.SnapshotSetId));
                return;
            }

            SnapshotDetails snapshotDetails = JsonConvert.DeserializeObject<SnapshotDetails>(snapshotRequest.SnapshotDetails);

            // Remove multiple snapshot sets
            HashSet<Guid> snapshotSets = new HashSet<Guid>();
            // snapshotIds keeps duplicates and empty GUIDs, and DeleteShadowCopyFromOs applies
            // Distinct later. The set collection skips Guid.Empty, so locations without a set do
            // not count as a second set.
            List<Guid> snapshotIds = new List<Guid>();

            foreach (var vm in snapshotDetails.VssVmDescriptors)
            {
                foreach (var vol in vm.FileLocationDetails)
                {
                    snapshotIds.Add(vol.VssSnapshot);

                    if (vol.VssSnapshotSet != Guid.Empty)
                    {
                        snapshotSets.Add(vol.VssSnapshotSet);
                    }
                }
            }

            // Two distinct set IDs for one request abort the delete before anything is removed.
            // With no set at all, FirstOrDefault below yields Guid.Empty and each snapshot is
            // deleted by its own ID, the last one included.
            if (snapshotSets.Count() > 1)
            {
                throw new Exception("ALTERR_VSSMANAGER_001"); // Multiple snapshot sets detected for the same request
            }

            DeleteShadowCopy(coordinatedVssHandler, snapshotRequest.SnapshotRequestId, snapshotIds, snapshotSets.FirstOrDefault());
        }
        
        /// <summary>
        /// Removes only the repository entry; the shadows on the OS are not touched.
        /// </summary>
        public void DeleteSnapshotRequests(string snapshotRequestId) => this.coordinatedVssHandler.DeleteSnapshotRequest(snapshotRequestId);

        /// <summary>
        /// Any handler failure is logged and turns into an empty list, so callers receive no
        /// requests instead of an exception.
        /// </summary>
        public List<SnapshotRequest> GetUnusedSnapshotRequests(List<string> hostIds)
        {
            List<SnapshotRequest> unusedSnapshotRequests = new List<SnapshotRequest>();

            try
            {
                unusedSnapshotRequests = coordinatedVssHandler.GetUnusedSnapshotRequests(hostIds, snapshotStaleHours, snapshotStaleSnapshotNotTakenMinutes);
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
            }

            return unusedSnapshotRequests;
        }

        #endregion

        #region Take Shadow Copy

        /// <summary>
        /// Get Application-Consistent Snapshot
        /// </summary>
        /// <param name="vssHandler">The VSS Hander to be used to retrieve the snapshot</param>
        /// <param name="groupId">The group Id</param>
        /// <param name="hostOsType">The host operation system type</param>
        /// <param name="volumes">The volumes to be shadowed</param>
        /// <returns>A SnapshotResult object that handles most of the needed results of this function</returns>
        private SnapshotResult GetAppConsistentSnapshot(IVssHandler vssHandler, string groupId, string clusterId, string hostId, HostOperatingSystemType hostOsType, string jobId, List<VirtualMachineBase> virtualMachines,
            List<string> volumes, DateTime snapshotNewerThan, bool isCsv, bool cbtEnabled)
        {
            // Returns at once in every case. On a cache miss that is under the volume limit, the
            // result is still Processing; VssWorker completes it later on another thread and
            // signals SnapshotReady when done. Unlike the crash-consistent path, virtualMachines
            // is logged without a null check, so it must not be null here.
            MethodBase currentMethod = MethodBase.GetCurrentMethod();

            // SnapshotReady starts unsignalled. It is set right away for TooManySnapshots and
            // cache hits, and by VssWorker's finally block otherwise. SnapshotWaitHeartbeat is
            // stamped now and stamped again when the worker starts.
            SnapshotResult results = new SnapshotResult
            {
                ClusterId = clusterId,
                HostId = hostId,
                HostOsType = hostOsType,
                SnapshotReady = new AutoResetEvent(false),
                SnapshotWaitHeartbeat = DateTime.UtcNow
            };

            logProvider.Trace(this, currentMethod, "Cluster ID: " + clusterId);
            logProvider.Trace(this, currentMethod, "Host ID: " + hostId);
            logProvider.Trace(this, currentMethod, $"Host OS Type: {hostOsType}");
            logProvider.Trace(this, currentMethod, "Job ID: " + jobId);
            logProvider.Trace(this, currentMethod, "VM IDs: " + string.Join(",", virtualMachines.Select(vm => vm.ID)));
            logProvider.Trace(this, currentMethod, "Volumes: " + string.Join(",", volumes));
            logProvider.Trace(this, currentMethod, $"Snapshot Newer Than: {snapshotNewerThan}");
            logProvider.Trace(this, currentMethod, $"Is CSV: {isCsv}");
            logProvider.Trace(this, currentMethod, $"CBT Enabled: {cbtEnabled}");

            // We need to make sure that we do not set an app consistent snapshot with the wrong values

            DateTime snapshotTimestamp;
            // The app-consistent match always takes hostId and the VM list, whereas the
            // crash-consistent match can widen to the whole cluster.
            SnapshotRequest matchingSnapshotRequest = vssHandler.GetMatchingAppConsistentSnapshotRequest(clusterId, hostId, jobId, 
                virtualMachines, volumes, snapshotNewerThan, cbtEnabled);

            if (matchingSnapshotRequest == null)
            {
                // Cache Miss
                logProvider.Trace(this, currentMethod, "Cache miss for Job ID: " + jobId);

                // Checked only on a miss, since a hit reuses an existing snapshot and adds none.
                // When the limit is reached no queue item is created and SnapshotRequestId is
                // never assigned.
                if (IsVolumeLimitReached(volumes))
                {
                    results.SnapshotStatus = SnapshotResultStatus.TooManySnapshots;
                    results.SnapshotReady.Set();
                }
                else
                {
                    // Check if VM is on CSV
                    UpdateVmsCsvState(groupId, clusterId, hostId);

                    // Add to queue
                    SnapshotQueueItem snapshotQueueItem = snapshotQueueWcf.TakeAppConsistentSnapshot(groupId, jobId, clusterId, hostId, hostOsType, virtualMachines, volumes, isCsv, cbtEnabled);

                    // Before queueing, UpdateVmsCsvState records whether each VM of the group on
                    // this host sits on a CSV; its failures are swallowed and never stop the
                    // request. The queue item's SnapshotId becomes the request ID the caller
                    // tracks, though VssWorker may later replace it with a merged ID.
                    results.SnapshotRequestId = snapshotQueueItem.SnapshotId;
                    results.SnapshotStatus = SnapshotResultStatus.Processing;
                    results.SnapshotDetails = null;

                    // The worker closes over this same results object, so the status, details and
                    // timestamps the caller reads are written from the worker thread after this
                    // method has returned.
                    logProvider.Trace(this, currentMethod, "Auto reset event not for Snapshot Request ID " + results.SnapshotRequestId);

                    // Call background worker to start taking a shadow copy
                    Threads.Create(() => VssWorker(snapshotQueueItem, results)).Start();
                    logProvider.Trace(this, currentMethod, "Worker thread started");
                }
            }
            else
            {
                // Cache Hit
                logProvider.Trace(this, currentMethod, "Cache Hit for Job ID: " + jobId);
                logProvider.Trace(this, currentMethod, string.Format("Cache Hit Timestamp: {0}", matchingSnapshotRequest.RequestTimestamp));

                // On a hit the caller gets the existing request's ID and timestamp.
                // SnapshotDetails stays null when the stored JSON string is null or empty.
                results.SnapshotRequestId = matchingSnapshotRequest.SnapshotRequestId;
                results.SnapshotTimestamp = matchingSnapshotRequest.RequestTimestamp;
                snapshotTimestamp = DateTime.SpecifyKind(results.SnapshotTimestamp, System.DateTimeKind.Utc);
                results.SnapshotStatus = SnapshotResultStatus.CacheHit;

                if (!string.IsNullOrEmpty(matchingSnapshotRequest.SnapshotDetails))
                {
                    results.SnapshotDetails = JsonConvert.DeserializeObject<SnapshotDetails>(matchingSnapshotRequest.SnapshotDetails);

                    logProvider.Trace(this, currentMethod, "Cache Hit Snapshot Details: " + matchingSnapshotRequest.SnapshotDetails);
                }

                results.SnapshotReady.Set();
                logProvider.Trace(this, currentMethod, "Auto reset event signalled");
            }

            return results;
        }

        /// <summary>
        /// Get Crash-Consistent Snapshot
        /// </summary>
        /// <param name="vssHandler">The VSS Hander to be used to retrieve the snapshot</param>
        /// <param name="groupId">The group Id of the request</param>
        /// <param name="hostOsType">The host operation system type</param>
        /// <param name="volumes">The volumes to be shadowed</param>
        /// <returns>A SnapshotResult object that handles most of the needed results of this function</returns>
        private SnapshotResult GetCrashConsistentSnapshot(IVssHandler vssHandler, string groupId, string clusterId, string hostId, HostOperatingSystemType hostOsType, string jobId, List<VirtualMachineBase> virtualMachines,
            List<string> volumes, DateTime snapshotNewerThan, bool isCsv, bool cbtEnabled)
        {
            // Same flow as GetAppConsistentSnapshot, except that virtualMachines may be null, the
            // match can span hosts, and no CSV grouping update runs before queueing.
            MethodBase currentMethod = MethodBase.GetCurrentMethod();

            SnapshotResult results = new SnapshotResult
            {
                ClusterId = clusterId,
                HostId = hostId,
                HostOsType = hostOsType,
                SnapshotReady = new AutoResetEvent(false),
                SnapshotWaitHeartbeat = DateTime.UtcNow
            };

            logProvider.Trace(this, currentMethod, "Cluster ID: " + clusterId);
            logProvider.Trace(this, currentMethod, "Host ID: " + hostId);
            logProvider.Trace(this, currentMethod, $"Host OS Type: {hostOsType}");
            logProvider.Trace(this, currentMethod, "Job ID: " + jobId);
            if (virtualMachines != null)
            {
                logProvider.Trace(this, currentMethod, "VM IDs: " + string.Join(",", virtualMachines.Select(vm => vm.ID)));
            }
            logProvider.Trace(this, currentMethod, "Volumes: " + string.Join(",", volumes));
            logProvider.Trace(this, currentMethod, $"Snapshot Newer Than: {snapshotNewerThan}");
            logProvider.Trace(this, currentMethod, $"Is CSV: {isCsv}");
            logProvider.Trace(this, currentMethod, $"CBT Enabled: {cbtEnabled}");

            // We need to make sure that we do not set an crash consistent snapshot with the wrong values

            DateTime snapshotTimestamp;
            SnapshotRequest matchingSnapshotRequest;

            // Matching is per host for Win2008 hosts and for non-CSV requests. Only a CSV request
            // from a host of another type passes null and can match a snapshot from any host in
            // the cluster. Example: Win2012 with isCsv true gives null, while Win2008 with isCsv
            // true keeps hostId.
            string matchHostId = hostOsType == HostOperatingSystemType.Win2008 || !isCsv ? hostId : null;

            matchingSnapshotRequest = vssHandler.GetMatchingCrashConsistentSnapshotRequest(clusterId, matchHostId, jobId, volumes, snapshotNewerThan, cbtEnabled);

            if (matchingSnapshotRequest == null)
            {
                // Cache Miss
                logProvider.Trace(this, currentMethod, "Cache miss for Job ID: " + jobId);

                // Same limit check as the app-consistent path: a TooManySnapshots result is
                // signalled at once and nothing is queued.
                if (IsVolumeLimitReached(volumes))
                {
                    results.SnapshotStatus = SnapshotResultStatus.TooManySnapshots;
                    results.SnapshotReady.Set();
                }
                else
                {
                    // Add to queue
                    SnapshotQueueItem snapshotQueueItem = snapshotQueueWcf.TakeCrashConsistentSnapshot(groupId, jobId, clusterId, hostId, hostOsType, virtualMachines, volumes, isCsv, cbtEnabled);

                    // The worker started below may overwrite this with the merged request ID if
                    // another queued request has already taken the snapshot.
                    results.SnapshotRequestId = snapshotQueueItem.SnapshotId;
                    results.SnapshotStatus = SnapshotResultStatus.Processing;
                    results.SnapshotDetails = null;

                    logProvider.Trace(this, currentMethod, "Auto reset event not for Snapshot Request ID " + results.SnapshotRequestId);

                    // Call background worker to start taking a shadow copy
                    Threads.Create(() => VssWorker(snapshotQueueItem, results)).Start();
                    logProvider.Trace(this, currentMethod, "Worker thread started");
                }
            }
            else
            {
                // Cache Hit
                logProvider.Trace(this, currentMethod, "Cache Hit for Job ID: " + jobId);
                logProvider.Trace(this, currentMethod, string.Format("Cache Hit Timestamp: {0}", matchingSnapshotRequest.RequestTimestamp));

                results.SnapshotRequestId = matchingSnapshotRequest.SnapshotRequestId;
                results.SnapshotTimestamp = matchingSnapshotRequest.RequestTimestamp;
                snapshotTimestamp = DateTime.SpecifyKind(results.SnapshotTimestamp, System.DateTimeKind.Utc);
                results.SnapshotStatus = SnapshotResultStatus.CacheHit;

                if (!string.IsNullOrEmpty(matchingSnapshotRequest.SnapshotDetails))
                {
                    results.SnapshotDetails = JsonConvert.DeserializeObject<SnapshotDetails>(matchingSnapshotRequest.SnapshotDetails);

                    logProvider.Trace(this, currentMethod, "Cache Hit Snapshot Details: " + matchingSnapshotRequest.SnapshotDetails);
                }

                results.SnapshotReady.Set();
                logProvider.Trace(this, currentMethod, "Auto reset event signalled for Snapshot Request ID " + results.SnapshotRequestId);
            }

            return results;
        }

        /// <summary>
        /// VSS Worker
        /// </summary>
        /// <param name="snapshotQueueItem">The snapshot queue item</param>
        /// <param name="snapshotResult">The snapshot result</param>
        private void VssWorker(SnapshotQueueItem snapshotQueueItem, SnapshotResult snapshotResult)
        {
            // Runs on its own thread for one queued request. It waits for its turn in the queue,
            // then either takes the shadow copy or adopts the details of a request it was merged
            // into. Every exit, the early returns included, passes through the finally block,
            // which reports to the queue and signals SnapshotReady, so a thread waiting on that
            // event is always released.
            MethodBase methodName = MethodBase.GetCurrentMethod();

            // These locals are read in the finally block, so they start as neutral defaults: no
            // timer, no volume details and snapshotTaken false. An early failure therefore reports
            // no snapshot and triggers no shadow deletion.
            IDisposable refreshSnapshotTimestampTimer = null;
            List<VolumeDetail> volumeDetails = new List<VolumeDetail>();
            bool snapshotTaken = false;
            SnapshotQueueItem updatedSnapshotQueueItem = null;

            try
            {
                // The loop below never refreshes this stamp itself. Unless something holding the
                // same SnapshotResult updates it, the wait is abandoned once 60 seconds have
                // passed.
                snapshotResult.SnapshotWaitHeartbeat = DateTime.UtcNow;

                logProvider.Trace(this, methodName, "Updated Snapshot Wait Heartbeat");

                // Throws NotSupportedException for host types other than Win2008, Win8NotClustered
                // and Win2012, and the outer catch turns that into an Error status.
                var waitTime = GetVssTotalWaitTime(snapshotQueueItem.HostOsType);
                bool canTakeSnapshot;
                // The deadline bounds the whole wait. Each pass costs a queue call plus a 20
                // second sleep, so the deadline is checked in steps of roughly 20 seconds.
                Deadline deadline = new Deadline(waitTime);

                logProvider.Trace(this, methodName, "Starting to wait for Snapshot ID: " + snapshotQueueItem.SnapshotId);
                logProvider.Trace(this, methodName, $"Snapshot Max Wait Time: {waitTime}");
                logProvider.Trace(this, methodName, $"Deadline: {deadline}");

                // Wait for the turn to take a snapshot
                do
                {
                    // updatedSnapshotQueueItem is the queue's view of the item. It carries details
                    // when another request has already taken the snapshot, and it supplies the VM
                    // list used for the shadow copy.
                    canTakeSnapshot = snapshotQueueWcf.CanTakeSnapshot(snapshotQueueItem, out updatedSnapshotQueueItem);

                    // Checked after the queue call, so even a pass that was allowed to proceed
                    // returns Error once the heartbeat is 60 seconds old. Example with no refresh:
                    // the checks at about 0, 20 and 40 seconds fall short, and the one at about 60
                    // seconds gives up.
                    if (DateTime.UtcNow.Subtract(snapshotResult.SnapshotWaitHeartbeat).TotalSeconds >= 60)
                    {
                        logProvider.Trace(this, methodName, "Did not receive any heartbeat for Snapshot ID: " + snapshotQueueItem.SnapshotId);

                        snapshotResult.SnapshotStatus = SnapshotResultStatus.Error;

                        return;
                    }

                    if (!canTakeSnapshot)
                    {
                        // Sleep 20 seconds
                        Thread.Sleep(20000);
                    }
                } while (!canTakeSnapshot && !deadline.Expired);

                logProvider.Trace(this, methodName, "Wait for Snapshot ID: " + snapshotQueueItem.SnapshotId + " ready");

                // Check timeout
                if (!canTakeSnapshot)
                {
                    // Reached when the deadline expired before the queue allowed the snapshot. The
                    // finally block still reports the item to the queue, with snapshotTaken false.
                    logProvider.Trace(this, methodName, "Shadow copy cannot be taken at this time due to a timeout");

                    // We could not take the snapshot
                    snapshotResult.SnapshotStatus = SnapshotResultStatus.Error;

                    return;
                }

                // Empty details mean this request has to take the snapshot itself. Non-empty
                // details mean it was merged into a request that already has one, which the else
                // branch handles.
                if (string.IsNullOrEmpty(updatedSnapshotQueueItem.SnapshotDetails))
                {
                    snapshotResult.SnapshotStatus = SnapshotResultStatus.SnapshotTaking;

                    // Keep-alive that ticks first after 20 seconds and then every 20 seconds,
                    // refreshing the queue timestamp while the shadow copy and CBT work run. A
                    // failure inside a tick only logs a warning, so the subscription keeps running
                    // until it is disposed in finally.
                    refreshSnapshotTimestampTimer = Observable.Timer(TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(20))
                        .Subscribe(x =>
                        {
                            try
                            {
                                snapshotQueueWcf.UpdateSnapshotTimestamp(updatedSnapshotQueueItem.SnapshotId);
                            }
                            catch (Exception ex)
                            {
                                logProvider.TraceWarning(this, methodName, "Failed to send keep alive for snapshot ID: " + updatedSnapshotQueueItem.SnapshotId, ex);
                            }
                        });

                    logProvider.Trace(this, methodName, "Snapshot needs to be taken");

                    ErrorMessage oErrorMessage;
                    List<string> disksToShadow;
                    DateTime snapshotSetTimeStamp;
                    string snapshotSetId;

                    if (updatedSnapshotQueueItem.AppConsistent)
                    {
                        // The two branches differ only in the appConsistent flag. The original
                        // queue item is passed to the provider, while the VM list comes from the
                        // updated item.
                        snapshotResult.SnapshotDetails = TakeShadowCopy(true, updatedSnapshotQueueItem.VirtualMachines, snapshotQueueItem, out oErrorMessage,
                            out disksToShadow, out snapshotSetTimeStamp, out snapshotSetId);
                    }
                    else
                    {
                        snapshotResult.SnapshotDetails = TakeShadowCopy(false, updatedSnapshotQueueItem.VirtualMachines, snapshotQueueItem, out oErrorMessage,
                            out disksToShadow, out snapshotSetTimeStamp, out snapshotSetId);
                    }

                    logProvider.Trace(this, methodName, "Snapshot Request ID " + snapshotResult.SnapshotRequestId + " taken");

                    snapshotResult.SnapshotError = oErrorMessage;
                    snapshotResult.SnapshotSetId = snapshotSetId;

                    // On a provider error the details are null and snapshotTaken stays false, so
                    // the finally block reports the error to the queue without trying to delete
                    // any shadows.
                    if (oErrorMessage != null)
                    {
                        logProvider.Trace(this, methodName, string.Format("Shadow copy returned with an error. Error deatils {0}", oErrorMessage));

                        snapshotResult.SnapshotStatus = SnapshotResultStatus.ErrorWithDetails;
                        return;
                    }

                    // From here on a real shadow copy exists. If anything below throws, the catch
                    // sets Error, but finally still reports the snapshot, and deletes it if that
                    // report fails.
                    snapshotTaken = true;
                    snapshotResult.SnapshotTimestamp = snapshotSetTimeStamp;
                    updatedSnapshotQueueItem.SnapshotTimestamp = snapshotSetTimeStamp;

                    // Make sure that all files in a volume are of the same file type
                    // and get Volume Details for latest successful snapshot for this volume

                    CheckAllFilesInVolumesAreOfSameFileType(disksToShadow, snapshotResult);

                    // The volume check above and the volume details below read
                    // snapshotResult.SnapshotDetails, which is non-null here because the error
                    // case has already returned. A mixed-type volume throws in the check above and
                    // lands in the outer catch with volumeDetails still empty.
                    volumeDetails = GetVolumeDetails(disksToShadow, snapshotResult, updatedSnapshotQueueItem);

                    // Process Cbt only for non Win2008 hosts

                    if (snapshotResult.HostOsType > HostOperatingSystemType.Win2008 && updatedSnapshotQueueItem.CbtEnabled)
                    {
                        // The comparison relies on host types declared after Win2008 having larger
                        // enum values. Win2008 hosts and requests without CBT take the else
                        // branch.
                        ProcessCbt(disksToShadow, snapshotResult, volumeDetails);
                    }
                    else
                    {
                        // Without CBT the worker still pauses 4 seconds before marking success,
                        // which delays the queue report by the same amount.
                        logProvider.Trace(this, methodName, "No CBT. Sleeping for 4 seconds");

                        // Wait before allowing another shadow copy
                        Thread.Sleep(4000);
                    }

                    // Done processing CBT

                    snapshotResult.SnapshotStatus = SnapshotResultStatus.Successful;

                    // Successful is set only after the volume check, the volume details and CBT
                    // processing. CBT failures are swallowed inside ProcessCbt and do not prevent
                    // it.
                    logProvider.Trace(this, methodName, "Shadow copy status for Snapshot ID: " + updatedSnapshotQueueItem.SnapshotId + " set to successful");
                }
                else
                {
                    // Merged case: no shadow copy is taken here. The request ID returned to the
                    // caller switches to MergedSnapshotId, details and timestamp are copied from
                    // the queue item, and snapshotTaken and volumeDetails keep their defaults.
                    logProvider.Trace(this, methodName, "Snapshot already taken");

                    snapshotResult.SnapshotStatus = SnapshotResultStatus.Successful;
                    snapshotResult.SnapshotRequestId = updatedSnapshotQueueItem.MergedSnapshotId;

                    logProvider.Trace(this, methodName, "Snapshot Request ID " + updatedSnapshotQueueItem.SnapshotId + " changed to " + updatedSnapshotQueueItem.MergedSnapshotId);

                    snapshotResult.SnapshotDetails = JsonConvert.DeserializeObject<SnapshotDetails>(updatedSnapshotQueueItem.SnapshotDetails);
                    snapshotResult.SnapshotTimestamp = updatedSnapshotQueueItem.SnapshotTimestamp;
                    DateTime snapshotTimestamp = DateTime.SpecifyKind(snapshotResult.SnapshotTimestamp, System.DateTimeKind.Utc);

                    logProvider.Trace(this, methodName, "Snapshot settings set");
                }
            }
            catch (Exception err)
            {
                // Any exception, NotSupportedException and mixed file types included, becomes a
                // plain Error status with no error details.
                logProvider.Trace(this, methodName, "VSS Worker Failed", err);

                snapshotResult.SnapshotStatus = SnapshotResultStatus.Error;
            }
            finally
            {
                // Stop sending keep alive messages
                try
                {
                    // Disposing stops further keep-alive ticks before the final queue report.
                    if (refreshSnapshotTimestampTimer != null)
                    {
                        refreshSnapshotTimestampTimer.Dispose();
                    }

                    logProvider.Trace(this, methodName, "Keep alive timer disposed");
                }
                catch (Exception ex)
                {
                    logProvider.TraceWarning(this, methodName, "Failed to dispose keep alive timer", ex);
                }

                // SnapshotReady receives the freshest queue item available, the details as JSON,
                // the set ID, the volume details and whether this worker took a snapshot.
                // Newtonsoft serialises null details as the string null.
                try
                {
                    // Mark the snapshot as ready

                    snapshotQueueWcf.SnapshotReady(updatedSnapshotQueueItem ?? snapshotQueueItem,
                        JsonConvert.SerializeObject(snapshotResult.SnapshotDetails), snapshotResult.SnapshotSetId, volumeDetails, snapshotTaken);

                    logProvider.Trace(this, methodName, "Snapshot ready queue call done");
                }
                catch (Exception err)
                {
                    // If the queue report fails, the caller sees Error, and a shadow copy taken by
                    // this worker is deleted from the OS below. The repository is not touched
                    // here.
                    logProvider.Trace(this, methodName, "Could not set snapshot ready in snapshot queue. Changing state to Error and deleting VSS", err);

                    snapshotResult.SnapshotStatus = SnapshotResultStatus.Error;

                    // Cleanup

                    if (snapshotTaken)
                    {
                        // Delete Shadow Copies

                        try
                        {
                            // Remove multiple snapshot sets
                            HashSet<Guid> snapshotSets = new HashSet<Guid>();

                            // Same single-set rule as DeleteSnapshot. The snapshot IDs come from
                            // volumeDetails, so when that list is empty the deletion removes the
                            // whole set by the collected set ID.
                            foreach (var vm in snapshotResult.SnapshotDetails.VssVmDescriptors)
                            {
                                foreach (var vol in vm.FileLocationDetails)
                                {
                                    if (vol.VssSnapshotSet != Guid.Empty)
                                    {
                                        snapshotSets.Add(vol.VssSnapshotSet);
                                    }
                                }
                            }

                            if (snapshotSets.Count() > 1)
                            {
                                throw new Exception("ALTERR_VSSMANAGER_002"); // Provider returned multiple snapshot sets
                            }

                            DeleteShadowCopyFromOs(snapshotResult.SnapshotRequestId, volumeDetails.Select(x => new Guid(x.SnapshotId)).ToList(), snapshotSets.FirstOrDefault());
                        }
                        catch (Exception ex)
                        {
                            logProvider.Trace(this, methodName, "Shadow copy could not be deleted. Snapshot leaked for now and will be cleaned later by the cleaner ", ex);
                        }
                    }
                }
                finally
                {
                    // Signalled in every outcome and last of all, so a thread woken by the event
                    // sees the final status and details.
                    snapshotResult.SnapshotReady.Set();
                    logProvider.Trace(this, methodName, "Snapshot ready auto reset event set for Snapshot Request ID " + snapshotResult.SnapshotRequestId);
                }
            }
        }

        /// <summary>
        /// Take Shadow Copy
        /// </summary>
        private SnapshotDetails TakeShadowCopy(bool appConsistent, List<VirtualMachineBase> virtualMachines, SnapshotQueueItem snapshotQueueItem, out ErrorMessage errorMessage,
            out List<string> disksToShadow, out DateTime snapshotSetTimeStamp, out string snapshotSetId)
        {
            // The out parameters get defined values before any call that might fail.
            errorMessage = null;
            disksToShadow = null;
            snapshotSetTimeStamp = DateTime.MinValue;
            snapshotSetId = null;

            // Log files for shadow creation are tagged CREATE.
            string vssLogPath = GetVssLogPath("CREATE");

            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Take Application-Consistent Vss log file to use = " + vssLogPath);

            string vssOverrideWriters = Paths.Combine(profileFolderProvider.OverrideFolderParent, FileAndFolderNames.VssWriterOverride);
            string vssEnableProviders = Paths.Combine(profileFolderProvider.OverrideFolderParent, FileAndFolderNames.VssEnableProviders);
            string vssOverrideProviders = Paths.Combine(profileFolderProvider.OverrideFolderParent, FileAndFolderNames.VssOverrideProviders);

            IVssBackupProvider vssBackupProvider = null;

            try
            {
                vssBackupProvider = vssBackupProviderFactory.CreateVssBackupProvider(logProvider, vssLogPath, vssOverrideWriters, vssEnableProviders, vssOverrideProviders);

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "VssBackupProvider Created");

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Taking Shadow Copy");

                string snapshotIdentifier;
                List<VmVssDescriptor> vmVssDescriptors;
                List<string> successfulVms;
                Dictionary<string, Exception> crashConsistentVms;
                Dictionary<string, Exception> removedVms;
                Dictionary<string, string> vssMetadataCollection;
                Dictionary<string, List<KeyValuePair<string, string>>> additionalExclusions;

                // The provider fills every out parameter. Only those wrapped into SnapshotDetails
                // below, plus the error, drives, set timestamp and set ID, are passed on.
                vssBackupProvider.ShadowCopy(appConsistent, virtualMachines, snapshotQueueItem, out vmVssDescriptors, out successfulVms,
                    out crashConsistentVms, out removedVms, out vssMetadataCollection, out additionalExclusions, out snapshotIdentifier,
                    out errorMessage, out disksToShadow, out snapshotSetTimeStamp, out snapshotSetId);

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Shadow Copy Ready");

                // An error yields null details; VssWorker checks errorMessage, not the null, to
                // decide the outcome.
                if (errorMessage != null)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Shadow Copy Failed");

                    return null;
                }

                return new SnapshotDetails
                {
                    Identifier = snapshotIdentifier,
                    AdditionalExclusions = additionalExclusions,
                    VssMetadataCollection = vssMetadataCollection,
                    CrashConsistentVms = crashConsistentVms,
                    RemovedVms = removedVms,
                    VssVmDescriptors = vmVssDescriptors,
                    SuccessfulVms = successfulVms
                };
            }
            finally
            {
                if (vssBackupProvider != null)
                {
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Releasing VssBackupProvider");
                    vssBackupProviderFactory.Release(vssBackupProvider);
                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "VssBackupProvider Released");
                }
            }
        }

        /// <summary>
        /// The repository entry is deleted only after the OS deletion reports success, so a failed
        /// OS delete leaves the request in the repository.
        /// </summary>
        private void DeleteShadowCopy(IVssHandler vssHandler, string snapshotRequestId, List<Guid> snapshotIds, Guid snapshotSetId)
        {
            if (DeleteShadowCopyFromOs(snapshotRequestId, snapshotIds, snapshotSetId))
            {
                DeleteShadowCopyFromRepo(vssHandler, snapshotRequestId);
            }
        }

        /// <summary>
        /// Returns true once the final deletion call, of the set or of the last snapshot, completes
        /// without throwing, whatever that call returned; a false result there is only logged.
        /// Returns false when provider creation fails or that final call throws, since every
        /// exception is caught and logged here.
        /// </summary>
        private bool DeleteShadowCopyFromOs(string snapshotRequestId, List<Guid> snapshotIds, Guid snapshotSetId)
        {
            bool result = false;

            try
            {
                string vssLogPath = GetVssLogPath("DELETE");

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Delete Vss log file to use = " + vssLogPath);

                string vssOverrideWriters = Paths.Combine(profileFolderProvider.OverrideFolderParent, FileAndFolderNames.VssWriterOverride);
                string vssEnableProviders = Paths.Combine(profileFolderProvider.OverrideFolderParent, FileAndFolderNames.VssEnableProviders);
                string vssOverrideProviders = Paths.Combine(profileFolderProvider.OverrideFolderParent, FileAndFolderNames.VssOverrideProviders);

                IVssBackupProvider vssBackupProvider = null;

                try
                {
                    vssBackupProvider = vssBackupProviderFactory.CreateVssBackupProvider(logProvider, vssLogPath, vssOverrideWriters, vssEnableProviders, vssOverrideProviders);

                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), "VssBackupProvider Created");

                    // Null or empty IDs delete the whole set in one call. Otherwise each distinct
                    // ID is deleted on its own except the last, which becomes a set delete when a
                    // set ID is known. Example: IDs A, B, A with set S give DeleteShadow(A) then
                    // DeleteShadowSet(S); with no set they give DeleteShadow(A) then
                    // DeleteShadow(B).
                    if (snapshotIds == null || !snapshotIds.Any())
                    {
                        // Delete Set

                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Deleting snapshot Set ID: {0}", snapshotSetId));

                        bool vssResult = vssBackupProvider.DeleteShadowSet(snapshotSetId);

                        result = true;

                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), vssResult
                            ? string.Format("Request ID: {0} with Snapshot Set ID: {1} deleted. Snapshot can now be deleted from VSS Repo", snapshotRequestId, snapshotSetId)
                            : string.Format("POSSIBLE SNAPSHOT LEAK: Snapshot Set ID: {0}. Request Id: {1} could not be deleted", snapshotSetId, snapshotRequestId));
                    }
                    else
                    {
                        // Delete Individual snapshots - in case snapshot set is not supported (backwards compatibility for half initiate incrementals)

                        foreach (Guid snapshotId in snapshotIds.Distinct())
                        {
                            // Delete Snapshot

                            try
                            {
                                // The last snapshot is removed by deleting the whole set, or on its own when no set is known

                                if (snapshotId == snapshotIds.Distinct().Last())
                                {
                                    // Delete Set

                                    bool vssResult = snapshotSetId != Guid.Empty ? vssBackupProvider.DeleteShadowSet(snapshotSetId) : vssBackupProvider.DeleteShadow(snapshotId);

                                    // Only the final deletion decides the return value; earlier
                                    // per-snapshot failures are logged but do not make it false.
                                    result = true;

                                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), vssResult
                                        ? string.Format("Request ID: {0} with Snapshot Set ID: {1} deleted. Snapshot can now be deleted from VSS Repo", snapshotRequestId, snapshotSetId)
                                        : string.Format("Snapshot Set ID: {0}. Request Id: {1} not deleted. Most probably all snapshots have been already deleted", snapshotSetId, snapshotRequestId));
                                }
                                else
                                {
                                    bool vssResult = vssBackupProvider.DeleteShadow(snapshotId);

                                    logProvider.Trace(this, MethodBase.GetCurrentMethod(), vssResult
                                        ? string.Format("Request ID: {0} with Snapshot ID: {1} deleted", snapshotRequestId, snapshotId)
                                        : string.Format("Snapshot Request ID: {0} with Snapshot ID: {1} not deleted. Most probably it has already been deleted", snapshotRequestId, snapshotId));
                                }
                            }
                            catch (Exception snapshotDeleteException)
                            {
                                // Catching per snapshot keeps one failure from stopping the rest.
                                // If the last deletion fails, result stays false and the
                                // repository entry is kept.
                                logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("POSSIBLE SNAPSHOT LEAK: Provider failed to delete snapshot set id: {0}, snapshot id: {1} with an unexpected error", snapshotSetId, snapshotId), snapshotDeleteException);
                            }
                        }
                    }
                }
                finally
                {
                    if (vssBackupProvider != null)
                    {
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Releasing VssBackupProvider");
                        vssBackupProviderFactory.Release(vssBackupProvider);
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), "VssBackupProvider Released");
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers failures in the log path and in provider creation, which also leave
                // result false.
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to process Delete Shadow Copy From OS", ex);
            }

            return result;
        }

        private void DeleteShadowCopyFromRepo(IVssHandler vssHandler, string snapshotRequestId)
        {
            vssHandler.DeleteSnapshotRequest(snapshotRequestId);

            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Snapshot " + snapshotRequestId + " deleted");
        }

        /// <summary>
        /// Throws when, within a single VM descriptor, the file locations on one shadowed volume
        /// have different LocationType values. Volumes are matched case-insensitively and locations
        /// without a volume are ignored. Types are compared per descriptor, so two VMs that use
        /// different types on the same volume pass.
        /// </summary>
        private void CheckAllFilesInVolumesAreOfSameFileType(List<string> volumes, SnapshotResult snapshotResult)
        {
            MethodBase currentMethod = MethodBase.GetCurrentMethod();

            foreach (string volume in volumes)
            {
                foreach (VmVssDescriptor detail in snapshotResult.SnapshotDetails.VssVmDescriptors)
                {
                    IEnumerable<FileLocationDetails> volumeFileLocations =
                        detail.FileLocationDetails.Where(x => !string.IsNullOrEmpty(x.VssVolume) && x.VssVolume.Equals(volume, StringComparison.OrdinalIgnoreCase));

                    List<VssLocationType> volumeFileLocationTypes = volumeFileLocations.Select(x => x.LocationType).ToList();

                    // Each type is compared with the first, and an empty list passes. Example:
                    // Csv, Csv and Local on C: give a mismatch and the exception below.
                    if (volumeFileLocationTypes.Any() && volumeFileLocationTypes.Any(x => x != volumeFileLocationTypes.First()))
                    {
                        logProvider.Trace(this, currentMethod, "Detected a volume with different file types. This is not supported. Volume is " + volume);

                        foreach (FileLocationDetails dtl in volumeFileLocations)
                        {
                            logProvider.Trace(this, currentMethod, $"AddedExclusivelyByVss: {dtl.AddedExclusivelyByVss}");
                            logProvider.Trace(this, currentMethod, $"AutoRecoveryFile: {dtl.AutoRecoveryFile}");
                            logProvider.Trace(this, currentMethod, "LocationRoot: " + dtl.LocationRoot);
                            logProvider.Trace(this, currentMethod, $"LocationType: {dtl.LocationType}");
                            logProvider.Trace(this, currentMethod, "OriginalFilePath: " + dtl.OriginalFilePath);
                            logProvider.Trace(this, currentMethod, "VssFilePath: " + dtl.VssFilePath);
                            logProvider.Trace(this, currentMethod, "VssRoot: " + dtl.VssRoot);
                            logProvider.Trace(this, currentMethod, $"VssSnapshot: {dtl.VssSnapshot}");
                            logProvider.Trace(this, currentMethod, $"VssSnapshotSet: {dtl.VssSnapshotSet}");
                            logProvider.Trace(this, currentMethod, $"VssTime: {dtl.VssTime}");
                            logProvider.Trace(this, currentMethod, "VssVolume: " + dtl.VssVolume);
                        }

                        // The volume is appended after the |^| separator, so the message names the
                        // volume that failed.
                        throw new Exception("ALTERR_VSSMANAGER_003|^|" + volume);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the per-VM check on each descriptor in turn; the first VM with mixed types throws
        /// and the remaining ones are not checked.
        /// </summary>
        private void CheckAllFilesInVmAreOfSameFileType(List<VmVssDescriptor> vmVssDescriptors)
        {
            foreach (var vmVssDescriptor in vmVssDescriptors)
            {
                CheckAllFilesInVmAreOfSameFileType(vmVssDescriptor);
            }
        }

        /// <summary>
        /// Like the per-volume check but across all volumes of one VM: every location that has a
        /// volume must share one LocationType.
        /// </summary>
        private void CheckAllFilesInVmAreOfSameFileType(VmVssDescriptor vmVssDescriptor)
        {
            MethodBase currentMethod = MethodBase.GetCurrentMethod();

            IEnumerable<FileLocationDetails> volumeFileLocations =
                vmVssDescriptor.FileLocationDetails.Where(x => !string.IsNullOrEmpty(x.VssVolume));

            List<VssLocationType> volumeFileLocationTypes = volumeFileLocations.Select(x => x.LocationType).ToList();

            if (volumeFileLocationTypes.Any() && volumeFileLocationTypes.Any(x => x != volumeFileLocationTypes.First()))
            {
                logProvider.Trace(this, currentMethod, "Detected a VM with different file types. This is not supported");

                foreach (FileLocationDetails dtl in volumeFileLocations)
                {
                    logProvider.Trace(this, currentMethod, $"AddedExclusivelyByVss: {dtl.AddedExclusivelyByVss}");
                    logProvider.Trace(this, currentMethod, $"AutoRecoveryFile: {dtl.AutoRecoveryFile}");
                    logProvider.Trace(this, currentMethod, "LocationRoot: " + dtl.LocationRoot);
                    logProvider.Trace(this, currentMethod, $"LocationType: {dtl.LocationType}");
                    logProvider.Trace(this, currentMethod, "OriginalFilePath: " + dtl.OriginalFilePath);
                    logProvider.Trace(this, currentMethod, "VssFilePath: " + dtl.VssFilePath);
                    logProvider.Trace(this, currentMethod, "VssRoot: " + dtl.VssRoot);
                    logProvider.Trace(this, currentMethod, $"VssSnapshot: {dtl.VssSnapshot}");
                    logProvider.Trace(this, currentMethod, $"VssSnapshotSet: {dtl.VssSnapshotSet}");
                    logProvider.Trace(this, currentMethod, $"VssTime: {dtl.VssTime}");
                    logProvider.Trace(this, currentMethod, "VssVolume: " + dtl.VssVolume);
                }

                throw new Exception("ALTERR_VSSMANAGER_004");
            }
        }

        /// <summary>
        /// Builds one VolumeDetail for each distinct, non-empty volume that has a snapshot ID in
        /// the details, pairing it with the current request ID and a CSV flag from the matching
        /// location. Volumes with no matching location, or only empty snapshot GUIDs, get no entry,
        /// and ProcessCbt's Single lookup then fails for them.
        /// </summary>
        private List<VolumeDetail> GetVolumeDetails(List<string> volumes, SnapshotResult snapshotResult, SnapshotQueueItem snapshotQueueItem)
        {
            List<VolumeDetail> volumeDetails = new List<VolumeDetail>();

            foreach (string volume in volumes)
            {
                // Duplicate detection uses an exact, case-sensitive Equals, while matching against
                // locations below ignores case.
                if (!string.IsNullOrEmpty(volume) && !volumeDetails.Any(x => x.VolumeIdentifier.Equals(volume)))
                {
                    string snapId = string.Empty;
                    bool isCsv = false;

                    foreach (VmVssDescriptor detail in snapshotResult.SnapshotDetails.VssVmDescriptors)
                    {
                        foreach (FileLocationDetails fileLocation in detail.FileLocationDetails)
                        {
                            if (!string.IsNullOrEmpty(fileLocation.VssVolume) && fileLocation.VssVolume.Equals(volume, StringComparison.OrdinalIgnoreCase)
                                && fileLocation.VssSnapshot != Guid.Empty)
                            {
                                snapId = fileLocation.VssSnapshot.ToString();

                                isCsv = fileLocation.LocationType == VssLocationType.Csv;

                                // break leaves only the inner loop. The outer loop keeps going, so
                                // a match in a later descriptor overwrites snapId and isCsv, and
                                // the last matching descriptor wins.
                                break;
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(snapId))
                    {
                        volumeDetails.Add(new VolumeDetail
                        {
                            SnapshotId = snapId,
                            SnapshotRequestId = snapshotResult.SnapshotRequestId,
                            VolumeIdentifier = volume,
                            IsCsv = isCsv
                        });
                    }
                }
            }

            return volumeDetails;
        }

        /// <summary>
        /// True as soon as any location on the volume, in any VM descriptor, is Smb3; ProcessCbt
        /// then skips the CBT bitmap for that volume.
        /// </summary>
        private bool IsVolumeSmb(string volume, SnapshotResult snapshotResults)
        {
            foreach (VmVssDescriptor detail in snapshotResults.SnapshotDetails.VssVmDescriptors)
            {
                foreach (FileLocationDetails fileLocation in detail.FileLocationDetails.Where(x => !string.IsNullOrEmpty(x.VssVolume) && x.VssVolume.Equals(volume, StringComparison.OrdinalIgnoreCase)))
                {
                    if (fileLocation.LocationType == VssLocationType.Smb3)
                    {
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), "CBT not available for volume " + volume + ". Full scan is required");
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Process CBT 
        /// </summary>
        /// <remarks>
        /// Create CBT bitmaps of NTFS volumes. otherwise, it results in a full scan
        /// </remarks>
        private void ProcessCbt(List<string> volumes, SnapshotResult snapshotResult, List<VolumeDetail> allVolumeDetails)
        {
            // For each shadowed volume, pairs the new snapshot with the newest earlier one from
            // the repository and hands both to the CBT provider. A failure for one volume is
            // logged and the loop continues, so a failed bitmap never fails the snapshot.
            MethodBase currentMethod = MethodBase.GetCurrentMethod();

            foreach (string volume in volumes)
            {
                VolumeDetail previousVolumeDetail = null;

                try
                {
                    // Single throws when the volume has no VolumeDetail or more than one, for
                    // instance a volume skipped by GetVolumeDetails. That lands in the catch, and
                    // since no previous detail has been found yet, SetCbtReady is skipped.
                    VolumeDetail currentVolumeDetail = allVolumeDetails.Single(x => x.VolumeIdentifier.Equals(volume, StringComparison.OrdinalIgnoreCase));

                    logProvider.Trace(this, currentMethod, "Adding Successful Current Snapshot ID: " + currentVolumeDetail.SnapshotId);

                    // Mark CBT for each successful volume:
                    // New snapshot
                    // Previous snapshot (via repository)
                    // CBT

                    // Get the most recent snapshot for this volume:

                    SnapshotRequest previousSnapshotRequest = GetPreviousSnapshotRequest(snapshotResult.ClusterId, currentVolumeDetail.IsCsv ? null : snapshotResult.HostId, volume, snapshotResult.SnapshotTimestamp);
                    // CSV volumes are looked up cluster-wide by passing a null host. Only the
                    // first VolumeDetail of the previous request is used, and a null request
                    // leaves both previous values null.
                    previousVolumeDetail = previousSnapshotRequest?.VolumeDetails.FirstOrDefault();

                    // Previous snapshot exists
                    if (previousVolumeDetail != null)
                    {
                        logProvider.Trace(this, currentMethod, "Previous Snapshot ID: " + previousVolumeDetail.SnapshotId);
                    }

                    // Check if volume is SMB share

                    if (IsVolumeSmb(volume, snapshotResult))
                    {
                        // continue still runs the finally block, so a previous snapshot found for
                        // an SMB volume is marked CBT ready even though no bitmap was made.
                        logProvider.Trace(this, currentMethod, "Skipping CBT for volume " + volume);
                        continue;
                    }

                    // With no previous request, null IDs and a null timestamp are passed, and the
                    // provider receives only the current snapshot.
                    logProvider.Trace(this, currentMethod, "Adding CBT Snapshot for Volume " + volume);

                    // If the previous snapshot does not exist, it will not produce a bitmap

                    cbtProvider.AddSnapshot(previousSnapshotRequest?.SnapshotRequestId, previousSnapshotRequest?.RequestTimestamp, snapshotResult.SnapshotRequestId, snapshotResult.SnapshotTimestamp, previousVolumeDetail?.SnapshotId, currentVolumeDetail.SnapshotId, volume, snapshotResult.ClusterId, logProvider);

                    logProvider.Trace(this, currentMethod, "CBT Snapshot for Volume " + volume + " done");
                }
                catch (Exception ex)
                {
                    logProvider.Trace(this, currentMethod, "Failed to create CBT changes bitmap. Continue execution and assume that a full scan will be done resulting in a full backup.", ex);
                }
                finally
                {
                    // Only after CBT is really done, it should be set as ready so that if something fails,
                    // then the next backup will keep using this as a previous snapshot which will result
                    // in CBT
                    if (previousVolumeDetail != null)
                    {
                        // This finally block runs after success, skip or failure alike, so any
                        // previous snapshot that was found is marked CBT ready in every case.
                        logProvider.Trace(this, currentMethod, "Setting CBT Ready for Volume " + volume + " - Previous Snapshot ID " + previousVolumeDetail.SnapshotId);

                        coordinatedVssHandler.SetCbtReady(previousVolumeDetail.SnapshotRequestId, previousVolumeDetail.SnapshotId);

                        logProvider.Trace(this, currentMethod, "CBT Ready for Volume " + volume + " - Previous Snapshot ID " + previousVolumeDetail.SnapshotId + " done");
                    }
                }
            }
        }

        #endregion

        #region Backup host grouping

        private void UpdateVmsCsvState(string groupId, string clusterId, string hostId)
        {
            // For each VM the queue lists under this group and host, determines whether its files
            // sit on a CSV and stores the flags through the queue. Every failure is logged and
            // swallowed, per VM inside the loop and as a whole below, so snapshot requests go
            // ahead even without CSV data.
            MethodBase currentMethod = MethodBase.GetCurrentMethod();

            try
            {
                // Without a group ID there is nothing to look up and the method does nothing.
                if (!string.IsNullOrEmpty(groupId))
                {
                    // Get VMs for group Id and hostId - these VMs will be shadowed

                    List<ClusterHostVmIdentifier> hostVms = snapshotQueueWcf.GetGroupHostVirtualMachines(groupId, hostId);

                    logProvider.Trace(this, currentMethod, "Retrieved VMs for Groupd ID: " + groupId + ", Host ID: " + hostId);

                    List<GroupedVmDetail> groupedVmDetails = new List<GroupedVmDetail>();

                    // Get Paths to check

                    using (var shell = configProvider.DbContext)
                    {
                        // One unit of work from the configuration database serves all VMs of the
                        // host; both it and the context wrapper are disposed when the loop ends.
                        using (var uow = shell.Object.CreateUnitOfWork(true))
                        {
                            foreach (var hostVm in hostVms)
                            {
                                try
                                {
                                    VirtualMachine vm = uow.VirtualMachines.GetByClusterVmIdentifier(new ClusterVmIdentifier { ClusterId = hostVm.ClusterId, VirtualMachineSystemId = hostVm.VirtualMachineSystemId }, false);

                                    // Call VSS to get information about whether a certain VM is on a CSV share or not - no grouping
                                    // If this has not been set, then vm is treated standalone to ensure that grouping for this VMs is off

                                    List<VmVssDescriptor> vmVssDescriptors = GetFileList(new List<VirtualMachineBase>() { vm });

                                    // GetFileList creates and releases a separate VSS provider for
                                    // each VM. Mixed location types make this VM throw here and
                                    // leave it out of the results.
                                    CheckAllFilesInVmAreOfSameFileType(vmVssDescriptors);

                                    // Get The first descriptor with volume & Check whether it is on CSV
                                    GroupedVmDetail groupedVmDetail = new GroupedVmDetail
                                    {
                                        ClusterHostVmIdentifier = new ClusterHostVmIdentifier
                                        {
                                            ClusterId = clusterId,
                                            HostId = hostId,
                                            VirtualMachineSystemId = hostVm.VirtualMachineSystemId
                                        },
                                        IsCsv =
                                            vmVssDescriptors.First()
                                                .FileLocationDetails.Any(x => x.LocationType == VssLocationType.Csv)
                                    };

                                    // IsCsv comes from the first descriptor only and is true if
                                    // any of its locations is Csv. An empty descriptor list makes
                                    // First throw, and the catch then skips this VM.
                                    groupedVmDetails.Add(groupedVmDetail);

                                    logProvider.Trace(this, currentMethod, string.Format("Set IsCsv for Cluster ID: {0}, VmSystemId: {1} to {2}", groupedVmDetail.ClusterHostVmIdentifier.ClusterId, groupedVmDetail.ClusterHostVmIdentifier.VirtualMachineSystemId, groupedVmDetail.IsCsv));
                                }
                                catch (Exception ex)
                                {
                                    logProvider.Trace(this, currentMethod, "Failed to check if Vm System ID: " + hostVm.VirtualMachineSystemId + " is on CSV", ex);
                                }
                            }
                        }
                    }

                    // The queue is updated only when at least one VM was checked successfully.
                    if (groupedVmDetails.Any())
                    {
                        snapshotQueueWcf.SetGroupHostVirtualMachinesCsvState(groupId, groupedVmDetails);

                        logProvider.Trace(this, currentMethod, "Virtual Machines CSV states for Group ID: " + groupId + " set");
                    }
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, currentMethod, "Failed to process whether VMs in Cluster ID: " + clusterId + ", Host ID: " + hostId + " for Group ID: " + groupId + " are on a CSV. Grouping will not be performed", ex);
            }
        }

        #endregion

        #region Helpers

        private bool IsVolumeLimitReached(List<string> volumes)
        {
            // True when any requested volume already holds volumeMaxLimit or more snapshots, with
            // names compared case-insensitively. Example: limit 10, counts C: 10 and D: 3,
            // requested d: and c: give true on C:. Volumes outside the request are ignored, and
            // any failure to list snapshots counts as the limit not being reached.
            MethodBase currentMethod = MethodBase.GetCurrentMethod();

            try
            {
                var snapshots = ListVolumeSnapshots();

                foreach (KeyValuePair<string, int> volumeSnapshot in snapshots)
                {
                    string volume = volumes.FirstOrDefault(x => x.Equals(volumeSnapshot.Key, StringComparison.OrdinalIgnoreCase));

                    if (volume != null && volumeSnapshot.Value >= volumeMaxLimit)
                    {
                        logProvider.Trace(this, currentMethod, "Max Limit for Volume: " + volume + " reached");

                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, currentMethod, "Failed to check of volumes limit have been reached. Assuming that it is not reached and operation should fail later", ex);

                return false;
            }
        }

        /// <summary>
        /// Win8NotClustered shares the 2012 timeout; every other host type throws, and VssWorker
        /// turns that into an Error status.
        /// </summary>
        private TimeSpan GetVssTotalWaitTime(HostOperatingSystemType hostOsType)
        {
            switch (hostOsType)
            {
                case HostOperatingSystemType.Win2008:
                    return vssOptions.MaximumTimeout2008;

                case HostOperatingSystemType.Win8NotClustered:
                case HostOperatingSystemType.Win2012:
                    return vssOptions.MaximumTimeout2012;

                default:
                    throw new NotSupportedException(string.Format("Unsupported operating system {0}", hostOsType));
            }
        }

        /// <summary>
        /// Creates the VSS log folder if needed and returns a log file path inside it that does not
        /// exist yet. The name is the timestamp extension without its first character, then the
        /// first eight characters of a new GUID, an underscore and the suffix. The suffixes used in
        /// this class are CNT, SID, PRE, DELETE and CREATE.
        /// </summary>
        private string GetVssLogPath(string suffix)
        {
            // Make sure that VSS Dll Log folder is created

            FolderOp.Create(Paths.Combine(profileFolderProvider.LogFolderParent, FileAndFolderNames.VssDllLogFolder));

            string vssLogPath;

            // Make sure file does not exist before proceeding

            do
            {
                // The GUID fragment makes clashes unlikely; when one happens, the loop draws a new
                // fragment and checks again until the path is free.
                vssLogPath = Paths.Combine(Paths.Combine(profileFolderProvider.LogFolderParent, FileAndFolderNames.VssDllLogFolder), pathTimestampProvider.GetDateTimeExtension(DateTime.Now).Substring(1) + Guid.NewGuid().ToString().Substring(0, 8) + "_" + suffix + ".log");
            }
            while (FileOp.Exists(vssLogPath));

            return vssLogPath;
        }

        #endregion
    }
}
