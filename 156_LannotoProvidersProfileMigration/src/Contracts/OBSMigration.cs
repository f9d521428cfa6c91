/*
 * Migrates the offsite config database by building a new database in a temporary folder and then
 * swapping it in. The constructor derives the v8 source path, the live v9 path, and two temporary
 * file paths in one temp folder. MigrateConfigDatabase must run first: it creates an empty v9
 * database with the schema, upgrades a copy of the v8 database and moves its data across.
 * ReplaceDatabases then copies that result over the live v9 file and deletes the temp folder, and
 * MarkInstallationAsMigrated writes its flag into the live file. Both service-name lists are
 * passed as null, so the base StopServices and StartServices return without doing anything.
 */
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.ProfileMigration;
using Lannoto.Contracts.Dto.ProfileMigration;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.ProfileMigration.Helpers;
using Lannoto.Resources.Strings;
using System;
using System.Collections.Generic;
using System.IO;

namespace Lannoto.Providers.ProfileMigration.Contracts
{
    public class OBSMigration : MigrationBase
    {
        #region Constants                 
        private readonly string V8ConfigDatabasePath;
        private readonly string V9ConfigDatabasePath;
        private readonly string TempV9ConfigDatabasePath;
        private readonly string TempV9ConfigDatabaseFolderPath;
        private readonly string TempV8ConfigDatabasePath;
        #endregion

        #region Constructors
        /// <summary>
        /// Null service lists make the base stop and start steps no-ops. RestartV8Services also
        /// receives a null list, and its catch logs the resulting exception.
        /// </summary>
        public OBSMigration(IProfileFolderProvider profileFolderProvider, ProfileMigratorStarter profileMigratorStarter)
            : base(profileFolderProvider, profileMigratorStarter, null, null)
        {
            // The v8 and v9 databases share the same relative folder and file name and differ only
            // in the parent folder.
            V8ConfigDatabasePath = Path.Combine(profileFolderProvider.AosFolderParentV8, FileAndFolderNames.ProfileFolderConfigDataFolder, FileAndFolderNames.ProfileFolderConfigDatabasePath);
            V9ConfigDatabasePath = Path.Combine(profileFolderProvider.AosFolderParent, FileAndFolderNames.ProfileFolderConfigDataFolder, FileAndFolderNames.ProfileFolderConfigDatabasePath);
            TempV9ConfigDatabaseFolderPath = Path.Combine(profileFolderProvider.AosConfigDataFolder, "temp");
            // The two temp files differ only by prefix. For a database file named config.db they
            // would be temp_v9_config.db and temp_v8_config.db in the same temp folder.
            TempV9ConfigDatabasePath = Path.Combine(TempV9ConfigDatabaseFolderPath, "temp_v9_" + FileAndFolderNames.ProfileFolderConfigDatabasePath);
            TempV8ConfigDatabasePath = Path.Combine(TempV9ConfigDatabaseFolderPath, "temp_v8_" + FileAndFolderNames.ProfileFolderConfigDatabasePath);
        }
        #endregion

        #region Methods
        #region Inherited

        public override void RenewV8Licenses()
        {            
        }
        
        public override List<VirtualMachineMigratable> GetConfiguredButNotBackedUp()
        {            
            return null;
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

                // A file left by an earlier failed run is removed, so the schema is created in a
                // new, empty database instead of one holding partial data.
                if (File.Exists(TempV9ConfigDatabasePath))
                {
                    Tracer.Trace("Temporary V9 Config Database file already exists at location " + TempV9ConfigDatabasePath + ", deleting to start fresh.", this);
                    File.Delete(TempV9ConfigDatabasePath);
                }

                Tracer.Trace("Creating a temporary Config Database to migrate data into", this);
                var v9TempAos = DatabaseHelper.GetAosConfigDatabase(TempV9ConfigDatabasePath);
                v9TempAos.CreateConfigSchema();

                Tracer.Trace("Copying v8 Config Database to a temporary folder " + TempV8ConfigDatabasePath, this);
                // Overwrite is allowed so that a leftover copy is replaced. All later changes
                // apply to this copy, and the v8 file is only read.
                File.Copy(V8ConfigDatabasePath, TempV8ConfigDatabasePath, true);
                
                Tracer.Trace("Updating v8 Config Database Schema Tables", this);
                // The v8 tables are upgraded before the data move on the next step.
                DatabaseHelper.UpdateAosConfigDatabaseTables(TempV8ConfigDatabasePath);              
                               
                Tracer.Trace("Copying Data from v8 to v9 config databases", this);
                DatabaseHelper.MoveAosConfigDatabaseDataV8toV9(TempV8ConfigDatabasePath, TempV9ConfigDatabasePath);

                Tracer.Trace("Removing v8 temp database from " + TempV8ConfigDatabasePath, this);
                // This copy is removed only on success. If an earlier step throws, it stays in the
                // temp folder until ReplaceDatabases deletes that folder.
                File.Delete(TempV8ConfigDatabasePath);
                
                Tracer.Trace("Finished Config Database Migration", this);
            }
            catch (Exception ex)
            {
                Tracer.Trace("An error occurred while executing the Config Database Migration", ex, this);
                // Unlike the base service methods, this rethrows so the caller can stop the
                // migration, and the bare throw keeps the original stack trace.
                throw;
            }
        }

        public override void VirtualMachineSummaryDatabaseMigration()
        {            
        }

        public override void ReplaceDatabases()
        {
            Tracer.Trace("Starting replacement of temporary databases", this);

            string aosConfigDataFolder = Path.Combine(profileFolderProvider.AosFolderParent, FileAndFolderNames.ProfileFolderConfigDataFolder);

            Tracer.Trace("Copying and replacing from " + TempV9ConfigDatabasePath + " to " + V9ConfigDatabasePath, this);
            // Overwrites the live v9 database. If MigrateConfigDatabase has not produced the temp
            // file, File.Copy throws and nothing is deleted.
            File.Copy(TempV9ConfigDatabasePath, V9ConfigDatabasePath, true);

            var tempFolderPath = Path.Combine(aosConfigDataFolder, "temp");
            Tracer.Trace("Removing temp folder which contains temp v9 config database: " + tempFolderPath, this);
            // A recursive delete, so any leftover temp v8 copy is removed along with the temp v9
            // file.
            Directory.Delete(tempFolderPath, true);

            Tracer.Trace("Finished replacement and cleanup of temporary databases", this);
        }

        public override void MoveRemainingFiles()
        {          
        }

        public override void MarkInstallationAsMigrated()
        {
            Tracer.Trace("Starting process to mark installation as migrated", this);
            // Writes to the live v9 path. It must therefore run after ReplaceDatabases, because
            // that copy would otherwise overwrite the flag.
            DatabaseHelper.InsertOrUpdateMigratedFlag(V9ConfigDatabasePath);
            Tracer.Trace("Finished process to mark installation as migrated", this);
        }
        #endregion

        #endregion
    }    
}
