/*
 * Collects restorable-version details from a deduplicated backup location. For virtual machines,
 * GetRestoreDetails prepares the location and can scan seed-export subfolders by temporarily
 * repointing the location's path at each one. ProcessBackupLocation then opens the repository,
 * walks the VM realms, reads Entity records from each realm's tracking file, filters them by
 * account and optional cluster/VM identifiers, and hands each match to
 * ProcessVirtualMachineDirectory. That method reads the VM's backup-history database through a
 * private temporary folder to decide a restore status and list versions. GetEntityRestoreDetails
 * follows the same realm walk for EntityList records and uses ProcessEntityDirectory to list
 * versions through a custom file entry manager. The processing methods trap and trace failures per
 * VM, entity, realm or location, so one bad item does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities;
using Lannoto.Common.Backup;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.OffsiteServer.Data;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Resources.Strings;
using Path = System.IO.Path;
using IBackupHistoryManager = Lannoto.Contracts.Interfaces.BackupData.IBackupHistoryManager;
using System.Reflection;
using Lannoto.Services.OffsiteServer.Library.Factories;
using Constants = Lannoto.Contracts.Data.DataTransfer.Constants;

namespace Lannoto.Services.OffsiteServer.Library.Helpers
{
    /// <summary>
    /// Holds no state. Every method receives the provider factory and logger as arguments, so calls
    /// share nothing except the backup location objects they are given.
    /// </summary>
    public static class RestoreableOperationsHelper
    {
        /// <summary>
        /// Returns VM restore details for one location. When seedScan is false, the location is
        /// processed directly. When it is true, each export subfolder is processed as its own
        /// location, and the location itself is processed only if no export subfolder exists.
        /// </summary>
        public static List<VirtualMachineRestoreDetails> GetRestoreDetails(IOffsiteServerProviderFactory providerFactory, BackupLocation backupLocation, RestoreableVersionsDetails restoreableVersionsDetails, string accountId, bool aosPartitionOnly, bool seedScan, Contracts.Interfaces.Logging.ILogProvider logProvider)
        {
            var returnedDetails = new List<VirtualMachineRestoreDetails>();

            // Runs before the location is listed or opened. No try block surrounds it, so a
            // failure here reaches the caller.
            providerFactory.BackupLocationPoolManager.PrepareBackupLocation(
                providerFactory.DriveProvider,
                logProvider,
                backupLocation,
                false,
                false);

            // In seed-scan mode, a location with no subfolders at all skips both the export loop
            // and the fallback, so the result is an empty list.
            if (seedScan)
            {
                // Lists the immediate subfolders of the location's string form as full paths. An
                // exception from the listing is not caught here.
                var drives = Directory.GetDirectories(backupLocation.ToString());
                var hasExportDirectories = false;
                if (drives.Any())
                {
                    foreach (var drive in drives)
                    {
                        // The name is matched case-insensitively by prefix only, so a folder whose
                        // name is the export prefix followed by any suffix counts as an export
                        // folder.
                        string directoryName = Paths.GetFileName(drive);
                        if (directoryName.StartsWith(FileAndFolderNames.SeedToDiskExportFolder,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            hasExportDirectories = true;
                            // The location object is changed in place: Directory points at the
                            // export subfolder during processing and is then put back.
                            // ProcessBackupLocation catches its own exceptions, so the restore
                            // line is reached and the caller sees the original directory
                            // afterwards.
                            if (backupLocation is LocalBackupLocation localBackupLocation)
                            {
                                var originalDirectory = localBackupLocation.Directory;
                                localBackupLocation.Directory = Paths.Combine(localBackupLocation.Directory,
                                    directoryName);
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Processing local directory " + localBackupLocation.Directory);
                                returnedDetails.AddRange(ProcessBackupLocation(providerFactory, backupLocation, restoreableVersionsDetails, accountId, aosPartitionOnly,  logProvider));
                                localBackupLocation.Directory = originalDirectory;
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Local directory set to " + localBackupLocation.Directory);
                            }
                            else if(backupLocation is NetworkBackupLocation networkBackupLocation)
                            {
                                var originalUncPath = networkBackupLocation.UncPath;
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Processing UNC " + networkBackupLocation.UncPath);
                                networkBackupLocation.UncPath =
                                    Paths.Combine(networkBackupLocation.UncPath, directoryName);
                                returnedDetails.AddRange(ProcessBackupLocation(providerFactory, backupLocation, restoreableVersionsDetails, accountId,
                                    aosPartitionOnly, logProvider));
                                networkBackupLocation.UncPath = originalUncPath;
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "UNC set to " + networkBackupLocation.UncPath);

                            }
                        }
                    }

                    // Runs only when the location has subfolders but none of them is an export
                    // folder. The whole location is then processed as it is.
                    if (hasExportDirectories == false)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"No exports folder found. Processing {backupLocation}");
                        returnedDetails.AddRange(ProcessBackupLocation(providerFactory, backupLocation, restoreableVersionsDetails, accountId, aosPartitionOnly,  logProvider));
                    }
                }
            }else
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Processing {backupLocation}");
                returnedDetails.AddRange(ProcessBackupLocation(providerFactory, backupLocation, restoreableVersionsDetails, accountId, aosPartitionOnly, logProvider));
            }

            return returnedDetails;
        }

        /// <summary>
        /// Opens the repository at the given location and gathers details for every VM entity that
        /// passes the account filters. Any failure is logged, and whatever was collected so far is
        /// returned, which is often an empty list.
        /// </summary>
        private static List<VirtualMachineRestoreDetails> ProcessBackupLocation(IOffsiteServerProviderFactory providerFactory,
            BackupLocation backupLocation, RestoreableVersionsDetails restoreableVersionsDetails,
            string accountId, bool aosPartitionOnly, Contracts.Interfaces.Logging.ILogProvider logProvider)
        {
            var returnedDetails = new List<VirtualMachineRestoreDetails>();
            try
            {
                // The deadline uses the shared short dedup file-lock timeout and limits how long
                // Open may take. GetEntityRestoreDetails takes this value from the configuration
                // provider instead.
                Deadline deadline = new Deadline(Constants.DedupFileLockShortTimeout);
                IConfigurationProvider configProvider = providerFactory.DedupProvider.CreateConfigurationProvider(providerFactory.ProfileFolderProvider, logProvider);
                // The repository keeps its working files in this temporary folder, which is
                // disposed when the block ends. repoProvider must therefore not be used outside
                // the block.
                using (IDisposableTemporaryFolderProvider disposableTempFolderProvider = providerFactory.GetIDisposableTempFolderProvider(logProvider, "", ""))
                {
                    // The repository is rooted at the V7S base path under the backup location.
                    RepositoryProvider repoProvider = new RepositoryProvider(backupLocation, configProvider, disposableTempFolderProvider.FolderPath, logProvider, FileAndFolderNames.V7SBasePath);
                    repoProvider.Open(FileMode.Open, deadline);

                    // aosPartitionOnly chooses which realm partition to read: AOS-specific or
                    // unselected realms when true, non-AOS realms only when false. Both choices
                    // are limited to realms holding virtual-machine entities.
                    var allRealmDetails = repoProvider.GetAllEntityTypeRealms(aosPartitionOnly
                        ? RepositoryProvider.BackupPartitionType.AosSpecificRealmsOrNotSelected
                        : RepositoryProvider.BackupPartitionType.NonAosOnly
                        , EntityIdentifier.EntityTypes.VirtualMachine);

                    // Each realm has its own try block, so a realm that fails to open or read is
                    // logged and the loop continues with the next realm.
                    foreach (var realmDetail in allRealmDetails)
                    {
                        try
                        {
                            // A realm must be selected first, because the tracking file and
                            // SelectedRealmPathProvider used below both act on the selected realm.
                            repoProvider.SelectRealm(realmDetail.RealmId, FileMode.Open);

                            // Opens the tracking file read-only under a lock. It is disposed, and
                            // the lock released, before the next realm is selected.
                            using (var trackingFile = repoProvider.LockAndOpenTrackingFile(FileMode.Open, FileAccess.Read))
                            {
                                var recordsRead = trackingFile.UpdateAndReadAll();
                                // Only Entity-category records are kept. Each payload is cast
                                // directly, so a payload of another type throws, and the
                                // realm-level catch then ends this realm.
                                var entityRecordPayloads = recordsRead.Where(x => x.Category == Categories.Entity)
                                    .Select(x => (EntityPayload) x.Payload);
                                foreach (var entityRecordPayload in entityRecordPayloads)
                                {
                                    // There are three filter modes. If accountId is set and
                                    // identifiers are given, a VM must match cluster, VM and
                                    // customer. If accountId is set without identifiers, a VM must
                                    // match the customer only. If accountId is empty, every entity
                                    // is taken.
                                    if (!string.IsNullOrEmpty(accountId))
                                    {
                                        if (restoreableVersionsDetails?.ClusterVmIdentifiers != null)
                                        {
                                            // Each requested identifier is compared with this one
                                            // entity. If the list holds the same cluster/VM pair
                                            // twice, the same VM is processed and added twice.
                                            foreach (var clusterIdentifier in restoreableVersionsDetails.ClusterVmIdentifiers)
                                            {
                                                try
                                                {
                                                    // All three comparisons ignore case, and CustomerId
                                                    // is null-checked first. A null ClusterId or VmId
                                                    // throws here, and that failure is logged for this
                                                    // identifier only.
                                                    if (entityRecordPayload.ClusterId.Equals(clusterIdentifier.ClusterId, StringComparison.OrdinalIgnoreCase) && entityRecordPayload.VmId.Equals(clusterIdentifier.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase) && entityRecordPayload.CustomerId != null && entityRecordPayload.CustomerId.Equals(accountId, StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        // Builds the VM folder path inside the selected
                                                        // realm from the record's own customer, cluster and
                                                        // VM IDs.
                                                        var virtualMachineDirectory = repoProvider.SelectedRealmPathProvider.GetVmFolder(entityRecordPayload.CustomerId, entityRecordPayload.ClusterId, entityRecordPayload.VmId);
                                                        returnedDetails.Add(ProcessVirtualMachineDirectory(repoProvider, virtualMachineDirectory, backupLocation, entityRecordPayload.CustomerId, providerFactory, logProvider));
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // Logs the failure and moves on to the next
                                                    // identifier. The other identifiers and entities are
                                                    // still processed.
                                                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Could not process VM ID " + clusterIdentifier.VirtualMachineSystemId, ex);
                                                }
                                            }

                                            // Skips the customer-only check below. Without it,
                                            // every VM of the account would be added even though
                                            // specific VMs were requested. With an empty
                                            // identifier list, this entity contributes nothing.
                                            continue;
                                        }


                                    }

                                    // When accountId is empty, the check passes for every record,
                                    // including records with a null CustomerId. That null value is
                                    // then passed on to GetVmFolder.
                                    if (string.IsNullOrEmpty(accountId) || (entityRecordPayload.CustomerId != null && entityRecordPayload.CustomerId.Equals(accountId, StringComparison.OrdinalIgnoreCase)))
                                    {
                                        var virtualMachineDirectory = repoProvider.SelectedRealmPathProvider.GetVmFolder(entityRecordPayload.CustomerId, entityRecordPayload.ClusterId, entityRecordPayload.VmId);
                                        returnedDetails.Add(ProcessVirtualMachineDirectory(repoProvider, virtualMachineDirectory, backupLocation, entityRecordPayload.CustomerId, providerFactory, logProvider));
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A realm-level failure, such as a failed realm selection, a locked
                            // tracking file or a bad payload cast, ends only this realm.
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Could not process Realm ID {realmDetail.RealmId}", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers failures outside the realm loop, such as opening the repository, reading
                // the realm list, or disposing the temporary folder.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Could not process backup location {backupLocation}", ex);
            }

            return returnedDetails;
        }

        /// <summary>
        /// Builds one VM's details and always returns an object, never null. Its restore status
        /// depends on which history database exists and whether it can be read. Unexpected errors
        /// become CannotRestore_Exception instead of being thrown. The caller must have selected
        /// the realm that holds this VM's folder.
        /// </summary>
        public static VirtualMachineRestoreDetails ProcessVirtualMachineDirectory(RepositoryProvider repoProvider,
            string virtualMachineDirectory, BackupLocation backupLocation, string customerId, IOffsiteServerProviderFactory providerFactory,
            Contracts.Interfaces.Logging.ILogProvider logProvider)
        {
            var details = new VirtualMachineRestoreDetails
            {
                ClientVersion = VirtualMachineRestoreDetails.ClientVersionType.Version6
            };
            logProvider.Trace(MethodBase.GetCurrentMethod().Name,  virtualMachineDirectory);
            // A new GUID-named folder under the profile temp folder keeps concurrent calls apart.
            // The finally block deletes it whatever the outcome.
            var tempPath = Paths.CombineMultiple(providerFactory.ProfileFolderProvider.TempFolder, Guid.NewGuid().ToString());

            try
            {
                FolderOp.Create(tempPath);

                // SourcePath is set before the status checks.
                details.SourcePath = repoProvider.SelectedRealmPathProvider.RealmBasePath;

                // The history manager reads the database from the VM folder and uses tempPath as
                // its working area.
                IBackupHistoryManager historyManager = providerFactory.GetIBackupHistoryManagerInstance(virtualMachineDirectory, tempPath, providerFactory.BackupPathProvider.BackupDataDbFileName, logProvider);

                // The history is read when an unlocked database exists, or when a locked one
                // exists but its lock file is no longer active. A locked database with an active
                // lock goes to the next branch.
                if (historyManager.OriginalUnlockedDatabaseExists || (historyManager.OriginalLockedDatabaseExists && historyManager.IsLockFileActive == false))
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "OriginalUnlockedDatabaseExists");
                    // Loads the backup data before the history query below.
                    historyManager.GetBackupData(false);
                    // int.MaxValue asks for every entry, not a fixed number of recent ones.
                    var backupHistories = historyManager.GetLatestHistoryEntries(int.MaxValue, Contracts.Data.Controllers.BaseResult.StoreInUnlockedDb, false).ToList();

                    // A readable database with no entries counts as nothing to restore.
                    if (backupHistories.Count == 0)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Version Count = 0");
                        details.RestoreStatus = VirtualMachineRestoreDetails.VirtualMachineRestoreStatus.CannotRestore_NoVersions;
                    }
                    else
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Version Count > 0");
                        details.RestoreStatus = VirtualMachineRestoreDetails.VirtualMachineRestoreStatus.Restoreable;
                        // The VM, cluster and host identity comes from the first entry in the
                        // order the history manager returned.
                        details.EcHash = backupHistories[0].ECHash;
                        details.VirtualMachineName = backupHistories[0].VirtualMachineName;
                        details.VirtualMachineSystemId = backupHistories[0].VirtualMachineID;
                        details.ClusterId = backupHistories[0].ClusterID;
                        details.ClusterName = backupHistories[0].ClusterName;
                        details.HostId = backupHistories[0].HostID;
                        details.HostName = backupHistories[0].HostName;
                        details.HostType = backupHistories[0].HostType;
                        details.VirtualMachineHardwareVersion = backupHistories[0].VirtualMachineHardwareVersion;
                        // Only entries that are not marked Maintained are listed, and repeated
                        // timestamps are dropped. For example, unmaintained entries T1, T1, T2
                        // give Versions [T1, T2] and two VersionDetails. If every entry is
                        // maintained, the status stays Restoreable with no versions.
                        foreach (BackupHistory bh in backupHistories)
                        {
                            if (bh.Maintained == false)
                            {
                                if (!details.Versions.Contains(bh.VersionTimestamp))
                                {
                                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Listing Version: " + bh.VersionTimestamp);
                                    details.Versions.Add(bh.VersionTimestamp);
                                    // RealmId is the repository's currently selected realm, so
                                    // each version records the realm it was read from.
                                    details.VersionDetails.Add( new VersionDetails { Version = bh.VersionTimestamp, VersionFormat = bh.BackupVersionFormat,  TimezoneOffset = bh.TimezoneOffset, TimezoneId = bh.TimezoneId, CustomerId = customerId, RealmId = repoProvider.SelectedRealmId });
                                }

                            }
                        }
                    }
                }
                else if (historyManager.OriginalLockedDatabaseExists)
                {
                    // A locked database with an active lock cannot be read, so the history is
                    // skipped. Identity is pieced together from file names in the VM folder
                    // instead.
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "OriginalLockedDatabaseExists");
                    details.RestoreStatus = VirtualMachineRestoreDetails.VirtualMachineRestoreStatus.UsedByAnotherProduct_MightHaveRestorables;

                    try
                    {
                        // Takes the first file name ending in ".details_host.dat" and strips the
                        // extension twice. For example, "h1.details_host.dat" becomes
                        // "h1.details_host" and then "h1". If anything fails, the error is logged
                        // and HostId is left unset.
                        details.HostId = Path.GetFileNameWithoutExtension(
                            Path.GetFileNameWithoutExtension(
                                Paths.GetFileName(
                                    FolderSearch.GetFilePattern(virtualMachineDirectory, "*")
                                        .FirstOrDefault(x => x.EndsWith(".details_host.dat")))));
                    }
                    catch (Exception ex)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "HostID could not be resolved from the Backup Drive file", ex);
                    }

                    try
                    {
                        // Uses the same double strip on the first ".details_cluster.dat" file. For
                        // example, "c1.details_cluster.dat" becomes "c1".
                        details.ClusterId = Path.GetFileNameWithoutExtension(
                            Path.GetFileNameWithoutExtension(
                                Paths.GetFileName(
                                    FolderSearch
                                        .GetFilePattern(virtualMachineDirectory, "*")
                                        .FirstOrDefault(x => x.EndsWith(".details_cluster.dat")))));
                    }
                    catch (Exception ex)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "ClusterID could not be resolved from the Backup Drive file", ex);
                    }

                    // The last segment of the VM folder path is used as the VM id.
                    details.VirtualMachineSystemId = Path.GetFileName(virtualMachineDirectory);
                    // No history was read, so the host name is set to the localized unknown-host
                    // text.
                    details.HostName = UiStrings.str_UnknownHost;
                }
                else
                {
                    // Neither database file exists, so the VM is reported as having nothing to
                    // restore.
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "BackupDataDoesNotExist");
                    details.RestoreStatus = VirtualMachineRestoreDetails.VirtualMachineRestoreStatus.CannotRestore_NoVersions;
                }

                // This runs after all three branches, including a Restoreable result whose history
                // entry has an empty name. The VM name is then taken from a details file.
                if (string.IsNullOrEmpty(details.VirtualMachineName))
                {
                    try
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Unable to get Vm Details.  Try and build vm details manually.");
                        var detailFiles = FolderSearch.GetFilePattern(virtualMachineDirectory,
                            "*.details.dat");
                        // A sequence that is already a list is reused. Otherwise it is
                        // materialized once, so that Any and the indexing below do not repeat the
                        // folder search.
                        var list = detailFiles as IList<string> ?? detailFiles.ToList();
                        if (detailFiles != null && list.Any())
                        {

                            // Every ".details.dat" occurrence is removed from the first match. For
                            // example, "MyVm.details.dat" becomes "MyVm".
                            details.VirtualMachineName = Paths.GetFileName(list[0]).Replace(".details.dat", "");

                        }

                    }
                    catch (Exception ex)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Unable to get Vm Details manually - ignoring error.", ex);

                    }
                }
            }
            catch (Exception ex)
            {
                // Fields set before the failure, such as SourcePath or RestoreStatus, are kept,
                // and only the status is overwritten.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Error Processing 2: " + virtualMachineDirectory, ex);
                details.RestoreStatus = VirtualMachineRestoreDetails.VirtualMachineRestoreStatus.CannotRestore_Exception;
            }
            finally
            {
                //Delete tempPath Directory
                try
                {
                    // Cleanup runs on success and on failure alike. A delete error is only logged,
                    // so it never replaces the result being returned.
                    if (!string.IsNullOrEmpty(tempPath) && FolderOp.Exists(tempPath))
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Cleaning up Temporary Directory: " + tempPath);
                        FolderOp.Delete(tempPath);
                    }
                }
                catch (Exception ex)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to delete Temporary Directory: ", ex);
                    //eat the exception
                }
            }

            return details;
        }

        /// <summary>
        /// Builds restore details for one non-VM entity through a custom file entry manager chosen
        /// for that entity. Unlike the VM version, it returns null on any failure, and callers skip
        /// null results. The caller must have selected the entity's realm beforehand.
        /// </summary>
        public static EntityRestoreDetails ProcessEntityDirectory(RepositoryProvider repoProvider,
            string entityDirectory, BackupLocation backupLocation, EntityIdentifier entity, IOffsiteServerProviderFactory providerFactory,
            Contracts.Interfaces.Logging.ILogProvider logger)
        {
            // The method info is captured once and reused for both Trace and TraceWarning.
            var methodName = MethodBase.GetCurrentMethod();
            logger.Trace(methodName.Name, entityDirectory);
            // The GUID-named folder isolates this call's working files and is removed in the
            // finally block.
            var tempPath = Paths.CombineMultiple(providerFactory.ProfileFolderProvider.TempFolder, Guid.NewGuid().ToString());
            EntityRestoreDetails details = null;
            try
            {
                FolderOp.Create(tempPath);
                CustomFileEntryManagerFactory factory = new CustomFileEntryManagerFactory(providerFactory, logger);
                var customFileEntryManager = factory.GetCustomFileEntryManager(entity, repoProvider, tempPath);
                // ToList enumerates the versions immediately, while the temporary folder still
                // exists, before the finally block deletes it.
                List<ICustomFileEntry> customFileEntries = customFileEntryManager.GetRestoreableVersions().ToList();
                details = new EntityRestoreDetails()
                {
                    RealmFolderPath = repoProvider.SelectedRealmPathProvider.RealmBasePath,
                    CustomFileEntries = customFileEntries,
                    Entity = entity

                };
            }
            catch (Exception ex)
            {
                // details stays null here, so the caller leaves this entity out of its results.
                logger.TraceWarning(null, methodName, "Error Processing : " + entityDirectory, ex);
            }
            finally
            {
                //Delete tempPath Directory
                try
                {
                    if (!string.IsNullOrEmpty(tempPath) && FolderOp.Exists(tempPath))
                    {
                        logger.Trace(methodName.Name, "Cleaning up Temporary Directory: " + tempPath);
                        FolderOp.Delete(tempPath);
                    }
                }
                catch (Exception ex)
                {
                    logger.TraceWarning(null, methodName, "Failed to delete Temporary Directory: ", ex);
                    //eat the exception
                }
            }

            return details;
        }

        /// <summary>
        /// Returns restore details for entities of one type. The arguments are checked before any
        /// work begins, and those checks throw straight to the caller. After that, failures are
        /// logged per entity, per realm or for the whole location.
        /// </summary>
        public static List<EntityRestoreDetails> GetEntityRestoreDetails(IOffsiteServerProviderFactory providerFactory,
            BackupLocation backupLocation, List<EntityIdentifier> entities, EntityIdentifier.EntityTypes entityTypes, string accountId, Contracts.Interfaces.Logging.ILogProvider logger
           )
        {

            var method = MethodBase.GetCurrentMethod().Name;

            // Listing every virtual machine without a specific entity list is rejected.
            if (entities == null && entityTypes == EntityIdentifier.EntityTypes.VirtualMachine)
            {
                throw new NotSupportedException("Get restoreable versions for VMs is not supported at the moment");
            }

            // Only the first entity's type is compared with entityTypes, so later entities are not
            // checked here. An empty list makes First throw before the try block. For example,
            // entityTypes PhysicalMachine with a VirtualMachine first entity throws
            // InvalidOperationException.
            var entityType = entities?.First().EntityType;
            if (entities != null && entityType != entityTypes)
            {
                throw new InvalidOperationException($"Inconsistent entity types {entityTypes}, {entities.First().EntityType}");
            }
            var entityRestoreDetails = new List<EntityRestoreDetails>();

            try
            {

                IConfigurationProvider configProvider = providerFactory.DedupProvider.CreateConfigurationProvider(providerFactory.ProfileFolderProvider, logger);
                using (IDisposableTemporaryFolderProvider disposableTempFolderProvider = providerFactory.GetIDisposableTempFolderProvider(logger, "", ""))
                {
                    RepositoryProvider repoProvider = new RepositoryProvider(backupLocation, configProvider, disposableTempFolderProvider.FolderPath, logger, FileAndFolderNames.V7SBasePath);
                    // The deadline takes the configuration provider's short lock timeout and is
                    // passed to Open as its time limit.
                    Deadline deadline = new Deadline(configProvider.DedupFileLockShortTimeout);
                    repoProvider.Open(FileMode.Open, deadline); 

                    // This method always reads AOS-specific or unselected realms, limited to the
                    // requested entity type.
                    var allRealmDetails = repoProvider.GetAllEntityTypeRealms(
                        RepositoryProvider.BackupPartitionType.AosSpecificRealmsOrNotSelected, entityTypes);



                    foreach (RealmDetails realmDetail in allRealmDetails)
                    {

                        try
                        {
                            logger.Trace(method, $"Processing realm {realmDetail.RealmId}");
                            repoProvider.SelectRealm(realmDetail.RealmId, FileMode.Open);
                            // The tracking file is opened read-only under a lock and released at
                            // the end of each realm.
                            using (var trackingFile = repoProvider.LockAndOpenTrackingFile(FileMode.Open, FileAccess.Read))
                            {
                                var recordsRead = trackingFile.UpdateAndReadAll();
                                // Reads EntityList-category records, not the Entity records the VM
                                // path uses.
                                var entityRecordPayloads = recordsRead.Where(x => x.Category == Categories.EntityList)
                                    .Select(x => (EntityPayload)x.Payload);
                                foreach (var entityRecordPayload in entityRecordPayloads)
                                {
                                    // This is specific-entity mode: every requested entity is
                                    // compared with every record. Only physical machines are
                                    // handled. Any other requested type throws
                                    // NotImplementedException, which is logged for that entity
                                    // alone.
                                    if (!string.IsNullOrEmpty(accountId) && entities != null)  // they want just this one system based on the guid input
                                    {
                                        foreach (var currentEntity in entities)
                                        {
                                            try
                                            {
                                                if (currentEntity.EntityType == EntityIdentifier.EntityTypes.PhysicalMachine)
                                                {

                                                    // The record's entity is cast directly. A record
                                                    // holding another identifier type throws here, and
                                                    // the per-entity catch logs it.
                                                    PhysicalMachineIdentifier currentPmEntity =
                                                        (PhysicalMachineIdentifier)entityRecordPayload.Entity;
                                                    PhysicalMachineIdentifier newEntity =
                                                        (PhysicalMachineIdentifier)currentEntity;
                                                    // A match needs the record's customer to equal
                                                    // accountId and its PmId to equal the requested one,
                                                    // both ignoring case. For example, accountId "A"
                                                    // with requested "p1" matches a record with customer
                                                    // "a" and PmId "P1".
                                                    if (!currentPmEntity.CustomerId.Equals(accountId, StringComparison.OrdinalIgnoreCase) || !currentPmEntity.PmId.Equals(newEntity.PmId, StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        continue;
                                                    }

                                                    // The folder and the details are built from the
                                                    // record's identifier, not from the requested one.
                                                    var entityFolder = repoProvider.SelectedRealmPathProvider.GetEntityFolder(currentPmEntity);
                                                    EntityRestoreDetails details = ProcessEntityDirectory(repoProvider, entityFolder , backupLocation, currentPmEntity, providerFactory, logger);
                                                    if (details != null)
                                                    {
                                                        entityRestoreDetails.Add(details);
                                                    }
                                                }
                                                else
                                                {
                                                    throw new NotImplementedException(
                                                        $"{currentEntity.EntityType} support is not yet implemented");
                                                }

                                            }
                                            catch (Exception ex)
                                            {

                                                logger.Trace(method, $"Could not process entity: {currentEntity}", ex);
                                            }
                                        }

                                        // Skips the general switch so that non-requested records
                                        // are not added.
                                        continue;
                                    }


                                    // the caller does not care about a specific machine just give what we have 


                                    switch (entityTypes)
                                    {
                                        // This is general mode: every record of the requested type
                                        // is taken if its customer equals accountId. A null
                                        // accountId matches nothing. Failures in this switch are
                                        // caught only at realm level, so one failing record ends
                                        // the rest of that realm.
                                        case EntityIdentifier.EntityTypes.PhysicalMachine:
                                            {
                                                var customerId = ((PhysicalMachineIdentifier)entityRecordPayload.Entity)
                                                    .CustomerId;
                                                if (!customerId.Equals(accountId, StringComparison.OrdinalIgnoreCase))
                                                {
                                                    logger.Trace(method, $"Skipping : {entityRecordPayload} as customer id does not match {accountId}");
                                                    // This continue moves on to the next record, not out
                                                    // of the switch.
                                                    continue;
                                                }
                                                var entityFolder = repoProvider.SelectedRealmPathProvider.GetEntityFolder(entityRecordPayload.Entity);
                                                EntityRestoreDetails details = ProcessEntityDirectory(repoProvider, entityFolder,
                                                    backupLocation, entityRecordPayload.Entity, providerFactory, logger);
                                                if (details != null)
                                                {
                                                    entityRestoreDetails.Add(details);
                                                }
                                                break;
                                            }
                                        // Reached only when entities was given and accountId is
                                        // null or empty, since other combinations are rejected
                                        // earlier or take the specific-entity path. The customer
                                        // check below therefore compares against that empty value.
                                        case EntityIdentifier.EntityTypes.VirtualMachine:
                                            {
                                                var customerId = ((VirtualMachineIdentifier)entityRecordPayload.Entity)
                                                    .CustomerId;

                                                if (!customerId.Equals(accountId, StringComparison.OrdinalIgnoreCase))
                                                {
                                                    {
                                                        logger.Trace(method, $"Skipping : {entityRecordPayload} as customer id does not match {accountId}");
                                                        continue;
                                                    }
                                                }

                                                var entityFolder = repoProvider.SelectedRealmPathProvider.GetEntityFolder(entityRecordPayload.Entity);
                                                EntityRestoreDetails details = ProcessEntityDirectory(repoProvider,
                                                    entityFolder, backupLocation, entityRecordPayload.Entity, providerFactory, logger);
                                                if (details != null)
                                                {
                                                    entityRestoreDetails.Add(details);
                                                }
                                                break;
                                            }
                                        // Any other entity type throws. The realm-level catch logs
                                        // it and abandons the realm.
                                        default:

                                            throw new NotSupportedException($"Entity type {entityTypes} is not supported");
                                    }

                                }
                            }



                        }
                        catch (Exception ex)
                        {
                            // Logs the realm failure and continues with the next realm, keeping
                            // details already gathered.
                            logger.Trace(method, $"Could not process Realm ID {realmDetail.RealmId}", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Location-level failures, such as Open or the realm listing, are logged, and
                // whatever was collected is returned.
                logger.Trace(method, $"Could not process backup location {backupLocation}", ex);
            }

            return entityRestoreDetails;
        }

    }
}
