/*
 * Migrates SQLite configuration, offsite-server configuration and virtual machine summary
 * databases from a version 8 file into a version 9 file, then applies follow-up fixes. Each copy
 * method opens the v9 database and attaches the v8 file under the alias source. It copies tables
 * with INSERT ... SELECT over the destination table's own column list, so columns that exist only
 * in v9 keep their defaults. Tables whose columns differ are copied with explicit column lists and
 * then patched with UPDATE statements. The v9 tables must already exist, because these methods
 * only insert into them, and the license renewal relies on the version strings the config move
 * normalizes.
 */
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Helpers;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.PortalModels.SubscriptionApi.LicenseFunction;
using Lannoto.Providers.Config.Helpers;
using Lannoto.Providers.Config;
using Lannoto.Providers.History.Summary;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.ProfileMigration.Helpers;
using Lannoto.Providers.SqliteManagement;
using Lannoto.Vmb.SharedContracts.Constants;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using AosConfigProvider = Lannoto.Providers.OffsiteServer.Config.ConfigProvider;
using AosDataDefinitionBuilder = Lannoto.Providers.OffsiteServer.Config.Helpers.DataDefinitionBuilder;

namespace Lannoto.Apps.ProfileMigrator.Helpers
{
    /// <summary>
    /// Holds no state: every method builds its own providers and connections from the path it is
    /// given, so nothing is shared between calls.
    /// </summary>
    public static class DatabaseHelper
    {
        /// <summary>
        /// Brings the main config database at the path up to the current schema by running the
        /// definition builder's UpdateTables on a context opened over the same connection details
        /// the builder was given; no data is copied.
        /// </summary>
        public static void UpdateConfigDatabaseTables(string databasePath)
        {
            ConnectionStringDetails connectionStringDetails = new ConnectionStringDetails { DataSource = databasePath};
            SqliteProvider sqliteProvider = new SqliteProvider(Lannoto.Common.Tracing.Sources.DefaultSources.Main);
            DataDefinitionBuilder dataDefinitionBuilder = new DataDefinitionBuilder(sqliteProvider, connectionStringDetails);
            using (var context = sqliteProvider.GetContext(connectionStringDetails, false))
            {
                dataDefinitionBuilder.UpdateTables(context);
            }
        }

        /// <summary>
        /// Offsite-server counterpart of UpdateConfigDatabaseTables. CreateTables runs before
        /// UpdateTables on the same context, so tables missing from the file are created before any
        /// update step touches them.
        /// </summary>
        public static void UpdateAosConfigDatabaseTables(string databasePath)
        {
            ConnectionStringDetails connectionStringDetails = new ConnectionStringDetails { DataSource = databasePath };
            SqliteProvider sqliteProvider = new SqliteProvider(Lannoto.Common.Tracing.Sources.DefaultSources.Main);
            AosDataDefinitionBuilder dataDefinitionBuilder = new AosDataDefinitionBuilder(sqliteProvider, connectionStringDetails);
            using (var context = sqliteProvider.GetContext(connectionStringDetails, false))
            {
                dataDefinitionBuilder.CreateTables(context);
                dataDefinitionBuilder.UpdateTables(context);
            }
        }

        /// <summary>
        /// Logs the SQL before running it, so a statement that throws has still been traced, then
        /// logs the row count returned by ExecuteNonQuery. Whatever parameters are on the command
        /// are sent as they are.
        /// </summary>
        private static void ExecuteNonQueryAndLog(this IDbCommand dbCommand, System.Reflection.MethodBase methodBase)
        {
            Tracer.Trace("SQL: " + dbCommand.CommandText, methodBase);
            int result = dbCommand.ExecuteNonQuery();
            Tracer.Trace($"Affected/Copied {result} rows", methodBase);
        }

        /// <summary>
        /// Maps a null value to DBNull.Value, which is how ADO.NET providers express SQL NULL.
        /// Parameters accumulate on the command, so callers clear them before reusing it for other
        /// text.
        /// </summary>
        private static void AddParameter(this IDbCommand dbCommand, string name, object value)
        {
            IDbDataParameter parameter = dbCommand.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            dbCommand.Parameters.Add(parameter);
        }

        /// <summary>
        /// Copies the offsite-server config in one pass: attach v8 as source, copy every listed
        /// table through its v9 column list, then copy VirtualMachineRetentionPolicy into
        /// EntityRetentionPolicy. All statements run on one command over one context, so the
        /// attachment stays visible for the whole sequence.
        /// </summary>
        public static void MoveAosConfigDatabaseDataV8toV9(string v8DatabasePath, string v9DatabasePath)
        {
            ConnectionStringDetails v9ConfigDetails = new ConnectionStringDetails {DataSource = v9DatabasePath};
            // Every v9 column of these tables must also exist under the same name in the v8 table,
            // or the generic INSERT ... SELECT fails.
            List<string> tablesToMoveV8toV9 = new List<string>
            {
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
            SqliteProvider v9ConfigSqliteProvider = new SqliteProvider(Lannoto.Common.Tracing.Sources.DefaultSources.Main);
            DataDefinitionBuilder dataDefinitionBuilder = new DataDefinitionBuilder(v9ConfigSqliteProvider, v9ConfigDetails);
            AosConfigProvider newConfigProvider = new AosConfigProvider(v9ConfigSqliteProvider, dataDefinitionBuilder, v9ConfigDetails);
            using (var configContext = newConfigProvider.GetDbContext(false))
            {
                using (var command = configContext.CreateCommand())
                {
                    Tracer.Trace("Attaching v8 Config Database as source", System.Reflection.MethodInfo.GetCurrentMethod());
                    // The path is bound as a parameter rather than placed in the text. After
                    // ATTACH, source.<table> refers to the v8 file, while unqualified names
                    // resolve to the v9 main database first.
                    command.CommandText = "ATTACH @sourcePath as source";
                    command.AddParameter("@sourcePath", v8DatabasePath);
                    Tracer.Trace("SQL: " + command.CommandText, System.Reflection.MethodInfo.GetCurrentMethod());
                    command.ExecuteNonQuery();
                    // Removes @sourcePath so the statements that reuse this command carry no
                    // leftover parameter.
                    command.Parameters.Clear();

                    foreach (var currentTable in tablesToMoveV8toV9)
                    {
                        Tracer.Trace("Copying data of table " + currentTable, System.Reflection.MethodInfo.GetCurrentMethod());

                        string columns = GetDestinationColumns(command, currentTable);

                        command.CommandText = @"INSERT INTO " + currentTable + " (" + columns + ") SELECT " + columns + " FROM source." + currentTable;
                        command.ExecuteNonQueryAndLog(System.Reflection.MethodInfo.GetCurrentMethod());
                    }

                    Tracer.Trace("Copying data of table EntityRetentionPolicy", System.Reflection.MethodInfo.GetCurrentMethod());
                    // The v9 table has a different name and id column, so it cannot go through the
                    // generic loop. VirtualMachineRetentionPolicyId values become
                    // EntityRetentionPolicyId, while RetentionDays and Entity keep their names.
                    command.CommandText = @"
                        INSERT INTO EntityRetentionPolicy (EntityRetentionPolicyId, RetentionDays, Entity)
                        SELECT VirtualMachineRetentionPolicyId, RetentionDays, Entity FROM source.VirtualMachineRetentionPolicy";
                    command.ExecuteNonQueryAndLog(System.Reflection.MethodInfo.GetCurrentMethod());
                }
            }
        }

        /// <summary>
        /// Moves the main config data in two phases. The first phase edits the v8 file itself and
        /// commits, so the ATTACH in the second phase reads the edited rows: backup settings are
        /// rekeyed to their virtual machine ids, and BackupLocation port and path columns are
        /// filled. The second phase copies tables into v9, copies reshaped tables with explicit
        /// column lists, then normalizes ports, OS type lists, license versions, date strings and a
        /// Global flag.
        /// </summary>
        public static void MoveConfigDatabaseDataV8toV9(string v8DatabasePath, string v9DatabasePath)
        {
            ConnectionStringDetails v8ConfigDetails = new ConnectionStringDetails { DataSource = v8DatabasePath };
            ConnectionStringDetails v9ConfigDetails = new ConnectionStringDetails { DataSource = v9DatabasePath };

            SqliteProvider v8ConfigSqliteProvider = new SqliteProvider(Lannoto.Common.Tracing.Sources.DefaultSources.Main);
            Tracer.Trace("Migrating VirtualMachine/VirtualMachineBackupSettings FK on V8 Config Database", System.Reflection.MethodInfo.GetCurrentMethod());
            using (var configContext = v8ConfigSqliteProvider.GetContext(v8ConfigDetails, false))
            {
                // Finds virtual machines whose settings row id differs from the machine's own id.
                // For a row with VirtualMachineId 'A' and VmBackupSettingFk 'B', the loop renames
                // settings row 'B' to 'A', so afterwards the settings row id equals the machine
                // id.
                var query = configContext.ExecuteQuery("Select VirtualMachineId, VmBackupSettingFk FROM VirtualMachine where VirtualMachineId != VmBackupSettingFk");
                if (query.Rows.Count > 0)
                {
                    foreach (DataRow row in query.Rows)
                    {
                        // ItemArray[0] is VirtualMachineId and ItemArray[1] is VmBackupSettingFk,
                        // matching the SELECT column order; both values are written between single
                        // quotes in the SQL text.
                        configContext.ExecuteNonQuery($"Update VirtualMachineBackupSettings SET VmBackupSettingId = '{row.ItemArray[0]}' Where VmBackupSettingId = '{row.ItemArray[1]}'");
                    }
                }

                // Fills the v9 port columns in the v8 file before copying: rows with a
                // ControlPortV7 value get ControlPortV9 36001. The BackupLocation copy below reads
                // ControlPortV9 from source, so this edit carries into v9.
                string sql = "UPDATE BackupLocation SET ControlPortV9 = 36001 WHERE ControlPortV7 IS NOT NULL";
                Tracer.Trace("SQL: " + sql, System.Reflection.MethodInfo.GetCurrentMethod());
                var rows = configContext.ExecuteNonQuery(sql);
                Tracer.Trace($"Affected {rows} rows", System.Reflection.MethodInfo.GetCurrentMethod());

                // Applies the same rule to the data port: DataPortV9 becomes 36000 wherever
                // DataPortV7 is set. Rows whose DataPortV7 is NULL keep whatever DataPortV9
                // already holds.
                sql = "UPDATE BackupLocation SET DataPortV9 = 36000 WHERE DataPortV7 IS NOT NULL";
                Tracer.Trace("SQL: " + sql, System.Reflection.MethodInfo.GetCurrentMethod());
                rows = configContext.ExecuteNonQuery(sql);
                Tracer.Trace($"Affected {rows} rows", System.Reflection.MethodInfo.GetCurrentMethod());

                // Every non-NULL ReplicationDataPort is replaced by 36100, whatever its earlier
                // value; NULL stays NULL.
                sql = "UPDATE BackupLocation SET ReplicationDataPort = 36100 WHERE ReplicationDataPort IS NOT NULL";
                Tracer.Trace("SQL: " + sql, System.Reflection.MethodInfo.GetCurrentMethod());
                rows = configContext.ExecuteNonQuery(sql);
                Tracer.Trace($"Affected {rows} rows", System.Reflection.MethodInfo.GetCurrentMethod());

                // Clears SharedAsPath only for rows whose LocationType is exactly 'Local'; other
                // location types keep theirs.
                sql = "UPDATE BackupLocation SET SharedAsPath = NULL WHERE SharedAsPath IS NOT NULL AND LocationType = 'Local'";
                Tracer.Trace("SQL: " + sql, System.Reflection.MethodInfo.GetCurrentMethod());
                rows = configContext.ExecuteNonQuery(sql);
                Tracer.Trace($"Affected {rows} rows", System.Reflection.MethodInfo.GetCurrentMethod());

                // Commits the phase-one edits to the v8 file. The v9 copy attaches that file
                // through a different connection, which reads only committed data.
                configContext.Commit();
            }

            SqliteProvider v9ConfigSqliteProvider = new SqliteProvider(Lannoto.Common.Tracing.Sources.DefaultSources.Main);
            DataDefinitionBuilder dataDefinitionBuilder = new DataDefinitionBuilder(v9ConfigSqliteProvider, v9ConfigDetails);

            ConfigProvider newConfigProvider = new ConfigProvider(v9ConfigSqliteProvider, dataDefinitionBuilder, v9ConfigDetails);
            // These tables are copied through their v9 column lists, in list order, before the
            // tables that need explicit mappings below.
            List<string> tablesToMoveV8toV9 = new List<string>
            {
                "Host",
                "Cluster",
                "SubCluster",
                "BackupLocationPool",
                "Credential",
                "MasterEncryptionKey",
                "SandboxRestoreSetting",
                "InterfaceSetting",
                "AllowedUser",
                "LannotoUser",
                "NotificationSetting",
                "NotificationServer",
                "VmwareGuestCredential",
                "BackupAgent",
                "BackupSchedule",
                "ProtectedData",
                "ProtectedDataExport",
                "Global",
                "VirtualMachineBackupSettings",
                "RetentionPolicy"
            };

            // The copy phase runs on one command over one v9 context, so the attachment made next
            // stays in effect for every statement that follows.
            using (var configContext = newConfigProvider.GetDbContext(false))
            {
                using (var command = configContext.CreateCommand())
                {
                    Tracer.Trace("Attaching v8 Config Database as source", System.Reflection.MethodInfo.GetCurrentMethod());
                    command.CommandText = "ATTACH @sourcePath as source";
                    command.AddParameter("@sourcePath", v8DatabasePath);
                    Tracer.Trace("SQL: " + command.CommandText, System.Reflection.MethodInfo.GetCurrentMethod());
                    command.ExecuteNonQuery();
                    command.Parameters.Clear();

                    foreach (var currentTable in tablesToMoveV8toV9)
                    {
                        Tracer.Trace("Copying data of table " + currentTable, System.Reflection.MethodInfo.GetCurrentMethod());

                        string columns = GetDestinationColumns(command, currentTable);

                        command.CommandText = @"INSERT INTO " + currentTable + " (" + columns + ") SELECT " + columns + " FROM source." + currentTable;
                        command.ExecuteNonQueryAndLog(System.Reflection.MethodInfo.GetCurrentMethod());
                    }

                    Tracer.Trace("Updating Ports and HostOsTypes in BackupAgent table", System.Reflection.MethodInfo.GetCurrentMethod());
                    // Runs after the copy, so it edits the v9 rows and not the v8 file. Agents on
                    // port 35108 move to Ports.BackupAgent.V9DefaultPort, and the next statement
                    // moves those on 35106 to V9DefaultPortN2; agents on any other port keep it.
                    command.CommandText = $"UPDATE BackupAgent SET Port = {Ports.BackupAgent.V9DefaultPort} WHERE Port = 35108";
                    command.ExecuteNonQueryAndLog(System.Reflection.MethodInfo.GetCurrentMethod());

                    command.CommandText = $"UPDATE BackupAgent SET Port = {Ports.BackupAgent.V9DefaultPortN2} WHERE Port = 35106";
                    command.ExecuteNonQueryAndLog(System.Reflection.MethodInfo.GetCurrentMethod());

                    // Only a HostOsType that equals the whole string '65,67,70' is rewritten; any
                    // other list, including the same codes in another order, is left alone.
                    command.CommandText = "UPDATE BackupAgent SET HostOsType = '65,67,70,80' WHERE HostOsType = '65,67,70'";
                    command.ExecuteNonQueryAndLog(System.Reflection.MethodInfo.GetCurrentMethod());


                    Tracer.Trace("Updating Ports in Host table", System.Reflection.MethodInfo.GetCurrentMethod());
                    // Only Host rows whose HostPorts equals 35108 exactly are changed.
                    command.CommandText = $"UPDATE Host SET HostPorts = {Ports.BackupAgent.V9DefaultPort} WHERE HostPorts = 35108";
                    command.ExecuteNonQueryAndLog(System.Reflection.MethodInfo.GetCurrentMethod());

                    Tracer.Trace("Copying data of table VirtualMachine", System.Reflection.MethodInfo.GetCurrentMethod());
                    // VirtualMachine is copied with an explicit list, so VmBackupSettingFk and any
                    // other v8 column not named here are not carried into v9.
                    command.CommandText = @"
                        INSERT INTO VirtualMachine
                        (VirtualMachineId, VirtualMachineSystemId, HostFk, LicenseKeyFk, LicenseLastUpdateDate, VirtualMachineName, VirtualMachineType, LastKnowNodeCache,
                            EncryptionKeyOverride, PrimaryBackupLocationPoolFk, ReplicationBackupLocationPoolFk)
                        SELECT VirtualMachineId, VirtualMachineSystemId, HostFk, LicenseKeyFk, LicenseLastUpdateDate, VirtualMachineName, VirtualMachineType, LastKnowNodeCache,
                            EncryptionKeyOverride, PrimaryBackupLocationPoolFk, ReplicationBackupLocationPoolFk 
                        FROM source.VirtualMachine";
                    command.ExecuteNonQueryAndLog(System.Reflection.MethodInfo.GetCurrentMethod());

                    Tracer.Trace("Copying data of table ScheduleSubscriber", System.Reflection.MethodInfo.GetCurrentMethod());
                    // Only the two key columns are carried over; any other ScheduleSubscriber
                    // columns in v9 take their defaults.
                    command.CommandText = @"
                        INSERT INTO ScheduleSubscriber
                        (BackupScheduleFk, VmFk)
                        SELECT BackupScheduleFk, VmFk
                        FROM source.ScheduleSubscriber";
                    command.ExecuteNonQueryAndLog(System.Reflection.MethodInfo.GetCurrentMethod());
                    
                    Tracer.Trace("Copying data of table BackupLocation", System.Reflection.MethodInfo.GetCurrentMethod());
                    // Carries the ControlPortV9, DataPortV9, ReplicationDataPort and SharedAsPath
                    // values fixed in phase one. IsImmutable has no v8 source and is set to false
                    // (0) on every copied row.
                    command.CommandText = @"
                        INSERT INTO BackupLocation 
                        (BackupLocationId, BackupLocationPoolFk, Priority, Description, LocationType, VolumeSerialNumber, VolumeName, DeviceId, Name, Filesystem, Directory, 
                            Size, LastUsedDeviceId, UncPath, DefaultRepositoryDisplayName, DefaultMultipleRepositoryDisplayNames, ServerAddress, ControlPortV9, DataPortV9,
                            ReplicationDataPort, SeedingThreshold, ServerType, CredentialFk, SharedAsPath, ConnectedToHostFk, IsImmutable) 
                        SELECT BackupLocationId, BackupLocationPoolFk, Priority, Description, LocationType, VolumeSerialNumber, VolumeName, DeviceId, Name, Filesystem, 
                            Directory, Size, LastUsedDeviceId, UncPath, DefaultRepositoryDisplayName, DefaultMultipleRepositoryDisplayNames, ServerAddress, ControlPortV9, 
                            DataPortV9, ReplicationDataPort, SeedingThreshold, ServerType, CredentialFk, SharedAsPath, ConnectedToHostFk, false 
                        FROM source.BackupLocation";
                    command.ExecuteNonQueryAndLog(System.Reflection.MethodInfo.GetCurrentMethod());

                    Tracer.Trace("Setting Azure Backup Location Container name to 'vmb-v9'", System.Reflection.MethodInfo.GetCurrentMethod());
                    // Every v9 BackupLocation with LocationType 'Cloud' gets VolumeName 'vmb-v9',
                    // replacing the name copied from v8.
                    command.CommandText = @"UPDATE BackupLocation SET VolumeName = 'vmb-v9' WHERE LocationType = 'Cloud'";
                    command.ExecuteNonQueryAndLog(System.Reflection.MethodInfo.GetCurrentMethod());

                    Tracer.Trace("Copying data of table License", System.Reflection.MethodInfo.GetCurrentMethod());
                    // Column names match on both sides, except that the v8 KeyVersion column fills
                    // the v9 Version column.
                    command.CommandText = @"INSERT INTO License 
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
                    command.ExecuteNonQueryAndLog(System.Reflection.MethodInfo.GetCurrentMethod());

                    Tracer.Trace("Updating Version 8 column of table License", System.Reflection.MethodInfo.GetCurrentMethod());
                    command.CommandText = @"UPDATE License SET Version = '8.0.0.0' WHERE Version = '8'";
                    command.ExecuteNonQueryAndLog(System.Reflection.MethodInfo.GetCurrentMethod());

                    Tracer.Trace("Updating single digit Version column of table License and adding .0.0.0 to the end", System.Reflection.MethodInfo.GetCurrentMethod());
                    command.CommandText = @"UPDATE License SET Version = Version || '.0.0.0' WHERE LENGTH(Version) = 1";
                    command.ExecuteNonQueryAndLog(System.Reflection.MethodInfo.GetCurrentMethod());

                    Tracer.Trace("Updating empty version column of table License to current assembly version", System.Reflection.MethodInfo.GetCurrentMethod());
                    // Empty versions take the entry assembly's version in
                    // Major.Minor.Build.Revision form. NULL versions are untouched, because NULL =
                    // '' is never true.
                    command.CommandText = $"UPDATE License SET Version = '{System.Reflection.Assembly.GetEntryAssembly().GetName().Version}' WHERE Version = ''";
                    command.ExecuteNonQueryAndLog(System.Reflection.MethodInfo.GetCurrentMethod());

                    Tracer.Trace("Updating dates to UTC", System.Reflection.MethodInfo.GetCurrentMethod());
                    // Lists, per table, the date columns that are rewritten in place after the
                    // copy; every column gets the same expression.
                    var datesToModifyByTable = new Dictionary<string, string[]>
                    {
                        { "License", new[] { "ValidTill", "ExpiryDate", "DeactivationDate", "SmaExpiryDate", "RefreshKeyExpiryDate", "SubscriptionStartDate", "ResetLicenseUsageAllowedAfter"}},
                        { "VirtualMachineBackupSettings", new[] { "LastAttemptedTemplateAssignmentDate"} }
                    };
                    foreach (var tableColumns in datesToModifyByTable)
                    {
                        foreach (var column in tableColumns.Value)
                        {
                            // SUBSTR with start 0 and length 11 yields the first 10 characters.
                            // SUBSTR from position 11 yields the rest, in which every '-' becomes
                            // ':', and '.000Z' is appended. So '2021-03-04 10-20-30' becomes
                            // '2021-03-04 10:20:30.000Z'. NULLs and values equal to 0 are skipped.
                            // Running the statement a second time would append another '.000Z'.
                            command.CommandText =
                                $"UPDATE {tableColumns.Key} SET {column} = SUBSTR({column}, 0, 11) || REPLACE(SUBSTR({column}, 11, (LENGTH({column}) - 1)), '-', ':') || '.000Z' WHERE {column} IS NOT NULL AND {column} != 0";
                            command.ExecuteNonQueryAndLog(System.Reflection.MethodInfo.GetCurrentMethod());
                        }
                    }

                    Tracer.Trace("Copying data of table VirtualMachineOffsiteLocationPool", System.Reflection.MethodInfo.GetCurrentMethod());
                    // The v9 table needs its own id, built by joining the two foreign keys with
                    // '|'; machine 'vm1' in pool 'p2' gets the id 'vm1|p2'.
                    command.CommandText = @"INSERT INTO VirtualMachineOffsiteLocationPool
                        (VirtualMachineOffsiteLocationPoolId, VirtualMachineFk, BackupLocationPoolFk)
                        SELECT (VirtualMachineFk || '|' || BackupLocationPoolFk), VirtualMachineFk, BackupLocationPoolFk
                        FROM source.VirtualMachineOffsiteLocationPool";
                    command.ExecuteNonQueryAndLog(System.Reflection.MethodInfo.GetCurrentMethod());

                    Tracer.Trace("Updating BackupVersionFormat from V8 to V9 in VirtualMachineBackupSettings table", System.Reflection.MethodInfo.GetCurrentMethod());
                    // Rows with BackupVersionFormat 1 become 2; other values stay as copied.
                    command.CommandText = "UPDATE VirtualMachineBackupSettings SET BackupVersionFormat = 2 WHERE BackupVersionFormat = 1";
                    command.ExecuteNonQueryAndLog(System.Reflection.MethodInfo.GetCurrentMethod());

                    Tracer.Trace("Updating Global table, setting AddedDefaultMaintenancePolicies to 0", System.Reflection.MethodInfo.GetCurrentMethod());
                    // Only updates an existing AddedDefaultMaintenancePolicies row. If the copied
                    // Global table has no such key, nothing is inserted, unlike
                    // InsertOrUpdateFlag.
                    command.CommandText = "UPDATE Global SET Value = 0 WHERE Key = 'AddedDefaultMaintenancePolicies'";
                    command.ExecuteNonQueryAndLog(System.Reflection.MethodInfo.GetCurrentMethod());
                }
            }
        }

        private static string GetDestinationColumns(this IDbCommand dbCommand, string table)
        {
            List<string> columns = new List<string>();
            dbCommand.CommandText = $"PRAGMA table_info({table})";
            // The reader is disposed before the method returns, so the same command can run the
            // caller's next statement.
            using (var reader = dbCommand.ExecuteReader())
            {
                while (reader.Read())
                {
                    var columnValue = reader.GetValue(1);
                    if (!(columnValue is DBNull))
                    {
                        columns.Add((string)columnValue);
                    }
                }
            }

            return String.Join(",", columns);
        }

        /// <summary>
        /// Copies the VM summary data with a plain System.Data.SQLite connection: attach the v8
        /// file, copy the listed tables generically, copy VirtualMachineSummary with explicit
        /// columns, then apply the same date rewrite as the config move.
        /// </summary>
        public static void MoveVirtualMachineSummaryDatabaseDataV8toV9(string v8DatabasePath, string v9DatabasePath)
        {
            SQLiteConnectionStringBuilder v9VMSummaryConnectionStringDetails = new SQLiteConnectionStringBuilder();
            v9VMSummaryConnectionStringDetails.DataSource = v9DatabasePath;
            List<string> tablesToMoveV8toV9 = new List<string>
            {
                "ActiveInstantBoot",
                "InfrastructureSummary",
                "SchedulePromise",
                "UnconfiguredVirtualMachine",
            };

            //VirtualMachineSummary is moved directly to the new database, without context creation.
            using (SQLiteConnection vmSummaryConnection = new SQLiteConnection(v9VMSummaryConnectionStringDetails.ConnectionString))
            {
                using (SQLiteCommand vmSummaryCommand = new SQLiteCommand(vmSummaryConnection))
                {
                    // The command was bound to the connection while it was still closed; the
                    // connection has to be open before the ATTACH runs.
                    vmSummaryConnection.Open();

                    Tracer.Trace("Attaching v8 Config Database as source", System.Reflection.MethodInfo.GetCurrentMethod());
                    vmSummaryCommand.CommandText = "ATTACH @sourcePath as source";
                    vmSummaryCommand.AddParameter("@sourcePath", v8DatabasePath);
                    Tracer.Trace("SQL: " + vmSummaryCommand.CommandText, System.Reflection.MethodInfo.GetCurrentMethod());
                    vmSummaryCommand.ExecuteNonQuery();
                    vmSummaryCommand.Parameters.Clear();

                    foreach (var oldTableName in tablesToMoveV8toV9)
                    {
                        Tracer.Trace("Copying data of table " + oldTableName, System.Reflection.MethodInfo.GetCurrentMethod());

                        // Called before the INSERT text is set, because it overwrites CommandText;
                        // the column list comes from the v9 table.
                        string columns = GetDestinationColumns(vmSummaryCommand, oldTableName);

                        vmSummaryCommand.CommandText = @"INSERT INTO " + oldTableName + " (" + columns + ") SELECT " + columns + " FROM source." + oldTableName;
                        vmSummaryCommand.ExecuteNonQueryAndLog(System.Reflection.MethodInfo.GetCurrentMethod());
                    }

                    Tracer.Trace("Copying data of table VirtualMachineSummary", System.Reflection.MethodInfo.GetCurrentMethod());
                    // Only these columns are taken from v8; any other v9 columns of
                    // VirtualMachineSummary take their defaults.
                    vmSummaryCommand.CommandText = @"INSERT INTO VirtualMachineSummary 
                    (ClusterId, HostId, HostType, HostName, HostLabel, HostAddress, VirtualMachineId, VirtualMachineSystemId, VirtualMachineType, VirtualMachineName,
                        FirstOffsiteBackupLocationPoolId, SecondOffsiteBackupLocationPoolId, Configured, MarkedForDeletion, HostRemoved)
                    SELECT ClusterId, HostId, HostType, HostName, HostLabel, HostAddress, VirtualMachineId, VirtualMachineSystemId, VirtualMachineType, VirtualMachineName,
                        FirstOffsiteBackupLocationPoolId, SecondOffsiteBackupLocationPoolId, Configured, MarkedForDeletion, HostRemoved
                    FROM source.VirtualMachineSummary";
                    vmSummaryCommand.ExecuteNonQueryAndLog(System.Reflection.MethodInfo.GetCurrentMethod());

                    Tracer.Trace("Updating dates to UTC", System.Reflection.MethodInfo.GetCurrentMethod());
                    // These summary columns get the same rewrite as in the config move, e.g.
                    // '2021-03-04 10-20-30' becomes '2021-03-04 10:20:30.000Z'.
                    var datesToModifyByTable = new Dictionary<string, string[]>
                    {
                        { "InfrastructureSummary", new[] { "LastUpdated" } },
                        { "SchedulePromise", new[] { "NextBackupPromise", "NextOffsiteCopyPromise" } },
                    };
                    foreach (var tableColumns in datesToModifyByTable)
                    {
                        foreach (var column in tableColumns.Value)
                        {
                            vmSummaryCommand.CommandText =
                                $"UPDATE {tableColumns.Key} SET {column} = SUBSTR({column}, 0, 11) || REPLACE(SUBSTR({column}, 11, (LENGTH({column}) - 1)), '-', ':') || '.000Z' WHERE {column} IS NOT NULL AND {column} != 0";
                            vmSummaryCommand.ExecuteNonQueryAndLog(System.Reflection.MethodInfo.GetCurrentMethod());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears the last replication job, times, error and booted VM, and sets
        /// LastReplicationResult and BootState to 0. The UPDATE has no WHERE clause, so this
        /// applies to every ReplicationSummary row.
        /// </summary>
        public static void ResetReplicationSummaryDatabase(string v9DatabasePath)
        {
            SQLiteConnectionStringBuilder v9ConfigSummaryConnectionStringDetails = new SQLiteConnectionStringBuilder();
            v9ConfigSummaryConnectionStringDetails.DataSource = v9DatabasePath;
            using (SQLiteConnection v9ConfigSummaryConnection = new SQLiteConnection(v9ConfigSummaryConnectionStringDetails.ConnectionString))
            {
                using (SQLiteCommand v9ConfigSummaryCommand = new SQLiteCommand(v9ConfigSummaryConnection))
                {
                    v9ConfigSummaryConnection.Open();
                    Tracer.Trace("Resetting data in ReplicationSummary table", typeof(DatabaseHelper));
                    v9ConfigSummaryCommand.CommandText =
                        @"Update ReplicationSummary SET LastReplicationJobId = NULL, LastSuccessfulReplicationTime = NULL, LastReplicationTime = NULL, LastReplicationResult = 0, BootState = 0, BootedVmId = NULL, LastOperationError = NULL";
                    v9ConfigSummaryCommand.ExecuteNonQueryAndLog(System.Reflection.MethodInfo.GetCurrentMethod());
                }
            }
        }

        /// <summary>
        /// Sets the Global key InstallationMigratedToV9 to '1' in the main v9 config database,
        /// inserting the row if the key is absent.
        /// </summary>
        public static void InsertOrUpdateMigratedFlag(string v9ConfigDatabasePath)
        {
            ConfigProvider v9ConfigDatabase = GetConfigDatabase(v9ConfigDatabasePath);

            var key = "InstallationMigratedToV9";

            using (var context = v9ConfigDatabase.GetDbContext(false))
            {
                using (var command = context.CreateCommand())
                {
                    InsertOrUpdateFlag(command, key);
                }
            }
        }

        /// <summary>
        /// Returns the v9 backup locations whose LocationType is Cloud. Cast throws
        /// InvalidCastException if such a location is not a CloudBackupLocation, and ToList runs
        /// the query before the unit of work is disposed.
        /// </summary>
        public static List<CloudBackupLocation> GetAzureBackupLocations(string v9ConfigDatabasePath)
        {
            ConfigProvider v9ConfigDatabase = GetConfigDatabase(v9ConfigDatabasePath);
            using (var context = v9ConfigDatabase.GetDbContext(false))
            {
                using (var uow = v9ConfigDatabase.GetConfigUow(false))
                {
                    return uow.BackupLocations.Get().
                        Where(c => c.LocationType == LocationType.Cloud)
                        .Cast<CloudBackupLocation>().ToList();
                }
            }
        }

        /// <summary>
        /// Sets ConfigureProfileFromScratch to '1' in the offsite-server config database, opened
        /// through GetAosConfigDatabase, with the same update-then-insert logic.
        /// </summary>
        public static void InsertOrUpdateConfigureFromScratchFlag(string v9ConfigDatabasePath)
        {
            AosConfigProvider v9ConfigDatabase = GetAosConfigDatabase(v9ConfigDatabasePath);

            var key = "ConfigureProfileFromScratch";

            using (var context = v9ConfigDatabase.GetDbContext(false))
            {
                using (var command = context.CreateCommand())
                {
                    InsertOrUpdateFlag(command, key);
                }
            }
        }

        private static void InsertOrUpdateFlag(IDbCommand command, string key)
        {
            command.CommandText = "UPDATE Global SET Value = '1' WHERE Key = @key";
            command.AddParameter("@key", key);
            Tracer.Trace($"SQL: {command.CommandText}", System.Reflection.MethodInfo.GetCurrentMethod());
            var affectedRows = command.ExecuteNonQuery();
            Tracer.Trace($"Affected {affectedRows} rows", System.Reflection.MethodInfo.GetCurrentMethod());

            if (affectedRows <= 0)
            {
                Tracer.Trace($"Key {key} not found, inserting...", System.Reflection.MethodInfo.GetCurrentMethod());
                command.CommandText = "INSERT INTO Global (Key, Value) VALUES (@key, '1')";
                Tracer.Trace($"SQL: {command.CommandText}", System.Reflection.MethodInfo.GetCurrentMethod());
                affectedRows = command.ExecuteNonQuery();
                Tracer.Trace($"Inserted {affectedRows} rows", System.Reflection.MethodInfo.GetCurrentMethod());
            }
        }

        public static void RenewV8LicensesToV9(
            ProductBrandManager productBrandManager,
            string v9ConfigDatabasePath
        )
        {
            try
            {
                var v9ConfigDb = GetConfigDatabase(v9ConfigDatabasePath);

                List<LicenseDetails> licenses;
                using (var ctx = v9ConfigDb.GetDbContext(false))
                {
                    using (var uow = v9ConfigDb.GetConfigUow(false))
                    {
                        uow.Licenses.CleanUpLicense();
                        licenses = uow.Licenses.GetPerpetualLicensesByVersion("8.0.0.0", false);
                    }
                }

                // Each license is sent with its LicenseId as UniqueID and its SignedLicenseKey as
                // the key; the response is matched back to the database by UniqueID.
                UpgradeLicenseRequest request = new UpgradeLicenseRequest();
                request.LicenseKey = new List<LicenseKeyInfo>();
                licenses.ForEach(
                    license =>
                        request.LicenseKey.Add(new LicenseKeyInfo()
                        {
                            UniqueID = license.LicenseId,
                            LicenseKey = license.SignedLicenseKey
                        })
                );

                // With no v8 licenses, the method returns without making a renewal call.
                if (!request.LicenseKey.Any())
                {
                    Tracer.Trace("No Licenses to upgrade, continuing...", System.Reflection.MethodInfo.GetCurrentMethod());
                    return;
                }

                // A missing key list in the response is treated as empty, so every requested
                // license then counts as not processed.
                UpgradeLicenseResponse response = LicenseHelper.CallToRenewV8Licenses(request);
                if (response.LicenseKey == null)
                {
                    response.LicenseKey = new List<LicenseKeyInfo>();
                }

                // Example: request ids A, B and C with response ids A and C leave B in
                // licensesNotProcessed.
                var updatedIds = response.LicenseKey.Select(s => s.UniqueID).ToHashSet();
                List<LicenseKeyInfo> licensesNotProcessed = response?.LicenseKey != null ? request.LicenseKey.Where(w => !updatedIds.Contains(w.UniqueID))
                    .ToList() : null;
                if (licensesNotProcessed != null && licensesNotProcessed.Any())
                {
                    Tracer.Trace("Non-renewed licenses found", System.Reflection.MethodInfo.GetCurrentMethod());
                    // Each unprocessed license gets its own context and unit of work. Its id is
                    // cleared from hosts, and the VMs using it get an empty license key id; the
                    // License row itself is not deleted here.
                    licensesNotProcessed.ForEach(licenseToDelete =>
                    {
                        using (var ctx = v9ConfigDb.GetDbContext(false))
                        {
                            using (var uow = v9ConfigDb.GetConfigUow(false))
                            {
                                Tracer.Trace($"Removing license ID {licenseToDelete.UniqueID} from Hosts", System.Reflection.MethodInfo.GetCurrentMethod());
                                uow.Hosts.ClearLicense(licenseToDelete.UniqueID);

                                Tracer.Trace($"Removing license ID {licenseToDelete.UniqueID} from VMs", System.Reflection.MethodInfo.GetCurrentMethod());
                                uow.VirtualMachines.UpdateLicenseKeyIdByLicenseKey(licenseToDelete.UniqueID,
                                    string.Empty);
                            }
                        }
                    });
                }
                // Runs whether or not some licenses were dropped above; an empty key list skips
                // it.
                if (response?.LicenseKey != null && response.LicenseKey.Any())
                {
                    Tracer.Trace("Upgrading license keys", System.Reflection.MethodInfo.GetCurrentMethod());
                    using (var ctx = v9ConfigDb.GetDbContext(false))
                    {
                        using (var uow = v9ConfigDb.GetConfigUow(false))
                        {
                            // One context and unit of work serve all returned keys. The inner try
                            // means a failure on one key is traced and skipped without stopping
                            // the rest.
                            response.LicenseKey.ForEach(licenseToUpgrade =>
                            {
                                try
                                {
                                    // A returned id that is not in the database list gives null
                                    // and is skipped. SingleOrDefault throws if the list holds the
                                    // id twice, and the inner catch handles that.
                                    var oldLicense =
                                        licenses.SingleOrDefault(c => c.LicenseId == licenseToUpgrade.UniqueID);
                                    if (oldLicense != null)
                                    {
                                        // The new key is verified with the old license's
                                        // Deactivated flag and DeactivationDate carried over.
                                        var newLicense = LicenseHelper.VerifyLicenseKey(
                                            productBrandManager,
                                            licenseToUpgrade.LicenseKey,
                                            oldLicense.Deactivated,
                                            oldLicense.DeactivationDate,
                                            out CannotUseLicenseKeyReason reason
                                        );

                                        Tracer.Trace($"Updating old license ID {licenseToUpgrade.UniqueID} with new {newLicense.LicenseId}", System.Reflection.MethodInfo.GetCurrentMethod());
                                        Tracer.Trace($"Deleting old license ID {licenseToUpgrade.UniqueID} from Licenses", System.Reflection.MethodInfo.GetCurrentMethod());
                                        // The old row is deleted before the new one is created;
                                        // then VM and host foreign keys are moved from the old id
                                        // to the new one, and their results are only traced.
                                        uow.Licenses.Delete(licenseToUpgrade.UniqueID, false);
                                        Tracer.Trace($"Creating new license {newLicense.LicenseId} in Licenses", System.Reflection.MethodInfo.GetCurrentMethod());
                                        uow.Licenses.Create(newLicense, false);

                                        Tracer.Trace($"Updating license FK in Virtual Machines", System.Reflection.MethodInfo.GetCurrentMethod());
                                        var recordUpdated =
                                            uow.VirtualMachines.UpdateLicenseKeyIdByLicenseKey(
                                                licenseToUpgrade.UniqueID,
                                                newLicense.LicenseId);
                                        Tracer.Trace($"Updating license FK in Virtual Machines result: {recordUpdated}", System.Reflection.MethodInfo.GetCurrentMethod());

                                        Tracer.Trace($"Updating license FK in Hosts", System.Reflection.MethodInfo.GetCurrentMethod());
                                        recordUpdated =
                                            uow.Hosts.UpdateLicenseKeyIdByLicenseKey(licenseToUpgrade.UniqueID,
                                                newLicense.LicenseId);
                                        Tracer.Trace($"Updating license FK in Hosts result: {recordUpdated}", System.Reflection.MethodInfo.GetCurrentMethod());
                                    }
                                }
                                catch (Exception e)
                                {
                                    Tracer.Trace($"Renewal of v8 licenses {licenseToUpgrade?.UniqueID} failed", e, System.Reflection.MethodInfo.GetCurrentMethod());
                                }
                            });
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure here, including a null response object, ends the renewal with a
                // trace instead of propagating to the caller.
                Tracer.Trace("Renewal of v8 licenses failed, continuing migration process", e, System.Reflection.MethodInfo.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Builds a main-config provider for the path, with a new SqliteProvider and
        /// DataDefinitionBuilder on each call. Nothing is cached, so each caller gets its own
        /// instance.
        /// </summary>
        public static ConfigProvider GetConfigDatabase(string databasePath)
        {
            ConnectionStringDetails connectionStringDetails = new ConnectionStringDetails { DataSource = databasePath };
            SqliteProvider sqliteProvider = new SqliteProvider(Lannoto.Common.Tracing.Sources.DefaultSources.Main);
            DataDefinitionBuilder dataDefinitionBuilder = new DataDefinitionBuilder(sqliteProvider, connectionStringDetails);
            return new ConfigProvider(sqliteProvider, dataDefinitionBuilder, connectionStringDetails);
        }

        /// <summary>
        /// Builds the offsite-server config provider the same way, using its own definition
        /// builder.
        /// </summary>
        public static AosConfigProvider GetAosConfigDatabase(string databasePath)
        {
            ConnectionStringDetails connectionStringDetails = new ConnectionStringDetails { DataSource = databasePath };
            SqliteProvider sqliteProvider = new SqliteProvider(Lannoto.Common.Tracing.Sources.DefaultSources.Main);
            AosDataDefinitionBuilder dataDefinitionBuilder = new AosDataDefinitionBuilder(sqliteProvider, connectionStringDetails);
            return new AosConfigProvider(sqliteProvider, dataDefinitionBuilder, connectionStringDetails);
        }

        /// <summary>
        /// Builds a VM summary provider over the path with a new SqliteProvider.
        /// </summary>
        public static VirtualMachineSummaryProviderBase GetVMSummaryDatabase(string databasePath)
        {
            ConnectionStringDetails connectionStringDetails = new ConnectionStringDetails { DataSource = databasePath };
            return new VirtualMachineSummaryProviderBase(new SqliteProvider(Lannoto.Common.Tracing.Sources.DefaultSources.Main), connectionStringDetails);
        }

        /// <summary>
        /// Reports whether sqlite_master lists a table with exactly this name. The = comparison
        /// uses SQLite's default binary collation, so the case must match, and type='table' leaves
        /// out views and indexes.
        /// </summary>
        public static bool CheckIfTableExists(string databaseFilePath, string tableName)
        {
            SQLiteConnectionStringBuilder connectionStringBuilder = new SQLiteConnectionStringBuilder();
            connectionStringBuilder.DataSource = databaseFilePath;
            using (SQLiteConnection connection = new SQLiteConnection(connectionStringBuilder.ConnectionString))
            {
                using (SQLiteCommand command = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type='table' AND name=@tableName", connection))
                {
                    command.Parameters.AddWithValue("@tableName", tableName);
                    connection.Open();
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        return reader.HasRows;
                    }
                }
            }
        }
    }
}
