/*
 * Migrates a v8 profile's databases into a v9 profile by overriding the steps of MigrationBase.
 * The constructor builds the config and VM summary paths, and the temp paths, from the profile
 * folder provider. MigrateConfigDatabase backs up both config databases, upgrades a temp copy of
 * the v8 one and copies its data into v9, keeping the returned mapping tuple in mappedValues. The
 * VM summary and replication summary steps read that tuple, so they depend on
 * MigrateConfigDatabase having run first on the same instance. Other steps create Azure
 * containers, renew licenses, flag the install as migrated, unconfigure VMs in the v8 databases
 * and remove the temp folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.ProfileMigration;
using Lannoto.Contracts.Dto.ProfileMigration;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.ProfileMigration.Helpers;
using Lannoto.Resources.Strings;
using Azure.Storage.Blobs;
using Azure;

namespace Lannoto.Providers.ProfileMigration.Contracts
{
    public class VMBMigration : MigrationBase
    {
        /// <summary>
        /// Container name that CreateAzureContainers asks every Azure backup location to create;
        /// set once in the constructor.
        /// </summary>
        private readonly string AzureDefaultContainerName;
        private readonly string V8ConfigDatabasePath;
        private readonly string V9ConfigDatabasePath;
        private readonly string TempV8ConfigDatabasePath;
        /// <summary>
        /// Temp folders live under the v9 profile's config and summary folders, and each temp v8
        /// copy sits inside one of them with a temp_v8_ prefix, so deleting a folder in
        /// DeleteTempFolders also removes the copy it holds.
        /// </summary>
        private readonly string TempV9ConfigDatabaseFolderPath;
        private readonly string TempV9VMSummaryDatabaseFolderPath;
        private readonly string V8VMSummaryDatabasePath;
        private readonly string TempV8VMSummaryDatabasePath;
        /// <summary>
        /// Three dictionaries returned by MoveConfigDatabaseDataV8toV9 and passed, in the same
        /// order, to both summary database migrations; until MigrateConfigDatabase succeeds, all
        /// three are null.
        /// </summary>
        private (Dictionary<string, string>, Dictionary<string, string>, Dictionary<string, string>) mappedValues;

        /// <summary>
        /// Service names handed to the base constructor, the v8 set first and the v9 set second.
        /// </summary>
        private static readonly string[] v8ServiceNames = new string[] { "Lannoto.Agent.exe" };
        private static readonly string[] ServiceNames = new string[] { "Vellarel.VMBackup.Engine" };

        public VMBMigration(IProfileFolderProvider profileFolderProvider, ProfileMigratorStarter profileMigratorStarter) : base(profileFolderProvider, profileMigratorStarter, v8ServiceNames, ServiceNames)
        {
            AzureDefaultContainerName = "vmb-v9";

            // The v9 path is rooted at ProfileFolderParent and the v8 path at
            // ProfileFolderParentV8, with the same relative folder and file names, so each v8
            // database pairs with its v9 counterpart by swapping only the root.
            V9ConfigDatabasePath = Path.Combine(profileFolderProvider.ProfileFolderParent, FileAndFolderNames.ProfileFolderConfigDataFolder, FileAndFolderNames.ProfileFolderConfigDatabasePath);
            V8ConfigDatabasePath = Path.Combine(profileFolderProvider.ProfileFolderParentV8, FileAndFolderNames.ProfileFolderConfigDataFolder, FileAndFolderNames.ProfileFolderConfigDatabasePath);

            TempV9ConfigDatabaseFolderPath = Path.Combine(profileFolderProvider.ConfigDataFolder, "temp");
            TempV8ConfigDatabasePath = Path.Combine(TempV9ConfigDatabaseFolderPath, "temp_v8_" + FileAndFolderNames.ProfileFolderConfigDatabasePath);

            V8VMSummaryDatabasePath = Path.Combine(profileFolderProvider.ProfileFolderParentV8, FileAndFolderNames.ProfileFolderBackupDataFolderCache, FileAndFolderNames.ProfileFolderBackupDataFolderSummary, FileAndFolderNames.ProfileFolderVirtualMachineSummaryDatabasePath);
            TempV9VMSummaryDatabaseFolderPath = Path.Combine(profileFolderProvider.BackupDataFolderSummary, "temp");
            TempV8VMSummaryDatabasePath = Path.Combine(TempV9VMSummaryDatabaseFolderPath, "temp_v8_" + FileAndFolderNames.ProfileFolderVirtualMachineSummaryDatabasePath);
        }

        public override void CreateAzureContainers()
        {
            try
            {
                Tracer.Trace("Starting process to create default azure containers", this);

                // Locations are read from the v9 config database, not the v8 one.
                var backupLocations = DatabaseHelper.GetAzureBackupLocations(V9ConfigDatabasePath);

                // Each location is handled in parallel, and exceptions are caught per location so
                // one failing account does not stop the rest; Parallel.ForEach returns once every
                // location has been handled.
                Parallel.ForEach(backupLocations, (backupLocation) =>
                {
                    try
                    {
                        Tracer.Trace("Calling Azure to create container for backup location id " + backupLocation.ID + " and storage account " + backupLocation.Credential.Username, this);
                        // The credential's Password is used as the storage connection string,
                        // while Username is only written to the trace.
                        var blobServiceClient = new BlobServiceClient(backupLocation.Credential.Password);
                        Response<BlobContainerClient> response = blobServiceClient.CreateBlobContainer(AzureDefaultContainerName);
                        Tracer.Trace($"Container create status code: {response?.GetRawResponse()?.Status} for storage account {backupLocation.Credential.Username}", this);
                        Tracer.Trace("Finished call to Azure to create container for backup location id " + backupLocation.ID + " and storage account " + backupLocation.Credential.Username, this);
                    }
                    catch (RequestFailedException ex) when (string.Equals(ex?.ErrorCode, "ContainerAlreadyExists", StringComparison.OrdinalIgnoreCase))
                    {
                        // An existing container counts as success: it is logged and the location
                        // is not added to the failed list.
                        Tracer.Trace($"Container Already Exists, status code: {ex?.Status} for storage account {backupLocation.Credential.Username}", this);
                        Tracer.Trace("Finished call to Azure to create container for backup location id " + backupLocation.ID + " and storage account " + backupLocation.Credential.Username, this);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Trace("An error occurred while trying to create container of backup location id " + backupLocation.ID + " and storage account " + backupLocation.Credential.Username + ". Continuing with the others...", ex, this);
                        // Any other failure records the location under its ID in the base's failed
                        // list; when TryAdd returns false the location is only logged as an error.
                        if (!failedAzureContainerCreations.TryAdd(backupLocation.ID, backupLocation))
                        {
                            Tracer.Error("Failed to add backup location to the failed azure container creation list", this);
                        }

                    }
                });

                Tracer.Trace("Finished process to create default azure containers", this);
            }
            catch (Exception ex)
            {
                // Errors outside the per-location loop, such as while reading the locations, are
                // logged and not rethrown.
                Tracer.Trace("An error occurred while creating the default azure containers", ex, this);
            }
        }

        public override bool IsHostAlreadyConfigured()
        {
            // Delegates to the base's profileMigrationProvider.
            return profileMigrationProvider.IsHostAlreadyConfigured();
        }

        public override void RenewV8Licenses()
        {
            Tracer.Trace("Starting process to renew v8 licenses", this);
            DatabaseHelper.RenewV8LicensesToV9(productBrandManager, V9ConfigDatabasePath);
            Tracer.Trace("Finished process to renew v8 licenses", this);
        }

        public override void MarkInstallationAsMigrated()
        {
            Tracer.Trace("Starting process to mark installation as migrated", this);
            DatabaseHelper.InsertOrUpdateMigratedFlag(V9ConfigDatabasePath);
            Tracer.Trace("Finished process to mark installation as migrated", this);
        }

        public override void DeleteTempFolders()
        {
            try
            {
                // Each folder is deleted in its own try block, so a failure on the first does not
                // skip the second; the recursive delete also removes the temp v8 copies inside.
                if (Directory.Exists(TempV9VMSummaryDatabaseFolderPath))
                {
                    Directory.Delete(TempV9VMSummaryDatabaseFolderPath, true);
                }
            }
            catch (Exception ex)
            {
                Tracer.Trace("Failed to Delete " + TempV9VMSummaryDatabaseFolderPath, ex, this);
            }

            try
            {
                if (Directory.Exists(TempV9ConfigDatabaseFolderPath))
                {
                    Tracer.Trace("Removing  " + TempV9ConfigDatabaseFolderPath, this);
                    Directory.Delete(TempV9ConfigDatabaseFolderPath, true);
                }
            }
            catch (Exception ex)
            {
                Tracer.Trace("Failed to Delete " + TempV9ConfigDatabaseFolderPath, ex, this);
            }
        }

        public override void StartServices()
        {
            // Snapshots the migrated v9 config database before services start; if the copy throws,
            // base.StartServices is not reached. ToFileTime gives a tick count, so each run gets
            // its own name, and overwrite is set for a name that already exists.
            File.Copy(V9ConfigDatabasePath, V9ConfigDatabasePath + string.Format("-{0}-post-migration.bak", DateTime.UtcNow.ToFileTime()), true);
            base.StartServices();
        }

        public override List<VirtualMachineMigratable> GetConfiguredButNotBackedUp()
        {
            // Reads the original v8 summary database, not the temp copy made during migration.
            return DatabaseHelper.GetConfiguredButNotBackedUp(V8VMSummaryDatabasePath);
        }

        public override void MigrateConfigDatabase(List<VirtualMachineMigratable> vms)
        {
            try
            {
                Tracer.Trace("Starting Config Database Migration", this);
                if (!Directory.Exists(TempV9ConfigDatabaseFolderPath))
                {
                    Directory.CreateDirectory(TempV9ConfigDatabaseFolderPath);
                }

                // Both originals are backed up before anything changes; each line calls UtcNow
                // separately, so the two stamps can differ.
                File.Copy(V8ConfigDatabasePath, V8ConfigDatabasePath + string.Format("-{0}-migration.bak", DateTime.UtcNow.ToFileTime()), true);
                File.Copy(V9ConfigDatabasePath, V9ConfigDatabasePath + string.Format("-{0}-migration.bak", DateTime.UtcNow.ToFileTime()), true);

                Tracer.Trace("Copying v8 Config Database to a temporary folder " + TempV8ConfigDatabasePath, this);
                // The schema update below runs on this temp copy, so this method leaves the
                // original v8 config database unchanged.
                File.Copy(V8ConfigDatabasePath, TempV8ConfigDatabasePath, true);

                Tracer.Trace("Updating v8 Config Database Schema Tables", this);
                DatabaseHelper.UpdateConfigDatabaseTables(TempV8ConfigDatabasePath);

                Tracer.Trace("Copying Data from v8 to v9 config databases", this);
                // The returned mappings are kept for VirtualMachineSummaryDatabaseMigration and
                // ReplicationSummaryDatabaseMigration.
                mappedValues = DatabaseHelper.MoveConfigDatabaseDataV8toV9(TempV8ConfigDatabasePath, V9ConfigDatabasePath, vms);

                Tracer.Trace("Finished Config Database Migration", this);
            }
            catch (IOException ex)
            {
                // Both catch blocks only log, with different messages, and rethrow with throw, so
                // the caller sees the original exception and stack.
                Tracer.Trace("An error occurred while copying/deleting Config Database", ex, this);
                throw;
            }
            catch (Exception ex)
            {
                Tracer.Trace("An error occurred while executing the Config Database Migration", ex, this);
                throw;
            }

        }

        public override void VirtualMachineSummaryDatabaseMigration()
        {
            try
            {
                Tracer.Trace("Starting VirtualMachineSummary Database Migration", this);
                if (!Directory.Exists(TempV9VMSummaryDatabaseFolderPath))
                {
                    Directory.CreateDirectory(TempV9VMSummaryDatabaseFolderPath);
                }

                Tracer.Trace("Copying v8 VirtualMachineSummary Database to a temporary folder " + TempV8VMSummaryDatabasePath, this);
                // As with the config database, the schema update below runs on a temp copy rather
                // than the v8 original.
                File.Copy(V8VMSummaryDatabasePath, TempV8VMSummaryDatabasePath, true);

                Tracer.Trace("Updating v8 VirtualMachineSummary Database Schema Tables", this);
                DatabaseHelper.GetVMSummaryDatabase(TempV8VMSummaryDatabasePath).UpdateVirtualMachineSummarySchema();

                // The v9 summary path is built here from ProfileFolderParent plus the same
                // relative folders the constructor uses for the v8 path.
                var V9VMSummaryDatabasePath = Path.Combine(Path.Combine(profileFolderProvider.ProfileFolderParent, FileAndFolderNames.ProfileFolderBackupDataFolderCache, FileAndFolderNames.ProfileFolderBackupDataFolderSummary), FileAndFolderNames.ProfileFolderVirtualMachineSummaryDatabasePath);
                Tracer.Trace("Copying Data from v8 to v9 VirtualMachineSummary databases", this);
                // Depends on mappedValues from MigrateConfigDatabase; without that earlier call,
                // the three items passed here are null.
                DatabaseHelper.MoveVirtualMachineSummaryDatabaseDataV8toV9(TempV8VMSummaryDatabasePath, V9VMSummaryDatabasePath, mappedValues.Item1, mappedValues.Item2, mappedValues.Item3);

                Tracer.Trace("Removing v8 temp database from " + TempV8VMSummaryDatabasePath, this);
                // If an earlier step throws, this delete is skipped and the copy stays until
                // DeleteTempFolders removes its folder.
                File.Delete(TempV8VMSummaryDatabasePath);

                Tracer.Trace("Finished VirtualMachineSummary Database Migration", this);
            }
            catch (Exception ex)
            {
                // Logs and rethrows, so a failure here propagates to the caller.
                Tracer.Trace("An error occurred while executing the Config Database Migration", ex, this);
                throw;
            }
        }

        public override void ReplicationSummaryDatabaseMigration()
        {
            try
            {
                var v9ReplicationSummaryDatabasePath = Path.Combine(Path.Combine(profileFolderProvider.ProfileFolderParent, FileAndFolderNames.ProfileFolderBackupDataFolderCache, FileAndFolderNames.ProfileFolderBackupDataFolderSummary), FileAndFolderNames.ProfileFolderReplicationSummaryDatabasePath);
                var v8ReplicationSummaryDatabasePath = Path.Combine(Path.Combine(profileFolderProvider.ProfileFolderParentV8, FileAndFolderNames.ProfileFolderBackupDataFolderCache, FileAndFolderNames.ProfileFolderBackupDataFolderSummary), FileAndFolderNames.ProfileFolderReplicationSummaryDatabasePath);

                Tracer.Trace("Migrating ReplicationSummary databases: " + v9ReplicationSummaryDatabasePath, this);
                // Unlike the VM summary step, no temp copy is made; the helper receives both
                // original paths and the same three mappings.
                DatabaseHelper.ResetReplicationSummaryDatabase(v9ReplicationSummaryDatabasePath, v8ReplicationSummaryDatabasePath, mappedValues.Item1, mappedValues.Item2, mappedValues.Item3);
            }
            catch (Exception ex)
            {
                Tracer.Trace("An error occurred while executing the Replication Summary Database Migration", ex, this);
                throw;
            }
        }

        public override void CleanupDatabase(List<VirtualMachineMigratable> vms)
        {
            try
            {
                var v8ReplicationSummaryDatabasePath = Path.Combine(Path.Combine(profileFolderProvider.ProfileFolderParentV8, FileAndFolderNames.ProfileFolderBackupDataFolderCache, FileAndFolderNames.ProfileFolderBackupDataFolderSummary), FileAndFolderNames.ProfileFolderReplicationSummaryDatabasePath);
                // Works on the original v8 config, VM summary and replication summary databases,
                // not temp copies, for the given vms.
                DatabaseHelper.UnconfigureVirtualMachines(V8ConfigDatabasePath, V8VMSummaryDatabasePath, v8ReplicationSummaryDatabasePath, vms);
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, unlike the migration steps, so a cleanup
                // failure does not propagate to the caller.
                Tracer.Trace("An error occurred while cleaning up Database Migration", ex, this);
            }
        }

        public override void ReplaceDatabases()
        {
        }

        public override void MoveRemainingFiles()
        {
        }
    }
}
