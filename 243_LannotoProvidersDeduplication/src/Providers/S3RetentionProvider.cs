/*
 * Runs deduplicated-backup retention for one realm of an S3-backed location, removing backup
 * versions older than per-VM cutoff dates and deleting blocks that are no longer needed. The
 * constructor locks the location first. It starts a consistent-service session, kept alive by a
 * 20-second timer, then lists the realm's VMs, takes a read lock on each and starts the dedup
 * service. PerformRetention then runs a fixed sequence: rewrite backup history, delete stale
 * version mappings, download every lifetime database, gather and filter unused blocks, update the
 * dedup service and lifetimes, delete blocks, and reset VMs left with no versions. The vms list,
 * the local temp files and lifetimeChecksums are state handed from one step to the next, so the
 * order of these calls matters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Deduplication.Services;
using Lannoto.Contracts.Deduplication.Stores.RecordBased;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.S3;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Providers.Controllers.Common.Contracts;

namespace Lannoto.Providers.Deduplication.Providers
{
    /// <summary>
    /// Relies on BaseRetentionProvider members such as FindCutoff, retentionDb and the path-based
    /// overloads of GatherUnusedBlocks, FilterDedupedBlocks and UpdateLifetimeDBs, and supplies the
    /// cloud locking, downloads and uploads around them.
    /// </summary>
    public class S3RetentionProvider : BaseRetentionProvider
    {
        /// <summary>
        /// A fixed name, so every VM's backup data is downloaded to and uploaded from the same
        /// single temp path, one VM at a time.
        /// </summary>
        private const string tempBackupHistoryFileName = "BackupData.dat";

        /// <summary>
        /// Cloud client through which VM listing, tracking checks, lock-and-fetch and lock-and-put
        /// of records, mapping deletion, block deletion and VM reset all go.
        /// </summary>
        private readonly S3Api s3Api;
        /// <summary>
        /// Holds the session that Keepalive pings and the per-VM locks that UnlockEverything
        /// releases.
        /// </summary>
        private readonly IConsistentService consistencyServer;
        private readonly RealmDetails realmDetails;

        /// <summary>
        /// Filled by LockEverything. UpdateBackupHistoryDBs and DownloadAllLifetimes remove entries
        /// from it, so steps after DownloadAllLifetimes only see VMs whose lifetime record is
        /// tracked.
        /// </summary>
        private IList<VirtualMachineIdentifier> vms;

        /// <summary>
        /// Names of the VM session locks from LockWithConsistentServer, kept so UnlockEverything
        /// can call ReleaseLock on each of them.
        /// </summary>
        private IList<string> locks;

        /// <summary>
        /// Holds the checksum returned when each lifetime record was fetched. UpdateLifetimeDBs
        /// passes it to LockAndPutFile and replaces it with the checksum that call returns.
        /// </summary>
        private IDictionary<Record, byte[]> lifetimeChecksums;

        /// <summary>
        /// PrepareBackupData is pointed at this folder, not at the file inside it.
        /// </summary>
        private readonly string tempBackupHistoryFolderPath;

        private readonly string tempBackupHistoryFilePath;
        /// <summary>
        /// Folder of local lifetime database copies, one file per VM, named by GetTempLifetimePath.
        /// </summary>
        private readonly string tempLifetimeFolder;

        /// <summary>
        /// Invoked by LockEverything through a null-conditional call, so a null callback is
        /// accepted.
        /// </summary>
        private readonly Action<bool> progressUpdate;
        /// <summary>
        /// Keepalive pings only while this is set, and clears it after a failed ping.
        /// </summary>
        private bool sessionStarted;
        private readonly Timer
            sessionKeepaliveTimer; //keepalive for consistent service to prevent session timeout 
        /// <summary>
        /// System.Timers.Timer raises Elapsed on thread-pool threads and keeps firing while an
        /// earlier ping is still running, so a tick that finds this set returns at once instead of
        /// overlapping.
        /// </summary>
        private bool keepAliveInProgress;

        /// <summary>
        /// Only the three dependencies checked below are required; the rest go to the base
        /// constructor or are stored unchecked. A successfully built instance already holds the
        /// session and the VM locks, and releasing them is left to UnlockEverything.
        /// </summary>
        public S3RetentionProvider(Dictionary<string
                                                  , DateTime
                                               > cutoff
                                   , IDedupService dedupService
                                   , Job job
                                   , IEntityHistoryManagerFactory entityHistoryManagerFactory
                                   , S3BackupLocation location
                                   , RealmDetails realmDetails
                                   , S3Api s3Api
                                   , IConsistentService consistentService
                                   , string tempFolder
                                   , IConfigurationProvider cfg
                                   , Action<bool> statusUpdateAction
                                   , ILogProvider logger)
            : base(cutoff
                 , dedupService
                 , job
                 , entityHistoryManagerFactory
                 , tempFolder
                 , cfg
                 , logger)
        {

            if (consistentService == null)
            {
                throw new ArgumentNullException(nameof(consistentService));
            }

            if (s3Api == null)
            {
                throw new ArgumentNullException(nameof(s3Api));
            }

            if (realmDetails == null)
            {
                throw new ArgumentNullException(nameof(realmDetails));
            }

            this.progressUpdate = statusUpdateAction;
            this.consistencyServer = consistentService;
            this.s3Api = s3Api;
            this.realmDetails = realmDetails;

            locks = new List<string>();

            // An interval of 20000 milliseconds gives one ping every 20 seconds; the timer stays
            // disabled until LockEverything enables it.
            sessionKeepaliveTimer = new Timer(20000);
            sessionKeepaliveTimer.Elapsed += this.Keepalive;

            //e.g. TEMPFolder\backupData
            this.tempBackupHistoryFolderPath =
                Paths.Combine(tempFolder
                            , "backupdata");

            //e.g. TEMPFolder\backupData\backupdata.dat
            this.tempBackupHistoryFilePath =
                Paths.Combine(tempBackupHistoryFolderPath
                            , tempBackupHistoryFileName);

            this.logger.Trace(this
                            , MethodBase.GetCurrentMethod()
                            , "Temp backup history path: " + tempBackupHistoryFilePath);

            //e.g. TEMPFolder\lifetimes\[(azureid|s3bucket)|cluster_guid]-[vm_guid].altdb
            this.tempLifetimeFolder =
                Path.Combine(tempFolder
                           , "lifetimes");

            this.logger.Trace(this
                            , MethodBase.GetCurrentMethod()
                            , "Temp lifetime folder: " + tempLifetimeFolder);

            // Folder creation and locking share one failure path: the partly built instance is
            // disposed and the exception is rethrown wrapped in ALTERR_RETENTIONV7_013.
            try
            {
                // Both folders are created only when missing, so existing local files in them are
                // left in place.
                if (!FolderOp.Exists(this.tempBackupHistoryFolderPath))
                {
                    FolderOp.Create(this.tempBackupHistoryFolderPath);
                }
                this.logger.Trace(this, MethodBase.GetCurrentMethod(),"created temp backup history folder");

                if (!FolderOp.Exists(this.tempLifetimeFolder))
                {
                    FolderOp.Create(this.tempLifetimeFolder);
                }
                this.logger.Trace(this, MethodBase.GetCurrentMethod(),"created temp lifetime folder");

                logger.Trace(this
                           , MethodBase.GetCurrentMethod()
                           , "locking backup location");
                // Locking is the last step of construction; if it throws, the catch below disposes
                // this instance.
                LockEverything();

                logger.Trace(this
                           , MethodBase.GetCurrentMethod()
                           , "S3RetentionProvider fully initialized");
            }
            catch (Exception ex)
            {
                logger.Trace(this
                           , MethodBase.GetCurrentMethod()
                           , "An error occurred while instantiating retention provider"
                           , ex);
                // A constructor that throws returns no instance the caller could dispose, so
                // teardown for whatever LockEverything managed to take has to start here.
                this.Dispose();
                throw new Exception("ALTERR_RETENTIONV7_013"
                                  , ex);
            }

            // Assigned only after locking succeeds; DownloadAllLifetimes fills it during
            // PerformRetention.
            this.lifetimeChecksums = new Dictionary<Record, byte[]>();
        }

        /// <summary>
        /// Timer handler that keeps the consistent-service session alive by calling GetNow. On the
        /// first failure it stops the timer and clears sessionStarted, so no further pings are made
        /// by this instance. The failure is only logged and not raised, since it happens on a timer
        /// thread.
        /// </summary>
        private void Keepalive(object sender, ElapsedEventArgs e)
        {
            if (keepAliveInProgress)
            {
                return;
                
            }
            
            // Set before the try so that the finally always clears it, even when GetNow throws.
            keepAliveInProgress = true;
            
            try
            {
                if (sessionStarted)
                {
                    consistencyServer.GetNow();
                }
            }
            catch(Exception ex)
            {
                logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Azure Renew Session Failed", ex);
                sessionStarted = false;
                sessionKeepaliveTimer.Enabled = false;
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Consistent Service Session Timer stopped");
            }
            finally
            {
                keepAliveInProgress = false;
            }
        }

        /// <summary>
        /// Builds the local lifetime path from the lower-cased cluster and VM ids. For example,
        /// ClusterId "C1" and VmId "Vm7" give "c1-vm7.altdb" inside tempLifetimeFolder. Ids that
        /// differ only in letter case map to the same file. The same VM always yields the same
        /// path, which is how DownloadAllLifetimes, GatherUnusedBlocks, FilterDedupedBlocks and
        /// UpdateLifetimeDBs find the same local copy.
        /// </summary>
        private string GetTempLifetimePath(VirtualMachineIdentifier vm)
        {
            var fileName = vm.ClusterId.ToLowerInvariant()
                         + "-"
                         + vm.VmId.ToLowerInvariant()
                         + ".altdb";
            var path = Paths.Combine(tempLifetimeFolder, fileName);

            logger.Trace(this
                       , MethodBase.GetCurrentMethod()
                       , "Calculated temp lifetime path for vm "
                       + vm.ClusterId.ToLowerInvariant()
                       + "|"
                       + vm.VmId.ToLowerInvariant()
                       + " as "
                       + path);

            return path;
        }
        
        /// <summary>
        /// Downloads the lifetime database of every VM in the list, not only the VMs with a cutoff,
        /// because FilterDedupedBlocks reads every VM's local copy. VMs whose lifetime record is
        /// not tracked are dropped from vms, so all later steps skip them. Each fetched checksum is
        /// stored for the upload in UpdateLifetimeDBs.
        /// </summary>
        private void DownloadAllLifetimes()
        {
            logger.Trace(this
                       , MethodBase.GetCurrentMethod()
                       , "Downloading all lifetime databases from the cloud location");

            foreach (var vm in vms.ToArray()) // iterate a copy of the list so that items in the list can be removed
            {
                var localCopy = GetTempLifetimePath(vm);
                // UpdateLifetimeDBs later builds an equal record to look up the checksum stored
                // below.
                var lifetimeRecord = new Record(Categories.LifetimeDb
                                              , new EntityPayload(vm));
                if (!s3Api.IsTracked(lifetimeRecord, cfg.DedupFileLockShortTimeout))
                {
                    logger.Trace(this
                               , MethodBase.GetCurrentMethod()
                               , "VM : " + vm.Summary + " does not have a lifetime. Could be an incomplete first backup. removing from vm list");
                    vms.Remove(vm);
                    continue;
                }

                // FileMode.Create replaces any local copy already in the folder, and the using
                // block closes the file before later steps reopen it by path.
                using (var localStream = new CompatibleFileStream(localCopy, FileMode.Create, FileAccess.ReadWrite,FileShare.None, FileOp.FileAttrib.Normal, logger))
                {
                    logger.Trace(this
                               , MethodBase.GetCurrentMethod()
                               , "Downloading lifetime database");
                    var checksum = s3Api.LockAndFetchFile(lifetimeRecord, localStream, cfg.DedupFileLockShortTimeout);
                    // Dictionary.Add throws if the record is already present, so each lifetime
                    // record can be added only once per instance.
                    this.lifetimeChecksums.Add(lifetimeRecord, checksum);
                }
            }
        }

        /// <summary>
        /// Takes a read lock on each VM through the consistent service, adding every lock name to
        /// locks before checking the result. Because the name is added first, a failed acquisition
        /// is also passed to ReleaseLock in UnlockEverything. The first failure throws S3Exception
        /// with ClientSideSessionLockFailed, and any VMs after it stay unlocked.
        /// </summary>
        private void LockWithConsistentServer()
        {
            foreach (var vm in vms)
            {
                var vmSessionLock = s3Api.PathProvider.GetVmSessionLock(vm);
                var vmLockResult = consistencyServer.AcquireLock(Lannoto.Store.Services.Contracts.LockMode.Read, vmSessionLock, cfg.DedupFileLockShortTimeout);
                locks.Add(vmSessionLock);

                if (vmLockResult.Success == false)
                {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "Session lock acquisition failed");

                    throw new S3Exception(S3Exception.Codes.ClientSideSessionLockFailed);
                }

                logger.Trace(this, MethodBase.GetCurrentMethod(),"Locked vm " + vm.Summary);
                logger.Trace(this, MethodBase.GetCurrentMethod(),"Vm Lock: " + vmSessionLock);
            }
        }

        /// <summary>
        /// Starts the session, lists the realm's VMs, read-locks each one and starts the dedup
        /// service for the realm, in that order; the VM list must exist before
        /// LockWithConsistentServer iterates it. Any failure is wrapped in ALTERR_RETENTIONV7_002,
        /// which the constructor wraps again in ALTERR_RETENTIONV7_013.
        /// </summary>
        private void LockEverything()
        {
            this.progressUpdate?.Invoke(true);
            try
            {
                logger.Trace(this
                           , MethodBase.GetCurrentMethod()
                           , "Starting cloud session");
                // The keepalive starts before any lock is taken, so the session is pinged while
                // the locks are acquired one by one.
                sessionKeepaliveTimer.Enabled = true;
                sessionStarted = true;

                logger.Trace(this, MethodBase.GetCurrentMethod()
                           , "Getting vm list");
                // ToList makes a new mutable list that later steps can remove entries from.
                vms = s3Api.GetVirtualMachinesInRealm().ToList();

                LockWithConsistentServer();

                StartDedupService(realmDetails.RealmId);
                logger.Trace(this, MethodBase.GetCurrentMethod()
                           , "Backup location is locked");
            }
            catch (Exception ex)
            {
                logger.Trace(this
                           , MethodBase.GetCurrentMethod()
                           , "An error occurred while locking the realm"
                           , ex);
                throw new Exception("ALTERR_RETENTIONV7_002"
                                  , ex);
            }
        }

        /// <summary>
        /// Runs the whole retention pass for the locked realm. Every pass that completes returns 0,
        /// and corruptionWarning is always false. When no VM in the realm has a cutoff, nothing is
        /// changed and the archived list is empty. Any failure disposes the provider and is
        /// rethrown wrapped in ALTERR_RETENTIONV7_013; most steps first wrap their own errors in a
        /// step-specific code.
        /// </summary>
        public override long PerformRetention(RetentionType retentionType
                                            , out List<ClusterVmIdentifier> archivedVmClusterIdentifiers
                                            , out bool corruptionWarning)
        {
            corruptionWarning = false;

            // Checked before anything else, so a call after disposal fails at once.
            if (this.disposed)
            {
                throw new ObjectDisposedException(this.GetType().FullName);
            }

            try
            {
                logger.Trace(this
                           , MethodBase.GetCurrentMethod()
                           , "Checking whether this realm has any of the VMs for which we have cutoff dates");
                // Counts the VMs that have a cutoff. For example, three VMs with a cutoff for one
                // of them give 1, which is enough to run the full pass; the VMs without a cutoff
                // still take part in block filtering.
                var cutcount = this.vms.Count(x => this.FindCutoff(x.ClusterId
                                                                 , x.VmId) != null);
                if (cutcount != 0)
                {
                    logger.Trace(this
                               , MethodBase.GetCurrentMethod()
                               , $"Found {cutcount} cutoff dates. Performing retention");

                    logger.Trace(this
                               , MethodBase.GetCurrentMethod()
                               , "Updating backup history DBs");
                    // Runs first. It may drop VMs that have neither backup data nor a lifetime,
                    // and it rewrites backup history before any version mappings are deleted.
                    this.UpdateBackupHistoryDBs(retentionType);

                    logger.Trace(this
                               , MethodBase.GetCurrentMethod()
                               , "Deleting stale files");
                    // Must come before ArchiveVMFolders, which decides whether to reset a VM by
                    // whether any mapping files remain after these deletions.
                    this.DeleteStaleFiles();

                    logger.Trace(this
                               , MethodBase.GetCurrentMethod()
                               , "Downloading all lifetime DBs");
                    // The local lifetime copies and checksums fetched here are read by the
                    // lifetime steps that follow.
                    this.DownloadAllLifetimes();

                    logger.Trace(this
                               , MethodBase.GetCurrentMethod()
                               , "Gathering list of unused blocks per Lifetime db");
                    this.GatherUnusedBlocks();

                    logger.Trace(this
                               , MethodBase.GetCurrentMethod()
                               , "Eliminating unused blocks which are used in a different VM");
                    // A false result means the retention database has no blocks left after
                    // filtering, so the dedup service, lifetime databases and block storage are
                    // left untouched.
                    if (this.FilterDedupedBlocks())
                    {
                        logger.Trace(this
                                   , MethodBase.GetCurrentMethod()
                                   , "Updating dedup service");
                        this.UpdateDedupService();

                        logger.Trace(this
                                   , MethodBase.GetCurrentMethod()
                                   , "Updating Lifetime DBs");
                        this.UpdateLifetimeDBs();

                        logger.Trace(this
                                   , MethodBase.GetCurrentMethod()
                                   , "Removing blocks from cloud storage");
                        // Block deletion comes last of the three, after the dedup service and the
                        // lifetime databases have been updated.
                        this.RemoveBlocks();
                    }

                    logger.Trace(this
                               , MethodBase.GetCurrentMethod()
                               , "Deleting vms without any backup versions");
                    // Runs whether or not any blocks were freed, since deleting versions alone can
                    // leave a VM with no mappings.
                    archivedVmClusterIdentifiers = this.ArchiveVMFolders();

                    logger.Trace(this
                               , MethodBase.GetCurrentMethod()
                               , "S3 retention complete for this realm.");
                }
                else
                {
                    archivedVmClusterIdentifiers = new List<ClusterVmIdentifier>();
                    logger.Trace(this
                               , MethodBase.GetCurrentMethod()
                               , "No VMs need to be processed in this realm as no cutoff dates were found for any of its vms");
                }

                // The value is not a count of removed blocks; every completed pass returns 0.
                return 0;
            }
            catch (Exception ex)
            {
                logger.Trace(this
                           , MethodBase.GetCurrentMethod()
                           , "An error occurred while performing retention"
                           , ex);
                // Disposal happens here, before the wrapped error reaches the caller.
                this.Dispose();
                throw new Exception("ALTERR_RETENTIONV7_013"
                                  , ex);
            }
        }

        /// <summary>
        /// Calls the base overload on the local lifetime copy of each VM that has a cutoff and
        /// skips the rest. Errors are wrapped in ALTERR_RETENTIONV7_004.
        /// </summary>
        private void GatherUnusedBlocks()
        {
            try
            {
                logger.Trace(this
                           , MethodBase.GetCurrentMethod()
                           , "Gathering blocks unused by each individual lifetime db");
                foreach (var vm in vms)
                {
                    var cutoff = FindCutoff(vm.ClusterId
                                          , vm.VmId);
                    if (!cutoff.HasValue)
                    {
                        logger.Trace(this
                                   , MethodBase.GetCurrentMethod()
                                   , "No cutoff date found, skipping file");
                        continue;
                    }

                    // Relies on DownloadAllLifetimes having written this file under the same name
                    // from GetTempLifetimePath.
                    var localCopy = this.GetTempLifetimePath(vm);

                    logger.Trace(this
                               , MethodBase.GetCurrentMethod()
                               , "Decompressing lifetime");


                    logger.Trace(this
                               , MethodBase.GetCurrentMethod()
                               , "Checking lifetime for unused blocks");
                    this.GatherUnusedBlocks(localCopy
                                          , cutoff.Value);


                    logger.Trace(this
                               , MethodBase.GetCurrentMethod()
                               , "Lifetime processed");
                }
            }
            catch (Exception e)
            {
                this.logger.Trace(this
                                , MethodBase.GetCurrentMethod()
                                , "An error occurred while compiling the list of unused blocks"
                                , e);
                throw new Exception("ALTERR_RETENTIONV7_004"
                                  , e);
            }
        }

        /// <summary>
        /// Runs the base filter on every VM's lifetime copy, then reports whether the blocks table
        /// of retentionDb still has rows. VMs without a cutoff are included with DateTime.MinValue,
        /// the earliest DateTime value, which the trace describes as treating all of their blocks
        /// as used. For example, a count of 0 returns false and PerformRetention skips updating and
        /// deleting, while a count of 12 returns true. Errors are wrapped in
        /// ALTERR_RETENTIONV7_005.
        /// </summary>
        private bool FilterDedupedBlocks()
        {
            try
            {
                foreach (var vm in vms)
                {
                    var localCopy = this.GetTempLifetimePath(vm);

                    var cutoff = this.FindCutoff(vm.ClusterId
                                               , vm.VmId);
                    if (!cutoff.HasValue)
                    {
                        this.logger.Trace(this
                                        , MethodBase.GetCurrentMethod()
                                        , "Cutoff date not found, using DateTime.Min to consider all blocks in this lifetime as used");
                        cutoff = DateTime.MinValue;
                    }

                    logger.Trace(this
                               , MethodBase.GetCurrentMethod()
                               , "Removing used blocks from temporary retention db");
                    this.FilterDedupedBlocks(localCopy
                                           , cutoff.Value);

                    logger.Trace(this
                               , MethodBase.GetCurrentMethod()
                               , "Lifetime processed");
                }

                logger.Trace(this
                           , MethodBase.GetCurrentMethod()
                           , "Checking number of blocks remaining in Temp db");
                // SQLite returns count(*) as a 64-bit integer, which is why the scalar is cast to
                // long.
                using (var cmd = new System.Data.SQLite.SQLiteCommand("select count(*) from `blocks`"
                                                                    , this.retentionDb))
                {
                    var remainingBlocks = (long)cmd.ExecuteScalar();
                    // The message includes "not " when no blocks remain.
                    logger.Trace(this
                               , MethodBase.GetCurrentMethod()
                               , $"{remainingBlocks} blocks remaining. Blocks have {(remainingBlocks == 0 ? "not " : "")}been freed");
                    return remainingBlocks != 0;
                }
            }
            catch (Exception e)
            {
                this.logger.Trace(this
                                , MethodBase.GetCurrentMethod()
                                , "An error occurred while compiling list of unused blocks"
                                , e);
                throw new Exception("ALTERR_RETENTIONV7_005"
                                  , e);
            }
        }

        /// <summary>
        /// For each VM with a cutoff, downloads its backup data file, prepares an entity history
        /// manager on it, lets the base overload apply the cutoff, then uploads the file back under
        /// the same record. The download and upload reuse one temp file, so VMs are handled
        /// strictly one after another. A VM with no backup data is skipped, and is also removed
        /// from vms when its lifetime is missing too. Errors are wrapped in ALTERR_RETENTIONV7_006.
        /// </summary>
        private void UpdateBackupHistoryDBs(RetentionType retentionType)
        {
            try
            {
                // Iterates a copy because vms.Remove below changes the list.
                foreach (var vm in vms.ToArray())
                {
                    var cutoff = FindCutoff(vm.ClusterId
                                          , vm.VmId);
                    if (!cutoff.HasValue)
                    {
                        logger.Trace(this
                                   , MethodBase.GetCurrentMethod()
                                   , "Cutoff could not be found, skipping file");
                        continue;
                    }

                    var payload = new EntityPayload(vm);
                    var backupHistoryRecord = new Record(Categories.BackupData      // location for S3 compliant APIs
                                                       , payload);
                    var lifetimeRecord = new Record(Categories.LifetimeDb
                                                  , payload);
                    if (!s3Api.IsTracked(backupHistoryRecord, cfg.DedupFileLockShortTimeout))
                    {
                        logger.Trace(this
                                   , MethodBase.GetCurrentMethod()
                                   , "BackupData file does not exist");
                        // A VM with a lifetime but no backup data stays in the list, so the
                        // lifetime steps still process it.
                        if (!s3Api.IsTracked(lifetimeRecord, cfg.DedupFileLockShortTimeout))
                        {
                            logger.Trace(this
                                       , MethodBase.GetCurrentMethod()
                                       , "lifetime does not exist either file does not exist, removing VM from retention provider");
                            vms.Remove(vm);
                        }
                        else
                        {
                            logger.Trace(this
                                       , MethodBase.GetCurrentMethod()
                                       , "Backupdata does not exist, but lifetime still exists. Skipping backupData update");
                        }

                        continue;
                    }

                    logger.Trace(this
                               , MethodBase.GetCurrentMethod()
                               , "Downloading backup data");
                    byte[] backupDataChecksum;
                    // FileMode.Create truncates the shared temp file, so the previous VM's data
                    // does not remain in it.
                    using (var backupDataStream = new CompatibleFileStream(tempBackupHistoryFilePath, FileMode.Create, FileAccess.ReadWrite
                                                                         , FileShare.None, FileOp.FileAttrib.Normal, this.logger))
                    {
                        // The checksum returned here is passed back to LockAndPutFile below for
                        // the same record.
                        backupDataChecksum = this.s3Api.LockAndFetchFile(backupHistoryRecord, backupDataStream, cfg.DedupFileLockShortTimeout);
                        backupDataStream.Close();
                    }

                    logger.Trace(this
                               , MethodBase.GetCurrentMethod()
                               , "initializing entity history manager and downloading backup data");
                    // A new manager is created for each VM; casting the null Job makes the call
                    // bind to the overload that takes a Job.
                    this.entityHistoryManager = this.entityHistoryManagerFactory.GetEntityHistoryManager((Lannoto.Contracts.Data.Jobs.Job)null
                                                                                                       , null);
                    // Pointed at the folder that holds the just-downloaded file, with
                    // this.tempFolder also passed.
                    this.entityHistoryManager.PrepareBackupData(tempBackupHistoryFolderPath
                                                              , false
                                                              , this.tempFolder);

                    var vmIdentifier = new StorageBillingVmDetails
                                       {
                                           ClusterId = vm.ClusterId
                                       , VirtualMachineId = vm.VmId
                                       };

                    logger.Trace(this
                               , MethodBase.GetCurrentMethod()
                               , "Updating backup data");
                    // vmIdentifier is passed by ref, so the base overload can replace or change
                    // it.
                    UpdateBackupHistoryDBs(this.entityHistoryManager
                                         , cutoff.Value
                                         , retentionType
                                         , ref vmIdentifier);

                    logger.Trace(this
                               , MethodBase.GetCurrentMethod()
                               , "Uploading backup data");
                    // FileMode.Open needs the file written above; the upload sends its contents as
                    // the base overload left them.
                    using (var backupDataStream = new CompatibleFileStream(tempBackupHistoryFilePath, FileMode.Open, FileAccess.ReadWrite,FileShare.None, this.logger))
                    {
                        this.s3Api.LockAndPutFile(backupHistoryRecord, backupDataStream, cfg.DedupFileLockShortTimeout, backupDataChecksum);
                    }

                    logger.Trace(this
                               , MethodBase.GetCurrentMethod()
                               , "Backupdata updated");
                }
            }
            catch (Exception e)
            {
                this.logger.Trace(this
                                , MethodBase.GetCurrentMethod()
                                , "An error occurred while updating backup history"
                                , e);
                throw new Exception("ALTERR_RETENTIONV7_006"
                                  , e);
            }
        }

        /// <summary>
        /// For each VM with a cutoff, lists its mapping files and deletes the mappings and configs
        /// of every version whose timestamp is strictly before the cutoff. For example, versions at
        /// T1 &lt; T2 &lt; T3 with cutoff T3 delete T1 and T2 and keep T3, since an equal timestamp
        /// is not removed. Errors are wrapped in ALTERR_RETENTIONV7_007.
        /// </summary>
        private void DeleteStaleFiles()
        {
            try
            {
                foreach (var vm in vms)
                {
                    var cutoff = FindCutoff(vm.ClusterId
                                          , vm.VmId);
                    if (!cutoff.HasValue)
                    {
                        this.logger.Trace(this
                                        , MethodBase.GetCurrentMethod()
                                        , "cutoff could not be found. Deleting nothing.");
                        continue;
                    }

                    this.logger.Trace(this
                                    , MethodBase.GetCurrentMethod()
                                    , "Getting backup versions");
                    // Casting through object lets the conversion compile whatever the static type
                    // of Payload is. A payload of another runtime type throws
                    // InvalidCastException, which the catch wraps.
                    foreach (var timestamp in this.s3Api.GetVmMappingFiles(vm)
                                                      .Select(x => ((EntityTimestampPayload)(object)x.Payload).Timestamp)
                                                      .Where(timestamp => timestamp < cutoff.Value)
                                                      .ToArray()) // Deligently enumerate this list as we need to delete 
                    {
                        // Ticks are formatted with the invariant culture, so the logged number
                        // does not depend on the thread's culture.
                        this.logger.Trace(this
                                        , MethodBase.GetCurrentMethod()
                                        , $"Deleting version: {timestamp} - ({timestamp.Ticks.ToString(CultureInfo.InvariantCulture)})");
                        this.s3Api.DeleteMappingsAndConfigs(vm, timestamp);
                    }

                    this.logger.Trace(this
                                    , MethodBase.GetCurrentMethod()
                                    , "VM processed");
                }

                this.logger.Trace(this
                                , MethodBase.GetCurrentMethod()
                                , "All stale files have been deleted");
            }
            catch (Exception e)
            {
                this.logger.Trace(this
                                , MethodBase.GetCurrentMethod()
                                , "An error occurred while removing stale files from the backup location"
                                , e);
                throw new Exception("ALTERR_RETENTIONV7_007"
                                  , e);
            }
        }

        /// <summary>
        /// For each VM with a cutoff, opens its local lifetime copy for a schema upgrade, lets the
        /// base overload update it for the cutoff, and uploads it only when at least one row was
        /// deleted. The upload passes the checksum stored for that record and saves the one it
        /// returns, keeping lifetimeChecksums current. Errors are wrapped in
        /// ALTERR_RETENTIONV7_009.
        /// </summary>
        private void UpdateLifetimeDBs()
        {
            try
            {
                foreach (var vm in vms)
                {
                    var cutoff = this.FindCutoff(vm.ClusterId
                                               , vm.VmId);
                    if (!cutoff.HasValue)
                    {
                        this.logger.Trace(this
                                        , MethodBase.GetCurrentMethod()
                                        , "cutoff not found, skipping file");
                        continue;
                    }

                    var localCopy = this.GetTempLifetimePath(vm);
                    this.OpenLifetimeToUpgradeSchema(localCopy);

                    this.logger.Trace(this
                                    , MethodBase.GetCurrentMethod()
                                    , "Deleting blocks from lifetime database");
                    var deleteCount = this.UpdateLifetimeDBs(localCopy
                                                           , cutoff.Value);
                    this.logger.Trace(this
                                    , MethodBase.GetCurrentMethod()
                                    , "Database updated");
                    // A count of zero or less means the local copy has no changes to send, so the
                    // cloud copy stays as it is.
                    if (deleteCount <= 0)
                    {
                        this.logger.Trace(this
                                        , MethodBase.GetCurrentMethod()
                                        , "no blocks deleted. Skipping lifetime DB upload");
                        continue;
                    }

                    var lifetimeRecord = new Record(Categories.LifetimeDb
                                                  , new EntityPayload(vm));
                    // A freshly built Record finds the entry stored by DownloadAllLifetimes only
                    // through Record equality; the indexer throws KeyNotFoundException when no
                    // entry matches.
                    var checksum = this.lifetimeChecksums[lifetimeRecord];
                    using (var stream = new CompatibleFileStream(localCopy, FileMode.Open, FileAccess.Read, FileShare.None,
                                                                 FileOp.FileAttrib.Normal, this.logger))
                    {
                        this.lifetimeChecksums[lifetimeRecord] = s3Api.LockAndPutFile(lifetimeRecord, stream, cfg.DedupFileLockShortTimeout, checksum);
                    }
                }

                this.logger.Trace(this
                                , MethodBase.GetCurrentMethod()
                                , "all lifetimes updated");
            }
            catch (Exception e)
            {
                this.logger.Trace(this
                                , MethodBase.GetCurrentMethod()
                                , "An error occurred while removing references to unused blocks from all backup folders"
                                , e);
                throw new Exception("ALTERR_RETENTIONV7_009"
                                  , e);
            }
        }

        /// <summary>
        /// Lazily reads every row left in the blocks table of retentionDb and yields each as a
        /// single checksum merged from its two 64-bit columns. The query starts only when
        /// enumeration begins, and the command and reader stay open until the caller finishes or
        /// abandons the enumeration.
        /// </summary>
        private IEnumerable<byte[]> GetBlocksToRemove()
        {
            using (var offsetCmd = new System.Data.SQLite.SQLiteCommand("select `checksumA`, `checksumB` from blocks"
                                                                      , retentionDb))
            using (var checksumCmd = offsetCmd.ExecuteReader())
            {
                while (checksumCmd.Read())
                {
                    yield return LannotoConverter.MergeChecksum(checksumCmd.GetInt64(0), checksumCmd.GetInt64(1));
                }
            }
        }
        
        /// <summary>
        /// Passes the lazy block sequence to DeleteBlocks, so the retention database is read while
        /// DeleteBlocks enumerates it, inside this try. Errors are wrapped in
        /// ALTERR_RETENTIONV7_010.
        /// </summary>
        private void RemoveBlocks()
        {
            try
            {
                var tosetOfBlocksToRemove = GetBlocksToRemove();
                s3Api.DeleteBlocks(tosetOfBlocksToRemove);
            }
            catch (Exception e)
            {
                this.logger.Trace(this
                                , MethodBase.GetCurrentMethod()
                                , "An error occurred while marking unused blocks in backup folder as free space"
                                , e);
                throw new Exception("ALTERR_RETENTIONV7_010"
                                  , e);
            }
        }

        /// <summary>
        /// Checks every VM in the list, with or without a cutoff, and resets through s3Api each VM
        /// that has no mapping files left. Returns the cluster and VM ids of the reset VMs in the
        /// order vms lists them, which PerformRetention hands back through its out parameter.
        /// Errors in the loop are wrapped in ALTERR_RETENTIONV7_011; the logging after the loop
        /// runs only on success.
        /// </summary>
        private List<ClusterVmIdentifier> ArchiveVMFolders()
        {
            var deletedVmsSortedByCluster = new List<ClusterVmIdentifier>();
            try
            {
                foreach (var vm in vms)
                {
                    // #1 here since backup data is already updated so we can query it to check which VMs has no backup version left
                    this.logger.Trace(this
                                    , MethodBase.GetCurrentMethod()
                                    , "Checking VM: " + vm.Summary
                                    + " for backup versions");
                    // After DeleteStaleFiles, a VM whose versions were all older than its cutoff
                    // has no mapping files here.
                    if (s3Api.GetVmMappingFiles(vm).Any())
                    {
                        logger.Trace(this
                                   , MethodBase.GetCurrentMethod()
                                   , "VM still has backups, skipping");
                        continue;
                    }

                    logger.Trace(this
                               , MethodBase.GetCurrentMethod()
                               , "VM has no backups left, Deleting vm");
                    // #2 here VM has no backup, so reset VM use strict mode to cleanup routing and config information
                    s3Api.ResetVirtualMachine(vm);
                    logger.Trace(this
                               , MethodBase.GetCurrentMethod()
                               , "Vm deleted");

                    // Copies ClusterId and VmId of the VirtualMachineIdentifier into the returned
                    // identifier.
                    deletedVmsSortedByCluster.Add(new ClusterVmIdentifier
                                                  {
                                                      ClusterId                = vm.ClusterId
                                                        , VirtualMachineSystemId = vm.VmId
                                                  });

                    this.logger.Trace(this
                                    , MethodBase.GetCurrentMethod()
                                    , "VM processed");
                }
            }
            catch (Exception e)
            {
                this.logger.Trace(this
                                , MethodBase.GetCurrentMethod()
                                , "An error occurred while archiving empty vm folder"
                                , e);
                throw new Exception("ALTERR_RETENTIONV7_011"
                                  , e);
            }

            if (deletedVmsSortedByCluster.Any())
            {
                logger.Trace(this
                           , MethodBase.GetCurrentMethod()
                           , "Deleted VMs: ");
                foreach (var deletedVm in deletedVmsSortedByCluster)
                {
                    logger.Trace(this
                               , MethodBase.GetCurrentMethod()
                               , "VM: " + deletedVm.ClusterId + "|" + deletedVm.VirtualMachineSystemId);
                }
            }
            else
            {
                logger.Trace(this
                           , MethodBase.GetCurrentMethod()
                           , "No VMs have been deleted");
            }

            logger.Trace(this
                       , MethodBase.GetCurrentMethod()
                       , "VM deletion complete");

            return deletedVmsSortedByCluster;
        }

        /// <summary>
        /// Calls the base unlocking first, then stops and disposes the keepalive timer, then
        /// releases each recorded lock through the consistent service in the order taken. A failing
        /// ReleaseLock ends the loop, so later locks are not released. The error is rethrown only
        /// when disposing is false; during disposal it is logged and dropped.
        /// </summary>
        protected override void UnlockEverything(bool disposing)
        {
            base.UnlockEverything(disposing);
            logger.Trace(this
                       , MethodBase.GetCurrentMethod(),
                       "Stopping keepalive timer");
            // Disabled before disposal so that no further Keepalive ticks start.
            sessionKeepaliveTimer.Enabled = false;
            sessionKeepaliveTimer.Dispose();
            try
            {
                logger.Trace(this
                           , MethodBase.GetCurrentMethod()
                           , "Ending cloud session");
                foreach (var @lock in locks)
                {
                    consistencyServer.ReleaseLock(@lock);
                    logger.Trace(this
                               , MethodBase.GetCurrentMethod()
                               , "Unlocked " + @lock);
                }
            }
            catch (Exception ex)
            {
                this.logger.Trace(this
                                , MethodBase.GetCurrentMethod()
                                , "Failed to end cloud session"
                                , ex);
                if (!disposing)
                {
                    // A bare throw keeps the original stack trace of the ReleaseLock failure.
                    throw;
                }
            }

            this.logger.Trace(this
                            , MethodBase.GetCurrentMethod()
                            , "Cloud retention provider disposal complete");
        }
    }
}
