/*
 * Migrates a v8 installation's SQLite databases into v9 ones and answers yes-or-no questions about
 * their state. It covers the main config, the AOS config, the VM summary and the replication
 * databases. Most methods open a context through GetDatabaseContext or the provider factories at
 * the end, run raw SQL built from strings, and commit. MoveConfigDatabaseDataV8toV9 returns
 * v8-to-v9 id maps for hosts, clusters and VMs, and the summary and replication steps use those
 * maps to rewrite ids, so it has to run first. Copies ATTACH one database file to another and run
 * INSERT ... SELECT with the destination's column list. v8 files are edited in place before being
 * copied.
 */
using Lannoto.Common.Tracing;
using Sources = Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.ProfileMigration;
using Lannoto.Contracts.Dto.ProfileMigration;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.PortalModels.SubscriptionApi.LicenseFunction;
using Lannoto.Providers.Config;
using Lannoto.Providers.Config.Helpers;
using Lannoto.Providers.History.Summary;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.SqliteManagement;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Lannoto.Providers.ProfileMigration.Helpers
{
    /// <summary>
    /// Static helpers with no fields; every method builds its own SqliteProvider and context from a
    /// file path, so calls share state only through the database files themselves and through the
    /// id maps callers pass between them.
    /// </summary>
    public static class DatabaseHelper
    {
        public static bool CheckIfColumnNameExists (string databaseFilePath, string tableName, string columnName)
        {
            using var context = GetDatabaseContext(databaseFilePath, true);
            using var command = context.CreateCommand();
            command.CommandText = "PRAGMA table_info(" + tableName + ")";
            using var reader = command.ExecuteReader();

            while (reader.Read()) {
                var value = reader.GetValue(1);

                if (value is DBNull == false && (string) value == columnName) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true if a Global row with key InstallationMigratedToV9 has a non-null second
        /// column equal to "1". A missing row, a null value or any other text gives false.
        /// InsertOrUpdateMigratedFlag writes this same key after a migration.
        /// </summary>
        public static bool IsProfileAlreadyMigrated (string databaseFilePath)
        {
            using var context = GetDatabaseContext(databaseFilePath, true);
            using var command = context.CreateCommand();
            command.CommandText = "SELECT * FROM Global WHERE Key = 'InstallationMigratedToV9'";
            using var reader = command.ExecuteReader();

            while (reader.Read()) {
                var value = reader.GetValue(1);

                if (value is DBNull == false && (string) value == "1") {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only the presence of an AutoConfigureHostEnvironment row in Global matters; its value is
        /// never read, so a row holding "0" still returns true. The loop returns on its first row,
        /// which makes it an existence check.
        /// </summary>
        public static bool IsLocalHostAlreadyConfigured (string databaseFilePath)
        {
            using var context = GetDatabaseContext(databaseFilePath, true);
            using var command = context.CreateCommand();
            command.CommandText = "SELECT * FROM Global WHERE Key = 'AutoConfigureHostEnvironment'";
            using var reader = command.ExecuteReader();

            while (reader.Read()) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True as soon as the VirtualMachine table holds at least one row; an empty table gives
        /// false. Only the id column is selected because the values are never read.
        /// </summary>
        public static bool IsAlreadyConfigured (string databaseFilePath)
        {
            using var context = GetDatabaseContext(databaseFilePath, true);
            using var command = context.CreateCommand();
            command.CommandText = "Select VirtualMachineId FROM VirtualMachine";
            using var reader = command.ExecuteReader();

            while (reader.Read()) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks the file first, so a missing database reports false without opening a context.
        /// Otherwise it returns true when VirtualMachineSummary has at least one row; COUNT(*)
        /// always yields a number, which Convert.ToInt32 turns into the count.
        /// </summary>
        public static bool IsStillConfigured (string databaseFilePath)
        {
            if (File.Exists(databaseFilePath) == false) {
                return false;
            }
            
            using var context = GetDatabaseContext(databaseFilePath, true);
            using var command = context.CreateCommand();
            command.CommandText = "SELECT Count(*) FROM VirtualMachineSummary";
            var count = Convert.ToInt32(command.ExecuteScalar());
            return count > 0;
        }

        /// <summary>
        /// Reads both profile flags from Global in one query. Column 0 is the key and column 1 the
        /// value, and a flag counts as set only when its value prints as "1", so an integer 1 and
        /// the text "1" both match. Null values are skipped and leave the default false. Example:
        /// InstallationMigratedToV9 absent, ConfigureProfileFromScratch = "0" and two UserAccounts
        /// rows give migrated false and, through the check below, from-scratch true.
        /// </summary>
        public static ObsProfileFlagStates OBSProfileFlagStates (string databaseFilePath)
        {
            var profileAlreadyMigrated = false;
            var configureProfileFromScratch = false;

            using var context = GetDatabaseContext(databaseFilePath, true);
            using var command = context.CreateCommand();
            command.CommandText = "SELECT * FROM Global WHERE Key = 'InstallationMigratedToV9' OR Key = 'ConfigureProfileFromScratch'";
            using var reader = command.ExecuteReader();

            while (reader.Read()) {
                var key = reader.GetValue(0);
                var value = reader.GetValue(1);

                if (value is DBNull) {
                    continue;
                }

                switch (key as string) {
                    case "InstallationMigratedToV9":
                        profileAlreadyMigrated = value.ToString() == "1";
                        break;
                    case "ConfigureProfileFromScratch":
                        configureProfileFromScratch = value.ToString() == "1";
                        break;
                }
            }
            
            // An unmigrated profile that already has user accounts is forced to configure from
            // scratch, whatever the stored ConfigureProfileFromScratch value says. A migrated
            // profile skips this query entirely.
            if (!profileAlreadyMigrated && context.ExecuteQuery("Select * FROM UserAccounts").Rows.Count > 0) {
                configureProfileFromScratch = true;
            }

            return new ObsProfileFlagStates {
                IsProfileAlreadyMigrated = profileAlreadyMigrated,
                IsConfigureProfileFromScratch = configureProfileFromScratch,
            };
        }

        /// <summary>
        /// Brings a main config database schema up to date on one writable context: the ResetFlag
        /// table is created if missing, then the DataDefinitionBuilder applies its table updates,
        /// and the context is committed.
        /// </summary>
        public static void UpdateConfigDatabaseTables (string databasePath)
        {
            var connectionDetails = new ConnectionStringDetails {
                DataSource = databasePath,
            };

            var provider = new SqliteProvider(Sources.DefaultSources.Main);

            var builder = new DataDefinitionBuilder(provider, connectionDetails);

            using var configContext = provider.GetContext(connectionDetails, false);

            configContext.CreateTableIfNotExists(Schema.ResetFlag.TableName, Schema.ResetFlag.Fields);

            builder.UpdateTables(configContext);

            configContext.Commit();
        }

        /// <summary>
        /// Same pattern for the AOS config database, using the OffsiteServer DataDefinitionBuilder:
        /// CreateTables, then UpdateTables, then Commit. The builder gets its own SqliteProvider
        /// while the context comes from GetDatabaseContext; both point at the same file path.
        /// </summary>
        public static void UpdateAosConfigDatabaseTables (string databasePath)
        {
            var connectionDetails = new ConnectionStringDetails {
                DataSource = databasePath,
            };

            var builder = new Providers.OffsiteServer.Config.Helpers.DataDefinitionBuilder(new SqliteProvider(Sources.DefaultSources.Main), connectionDetails);

            using var context = GetDatabaseContext(databasePath, false);

            builder.CreateTables(context);

            builder.UpdateTables(context);

            context.Commit();
        }

        #region // ----------------------------- Config Database Migration  ---------------------
        
        /// <summary>
        /// Extension used by most migration steps: traces the SQL text, runs it and traces the row
        /// count returned by ExecuteNonQuery, all under the caller's MethodBase so each log line
        /// names the calling method.
        /// </summary>
        private static void ExecuteNonQueryAndLog (this IDbCommand dbCommand, MethodBase methodBase)
        {
            Tracer.Trace($"SQL: {dbCommand.CommandText}", methodBase, "ExecuteNonQueryAndLog");
            var rowsAffected = dbCommand.ExecuteNonQuery();
            Tracer.Trace($"Affected/Copied {rowsAffected} rows", methodBase, "ExecuteNonQueryAndLog");
        }
        
        private static string GetDestinationColumns (this IDbCommand dbCommand, string table)
        {
            var columns = new List<string>();
            dbCommand.CommandText = "PRAGMA table_info(" + table + ")";
            using var reader = dbCommand.ExecuteReader();

            while (reader.Read()) {
                var value = reader.GetValue(1);
                if (value is DBNull == false) {
                    columns.Add((string)value);
                }
            }

            return string.Join(",", columns);
        }

        /// <summary>
        /// Copies the listed AOS config tables from a v8 file into a v9 file. The v8 file is
        /// attached as source on the v9 connection and one INSERT ... SELECT runs per table.
        /// Accounts that carry a GrantedId are then removed together with their links and backup
        /// locations, and the context is saved. The ConfigProvider is built with the main
        /// DataDefinitionBuilder and a null last argument.
        /// </summary>
        public static void MoveAosConfigDatabaseDataV8toV9 (string v8DatabasePath, string v9DatabasePath)
        {
            var dbDetailsV9 = new ConnectionStringDetails {
                DataSource = v9DatabasePath
            };

            var provider = new SqliteProvider(Sources.DefaultSources.Main);
            var builder = new DataDefinitionBuilder(provider, dbDetailsV9);
            var db = new Providers.OffsiteServer.Config.ConfigProvider(provider, builder, dbDetailsV9, null);

            var tablesToCopy = new List<string> {
                "AccountHostLink",
                "BackupLocation",
                "Cluster",
                "Credential",
                "Global",
                "ProtectedData",
                "ReplicationHost",
                "UserAccountLocations",
                "UserAccounts",
            };

            using var configContext = db.GetDbContext(false);
            using var command = configContext.CreateCommand();
            Tracer.Trace("Attaching v8 Config Database as source", MethodBase.GetCurrentMethod(), "MoveAosConfigDatabaseDataV8toV9");
            // Single quotes in the path are doubled so a path containing an apostrophe stays one
            // SQL string literal. After this, the v8 tables are reachable as source.<table> on
            // this connection.
            command.CommandText = $"ATTACH '{v8DatabasePath?.Replace("'", "''")}' as source";
            Tracer.Trace($"SQL: {command.CommandText}", MethodBase.GetCurrentMethod(), "MoveAosConfigDatabaseDataV8toV9");
            command.ExecuteNonQuery();

            // Tables are copied in list order. Each pass first reads the v9 column list, which
            // resets CommandText, and only then builds that table's copy statement.
            foreach (var table in tablesToCopy) {
                Tracer.Trace($"Copying data of table {table}", MethodBase.GetCurrentMethod(), "MoveAosConfigDatabaseDataV8toV9");
                var columns = GetDestinationColumns(command, table);
                command.CommandText = $"INSERT INTO {table} ({columns}) SELECT {columns} FROM source.{table}";
                command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());
            }
            
            // Deletion order matters. The BackupLocation delete finds its ids through
            // UserAccountLocations, so it must run before those link rows are removed. The link
            // delete in turn finds accounts by GrantedId, so UserAccounts is cleared last.
            command.CommandText = "DELETE FROM BackupLocation WHERE BackupLocationId IN " +
                "(Select BackupLocationId FROM UserAccounts " +
                "INNER JOIN UserAccountLocations " +
                "ON UserAccountLocations.UserAccountId = UserAccounts.UserAccountId " +
                "WHERE GrantedId IS NOT NULL);";
            command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());
            
            command.CommandText = "DELETE FROM UserAccountLocations WHERE UserAccountId IN " +
                "(SELECT UserAccountId FROM UserAccounts WHERE GrantedId IS NOT NULL);";
            command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());

            command.CommandText = "DELETE FROM UserAccounts WHERE GrantedId IS NOT NULL;";
            command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());

            // Persists the copies and the three deletions made through this context.
            configContext.SaveChanges();
        }
        
        
        /// <summary>
        /// Lists v8 summary rows whose LastAttemptedBackupTotalVmSourceSize is null or not
        /// positive; the database is opened read-only. Because of that filter, VmSourceSize is 0
        /// for a null and otherwise the stored non-positive value, so a stored -1 gives -1. An
        /// empty result returns an empty list, never null. HostType and VirtualMachineType go
        /// through Convert.ToInt32, so a null in either column throws.
        /// </summary>
        public static List<VirtualMachineMigratable> GetConfiguredButNotBackedUp (string v8DatabasePath)
        {
            var dbDetailsV8 = new ConnectionStringDetails {
                DataSource = v8DatabasePath
            };

            var provider = new SqliteProvider(Sources.DefaultSources.Main);

            var configuredVMs = new List<VirtualMachineMigratable>();

            using var configContextV8 = provider.GetContext(dbDetailsV8, true);
            DataTable missingV8Data = configContextV8.ExecuteQuery("SELECT ClusterId, HostId, HostType, HostName, HostLabel, HostAddress, VirtualMachineId, VirtualMachineName, VirtualMachineSystemId, VirtualMachineType,LastAttemptedBackupTotalVmSourceSize " +
                    "FROM VirtualMachineSummary WHERE LastAttemptedBackupTotalVmSourceSize IS NULL OR LastAttemptedBackupTotalVmSourceSize <= 0");
            
            if (missingV8Data.Rows.Count > 0) {
                foreach (DataRow row in missingV8Data.Rows) {
                    configuredVMs.Add(new VirtualMachineMigratable {
                        ClusterId = row["ClusterId"].ToString(),
                        HostId = row["HostId"].ToString(),
                        HostType = Convert.ToInt32(row["HostType"]),
                        HostName = row["HostName"].ToString(),
                        HostLabel = row["HostLabel"].ToString(),
                        HostAddress = row["HostAddress"].ToString(),
                        VirtualMachineId = row["VirtualMachineId"].ToString(),
                        VirtualMachineName = row["VirtualMachineName"].ToString(),
                        VirtualMachineSystemId = row["VirtualMachineSystemId"].ToString(),
                        VirtualMachineType = Convert.ToInt32(row["VirtualMachineType"]),
                        VmSourceSize = row["LastAttemptedBackupTotalVmSourceSize"] is DBNull ? 0 : Convert.ToInt32(row["LastAttemptedBackupTotalVmSourceSize"])
                    });
                }
            }

            return configuredVMs;
        }

        /// <summary>
        /// Runs the config migration in three phases and returns the v8-to-v9 id maps for hosts,
        /// clusters and VMs. Phase one edits the v8 file in place (key alignment, cleanup, port and
        /// date rewrites) and commits. Phase two attaches the v9 file, prunes v8 data that v9
        /// already has or that is not migrated, computes the maps, rewrites the v8 ids and commits.
        /// Phase three attaches the v8 file to v9 and copies. A null or empty vms drops every VM
        /// and leaves the VM map empty.
        /// </summary>
        public static (Dictionary<string, string> HostMapping, Dictionary<string, string> ClusterMapping, Dictionary<string, string> VirtualMachineMapping) MoveConfigDatabaseDataV8toV9 (string v8DatabasePath, string v9DatabasePath, List<VirtualMachineMigratable> vms)
        {
            var hostMapping = new Dictionary<string, string>(); // key is v8 id value is v9 id
            var clusterMapping = new Dictionary<string, string>(); // key is v8 id value is v9 id
            var virtualMachineMapping = new Dictionary<string, string>(); // key is v8 id value is v9 id
            var dbDetailsV8 = new ConnectionStringDetails {
                DataSource = v8DatabasePath
            };

            var dbDetailsV9 = new ConnectionStringDetails {
                DataSource = v9DatabasePath
            };

            var provider = new SqliteProvider(Sources.DefaultSources.Main);

            Tracer.Trace("Migrating VirtualMachine/VirtualMachineBackupSettings FK on V8 Config Database", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
            using (var configContextV8 = provider.GetContext(dbDetailsV8, false)) {
                // Finds VMs whose backup-settings key differs from their own id. Each such
                // settings row is renamed to the VM id, so that the later VM id rewrite can update
                // VirtualMachine and VirtualMachineBackupSettings with the same key. Example: VM A
                // with VmBackupSettingFk B turns settings row B into A.
                // VirtualMachine.VmBackupSettingFk itself is not changed here.
                DataTable vmSettingsFK = configContextV8.ExecuteQuery("Select VirtualMachineId, VmBackupSettingFk FROM VirtualMachine where VirtualMachineId != VmBackupSettingFk");

                if (vmSettingsFK.Rows.Count > 0) {
                    foreach (DataRow row in vmSettingsFK.Rows) {
                        configContextV8.ExecuteNonQuery($"Update VirtualMachineBackupSettings SET VmBackupSettingId = '{row.ItemArray[0]}' Where VmBackupSettingId = '{row.ItemArray[1]}'");
                    }
                }
                
                // Backup agents registered with the address LOCALHOST are deleted from v8 before
                // anything is copied, so they never reach v9.
                string deleteV8BackupAgent = "DELETE FROM BackupAgent WHERE Address = 'LOCALHOST';";

                Tracer.Trace($"SQL: {deleteV8BackupAgent}",
                             MethodBase.GetCurrentMethod(), nameof(MoveConfigDatabaseDataV8toV9));
                int deleteResultBackupAgent = configContextV8.ExecuteNonQuery(deleteV8BackupAgent);

                Tracer.Trace($"Affected {deleteResultBackupAgent} rows {deleteV8BackupAgent}",
                             MethodBase.GetCurrentMethod(), nameof(MoveConfigDatabaseDataV8toV9));

                // Cleaning up locations we might have auto generated previously when migrating manage pools with Cloud

                var sql = "DELETE FROM VirtualMachineOffsiteLocationPool WHERE BackupLocationPoolFk IN (Select BackupLocationPoolId FROM BackupLocationPool WHERE IsCMCManaged = true);";
                // Three statements in one call, children before parents: the VM-to-pool links
                // first, then the locations, then the pools flagged IsCMCManaged themselves.
                sql += "DELETE FROM BackupLocation WHERE BackupLocationPoolFk IN (Select BackupLocationPoolId FROM BackupLocationPool WHERE IsCMCManaged = true);";
                sql += "DELETE FROM BackupLocationPool WHERE IsCMCManaged = true;";
                
                Tracer.Trace($"SQL: {sql}", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                var rowsAffected = configContextV8.ExecuteNonQuery(sql);
                Tracer.Trace($"Affected {rowsAffected} rows", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");

                // Fix the 35k ports
                sql = "UPDATE BackupLocation SET ControlPortV9 = 36001 WHERE ControlPortV7 IS NOT NULL";
                // Port columns are overwritten with fixed values only where the matching older
                // column is set: ControlPortV9 where ControlPortV7 is not null, DataPortV9 where
                // DataPortV7 is not null, and any non-null ReplicationDataPort. Locations without
                // those values keep their nulls.
                Tracer.Trace($"SQL: {sql}", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                rowsAffected = configContextV8.ExecuteNonQuery(sql);
                Tracer.Trace($"Affected {rowsAffected} rows", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                sql = "UPDATE BackupLocation SET DataPortV9 = 36000 WHERE DataPortV7 IS NOT NULL";
                Tracer.Trace($"SQL: {sql}", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                rowsAffected = configContextV8.ExecuteNonQuery(sql);
                Tracer.Trace($"Affected {rowsAffected} rows", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                sql = "UPDATE BackupLocation SET ReplicationDataPort = 36100 WHERE ReplicationDataPort IS NOT NULL";
                Tracer.Trace($"SQL: {sql}", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                rowsAffected = configContextV8.ExecuteNonQuery(sql);
                Tracer.Trace($"Affected {rowsAffected} rows", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                // Only locations of type Local lose their SharedAsPath; other location types keep
                // it.
                sql = "UPDATE BackupLocation SET SharedAsPath = NULL WHERE SharedAsPath IS NOT NULL AND LocationType = 'Local'";
                Tracer.Trace($"SQL: {sql}", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                rowsAffected = configContextV8.ExecuteNonQuery(sql);
                Tracer.Trace($"Affected {rowsAffected} rows", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");

                // Adding new port numbers
                Tracer.Trace("Updating Ports and HostOsTypes in BackupAgent table", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                // Agents on port 35108 move to the V9DefaultPort constant and agents on 35106 to
                // V9DefaultPortN2; agents on any other port are left unchanged.
                sql = $"UPDATE BackupAgent SET Port = {Vmb.SharedContracts.Constants.Ports.BackupAgent.V9DefaultPort} WHERE Port = 35108";
                rowsAffected = configContextV8.ExecuteNonQuery(sql);
                Tracer.Trace($"Affected {rowsAffected} rows", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                sql = $"UPDATE BackupAgent SET Port = {Vmb.SharedContracts.Constants.Ports.BackupAgent.V9DefaultPortN2} WHERE Port = 35106";
                rowsAffected = configContextV8.ExecuteNonQuery(sql);
                Tracer.Trace($"Affected {rowsAffected} rows", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                // Only the exact text '65,67,70' is matched, so lists in another order or with
                // other codes stay as they are.
                sql = "UPDATE BackupAgent SET HostOsType = '65,67,70,80' WHERE HostOsType = '65,67,70'";
                rowsAffected = configContextV8.ExecuteNonQuery(sql);
                Tracer.Trace($"Affected {rowsAffected} rows", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                
                Tracer.Trace("Setting Azure Backup Location Container name to 'vmb-v9'", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                // Every Cloud location gets the same VolumeName value, whatever it held before.
                sql = "UPDATE BackupLocation SET VolumeName = 'vmb-v9' WHERE LocationType = 'Cloud'";
                rowsAffected = configContextV8.ExecuteNonQuery(sql);
                Tracer.Trace($"Affected {rowsAffected} rows", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");

                Tracer.Trace("Updating Config dates to UTC", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");

                // Fixing Dates
                var tableColumnsToBeFixed = new Dictionary<string, string[]> {
                    { "License", new []{ "ValidTill", "ExpiryDate", "DeactivationDate", "SmaExpiryDate", "RefreshKeyExpiryDate", "SubscriptionStartDate", "ResetLicenseUsageAllowedAfter" } },
                    { "VirtualMachineBackupSettings", new []{ "LastAttemptedTemplateAssignmentDate" } },
                    { "VirtualMachine", new []{ "LicenseLastUpdateDate" } },
                };

                // Rewrites each listed date column with SQLite string functions. SUBSTR(col, 0,
                // 11) yields the first 10 characters, SUBSTR(col, 11, ...) yields the rest from
                // character 11 with each '-' turned into ':', and '.000Z' is appended. Traced:
                // 'YYYY-MM-DD hh-mm-ss' becomes 'YYYY-MM-DD hh:mm:ss.000Z'. Null and zero values
                // are skipped. Running this twice on one file would append a second '.000Z'.
                foreach (var pair in tableColumnsToBeFixed) {
                    foreach (string column in pair.Value) {
                        sql = $"UPDATE {pair.Key} SET {column} = SUBSTR({column}, 0, 11) || REPLACE(SUBSTR({column}, 11, (LENGTH({column}) - 1)), '-', ':') || '.000Z' WHERE {column} IS NOT NULL AND {column} != 0";
                        rowsAffected = configContextV8.ExecuteNonQuery(sql);
                        Tracer.Trace($"Affected {rowsAffected} rows", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                    }
                }
                
                // Phase one is committed and its context disposed before phase two opens the same
                // file again.
                configContextV8.Commit();
            }

            

            Tracer.Trace("Starting the IDs Mapping", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
            // Resolve HostIDs and ClusterIDs into v8 and v9
            var v9Licenses = new Dictionary<string, string>();
            // Phase two uses a fresh writable v8 context with the v9 file attached as target.
            // Unqualified table names mean v8, and target.<table> means v9.
            using (var configContextV8 = provider.GetContext(dbDetailsV8, false)) {
                Tracer.Trace("Attaching v9 Config Database as Target", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                var sql = $"ATTACH '{v9DatabasePath?.Replace("'", "''")}' as target";
                var rowsAffected = configContextV8.ExecuteNonQuery(sql);

                // Ids of pools that already exist in v9 are collected first.
                sql = "Select BackupLocationPoolId FROM Target.BackupLocationPool";
                var v9BackupLocationsPool = new List<string>();
                using (DbDataReader readerConfig = configContextV8.ExecuteReader(sql)) {
                    while (readerConfig.Read()) {
                        string id = readerConfig["BackupLocationPoolId"].ToString();
                        v9BackupLocationsPool.Add(id);
                    }
                }
                
                // When v9 already has pools, the v8 pools with the same ids and their locations
                // are deleted, so the later INSERT OR IGNORE copy never meets them. Example: v9
                // pools P1 and P2 give the list 'P1', 'P2', used in both IN clauses.
                if (v9BackupLocationsPool.Count > 0) {
                    Tracer.Trace($"Found backup location pools in v9 already existing, doing a check against v8 so we remove the duplicates in order not to migrate them again", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                    string idsParsed = string.Join(", ", v9BackupLocationsPool.Select(id => "'" + id + "'"));
                    Tracer.Trace($"Deleting the backup locations from v8 with BackupLocationPoolFk in {idsParsed}", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                    sql = $"DELETE FROM BackupLocation WHERE BackupLocationPoolFk IN ({idsParsed});";
                    rowsAffected = configContextV8.ExecuteNonQuery(sql);
                    Tracer.Trace($"Affected {rowsAffected} rows", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                    
                    Tracer.Trace($"Deleting the backup locations pools from v8 with id in {idsParsed}", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                    sql = $"DELETE FROM BackupLocationPool WHERE BackupLocationPoolId IN ({idsParsed});";
                    rowsAffected = configContextV8.ExecuteNonQuery(sql);
                    Tracer.Trace($"Affected {rowsAffected} rows", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                }

                // Drops the v8 VMs that are not in vms, or every VM when vms is null or empty. The
                // sql and rowsAffected variables come back as out values and are reused below.
                CleaningUpVmsNotNeededForMigration(vms, configContextV8, out sql, out rowsAffected);

                // With VMs pruned, settings and schedule subscriptions whose VM no longer exists
                // are removed. The settings delete relies on settings ids matching VM ids, which
                // phase one arranged.
                sql = "DELETE FROM VirtualMachineBackupSettings WHERE VirtualMachineBackupSettings.VmBackupSettingId NOT IN (SELECT VirtualMachineId FROM  VirtualMachine);";
                rowsAffected = configContextV8.ExecuteNonQuery(sql);
                Tracer.Trace($"Affected {rowsAffected} rows by [{sql}]", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                
                sql = "DELETE FROM ScheduleSubscriber WHERE ScheduleSubscriber.VmFk NOT IN (SELECT VirtualMachineId FROM  VirtualMachine);";
                rowsAffected = configContextV8.ExecuteNonQuery(sql);
                Tracer.Trace($"Affected {rowsAffected} rows by [{sql}]", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");

                // Each v8 host is LEFT JOINed to a v9 host with the same HostAddress and either
                // the same HostName or HostType 1 on both sides. A v8 host with no such partner
                // still appears, with null v9 columns.
                sql = $@"Select Host.HostId as '8HostId', Target.HostId as '9HostId',
						Host.ClusterFk as '8ClusterId', Target.ClusterFk as '9ClusterId',
						Host.LicenseKeyFk as '8License' , Target.LicenseKeyFk as '9License'
						FROM Host LEFT JOIN target.Host as 'Target' ON (Host.HostAddress = Target.HostAddress AND (Host.HostName = Target.HostName OR (Host.HostType = 1 AND Target.HostType = 1 )))";
                using (DbDataReader reader = configContextV8.ExecuteReader(sql)) {
                    while (reader.Read()) {
                        var v8HostId = reader["8HostId"].ToString();
                        var v8ClusterId = reader["8ClusterId"].ToString();
                        var v8LicenseId = reader["8License"].ToString();
                        
                        // A null v9 id means there was no match, so a new GUID is minted; a
                        // matched host reuses the v9 host and cluster ids. A null v9 license
                        // becomes an empty string, which never starts with TRIAL_.
                        var v9HostId = reader["9HostId"] is DBNull ? Guid.NewGuid().ToString() : reader["9HostId"].ToString();
                        var v9ClusterId = reader["9ClusterId"] is DBNull ? Guid.NewGuid().ToString() : reader["9ClusterId"].ToString();
                        var v9License = reader["9License"] is DBNull ? string.Empty : reader["9License"].ToString();
                        
                        // Updating ID 
                        if (hostMapping.ContainsKey(v8HostId) == false) {
                            Tracer.Trace($"V8 to v9 Host ID: {v8HostId}¦{v9HostId}", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                            hostMapping.Add(v8HostId, v9HostId);
                        }
                        
                        if (clusterMapping.ContainsKey(v8ClusterId) == false) {
                            Tracer.Trace($"V8 to v9 Cluster ID: {v8ClusterId}¦{v9ClusterId}", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                            clusterMapping.Add(v8ClusterId, v9ClusterId);
                        }
                        
                        // Capturing the trial licenses and move on
                        if (!v8LicenseId.StartsWith("TRIAL_") && v9License.StartsWith("TRIAL_")) {
                            v9Licenses.Add(v9HostId, v8LicenseId);
                        }
                    }
                }
                
                // Replacing the values in v8 for the v9 ones, we do this as we need to update the V8 so it gets migrated smoothly to v9

                // The queries are designed to have a foreign key pointed at it being updated in a cascade mode, so each id only needs to be updated once
                // We then update all foreign keys references with the same statement
                foreach (var pair in clusterMapping) {
                    sql = $"UPDATE Cluster SET ClusterId = '{pair.Value}' WHERE ClusterId = '{pair.Key}';";
                    sql += $"UPDATE Host SET ClusterFk = '{pair.Value}' WHERE ClusterFk = '{pair.Key}';";
                    rowsAffected = configContextV8.ExecuteNonQuery(sql);
                    Tracer.Trace($"Affected {rowsAffected} rows by [{sql}]", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                }

                // Each host pair updates the Host row and every column shown here that holds a
                // host id: VirtualMachine.HostFk, LannotoUser.HostIdOrLocalhost,
                // BackupAgent.RunsOnHostFk, BackupLocation.ConnectedToHostFk and
                // SandboxRestoreSetting.RestoreToHostId. Clusters were rewritten just before,
                // including Host.ClusterFk.
                foreach (var pair in hostMapping) {
                    sql = $"UPDATE Host SET HostId = '{pair.Value}' WHERE HostId = '{pair.Key}';";
                    sql += $"UPDATE VirtualMachine SET HostFk = '{pair.Value}' WHERE HostFk = '{pair.Key}';";
                    sql += $"UPDATE LannotoUser SET HostIdOrLocalhost = '{pair.Value}' WHERE HostIdOrLocalhost = '{pair.Key}';";
                    
                    rowsAffected = configContextV8.ExecuteNonQuery(sql);
                    Tracer.Trace($"Affected {rowsAffected} rows by [{sql}]", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                    sql = $"UPDATE BackupAgent SET RunsOnHostFk = '{pair.Value}' WHERE RunsOnHostFk = '{pair.Key}';";
                    sql += $"UPDATE BackupLocation SET ConnectedToHostFk = '{pair.Value}' WHERE ConnectedToHostFk = '{pair.Key}';";
                    sql += $"UPDATE SandboxRestoreSetting SET RestoreToHostId = '{pair.Value}' WHERE RestoreToHostId = '{pair.Key}';";
                    rowsAffected = configContextV8.ExecuteNonQuery(sql);
                    Tracer.Trace($"Affected {rowsAffected} rows by [{sql}]", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                }

                // Every migrated VM gets a fresh GUID even if v9 already knows it, and the same
                // new id is written into all five VM-keyed tables. virtualMachineMapping.Add
                // throws if vms lists the same VirtualMachineId twice.
                if (vms != null) {
                    foreach (var vm in vms) {
                        var v9VmId = Guid.NewGuid().ToString();
                        Tracer.Trace($"V8 to v9 Virutal Machine ID: {vm.VirtualMachineId}¦{v9VmId}", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                        virtualMachineMapping.Add(vm.VirtualMachineId, v9VmId);
                        sql = $"UPDATE VirtualMachine SET VirtualMachineId = '{v9VmId}' WHERE VirtualMachineId = '{vm.VirtualMachineId}';";
                        sql += $"UPDATE VirtualMachineBackupSettings SET VmBackupSettingId = '{v9VmId}' WHERE VmBackupSettingId = '{vm.VirtualMachineId}';";
                        sql += $"UPDATE ScheduleSubscriber SET VmFk = '{v9VmId}' WHERE VmFk = '{vm.VirtualMachineId}';";
                        sql += $"UPDATE VirtualMachineOffsiteLocationPool SET VirtualMachineFk = '{v9VmId}' WHERE VirtualMachineFk = '{vm.VirtualMachineId}';";
                        sql += $"UPDATE VmwareGuestCredential SET VirtualMachineDbId = '{v9VmId}' WHERE VirtualMachineDbId = '{vm.VirtualMachineId}';";
                        rowsAffected = configContextV8.ExecuteNonQuery(sql);
                        Tracer.Trace($"Affected {rowsAffected} rows by [{sql}]", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                    }
                }

                // Done in v8 before the copy, so the rewritten status travels with the settings
                // rows into v9.
                Tracer.Trace("Updating VSSAgentStatus from status 2 to 5 in VirtualMachineBackupSettings table", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                sql = "UPDATE VirtualMachineBackupSettings SET VSSAgentStatus = 5 WHERE VSSAgentStatus = 2";
                rowsAffected = configContextV8.ExecuteNonQuery(sql);
                Tracer.Trace($"Affected {rowsAffected} rows by Updating VSSAgentStatus", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                
                configContextV8.Commit();
            }
            
            // Phase three opens the v9 config through the main ConfigProvider and its own
            // DataDefinitionBuilder.
            var originalProvider = new SqliteProvider(Sources.DefaultSources.Main);

            var originalBuilder = new DataDefinitionBuilder(originalProvider, dbDetailsV9);

            var db = new ConfigProvider(originalProvider, originalBuilder, dbDetailsV9);

            // Tables copied generically with INSERT OR IGNORE, so a source row that breaks a v9
            // constraint, such as an existing key, is skipped and v9's row stays. VirtualMachine,
            // RetentionPolicy, ScheduleSubscriber, BackupLocation, License and
            // VirtualMachineOffsiteLocationPool are copied by hand further down.
            var tablesToCopy = new List<string> {
                "BackupLocationPool",
                "Credential",
                "BackupSchedule",
                "NotificationSetting",
                "NotificationServer",
                "VmwareGuestCredential",
                "ProtectedData",
                "ProtectedDataExport",
                "Global",
                "Host",
                "Cluster",
                "VirtualMachineBackupSettings",
                "SandboxRestoreSetting",
                "LannotoUser",
                "BackupAgent",
            };

            // The encryption key table joins the copy only when no VMs are migrated.
            if (vms == null || vms.Count == 0) {
                tablesToCopy.Add("MasterEncryptionKey");
            }

            using (var configContextV9 = db.GetDbContext(false)) {
                using var command = configContextV9.CreateCommand();
                // Must run before the attach and the copy. On a v9 database with no VMs it empties
                // schedules, retention policies and notification settings, so that after the copy
                // only v8's rows are present.
                CleanUpTargetAsItWouldBeMigratedFromV8(command);
                
                Tracer.Trace("Attaching v8 Config Database as source", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                command.CommandText = $"ATTACH '{v8DatabasePath?.Replace("'", "''")}' as source";
                Tracer.Trace($"SQL: {command.CommandText}", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                command.ExecuteNonQuery();

                foreach (var table in tablesToCopy) {
                    Tracer.Trace($"Copying data of table {table}", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                    var columns = GetDestinationColumns(command, table);
                    // The column list comes from the v9 table, so any extra v9 column must also
                    // exist in the v8 table for the SELECT to succeed.
                    command.CommandText = $"INSERT OR IGNORE  INTO {table} ({columns}) SELECT {columns} FROM source.{table}";
                    command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());
                }

                Tracer.Trace("Updating Ports in Host table", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                // Host rows copied from v8 can still carry port 35108. They get the V9DefaultPort
                // constant, matching the BackupAgent rewrite done in phase one.
                command.CommandText = $"UPDATE Host SET HostPorts = {Vmb.SharedContracts.Constants.Ports.BackupAgent.V9DefaultPort} WHERE HostPorts = 35108";
                command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());
                
                // Doing a manual insert for retention policy to avoid duplications as it doesn't have a valid ID
                Tracer.Trace("Copying data of table RetentionPolicy", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                // A source policy is inserted only if the target has no non-immutable policy with
                // the same IsPrimary, RetentionDays, the four Gfs fields, CanDelete and IsDefault.
                // Ids are copied as they are, so this value comparison, not the id, decides what
                // counts as a duplicate. Copied policies get IsImmutable FALSE.
                command.CommandText = $@"
                         INSERT INTO RetentionPolicy
                        (Id, IsPrimary, RetentionDays, GfsArchivalPolicy, GfsArchiveWeekly, GfsArchiveMonthly, GfsArchiveYearly, CanDelete, IsDefault,IsImmutable)
                        SELECT Id, IsPrimary, RetentionDays, GfsArchivalPolicy, GfsArchiveWeekly, GfsArchiveMonthly, GfsArchiveYearly,CanDelete,IsDefault, FALSE FROM source.RetentionPolicy WHERE NOT EXISTS 
                        (SELECT 1 FROM RetentionPolicy AS tgt WHERE tgt.IsPrimary = source.RetentionPolicy.IsPrimary AND tgt.RetentionDays = source.RetentionPolicy.RetentionDays AND tgt.GfsArchivalPolicy = source.RetentionPolicy.GfsArchivalPolicy
                        AND tgt.GfsArchiveWeekly = source.RetentionPolicy.GfsArchiveWeekly AND tgt.GfsArchiveMonthly = source.RetentionPolicy.GfsArchiveMonthly AND tgt.GfsArchiveYearly = source.RetentionPolicy.GfsArchiveYearly AND tgt.CanDelete = source.RetentionPolicy.CanDelete
						AND tgt.IsDefault = source.RetentionPolicy.IsDefault AND tgt.IsImmutable == false)";
                command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());
                
                // Manual insert for VM table to avoid dupes in import
                Tracer.Trace("Copying data of table VirtualMachine", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                // Plain INSERT with explicit columns. Every VM left in v8 was given a GUID minted
                // in phase two, and all others were deleted there, so these ids are new to v9.
                // Columns not listed take v9 defaults.
                command.CommandText = $@"
                        INSERT INTO VirtualMachine
                        (VirtualMachineId, VirtualMachineSystemId, HostFk, LicenseKeyFk, LicenseLastUpdateDate, VirtualMachineName, VirtualMachineType, LastKnowNodeCache,
                            EncryptionKeyOverride, PrimaryBackupLocationPoolFk, ReplicationBackupLocationPoolFk)
                        SELECT VirtualMachineId, VirtualMachineSystemId, HostFk, LicenseKeyFk, LicenseLastUpdateDate, VirtualMachineName, VirtualMachineType, LastKnowNodeCache,
                            EncryptionKeyOverride, PrimaryBackupLocationPoolFk, ReplicationBackupLocationPoolFk 
                        FROM source.VirtualMachine";
                command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());
                
                // Manual insert for ScheduleSubscriber to avoid dups
                Tracer.Trace("Copying data of table ScheduleSubscriber", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                // Only the two key columns are copied; any other ScheduleSubscriber columns take
                // v9 defaults.
                command.CommandText = $"INSERT OR IGNORE INTO ScheduleSubscriber (BackupScheduleFk, VmFk) SELECT BackupScheduleFk, VmFk FROM source.ScheduleSubscriber";
                command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());

                // Manual insert for BackupLocation for the IsImmutable field
                Tracer.Trace("Copying data of table BackupLocation", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                // Explicit columns, so that the v9 IsImmutable column is set to false on every
                // copied location. The older ControlPortV7 and DataPortV7 columns are not carried
                // over.
                command.CommandText = $@"
                        INSERT OR IGNORE INTO BackupLocation 
                        (BackupLocationId, BackupLocationPoolFk, Priority, Description, LocationType, VolumeSerialNumber, VolumeName, DeviceId, Name, Filesystem, Directory, 
                            Size, LastUsedDeviceId, UncPath, DefaultRepositoryDisplayName, DefaultMultipleRepositoryDisplayNames, ServerAddress, ControlPortV9, DataPortV9,
                            ReplicationDataPort, SeedingThreshold, ServerType, CredentialFk, SharedAsPath, ConnectedToHostFk, IsImmutable) 
                        SELECT BackupLocationId, BackupLocationPoolFk, Priority, Description, LocationType, VolumeSerialNumber, VolumeName, DeviceId, Name, Filesystem, 
                            Directory, Size, LastUsedDeviceId, UncPath, DefaultRepositoryDisplayName, DefaultMultipleRepositoryDisplayNames, ServerAddress, ControlPortV9, 
                            DataPortV9, ReplicationDataPort, SeedingThreshold, ServerType, CredentialFk, SharedAsPath, ConnectedToHostFk, false 
                        FROM source.BackupLocation";
                command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());
                
                // Updating Licenses from V9 trial to immediately use the V8 licenses migrated from the V8 VM and Hosts
                foreach (var pair in v9Licenses) {
                    Tracer.Trace("Changing Host LicenseKeyFk", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                    command.CommandText = $"UPDATE Host SET LicenseKeyFk = '{pair.Value}' WHERE HostId = '{pair.Key}'";
                    command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());
                }
                
                // Fix License table depending on the version find on VMs and Hosts
                ProcessLicense(command);
                
                // Manual inserting Virutal MachineOffsiteLocationPool to avoid dups
                Tracer.Trace("Copying data of table VirtualMachineOffsiteLocationPool", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                // The link id is rebuilt as VirtualMachineFk|BackupLocationPoolFk, so a given VM
                // and pool pair always yields the same id and repeated pairs are ignored. Example:
                // VM V and pool P give the id 'V|P'.
                command.CommandText = @"INSERT OR IGNORE INTO VirtualMachineOffsiteLocationPool
                        (VirtualMachineOffsiteLocationPoolId, VirtualMachineFk, BackupLocationPoolFk)
                        SELECT (VirtualMachineFk || '|' || BackupLocationPoolFk), VirtualMachineFk, BackupLocationPoolFk
                        FROM source.VirtualMachineOffsiteLocationPool";
                command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());
                
                Tracer.Trace("Updating BackupVersionFormat from V8 to V9 in VirtualMachineBackupSettings table", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                // Settings rows with BackupVersionFormat 1 are switched to 2; other values stay as
                // they are.
                command.CommandText = "UPDATE VirtualMachineBackupSettings SET BackupVersionFormat = 2 WHERE BackupVersionFormat = 1";
                command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());
                
                Tracer.Trace("Updating Global table, setting AddedDefaultMaintenancePolicies to 0", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                // Only updates an existing AddedDefaultMaintenancePolicies row; nothing is
                // inserted if the key is absent.
                command.CommandText = "UPDATE Global SET Value = 0 WHERE Key = 'AddedDefaultMaintenancePolicies'";
                command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());

                Tracer.Trace($"Any Host not Set a valid Backup Agent where are mapping it to the new values", MethodBase.GetCurrentMethod(), "MoveConfigDatabaseDataV8toV9");
                // Hosts of type 2 are given one of two fixed ManagedByBackupAgentFk values
                // according to their HostOperatingSystem code. Hosts of other types, or with codes
                // outside both lists, keep their current value.
                command.CommandText = "Update Host SET ManagedByBackupAgentFk = 'e07457b3-db19-4f40-b8a8-c928d6f155db' WHERE HostType = 2 AND HostOperatingSystem in (10,11,12,13,14,15,16,50,51,55,60)";
                command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());
                
                command.CommandText = "Update Host SET ManagedByBackupAgentFk = '1514684a-f4e6-411b-8353-0928131a6532' WHERE HostType = 2 AND HostOperatingSystem in (65,67,70,80)";
                command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());
                
                // All phase-three changes on the v9 context are saved here. The returned maps hold
                // the ids written in phase two.
                configContextV9.SaveChanges();
            }
            
            return (hostMapping, clusterMapping, virtualMachineMapping);
        }

        private static void ProcessLicense (IDbCommand command)
        {
            Tracer.Trace("Copying data of table License", MethodBase.GetCurrentMethod(), nameof(ProcessLicense));
            command.CommandText = $@"INSERT OR IGNORE INTO License 
                        (LicenseId, Edition, Type, LicenseKey, SignedLicenseKey, SponserText, SponserUrl, SponsorLogo, ValidTill, ExpiryDate, ResolvedSponsorLogoPath, 
                            ActivationsAllowed, AllowedHyperVGuests, AllowedBackInTimeRestore, AllowRestoreAs, AllowRestoreImport, AllowFileLevelRestore, AllowClusterSupport, 
                            AllowEncryption, AllowExchangeRestore, AllowOffsiteCopies, AllowCentralManagementConsole, AllowCloudManagementConsole, AllowCloudBackup, 
                            AllowDeduplication, AllowInstantBoot, Version, Deactivated, DeactivationDate, Spla, Spla2, OfflineMode, CustomField1, AllowCdp, AllowGfs, 
                            SmaActive, SmaExpiryDate, SmaRenewalLink, RefreshKeyExpiryDate, SubscriptionStartDate, SubscriptionAssignedVms, SubscriptionLimit, 
                            ExpiringSubscriptionNotificationSent, TechnicalContact, DefaultLicense, ShowModal, SubscriptionType, SubscriptionStatus, Deleted, 
                            CanAutoRenew, ResetLicenseUsageAllowedAfter, AutoRenewOn)
                        SELECT LicenseId, Edition, Type, LicenseKey, SignedLicenseKey, SponserText, SponserUrl, SponsorLogo, ValidTill, ExpiryDate, ResolvedSponsorLogoPath, 
                            ActivationsAllowed, AllowedHyperVGuests, AllowedBackInTimeRestore, AllowRestoreAs, AllowRestoreImport, AllowFileLevelRestore, AllowClusterSupport, 
                            AllowEncryption, AllowExchangeRestore, AllowOffsiteCopies, AllowCentralManagementConsole, AllowCloudManagementConsole, AllowCloudBackup, 
                            AllowDeduplication, AllowInstantBoot, KeyVersion, Deactivated, DeactivationDate, Spla, Spla2, OfflineMode, CustomField1, AllowCdp, AllowGfs, 
                            SmaActive, SmaExpiryDate, SmaRenewalLink, RefreshKeyExpiryDate, SubscriptionStartDate, SubscriptionAssignedVms, SubscriptionLimit, 
                            ExpiringSubscriptionNotificationSent, TechnicalContact, DefaultLicense, ShowModal, SubscriptionType, SubscriptionStatus, Deleted, 
                            CanAutoRenew, ResetLicenseUsageAllowedAfter, AutoRenewOn
                        FROM source.License";
            command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());;
            
            
            
            Tracer.Trace("Updating Version 8 column of table License", MethodBase.GetCurrentMethod(), nameof(ProcessLicense));
            command.CommandText = $@"UPDATE License SET Version = '8.0.0.0' WHERE Version = '8' OR  Version = '5'";
            command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());;
            
            
            
            Tracer.Trace("Updating single digit Version column of table License and adding .0.0.0 to the end", MethodBase.GetCurrentMethod(), nameof(ProcessLicense));
            command.CommandText = "UPDATE License SET Version = Version || '.0.0.0' WHERE LENGTH(Version) = 1";
            command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());;
            
            
            
            Tracer.Trace("Updating empty version column of table License to current assembly version", MethodBase.GetCurrentMethod(), nameof(ProcessLicense));
            // The entry assembly's version is written inline as its dotted text.
            command.CommandText = $@"UPDATE License SET Version = '{Assembly.GetEntryAssembly().GetName().Version}' WHERE Version = ''";
            command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());
        }

        /// <summary>
        /// Prunes the v8 config on the caller's context down to the VMs being migrated. With a
        /// non-empty vms, the five VM-keyed tables lose every row whose VM id is not listed; with
        /// null or empty vms, all five tables are emptied. Ids are wrapped in single quotes and
        /// joined with commas, e.g. 'a','b'. sql and rowsAffected are handed back to the caller.
        /// </summary>
        private static void CleaningUpVmsNotNeededForMigration (List<VirtualMachineMigratable> vms, IDatabaseContext dbContext, out string sql, out int rowsAffected)
        {
            if (vms != null && vms.Count > 0) {
                Tracer.Info("Cleaning Up Virtual Machines that we don't need to migrate", MethodBase.GetCurrentMethod(), nameof(CleaningUpVmsNotNeededForMigration));

                var vmIds = string.Join(",", vms.Select(s => $"'{s.VirtualMachineId}'").ToArray());

                // We clean all VM data that is not part of the migration
                sql = $"DELETE FROM VirtualMachine WHERE VirtualMachineId NOT IN ({vmIds});";
                sql += $"DELETE FROM VirtualMachineBackupSettings WHERE VmBackupSettingId NOT IN ({vmIds});";
                sql += $"DELETE FROM VmwareGuestCredential WHERE VirtualMachineDbId NOT IN ({vmIds});";
                sql += $"DELETE FROM VirtualMachineOffsiteLocationPool WHERE VirtualMachineFk NOT IN ({vmIds});";
                sql += $"DELETE FROM ScheduleSubscriber WHERE VmFk NOT IN ({vmIds});";
                rowsAffected = dbContext.ExecuteNonQuery(sql);
                Tracer.Trace($"Affected {rowsAffected} rows by [{sql}]", MethodBase.GetCurrentMethod(), nameof(CleaningUpVmsNotNeededForMigration));
            }
            else {
                Tracer.Info("Cleaning Up all Virtual Machines as none are being migrted at this time", MethodBase.GetCurrentMethod(), nameof(CleaningUpVmsNotNeededForMigration));

                sql = "DELETE FROM VirtualMachine;";
                sql += "DELETE FROM VirtualMachineBackupSettings;";
                sql += "DELETE FROM VmwareGuestCredential;";
                sql += "DELETE FROM VirtualMachineOffsiteLocationPool;";
                sql += "DELETE FROM ScheduleSubscriber;";
                rowsAffected = dbContext.ExecuteNonQuery(sql);
                Tracer.Trace($"Affected {rowsAffected} rows by [{sql}]", MethodBase.GetCurrentMethod(), nameof(CleaningUpVmsNotNeededForMigration));
            }
        }

        /// <summary>
        /// Decides whether this is the first run by counting v9 VirtualMachine rows. Zero means the
        /// defaults in BackupSchedule, RetentionPolicy and NotificationSetting are deleted, so the
        /// copied v8 rows are the only ones. When VMs already exist, nothing is deleted and the
        /// later INSERT OR IGNORE and NOT EXISTS checks deal with overlap. It overwrites the shared
        /// command's CommandText.
        /// </summary>
        private static void CleanUpTargetAsItWouldBeMigratedFromV8 (IDbCommand command)
        {
            command.CommandText = "Select Count(*) FROM VirtualMachine";
            bool firstTimeOnMigration = Convert.ToInt32(command.ExecuteScalar()) == 0;
            Tracer.Trace($"Is this the 1st time running Migration? {firstTimeOnMigration} we wil clear defautl settings in V9 Config so we get info from V8", MethodBase.GetCurrentMethod(), nameof(CleanUpTargetAsItWouldBeMigratedFromV8));

            // For the migration we expect that this would be the first thing that would run clean any policy, schedule or notification that matches these 
            // Otherwise it will cause issues with the load of VMs
            if (firstTimeOnMigration) {
                command.CommandText = "DELETE FROM BackupSchedule;"; 
                command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());
                command.CommandText = "DELETE FROM RetentionPolicy;";  
                command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());
                command.CommandText = "DELETE FROM NotificationSetting;";  
                command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Derives a repeatable id string from two strings: the same pair in the same order always
        /// gives the same GUID text. The order of the arguments is part of the input.
        /// </summary>
        private static string GenerateGuidFrom2Guids (string guidString1, string guidString2)
        {
            return ComputeSHA256Hash(CombineBytes(guidString1, guidString2));
        }

        /// <summary>
        /// Concatenates the UTF-8 bytes of the first string followed by the second; an empty second
        /// string leaves only the first string's bytes.
        /// </summary>
        private static byte[] CombineBytes (string guidString1, string guidString2)
        {
            byte[] guid1 = System.Text.Encoding.UTF8.GetBytes(guidString1);
            byte[] guid2 = System.Text.Encoding.UTF8.GetBytes(guidString2);
            byte[] combinedBytes = new byte[guid1.Length + guid2.Length];
            Buffer.BlockCopy(guid1, 0, combinedBytes, 0, guid1.Length);
            Buffer.BlockCopy(guid2, 0, combinedBytes, guid1.Length, guid2.Length);
            return combinedBytes;
        }

        /// <summary>
        /// Hashes the bytes with MD5, whose 16-byte digest is exactly what the Guid(byte[])
        /// constructor needs, and returns the standard hyphenated text. Guid reads its first eight
        /// bytes as little-endian groups, so the text is not the plain hex of the digest.
        /// </summary>
        private static string ComputeSHA256Hash (byte[] inputBytes)
        {
            using var md5 = System.Security.Cryptography.MD5.Create();
            byte[] hashBytes = md5.ComputeHash(inputBytes);

            var guid = new Guid(hashBytes);
            return guid.ToString();
        }
        #endregion
        
        #region // ------------------------------ Summary Database Migration ---------------------

    /// <summary>
    /// Migrates the summary database. It first edits the v8 file in place using the maps from
    /// MoveConfigDatabaseDataV8toV9, then attaches it to the v9 file and copies. MigratedClusterId
    /// is set from ClusterId before cluster ids are remapped, so it keeps the v8 cluster id that
    /// the v9 phase uses to spot rows that were already migrated.
    /// </summary>
    public static void MoveVirtualMachineSummaryDatabaseDataV8toV9 (string v8DatabasePath, string v9DatabasePath, Dictionary<string, string> hostMapping, Dictionary<string, string> clusterMapping, Dictionary<string, string> virtualMachineMapping)
    {
        using (var summaryContextV8 = GetDatabaseContext(v8DatabasePath, false))
        {
            using var command = summaryContextV8.CreateCommand();
            command.CommandText = $"UPDATE InfrastructureSummary SET MigratedClusterId = ClusterId;";
            command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());

            // Fixed order: host, cluster and VM ids are mapped first, then infrastructure ids are
            // regenerated, then unmapped VMs are deleted, which needs the new VM ids returned
            // here.
            FixVirtualMachineSummaryHostId(hostMapping, command);
            FixVirtualMachineSummaryClusterId(clusterMapping, command);
            var virtualMachineIds = FixVirtualMachineSummaryVirtualMachineId(virtualMachineMapping, command);
            ReadAndChangeInfrastructureIdBasedOnAFixedGenerationPattern(command);

            // Keeps only the summary rows of mapped VMs, whose ids were rewritten just above. With
            // an empty map the list is empty; SQLite accepts NOT IN (), so every row is deleted.
            command.CommandText = $"DELETE FROM VirtualMachineSummary WHERE VirtualMachineId NOT IN ({string.Join(",", virtualMachineIds)});";
            command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());
            FixUtcInVirtualMachineSummaryTables(command);
            
            // The in-place v8 edits are committed before the v9 context attaches the same file.
            summaryContextV8.Commit();
        }

        // Copied with REPLACE INTO, so a source row whose key collides with a v9 row replaces that
        // row.
        var tablesToCopy = new List<string> {
            "InfrastructureSummary",
            "SchedulePromise",
            "UnconfiguredVirtualMachine",
        };

        using (var summaryContextV9 = GetDatabaseContext(v9DatabasePath, false)) {
            using var command = summaryContextV9.CreateCommand();
            Tracer.Trace("Attaching v8 Config Database as source", MethodBase.GetCurrentMethod(), "MoveVirtualMachineSummaryDatabaseDataV8toV9");
            command.CommandText = $"ATTACH '{v8DatabasePath?.Replace("'", "''")}' as source";
            Tracer.Trace($"SQL: {command.CommandText}", MethodBase.GetCurrentMethod(), "MoveVirtualMachineSummaryDatabaseDataV8toV9");
            command.ExecuteNonQuery();
            
            // Before the copy, v8 infrastructure rows that already exist in v9 with the same
            // HostId, MigratedClusterId and NodeType are deleted from the attached v8 file itself.
            // A repeated run therefore does not bring them in again.
            command.CommandText = @"DELETE FROM Source.InfrastructureSummary
										WHERE EXISTS (
											SELECT 1
											FROM InfrastructureSummary
											WHERE InfrastructureSummary.HostId = Source.InfrastructureSummary.HostId
												AND InfrastructureSummary.MigratedClusterId = Source.InfrastructureSummary.MigratedClusterId
												AND InfrastructureSummary.NodeType = Source.InfrastructureSummary.NodeType);";
            command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());
            
            foreach (var table in tablesToCopy) {
                Tracer.Trace($"Copying data of table {table}", MethodBase.GetCurrentMethod(), "MoveVirtualMachineSummaryDatabaseDataV8toV9");
                var columns = GetDestinationColumns(command, table);
                command.CommandText = $"REPLACE INTO {table} ({columns}) SELECT {columns} FROM source.{table}";
                command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());
            }
            
            Tracer.Trace($"Copying data of table VirtualMachineSummary", MethodBase.GetCurrentMethod(), "MoveVirtualMachineSummaryDatabaseDataV8toV9");
            // Only the listed columns are copied; other VirtualMachineSummary columns start from
            // v9 defaults, and rows whose key already exists in v9 are ignored.
            command.CommandText = $@"INSERT OR IGNORE INTO VirtualMachineSummary 
                    (ClusterId, HostId, HostType, HostName, HostLabel, HostAddress, VirtualMachineId, VirtualMachineSystemId, VirtualMachineType, VirtualMachineName,
                        FirstOffsiteBackupLocationPoolId, SecondOffsiteBackupLocationPoolId, Configured, MarkedForDeletion, HostRemoved)
                    SELECT ClusterId, HostId, HostType, HostName, HostLabel, HostAddress, VirtualMachineId, VirtualMachineSystemId, VirtualMachineType, VirtualMachineName,
                        FirstOffsiteBackupLocationPoolId, SecondOffsiteBackupLocationPoolId, Configured, MarkedForDeletion, HostRemoved
                    FROM source.VirtualMachineSummary";
            command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());
            
            summaryContextV9.Commit();
        }
    }

    /// <summary>
    /// Gives every InfrastructureSummary row a new Id derived from its own Id and ParentId, and
    /// remaps ParentId with the same dictionary, so children still point at their parent's new id.
    /// Example: root R gets hash(R + ''), and child C of R gets hash(C + R) with ParentId hash(R +
    /// ''). A null ParentId is hashed as an empty string but stays null in the table. A duplicate
    /// Id makes Dictionary.Add throw.
    /// </summary>
    private static void ReadAndChangeInfrastructureIdBasedOnAFixedGenerationPattern(IDbCommand command)
    {
        command.CommandText = $"Select Id, ParentId FROM InfrastructureSummary;";
        Dictionary<string, string> idNewIdDictionary = new Dictionary<string, string>();
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                string id = reader["Id"].ToString()!;
                string parentId = reader["ParentId"] is DBNull ? string.Empty : reader["ParentId"].ToString()!;
                
                idNewIdDictionary.Add(id, GenerateGuidFrom2Guids(id, parentId));
            }
        }

        if (idNewIdDictionary.Count == 0)
        {
            Tracer.Trace($"InfrastructureSummary is empty skipping this part", MethodBase.GetCurrentMethod(), nameof(ReadAndChangeInfrastructureIdBasedOnAFixedGenerationPattern));
            return;
        }
        
        string caseStatementIdPart = string.Join(" ",idNewIdDictionary.Select(s => $"WHEN Id = '{s.Key}' THEN '{s.Value}'"));
        string caseStatementParentPart = string.Join(" ",idNewIdDictionary.Select(s => $"WHEN ParentId = '{s.Key}' THEN '{s.Value}'"));
        // Every row's Id is in the dictionary because all rows were read. A ParentId that names no
        // existing Id falls through ELSE and keeps its value.
        command.CommandText = $@"UPDATE InfrastructureSummary SET Id = CASE {caseStatementIdPart} ELSE Id END,
										ParentId = CASE {caseStatementParentPart} ELSE ParentId END;";
        command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());
    }

    /// <summary>
    /// Applies the same text rewrite as the config migration to InfrastructureSummary.LastUpdated
    /// and the two SchedulePromise date columns. The first 10 characters are kept, '-' becomes ':'
    /// in the rest, and '.000Z' is appended; null and zero values are skipped. It runs on the v8
    /// summary file before the copy.
    /// </summary>
    private static void FixUtcInVirtualMachineSummaryTables(IDbCommand command)
    {
        Tracer.Trace("Updating dates to UTC", MethodBase.GetCurrentMethod(), nameof(FixUtcInVirtualMachineSummaryTables));

        // Fixing Dates
        var tableColumnsToBeFixed = new Dictionary<string, string[]> {
            { "InfrastructureSummary", new []{ "LastUpdated" } },
            { "SchedulePromise", new []{ "NextBackupPromise", "NextOffsiteCopyPromise" } }
        };

        foreach (var pair in tableColumnsToBeFixed) {
            foreach (var column in pair.Value) {
                command.CommandText = $"UPDATE {pair.Key} SET {column} = SUBSTR({column}, 0, 11) || REPLACE(SUBSTR({column}, 11, (LENGTH({column}) - 1)), '-', ':') || '.000Z' WHERE {column} IS NOT NULL AND {column} != 0";
                command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());
            }
        }
    }

    /// <summary>
    /// Rewrites each mapped VM id in VirtualMachineSummary and returns the new ids, already wrapped
    /// in single quotes, for the caller's NOT IN list. Example: the map {A: B} yields ['B'] and
    /// turns row A into B.
    /// </summary>
    private static List<string> FixVirtualMachineSummaryVirtualMachineId(Dictionary<string, string> virtualMachineMapping,
        IDbCommand command)
    {
        var virtualMachineIds = new List<string>();
        foreach (var pair in virtualMachineMapping)
        {
            Tracer.Trace($"Mapping Host IDs", MethodBase.GetCurrentMethod(), nameof(FixVirtualMachineSummaryVirtualMachineId));
            virtualMachineIds.Add($"'{pair.Value}'");
            command.CommandText = $"UPDATE VirtualMachineSummary SET VirtualMachineId = '{pair.Value}' WHERE VirtualMachineId = '{pair.Key}';";
            command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());;
        }

        return virtualMachineIds;
    }

    /// <summary>
    /// For each cluster pair, the three summary tables that hold ClusterId are updated in one
    /// multi-statement command.
    /// </summary>
    private static void FixVirtualMachineSummaryClusterId (Dictionary<string, string> clusterMapping, IDbCommand command)
    {
        foreach (var pair in clusterMapping) {
            Tracer.Trace($"Mapping Cluster IDs", MethodBase.GetCurrentMethod(), nameof(FixVirtualMachineSummaryClusterId));
            command.CommandText = $"UPDATE InfrastructureSummary SET ClusterId = '{pair.Value}' WHERE ClusterId = '{pair.Key}';";
            command.CommandText += $"UPDATE UnconfiguredVirtualMachine SET ClusterId = '{pair.Value}' WHERE ClusterId = '{pair.Key}';";
            command.CommandText += $"UPDATE VirtualMachineSummary SET ClusterId = '{pair.Value}' WHERE ClusterId = '{pair.Key}';";
            command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());;
        }
    }

    /// <summary>
    /// Same as the cluster step, but for HostId. The statement that turns a NULL HostId into ''
    /// sits inside the loop, so it runs once per mapped host and not at all when the map is empty.
    /// </summary>
    private static void FixVirtualMachineSummaryHostId (Dictionary<string, string> hostMapping, IDbCommand command)
    {
        foreach (var pair in hostMapping) {
            Tracer.Trace($"Mapping Host IDs", MethodBase.GetCurrentMethod(), nameof(FixVirtualMachineSummaryHostId));
            command.CommandText = $"UPDATE InfrastructureSummary SET HostId = '{pair.Value}' WHERE HostId = '{pair.Key}';";
            command.CommandText += $"UPDATE UnconfiguredVirtualMachine SET HostId = '{pair.Value}' WHERE HostId = '{pair.Key}';";
            command.CommandText += $"UPDATE VirtualMachineSummary SET HostId = '{pair.Value}' WHERE HostId = '{pair.Key}';";
            command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());;
            
            // In V9 we can have a high availability cluster without hosts on it, so we don't want to point that to a non existing host, instead we point to empty string
            command.CommandText = "UPDATE InfrastructureSummary SET HostId = '' WHERE HostId IS NULL;";
            command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());;
        }
    }

    /// <summary>
    /// Removes the listed VMs from the v8 config, summary and replication databases, in that order,
    /// and gives the VMs left in v8 the former default pools. It returns at once on an empty list.
    /// Ids are quoted and joined as in the other helpers.
    /// </summary>
    public static void UnconfigureVirtualMachines (string v8ConfigDatabasePath, string v8SummaryDatabasePath, string v8ReplicationDatabasePath, List<VirtualMachineMigratable> vms)
    {
        if (vms.Count == 0) {
            Tracer.Trace($"No Vms to Unconfigure from V8 Skipping", MethodBase.GetCurrentMethod(), nameof(UnconfigureVirtualMachines));
            return;
        }

        var isOffsiteLocationMissing = false;
        var firstOffsiteLocationId = string.Empty;

        var vmIds = string.Join(",", vms.Select(s => $"'{s.VirtualMachineId}'").ToArray());

        using (var summaryContextV8 = GetDatabaseContext(v8ConfigDatabasePath, false)) {
            using var command = summaryContextV8.CreateCommand();
            command.CommandText = $"DELETE FROM VirtualMachine WHERE VirtualMachineId IN ({vmIds});";
            command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());;
            // A settings row is kept only while some remaining VM still references it through
            // VmBackupSettingFk.
            command.CommandText = "DELETE FROM VirtualMachineBackupSettings WHERE NOT EXISTS (SELECT 1 FROM VirtualMachine WHERE VirtualMachine.VmBackupSettingFk = VirtualMachineBackupSettings.VmBackupSettingId);";
            command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());;
            command.CommandText = $"DELETE FROM VirtualMachineOffsiteLocationPool WHERE VirtualMachineFk IN ({vmIds});";
            command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());;
            command.CommandText = $"DELETE FROM VmwareGuestCredential WHERE VirtualMachineDbId IN ({vmIds});";
            command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());;
            command.CommandText = $"DELETE FROM ScheduleSubscriber WHERE VmFk IN ({vmIds});";
            command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());;
            
            // If a pool is flagged both default and primary, its default flag is cleared and it
            // becomes the explicit PrimaryBackupLocationPoolFk of every remaining VM that has a
            // null or empty one. An empty result means no such pool, and this step is skipped.
            var primaryLocationId = summaryContextV8.ExecuteScalar("Select BackupLocationPoolId FROM BackupLocationPool where IsDefault = true AND IsPrimary = true");
            if (!string.IsNullOrEmpty(primaryLocationId)) {
                summaryContextV8.ExecuteNonQuery($"Update BackupLocationPool SET IsDefault = 0 Where BackupLocationPoolId = '{primaryLocationId}'");
                summaryContextV8.ExecuteNonQuery($"Update VirtualMachine SET PrimaryBackupLocationPoolFk = '{primaryLocationId}' Where PrimaryBackupLocationPoolFk IS NULL OR PrimaryBackupLocationPoolFk  = ''");
            }

            // Same for the default offsite pool, except that each VM with no offsite link gets a
            // new link row with a fresh GUID id. The positional INSERT needs
            // VirtualMachineOffsiteLocationPool to have exactly id, VM and pool columns in that
            // order. isOffsiteLocationMissing records that at least one link was added.
            firstOffsiteLocationId = summaryContextV8.ExecuteScalar("Select BackupLocationPoolId FROM BackupLocationPool where IsDefault = true AND IsPrimary = false");
            if (!string.IsNullOrEmpty(firstOffsiteLocationId)) {
                summaryContextV8.ExecuteNonQuery($"Update BackupLocationPool SET IsDefault = 0 Where BackupLocationPoolId = '{firstOffsiteLocationId}'");
                DataTable noOffsiteLocationPoolVms = summaryContextV8.ExecuteQuery("Select VirtualMachineId FROM VirtualMachine vm LEFT JOIN VirtualMachineOffsiteLocationPool os ON " +
                        " vm.VirtualMachineId = os.VirtualMachineFk  where os.VirtualMachineFk IS NULL");
                if (noOffsiteLocationPoolVms.Rows.Count > 0) {
                    isOffsiteLocationMissing = true;
                    foreach (DataRow row in noOffsiteLocationPoolVms.Rows) {
                        var id = Guid.NewGuid().ToString();
                        summaryContextV8.ExecuteNonQuery($"Insert Into VirtualMachineOffsiteLocationPool  VALUES ('{id}','{row.ItemArray[0]}','{firstOffsiteLocationId}')");
                    }
                }
            }

            summaryContextV8.Commit();
        }

        using (var summaryDatabaseContextV8 = GetDatabaseContext(v8SummaryDatabasePath, false)) {
            using var command = summaryDatabaseContextV8.CreateCommand();
            command.CommandText = $"DELETE FROM VirtualMachineSummary WHERE VirtualMachineId IN ({vmIds});";
            command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());;
            command.CommandText = $"DELETE FROM SchedulePromise WHERE VirtualMachineId IN ({vmIds});";
            command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());;

            // Only when links were added above, summary rows without a first offsite pool get that
            // pool id.
            if (isOffsiteLocationMissing) {
                summaryDatabaseContextV8.ExecuteNonQuery($"Update VirtualMachineSummary SET FirstOffsiteBackupLocationPoolId = '{firstOffsiteLocationId}' Where FirstOffsiteBackupLocationPoolId IS NULL");
            }

            summaryDatabaseContextV8.Commit();
        }

        using (var replicationDatabaseV8Context = GetDatabaseContext(v8ReplicationDatabasePath, false)) {
            using var command = replicationDatabaseV8Context.CreateCommand();
            // Infrastructure rows of the removed VMs go first, then ReplicationSummary rows whose
            // InfrastructureFk no longer matches any Infrastructure Id.
            command.CommandText = $"DELETE FROM Infrastructure WHERE VirtualMachineId IN ({vmIds});";
            command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());;
            command.CommandText = "DELETE FROM ReplicationSummary WHERE InfrastructureFk NOT IN (Select Id FROM Infrastructure);";
            command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());;
            replicationDatabaseV8Context.Commit();
        }
    }

    /// <summary>
    /// Copies replication data of the migrated VMs from a v8 replication file into the v9 one; note
    /// the v9 path comes first. Infrastructure rows are limited to mapped VMs and have their ids
    /// translated, ReplicationTargetHost is copied whole, and ReplicationSummary is copied with
    /// LastReplicationResult and BootState reset to 0. Rows whose key already exists in v9 are
    /// ignored. It returns before touching any database when no VM was mapped.
    /// </summary>
    public static void ResetReplicationSummaryDatabase (string v9DatabasePath, string v8DatabasePath, Dictionary<string, string> hostMapping, Dictionary<string, string> clusterMapping, Dictionary<string, string> virtualMachineMapping)
    {
        if (virtualMachineMapping.Count == 0)
        {
            Tracer.Trace($"No Vms selected so no replication information to move", MethodBase.GetCurrentMethod(), nameof(ResetReplicationSummaryDatabase));
            return;
        }

        using var context = GetDatabaseContext(v9DatabasePath, false);
        using var command = context.CreateCommand();
        Tracer.Trace("Attaching v8 Config Database as source", MethodBase.GetCurrentMethod(), nameof(ResetReplicationSummaryDatabase));
        command.CommandText = $"ATTACH '{v8DatabasePath?.Replace("'", "''")}' as source";
        Tracer.Trace($"SQL: {command.CommandText}", MethodBase.GetCurrentMethod(), nameof(ResetReplicationSummaryDatabase));
        command.ExecuteNonQuery();
            
        // Example: clusterMapping {c8: c9} produces WHEN ClusterId = 'c8' THEN 'c9', and values
        // not in a map fall through ELSE unchanged. The WHERE uses the v8 VM ids, the keys of the
        // map, because the source rows still hold them.
        command.CommandText = $@"INSERT OR IGNORE INTO Infrastructure (Id, ClusterId, HostId, HostType, HostOperatingSystemType, HostName, Hostlabel, VirtualMachineId, VirtualMachineSystemId, VirtualMachineName)
					SELECT
						Id,
						CASE
							{string.Join(" ", clusterMapping.Select(s => $"WHEN ClusterId = '{s.Key}' THEN '{s.Value}'"))}							
							ELSE ClusterId END,
						CASE
							{string.Join(" ", hostMapping.Select(s => $"WHEN HostId = '{s.Key}' THEN '{s.Value}'"))}
							ELSE HostId END,		
						HostType,
						HostOperatingSystemType,
						HostName,
						Hostlabel,
						CASE
							{string.Join(" ", virtualMachineMapping.Select(s => $"WHEN VirtualMachineId = '{s.Key}' THEN '{s.Value}'"))}
							ELSE VirtualMachineId  END,
						VirtualMachineSystemId,					
						VirtualMachineName
					FROM source.Infrastructure
					WHERE VirtualMachineId IN ({string.Join(",", virtualMachineMapping.Keys.Select(s => $"'{s}'"))});";
        command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());
        
        Tracer.Trace($"Copying data of table ReplicationTargetHost", MethodBase.GetCurrentMethod(), nameof(ResetReplicationSummaryDatabase));
        // The column list is read from the v9 ReplicationTargetHost table, so those columns must
        // also exist in the v8 table.
        string columns = GetDestinationColumns(command, "ReplicationTargetHost");
        command.CommandText = $"INSERT OR IGNORE  INTO ReplicationTargetHost ({columns}) SELECT {columns} FROM source.ReplicationTargetHost";
        command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());
            
        Tracer.Trace($"Copying data of table ReplicationSummary", MethodBase.GetCurrentMethod(), nameof(ResetReplicationSummaryDatabase));
        command.CommandText = $@"INSERT OR IGNORE  INTO ReplicationSummary (Id, InfrastructureFk, LastReplicationResult,	BootState,	ReplicationTargetHostIdFk,	ReplicationAosAccountId, ReplicationAosUsername,Deleted) 
															SELECT Id, InfrastructureFk, 0, 0,	ReplicationTargetHostIdFk,	ReplicationAosAccountId,	ReplicationAosUsername,	Deleted FROM source.ReplicationSummary";
        command.ExecuteNonQueryAndLog(MethodBase.GetCurrentMethod());

        context.Commit();
    }

    
    #endregion

    /// <summary>
    /// Sets InstallationMigratedToV9 to '1' in the v9 config's Global table, inserting the row when
    /// the update changes nothing. IsProfileAlreadyMigrated and OBSProfileFlagStates read this key.
    /// </summary>
    public static void InsertOrUpdateMigratedFlag(string v9ConfigDatabasePath)
    {
        var provider = GetConfigDatabase(v9ConfigDatabasePath);
        string key = "InstallationMigratedToV9";
        using var configContextV9 = provider.GetDbContext(false);
        using var command = configContextV9.CreateCommand();
        InsertOrUpdateFlag(command, key);
        configContextV9.SaveChanges();
    }

    /// <summary>
    /// Reads all backup locations through a unit of work opened with true, keeps those with
    /// LocationType Cloud and casts them to CloudBackupLocation. ToList materialises the result
    /// before the unit of work is disposed.
    /// </summary>
    public static List<CloudBackupLocation> GetAzureBackupLocations(string v9ConfigDatabasePath)
    {
        var provider = GetConfigDatabase(v9ConfigDatabasePath);
        using var configUow = provider.GetConfigUow(true);
        return configUow.BackupLocations.Get().Where(c => c.LocationType == Vmb.SharedContracts.Data.Config.LocationType.Cloud).Cast<CloudBackupLocation>().ToList();
    }
    
    /// <summary>
    /// Same upsert for ConfigureProfileFromScratch, but the path is opened through the AOS
    /// ConfigProvider.
    /// </summary>
    public static void InsertOrUpdateConfigureFromScratchFlag(string v9ConfigDatabasePath)
    {
        var provider = GetAosConfigDatabase(v9ConfigDatabasePath);
        string key = "ConfigureProfileFromScratch";
        using var configContextV9 = provider.GetDbContext(false);
        using var command = configContextV9.CreateCommand();
        InsertOrUpdateFlag(command, key);
        configContextV9.SaveChanges();
    }
    
    /// <summary>
    /// Upsert in two steps: the UPDATE sets Value to '1', and if no row changed, an INSERT adds the
    /// key with '1'. Any existing rows for the key are all set to '1'.
    /// </summary>
    private static void InsertOrUpdateFlag(IDbCommand command, string key)
    {
        command.CommandText = $"UPDATE Global SET Value = '1' WHERE Key = '{key}'";
        Tracer.Trace($"SQL: {command.CommandText}", MethodBase.GetCurrentMethod(), nameof(InsertOrUpdateFlag));
        int rowsAffected = command.ExecuteNonQuery();
        Tracer.Trace($"Affected {rowsAffected} rows", MethodBase.GetCurrentMethod(), nameof(InsertOrUpdateFlag));

        if (rowsAffected <= 0)
        {
            Tracer.Trace($"Key {key} not found, inserting...", MethodBase.GetCurrentMethod(), nameof(InsertOrUpdateFlag));
            command.CommandText = $"INSERT INTO Global (Key, Value) VALUES ('{key}', '1')";
            Tracer.Trace($"SQL: {command.CommandText}", MethodBase.GetCurrentMethod(), nameof(InsertOrUpdateFlag));
            rowsAffected = command.ExecuteNonQuery();
            Tracer.Trace($"Inserted {rowsAffected} rows", MethodBase.GetCurrentMethod(), nameof(InsertOrUpdateFlag));
        }
    }

    public static void RenewV8LicensesToV9(ProductBrandManager productBrandManager, string v9ConfigDatabasePath)
    {
        try
        {
            var configProvider = GetConfigDatabase(v9ConfigDatabasePath);

            List<LicenseDetails> licenses;

            using (var configUow = configProvider.GetConfigUow(false)) {
                Tracer.Trace($"Repairing VirtualMachines License Keys", MethodBase.GetCurrentMethod(), nameof(RenewV8LicensesToV9));
                int vmRowsAffected = configUow.VirtualMachines.FixVirtualMachineLicenseKey();
                Tracer.Trace($"Repaired VirtualMachines License Keys: {vmRowsAffected} rows Updated", MethodBase.GetCurrentMethod(), nameof(RenewV8LicensesToV9));

                configUow.Licenses.CleanUpLicense();
                // Captured in the first unit of work. The list builds the request and is later
                // searched by LicenseId for each renewed key.
                licenses = configUow.Licenses.GetPerpetualLicensesByVersion("8.0.0.0", false);
                configUow.SaveChanges();
            }
           
            var upgradeLicensesRequest = new UpgradeLicenseRequest {
                LicenseKey = new List<LicenseKeyInfo>()
            };
            
            // Free-edition licenses are skipped. Each other license is sent as its LicenseId plus
            // signed key, and UniqueID is how the response is matched back.
            licenses.ForEach(license => {
                if (license.Edition == LicenseKeyEdition.Free)
                {
                    return;
                }
                upgradeLicensesRequest.LicenseKey.Add(new LicenseKeyInfo { 
                    UniqueID = license.LicenseId,
                    LicenseKey = license.SignedLicenseKey
                });
            });

            // With nothing to send, no renewal call is made and no license is touched.
            if (!upgradeLicensesRequest.LicenseKey.Any())
            {
                Tracer.Trace($"No Licenses to upgrade, continuing...", MethodBase.GetCurrentMethod(), nameof(RenewV8LicensesToV9));
                return;
            }
            
            var upgradeLicenseResponse = LicenseHelper.CallToRenewV8Licenses(upgradeLicensesRequest);
            // A response with a null key list is treated as empty, which makes every requested
            // license count as not renewed.
            upgradeLicenseResponse.LicenseKey ??= new List<LicenseKeyInfo>();
            var updatedIds = upgradeLicenseResponse.LicenseKey.Select(s => s.UniqueID).ToHashSet();
            // Example: requested ids {L1, L2} and returned ids {L2} give the non-renewed list
            // [L1].
            var nonRenewedLicenses = upgradeLicenseResponse?.LicenseKey != null ? upgradeLicensesRequest.LicenseKey.Where(w => !updatedIds.Contains(w.UniqueID)).ToList() : null;
            
            if (nonRenewedLicenses != null && nonRenewedLicenses.Any())
            {
                Tracer.Trace("Non-renewed licenses found", MethodBase.GetCurrentMethod(), nameof(RenewV8LicensesToV9));
                // Each non-renewed license gets its own unit of work, saved per license. Hosts and
                // VMs using it move to the first Spla2 license's LicenseKey if one exists;
                // otherwise hosts are cleared and VMs set to null. The license row is deleted
                // either way.
                nonRenewedLicenses.ForEach(licenseToDelete => {
                    using var configUow = configProvider.GetConfigUow(false);
                    var replacementLicense = configUow.Licenses.Get(false).Where(w => w.Spla2).FirstOrDefault();
                    if (replacementLicense != null)
                    {
                        configUow.Hosts.UpdateLicenseKeyIdByLicenseKey(licenseToDelete.UniqueID, replacementLicense.LicenseKey);
                        configUow.VirtualMachines.UpdateLicenseKeyIdByLicenseKey(licenseToDelete.UniqueID, replacementLicense.LicenseKey);
                    }
                    else
                    {
                        Tracer.Trace($"Removing license ID {licenseToDelete.UniqueID} from Hosts", MethodBase.GetCurrentMethod(), nameof(RenewV8LicensesToV9));
                        configUow.Hosts.ClearLicense(licenseToDelete.UniqueID);
                        Tracer.Trace($"Removing license ID {licenseToDelete.UniqueID} from VMs", MethodBase.GetCurrentMethod(), nameof(RenewV8LicensesToV9));
                        configUow.VirtualMachines.UpdateLicenseKeyIdByLicenseKey(licenseToDelete.UniqueID, null);
                    }
                    configUow.Licenses.Delete(licenseToDelete.UniqueID, false);
                    configUow.SaveChanges();
                });
            }

            if (upgradeLicenseResponse != null && upgradeLicenseResponse.LicenseKey != null &&
                upgradeLicenseResponse.LicenseKey.Any()) {
                Tracer.Trace($"Upgrading license keys", MethodBase.GetCurrentMethod(), nameof(RenewV8LicensesToV9));
                using var configUow = configProvider.GetConfigUow(false);
                // Each returned key is handled in its own try, so a failing verification only
                // skips that license. Keys whose UniqueID is not in the local snapshot are
                // ignored, and SingleOrDefault throws into this catch if the snapshot holds that
                // LicenseId twice.
                foreach (var licenseToUpgrade in upgradeLicenseResponse.LicenseKey) {
                    try {
                        var localLicenseDetails = licenses.SingleOrDefault(c => c.LicenseId == licenseToUpgrade.UniqueID);
                        if (localLicenseDetails != null) {
                            // The renewed key is verified with the old license's deactivation
                            // state carried over. The old row is deleted, the new one is created
                            // only if no license with that key exists, and host and VM references
                            // then switch from the old id to the new LicenseId. Everything is
                            // saved once after the loop.
                            var licenseDetails = LicenseHelper.VerifyLicenseKey(productBrandManager, licenseToUpgrade.LicenseKey, localLicenseDetails.Deactivated, localLicenseDetails.DeactivationDate, out var cannotUseReason);
                                
                            Tracer.Trace($"Updating old license ID {licenseToUpgrade.UniqueID} with new {licenseDetails.LicenseId}", MethodBase.GetCurrentMethod(), nameof(RenewV8LicensesToV9));
                            Tracer.Trace($"Deleting old license ID {licenseToUpgrade.UniqueID} from Licenses", MethodBase.GetCurrentMethod(), nameof(RenewV8LicensesToV9));
                            configUow.Licenses.Delete(licenseToUpgrade.UniqueID, false);
                                
                            Tracer.Trace($"Creating new license {licenseDetails.LicenseId} in Licenses", MethodBase.GetCurrentMethod(), nameof(RenewV8LicensesToV9));
                            if (configUow.Licenses.Get(licenseDetails.LicenseKey, false) == null) {
                                configUow.Licenses.Create(licenseDetails, false);
                            }

                            Tracer.Trace($"Updating license FK in Virtual Machines", MethodBase.GetCurrentMethod(), nameof(RenewV8LicensesToV9));
                            bool vmResult = configUow.VirtualMachines.UpdateLicenseKeyIdByLicenseKey(licenseToUpgrade.UniqueID, licenseDetails.LicenseId);
                            Tracer.Trace($"Updating license FK in Virtual Machines result: {vmResult}", MethodBase.GetCurrentMethod(), nameof(RenewV8LicensesToV9));
                            
                            Tracer.Trace($"Updating license FK in Hosts", MethodBase.GetCurrentMethod(), nameof(RenewV8LicensesToV9));
                            bool hostsResult = configUow.Hosts.UpdateLicenseKeyIdByLicenseKey(licenseToUpgrade.UniqueID, licenseDetails.LicenseId);
                            
                            
                            Tracer.Trace($"Updating license FK in Hosts result: {hostsResult}", MethodBase.GetCurrentMethod(), nameof(RenewV8LicensesToV9));
                        }
                    }
                    catch (Exception ex) {
                        Tracer.Trace($"Renewal of v8 licenses {licenseToUpgrade?.UniqueID} failed", ex, MethodBase.GetCurrentMethod(), nameof(RenewV8LicensesToV9));
                    }
                }
                configUow.SaveChanges();
            }
        }
        catch (Exception ex)
        {
            Tracer.Trace($"Renewal of v8 licenses failed, continuing migration process", ex, MethodBase.GetCurrentMethod(), nameof(RenewV8LicensesToV9));
        }
    }

    #region // ---------------------------- DB Providers  ---------------------------------
        

        /// <summary>
        /// Builds a main ConfigProvider for a file path, with a new SqliteProvider and a
        /// DataDefinitionBuilder bound to the same connection details.
        /// </summary>
        public static ConfigProvider GetConfigDatabase(string databasePath)
        {
            var dbDetails = new ConnectionStringDetails {
                DataSource = databasePath
            };

            var provider = new SqliteProvider(Sources.DefaultSources.Main);

            var builder = new DataDefinitionBuilder(provider, dbDetails);

            
            return new ConfigProvider(provider, builder, dbDetails);
        }
        
        /// <summary>
        /// AOS counterpart using the OffsiteServer builder, passing null as the last constructor
        /// argument just as MoveAosConfigDatabaseDataV8toV9 does.
        /// </summary>
        public static Providers.OffsiteServer.Config.ConfigProvider GetAosConfigDatabase(string databasePath)
        {
            var dbDetails = new ConnectionStringDetails {
                DataSource = databasePath
            };
            
            var provider = new SqliteProvider(Sources.DefaultSources.Main);

            var builder = new Providers.OffsiteServer.Config.Helpers.DataDefinitionBuilder(provider, dbDetails);
            
            return new Providers.OffsiteServer.Config.ConfigProvider(provider, builder, dbDetails, null);
        }

        /// <summary>
        /// Wraps a path in a VirtualMachineSummaryProviderBase backed by a new SqliteProvider.
        /// </summary>
        public static VirtualMachineSummaryProviderBase GetVMSummaryDatabase(string databasePath)
        {
            var dbDetails = new ConnectionStringDetails {
                DataSource = databasePath
            };
            
            var provider = new Providers.History.Summary.VirtualMachineSummaryProviderBase(new SqliteProvider(Sources.DefaultSources.Main), dbDetails);

            return provider;
        }

        /// <summary>
        /// Looks the name up in sqlite_master with single quotes doubled. The first Read returns
        /// true only if a table of that name exists; views and indexes do not count because type
        /// must be 'table'.
        /// </summary>
        public static bool CheckIfTableExists(string databaseFilePath, string tableName)
        {
            var command = $"SELECT name FROM sqlite_master WHERE type='table' AND name='{tableName?.Replace("'", "''")}'";
            using var context = GetDatabaseContext(databaseFilePath, true);
            using var cmd = context.CreateCommand();
            cmd.CommandText = command;
            using var reader = cmd.ExecuteReader();
            return reader.Read();
        }

        /// <summary>
        /// Shared factory for raw contexts: a new SqliteProvider per call, with readonlyMode passed
        /// straight to GetContext. The check helpers here pass true, and the migration steps that
        /// write through this factory pass false.
        /// </summary>
        public static IDatabaseContext GetDatabaseContext(string datasource, bool readonlyMode)
        {
            var provider = new SqliteProvider(Sources.DefaultSources.Main);
            var dbDetails = new ConnectionStringDetails {
                DataSource = datasource
            };
            return provider.GetContext(dbDetails, readonlyMode);
        }
        #endregion
    }
}
