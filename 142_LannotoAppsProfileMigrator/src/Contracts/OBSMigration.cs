/*
 * Adapts the shared migration steps to the offsite-server installation. It supplies two v8 and two
 * v9 service names and points archiving and extraction at the v8 parent folder.
 * MigrateConfigDatabase creates an empty v9 schema in a temp file, copies the v8 database beside
 * it, upgrades the copy's tables and moves its data into the temp v9 file. ReplaceDatabases then
 * copies that file over the live v9 database and deletes the temp folder, so it must follow
 * MigrateConfigDatabase. MarkInstallationAsMigrated writes its flag into the live v9 database, so
 * it must come after the replacement.
 */
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.ProfileMigration;
using Lannoto.Contracts.Interfaces.PathBuilders;
using System.IO;

using Lannoto.Apps.ProfileMigrator.Helpers;
using Lannoto.Resources.Strings;

namespace Lannoto.Apps.ProfileMigrator.Contracts
{
    public class OBSMigration : MigrationBase
    {
        /// <summary>
        /// Static, because the base(...) call in the constructor cannot refer to instance members.
        /// </summary>
        private static readonly string[] v9ServiceNames = ["Vellarel.VMBackup.OffsiteBackupServer", "Vellarel.VMBackup.OffsiteBackupServer.UI"];
        private static readonly string[] v8ServiceNames = ["Lannoto.OffsiteServer.Service.exe", "Lannoto.OffsiteServer.UI.Service.exe"];

        private readonly string V8ConfigDatabasePath;
        private readonly string V9ConfigDatabasePath;
        private readonly string TempV9ConfigDatabasePath;
        private readonly string TempV9ConfigDatabaseFolderPath;
        private readonly string TempV8ConfigDatabasePath;

        public OBSMigration(
            IProfileFolderProvider profileFolderProvider,
            ProfileMigratorStarter profileMigratorStarter)
            : base(profileFolderProvider, profileMigratorStarter, v8ServiceNames, v9ServiceNames)
        {
            // The v8 and v9 live databases share the same subfolder and file name and differ only
            // in their parent folder.
            V8ConfigDatabasePath = Path.Combine(profileFolderProvider.AosFolderParentV8, FileAndFolderNames.ProfileFolderConfigDataFolder, FileAndFolderNames.ProfileFolderConfigDatabasePath);
            V9ConfigDatabasePath = Path.Combine(profileFolderProvider.AosFolderParent, FileAndFolderNames.ProfileFolderConfigDataFolder, FileAndFolderNames.ProfileFolderConfigDatabasePath);

            // Both temp copies go into one "temp" folder and are told apart by their "temp_v9_"
            // and "temp_v8_" prefixes.
            TempV9ConfigDatabaseFolderPath = Path.Combine(profileFolderProvider.AosConfigDataFolder, "temp");
            TempV9ConfigDatabasePath = Path.Combine(TempV9ConfigDatabaseFolderPath, "temp_v9_" + FileAndFolderNames.ProfileFolderConfigDatabasePath);
            TempV8ConfigDatabasePath = Path.Combine(TempV9ConfigDatabaseFolderPath, "temp_v8_" + FileAndFolderNames.ProfileFolderConfigDatabasePath);
        }

        public override void ArchiveV8Profile(string path = null)
        {
            // The path argument is ignored; the v8 parent folder is always used.
            base.ArchiveV8Profile(this.profileFolderProvider.AosFolderParentV8);
        }

        public override void UnzipV8Profile(string parentPath = null, bool deleteArchiveWhenDone = true)
        {
            // The parentPath argument is ignored here as well; only deleteArchiveWhenDone is
            // passed through.
            base.UnzipV8Profile(this.profileFolderProvider.AosFolderParentV8, deleteArchiveWhenDone);
        }

        public override void RenewV8Licenses()
        {
        }

        public override void CopyV8Installers()
        {
        }

        public override void UninstallV8()
        {
            // Extracts the v8 profile back into place while keeping the archive, then restores the
            // recorded v8 service states.
            UnzipV8Profile(null, false);
            RestoreV8Services();
        }

        public override void MigrateConfigDatabase()
        {
            try
            {
                Tracer.Trace("Starting Config Database Migration", this);

                if (!Directory.Exists(this.TempV9ConfigDatabaseFolderPath))
                {
                    Directory.CreateDirectory(this.TempV9ConfigDatabaseFolderPath);
                }

                // Clean database if existent
                if (File.Exists(this.TempV9ConfigDatabasePath))
                {
                    Tracer.Trace($"Temporary V9 Config Database file already exists at location {this.TempV9ConfigDatabasePath}, deleting to start fresh.", this);
                    File.Delete(this.TempV9ConfigDatabasePath);
                }

                Tracer.Trace("Creating a temporary Config Database to migrate data into", this);
                // The fresh temp file receives the v9 schema before any data is moved into it.
                DatabaseHelper.GetAosConfigDatabase(this.TempV9ConfigDatabasePath).CreateConfigSchema();

                Tracer.Trace("Copying v8 Config Database to a temporary folder " + this.TempV8ConfigDatabasePath, this);
                // Overwrites any leftover copy, and the table update below runs on this copy
                // instead of the live v8 database.
                File.Copy(this.V8ConfigDatabasePath, this.TempV8ConfigDatabasePath, true);

                Tracer.Trace("Updating v8 Config Database Schema Tables", this);
                DatabaseHelper.UpdateAosConfigDatabaseTables(this.TempV8ConfigDatabasePath);

                Tracer.Trace("Copying Data from v8 to v9 config databases", this);
                DatabaseHelper.MoveAosConfigDatabaseDataV8toV9(this.TempV8ConfigDatabasePath, this.TempV9ConfigDatabasePath);

                Tracer.Trace("Removing v8 temp database from " + this.TempV8ConfigDatabasePath, this);
                // Only the v8 copy is removed; the temp v9 database stays in place for
                // ReplaceDatabases.
                File.Delete(this.TempV8ConfigDatabasePath);

                Tracer.Trace("Finished Config Database Migration", this);
            }
            catch (System.Exception ex)
            {
                Tracer.Trace("An error occurred while executing the Config Database Migration", ex, this);
                // Rethrown after tracing, so a failed migration stops the caller.
                throw;
            }
        }

        public override void VirtualMachineSummaryDatabaseMigration()
        {
        }

        public override void ReplaceDatabases()
        {
            Tracer.Trace("Starting replacement of temporary databases", this);
            string configPath = Path.Combine(this.profileFolderProvider.AosFolderParent, FileAndFolderNames.ProfileFolderConfigDataFolder);

            Tracer.Trace("Copying and replacing from " + this.TempV9ConfigDatabasePath + " to " + this.V9ConfigDatabasePath, this);
            // Overwrites the live v9 database; File.Copy throws if the temp v9 file is absent, for
            // example when MigrateConfigDatabase has not run.
            File.Copy(this.TempV9ConfigDatabasePath, this.V9ConfigDatabasePath, true);

            var databaseTempFolderToDelete = Path.Combine(configPath, "temp");
            Tracer.Trace("Removing temp folder which contains temp v9 config database: " + databaseTempFolderToDelete, this);
            // Deleted recursively together with its contents; Directory.Delete throws if the
            // folder does not exist.
            Directory.Delete(databaseTempFolderToDelete, true);

            Tracer.Trace("Finished replacement and cleanup of temporary databases", this);
        }

        public override void MoveRemainingFiles()
        {
        }

        public override void MarkInstallationAsMigrated()
        {
            Tracer.Trace("Starting process to mark installation as migrated", this);
            // Writes into the live v9 path; running this before ReplaceDatabases would lose the
            // flag, because that copy overwrites the file.
            DatabaseHelper.InsertOrUpdateMigratedFlag(this.V9ConfigDatabasePath);
            Tracer.Trace("Finished process to mark installation as migrated", this);
        }
    }
}
