/*
 * Creates and migrates the configuration database through contexts taken from an IDatabase.
 * CreateConfigData opens a context and stamps a user version on a database that reports version 0.
 * It then creates each of its tables with CreateTableIfNotExists, adds two indexes, writes a
 * SchemaVersion row into Global only when it stamped the version, and commits once.
 * UpdateConfigData opens its own context and hands it to UpdateTables, which compares each table's
 * existing column names with the schema, adds whatever is absent and runs IdentifySubagentNode to
 * fill empty backup agent nodes, committing only if something changed. Several create lists leave
 * out columns that only UpdateTables adds, such as Host's FleecingStorage and BackupLocationPool's
 * BackupPriority, so a new database reaches the full schema only after CreateConfigData is
 * followed by UpdateConfigData.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Globalization;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Interfaces.Config.Helpers;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Mappers.Config;
using Lannoto.Contracts.Data.BackupAgents;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Providers.Config.Helpers
{
    /// <summary>
    /// Keeps only the database handle and connection details given to its constructor.
    /// CreateConfigData and UpdateConfigData each open and dispose their own context from them, so
    /// nothing carries over between calls and the two can run one after the other on the same
    /// instance.
    /// </summary>
    public class DataDefinitionBuilder : IDataDefinitionBuilder
    {
        /// <summary>
        /// Source of contexts: the public entry points ask it for a fresh context on each call
        /// rather than holding one open; UpdateTables is the exception and works on the context it
        /// is given.
        /// </summary>
        private readonly IDatabase database;
        /// <summary>
        /// Passed unchanged to GetContext on every call, so all operations of one instance target
        /// the same database.
        /// </summary>
        private readonly ConnectionStringDetails connectionStringDetails;

        /// <summary>
        /// Both arguments are required. A null for either throws ArgumentNullException naming that
        /// parameter before any field is assigned, so a constructed instance never holds a null
        /// dependency.
        /// </summary>
        public DataDefinitionBuilder(IDatabase database, ConnectionStringDetails connectionStringDetails)
        {
            if (database == null)
                throw new ArgumentNullException("database");
            if (connectionStringDetails == null)
                throw new ArgumentNullException("connectionStringDetails");
            this.database = database;
            this.connectionStringDetails = connectionStringDetails;
        }

        /// <summary>
        /// Builds the table set in one context and commits once at the end. Every table goes
        /// through CreateTableIfNotExists, so on a database that already has some or all tables
        /// only the missing ones are added; columns of an existing table are never altered here,
        /// which is left to UpdateTables.
        /// </summary>
        public void CreateConfigData()
        {
            // The second GetContext argument is false here and in UpdateConfigData alike. The
            // using block disposes the context when the method leaves, including when a create
            // call throws before Commit is reached.
            using (var dbContext = this.database.GetContext(connectionStringDetails, false))
            {
                // Remembers whether this run stamped the version, because the SchemaVersion row at
                // the end must be written only in that case, and the check can't be repeated once
                // SetUserVersion has changed the value.
                bool updateUserVersion = false;

                // set schema version before creating all tables
                if(dbContext.GetUserVersion() == 0)
                {
                    // Trace: a brand-new file reports 0, so it is set to 12 and the flag is
                    // raised. A database already at any nonzero version, say 12, keeps its value;
                    // its missing tables are still created, but no SchemaVersion row is inserted.
                    dbContext.SetUserVersion(12);
                    updateUserVersion = true;
                }

                #region Host Table

                // Only the fields listed here become columns when the table is new. Host columns
                // absent from this list, such as FleecingStorage, reach both new and old databases
                // only when UpdateTables adds them.
                dbContext.CreateTableIfNotExists(Schema.Host.TableName,
                    new List<FieldProperty>
                    {
                        Schema.Host.HostId,
                        Schema.Host.HostName,
                        Schema.Host.HostType,
                        Schema.Host.HostLabel,
                        Schema.Host.HostAddress,
                        Schema.Host.HostSsoAddress,
                        Schema.Host.HostPorts,
                        Schema.Host.AutoBackupAllVms,
                        Schema.Host.EncryptionKeyOverride,
                        Schema.Host.AuthenticationToken,
                        Schema.Host.CredentialFk,
                        Schema.Host.PrimaryBackupLocationPoolFk,
                        Schema.Host.SecondaryBackupLocationPoolFk,
                        Schema.Host.ClusterFk,
                        Schema.Host.LicenseKeyFk,
                        Schema.Host.HardwareId,
                        Schema.Host.ExternalIdentifier,
                        Schema.Host.UseManagementServerConnection,
                        Schema.Host.Version,
                        Schema.Host.AccessibilityStatus,
                        Schema.Host.Removed,
                        Schema.Host.MaxConcurrency,
                        Schema.Host.MaxOffsiteConcurrency,
                        Schema.Host.ManagedByBackupAgentFk,
                        Schema.Host.HostOperatingSystem,
                        Schema.Host.RestoreOnly,
                        Schema.Host.IsAzureStackHci,
                    });
                #endregion

                #region Cluster Table

                // Cluster has no migration step in UpdateTables, so its columns on any database
                // are exactly those in this list at the time the table was first created.
                dbContext.CreateTableIfNotExists(Schema.Cluster.TableName,
                    new List<FieldProperty>
                    {
                        Schema.Cluster.ClusterId,
                        Schema.Cluster.ClusterName,
                        Schema.Cluster.ClusterAddress,
                        Schema.Cluster.ClusterType,
                        Schema.Cluster.CredentialFk,
                        Schema.Cluster.ClusterSsoAddress,
                        Schema.Cluster.ClusterSsoCertificatePath,
                        Schema.Cluster.ClusterSsoCertificatePrivateKeyPassword,
                        Schema.Cluster.ClusterSsoUseDefaultCertificate,
                        Schema.Cluster.ClusterPorts
                    });
                #endregion

                #region VirtualMachine Table

                // Uses the schema's whole Fields collection instead of a hand-written list.
                // UpdateTableSchema reads that same collection by reflection for this table, so
                // new and upgraded databases end up with the same columns.
                dbContext.CreateTableIfNotExists(Schema.VirtualMachine.TableName, Schema.VirtualMachine.Fields);

                #endregion

                #region VirtualMachineBackupSetting Table

                // Same Fields-based pattern as VirtualMachine; UpdateTables checks several of its
                // columns by name first and then calls UpdateTableSchema for whatever is still
                // missing.
                dbContext.CreateTableIfNotExists(Schema.VirtualMachineBackupSetting.TableName, Schema.VirtualMachineBackupSetting.Fields);
                #endregion

                #region BackupSchedule Table

                // IsDefault is listed here, so a fresh table already has it; UpdateTables adds it
                // with its INTEGER DEFAULT 0 form only on older tables that lack the column.
                dbContext.CreateTableIfNotExists(Schema.BackupSchedule.TableName,
                    new List<FieldProperty>
                    {
                        Schema.BackupSchedule.BackupScheduleId,
                        Schema.BackupSchedule.ScheduleType,
                        Schema.BackupSchedule.Days,
                        Schema.BackupSchedule.SecondaryDays,
                        Schema.BackupSchedule.StartHour,
                        Schema.BackupSchedule.StartMinute,
                        Schema.BackupSchedule.Enabled,
                        Schema.BackupSchedule.DayOfMonth,
                        Schema.BackupSchedule.SecondaryMonthly,
                        Schema.BackupSchedule.PrimaryJobOperationType,
                        Schema.BackupSchedule.PrimaryJobSubOperationType,
                        Schema.BackupSchedule.SecondaryJobOperationType,
                        Schema.BackupSchedule.SecondaryJobSubOperationType,
                        Schema.BackupSchedule.ScheduleHostType,
                        Schema.BackupSchedule.Cmc,
                        Schema.BackupSchedule.IsDefault,
                    });

                #endregion

                #region ScheduleSubscriber Table

                dbContext.CreateTableIfNotExists(Schema.ScheduleSubscriber.TableName,
                    new List<FieldProperty>
                    {
                        Schema.ScheduleSubscriber.BackupScheduleFk,
                        Schema.ScheduleSubscriber.VmFk
                    });
                #endregion

                #region BackupLocationPool Table

                // BackupPriority isn't in this list; UpdateTables adds it afterwards, so a pool
                // table created here lacks that column until an update run.
                dbContext.CreateTableIfNotExists(Schema.BackupLocationPool.TableName,
                    new List<FieldProperty>
                    {
                        Schema.BackupLocationPool.BackupLocationPoolId,
                        Schema.BackupLocationPool.Label,
                        Schema.BackupLocationPool.PriorityType,
                        Schema.BackupLocationPool.IsPrimary,
                        Schema.BackupLocationPool.IsDefault,
                        Schema.BackupLocationPool.IsCMCManaged,
                        Schema.BackupLocationPool.OffsiteServerId,
                    });
                #endregion

                #region BackupLocation Table

                // The port, immutability and retention policy fields are listed here and also
                // checked in UpdateTables; on a fresh table that check finds them present and adds
                // nothing.
                dbContext.CreateTableIfNotExists(Schema.BackupLocation.TableName,
                    new List<FieldProperty>
                    {
                        Schema.BackupLocation.BackupLocationId,
                        Schema.BackupLocation.BackupLocationPoolFk,
                        Schema.BackupLocation.Priority,
                        Schema.BackupLocation.Description,
                        Schema.BackupLocation.LocationType,
                        Schema.BackupLocation.VolumeSerialNumber,
                        Schema.BackupLocation.VolumeName,
                        Schema.BackupLocation.DeviceId,
                        Schema.BackupLocation.Name,
                        Schema.BackupLocation.FileSystem,
                        Schema.BackupLocation.Directory,
                        Schema.BackupLocation.Size,
                        Schema.BackupLocation.LastUsedDeviceId,
                        Schema.BackupLocation.UncPath,
                        Schema.BackupLocation.DefaultRepositoryDisplayName,
                        Schema.BackupLocation.DefaultMultipleRepositoryDisplayNames,
                        Schema.BackupLocation.ServerAddress,
                        Schema.BackupLocation.ControlPortV9,
                        Schema.BackupLocation.DataPortV9,
                        Schema.BackupLocation.ReplicationDataPort,
                        Schema.BackupLocation.SeedingThreshold,
                        Schema.BackupLocation.ServerType,
                        Schema.BackupLocation.CredentialFk,
                        Schema.BackupLocation.SharedAsPath,
                        Schema.BackupLocation.ConnectedToHostFk,
                        Schema.BackupLocation.IsImmutable,
                        Schema.BackupLocation.RetentionPolicyId,
                    });
                #endregion

                #region Credential Table

                dbContext.CreateTableIfNotExists(Schema.Credential.TableName,
                    new List<FieldProperty>
                    {
                        Schema.Credential.CredentialId,
                        Schema.Credential.Type,
                        Schema.Credential.Username,
                        Schema.Credential.Password,
                        Schema.Credential.Domain
                    });
                #endregion

                #region ProtectedData Table

                // ProtectedData and ProtectedDataExport are built with the same two-field shape,
                // an ID field and a Value field.
                dbContext.CreateTableIfNotExists(Schema.ProtectedData.TableName,
                    new List<FieldProperty>
                    {
                        Schema.ProtectedData.ProtectedDataId,
                        Schema.ProtectedData.Value,
                    });
                #endregion

                #region ProtectedDataExport Table
                dbContext.CreateTableIfNotExists(Schema.ProtectedDataExport.TableName,
                    new List<FieldProperty>
                    {
                        Schema.ProtectedDataExport.ProtectedDataExportId,
                        Schema.ProtectedDataExport.Value,
                    });
                #endregion

                #region MasterEncryptionKey Table

                // LastUsed and InsertedOn are part of a fresh table; older tables receive them in
                // UpdateTables, where the current UTC ticks are passed to AddColumn as the
                // default.
                dbContext.CreateTableIfNotExists(Schema.MasterEncryptionKey.TableName,
                    new List<FieldProperty>
                    {
                        Schema.MasterEncryptionKey.MasterEncryptionKeyId,
                        Schema.MasterEncryptionKey.Key,
                        Schema.MasterEncryptionKey.LastUsed,
                        Schema.MasterEncryptionKey.InsertedOn
                    });
                #endregion

                #region Global Table

                // Must exist before the SchemaVersion insert at the end of this method, which
                // writes into it by the literal name Global rather than through
                // Schema.Global.TableName.
                dbContext.CreateTableIfNotExists(Schema.Global.TableName,
                    new List<FieldProperty>
                    {
                        Schema.Global.Key,
                        Schema.Global.Value,
                    });
                #endregion

                #region SandboxRestoreSetting Table
                // The sandbox restore setting table is built by CreateSandboxRestoreTable on this
                // same context, so it is covered by the single Commit below.
                CreateSandboxRestoreTable(dbContext);
                #endregion

                #region SuccessfulSandboxRestore Table

                // UpdateTables has no step for this table, so a column added to the schema later
                // would reach only databases where the table is created after that change.
                dbContext.CreateTableIfNotExists(Schema.SuccessfulSandboxRestore.TableName,
                    new List<FieldProperty>
                    {
                        Schema.SuccessfulSandboxRestore.SuccessfulSandboxRestoreId,                        
                        Schema.SuccessfulSandboxRestore.SandboxRestoreTime,
                        Schema.SuccessfulSandboxRestore.RestoredVirtualMachineName,
                        Schema.SuccessfulSandboxRestore.RestoredVirtualMachineSystemId,
                        Schema.SuccessfulSandboxRestore.RestoreToHostId,
                        Schema.SuccessfulSandboxRestore.RestoreToUnconfiguredHostAddress,
                        Schema.SuccessfulSandboxRestore.RestoreToUnconfiguredHostAuthToken,
                        Schema.SuccessfulSandboxRestore.DeleteAt
                    });

                #endregion

                #region LannotoUser Table

                dbContext.CreateTableIfNotExists(Schema.LannotoUser.TableName,
                   new List<FieldProperty>
                   {
                        Schema.LannotoUser.LannotoUserId,
                        Schema.LannotoUser.HostIdOrLocalhost,
                        Schema.LannotoUser.CredentialFk,
                        Schema.LannotoUser.LastUsed,
                   });
                #endregion

                #region NotificationSetting Table

                // AllowFromMsp, SendStatusEmail and the two trigger fields are part of a fresh
                // table; UpdateTables adds them only where an older table lacks them.
                dbContext.CreateTableIfNotExists(Schema.NotificationSetting.TableName,
                    new List<FieldProperty>
                    {
                        Schema.NotificationSetting.NotificationSettingId,
                        Schema.NotificationSetting.NotificationType,
                        Schema.NotificationSetting.NotifySuccess,
                        Schema.NotificationSetting.NotifyWarnings,
                        Schema.NotificationSetting.NotifyFailure,
                        Schema.NotificationSetting.NotifyRestoreSuccess,
                        Schema.NotificationSetting.NotifyRestoreWarnings,
                        Schema.NotificationSetting.NotifyRestoreFailure,
                        Schema.NotificationSetting.NotifyErrorMessage,
                        Schema.NotificationSetting.SendAsDailyDigest,
                        Schema.NotificationSetting.SendAsDailyDigestHour,
                        Schema.NotificationSetting.SendAsDailyDigestMinute,
                        Schema.NotificationSetting.AllowFromMsp,
                        Schema.NotificationSetting.SendStatusEmail,
                        Schema.NotificationSetting.StatusEmailTriggerHour,
                        Schema.NotificationSetting.StatusEmailTriggerMinute,
                    });

                #endregion

                #region NotificationServer Table

                // NotificationServer also has no migration step in UpdateTables, so its columns
                // are exactly this list on any database built here.
                dbContext.CreateTableIfNotExists(Schema.NotificationServer.TableName,
                    new List<FieldProperty>
                    {
                        Schema.NotificationServer.NotificationServerId,
                        Schema.NotificationServer.NotificationServerType,
                        Schema.NotificationServer.SmtpServer,
                        Schema.NotificationServer.SmtpPort,
                        Schema.NotificationServer.SmtpFrom,
                        Schema.NotificationServer.SmtpRecipients,
                        Schema.NotificationServer.SmtpEnableSsl,
                        Schema.NotificationServer.HostAddress,
                        Schema.NotificationServer.CredentialFk,
                        Schema.NotificationServer.NotificationSettingFk,
                    });

                #endregion

                #region ResetFlag Table

                // ResetFlag's columns are later reconciled by UpdateTableSchema, which reads this
                // same Fields collection.
                dbContext.CreateTableIfNotExists(Schema.ResetFlag.TableName, Schema.ResetFlag.Fields);
                #endregion

                #region License Table

                // License is created from its full Fields, while UpdateTables keeps a long run of
                // explicit per-column checks for License tables built before each field existed.
                dbContext.CreateTableIfNotExists(Schema.License.TableName, Schema.License.Fields);
               
                #endregion

                #region Vmware Guest Credential Table

                dbContext.CreateTableIfNotExists(Schema.VmwareGuestCredential.TableName,
                    new List<FieldProperty>
                    {
                        Schema.VmwareGuestCredential.VirtualMachineDbId,
                        Schema.VmwareGuestCredential.Username,
                        Schema.VmwareGuestCredential.PasswordFk
                    });

                #endregion

                #region Backup Agent Data
                // BackupAgent is created from its full Fields, yet UpdateTables still checks
                // HostOsType, ConnectionStatus and Node by name, which matters only for tables
                // built before those fields existed.
                dbContext.CreateTableIfNotExists(Schema.BackupAgent.TableName, Schema.BackupAgent.Fields);
                #endregion

                #region Retention Policies Table
                dbContext.CreateTableIfNotExists(Schema.RetentionPolicy.TableName, Schema.RetentionPolicy.Fields);
                #endregion

                #region MaintenanceRoutines Table
                dbContext.CreateTableIfNotExists(Schema.MaintenanceRoutine.TableName, Schema.MaintenanceRoutine.Fields);
                #endregion

                #region OffsiteCopySettings Table
                // OffsiteCopySetting is created from Fields and has no migration step in
                // UpdateTables.
                dbContext.CreateTableIfNotExists(Schema.OffsiteCopySetting.TableName, Schema.OffsiteCopySetting.Fields);
                #endregion

                #region VirtualMachineOffsiteLocationPool Table
                // The table is created first, since both indexes below name its columns.
                dbContext.CreateTableIfNotExists(Schema.VirtualMachineOffsiteLocationPool.TableName, Schema.VirtualMachineOffsiteLocationPool.Fields);
                // IF NOT EXISTS makes a repeat run a no-op. The column comes from the schema
                // field's Name, while the index name pool_vm_db_id is fixed, so an existing index
                // is kept as is even if the field name changes.
                dbContext.ExecuteNonQuery("CREATE INDEX IF NOT EXISTS pool_vm_db_id ON " + Schema.VirtualMachineOffsiteLocationPool.TableName + "(" + Schema.VirtualMachineOffsiteLocationPool.VirtualMachineFk.Name + ");");
                // Second index, on the pool foreign key column, so queries filtering on either
                // side of the VM-to-pool link can use an index.
                dbContext.ExecuteNonQuery("CREATE INDEX IF NOT EXISTS pool_vm_pool_fk ON " + Schema.VirtualMachineOffsiteLocationPool.TableName + "(" + Schema.VirtualMachineOffsiteLocationPool.BackupLocationPoolFk.Name + ");");
                #endregion

                // Only a run that found user version 0 at the top reaches this insert.
                if (updateUserVersion)
                {
                    // In SQLite, OR IGNORE makes the insert do nothing instead of failing when it
                    // would violate a constraint, such as an existing SchemaVersion key if Key is
                    // unique. The 100 is written as an integer literal into Value.
                    dbContext.ExecuteNonQuery(
                        "INSERT OR IGNORE INTO Global (Key, Value) VALUES ('SchemaVersion', 100);");
                }
                // One commit covers the whole creation sequence, including the user version set at
                // the top; an exception earlier skips it and the using block disposes the context.
                dbContext.Commit();
            }
        }

        /// <summary>
        /// Opens a context and delegates to UpdateTables, which commits on it only when a column
        /// was added or a node assigned; when nothing changes, the context is disposed without any
        /// Commit call.
        /// </summary>
        public void UpdateConfigData()
        {
            using (var dbContext = this.database.GetContext(connectionStringDetails, false))
            {
                UpdateTables(dbContext);
            }
        }

        /// <summary>
        /// Performs database update work for any updates to the V8 target configuration database.
        /// All Config schema and general database-related updates should be placed in this method in order from OLDEST -> NEWEST.
        /// </summary>
        /// <param name="dbContext">The active/open database context</param>
        public void UpdateTables(IDatabaseContext dbContext)
        {
            // Set by every step that alters the database, and it decides at the end whether the
            // user version is rewritten and Commit is called. IdentifySubagentNode contributes
            // through |=, so its result can only turn the flag on, never off.
            bool bStateChanged = false;

            // 1. Add new fields to VirtualMachineOffsiteLocationPool Table (added 6.5)
            var columnList = dbContext.GetColumnNames(Schema.VirtualMachineOffsiteLocationPool.TableName).ToList();
            // Walks every field declared for this table, not a hand-picked subset, so any field
            // added to Schema.VirtualMachineOffsiteLocationPool.Fields is migrated here without a
            // separate check.
            foreach (FieldProperty column in Schema.VirtualMachineOffsiteLocationPool.Fields)
            {
                // OrdinalIgnoreCase matches SQLite's case-insensitive identifiers: an existing
                // column spelled hostid counts as present for a schema name HostId, so no
                // duplicate ADD is attempted.
                if (columnList.Any(x => x.Equals(column.Name, StringComparison.OrdinalIgnoreCase)) == false)
                {
                    // The column type is the FieldType value's ToString text as is, unlike
                    // UpdateTableSchema, which upper-cases Enum.GetName; SQLite accepts type names
                    // in either case.
                    dbContext.AddColumn(Schema.VirtualMachineOffsiteLocationPool.TableName, column.Name, column.FieldType.ToString());
                    bStateChanged = true;
                }
            }

            // 5.3 Add new fields to License
            columnList = dbContext.GetColumnNames(Schema.License.TableName).ToList();
            // columnList holds the License column names read once just above. It is not refreshed
            // after each AddColumn; that works because every following License check looks for a
            // different name.
            if (columnList.Any(x => x.Equals(Schema.License.Deactivated.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                // The type text is written out here rather than taken from the field's FieldType,
                // so for these explicit License checks the string must be kept in step with the
                // schema by hand.
                dbContext.AddColumn(Schema.License.TableName, Schema.License.Deactivated.Name, "INTEGER");
                bStateChanged = true;
            }
            if (columnList.Any(x => x.Equals(Schema.License.DeactivationDate.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.License.TableName, Schema.License.DeactivationDate.Name, "TEXT");
                bStateChanged = true;
            }

            // 6.1 Add new fields to license table
            if (columnList.Any(x => x.Equals(Schema.License.Spla.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.License.TableName, Schema.License.Spla.Name, "INTEGER");
                bStateChanged = true;
            }
            if (columnList.Any(x => x.Equals(Schema.License.OfflineMode.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.License.TableName, Schema.License.OfflineMode.Name, "INTEGER");
                bStateChanged = true;
            }
            if (columnList.Any(x => x.Equals(Schema.License.Spla2.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.License.TableName, Schema.License.Spla2.Name, "INTEGER");
                bStateChanged = true;
            }

            // 7.0 Add new fields to license table
            if (columnList.Any(x => x.Equals(Schema.License.AllowCdp.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.License.TableName, Schema.License.AllowCdp.Name, "INTEGER");
                bStateChanged = true;
            }
            if (columnList.Any(x => x.Equals(Schema.License.AllowGfs.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.License.TableName, Schema.License.AllowGfs.Name, "INTEGER");
                bStateChanged = true;
            }

            // 7.1 Add new fields to license table
            if (columnList.Any(x => x.Equals(Schema.License.SmaActive.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.License.TableName, Schema.License.SmaActive.Name, "INTEGER");
                bStateChanged = true;
            }
            if (columnList.Any(x => x.Equals(Schema.License.SmaExpiryDate.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.License.TableName, Schema.License.SmaExpiryDate.Name, "TEXT");
                bStateChanged = true;
            }
            if (columnList.Any(x => x.Equals(Schema.License.SmaRenewalLink.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.License.TableName, Schema.License.SmaRenewalLink.Name, "TEXT");
                bStateChanged = true;
            }

            // 7.2 Add new fields to license table
            if (columnList.Any(x => x.Equals(Schema.License.Type.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.License.TableName, Schema.License.Type.Name, "INTEGER");
                bStateChanged = true;
            }
            if (columnList.Any(x => x.Equals(Schema.License.SubscriptionLimit.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.License.TableName, Schema.License.SubscriptionLimit.Name, "INTEGER");
                bStateChanged = true;
            }
            if (columnList.Any(x => x.Equals(Schema.License.RefreshKeyExpiryDate.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.License.TableName, Schema.License.RefreshKeyExpiryDate.Name, "TEXT");
                bStateChanged = true;
            }
            if (columnList.Any(x => x.Equals(Schema.License.TechnicalContact.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.License.TableName, Schema.License.TechnicalContact.Name, "TEXT");
                bStateChanged = true;
            }

            // 7.3 Add new fields to license table
            if (columnList.Any(x => x.Equals(Schema.License.DefaultLicense.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.License.TableName, Schema.License.DefaultLicense.Name, "INTEGER");
                bStateChanged = true;
            }

            // 7.4 Add new fields to license table
            if (columnList.Any(x => x.Equals(Schema.License.SubscriptionStartDate.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.License.TableName, Schema.License.SubscriptionStartDate.Name, "TEXT");
                bStateChanged = true;
            }

            // 7.4 Add new fields to license table (bug fix after initial 7.4 release. Added again to resolve 7.3->7.4 RC->GA upgrades)
            if (columnList.Any(x => x.Equals(Schema.License.ExpiringSubscriptionNotificationSent.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                // The type string carries a DEFAULT 0 clause, so in SQLite rows already in the
                // table read 0 for the new column instead of NULL.
                dbContext.AddColumn(Schema.License.TableName, Schema.License.ExpiringSubscriptionNotificationSent.Name, "INTEGER DEFAULT 0");
                bStateChanged = true;
            }

            // 7.6 Add new fields to license table
            if (columnList.Any(x => x.Equals(Schema.License.ResetLicenseUsageAllowedAfter.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.License.TableName, Schema.License.ResetLicenseUsageAllowedAfter.Name, "TEXT");
                bStateChanged = true;
            }

            // 8.0 Add new field to license
            if (columnList.Any(x => x.Equals(Schema.License.SubscriptionAssignedVms.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.License.TableName, Schema.License.SubscriptionAssignedVms.Name, "INTEGER");
                bStateChanged = true;
            }

            // 8.0 Add new field to license
            if (columnList.Any(x => x.Equals(Schema.License.AutoRenewOn.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.License.TableName, Schema.License.AutoRenewOn.Name, "INTEGER");
                bStateChanged = true;
            }
            if (columnList.Any(x => x.Equals(Schema.License.ShowModal.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.License.TableName, Schema.License.ShowModal.Name, "INTEGER");
                bStateChanged = true;
            }

            // 8.0 Add new field to license for soft-delete on consumed subscriptions
            if (columnList.Any(x => x.Equals(Schema.License.Deleted.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.License.TableName, Schema.License.Deleted.Name, "INTEGER DEFAULT 0");
                bStateChanged = true;
            }

            // 9.0 Add new field to license for storing the last-used subscription type of the license
            if (columnList.Any(x => x.Equals(Schema.License.SubscriptionType.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.License.TableName, Schema.License.SubscriptionType.Name, "TEXT");
                bStateChanged = true;
            }

            // 9.0 Add new field to license for storing the last-used subscription status of the license
            if (columnList.Any(x => x.Equals(Schema.License.SubscriptionStatus.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.License.TableName, Schema.License.SubscriptionStatus.Name, "TEXT");
                bStateChanged = true;
            }

            // 9.0 Add new field to license for storing whether or not the license can be autorenewed
            if (columnList.Any(x => x.Equals(Schema.License.CanAutoRenew.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.License.TableName, Schema.License.CanAutoRenew.Name, "INTEGER DEFAULT 0");
                bStateChanged = true;
            }
            // 9.0 Add new field to license for storing the version of data provided by the license

            if (columnList.Any(x => x.Equals(Schema.License.Version.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.License.TableName, Schema.License.Version.Name, "TEXT");
                bStateChanged = true;
            }

            // 7.4 Add new fields to vm backup setting table
            var vmBsColumnList = dbContext.GetColumnNames(Schema.VirtualMachineBackupSetting.TableName).ToList();
            // A separate snapshot for VirtualMachineBackupSetting; the seven explicit checks below
            // add columns with hand-written types before the generic pass.
            if (vmBsColumnList.Any(x => x.Equals(Schema.VirtualMachineBackupSetting.TruncateLogs.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.VirtualMachineBackupSetting.TableName, Schema.VirtualMachineBackupSetting.TruncateLogs.Name, "INTEGER");
                bStateChanged = true;
            }
            if (vmBsColumnList.Any(x => x.Equals(Schema.VirtualMachineBackupSetting.VssAgentStatus.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.VirtualMachineBackupSetting.TableName, Schema.VirtualMachineBackupSetting.VssAgentStatus.Name, "INTEGER");
                bStateChanged = true;
            }

            // 7.4 Add new fields to vm backup setting table
            if (vmBsColumnList.Any(x => x.Equals(Schema.VirtualMachineBackupSetting.BackupVersionFormat.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.VirtualMachineBackupSetting.TableName, Schema.VirtualMachineBackupSetting.BackupVersionFormat.Name, "INTEGER");
                bStateChanged = true;
            }

            if (vmBsColumnList.Any(x => x.Equals(Schema.VirtualMachineBackupSetting.DedupEnabled.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.VirtualMachineBackupSetting.TableName, Schema.VirtualMachineBackupSetting.DedupEnabled.Name, "INTEGER");
                bStateChanged = true;
            }

            if (vmBsColumnList.Any(x => x.Equals(Schema.VirtualMachineBackupSetting.DataVerificationEnabled.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.VirtualMachineBackupSetting.TableName, Schema.VirtualMachineBackupSetting.DataVerificationEnabled.Name, "INTEGER");
                bStateChanged = true;
            }

            if (vmBsColumnList.Any(x => x.Equals(Schema.VirtualMachineBackupSetting.CdpEnabled.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.VirtualMachineBackupSetting.TableName, Schema.VirtualMachineBackupSetting.CdpEnabled.Name, "INTEGER");
                bStateChanged = true;
            }

            if (vmBsColumnList.Any(x => x.Equals(Schema.VirtualMachineBackupSetting.SecondaryRetentionIsImmutable.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.VirtualMachineBackupSetting.TableName, Schema.VirtualMachineBackupSetting.SecondaryRetentionIsImmutable.Name, "INTEGER");
                bStateChanged = true;
            }

            // UpdateTableSchema reads the column list itself rather than using vmBsColumnList. It
            // then adds any field of Schema.VirtualMachineBackupSetting.Fields that is still
            // absent, typed from FieldType and with DefaultValue when one is set.
            if (UpdateTableSchema(typeof(Schema.VirtualMachineBackupSetting), dbContext))
            {
                bStateChanged = true;
            }

            // Add first wave of external offsite support
            // 9.0 IMPORTANT: allow external offsite servers/credentials (not just offsite appliance)
            if (UpdateTableSchema(typeof(Schema.VirtualMachine), dbContext))
            {
                // Raised when the VirtualMachine pass added at least one column. That pass reads
                // Schema.VirtualMachine.Fields, so fields in it that are checked again further
                // down are normally already present by then.
                bStateChanged = true;
            }

            // 9.0 Add spla channel to notification settings table
            var columnsNotificationSettings = dbContext.GetColumnNames(Schema.NotificationSetting.TableName).ToList();
            // Its own NotificationSetting snapshot; each of the four checks that follow adds an
            // INTEGER column when its name is absent.
            if (columnsNotificationSettings.Any(x =>
                    x.Equals(Schema.NotificationSetting.AllowFromMsp.Name, StringComparison.OrdinalIgnoreCase)) ==
                false)
            {
                dbContext.AddColumn(Schema.NotificationSetting.TableName, Schema.NotificationSetting.AllowFromMsp.Name,
                    "INTEGER");
                bStateChanged = true;
            }

            // 9.0 Add new field to notification setting to distinguish if daily status email should be sent
            if (columnsNotificationSettings.Any(x =>
                    x.Equals(Schema.NotificationSetting.SendStatusEmail.Name, StringComparison.OrdinalIgnoreCase)) ==
                false)
            {
                dbContext.AddColumn(Schema.NotificationSetting.TableName, Schema.NotificationSetting.SendStatusEmail.Name,
                    "INTEGER");
                bStateChanged = true;
            }

            // 9.0 Add new field to notification setting to set the time of day for the daily status email to be triggered
            if (columnsNotificationSettings.Any(x =>
                    x.Equals(Schema.NotificationSetting.StatusEmailTriggerHour.Name, StringComparison.OrdinalIgnoreCase)) ==
                false)
            {
                dbContext.AddColumn(Schema.NotificationSetting.TableName, Schema.NotificationSetting.StatusEmailTriggerHour.Name,
                    "INTEGER");
                bStateChanged = true;
            }

            // 9.0 Add new field to notification setting to set the time of day for the daily status email to be triggered
            if (columnsNotificationSettings.Any(x =>
                    x.Equals(Schema.NotificationSetting.StatusEmailTriggerMinute.Name, StringComparison.OrdinalIgnoreCase)) ==
                false)
            {
                dbContext.AddColumn(Schema.NotificationSetting.TableName, Schema.NotificationSetting.StatusEmailTriggerMinute.Name,
                    "INTEGER");
                bStateChanged = true;
            }

            // 9.1 add version, accessibility status and concurrent operation settings to host
            var columnsHostTable = dbContext.GetColumnNames(Schema.Host.TableName).ToList();
            // Host is migrated field by field rather than through UpdateTableSchema, so a new Host
            // field needs both an entry in the CreateConfigData list and a check here.
            if (columnsHostTable.Any(x =>
                    x.Equals(Schema.Host.Version.Name, StringComparison.OrdinalIgnoreCase)) ==
                false)
            {
                dbContext.AddColumn(Schema.Host.TableName, Schema.Host.Version.Name,
                    "TEXT");
                bStateChanged = true;
            }
            if (columnsHostTable.Any(x =>
                    x.Equals(Schema.Host.AccessibilityStatus.Name, StringComparison.OrdinalIgnoreCase)) ==
                false)
            {
                dbContext.AddColumn(Schema.Host.TableName, Schema.Host.AccessibilityStatus.Name,
                    "INTEGER");
                bStateChanged = true;
            }
            if (columnsHostTable.Any(x =>
                    x.Equals(Schema.Host.MaxConcurrency.Name, StringComparison.OrdinalIgnoreCase)) ==
                false)
            {
                dbContext.AddColumn(Schema.Host.TableName, Schema.Host.MaxConcurrency.Name,
                    "INTEGER");
                bStateChanged = true;
            }
            if (columnsHostTable.Any(x =>
                    x.Equals(Schema.Host.MaxOffsiteConcurrency.Name, StringComparison.OrdinalIgnoreCase)) ==
                false)
            {
                dbContext.AddColumn(Schema.Host.TableName, Schema.Host.MaxOffsiteConcurrency.Name,
                    "INTEGER");
                bStateChanged = true;
            }
            if (columnsHostTable.Any(x =>
                    x.Equals(Schema.Host.ExternalIdentifier.Name, StringComparison.OrdinalIgnoreCase)) ==
                false)
            {
                dbContext.AddColumn(Schema.Host.TableName, Schema.Host.ExternalIdentifier.Name,
                    "TEXT");
                bStateChanged = true;
            }
            if (columnsHostTable.Any(x =>
                    x.Equals(Schema.Host.ManagedByBackupAgentFk.Name, StringComparison.OrdinalIgnoreCase)) ==
                false)
            {
                dbContext.AddColumn(Schema.Host.TableName, Schema.Host.ManagedByBackupAgentFk.Name,
                    "TEXT");
                bStateChanged = true;
            }
            if (columnsHostTable.Any(x =>
                    x.Equals(Schema.Host.HostOperatingSystem.Name, StringComparison.OrdinalIgnoreCase)) ==
                false)
            {
                dbContext.AddColumn(Schema.Host.TableName, Schema.Host.HostOperatingSystem.Name,
                    "INTEGER");
                bStateChanged = true;
            }
            if (columnsHostTable.Any(x =>
                    x.Equals(Schema.Host.RestoreOnly.Name, StringComparison.OrdinalIgnoreCase)) ==
                false)
            {
                dbContext.AddColumn(Schema.Host.TableName, Schema.Host.RestoreOnly.Name,
                    "INTEGER");
                bStateChanged = true;
            }
            if (columnsHostTable.Any(x =>
                    x.Equals(Schema.Host.IsAzureStackHci.Name, StringComparison.OrdinalIgnoreCase)) ==
                false)
            {
                dbContext.AddColumn(Schema.Host.TableName, Schema.Host.IsAzureStackHci.Name,
                    "INTEGER");
                bStateChanged = true;
            }
            // FleecingStorage is not in the Host list in CreateConfigData, so this check adds it
            // on fresh databases as well as old ones.
            if (columnsHostTable.Any(x =>
                    x.Equals(Schema.Host.FleecingStorage.Name, StringComparison.OrdinalIgnoreCase)) ==
                false)
            {
                dbContext.AddColumn(Schema.Host.TableName, Schema.Host.FleecingStorage.Name,
                    "TEXT");
                bStateChanged = true;
            }

            // 9.2 add batchId, subTaskId and phase information to reset flag
            if (UpdateTableSchema(typeof(Schema.ResetFlag), dbContext))
            {
                // ResetFlag relies entirely on the generic pass: every absent field from its
                // Fields collection is added, with DefaultValue used when set.
                bStateChanged = true;
            }

            // 9.7 add port information to backup location
            var columnsBackupLocation = dbContext.GetColumnNames(Schema.BackupLocation.TableName).ToList();
            // BackupLocation's columns are read once here for the five checks that follow, each
            // looking for a different name.
            if (columnsBackupLocation.Any(x =>
                    x.Equals(Schema.BackupLocation.ControlPortV9.Name, StringComparison.OrdinalIgnoreCase)) ==
                false)
            {
                dbContext.AddColumn(Schema.BackupLocation.TableName, Schema.BackupLocation.ControlPortV9.Name,
                    "INTEGER");
                bStateChanged = true;
            }
            if (columnsBackupLocation.Any(x =>
                    x.Equals(Schema.BackupLocation.DataPortV9.Name, StringComparison.OrdinalIgnoreCase)) ==
                false)
            {
                dbContext.AddColumn(Schema.BackupLocation.TableName, Schema.BackupLocation.DataPortV9.Name,
                    "INTEGER");
                bStateChanged = true;
            }

            // 9.8 add the replication data port to the BackupLocation table
            if (columnsBackupLocation.Any(x =>
                    x.Equals(Schema.BackupLocation.ReplicationDataPort.Name, StringComparison.OrdinalIgnoreCase)) ==
                false)
            {
                dbContext.AddColumn(Schema.BackupLocation.TableName, Schema.BackupLocation.ReplicationDataPort.Name,
                    "INTEGER");
                bStateChanged = true;
            }

            // 9.13 add the IsImmutable and RetentionPolicyId to the BackupLocation table
            if (columnsBackupLocation.Any(x =>
                    x.Equals(Schema.BackupLocation.IsImmutable.Name, StringComparison.OrdinalIgnoreCase)) ==
                false)
            {
                dbContext.AddColumn(Schema.BackupLocation.TableName, Schema.BackupLocation.IsImmutable.Name,
                    "INTEGER");
                bStateChanged = true;
            }
            if (columnsBackupLocation.Any(x =>
                    x.Equals(Schema.BackupLocation.RetentionPolicyId.Name, StringComparison.OrdinalIgnoreCase)) ==
                false)
            {
                dbContext.AddColumn(Schema.BackupLocation.TableName, Schema.BackupLocation.RetentionPolicyId.Name,
                    "TEXT");
                bStateChanged = true;
            }

            // 9.20 add cmc and default back up agent node properties
            var columnsBackupLocationPool = dbContext.GetColumnNames(Schema.BackupLocationPool.TableName).ToList();
            // columnsBackupLocationPool is read once and reused by the later IsCMCManaged,
            // OffsiteServerId and BackupPriority checks. Each looks for a different name, so the
            // snapshot, though not refreshed, causes no duplicate add.
            if (columnsBackupLocationPool.Any(x =>
                    x.Equals(Schema.BackupLocationPool.IsDefault.Name, StringComparison.OrdinalIgnoreCase)) ==
                false)
            {
                dbContext.AddColumn(Schema.BackupLocationPool.TableName, Schema.BackupLocationPool.IsDefault.Name,
                    "INTEGER");
                bStateChanged = true;
            }

            // 9.20 add allow deduplication, allow instant boot to the license table
            if (columnList.Any(x => x.Equals(Schema.License.AllowDeduplication.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.License.TableName, Schema.License.AllowDeduplication.Name, "INTEGER");
                bStateChanged = true;
            }
            if (columnList.Any(x => x.Equals(Schema.License.AllowInstantBoot.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.License.TableName, Schema.License.AllowInstantBoot.Name, "INTEGER");
                bStateChanged = true;
            }

            // 9.20 renamed AllowCmc to AllowCloudManagementConsole
            if (columnList.Any(x => x.Equals(Schema.License.AllowCloudManagementConsole.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.License.TableName, Schema.License.AllowCloudManagementConsole.Name, "INTEGER");
                bStateChanged = true;
            }


            // 9.20 add allow cloud backup to the license table
            if (columnList.Any(x => x.Equals(Schema.License.AllowCloudBackup.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.License.TableName, Schema.License.AllowCloudBackup.Name, "INTEGER");
                bStateChanged = true;
            }

            // 9.20  Add new fields to back up agent table
            var columnsBackupAgentTable = dbContext.GetColumnNames(Schema.BackupAgent.TableName).ToList();
            // BackupAgent's columns are read here; these checks must run before
            // IdentifySubagentNode, which selects HostOsType and filters on Node.
            if (columnsBackupAgentTable.Any(x =>
                    x.Equals(Schema.BackupAgent.HostOsType.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.BackupAgent.TableName, Schema.BackupAgent.HostOsType.Name, "TEXT");
                bStateChanged = true;
            }
            if (columnsBackupAgentTable.Any(x =>
                    x.Equals(Schema.BackupAgent.ConnectionStatus.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.BackupAgent.TableName, Schema.BackupAgent.ConnectionStatus.Name, "INTEGER");
                bStateChanged = true;
            }
            // Node has to exist before the IdentifySubagentNode call that follows, because its
            // SELECT and UPDATE statements both name this column.
            if (columnsBackupAgentTable.Any(x =>
                    x.Equals(Schema.BackupAgent.Node.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.BackupAgent.TableName, Schema.BackupAgent.Node.Name, "INTEGER");
                bStateChanged = true;
            }

            // 10.2: identify sub-agent node heuristically
            bStateChanged |= IdentifySubagentNode(dbContext);

            // 11.4 Add new field to maintenance routine to store its settings
            var columnsMaintenanceRoutine = dbContext.GetColumnNames(Schema.MaintenanceRoutine.TableName).ToList();
            if (columnsMaintenanceRoutine.Any(x =>
                    x.Equals(Schema.MaintenanceRoutine.Settings.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.MaintenanceRoutine.TableName, Schema.MaintenanceRoutine.Settings.Name,
                    "TEXT");
                bStateChanged = true;
            }

            // 11.4 add IsCMCManaged and OffsiteServerID properties
            if (columnsBackupLocationPool.Any(x =>
                    x.Equals(Schema.BackupLocationPool.IsCMCManaged.Name, StringComparison.OrdinalIgnoreCase)) ==
                false)
            {
                dbContext.AddColumn(Schema.BackupLocationPool.TableName, Schema.BackupLocationPool.IsCMCManaged.Name,
                    "INTEGER");
                bStateChanged = true;
            }

            if (columnsBackupLocationPool.Any(x =>
                    x.Equals(Schema.BackupLocationPool.OffsiteServerId.Name, StringComparison.OrdinalIgnoreCase)) ==
                false)
            {
                dbContext.AddColumn(Schema.BackupLocationPool.TableName, Schema.BackupLocationPool.OffsiteServerId.Name,
                    "TEXT");
                bStateChanged = true;
            }

            // 11.4 add ReplicationBackupLocationPoolFk to VMs
            var columnsVirtualMachines = dbContext.GetColumnNames(Schema.VirtualMachine.TableName).ToList();
            // VirtualMachine's columns are read after the UpdateTableSchema pass above, so any of
            // these fields already added there counts as present and is skipped.
            if (columnsVirtualMachines.Any(x =>
                    x.Equals(Schema.VirtualMachine.ReplicationBackupLocationPoolFk.Name, StringComparison.OrdinalIgnoreCase)) ==
                false)
            {
                dbContext.AddColumn(Schema.VirtualMachine.TableName, Schema.VirtualMachine.ReplicationBackupLocationPoolFk.Name, "TEXT");
                bStateChanged = true;
            }

            //12.2 add column for storing the fk for the license assigned to a particular host or vm
            if (columnsVirtualMachines.Any(x =>
                    x.Equals(Schema.VirtualMachine.LicenseKeyFk.Name, StringComparison.OrdinalIgnoreCase)) ==
                false)
            {
                dbContext.AddColumn(Schema.VirtualMachine.TableName, Schema.VirtualMachine.LicenseKeyFk.Name,
                    "TEXT");
                bStateChanged = true;
            }
            if (columnsVirtualMachines.Any(x =>
                    x.Equals(Schema.VirtualMachine.LicenseLastUpdateDate.Name, StringComparison.OrdinalIgnoreCase)) ==
                false)
            {
                dbContext.AddColumn(Schema.VirtualMachine.TableName, Schema.VirtualMachine.LicenseLastUpdateDate.Name, "TEXT");
                bStateChanged = true;
            }

            // 13.0 Add new field(s) to retention policy
            var columnsRetentionPolicyTable = dbContext.GetColumnNames(Schema.RetentionPolicy.TableName).ToList();
            if (columnsRetentionPolicyTable.Any(x =>
                    x.Equals(Schema.RetentionPolicy.IsImmutable.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                // This call passes false as a fourth argument, a different AddColumn overload from
                // the string default passed for the MasterEncryptionKey columns.
                dbContext.AddColumn(Schema.RetentionPolicy.TableName, Schema.RetentionPolicy.IsImmutable.Name, "INTEGER", false);
                bStateChanged = true;
            }
            if (columnsRetentionPolicyTable.Any(x =>
                    x.Equals(Schema.RetentionPolicy.BackupLocationIdFk.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.RetentionPolicy.TableName, Schema.RetentionPolicy.BackupLocationIdFk.Name, "TEXT");
                bStateChanged = true;
            }
            // The generic pass runs after the two explicit adds and reads the columns itself, so
            // fields already added just above are found present and aren't added again.
            if (UpdateTableSchema(typeof(Schema.RetentionPolicy), dbContext))
            {
                bStateChanged = true;
            }

            // 13.0 Add new field(s) to backup location pool
            if (columnsBackupLocationPool.Any(x =>
                    x.Equals(Schema.BackupLocationPool.BackupPriority.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.BackupLocationPool.TableName, Schema.BackupLocationPool.BackupPriority.Name, "INTEGER");
                bStateChanged = true;
            }

            // 13.0 Add new field(s) to master encryption key
            var columnsMasterEncryptionKeyTable = dbContext.GetColumnNames(Schema.MasterEncryptionKey.TableName).ToList();
            if (columnsMasterEncryptionKeyTable.Any(x =>
                    x.Equals(Schema.MasterEncryptionKey.LastUsed.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                // The default is the current UTC time in ticks, 100-nanosecond units, read once
                // when this line runs and formatted with the invariant culture so the digits don't
                // depend on the machine's culture settings.
                dbContext.AddColumn(Schema.MasterEncryptionKey.TableName, Schema.MasterEncryptionKey.LastUsed.Name, "INTEGER", DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
                bStateChanged = true;
            }
            if (columnsMasterEncryptionKeyTable.Any(x =>
                    x.Equals(Schema.MasterEncryptionKey.InsertedOn.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                // InsertedOn takes its own UtcNow reading, so its value can differ from LastUsed's
                // by the time elapsed between the two calls.
                dbContext.AddColumn(Schema.MasterEncryptionKey.TableName, Schema.MasterEncryptionKey.InsertedOn.Name, "INTEGER", DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
                bStateChanged = true;
            }

            // 13.0 Add new field(s) to backupschedule
            var columnsBackupScheduleTable = dbContext.GetColumnNames(Schema.BackupSchedule.TableName).ToList();
            if (columnsBackupScheduleTable.Any(x =>
                    x.Equals(Schema.BackupSchedule.IsDefault.Name, StringComparison.OrdinalIgnoreCase)) == false)
            {
                dbContext.AddColumn(Schema.BackupSchedule.TableName, Schema.BackupSchedule.IsDefault.Name, "INTEGER DEFAULT 0");
                bStateChanged = true;
            }


            // pending infrastructure changes to database
            if (bStateChanged)
            {
                // Runs only when something changed: the user version is set to 12 and all column
                // additions and node updates are committed together. With no changes neither call
                // is made, so an up-to-date database is left untouched; an exception from any
                // earlier step, including the N2 count check, leaves before this point.
                dbContext.SetUserVersion(12);
                dbContext.Commit();
            }
        }

        /// <summary>
        /// Compares the fields already in the database to the fields declared in the schema for a table.
        /// If a new field is detected, it will be added.
        /// Only checks the field NAME, not the actual data type or constraints of the table.
        /// </summary>
        /// <param name="tableClass">The table class to check, e.g. typeof(Schema.VirtualMachine)</param>
        /// <param name="dbContext">The currently open database context</param>
        /// <returns>True if anything needed to be done (migration), false if nothing could be done.</returns>
        private bool UpdateTableSchema(Type tableClass, IDatabaseContext dbContext)
        {
            // get the table name
            var changeMade = false;
            // Type.GetField(string) finds only public fields, and GetValue(null) reads only static
            // ones, so the table class must expose TableName and Fields as public static fields or
            // constants; otherwise GetField returns null and the call throws.
            var tableName = (string) tableClass.GetField(name: "TableName").GetValue(null);
            // The Fields value must be assignable to IEnumerable<FieldProperty>, or the cast
            // throws InvalidCastException.
            var fields = (IEnumerable<FieldProperty>) tableClass.GetField(name: "Fields").GetValue(null);
            // Column names are read fresh on each call instead of taken from the caller's
            // snapshots.
            var databaseTableFieldNames = dbContext.GetColumnNames(tableName).ToList();

            foreach (FieldProperty field in fields) {
                if (databaseTableFieldNames.Any(x => x.Equals(field.Name, StringComparison.OrdinalIgnoreCase)) == false) {
                    // A null DefaultValue selects the three-argument AddColumn; otherwise the
                    // default is passed through as the fourth argument.
                    if (field.DefaultValue is null) {
                        // The SQL type is the DataType member name upper-cased; for example, a
                        // member named Integer would give INTEGER.
                        dbContext.AddColumn(tableName, field.Name, Enum.GetName(typeof(DataType), field.FieldType).ToUpper());
                    } else {
                        dbContext.AddColumn(tableName, field.Name, Enum.GetName(typeof(DataType), field.FieldType).ToUpper(), field.DefaultValue);
                    }
                    // Set per added column, and the loop keeps going, so two missing fields give
                    // two AddColumn calls and a single true result.
                    changeMade = true;
                }
            }

            return changeMade;
        }

        private void CreateVmwareGuestCredentialTable(IDatabaseContext dbContext)
        {
            dbContext.CreateTableIfNotExists(Schema.VmwareGuestCredential.TableName,
                new List<FieldProperty>
                {
                    Schema.VmwareGuestCredential.VirtualMachineDbId,
                    Schema.VmwareGuestCredential.Username,
                    Schema.VmwareGuestCredential.PasswordFk
                }
            );
        }

        /// <summary>
        /// Called from CreateConfigData on the shared context; it only creates the table when
        /// absent and does not commit, leaving that to the caller.
        /// </summary>
        private void CreateSandboxRestoreTable(IDatabaseContext dbContext)
        {
            dbContext.CreateTableIfNotExists(Schema.SandboxRestoreSetting.TableName,
                new List<FieldProperty>
                {
                    Schema.SandboxRestoreSetting.SandboxRestoreSettingId,
                    Schema.SandboxRestoreSetting.BackupScheduleFk,
                    Schema.SandboxRestoreSetting.RestoreToHostFk,
                    Schema.SandboxRestoreSetting.RestoreToDatastore,
                    Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostAddress,
                    Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostName,
                    Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostLabel,
                    Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostAuthToken,
                    Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostSsoAddress,
                    Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostSsoCertificatePath,
                    Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostSsoCertificatePrivateKeyPassword,
                    Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostSsoUseDefaultCertificate,
                    Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostPorts,
                    Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostCredentialsFk,
                    Schema.SandboxRestoreSetting.Comments,
                    Schema.SandboxRestoreSetting.RestoreToLocation,
                    Schema.SandboxRestoreSetting.SandboxRestoreType,
                    Schema.SandboxRestoreSetting.TestRestoreVersion,
                    Schema.SandboxRestoreSetting.AutoDeleteDays,
                });
        }

        private void CreateProtectedDataExportsTable(IDatabaseContext dbContext)
        {
            dbContext.CreateTableIfNotExists(Schema.ProtectedDataExport.TableName,
                new List<FieldProperty>
                {
                    Schema.ProtectedDataExport.ProtectedDataExportId,
                    Schema.ProtectedDataExport.Value,
                });
        }

        /// <summary>
        /// Heuristically assigns a node to backup agents that have none yet.
        /// </summary>
        /// <param name="dbContext"></param>
        private bool IdentifySubagentNode(IDatabaseContext dbContext)
        {

            // Decisions are collected by agent ID before anything is written; a repeated ID
            // overwrites its earlier entry, so each agent gets a single UPDATE.
            var toUpdate = new Dictionary<string, BackupAgentNodes>();
            // Only agents whose Node is NULL are selected, so an agent that already has a node is
            // never reassigned, and once every node is set a later run finds nothing to do.
            using (DbDataReader reader = dbContext.ExecuteReader($"SELECT {Schema.BackupAgent.BackupAgentId.Name}, {Schema.BackupAgent.HostOsType.Name} FROM {Schema.BackupAgent.TableName} WHERE {Schema.BackupAgent.Node.Name} IS NULL"))
            {
                while (reader.Read())
                {
                    var backupAgentId = reader.GetFieldValue<string>(0);
                    // GetValue returns DBNull for a NULL column and the as cast turns that into
                    // null, so a missing OS type reaches the mapper as null instead of failing at
                    // this read.
                    var hostOsType = reader.GetValue(1) as string;
                    // Turns the comma-separated text into a list of HostOperatingSystemType
                    // values; only its Count and the values' integer casts are used below.
                    var hostOsTypes = DataMappingHelper.MapCommaDelimitedStringToEnumList<HostOperatingSystemType>(hostOsType);
                    BackupAgentNodes node;
                    // N2 is chosen only when every value's integer cast lies within 50 to 90
                    // inclusive; otherwise N1. Trace: casts 55 and 60 give N2, 55 and 91 give N1.
                    // The Count test matters, because All is true for an empty list, so without it
                    // an agent with no OS types would get N2.
                    if (hostOsTypes.Count == 0 || !hostOsTypes.All(x => (int)x >= 50 && (int)x <= 90))
                    {
                        node = BackupAgentNodes.N1; 
                    }
                    else
                    {
                        node = BackupAgentNodes.N2;
                    }

                    // Logs each decision with the raw OS text and the chosen node before it is
                    // stored.
                    Tracer.Debug($"Backup Agent: {backupAgentId} with os types {hostOsType} -> {node}", this, nameof(IdentifySubagentNode));

                    toUpdate[backupAgentId] = node;
                }
            }

            // With nothing to assign the method returns false without running the N2 count check,
            // so a database where every agent already has a node passes through unchanged.
            if (toUpdate.Count == 0)
            {
                return false;
            }

            // The updates start only after the reader's using block has disposed it, so no command
            // runs on the context while the reader is still open.
            foreach (var pair in toUpdate)
            {
                // The node is written as its integer value, and the ID is quoted with single
                // quotes doubled, e.g. ab'c becomes 'ab''c', so the literal stays one string.
                dbContext.ExecuteNonQuery($"UPDATE {Schema.BackupAgent.TableName} SET {Schema.BackupAgent.Node.Name} = {(int)pair.Value} WHERE {Schema.BackupAgent.BackupAgentId.Name} = '{pair.Key.Replace("'", "''")}'");
            }

            // Counts N2 across the whole table, not only the rows just updated, so agents given N2
            // before this run count too; Convert.ToInt32 turns the scalar result into an int.
            var hyperVNodeCount = Convert.ToInt32(dbContext.ExecuteScalar($"SELECT COUNT(*) FROM {Schema.BackupAgent.TableName} WHERE {Schema.BackupAgent.Node.Name} = {(int)BackupAgentNodes.N2}"));
            // Exactly one N2 agent is required. Trace: two unassigned agents both classified N2
            // give a count of 2 and this throws; one new N2 plus one existing N2 also gives 2. The
            // exception leaves UpdateTables before its Commit, so that call never commits this
            // run's node updates or added columns.
            if (hyperVNodeCount != 1)
            {
                throw new InvalidOperationException($"Failed to determine N2 node heuristically. Found total of {hyperVNodeCount} N2 nodes");
            }

            // True tells UpdateTables that rows changed, which through |= makes it commit.
            return true;
        }
    }
}
