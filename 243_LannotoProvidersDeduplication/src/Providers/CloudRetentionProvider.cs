/*
 * Runs retention for one cloud storage realm. The constructor opens a maintenance session,
 * retrying while another installation or session holds the realm, then lists the realm's VMs and
 * starts the dedup service. PerformRetention then walks a fixed sequence of steps over those VMs.
 * It trims each VM's backup history and deletes mappings and configs of versions older than the
 * VM's cutoff. It downloads the compressed lifetime databases into a temp folder and uses them to
 * build and then narrow the blocks table of retentionDb. Only if blocks remain are the dedup
 * service, lifetimes and stored blocks updated, and VMs left without versions are deleted at the
 * end. The vms list and sessionId are shared by every step, and a timer renews the session until
 * UnlockEverything ends it.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Controllers.Common.Contracts;
using Lannoto.Providers.Deduplication.Utils;
using RenvaNor.Contracts.CloudStorage.Data;
using RenvaNor.Contracts.CloudStorage.Errors;
using RenvaNor.Contracts.CloudStorage.Interfaces;

#endregion

namespace Lannoto.Providers.Deduplication.Providers {
    /// <summary>
    /// Construction already locks the realm, so an instance holds a live cloud session from the
    /// moment it exists. UnlockEverything stops the keepalive timer and ends that session.
    /// </summary>
    public class CloudRetentionProvider : BaseRetentionProvider
    {
        #region Fields

        private readonly ICloudStorageProvider cloudStorageProvider;
        private readonly CloudAccountDetails accountDetails;
        private readonly CloudRealmSelector realmSelector;
        /// <summary>
        /// Filled by LockEverything from the realm's VM list. UpdateBackupHistoryDBs and
        /// DownloadAllLifetimes remove entries in place, so later steps see only the VMs that still
        /// have data.
        /// </summary>
        private List<CloudVirtualMachineIdentifier> vms;
        private readonly string tempBackupHistoryFolderPath;
        /// <summary>
        /// A single fixed path that each VM's backup history is downloaded to, updated in and
        /// uploaded from. It is overwritten for every VM in turn.
        /// </summary>
        private readonly string tempBackupHistoryFilePath;
        private const string tempBackupHistoryFileName = "BackupData.dat";
        /// <summary>
        /// Holds one compressed lifetime copy per VM, named by GetTempLifetimePath. These files are
        /// kept across steps, and each step that reads one decompresses it again into a scratch
        /// file.
        /// </summary>
        private readonly string tempLifetimeFolder;
        /// <summary>
        /// When true, PerformRetention skips the realm if the last successful retention finished
        /// less than one day ago.
        /// </summary>
        private readonly bool checkLastSuccessful;
        /// <summary>
        /// Called with true before the session start attempts and with false once a session is
        /// obtained. It may be null because every call uses a null-conditional invoke.
        /// </summary>
        private readonly Action<bool> progressUpdate;
        /// <summary>
        /// Set once a session id is stored and cleared when a renewal fails. Keepalive only renews
        /// while this is true.
        /// </summary>
        private bool sessionStarted;
        private Guid sessionId;
        /// <summary>
        /// Fires every 20000 ms on a thread pool thread to renew the session. It stays disabled
        /// until LockEverything has obtained a session.
        /// </summary>
        private readonly Timer sessionKeepaliveTimer;
        /// <summary>
        /// Set while a renewal runs, so a tick that arrives during a slow renewal returns at once
        /// instead of renewing twice.
        /// </summary>
        private bool keepAliveInProgress;
        /// <summary>
        /// Static and shared by all instances, so LockEverything locks on it while drawing the
        /// retry jitter.
        /// </summary>
        private static readonly Random random = new Random();

        #endregion Fields

        #region Constructor / Initialization

        /// <summary>
        /// Checks the cloud arguments, creates the two temp subfolders and locks the realm before
        /// returning. A finished instance therefore already owns a session, a populated VM list and
        /// a running keepalive timer.
        /// </summary>
        public CloudRetentionProvider(
            Dictionary<string, DateTime> cutoff,
            IDedupService dedupService,
            Job job,
            IEntityHistoryManagerFactory entityHistoryManagerFactory,
            CloudBackupLocation location,
            CloudAccountDetails accountDetails,
            CloudRealmSelector realmSelector,
            ICloudStorageProvider cloudStorageProvider,
            string tempFolder,
            bool checkLastSuccessful,
            IConfigurationProvider cfg,
            Action<bool> statusUpdateAction,
            ILogProvider logger)
            : base(
                cutoff,
                dedupService,
                job,
                entityHistoryManagerFactory,
                tempFolder,
                cfg,
                logger) {

            if (cloudStorageProvider == null)
                throw new ArgumentNullException(nameof(cloudStorageProvider));

            if (realmSelector == null)
                throw new ArgumentNullException(nameof(realmSelector));

            progressUpdate = statusUpdateAction;

            if (accountDetails == null)
                throw new ArgumentNullException(nameof(accountDetails));

            this.accountDetails = accountDetails;

            this.cloudStorageProvider = cloudStorageProvider;
            this.realmSelector = realmSelector;

            this.checkLastSuccessful = checkLastSuccessful;
            logger.Trace(this, MethodBase.GetCurrentMethod(), $"check last successful retention time: {checkLastSuccessful}");

            // System.Timers.Timer starts disabled, so nothing fires until LockEverything enables
            // it after a session exists.
            sessionKeepaliveTimer = new Timer(20000);
            sessionKeepaliveTimer.Elapsed += Keepalive;

            // Both work folders live under tempFolder. For example, tempFolder "tmp" gives
            // tmp/backupdata/BackupData.dat and tmp/lifetimes, with the platform's separator.
            tempBackupHistoryFolderPath = Path.Combine(tempFolder, "backupdata");
            tempBackupHistoryFilePath = Path.Combine(tempBackupHistoryFolderPath, tempBackupHistoryFileName);
            logger.Trace(this, MethodBase.GetCurrentMethod(), $"temp backup history path: {tempBackupHistoryFilePath}");
            tempLifetimeFolder = Path.Combine(tempFolder, "lifetimes");
            logger.Trace(this, MethodBase.GetCurrentMethod(), $"temp lifetime folder: {tempLifetimeFolder}");
            
            // Folder creation and locking share one handler. Any failure, including the session
            // timeout, calls Dispose on the partly built instance and is rethrown wrapped with
            // code ALTERR_RETENTIONV7_013.
            try {
                if (!FolderOp.Exists(tempBackupHistoryFolderPath)) {
                    FolderOp.Create(tempBackupHistoryFolderPath);
                }
                logger.Trace(this, MethodBase.GetCurrentMethod(), "created temp backup history folder");
                if (!FolderOp.Exists(tempLifetimeFolder)) {
                    FolderOp.Create(tempLifetimeFolder);
                }
                logger.Trace(this, MethodBase.GetCurrentMethod(), "created temp lifetime folder");
                logger.Trace(this, MethodBase.GetCurrentMethod(), "locking backup location");
                LockEverything();

                logger.Trace(this, MethodBase.GetCurrentMethod(), "CloudRetentionProvider fully initialized");
            }
            catch (Exception ex) {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "an error occurred while instantiating retention provider", ex);
                Dispose();
                throw new Exception("ALTERR_RETENTIONV7_013", ex);
            }
        }

        #endregion Constructor / Initialization

        #region Public Methods

        #region Implementation of IRetentionProvider

        /// <summary>
        /// Runs the retention steps in order for this realm and returns 0 on every successful path.
        /// archivedVmClusterIdentifiers lists the VMs deleted for having no versions left, and
        /// corruptionWarning is set by RemoveBlocks. Any failure calls Dispose and rethrows wrapped
        /// with code 013, so later calls hit the disposed check.
        /// </summary>
        public override long PerformRetention(RetentionType retentionType, out List<ClusterVmIdentifier> archivedVmClusterIdentifiers, out bool corruptionWarning) {
            corruptionWarning = false;
            
            if (disposed)
                throw new ObjectDisposedException(GetType().FullName);

            try {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Checking whether this realm has any of the VMs for which we have cutoff dates");
                // Counts the VMs that have a cutoff. For example, three VMs of which one has a
                // cutoff give 1, so retention runs. A count of 0 skips all work but still records
                // the retention time.
                var matched = vms.Count(x => FindCutoff(x.ClusterId, x.VirtualMachineSystemId).HasValue);
                if (matched > 0) {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), $"found {matched} cutoff dates. Performing retention");
                    if (checkLastSuccessful) {
                        logger.Trace(this, MethodBase.GetCurrentMethod(), "Checking last successful retention time");
                        // When the last run is under 24 hours old, this early return also skips
                        // SetLastRetentionTime, so the stored time is not moved forward.
                        if (CheckLastRetentionTime()) {
                            logger.Trace(this, MethodBase.GetCurrentMethod(), "skipping retention for this realm as retention last successfully ran less than 24 hours ago");
                            archivedVmClusterIdentifiers = new List<ClusterVmIdentifier>();
                            return 0;
                        }
                    }
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "Updating backup history DBs");
                    // Order matters here. History is trimmed and stale mappings are deleted before
                    // any lifetime is read. This step may also drop VMs that have neither backup
                    // data nor a lifetime, so later steps never look for them.
                    UpdateBackupHistoryDBs(retentionType);

                    logger.Trace(this, MethodBase.GetCurrentMethod(), "Deleting stale files");
                    DeleteStaleFiles();

                    logger.Trace(this, MethodBase.GetCurrentMethod(), "Downloading all lifetime DBs");
                    // Must run before GatherUnusedBlocks and FilterDedupedBlocks, which decompress
                    // the temp copies it writes. It also drops VMs that have no lifetime db.
                    DownloadAllLifetimes();

                    logger.Trace(this, MethodBase.GetCurrentMethod(), "Gathering list of unused blocks per lifetime db");
                    GatherUnusedBlocks();

                    logger.Trace(this, MethodBase.GetCurrentMethod(), "Eliminating unused blocks which are used in a different vm");
                    // The dedup service, the lifetimes and the stored blocks are touched only when
                    // at least one block is still free after filtering. When none remain, all
                    // three steps are skipped, but empty VMs are still archived.
                    if (FilterDedupedBlocks()) {
                        logger.Trace(this, MethodBase.GetCurrentMethod(), "Updating dedup service");
                        UpdateDedupService();
                        logger.Trace(this, MethodBase.GetCurrentMethod(), "Updating lifetime DBs");
                        UpdateLifetimeDBs();
                        logger.Trace(this, MethodBase.GetCurrentMethod(), "removing blocks from cloud storage");
                        RemoveBlocks(out corruptionWarning);
                    }

                    logger.Trace(this, MethodBase.GetCurrentMethod(), "deleting vms without any backup versions");
                    archivedVmClusterIdentifiers = ArchiveVMFolders();
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "cloud retention complete for this realm.");
                }
                else {
                    archivedVmClusterIdentifiers = new List<ClusterVmIdentifier>();
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "no vms need to be processed in this realm as no cutoff dates were found for any of its vms");
                }
                logger.Trace(this, MethodBase.GetCurrentMethod(), "setting successful retention timestamp");
                // Reached from both branches, so a realm whose VMs have no cutoff still gets a
                // fresh retention timestamp.
                cloudStorageProvider.SetLastRetentionTime(sessionId);
                return 0;
            }
            catch (Exception ex) {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "an error occurred while performing retention", ex);
                Dispose();
                throw new Exception("ALTERR_RETENTIONV7_013", ex);
            }
        }

        #endregion

        #endregion Public Methods

        #region Other / Utility Methods

        /// <summary>
        /// Timer handler. A failed renewal is not retried: it is logged, the session is marked not
        /// started and the timer is stopped. The error is not raised to the retention steps.
        /// </summary>
        private void Keepalive(object sender, ElapsedEventArgs e) {
            // Returns at once if the previous tick's renewal is still running.
            if (keepAliveInProgress) {
                return;
            }
            keepAliveInProgress = true;
            try {
                if (sessionStarted)
                    cloudStorageProvider.RenewCloudSession(sessionId);
            }
            catch (Exception err) {
                logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Azure Renew Session Failed", err);
                // Cloud errors carry extra metadata, which is logged in addition to the warning.
                if (err is CloudException ce) {
                    logger.LogExceptionMetaData(this, ce, MethodBase.GetCurrentMethod(), "Cloud exception meta data");
                }
                sessionStarted = false;
                sessionKeepaliveTimer.Enabled = false;
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Azure Session Timer stopped");
            }
            finally {
                // Cleared on success and on failure, so a later tick is not skipped forever.
                keepAliveInProgress = false;
            }
        }

        /// <summary>
        /// Builds a per-VM file name from the lowercased ids. For example, cluster "ClA" and VM
        /// "Vm1" give lifetimes/cla-vm1, so ids that differ only by case share one file.
        /// </summary>
        private string GetTempLifetimePath(CloudVirtualMachineIdentifier vm) {
            string result = Path.Combine(tempLifetimeFolder, $"{vm.ClusterId.ToLowerInvariant()}-{vm.VirtualMachineSystemId.ToLowerInvariant()}");
            logger.Trace(this, MethodBase.GetCurrentMethod(), $"calculated temp lifetime path for vm {vm.ClusterId.ToLowerInvariant()}|{vm.VirtualMachineSystemId.ToLowerInvariant()} as {result}");
            return result;
        }

        /// <summary>
        /// Downloads each VM's compressed lifetime db to its temp path and overwrites any earlier
        /// copy.
        /// </summary>
        private void DownloadAllLifetimes() {
            logger.Trace(this, MethodBase.GetCurrentMethod(), "downloading all lifetime databases in cloud location");
            // After RemoveAt the index steps back, so the VM that shifted into slot i is still
            // visited. vms.Count() is re-read on each pass, so the bound shrinks with the list.
            for (int i = 0; i < vms.Count(); i++) {
                CloudVirtualMachineIdentifier vm = vms[i];
                var tempLifetimePath = GetTempLifetimePath(vm);
                
                if (!cloudStorageProvider.ExistsLifetimeDb(sessionId, vm)) {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "VM does not have a lifetime db. Could be an incomplete first backup. removing from vm list");
                    vms.RemoveAt(i);
                    i--;
                    continue;
                }
                logger.Trace(this, MethodBase.GetCurrentMethod(), "creating file");
                // Because this is a using declaration, the file is closed at the end of each loop
                // pass, before the next VM is handled.
                using var file = new CompatibleFileStream(tempLifetimePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, logger: logger);
                logger.Trace(this, MethodBase.GetCurrentMethod(), "downloading lifetime file");
                cloudStorageProvider.DownloadLifetimeDb(sessionId, file, vm);
                logger.Trace(this, MethodBase.GetCurrentMethod(), "closing file");
            }
        }

        /// <summary>
        /// Tries to start a data deduplication maintenance session for up to one hour. It then
        /// enables the keepalive, loads the VM list and starts the dedup service with the returned
        /// realm id.
        /// </summary>
        private void LockEverything() {
            var startTime = DateTime.UtcNow;
            CloudStartSessionResponse sessionStartResponse = null;
            progressUpdate?.Invoke(true);
            var firstAttempt = true;
            try {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "starting cloud session");
                // The one-hour limit is checked after each attempt. With waits of at least 25
                // seconds, at most about 145 attempts fit before the loop gives up.
                do {
                    if (firstAttempt) {
                        firstAttempt = false;
                    }
                    else {
                        // Each retry waits 25 to 35 seconds. random.Next(10001) yields 0 to 10000
                        // ms, which is added to 25000 so that competing installations spread out
                        // their retries.
                        int sleepDisplacement;
                        lock (random) {
                            sleepDisplacement = random.Next(10000 + 1);
                        }
                        logger.Trace(this, MethodBase.GetCurrentMethod(), $"another installation is running an operation. Waiting for {25000 + sleepDisplacement}ms before retrying");
                        System.Threading.Thread.Sleep(25000 + sleepDisplacement);
                    }

                    // A successful start ends the loop with break. Only the two "already running"
                    // reasons are swallowed and retried; any other error leaves the loop through
                    // the outer catch.
                    try {
                        sessionStartResponse = cloudStorageProvider.StartCloudSession(accountDetails, CloudEnums.SessionType.DataDeduplicationMaintenance, realmSelector);
                        progressUpdate?.Invoke(false);
                        break;
                    }
                    catch (CloudOperationAlreadyRunningException opEx) when (opEx.Reason == CloudEnums.OperationAlreadyRunningReason.AnotherInstallationRunningOnTheSameCustomer
                                                                          || opEx.Reason == CloudEnums.OperationAlreadyRunningReason.AnotherSessionRunningOnTheSameRealm) {
                    }
                } while ((DateTime.UtcNow - startTime) < TimeSpan.FromHours(1));

                // A null response means every attempt within the hour met a running operation. The
                // TimeoutException is wrapped with code 002 below.
                if (sessionStartResponse == null) {
                    throw new TimeoutException();
                }
                
                // The timer is enabled before sessionStarted is set. Any tick in between does
                // nothing, because Keepalive checks that flag.
                sessionKeepaliveTimer.Enabled = true;
                sessionId = sessionStartResponse.SessionId;

                logger.Trace(this, MethodBase.GetCurrentMethod(), $"session id: {sessionId}");
                logger.Trace(this, MethodBase.GetCurrentMethod(), $"realm id:   {sessionStartResponse.RealmId}");

                sessionStarted = true;
                logger.Trace(this, MethodBase.GetCurrentMethod(), "getting vm list");
                // Copied into a List so that later steps can remove VMs by index.
                vms = cloudStorageProvider.ListVirtualMachines(sessionId).ToList();
                logger.Trace(this, MethodBase.GetCurrentMethod(), "vm list:");
                
                foreach (var vm in vms) {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "VM: " + vm.CustomerId + " - " + vm.ClusterId + " - " + vm.VirtualMachineSystemId);
                }
                
                // The dedup service is started for the realm the session was opened on.
                StartDedupService(sessionStartResponse.RealmId);
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Backup location is locked");
            } catch (Exception ex) {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while locking the realm", ex);
                // Wrapped with code 002 here. The constructor then wraps it again with code 013.
                throw new Exception("ALTERR_RETENTIONV7_002", ex);
            }
        }

        /// <summary>
        /// Returns true only when a stored time exists and lies less than one day before now. For
        /// example, a run 20 hours ago gives true, one 25 hours ago gives false, and no stored time
        /// gives false. The subtraction ignores DateTime.Kind, so it compares the stored value as
        /// if it were UTC.
        /// </summary>
        private bool CheckLastRetentionTime() {
            var lastRententionTime = cloudStorageProvider.GetLastRetentionTime(sessionId);
            if (!lastRententionTime.HasValue) {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "retention has never been run successfully for this realm");
                return false;
            }
            var currentDateTime = DateTime.UtcNow;
            logger.Trace(this, MethodBase.GetCurrentMethod(), $"current time is           {currentDateTime}");
            logger.Trace(this, MethodBase.GetCurrentMethod(), $"retention has last run on {lastRententionTime.Value}");
            return currentDateTime - lastRententionTime.Value < TimeSpan.FromDays(1);
        }

        /// <summary>
        /// Reads all the lifetime databases and compiles a list of all blocks which will become unused due to retention.
        /// </summary>
        private void GatherUnusedBlocks() {
            try {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Gathering blocks unused by each individual lifetime db");
                // Every lifetime is decompressed into this one scratch file, truncated by
                // FileMode.Create for each VM. The path and cutoff overload must therefore finish
                // with it before the next VM is processed.
                var tempLifetimePath = Path.Combine(tempFolder, "LifetimeDB");
                foreach (var vm in vms) {
                    var cutoff = FindCutoff(vm.ClusterId, vm.VirtualMachineSystemId);
                    // A VM without a cutoff adds no unused blocks here, but FilterDedupedBlocks
                    // still reads its lifetime.
                    if (!cutoff.HasValue) {
                        logger.Trace(this, MethodBase.GetCurrentMethod(), "no cutoff date found, skipping file");
                        continue;
                    }
                    var lifetimePath = GetTempLifetimePath(vm);
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "decompressing lifetime");
                    using (var stream = new CompatibleFileStream(tempLifetimePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, logger: logger)) {
                        ChannelExpress.Decompress(lifetimePath, stream, cfg.DegreeOfParallelism, cfg.CompressionAlgorithm.ToDedup(), null, null, logger);
                    }
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "checking lifetime for unused blocks");
                    // Given the decompressed scratch copy, not the compressed file at
                    // lifetimePath.
                    GatherUnusedBlocks(tempLifetimePath, cutoff.Value);
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "lifetime processed");
                }
            } catch (Exception ex) {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while compiling list of unused blocks", ex);
                throw new Exception("ALTERR_RETENTIONV7_004", ex);
            }
        }

        /// <summary>
        /// Removes from the list of unused blocks every block which is dedupable with a block which will not be freed after the retention job is complete. This avoids corruption.
        /// </summary>
        /// <returns>true if there's still something to free.</returns>
        private bool FilterDedupedBlocks() {
            try {
                // Unlike the gathering pass, this visits every VM, because a block still used by a
                // VM without a cutoff must also be kept.
                var tempLifetimePath = Path.Combine(tempFolder, "lifetimeDB");
                foreach (var vm in vms) {
                    var lifetimePath = GetTempLifetimePath(vm);
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "decompressing lifetime");
                    using (var stream = new CompatibleFileStream(tempLifetimePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, logger: logger)) {
                        ChannelExpress.Decompress(lifetimePath, stream, cfg.DegreeOfParallelism, cfg.CompressionAlgorithm.ToDedup(), null, null, logger);
                    }
                    // A missing cutoff becomes DateTime.MinValue, which no version predates, so
                    // every block of that lifetime counts as in use.
                    var cutoff = FindCutoff(vm.ClusterId, vm.VirtualMachineSystemId);
                    if (!cutoff.HasValue) {
                        logger.Trace(this, MethodBase.GetCurrentMethod(), "cutoff date not found, using DateTime.Min to consider all blocks in this lifetime as used");
                        cutoff = DateTime.MinValue;
                    }
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "removing used blocks from temporary retention db");
                    FilterDedupedBlocks(tempLifetimePath, cutoff.Value);
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "lifetime processed");
                }

                logger.Trace(this, MethodBase.GetCurrentMethod(), "checking number of blocks remaining in temp db");
                // The rows left in the blocks table of retentionDb are the blocks to free. For
                // example, 0 rows returns false, and PerformRetention then skips the dedup,
                // lifetime and block removal steps.
                using var cmd = new SQLiteCommand("select count(*) from `blocks`", retentionDb);
                // SQLite returns count(*) as a 64-bit integer, which the cast to long relies on.
                var result = (long)cmd.ExecuteScalar();
                logger.Trace(this, MethodBase.GetCurrentMethod(),
                    $"{result} blocks remaining. Blocks have {(result == 0 ? "not " : "")}been freed");
                return result != 0;
            } catch (Exception ex) {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while compiling list of unused blocks", ex);
                throw new Exception("ALTERR_RETENTIONV7_005", ex);
            }
        }

        /// <summary>
        /// Uses the backuphistory database as a seed to populate the EntityHistoryManager files and updates all backup histories to account for deleted backup versions.
        /// </summary>
        private void UpdateBackupHistoryDBs(RetentionType retentionType) {
            try {
                // An index loop, so a VM can be removed in place. The i-- keeps the VM that moves
                // into slot i from being skipped.
                for (var i = 0; i < vms.Count; i++) {
                    var vm = vms[i];
                    var cutoff = FindCutoff(vm.ClusterId, vm.VirtualMachineSystemId);
                    // A VM without a cutoff keeps its history unchanged and stays in the list.
                    if (!cutoff.HasValue) {
                        logger.Trace(this, MethodBase.GetCurrentMethod(), "cutoff could not be found, skipping file");
                        continue;
                    }
                    // A VM with a lifetime but no backup data stays for the block steps. A VM with
                    // neither is dropped, so later steps do not try to download it.
                    if (!cloudStorageProvider.ExistsBackupData(sessionId, vm)) {
                        logger.Trace(this, MethodBase.GetCurrentMethod(), "backupData file does not exist");
                        if (!cloudStorageProvider.ExistsLifetimeDb(sessionId, vm)) {
                            logger.Trace(this, MethodBase.GetCurrentMethod(), "lifetime does not exist either file does not exist, removing vm from retention provider");
                            vms.RemoveAt(i);
                            i--;
                        } else {
                            logger.Trace(this, MethodBase.GetCurrentMethod(), "backupdata does not exist, but lifetime still exists. Skipping backupData update");
                        }
                        continue;
                    }
                    
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "downloading backup data");
                    // download backup history file from cloud
                    using (var file = new CompatibleFileStream(tempBackupHistoryFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, logger: logger)) {
                        cloudStorageProvider.DownloadBackupData(sessionId, file, vm);
                    }
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "initializing entity history manager and downloading backup data");
                    // A new manager is obtained for each VM and prepared from the folder that
                    // holds the file just downloaded. The field is reassigned on each pass.
                    entityHistoryManager = entityHistoryManagerFactory.GetEntityHistoryManager(job, null);
                    entityHistoryManager.PrepareBackupData(tempBackupHistoryFolderPath, false, tempFolder);

                    var vmDetails = new StorageBillingVmDetails() {
                        ClusterId = vm.ClusterId,
                        VirtualMachineId = vm.VirtualMachineSystemId
                    };
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "updating backup data");
                    // Rewrites the local history in the temp file for this VM's cutoff and
                    // retention type before it is uploaded.
                    UpdateBackupHistoryDBs(entityHistoryManager, cutoff.Value, retentionType, ref vmDetails);
                    
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "uploading backup data");
                    // Reopened with FileMode.Open, so the file as changed by the update is
                    // uploaded.
                    using (var file = new CompatibleFileStream(tempBackupHistoryFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None, logger: logger)) {
                        cloudStorageProvider.UploadBackupDataDb(sessionId, file, true, vm);
                    }
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "backupdata updated");
                }

            } catch (Exception ex) {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while updating backup history", ex);
                throw new Exception("ALTERR_RETENTIONV7_006", ex);
            }
        }

        /// <summary>
        /// Deletes the mappings and configurations of all backup versions which are older than the retention cutoff date.
        /// </summary>
        private void DeleteStaleFiles() {
            try {
                foreach (var vm in vms) {
                    var cutoff = FindCutoff(vm.ClusterId, vm.VirtualMachineSystemId);
                    if (!cutoff.HasValue) {
                        logger.Trace(this, MethodBase.GetCurrentMethod(), "cutoff could not be found. Deleting nothing.");
                        continue;
                    }
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "getting backup versions");
                    // Only versions strictly older than the cutoff are deleted. For example, a
                    // cutoff at day 10 with versions at days 1, 9 and 10 deletes the first two.
                    // ToArray fetches the whole list before any deletion starts.
                    var versionsToDelete = cloudStorageProvider.GetVirtualMachineBackupVersions(sessionId, vm).Where(x => x < cutoff).ToArray();
                    foreach (var version in versionsToDelete) {
                        // Ticks are logged with the invariant culture, so the exact version value
                        // reads the same on any locale.
                        logger.Trace(this, MethodBase.GetCurrentMethod(), $"deleting version: {version} ({version.Ticks.ToString(CultureInfo.InvariantCulture)})");
                        cloudStorageProvider.DeleteMappingsAndConfigs(sessionId, version, vm);
                    }
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "vm processed");
                }
                logger.Trace(this, MethodBase.GetCurrentMethod(), "all stale files deleted");
            } catch (Exception ex) {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while removing stale files from the backup location", ex);
                throw new Exception("ALTERR_RETENTIONV7_007", ex);
            }
        }

        /// <summary>
        /// Reads all lifetime dbs and removes the references to blocks which will be freed after retention. It then compresses each changed lifetime and uploads it to the destination.
        /// </summary>
        private void UpdateLifetimeDBs() {
            try {
                // The same scratch file is reused for every VM and overwritten on each
                // decompression.
                var tempLifetimePath = Path.Combine(tempFolder, "lifetimeDB");
                foreach (var vm in vms) {
                    var cutoff = FindCutoff(vm.ClusterId, vm.VirtualMachineSystemId);
                    if (!cutoff.HasValue) {
                        logger.Trace(this, MethodBase.GetCurrentMethod(), "cutoff not found, skipping file");
                        continue;
                    }
                    var lifetimePath = GetTempLifetimePath(vm);
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "decompressing lifetime db");
                    using (var stream = new CompatibleFileStream(tempLifetimePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, logger: logger)) {
                        ChannelExpress.Decompress(lifetimePath, stream, cfg.DegreeOfParallelism, cfg.CompressionAlgorithm.ToDedup(), null, null, logger, true);
                    }
                    // Called on the decompressed copy, before the update changes it.
                    OpenLifetimeToUpgradeSchema(tempLifetimePath);
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "updating lifetime file");
                    var deleted = UpdateLifetimeDBs(tempLifetimePath, cutoff.Value);
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "db updated");
                    // A count of zero or less means nothing changed, so the cloud copy is left as
                    // it is and nothing is compressed or uploaded.
                    if (deleted <= 0) {
                        logger.Trace(this, MethodBase.GetCurrentMethod(), "no blocks deleted. Skipping lifetime DB upload");
                        continue;
                    }
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "compressing db");
                    // The compressed result overwrites the downloaded copy at lifetimePath, which
                    // is then reopened and uploaded, so the local file matches the uploaded one.
                    using (var stream = new CompatibleFileStream(lifetimePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, logger: logger)) {
                        ChannelExpress.Compress(tempLifetimePath, stream, cfg.DegreeOfParallelism, $"lifetime db {vm.ClusterId} - {vm.VirtualMachineSystemId}", cfg.CompressionAlgorithm.ToDedup(), null, null, logger, true);
                    }
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "uploading db");
                    using (var stream = new CompatibleFileStream(lifetimePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None, logger: logger)) {
                        cloudStorageProvider.UploadLifetimeDb(sessionId, stream, true, vm);
                    }
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "db updated");
                }
                logger.Trace(this, MethodBase.GetCurrentMethod(), "all lifetimes updated");
            } catch (Exception ex) {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while removing references to unused blocks from all backup folders", ex);
                throw new Exception("ALTERR_RETENTIONV7_009", ex);
            }
        }

        /// <summary>
        /// Deletes the blocks which are no longer used from cloud storage, in batches.
        /// </summary>
        /// <param name="corruptionWarning">Outputs whether a corruption was found</param>
        private void RemoveBlocks(out bool corruptionWarning) {
            corruptionWarning = false;
            try {
                // Streams every row left in the blocks table, turns each checksum pair into a
                // block id and deletes the ids in batches of 131072. For example, 300000 rows give
                // two full batches and a final batch of 37856.
                List<string> blocksToDelete = new List<string>();
                using (var queryCmd =
                    new SQLiteCommand("select `checksumA`, `checksumB` from blocks", retentionDb))
                using (var reader = queryCmd.ExecuteReader()) {
                    while (reader.Read()) {
                        var checksumA = reader.GetInt64(0);
                        var checksumB = reader.GetInt64(1);
                        // The two 64-bit columns are merged into the single checksum from which
                        // the storage block id is derived.
                        var blockChecksum = LannotoConverter.MergeChecksum(checksumA, checksumB);
                        var blockId = Stores.Contexts.AzureBackupContext.AzureBlockId(blockChecksum);
                        blocksToDelete.Add(blockId);
                        if (blocksToDelete.Count < 131072) {
                            continue;
                        }
                        cloudStorageProvider.DeleteBlocks(sessionId, blocksToDelete);
                        // Cleared after each batch, so no id is sent twice.
                        blocksToDelete.Clear();

                    }
                }
                // Sends the remainder of fewer than 131072 ids. It is skipped when the row count
                // was an exact multiple, including zero.
                if (blocksToDelete.Count > 0) {
                    cloudStorageProvider.DeleteBlocks(sessionId, blocksToDelete);
                }

            } catch (Exception ex) {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while marking unused blocks in backup folder as free space", ex);
                throw new Exception("ALTERR_RETENTIONV7_010", ex);
            }
        }

        /// <summary>
        /// Deletes every vm which has no backup versions left.
        /// </summary>
        /// <returns>list of deleted vms.</returns>
        private List<ClusterVmIdentifier> ArchiveVMFolders() {
            var deletedVms = new List<ClusterVmIdentifier>();
            try {
                foreach (var vm in vms) {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "checking vm " + vm.ClusterId + "|" + vm.VirtualMachineSystemId + " for backup versions");
                    // Runs after DeleteStaleFiles, so a VM whose every version predated its cutoff
                    // now has none and is deleted. VMs without a cutoff are checked too.
                    if (cloudStorageProvider.GetVirtualMachineBackupVersions(sessionId, vm).Any()) {
                        logger.Trace(this, MethodBase.GetCurrentMethod(), "vm still has backups, skipping");
                        continue;
                    }
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "vm has no backups left, deleting vm");
                    cloudStorageProvider.DeleteVm(sessionId, vm);
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "vm deleted");
                    // Only the two ids are returned; PerformRetention passes this list out through
                    // archivedVmClusterIdentifiers.
                    deletedVms.Add(new ClusterVmIdentifier() {ClusterId = vm.ClusterId, VirtualMachineSystemId = vm.VirtualMachineSystemId});
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "vm processed");
                }
            }
            catch (Exception ex) {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while archiving empty vm folder", ex);
                throw new Exception("ALTERR_RETENTIONV7_011", ex);
            }
            if (deletedVms.Count > 0) {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "deleted vms: ");
                foreach (ClusterVmIdentifier i in deletedVms) {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "VM: " + i.ClusterId + "|" + i.VirtualMachineSystemId);
                }
            }
            else {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "no vms have been deleted");
            }
            logger.Trace(this, MethodBase.GetCurrentMethod(), "vm deletion complete");
            return deletedVms;
        }


        /// <summary>
        /// Releases what LockEverything set up. Base cleanup runs first, then the keepalive timer
        /// is stopped and disposed, so no new renewal is scheduled, and only then is the cloud
        /// session ended.
        /// </summary>
        protected override void UnlockEverything(bool disposing)
        {
            base.UnlockEverything(disposing);
            logger.Trace(this, MethodBase.GetCurrentMethod(), "stopping keepalive timer");
            sessionKeepaliveTimer.Enabled = false;
            sessionKeepaliveTimer.Dispose();
            try {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "ending cloud session");
                cloudStorageProvider.EndCloudSession(sessionId);
            } catch (Exception ex) {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "failed to end cloud session", ex);
                // During disposal, a failure to end the session is only logged, so Dispose does
                // not throw. On other calls it is rethrown.
                if (!disposing)
                    throw;
            }
            logger.Trace(this, MethodBase.GetCurrentMethod(), "cloud retention provider disposal complete");
        }

        #endregion Other / Utility Methods
    }
}
