/*
 * Applies retention to stale virtual machines in one realm. The VMs recorded in that realm come
 * from the realm VM collection when one was supplied, and otherwise from the repository tracking
 * file. VMs the kill list service reports as active within the configured window are removed, and
 * the rest are processed one at a time. For each VM a fresh repository backup context is built
 * over the shared temp folder, a working folder manager is set up on it, and a new
 * VmRetentionManager either only approves the VM or retains and approves it while the backup data
 * is locked. Lock conflicts on one VM are recorded as error strings and the loop moves on; any
 * other failure aborts the whole run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Lannoto.Base.IO;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Cdp;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Data.Notifications;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Deduplication.Retention;
using Lannoto.Contracts.Deduplication.Retention.Data;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup.KillList;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Contracts.Retention;
using Lannoto.Providers.Deduplication.Contracts.Retention.Data;

namespace Lannoto.Providers.Deduplication.Providers.Retention
{
    public class StaleVmsRetentionManager : IStaleVmsRetentionManager
    {
        /// <summary>
        /// Null when the shorter constructor is used; that null switches VM listing to the
        /// repository tracking file and VM details to a single entry for the selected realm.
        /// </summary>
        private readonly RetentionRealmVmsCollection realmVmsCollection;
        private readonly RepositoryProvider repoProvider;
        /// <summary>
        /// Looked up by GetVmRetentionSettings with keys of the form clusterId|vmId, compared
        /// case-insensitively.
        /// </summary>
        private readonly Dictionary<string, RetentionSettings> retentionSettings;
        private readonly Func<string, ILogProvider, IWorkingFolderManager> getWorkingFolderManager;
        /// <summary>
        /// Called with the VM backup folder, a temp folder, the backup data database file name and
        /// the log provider, in that order.
        /// </summary>
        private readonly Func<string, string, string, ILogProvider, IBackupHistoryManager> getBackupHistoryManager;
        private readonly IRetentionPolicy retentionPolicy;
        /// <summary>
        /// Scratch folder shared by every VM; it is deleted and recreated each time a per-VM backup
        /// context is built.
        /// </summary>
        private readonly string tempFolder;
        private readonly IConfigurationProvider configurationProvider;
        private readonly ILogProvider logProvider;

        /// <summary>
        /// Matches VMs by cluster id and VM id only, ignoring case and the customer id, so
        /// identifiers from the kill list can match identifiers from the realm.
        /// </summary>
        internal class VmIdPayloadComparer : IEqualityComparer<VirtualMachineIdentifier>
        {
            public bool Equals(VirtualMachineIdentifier first, VirtualMachineIdentifier second)
            {
                // Two nulls are equal and one null is not, so Except can handle null entries
                // without calling members on them.
                if (first == null && second == null)
                {
                    return true;
                }

                if (first == null || second == null)
                {
                    return false;
                }

                return first.ClusterId.Equals(second.ClusterId, StringComparison.OrdinalIgnoreCase)
                && first.VmId.Equals(second.VmId, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(VirtualMachineIdentifier value)
            {
                // Null ids hash as empty strings, and the ignore-case comparer keeps equal ids in
                // different case on the same hash, which Equals requires.
                int hashCode = StringComparer.OrdinalIgnoreCase.GetHashCode(value.ClusterId ?? "");
                // Multiplying the first hash before the XOR makes swapped values produce different
                // hashes, so cluster "A" with VM "B" does not collide with cluster "B" with VM
                // "A".
                hashCode = (hashCode * 397) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(value.VmId ?? "");

                return hashCode;
            }
        }

        public StaleVmsRetentionManager(RepositoryProvider repoProvider, RetentionRealmVmsCollection realmVmsCollection, Dictionary<string, RetentionSettings> retentionSettings, Func<string, ILogProvider, IWorkingFolderManager> getWorkingFolderManager, Func<string, string, string, ILogProvider, IBackupHistoryManager> getBackupHistoryManager, IRetentionPolicy retentionPolicy, string tempFolder, IConfigurationProvider configurationProvider, ILogProvider logProvider)
            : this(repoProvider, retentionSettings, getWorkingFolderManager, getBackupHistoryManager, retentionPolicy, tempFolder, configurationProvider, logProvider)
        {
            // The chained constructor has already validated the other arguments, so this check
            // runs last.
            if (realmVmsCollection == null)
            {
                throw new ArgumentNullException(nameof(realmVmsCollection));
            }

            this.realmVmsCollection = realmVmsCollection;

            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Using Realm Vms Collection");
        }

        /// <summary>
        /// Leaves realmVmsCollection null, which makes the VM list and VM details come from the
        /// selected realm of the repository provider.
        /// </summary>
        public StaleVmsRetentionManager(RepositoryProvider repoProvider, Dictionary<string, RetentionSettings> retentionSettings, Func<string, ILogProvider, IWorkingFolderManager> getWorkingFolderManager, Func<string, string, string, ILogProvider, IBackupHistoryManager> getBackupHistoryManager, IRetentionPolicy retentionPolicy, string tempFolder, IConfigurationProvider configurationProvider, ILogProvider logProvider)
        {
            if (repoProvider == null)
            {
                throw new ArgumentNullException(nameof(repoProvider));
            }

            if (retentionSettings == null)
            {
                throw new ArgumentNullException(nameof(retentionSettings));
            }

            if (getWorkingFolderManager == null)
            {
                throw new ArgumentNullException(nameof(getWorkingFolderManager));
            }

            if (getBackupHistoryManager == null)
            {
                throw new ArgumentNullException(nameof(getBackupHistoryManager));
            }

            if (retentionPolicy == null)
            {
                throw new ArgumentNullException(nameof(retentionPolicy));
            }

            if (configurationProvider == null)
            {
                throw new ArgumentNullException(nameof(configurationProvider));
            }

            // An empty path is rejected as well as null, and both cases throw
            // ArgumentNullException.
            if (string.IsNullOrEmpty(tempFolder))
            {
                throw new ArgumentNullException(nameof(tempFolder));
            }

            if (logProvider == null)
            {
                throw new ArgumentNullException(nameof(logProvider));
            }

            this.repoProvider = repoProvider;
            this.retentionSettings = retentionSettings;
            this.getWorkingFolderManager = getWorkingFolderManager;
            this.getBackupHistoryManager = getBackupHistoryManager;
            this.retentionPolicy = retentionPolicy;
            this.tempFolder = tempFolder;
            this.configurationProvider = configurationProvider;
            this.logProvider = logProvider;
        }

        private IList<VirtualMachineIdentifier> GetVmsInRealmFromRepository(Guid realmGuid)
        {
            // The tracking file is opened for the provider's selected realm, so reading it for any
            // other realm would return the wrong VMs.
            if (this.repoProvider.SelectedRealmId != realmGuid)
            {
                throw new InvalidOperationException($"RepositoryProvider selected realm : {this.repoProvider.SelectedRealmId}, Requried {realmGuid}");
            }

            IList<VirtualMachineIdentifier> vms;
            // Opened read-only under the tracking file lock; the lock is released when the using
            // block ends, after all records have been read into a list.
            using (Locker trackingFileLocker = this.repoProvider.LockAndOpenTrackingFile(System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                // Keeps only LifetimeDb records and casts each payload entity to
                // VirtualMachineIdentifier; an entity of another type makes Cast throw
                // InvalidCastException.
                vms = trackingFileLocker.UpdateAndReadAll().Where(rec => rec.Category == Categories.LifetimeDb).Select(x => ((EntityPayload)x.Payload).Entity).Cast<VirtualMachineIdentifier>().ToList();
            }

            return vms;
        }

        private IList<VirtualMachineIdentifier> GetVmsInRealmFromCollection(Guid realmGuid)
        {
            return this.realmVmsCollection.GetRealmVms(realmGuid);
        }

        private IList<VirtualMachineIdentifier> GetActiveVmsFromKillListService(IKillListManager killListManager)
        {
            // RetentionActiveVmTime sets the activity window passed to the kill list. Each
            // returned pair becomes an identifier with a null first argument, which is harmless
            // because VmIdPayloadComparer compares only cluster id and VM id.
            IList<VirtualMachineIdentifier> activeVms = killListManager.GetActiveVms(this.configurationProvider.RetentionActiveVmTime).Select(vm =>
            {
                return new VirtualMachineIdentifier(null, vm.Item1, vm.Item2);
            }).ToList();
            return activeVms;
        }

        private IList<VirtualMachineIdentifier> GetVmsToProcess(Guid realmGuid, IKillListManager killListManager)
        {
            ILogProvider log = this.logProvider;
            var source = this;
            MethodBase mb = MethodBase.GetCurrentMethod();
            log.Trace(source, mb, $"Getting Vms in realm: {realmGuid}");
            // The source depends on which constructor built this instance.
            var vms = this.realmVmsCollection == null ? this.GetVmsInRealmFromRepository(realmGuid) : this.GetVmsInRealmFromCollection(realmGuid);

            using (this.logProvider.TraceRegion(this, MethodBase.GetCurrentMethod(), "Vms in realm"))
            {
                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Total vms in realm: {vms.Count}");
                this.TraceVms(vms);
            }
            this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Getting Vms in kill list: {realmGuid}");
            var activeVmsFromKillListManager = this.GetActiveVmsFromKillListService(killListManager);

            using (this.logProvider.TraceRegion(this, MethodBase.GetCurrentMethod(), "Vms in kill list"))
            {
                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Total active vms in kill list: {activeVmsFromKillListManager.Count}");
                this.TraceVms(activeVmsFromKillListManager);
            }
            // Except is a set difference and also drops duplicates. For example, realm VMs C1/A,
            // C1/B and c1/b minus active C1/A gives only C1/B, because c1/b equals C1/B under the
            // ignore-case comparer.
            var vmsToProcess = vms.Except(activeVmsFromKillListManager, new VmIdPayloadComparer()).ToList();

            using (this.logProvider.TraceRegion(this, MethodBase.GetCurrentMethod(), "Vms to process"))
            {
                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Total vms to process: {vmsToProcess.Count}");
                this.TraceVms(vmsToProcess);
            }

            return vmsToProcess;
        }

        private IRepositoryBackupContext GetRepositoryBackupContextForVm(IDataVerificationProvider dataVerificationProvider, VirtualMachineIdentifier vm, Guid realmGuid)
        {
            this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Using Vm temp folder: " + this.tempFolder);

            // Clears output left by the previous VM. The verification provider is reset only when
            // a folder existed to delete.
            if (FolderOp.Exists(this.tempFolder))
            {
                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Clearing existing Vm temp folder: " + this.tempFolder);
                FolderOp.Delete(this.tempFolder);
                dataVerificationProvider.Reset();
            }

            FolderOp.Create(this.tempFolder);

            // No real recovery point applies here, so the minimum UTC time is used as the
            // descriptor timestamp.
            DateTime recoveryPointTimestamp = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
            var backupDescriptor = new BackupDescriptor(null, realmGuid, recoveryPointTimestamp, vm.CustomerId, vm.ClusterId, vm.VmId, this.tempFolder, null, this.logProvider, Lannoto.Contracts.Data.Jobs.JobOperationType.CloudPush);

            return new RepositoryBackupContext(this.repoProvider, backupDescriptor, new Telemetry());
        }

        private IWorkingFolderManager GetWorkingFolderManagerForVm(IRepositoryBackupContext vmRepositoryBackupContext)
        {
            // The manager is created over the context's temp folder and must be set up on the same
            // context before retention uses it.
            IWorkingFolderManager workingFolderManager = this.getWorkingFolderManager(vmRepositoryBackupContext.TempFolder, this.logProvider);
            workingFolderManager.Setup(vmRepositoryBackupContext);
            return workingFolderManager;
        }

        public LannotoTuple<int, IList<string>> ProcessStaleVms(IDataVerificationProvider dataVerificationProvider, IKillListService killListService, Guid realmGuid)
        {
            this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Starting Process Stale Vms");

            var retentionErrors = new List<string>();

            string vmName = null;

            try
            {
                // Checked before any work so that VM listing, lock paths and contexts all refer to
                // the realm the caller asked for.
                if (this.repoProvider.SelectedRealmId != realmGuid)
                {
                    throw new InvalidOperationException($"Selected realm {this.repoProvider.SelectedRealmId} does not match given realm {realmGuid}");
                }

                IList<VirtualMachineIdentifier> vmsToProcess = this.GetVmsToProcess(this.repoProvider.SelectedRealmId, killListService);

                // Each iteration builds its own context, working folder manager and
                // VmRetentionManager, so no retention state carries over between VMs.
                foreach (VirtualMachineIdentifier vm in vmsToProcess)
                {
                    try
                    {
                        using (logProvider.TraceRegion(this, MethodBase.GetCurrentMethod(), "Processing stale vm: " + vm))
                        using (IRepositoryBackupContext vmRepoContext = GetRepositoryBackupContextForVm(dataVerificationProvider, vm, realmGuid))
                        {
                            IWorkingFolderManager vmWorkingFolderManager = this.GetWorkingFolderManagerForVm(vmRepoContext);

                            IVmRetentionManager vmRetentionManager = new VmRetentionManager(logProvider);

                            PerformRetainOrApprove(vmRetentionManager, vmWorkingFolderManager, vmRepoContext, killListService, dataVerificationProvider, vm);
                        }
                    }
                    catch (LannotoIOException aioe) when (aioe.ErrorCode == LannotoIOException.Codes.FileLocked && aioe.Message.Contains(this.repoProvider.SelectedRealmPathProvider.FileLockerPathProvider.GetLockFilePath(this.repoProvider.SelectedRealmPathProvider.GetLifetimeDbPath(vm.CustomerId, vm.ClusterId, vm.VmId))))
                    {
                        // Resolving the name builds another backup context, which clears the temp
                        // folder again and may reset the verification provider.
                        vmName = ResolveVmName(dataVerificationProvider, vm, realmGuid);

                        this.logProvider.TraceWarning(this, MethodBase.GetCurrentMethod(), $"Skipping {vm} as it is locked at the moment", aioe);

                        // Each skipped VM adds one entry: the error code, the separator |^| and
                        // the VM name, or the VM id when no name is found.
                        retentionErrors.Add("ALTERR_STALEVMSRETENTIONMANAGER_001" + "|^|" + vmName);
                    }
                    catch (Win32Exception win32Exception) when (win32Exception.NativeErrorCode == 32 &&
                                                                 win32Exception.Message.Contains(Resources.Strings.FileAndFolderNames.BackupDataDbFileName))
                    {
                        vmName = ResolveVmName(dataVerificationProvider, vm, realmGuid);

                        this.logProvider.TraceWarning(this, MethodBase.GetCurrentMethod(), $"Skipping {vm} as it's backup data is locked at the moment", win32Exception);

                        retentionErrors.Add("ALTERR_STALEVMSRETENTIONMANAGER_001" + "|^|" + vmName);
                    }
                }

                // Item1 is the number of VMs selected for processing, including any that were
                // skipped; Item2 holds the skip entries and is empty when every VM was processed.
                return new LannotoTuple<int, IList<string>>(vmsToProcess.Count, retentionErrors);
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Error while processing stale Vms: ", ex);
                // Rethrown after logging, so a failure outside the per-VM lock filters ends the
                // run without a result tuple.
                throw;
            }
            finally
            {
                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Finished Process Stale Vms");
            }
        }

        private string ResolveVmName(IDataVerificationProvider dataVerificationProvider, VirtualMachineIdentifier vm, Guid realmGuid)
        {
            string vmName = null;
            try
            {
                // Used only to reach the selected realm path provider; the context is disposed
                // right after the lookup.
                using (IRepositoryBackupContext vmRepoContext = GetRepositoryBackupContextForVm(dataVerificationProvider, vm, realmGuid))
                {
                    // Takes the first *.details.dat file in the VM folder and ignores any others.
                    string vmDetailsFile = vmRepoContext.SelectedRealmPathProvider.GetVmFolder(vm.CustomerId, vm.ClusterId, vm.VmId).GetFilePattern("*.details.dat").FirstOrDefault();

                    if (vmDetailsFile != null)
                    {
                        // The name is the file name without the .details.dat suffix; for example,
                        // Payroll01.details.dat gives Payroll01.
                        vmName = vmDetailsFile.GetFileName().Replace(".details.dat", "");
                    }
                }
            }
            catch (Exception e)
            {
                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), e);
            }

            if (vmName == null)
            {
                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Retrieve vm name through .details.dat failed");
                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Retrieving vmId");
                return vm.VmId;
            }
            else
            {
                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Retrieved vmName: " + vmName);
                return vmName;
            }
        }

        private RetentionSettings GetVmRetentionSettings(string clusterId, string vmId)
        {
            // For cluster C1 and VM VM7 the key is C1|VM7, which matches a dictionary key c1|vm7.
            string vmCacheKey = clusterId + '|' + vmId;

            // A linear scan is used instead of a lookup so that case is ignored whatever comparer
            // the dictionary was built with; if keys differ only in case, the first one enumerated
            // wins.
            KeyValuePair<string, RetentionSettings> retentionSetting = this.retentionSettings.FirstOrDefault(x => x.Key.Equals(vmCacheKey, StringComparison.OrdinalIgnoreCase));

            // With no match, FirstOrDefault returns the default pair, whose key and value are both
            // null, so the comparison detects a missing entry.
            if (!retentionSetting.Equals(default(KeyValuePair<string, RetentionSettings>)))
            {
                return retentionSetting.Value;
            }

            return null;
        }

        /// <summary>
        /// Returns true only when the VM has an entry for the selected realm and at least one other
        /// entry. In that case the cross-realm timestamps have already been merged into every
        /// entry, including the one returned.
        /// </summary>
        private bool GetRetentionVmDetails(VirtualMachineIdentifier vmDetails, out RetentionVmDetails realmVmDetail)
        {
            // Without a realm collection the VM is known in the selected realm only, as in GetVmsToProcess.
            IList<RetentionVmDetails> allVmDetails = this.realmVmsCollection == null
                ? new List<RetentionVmDetails> { new RetentionVmDetails(new Stores.RecordBased.VmIdPayload(vmDetails.CustomerId, vmDetails.ClusterId, vmDetails.VmId), this.repoProvider.SelectedRealmId, this.repoProvider.SelectedRealmPathProvider.GetVmFolder(vmDetails.CustomerId, vmDetails.ClusterId, vmDetails.VmId)) }
                : this.realmVmsCollection.GetVmDetails(vmDetails.CustomerId, vmDetails.ClusterId, vmDetails.VmId);

            // A null list from the collection means the VM is unknown; the out value is null and
            // PerformRetainOrApprove then throws.
            if (allVmDetails == null)
            {
                realmVmDetail = null;
                return false;
            }

            // SingleOrDefault throws if the list holds more than one entry for the selected realm.
            realmVmDetail = allVmDetails.SingleOrDefault(x => x.RealmGuid.Equals(this.repoProvider.SelectedRealmId));

            if (realmVmDetail != null)
            {
                // With a single entry there is nothing to merge, so the details are returned and
                // the result is false.
                if (allVmDetails.Count > 1)
                {
                    GetLatestSuccessfullMilestoneAcrossRealms(allVmDetails);
                    return true;
                }
                return false;
            }

            return false;
        }

        /// <summary>
        /// Makes every entry carry the newest successful milestone timestamp and the newest
        /// successful backup timestamp found in any realm. Because the entries are shared
        /// references, the caller's out value sees the result.
        /// </summary>
        private void GetLatestSuccessfullMilestoneAcrossRealms(IList<RetentionVmDetails> allVmsDetails)
        {
            var currentMethodBase = MethodBase.GetCurrentMethod();
            DateTime? firstVmSuccessfullMilestone = allVmsDetails.First().LastSuccessFullMilestoneBackup;
            DateTime? firstVmSuccessBackup = allVmsDetails.First().LastSuccessFullBackup;

            var allMilestonesMatch = allVmsDetails.All(x => x.LastSuccessFullMilestoneBackup.Equals(firstVmSuccessfullMilestone));
            var allBackupsMatch = allVmsDetails.All(x => x.LastSuccessFullBackup.Equals(firstVmSuccessBackup));

            // Reading histories is skipped only when every entry already has the same non-null
            // milestone and the same non-null backup timestamp; one null or one mismatch forces a
            // full recomputation.
            if (allMilestonesMatch && firstVmSuccessfullMilestone != null && allBackupsMatch && firstVmSuccessBackup != null)
            {
                this.logProvider.Trace(this, currentMethodBase, $"VM {allVmsDetails.First().Payload} already has last successful milestone backup set: {firstVmSuccessfullMilestone}");
                this.logProvider.Trace(this, currentMethodBase, $"VM {allVmsDetails.First().Payload} already has last successful backup set: {firstVmSuccessBackup}");
                return;
            }

            this.logProvider.Trace(this, currentMethodBase, $"Need to get last successful backup from histories for VM {allVmsDetails.First().Payload} ");

            DateTime? latestSuccessfulMilestoneBackup = null;
            DateTime? latestSuccessfulBackup = null;

            foreach (RetentionVmDetails realmVmDetail in allVmsDetails)
            {
                this.logProvider.Trace(this, currentMethodBase, $"Getting last successful milestone backup for {realmVmDetail.Payload} in realm {realmVmDetail.RealmGuid}");

                LannotoTuple<DateTime?, DateTime?> getLastSuccessfulBackupRestores = GetLastSuccessfulBackupVersions(realmVmDetail);

                var latestSuccessfulMilestoneVersion = getLastSuccessfulBackupRestores.Item1;
                var latestSuccessfulVersion = getLastSuccessfulBackupRestores.Item2;

                this.logProvider.Trace(this, currentMethodBase, $"last successful backup milestone found {latestSuccessfulMilestoneVersion}");
                // Keeps the maximum and ignores realms without a value. For example, milestones at
                // 10:00 in realm A, none in realm B and 12:00 in realm C give 12:00; if all are
                // null, the result stays null.
                if (latestSuccessfulMilestoneVersion != null && (latestSuccessfulMilestoneBackup == null || latestSuccessfulMilestoneBackup < latestSuccessfulMilestoneVersion))
                {
                    latestSuccessfulMilestoneBackup = latestSuccessfulMilestoneVersion;
                }

                this.logProvider.Trace(this, currentMethodBase, $"last successful backup found {latestSuccessfulVersion}");
                if (latestSuccessfulVersion != null && (latestSuccessfulBackup == null || latestSuccessfulBackup < latestSuccessfulVersion))
                {
                    latestSuccessfulBackup = latestSuccessfulVersion;
                }
            }

            this.logProvider.Trace(this, currentMethodBase, $"last successful milestone backup calculated as {latestSuccessfulMilestoneBackup}");
            this.logProvider.Trace(this, currentMethodBase, $"last successful backup calculated as {latestSuccessfulBackup}");

            // add the latest version to all Vms
            foreach (RetentionVmDetails realmVmDetail in allVmsDetails)
            {
                // Overwrites even values that were already set, so all realms end up with
                // identical timestamps, possibly null.
                realmVmDetail.LastSuccessFullMilestoneBackup = latestSuccessfulMilestoneBackup;
                realmVmDetail.LastSuccessFullBackup = latestSuccessfulBackup;
            }
        }

        private LannotoTuple<DateTime?, DateTime?> GetLastSuccessfulBackupVersions(RetentionVmDetails vmDetails)
        {
            // Uses a sub-folder B of the shared temp folder, so reading histories does not touch
            // the per-VM context folder; it is deleted in the finally block even when reading
            // fails.
            string tempFolder = Paths.CombineMultiple(this.tempFolder, "B");
            try
            {
                IBackupHistoryManager backupHistoryManager = this.getBackupHistoryManager.Invoke(vmDetails.VmBackupFolder, tempFolder, Resources.Strings.FileAndFolderNames.BackupDataDbFileName, this.logProvider);
                // Loads the backup history before the latest-entry queries below are run.
                backupHistoryManager.GetBackupDataForRestore();

                // The null element is included along with the three milestone types in the status
                // filter.
                CdpBackupHistoryType?[] successFullMilestoneStatuses = { CdpBackupHistoryType.MilestoneSendToCloud, CdpBackupHistoryType.MilestoneSendToCloudTransient, CdpBackupHistoryType.MilestoneSendToCloudWarningDuringCheckpointMerge, null };
                // Requests at most one successful entry matching the milestone statuses; First
                // therefore takes the single latest one when any exists.
                IEnumerable<BackupHistory> latestSuccessfulMilestoneBackup = backupHistoryManager.GetLatestHistoryEntries(1, BaseResult.Success, false, successFullMilestoneStatuses);
                DateTime? lastVmSuccessFullMilestoneBackupTime = null;
                if (latestSuccessfulMilestoneBackup.Any())
                {
                    lastVmSuccessFullMilestoneBackupTime = latestSuccessfulMilestoneBackup.First().VersionTimestamp;
                    ThrowIfNotUnspecified(lastVmSuccessFullMilestoneBackupTime.Value);
                }

                // A null status filter asks for the latest successful entry of any type.
                IEnumerable<BackupHistory> latestSuccessfulBackup = backupHistoryManager.GetLatestHistoryEntries(1, BaseResult.Success, false, null);
                DateTime? lastVmSuccessFullBackupTime = null;
                if (latestSuccessfulBackup.Any())
                {
                    lastVmSuccessFullBackupTime = latestSuccessfulBackup.First().VersionTimestamp;
                    // Timestamps of any kind other than Unspecified stop retention with
                    // NotSupportedException rather than being converted.
                    ThrowIfNotUnspecified(lastVmSuccessFullBackupTime.Value);
                }

                return new LannotoTuple<DateTime?, DateTime?>(lastVmSuccessFullMilestoneBackupTime, lastVmSuccessFullBackupTime);
            }
            finally
            {
                FolderOp.Delete(tempFolder);
            }
        }

        private void PerformRetainOrApprove(IVmRetentionManager vmRetentionManager, IWorkingFolderManager vmWorkingFolderManager, IRepositoryBackupContext vmRepoContext,
            IKillListService killListService, IDataVerificationProvider dataVerificationProvider, VirtualMachineIdentifier vm)
        {
            // Missing settings do not skip the VM: it is still approved, just without retention.
            RetentionSettings vmRetentionSettings = this.GetVmRetentionSettings(vm.ClusterId, vm.VmId);

            if (vmRetentionSettings == null)
            {
                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "No retention policy settings found performing approve only");
                PerformApproveOnly(vmRetentionManager, vmWorkingFolderManager, killListService, vm.ClusterId, vm.VmId);
                return;
            }

            RetentionVmDetails vmDetails = null;

            bool isMultipleRealm = GetRetentionVmDetails(vm, out vmDetails);

            // An unknown VM or one with no entry for the selected realm is an error, unlike
            // missing settings.
            if (vmDetails == null)
            {
                throw new InvalidOperationException("No Vm Details found");
            }

            if (isMultipleRealm)
            {
                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Vm is in multiple realms performing Retain and Approve: {vmDetails.LastSuccessFullMilestoneBackup}");
                // Only the multi-realm path passes the merged timestamps; the single-realm call
                // leaves both optional arguments null.
                PerformRetainAndApprove(vmRetentionManager, vmWorkingFolderManager, vmRepoContext, killListService, vmRetentionSettings, dataVerificationProvider, vm, vmDetails.VmBackupFolder, vmDetails.LastSuccessFullMilestoneBackup, vmDetails.LastSuccessFullBackup);
                return;
            }

            this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Vm is in single realms performing Retain and Approve");
            PerformRetainAndApprove(vmRetentionManager, vmWorkingFolderManager, vmRepoContext, killListService, vmRetentionSettings, dataVerificationProvider, vm, vmDetails.VmBackupFolder);
        }

        private void PerformApproveOnly(IVmRetentionManager vmRetentionManager, IWorkingFolderManager vmWorkingFolderManager,
            IKillListService killListService, string clusterId, string vmId)
        {
            vmRetentionManager.ApproveVm(vmWorkingFolderManager, killListService, clusterId, vmId, this.configurationProvider.KillListServiceBatchSize, this.configurationProvider.DegreeOfParallelism);
        }

        private void PerformRetainAndApprove(IVmRetentionManager vmRetentionManager, IWorkingFolderManager vmWorkingFolderManager, IRepositoryBackupContext vmRepoContext, IKillListService killListService,
            RetentionSettings vmRetentionSettings, IDataVerificationProvider dataVerificationProvider, VirtualMachineIdentifier vm, string vmFolder,
            DateTime? lastSuccessFullMilestoneVersion = null, DateTime? lastSuccessFullBackupVersion = null)
        {
            // The history manager uses the shared temp folder itself, the same folder the per-VM
            // context was built in.
            IBackupHistoryManager backupHistoryManager = this.getBackupHistoryManager.Invoke(vmFolder, this.tempFolder, Resources.Strings.FileAndFolderNames.BackupDataDbFileName, this.logProvider);

            bool isBackupDataLocked = false;

            // Both conditions must hold: a locked database copy exists and its lock file is still
            // active. The exception thrown here is caught in ProcessStaleVms, which skips the VM
            // and reports it.
            if (backupHistoryManager.OriginalLockedDatabaseExists && backupHistoryManager.IsLockFileActive)
            {
                // The backupdata.db is alreay locked
                string pathToBackupData = Paths.Combine(vmFolder, Resources.Strings.FileAndFolderNames.BackupDataDbFileName);
                throw new Win32Exception(32, $"The file {pathToBackupData} because it is being used by another process.");
            }

            try
            {
                // Sets the flag only after GetBackupData succeeds, so the finally block unlocks
                // only a lock that was actually taken, even when retention then throws.
                backupHistoryManager.GetBackupData(true);
                isBackupDataLocked = true;

                vmRetentionManager.RetainAndApproveVm(vmWorkingFolderManager, killListService, vmRepoContext,
                   vmRetentionSettings, retentionPolicy, backupHistoryManager, dataVerificationProvider, this.configurationProvider.DedupFileLockShortTimeout, this.configurationProvider.KillListServiceBatchSize,
                   this.configurationProvider.DegreeOfParallelism, lastSuccessFullMilestoneVersion, lastSuccessFullBackupVersion, true);
            }
            finally
            {
                if (isBackupDataLocked)
                {
                    backupHistoryManager.UnlockBackupData();
                }
            }
        }

        private void TraceVms(IList<VirtualMachineIdentifier> vms)
        {
            // Writes one trace line per VM, or a single No Vms line for an empty list.
            if (vms.Any())
            {
                foreach (VirtualMachineIdentifier vm in vms)
                {
                    this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"{vm}");
                }
            }
            else
            {
                this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), "No Vms");
            }
        }

        private void ThrowIfNotUnspecified(DateTime dateTime)
        {
            // Accepts only DateTimeKind.Unspecified; both Utc and Local values throw, which stops
            // retention for the VM and, because the exception is not a lock error, the whole run.
            if (dateTime.Kind != DateTimeKind.Unspecified)
            {
                throw new NotSupportedException($"The datetime provided Kind {dateTime.Kind} does not match the expected Kind: {DateTimeKind.Unspecified}" + ". Retention is stopped for safety reasons.");
            }
        }
    }
}
