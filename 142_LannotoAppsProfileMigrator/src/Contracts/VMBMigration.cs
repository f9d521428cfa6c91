/*
 * Carries an older (V8) virtual machine backup installation over to the V9 profile layout by
 * overriding the migration steps of MigrationBase, which supplies the profile folder provider and
 * the shared fields used here. Every override works on paths fixed in the constructor. The config
 * and VM summary databases are rebuilt in temp folders from copies of the V8 files, and only
 * ReplaceDatabases copies those finished temp databases over the live V9 ones and removes the temp
 * folders. Steps that use V9ConfigDatabasePath directly (license renewal, the migrated flag, Azure
 * container creation) see migrated data only after that replacement. The database steps rethrow
 * failures, while installer copying and container creation log them and carry on.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Lannoto.Apps.ProfileMigrator.Helpers;
using Lannoto.Base.Utilities.FileSystem;
using Lannoto.Common.ProfileMigrator;
using Lannoto.Common.ProfileMigrator.Contracts;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.ProfileMigration;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Resources.Strings;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Azure.Storage.Blobs;
using MoreLinq.Extensions;

namespace Lannoto.Apps.ProfileMigrator.Contracts
{
    public class VMBMigration : MigrationBase
    {
        /// <summary>
        /// Names handed to the base class for the V9 side. Unlike the V8 list below, these carry no
        /// .exe suffix.
        /// </summary>
        private static readonly string[] v9ServiceNames =
        {
            "Vellarel.VMBackup.SubAgent1", "Vellarel.VMBackup.SubAgent2", "Vellarel.VMBackup.UI",
            "Vellarel.VMBackup.Rest", "Vellarel.VMBackup.Engine"
        };

        /// <summary>
        /// V8 counterparts passed to the base constructor. These are executable file names, and
        /// there are six of them against five V9 names.
        /// </summary>
        private static readonly string[] v8ServiceNames =
        {
            "Lannoto.SubAgent.exe", "Lannoto.SubAgent.N2.exe", "Lannoto.UI.Service.exe", "Lannoto.RestService.exe",
            "Lannoto.Agent.exe", "Lannoto.HyperV.WAN.RemoteService.exe"
        };

        /// <summary>
        /// File name of the V8 installer. It is used as the source name, as the destination name in
        /// the new profile, and as the MSI that msiexec uninstalls.
        /// </summary>
        private readonly string V8MSIFileName;
        /// <summary>
        /// Container name created in every Azure storage account found among the V9 backup
        /// locations.
        /// </summary>
        private readonly string AzureDefaultContainerName;

        /// <summary>
        /// Original V8 config database. It is only ever copied, never opened, so the V8 file stays
        /// unchanged by the schema upgrade.
        /// </summary>
        private readonly string V8ConfigDatabasePath;
        private readonly string V9ConfigDatabasePath;
        /// <summary>
        /// Both temp config databases sit in the same "temp" folder under the provider's config
        /// data folder. ReplaceDatabases later deletes that folder as a whole.
        /// </summary>
        private readonly string TempV8ConfigDatabasePath;
        private readonly string TempV9ConfigDatabasePath;
        private readonly string TempV9ConfigDatabaseFolderPath;

        /// <summary>
        /// Same pattern as the config paths, for the virtual machine summary database under the
        /// cache and summary folders.
        /// </summary>
        private readonly string V8VMSummaryDatabasePath;
        private readonly string TempV8VMSummaryDatabasePath;
        private readonly string TempV9VMSummaryDatabasePath;
        private readonly string TempV9VMSummaryDatabaseFolderPath;
        /// <summary>
        /// Static, but assigned on every construction. It is read only by UninstallV8 to decide
        /// whether the V8 product must stay installed.
        /// </summary>
        private static ProfileMigrationSupport obsProfileMigrationStatus;

        /// <summary>
        /// Builds every path once from the provider. For example, TempV9ConfigDatabasePath becomes
        /// ConfigDataFolder\temp\temp_v9_ followed by the config database file name, and the V8
        /// copy gets a temp_v8_ prefix in the same folder.
        /// </summary>
        public VMBMigration(IProfileFolderProvider profileFolderProvider,
            ProfileMigratorStarter profileMigratorStarter) : base(profileFolderProvider, profileMigratorStarter,
            v8ServiceNames, v9ServiceNames)
        {
            V8MSIFileName = "backup.msi";

            AzureDefaultContainerName = "vmb-v9";

            V9ConfigDatabasePath = Path.Combine(profileFolderProvider.ProfileFolderParent,
                FileAndFolderNames
                    .ProfileFolderConfigDataFolder,
                FileAndFolderNames.ProfileFolderConfigDatabasePath);

            // Queried once here rather than at uninstall time, so a status change after
            // construction is not seen by UninstallV8.
            obsProfileMigrationStatus = profileMigrationProvider.GetOBSV8ProfileMigrationStatus();

            V8ConfigDatabasePath = Path.Combine(profileFolderProvider.ProfileFolderParentV8,
                FileAndFolderNames.ProfileFolderConfigDataFolder,
                FileAndFolderNames.ProfileFolderConfigDatabasePath);
            
            TempV9ConfigDatabaseFolderPath = Path.Combine(profileFolderProvider.ConfigDataFolder,
                "temp");
            TempV9ConfigDatabasePath = Path.Combine(TempV9ConfigDatabaseFolderPath,
                "temp_v9_" + FileAndFolderNames.ProfileFolderConfigDatabasePath);
            TempV8ConfigDatabasePath = Path.Combine(TempV9ConfigDatabaseFolderPath,
                "temp_v8_" + FileAndFolderNames.ProfileFolderConfigDatabasePath);


            V8VMSummaryDatabasePath = Path.Combine(profileFolderProvider.ProfileFolderParentV8,
                FileAndFolderNames.ProfileFolderBackupDataFolderCache,
                FileAndFolderNames.ProfileFolderBackupDataFolderSummary,
                FileAndFolderNames.ProfileFolderVirtualMachineSummaryDatabasePath);

            TempV9VMSummaryDatabaseFolderPath = Path.Combine(profileFolderProvider.BackupDataFolderSummary, "temp");
            TempV9VMSummaryDatabasePath = Path.Combine(TempV9VMSummaryDatabaseFolderPath,
                "temp_v9_" + FileAndFolderNames.ProfileFolderVirtualMachineSummaryDatabasePath);
            TempV8VMSummaryDatabasePath = Path.Combine(TempV9VMSummaryDatabaseFolderPath,
                "temp_v8_" + FileAndFolderNames.ProfileFolderVirtualMachineSummaryDatabasePath);
        }

        /// <summary>
        /// Ignores the path argument and always archives the V8 profile parent folder.
        /// </summary>
        public override void ArchiveV8Profile(string path = null)
        {
            base.ArchiveV8Profile(profileFolderProvider.ProfileFolderParentV8);
        }

        /// <summary>
        /// As with archiving, the caller's parentPath is ignored and the V8 profile parent is used.
        /// deleteArchiveWhenDone is passed through unchanged.
        /// </summary>
        public override void UnzipV8Profile(string parentPath = null, bool deleteArchiveWhenDone = true)
        {
            base.UnzipV8Profile(profileFolderProvider.ProfileFolderParentV8, deleteArchiveWhenDone);
        }

        /// <summary>
        /// Creates the default container in each Azure backup location stored in the live V9 config
        /// database. A failure for one location is recorded and does not stop the others. A failure
        /// in reading the locations is only traced, so the method never throws.
        /// </summary>
        public override void CreateAzureContainers()
        {
            try
            {
                Tracer.Trace("Starting process to create default azure containers", this, nameof(CreateAzureContainers));

                // Reads the V9 path, not the temp database, so it finds the migrated locations
                // only after ReplaceDatabases has copied them into place.
                var backupLocations = DatabaseHelper.GetAzureBackupLocations(V9ConfigDatabasePath);

                // Locations are handled concurrently. The loop therefore writes only to
                // failedAzureContainerCreations, whose TryAdd is safe to call from several
                // threads.
                Parallel.ForEach(backupLocations, backupLocation =>
                {
                    try
                    {
                        Tracer.Trace(
                            $"Calling Azure to create container for backup location id {backupLocation.ID} and storage account {backupLocation.Credential.Username}",
                            this, nameof(CreateAzureContainers));

                        // The credential's Password is passed to the BlobServiceClient constructor
                        // that takes a connection string. The Username appears only in the trace
                        // text. The status is a nullable int and prints as empty when no raw
                        // response is available.
                        var createBlobContainerStatus = new BlobServiceClient(backupLocation.Credential.Password)
                            .CreateBlobContainer(AzureDefaultContainerName)?.GetRawResponse()?.Status;

                        Tracer.Trace($"Container create status code: {createBlobContainerStatus} for storage account {backupLocation.Credential.Username}",
                            this, nameof(CreateAzureContainers));
                        
                        Tracer.Trace(
                            $"Finished call to Azure to create container for backup location id {backupLocation.ID} and storage account {backupLocation.Credential.Username}",
                            this, nameof(CreateAzureContainers));
                    }
                    catch (Exception e)
                    {
                        // The Azure SDK throws when the container already exists, so such a
                        // location also ends up here and is recorded as failed.
                        Tracer.Trace(
                            $"An error occurred while trying to create container of backup location id {backupLocation.ID} and storage account {backupLocation.Credential.Username}. Continuing with the others...",
                            e,
                            this, nameof(CreateAzureContainers));

                        // Keyed by location ID. TryAdd returns false only if that ID is already in
                        // the collection, which is then logged as an error.
                        if (!failedAzureContainerCreations.TryAdd(backupLocation.ID, backupLocation))
                        {
                            Tracer.Error(
                                $"Failed to add backup location to the failed azure container creation list", this,
                                nameof(CreateAzureContainers));
                        }
                    }
                });

                Tracer.Trace("Finished process to create default azure containers", this, nameof(CreateAzureContainers));
            }
            catch (Exception e)
            {
                Tracer.Trace("An error occurred while creating the default azure containers", e, this,
                    nameof(CreateAzureContainers));
            }
        }

        /// <summary>
        /// Delegates to DatabaseHelper against the live V9 config database, using the base class's
        /// product brand manager. Unlike the database migrations, this method has no catch, so any
        /// exception reaches the caller.
        /// </summary>
        public override void RenewV8Licenses()
        {
            Tracer.Trace("Starting process to renew v8 licenses", this, nameof(RenewV8Licenses));
            DatabaseHelper.RenewV8LicensesToV9(productBrandManager, V9ConfigDatabasePath);
            Tracer.Trace("Finished process to renew v8 licenses", this, nameof(RenewV8Licenses));
        }


        /// <summary>
        /// Copies the V8 MSI into the installers folder of the new profile. UninstallV8 later looks
        /// for it under the new profile parent.
        /// </summary>
        public override void CopyV8Installers()
        {
            try
            {
                Tracer.Trace("Starting copying process of the v8 installer", this, nameof(CopyV8Installers));

                // Both parent paths go through the same FileUtilities call before combining, so
                // old and new installer paths are built the same way.
                var fixedOldProfileFolderParent =
                    FileUtilities.RemoveFinalSlashFromPath(profileFolderProvider.ProfileFolderParentV8);
                var fixedNewProfileFolderParent =
                    FileUtilities.RemoveFinalSlashFromPath(profileFolderProvider.ProfileFolderParent);
                var oldInstallersPath = Path.Combine(fixedOldProfileFolderParent, FileAndFolderNames.InstallersFolder);
                var newInstallersPath = Path.Combine(fixedNewProfileFolderParent, FileAndFolderNames.InstallersFolder);
                var msiInstallerV8Path = Path.Combine(oldInstallersPath, V8MSIFileName);

                // A missing V8 MSI is not an error. The method returns early, and a later
                // UninstallV8 would then point msiexec at a file that was never copied.
                if (!File.Exists(msiInstallerV8Path))
                {
                    Tracer.Trace(
                        $"V8 MSI Installer not found at '{msiInstallerV8Path}', skipping copying of installers", this,
                        nameof(CopyV8Installers));
                    return;
                }

                // CreateDirectory does nothing if the folder already exists, so this line is safe
                // to repeat.
                Directory.CreateDirectory(newInstallersPath);
                var msiInstallerV9Path = Path.Combine(newInstallersPath, V8MSIFileName);
                Tracer.Trace($"Copying installer from '{msiInstallerV8Path}' to '{msiInstallerV9Path}'", this,
                    nameof(CopyV8Installers));
                // Copy without overwrite throws if the new profile already holds the MSI. The
                // outer catch traces that failure and returns normally.
                File.Copy(msiInstallerV8Path, msiInstallerV9Path);

                Tracer.Trace("Finished copying process of the v8 installer", this, nameof(CopyV8Installers));
            }
            catch (Exception e)
            {
                Tracer.Trace("An error occurred while copying the V8 Installers", e, this, nameof(CopyV8Installers));
            }
        }

        /// <summary>
        /// Removes the V8 product through msiexec, unless the migration status shows that the V8
        /// profile is still supported or still connected. In that case the installation is left in
        /// place.
        /// </summary>
        public override void UninstallV8()
        {
            Tracer.Trace("Starting to uninstall VMBackup V8", this, nameof(UninstallV8));
            if (obsProfileMigrationStatus.IsV8ProfileSupported || obsProfileMigrationStatus.IsOBSConnectedToCMC)
            {
                Tracer.Trace("Skipping uninstall since AOS is installed", this, nameof(UninstallV8));
                Tracer.Trace(
                    $"Skipping uninstall because 'IsV8ProfileSupported:{obsProfileMigrationStatus.IsV8ProfileSupported} or IsAOSConnectedToCMC:{obsProfileMigrationStatus.IsOBSConnectedToCMC}'",
                    this, nameof(UninstallV8));
                
                return;
            }

            // The MSI is expected under the new profile parent, where CopyV8Installers placed its
            // copy, not under the V8 profile.
            var msiInstallerPath = Path.Combine(
                FileUtilities.RemoveFinalSlashFromPath(profileFolderProvider.ProfileFolderParent),
                profileFolderProvider.InstallersFolder, V8MSIFileName);

            // These msiexec switches run a quiet uninstall (/x) with no UI (/qn) and suppress any
            // reboot (/norestart).
            var parameters = $" /qn /norestart /x \"{msiInstallerPath}\"";

            var process = new System.Diagnostics.Process
            {
                StartInfo =
                {
                    FileName = "msiexec.exe",
                    WorkingDirectory = Environment.CurrentDirectory,
                    Arguments = parameters
                }
            };

            process.Start();
            // Blocks until msiexec exits. The exit code is not checked, so a failed uninstall
            // still logs as finished.
            process.WaitForExit();
            Tracer.Trace("Finished uninstalling VMBackup V8", this, nameof(UninstallV8));
        }

        /// <summary>
        /// Writes the migrated flag into the live V9 config database. Exceptions are not caught
        /// here.
        /// </summary>
        public override void MarkInstallationAsMigrated()
        {
            Tracer.Trace("Starting process to mark installation as migrated", this,
                nameof(MarkInstallationAsMigrated));

            DatabaseHelper.InsertOrUpdateMigratedFlag(V9ConfigDatabasePath);
            
            Tracer.Trace("Finished process to mark installation as migrated", this, nameof(MarkInstallationAsMigrated));
        }

        /// <summary>
        /// Builds a fresh V9 config database in the temp folder and fills it from an upgraded copy
        /// of the V8 database. The result stays in the temp folder until ReplaceDatabases copies it
        /// over the live database. Any failure is traced and rethrown.
        /// </summary>
        public override void MigrateConfigDatabase()
        {
            try
            {
                Tracer.Trace("Starting Config Database Migration", this, nameof(MigrateConfigDatabase));

                if (!Directory.Exists(TempV9ConfigDatabaseFolderPath))
                {
                    Directory.CreateDirectory(TempV9ConfigDatabaseFolderPath);
                }

                // A temp V9 file left by an earlier run is deleted, so that the schema is created
                // on an empty database rather than on top of old data.
                if (File.Exists(TempV9ConfigDatabasePath))
                {
                    Tracer.Trace(
                        $"Temporary V9 Config Database file already exists at location {TempV9ConfigDatabasePath}, deleting to start fresh.",
                        this,
                        nameof(MigrateConfigDatabase));
                    File.Delete(TempV9ConfigDatabasePath);
                }

                Tracer.Trace("Creating a temporary Config Database to migrate data into", this,
                    nameof(MigrateConfigDatabase));
                DatabaseHelper.GetConfigDatabase(TempV9ConfigDatabasePath).CreateConfigSchema();

                Tracer.Trace(
                    $"Copying v8 Config Database to a temporary folder {TempV8ConfigDatabasePath}",
                    this, nameof(MigrateConfigDatabase));
                // The overwrite flag lets a stale temp V8 copy be replaced. Working on the copy
                // keeps the original V8 database untouched by the schema update below.
                File.Copy(V8ConfigDatabasePath, TempV8ConfigDatabasePath, true);

                Tracer.Trace("Updating v8 Config Database Schema Tables", this, nameof(MigrateConfigDatabase));
                // The V8 copy must be upgraded before the data move, so that its tables match what
                // MoveConfigDatabaseDataV8toV9 reads.
                DatabaseHelper.UpdateConfigDatabaseTables(TempV8ConfigDatabasePath);

                Tracer.Trace("Copying Data from v8 to v9 config databases", this, nameof(MigrateConfigDatabase));
                DatabaseHelper.MoveConfigDatabaseDataV8toV9(TempV8ConfigDatabasePath, TempV9ConfigDatabasePath);

                Tracer.Trace("Removing v8 temp database from " + TempV8ConfigDatabasePath, this,
                    nameof(MigrateConfigDatabase));
                // Only the V8 copy is removed. The temp V9 database must survive for
                // ReplaceDatabases.
                File.Delete(TempV8ConfigDatabasePath);

                Tracer.Trace("Finished Config Database Migration", this, nameof(MigrateConfigDatabase));
            }
            catch (Exception e)
            {
                Tracer.Trace("An error occurred while executing the Config Database Migration", e, this,
                    nameof(MigrateConfigDatabase));
                throw;
            }
        }

        /// <summary>
        /// Same sequence as MigrateConfigDatabase, applied to the virtual machine summary database.
        /// Here the V8 copy's schema is upgraded through the VM summary database object rather than
        /// a DatabaseHelper method.
        /// </summary>
        public override void
            VirtualMachineSummaryDatabaseMigration()
        {
            try
            {
                Tracer.Trace("Starting VirtualMachineSummary Database Migration", this,
                    nameof(VirtualMachineSummaryDatabaseMigration));
                if (!Directory.Exists(TempV9VMSummaryDatabaseFolderPath))
                {
                    Directory.CreateDirectory(TempV9VMSummaryDatabaseFolderPath);
                }

                // Clears a temp V9 summary database left by an earlier run, so the new schema
                // starts empty.
                if (File.Exists(TempV9VMSummaryDatabasePath))
                {
                    Tracer.Trace(
                        $"Temporary V9 VirtualMachineSummary Database file already exists at location {TempV9VMSummaryDatabasePath}, deleting to start fresh.",
                        this,
                        nameof(VirtualMachineSummaryDatabaseMigration));
                    File.Delete(TempV9VMSummaryDatabasePath);
                }

                Tracer.Trace("Creating a temporary VirtualMachineSummary Database to migrate data into", this,
                    nameof(VirtualMachineSummaryDatabaseMigration));
                DatabaseHelper.GetVMSummaryDatabase(TempV9VMSummaryDatabasePath).CreateVirtualMachineSummarySchema();

                Tracer.Trace(
                    $"Copying v8 VirtualMachineSummary Database to a temporary folder {TempV8VMSummaryDatabasePath}",
                    this,
                    nameof(VirtualMachineSummaryDatabaseMigration));
                // With overwrite set to true, a leftover temp V8 copy from a failed run does not
                // block this step.
                File.Copy(V8VMSummaryDatabasePath, TempV8VMSummaryDatabasePath,
                    true);

                Tracer.Trace("Updating v8 VirtualMachineSummary Database Schema Tables", this,
                    nameof(VirtualMachineSummaryDatabaseMigration));
                DatabaseHelper.GetVMSummaryDatabase(TempV8VMSummaryDatabasePath)
                    .UpdateVirtualMachineSummarySchema();

                Tracer.Trace("Copying Data from v8 to v9 VirtualMachineSummary databases", this,
                    nameof(VirtualMachineSummaryDatabaseMigration));
                DatabaseHelper.MoveVirtualMachineSummaryDatabaseDataV8toV9(TempV8VMSummaryDatabasePath,
                    TempV9VMSummaryDatabasePath);

                Tracer.Trace("Removing v8 temp database from " + TempV8VMSummaryDatabasePath, this,
                    nameof(VirtualMachineSummaryDatabaseMigration));
                // The temp V9 summary database stays behind for ReplaceDatabases to copy into
                // place.
                File.Delete(TempV8VMSummaryDatabasePath);

                Tracer.Trace("Finished VirtualMachineSummary Database Migration", this,
                    nameof(VirtualMachineSummaryDatabaseMigration));
            }
            catch (Exception e)
            {
                Tracer.Trace("An error occurred while executing the Config Database Migration", e, this,
                    nameof(VirtualMachineSummaryDatabaseMigration));
                throw;
            }
        }

        public override void ReplicationSummaryDatabaseMigration()
        {
            //Replication summary database has several structural changes.
            //We should reset the replication summary database by no migration path.
            //Changes happen in the engine which will dynamically make sure that replication summary db will be recreated in the next cycle.

            try
            {
                // Targets the replication summary database in the new profile, not the V8 one. Its
                // failures are rethrown like those of the other database steps.
                var pathToDatabase = Path.Combine(
                    Path.Combine(profileFolderProvider.ProfileFolderParent,
                        FileAndFolderNames.ProfileFolderBackupDataFolderCache,
                        FileAndFolderNames.ProfileFolderBackupDataFolderSummary),
                    FileAndFolderNames.ProfileFolderReplicationSummaryDatabasePath);

                Tracer.Trace($"Resetting ReplicationSummary databases: {pathToDatabase}", this,
                    nameof(ReplicationSummaryDatabaseMigration));
                DatabaseHelper.ResetReplicationSummaryDatabase(pathToDatabase);
            }
            catch (Exception e)
            {
                Tracer.Trace("An error occurred while executing the Replication Summary Database Migration", e, this,
                    nameof(ReplicationSummaryDatabaseMigration));
                throw;
            }
        }

        /// <summary>
        /// Copies both temp V9 databases over the live ones, then deletes both temp folders
        /// recursively. It must run after both database migrations: if either temp file or folder
        /// is missing, the copy or delete throws, since nothing is caught here.
        /// </summary>
        public override void ReplaceDatabases()
        {
            Tracer.Trace("Starting replacement of temporary databases", this, nameof(ReplaceDatabases));
            var configDatabaseFolderPath =
                Path.Combine(profileFolderProvider.ProfileFolderParent, FileAndFolderNames.ProfileFolderConfigDataFolder);

            var vmSummaryDatabaseFolderPath = Path.Combine(profileFolderProvider.ProfileFolderParent,
                FileAndFolderNames.ProfileFolderBackupDataFolderCache,
                FileAndFolderNames.ProfileFolderBackupDataFolderSummary);

            var configDatabasePath =
                Path.Combine(configDatabaseFolderPath, FileAndFolderNames.ProfileFolderConfigDatabasePath);
            var vmSummaryDatabasePath = Path.Combine(vmSummaryDatabaseFolderPath,
                FileAndFolderNames.ProfileFolderVirtualMachineSummaryDatabasePath);


            Tracer.Trace("Copying and replacing from " + TempV9ConfigDatabasePath + " to " + configDatabasePath, this,
                nameof(ReplaceDatabases));
            // With overwrite set to true, any config database already in the new profile is
            // replaced.
            File.Copy(TempV9ConfigDatabasePath, configDatabasePath, true);

            Tracer.Trace("Copying and replacing from " + TempV9VMSummaryDatabasePath + " to " + vmSummaryDatabasePath,
                this,
                nameof(ReplaceDatabases));
            File.Copy(TempV9VMSummaryDatabasePath, vmSummaryDatabasePath, true);

            var tempConfigDatabaseFolder = Path.Combine(configDatabaseFolderPath, "temp");
            Tracer.Trace(
                "Removing temp folder which contains temp v9 config database: " + tempConfigDatabaseFolder, this,
                nameof(ReplaceDatabases));
            // Recursive delete removes the temp V9 database along with any other file still in
            // that folder.
            Directory.Delete(tempConfigDatabaseFolder, true);

            var tempVMSummaryDatabaseFolder = Path.Combine(vmSummaryDatabaseFolderPath, "temp");
            Tracer.Trace(
                "Removing temp folder which contains temp v9 vmSummary database: " + tempVMSummaryDatabaseFolder, this,
                nameof(ReplaceDatabases));
            Directory.Delete(tempVMSummaryDatabaseFolder, true);

            Tracer.Trace("Finished replacement and cleanup of temporary databases", this, nameof(ReplaceDatabases));
        }


        /// <summary>
        /// Gathers the individual files to move (the replication summary database, plus every file
        /// under the tokens and MSP folders of the V8 profile) and hands them, keyed by full path,
        /// to the shared ProfileMigrator.
        /// </summary>
        public override void MoveRemainingFiles()
        {
            Tracer.Trace("Starting to move the remaining of the files", this, nameof(MoveRemainingFiles));

            // A concurrent dictionary is used because the nested Parallel.ForEach below adds to it
            // from several threads. TryAdd also drops duplicate paths.
            var filesToCopy =
                new System.Collections.Concurrent.ConcurrentDictionary<string, FileAction>();

            var directoriesToCopy = new System.Collections.Generic.List<string>();

            // ProfileMigrator will copy these files over from the old profile to the new
            // We need to copy replication summary database from the old to the new profile
            // because it is on the error while migrating v8 replication logs during the engine startup.

            var summaryFolder = Path.Combine(profileFolderProvider.ProfileFolderParentV8,
                FileAndFolderNames.ProfileFolderBackupDataFolderCache,
                FileAndFolderNames.ProfileFolderBackupDataFolderSummary);

            // Added without an existence check, unlike the directories below, which are skipped
            // when missing.
            filesToCopy.TryAdd(Path.Combine(summaryFolder,
                FileAndFolderNames.ProfileFolderReplicationSummaryDatabasePath), new FileAction());

            // Migrate License Activation Tokens
            directoriesToCopy.Add(Path.Combine(profileFolderProvider.ProfileFolderParentV8,
                FileAndFolderNames.ProfileFolderTokensFolderParent));

            // Migrate MSP tokens for V8 profiles
            directoriesToCopy.Add(Path.Combine(profileFolderProvider.ProfileFolderParentV8,
                FileAndFolderNames.ProfileFolderMspFolder));

            // Example: a tokens folder with three files, including subfolders, and no MSP folder
            // yields four entries, namely those three files plus the replication summary database.
            Parallel.ForEach(directoriesToCopy,
                directory =>
                {
                    if (!Directory.Exists(directory))
                    {
                        Tracer.Trace($"Skipping directory as it does not exist {directory}", this,
                            nameof(MoveRemainingFiles));
                        return;
                    }

                    // The "*.*" pattern with AllDirectories lists files at every depth, so nested
                    // token files are included too.
                    Parallel.ForEach(Directory.GetFiles(directory, "*.*", SearchOption.AllDirectories),
                        file => { filesToCopy.TryAdd(file, new FileAction()); });
                }
            );

            Tracer.Trace("Migrating files and deleting source files", this, nameof(MoveRemainingFiles));
            // Both profile roots are passed so that ProfileMigrator can place each listed file
            // under the new profile. The concurrent dictionary is first turned into a plain
            // dictionary through the MoreLinq ToDictionary extension.
            Lannoto.Common.ProfileMigrator.ProfileMigrator.Migrate(profileFolderProvider.ProfileFolderParentV8,
                profileFolderProvider.ProfileFolderParent,
                filesToCopy.ToDictionary(), null);

            Tracer.Trace("Finished moving the remaining of the files", this, nameof(MoveRemainingFiles));
        }
    }
}
