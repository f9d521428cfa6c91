/*
 * Reads and writes sandbox restore settings in a relational store through a query builder, turning
 * each joined row of setting, host and credential columns into a SandboxRestoreSetting. Most reads
 * follow one pattern: build a SELECT with left joins to the host and credential tables, optionally
 * drop rows whose host is flagged removed, then run Map per row, attach credentials by credential
 * type, and attach the backup schedule through the schedule repository. Writes go through
 * MapSandboxRestoreSettingValues, the single column map for both insert and update, and
 * credentials are written through the credential repository before the setting row. Every command
 * is created from Context, while the database field supplies the query builder and the per-column
 * parsing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Schema = Lannoto.Providers.Config.Helpers.Schema;
using Utilities = Lannoto.Contracts.Mappers.Helpers.Utilities;


namespace Lannoto.Providers.Config.Repositories
{
    /// <summary>
    /// Repository for sandbox restore settings, exposed through both the full and the read
    /// interface. The base class supplies Context, which creates commands and holds the tracer, and
    /// RepositoryProvider, which hands out the schedule, credential and protected-data repositories
    /// used below.
    /// </summary>
    public class SandboxRestoreSettings : Repository<SandboxRestoreSetting>, ISandboxRestoreSettings, ISandboxRestoreSettingsRead
    {
        /// <summary>
        /// Database abstraction used for two jobs here: building SQL through GetQueryBuilder and
        /// converting raw column values through ParseDataRowMember. Commands themselves are created
        /// from Context, not from this field.
        /// </summary>
        private readonly IDatabase database;

        public SandboxRestoreSettings(IDatabaseContext context, IDatabase database,
            IRepositoryProvider repositoryProvider) :
            base(context, repositoryProvider)
        {
            // Fails fast on a missing database, since every query and every column parse in this
            // class goes through it; context and provider are handed to the base constructor
            // without a check here.
            if (database == null) { throw new System.ArgumentNullException("database"); }
            this.database = database;
        }

        /// <summary>
        /// Copies the setting's own columns, plus the joined host label and name, from the current
        /// row into the supplied object. Callers create a new object per row and attach credentials
        /// afterwards, because the credential type decides which credential class is built.
        /// </summary>
        protected override void Map(IDataRecord record, SandboxRestoreSetting sandboxRestoreSetting)
        {
            sandboxRestoreSetting.ID = database.ParseDataRowMember<string>(record[Schema.SandboxRestoreSetting.SandboxRestoreSettingId.Name]);
            sandboxRestoreSetting.RestoreToHostId = database.ParseDataRowMember<string>(record[Schema.SandboxRestoreSetting.RestoreToHostFk.Name]);
            sandboxRestoreSetting.Comments = database.ParseDataRowMember<string>(record[Schema.SandboxRestoreSetting.Comments.Name]);
            // The type column is read as text and parsed case-insensitively. Writes store the enum
            // as an int, so the text is usually a number, which Enum.Parse also accepts: a stored
            // 2 becomes "2" and then the member with value 2. Non-numeric text that names no
            // member makes Enum.Parse throw.
            sandboxRestoreSetting.SandboxRestoreType = (Contracts.Data.SandboxRestore.SandboxRestoreType)System.Enum.Parse(typeof(Contracts.Data.SandboxRestore.SandboxRestoreType), database.ParseDataRowMember<string>(record[Schema.SandboxRestoreSetting.SandboxRestoreType.Name]), true);
            // The AutoDeleteDays column fills the AutoDelayDays property; the write map pairs the
            // same two names, so values round-trip between them.
            sandboxRestoreSetting.AutoDelayDays = database.ParseDataRowMember<int>(record[Schema.SandboxRestoreSetting.AutoDeleteDays.Name]);
            sandboxRestoreSetting.RestoreToLocation = database.ParseDataRowMember<string>(record[Schema.SandboxRestoreSetting.RestoreToLocation.Name]);
            sandboxRestoreSetting.RestoreToDatastore = database.ParseDataRowMember<string>(record[Schema.SandboxRestoreSetting.RestoreToDatastore.Name]);
            sandboxRestoreSetting.RestoreToUnconfiguredHostAddress = database.ParseDataRowMember<string>(record[Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostAddress.Name]);
            sandboxRestoreSetting.RestoreToUnconfiguredHostAuthToken = database.ParseDataRowMember<string>(record[Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostAuthToken.Name]);
            sandboxRestoreSetting.RestoreToUnconfiguredHostLabel = database.ParseDataRowMember<string>(record[Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostLabel.Name]);
            sandboxRestoreSetting.RestoreToUnconfiguredHostName = database.ParseDataRowMember<string>(record[Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostName.Name]);
            sandboxRestoreSetting.RestoreToUnconfiguredHostSsoAddress = database.ParseDataRowMember<string>(record[Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostSsoAddress.Name]);
            sandboxRestoreSetting.RestoreToUnconfiguredHostSsoCertificatePath = database.ParseDataRowMember<string>(record[Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostSsoCertificatePath.Name]);
            sandboxRestoreSetting.RestoreToUnconfiguredHostSsoCertificatePrivateKeyPassword = database.ParseDataRowMember<string>(record[Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostSsoCertificatePrivateKeyPassword.Name]);
            // Always false on read: the write map has no column for this flag, so nothing in the
            // row can restore it.
            sandboxRestoreSetting.RestoreToUnconfiguredHostSsoUseDefaultCertificate = false;
            // These two come from the left-joined host table, so for a setting with no matching
            // host they are read from null host columns.
            sandboxRestoreSetting.RestoreToHostLabel = database.ParseDataRowMember<string>(record[Schema.Host.HostLabel.Name]);
            sandboxRestoreSetting.RestoreToHostName = database.ParseDataRowMember<string>(record[Schema.Host.HostName.Name]);
            // The ports column holds integers joined by '|', as written by
            // MapSandboxRestoreSettingValues, so "80|443" becomes [80, 443]. An empty or null
            // column gives null rather than an empty list, and a non-numeric piece makes
            // Convert.ToInt32 throw FormatException.
            sandboxRestoreSetting.RestoreToUnconfiguredHostPorts = !string.IsNullOrEmpty(database.ParseDataRowMember<string>(record[Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostPorts.Name]))
                ? database.ParseDataRowMember<string>(record[Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostPorts.Name]).Split('|').ToList().ConvertAll(Convert.ToInt32)
                : null;
            
            // Loads the linked backup schedule, one repository lookup per mapped row. Rebinding
            // the parameter has no effect on the caller's reference, but the helper mutates and
            // returns that same object, so the caller's instance carries the schedule.
            sandboxRestoreSetting = MapBackupScheduleForSandboxRestoreSetting(record, sandboxRestoreSetting);
        }
        
        /// <summary>
        /// Resolves the BackupScheduleFk column of the current row to a schedule object through
        /// IBackupSchedules and stores it on the setting, returning the same instance. The
        /// repository is fetched from the provider on every call, so once per mapped row.
        /// </summary>
        protected SandboxRestoreSetting MapBackupScheduleForSandboxRestoreSetting(IDataRecord record, SandboxRestoreSetting sandboxRestoreSetting)
        {
            IBackupSchedules backupScheduleRepo = RepositoryProvider.GetRepository<IBackupSchedules>();
            
            // A null or empty foreign key is passed to Get unchanged; what comes back for it is up
            // to the schedule repository.
            sandboxRestoreSetting.BackupSchedule = backupScheduleRepo.Get(database.ParseDataRowMember<string>(record[Schema.SandboxRestoreSetting.BackupScheduleFk.Name]));

            return sandboxRestoreSetting;
        }
        
        /// <summary>
        /// Builds a user-account credential from the joined credential columns. The password column
        /// holds the ID of a protected-data entry, not the password itself: an empty or null ID
        /// leaves the password as an empty string, otherwise the text is fetched from
        /// IProtectedDatas. The remaining constructor arguments are fixed values.
        /// </summary>
        protected void MapUserAccountCredentials(IDataRecord record, SandboxRestoreSetting sandboxRestoreSetting)
        {
            var protectedDatas = RepositoryProvider.GetRepository<IProtectedDatas>();
        
            string password = "";
            string passwordProtectedId = database.ParseDataRowMember<string>(record[Schema.Credential.Password.Name]);
            if (!string.IsNullOrEmpty(passwordProtectedId))
            {
                // GetValue returns an entry whose Value holds the password text; how a missing
                // entry behaves is up to that repository.
                password = protectedDatas.GetValue(passwordProtectedId).Value;
            }
                        
            sandboxRestoreSetting.RestoreToUnconfiguredHostCredentials = new Vmb.SharedContracts.Data.Config.UserAccountCredential(
                database.ParseDataRowMember<string>(record[Schema.Credential.CredentialId.Name]),
                database.ParseDataRowMember<string>(record[Schema.Credential.Username.Name]),
                password,
                Vmb.SharedContracts.Data.Config.HashType.NoHash, 0, true);
        }

        /// <summary>
        /// Same password resolution as MapUserAccountCredentials, but builds a network credential
        /// that also carries the Domain column from the joined credential row.
        /// </summary>
        protected void MapNetworkCredential(IDataRecord record, SandboxRestoreSetting sandboxRestoreSetting)
        {
            var protectedDatas = RepositoryProvider.GetRepository<IProtectedDatas>();

            string password = "";
            string passwordProtectedId = database.ParseDataRowMember<string>(record[Schema.Credential.Password.Name]);
            if (!string.IsNullOrEmpty(passwordProtectedId))
            {
                password = protectedDatas.GetValue(passwordProtectedId).Value;
            }


            sandboxRestoreSetting.RestoreToUnconfiguredHostCredentials = new Vmb.SharedContracts.Data.Config.NetworkCredential(
                database.ParseDataRowMember<string>(record[Schema.Credential.CredentialId.Name]),
                database.ParseDataRowMember<string>(record[Schema.Credential.Username.Name]),
                password,
                database.ParseDataRowMember<string>(record[Schema.Credential.Domain.Name]));
        }
        
        /// <summary>
        /// Returns the setting with the given ID, with host names, credentials and backup schedule.
        /// The loop returns on the first row read. With no match, or when the only match has a
        /// removed host and includeRemovedHosts is false, the result is the setting constructed at
        /// the top, never null, so callers cannot test for null to detect absence.
        /// </summary>
        public SandboxRestoreSetting Get(string sandboxRestoreId, bool includeRemovedHosts = false)
        {
            SandboxRestoreSetting sandboxRestoreSetting = new SandboxRestoreSetting();
            
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.SandboxRestoreSetting.TableName);
            // Left joins keep settings that have no host or no credentials; their host and
            // credential columns come back null, which the removed-host filter and the
            // credential-type check below account for.
            queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Host.TableName, Schema.Host.HostId.Name, Comparison.Equals, Schema.SandboxRestoreSetting.TableName, Schema.SandboxRestoreSetting.RestoreToHostFk.Name);
            queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.SandboxRestoreSetting.TableName, Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostCredentialsFk.Name);
            queryBuilder.AddWhere(Schema.SandboxRestoreSetting.SandboxRestoreSettingId.Name, Comparison.Equals, sandboxRestoreId);

            // The host table is left-joined, so a setting without a host has null host columns.
            // The filter keeps rows whose Removed is null for that reason.
            if (!includeRemovedHosts)
            {
                // Together the two clauses read Removed IS NULL OR Removed <> 1: a host with
                // Removed 0 passes, one with Removed 1 is dropped, and a setting with no host is
                // kept.
                WhereClause whereClause = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null, ComparisonMode.SqliteDefault);
                whereClause.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1, ComparisonMode.SqliteDefault);
                queryBuilder.AddWhere(whereClause);
            }

            string query = queryBuilder.BuildQuery("Get");

            using (var command = Context.CreateCommand())
            {
                command.CommandText = query;
                // Returning from inside the loop still disposes the reader and the command,
                // because the using blocks unwind on return.
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // A fresh object per row keeps Map from carrying values over from earlier
                        // rows; here only the first row is ever mapped because of the return
                        // below.
                        sandboxRestoreSetting = new SandboxRestoreSetting();
                        Map(reader, sandboxRestoreSetting);

                        // An empty type means no credential row matched the left join, so neither
                        // credential mapper runs. A non-empty type is parsed case-insensitively:
                        // UserAccount and Network are mapped, any other defined type gets no
                        // credentials, and unknown text makes Enum.Parse throw.
                        if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name])))
                        {
                            switch ((Vmb.SharedContracts.Data.Config.CredentialTypes)System.Enum.Parse(typeof(Vmb.SharedContracts.Data.Config.CredentialTypes), database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]), true))
                            {
                                case Vmb.SharedContracts.Data.Config.CredentialTypes.UserAccount:
                                MapUserAccountCredentials(reader, sandboxRestoreSetting);
                                break;
                        
                        
                                case Vmb.SharedContracts.Data.Config.CredentialTypes.Network:
                                MapNetworkCredential(reader, sandboxRestoreSetting);
                                break;
                            }
                        }
                        
                        return sandboxRestoreSetting;
                    }
                }
            }

            // Reached only when no row was read, returning the empty setting created at the top.
            return sandboxRestoreSetting;
        }

        /// <summary>
        /// Returns every setting in the order the reader yields them, each with host names,
        /// credentials and backup schedule. With includeRemovedHosts false, settings whose host is
        /// flagged removed are dropped, but settings with no host stay. The list is complete before
        /// returning, so the reader and command are already closed.
        /// </summary>
        public IEnumerable<SandboxRestoreSetting> Get(bool includeRemovedHosts = false)
        {
            List<SandboxRestoreSetting> sandboxRestoreSettings = new List<SandboxRestoreSetting>();

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.SandboxRestoreSetting.TableName);
            queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Host.TableName, Schema.Host.HostId.Name, Comparison.Equals, Schema.SandboxRestoreSetting.TableName, Schema.SandboxRestoreSetting.RestoreToHostFk.Name);
            queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.SandboxRestoreSetting.TableName, Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostCredentialsFk.Name);

            // Same Removed IS NULL OR Removed <> 1 pair as the single-setting overload.
            if (!includeRemovedHosts)
            {
                WhereClause whereClause = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null, ComparisonMode.SqliteDefault);
                whereClause.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1, ComparisonMode.SqliteDefault);
                queryBuilder.AddWhere(whereClause);    
            }

            string query = queryBuilder.BuildQuery("Get");

            using (var command = Context.CreateCommand())
            {
                command.CommandText = query;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        SandboxRestoreSetting sandboxRestoreSetting = new SandboxRestoreSetting();
                        // Map triggers a schedule repository lookup per row, so this query costs
                        // one extra repository call per setting returned.
                        Map(reader, sandboxRestoreSetting);

                        if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name])))
                        {
                            switch ((Vmb.SharedContracts.Data.Config.CredentialTypes)System.Enum.Parse(typeof(Vmb.SharedContracts.Data.Config.CredentialTypes), database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]), true))
                            {
                                case Vmb.SharedContracts.Data.Config.CredentialTypes.UserAccount:
                                MapUserAccountCredentials(reader, sandboxRestoreSetting);
                                break;
                        
                        
                                case Vmb.SharedContracts.Data.Config.CredentialTypes.Network:
                                MapNetworkCredential(reader, sandboxRestoreSetting);
                                break;
                            }
                        }
                        
                        sandboxRestoreSettings.Add(sandboxRestoreSetting);
                    }
                }
            }

            return sandboxRestoreSettings;
        }
        
        /// <summary>
        /// Builds flat display records for all settings whose host is not removed, with schedule
        /// details and a label, sorted by start time. Unlike the other reads it always applies the
        /// removed-host filter, joins the backup schedule instead of the credential table, and
        /// reads every field straight from the row rather than through Map or the repositories. vms
        /// maps a setting ID to its virtual machines; entries for IDs not in the result are
        /// ignored.
        /// </summary>
        public IEnumerable<SandboxRestoreSettingSafeBrief> GetBrief(Dictionary<string, List<SummaryVirtualMachineBaseBrief>> vms)
        {
            List<SandboxRestoreSettingSafeBrief> configList = new List<SandboxRestoreSettingSafeBrief>();

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.SandboxRestoreSetting.TableName);
            queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Host.TableName,
                Schema.Host.HostId.Name, Comparison.Equals,
                Schema.SandboxRestoreSetting.TableName,
                Schema.SandboxRestoreSetting.RestoreToHostFk.Name);
            // Left-joining the schedule keeps settings whose schedule row is missing; their
            // schedule columns come back null.
            queryBuilder.AddJoin(JoinType.LeftJoin,
                Schema.BackupSchedule.TableName,
                Schema.BackupSchedule.BackupScheduleId.Name,
                Comparison.Equals,
                Schema.SandboxRestoreSetting.TableName,
                Schema.SandboxRestoreSetting.BackupScheduleFk.Name);

            // No parameter here: removed hosts are always excluded, using the same IS NULL OR <> 1
            // pair.
            WhereClause whereClause = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null, ComparisonMode.SqliteDefault);
            whereClause.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1, ComparisonMode.SqliteDefault);
            queryBuilder.AddWhere(whereClause); 

            string query = queryBuilder.BuildQuery("GetBrief");
            
            using (var command = Context.CreateCommand())
            {
                command.CommandText = query;
                using (var reader = command.ExecuteReader())
                {

                    while (reader.Read())
                    {
                        var setting = new SandboxRestoreSettingSafeBrief();
                        setting.Id = database.ParseDataRowMember<string>(reader[Schema.SandboxRestoreSetting.SandboxRestoreSettingId.Name]);
                        
                        setting.RestoreToHostId = database.ParseDataRowMember<string>(reader[Schema.SandboxRestoreSetting.RestoreToHostFk.Name]);
                        setting.Comments = database.ParseDataRowMember<string>(reader[Schema.SandboxRestoreSetting.Comments.Name]);
                        // Parsed into the enum and turned back to text, so a stored number leaves
                        // as the member name when the value is defined, which is the form the
                        // brief record carries.
                        setting.SandboxRestoreType = ((Contracts.Data.SandboxRestore.SandboxRestoreType) System.Enum.Parse(typeof(Contracts.Data.SandboxRestore.SandboxRestoreType), database.ParseDataRowMember<string>(reader[Schema.SandboxRestoreSetting.SandboxRestoreType.Name]),true)).ToString();
                        setting.AutoDelayDays = database.ParseDataRowMember<int>(reader[Schema.SandboxRestoreSetting.AutoDeleteDays.Name]);
                        setting.RestoreToLocation = database.ParseDataRowMember<string>(reader[Schema.SandboxRestoreSetting.RestoreToLocation.Name]);
                        setting.RestoreToDatastore = database.ParseDataRowMember<string>(reader[Schema.SandboxRestoreSetting.RestoreToDatastore.Name]);
                        // HostType is taken from the schedule row, not from the host table.
                        setting.HostType = database.ParseDataRowMember<int>(reader[Schema.BackupSchedule.ScheduleHostType.Name]);
                        
                        setting.RestoreToHostLabel = database.ParseDataRowMember<string>(reader[Schema.Host.HostLabel.Name]);
                        setting.RestoreToHostName = database.ParseDataRowMember<string>(reader[Schema.Host.HostName.Name]);
                        
                        
                        setting.BackupScheduleId = database.ParseDataRowMember<string>(reader[Schema.BackupSchedule.BackupScheduleId.Name]);
                        // Day columns hold day numbers joined by '|'; an empty or null column
                        // yields null, not an empty list. The pieces stay strings here and are
                        // converted to DayOfWeek only when the label is built.
                        setting.PrimaryDays = !string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.BackupSchedule.Days.Name]))
                            ? database.ParseDataRowMember<string>(reader[Schema.BackupSchedule.Days.Name]).Split('|').ToList()
                            : null;
                        setting.SecondaryDays = !string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.BackupSchedule.SecondaryDays.Name]))
                            ? database.ParseDataRowMember<string>(reader[Schema.BackupSchedule.SecondaryDays.Name]).Split('|').ToList()
                            : null;
                        // Start time is built from the hour and minute columns with zero seconds:
                        // hour 2 and minute 30 give "02:30:00" for display and 150 total minutes
                        // for SortStartTime, the key of the final sort.
                        TimeSpan startTime = new TimeSpan(database.ParseDataRowMember<int>(reader[Schema.BackupSchedule.StartHour.Name]), database.ParseDataRowMember<int>(reader[Schema.BackupSchedule.StartMinute.Name]), 0);
                        setting.StartTime = startTime.ToString();
                        setting.SortStartTime = startTime.TotalMinutes;

                        // Enum.GetName returns null when the parsed value is not a defined
                        // ScheduleType member, so ScheduleType can be null in the brief.
                        Vmb.SharedContracts.Data.Config.ScheduleType scheduleType = database.ParseDataRowMember<Vmb.SharedContracts.Data.Config.ScheduleType>(reader[Schema.BackupSchedule.ScheduleType.Name], true);
                        setting.ScheduleType = System.Enum.GetName(typeof(Vmb.SharedContracts.Data.Config.ScheduleType), scheduleType);
                        setting.Enabled = database.ParseDataRowMember<bool>(reader[Schema.BackupSchedule.Enabled.Name]);
                        setting.DayOfMonth = database.ParseDataRowMember<int>(reader[Schema.BackupSchedule.DayOfMonth.Name]);
                        setting.SecondaryMonthly = database.ParseDataRowMember<bool>(reader[Schema.BackupSchedule.SecondaryMonthly.Name]);

                        configList.Add(setting);
                        // Null day lists become empty sequences, and each day string is cast using
                        // DayOfWeek numbering, where 0 is Sunday, so "1|3" means Monday and
                        // Wednesday. A non-numeric piece makes Convert.ToInt32 throw. The helper
                        // returns the full label and hands back the primary and secondary parts
                        // through out parameters.
                        setting.Label = Utilities.FormatScheduleLabel(scheduleType, startTime, (setting.PrimaryDays ?? Enumerable.Empty<string>()).Select(s => (DayOfWeek)Convert.ToInt32(s)), (setting.SecondaryDays ?? Enumerable.Empty<string>()).Select(s => (DayOfWeek)Convert.ToInt32(s)), setting.DayOfMonth, setting.SecondaryMonthly, out var primaryLabel, out var secondaryLabel);
                        setting.PrimaryLabel = primaryLabel;
                        setting.SecondaryLabel = secondaryLabel;

                        // The caller's list is sorted in place by VM name and then attached, so
                        // the caller's dictionary sees the new order and the brief holds that same
                        // list instance.
                        if (vms.ContainsKey(setting.Id))
                        {
                            vms[setting.Id].Sort(
       delegate (SummaryVirtualMachineBaseBrief x, SummaryVirtualMachineBaseBrief y)
       {
           return x.VirtualMachineName.CompareTo(y.VirtualMachineName);
       }
   );
                            setting.VirtualMachines = vms[setting.Id];
                        }
                    }
                }
            }

            // Sorted ascending by minutes after midnight, so a 01:00 schedule (60) comes before a
            // 22:30 one (1350). List.Sort is not stable, so settings with equal start times may
            // come out in any order.
            configList.Sort(
                delegate (SandboxRestoreSettingSafeBrief set1
                        , SandboxRestoreSettingSafeBrief set2)
                {
                    return set1.SortStartTime.CompareTo(set2.SortStartTime);
                }
                );

            return configList;
        }

        /// <summary>
        /// Finds the setting attached to the given backup schedule. Every matching row is mapped
        /// and replaces the previous one, so when several settings share the schedule the last row
        /// read wins; with no match the setting constructed at the top is returned, never null.
        /// </summary>
        public SandboxRestoreSetting GetByBackupScheduleId(string backupScheduleId, bool includeRemovedHosts = false)
        {
            SandboxRestoreSetting sandboxRestoreSetting = new SandboxRestoreSetting();
            
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.SandboxRestoreSetting.TableName);
            // Inner join here, unlike Get, so a setting whose schedule row does not exist is never
            // returned.
            queryBuilder.AddJoin(JoinType.InnerJoin, Schema.BackupSchedule.TableName, Schema.BackupSchedule.BackupScheduleId.Name, Comparison.Equals, Schema.SandboxRestoreSetting.TableName, Schema.SandboxRestoreSetting.BackupScheduleFk.Name);
            queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Host.TableName, Schema.Host.HostId.Name, Comparison.Equals, Schema.SandboxRestoreSetting.TableName, Schema.SandboxRestoreSetting.RestoreToHostFk.Name);
            queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.SandboxRestoreSetting.TableName, Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostCredentialsFk.Name);
            queryBuilder.AddWhere(Schema.SandboxRestoreSetting.BackupScheduleFk.Name, Comparison.Equals, backupScheduleId);

            if (!includeRemovedHosts)
            {
                WhereClause whereClause = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null, ComparisonMode.SqliteDefault);
                whereClause.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1, ComparisonMode.SqliteDefault);
                queryBuilder.AddWhere(whereClause);
            }

            string query = queryBuilder.BuildQuery("GetByBackupScheduleId");

            using (var command = Context.CreateCommand())
            {
                command.CommandText = query;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        sandboxRestoreSetting = new SandboxRestoreSetting();
                        Map(reader, sandboxRestoreSetting);

                        if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name])))
                        {
                            switch ((Vmb.SharedContracts.Data.Config.CredentialTypes)System.Enum.Parse(typeof(Vmb.SharedContracts.Data.Config.CredentialTypes), database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]), true))
                            {
                                case Vmb.SharedContracts.Data.Config.CredentialTypes.UserAccount:
                                MapUserAccountCredentials(reader, sandboxRestoreSetting);
                                break;
                        
                        
                                case Vmb.SharedContracts.Data.Config.CredentialTypes.Network:
                                MapNetworkCredential(reader, sandboxRestoreSetting);
                                break;
                            }
                        }

                        // Assigns BackupSchedule again from the same foreign-key column that Map
                        // already used.
                        sandboxRestoreSetting = MapBackupScheduleForSandboxRestoreSetting(reader, sandboxRestoreSetting);
                    }
                }
            }

            return sandboxRestoreSetting;
        }
        
        /// <summary>
        /// Returns the settings whose backup schedule has the given virtual machine as a
        /// subscriber, walking setting to schedule to subscriber with inner joins, so settings
        /// without subscribers drop out. One setting is produced per matching row, each with
        /// credentials and schedule attached.
        /// </summary>
        public IEnumerable<SandboxRestoreSetting> GetByVirtualMachineDbId(string virtualMachineDbId, bool includeRemovedHosts = false)
        {
            var sandboxRestoreSettings = new List<SandboxRestoreSetting>();
            
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.SandboxRestoreSetting.TableName);
            queryBuilder.AddJoin(JoinType.InnerJoin,
                Schema.BackupSchedule.TableName,
                Schema.BackupSchedule.BackupScheduleId.Name,
                Comparison.Equals,
                Schema.SandboxRestoreSetting.TableName,
                Schema.SandboxRestoreSetting.BackupScheduleFk.Name);
            // Subscriber rows are joined on the schedule, so a schedule with several subscribers
            // yields one row per subscriber before the VM filter narrows them.
            queryBuilder.AddJoin(JoinType.InnerJoin,
                Schema.ScheduleSubscriber.TableName,
                Schema.ScheduleSubscriber.BackupScheduleFk.Name,
                Comparison.Equals,
                Schema.BackupSchedule.TableName,
                Schema.BackupSchedule.BackupScheduleId.Name);
            queryBuilder.AddJoin(JoinType.LeftJoin,
                Schema.Host.TableName,
                Schema.Host.HostId.Name,
                Comparison.Equals,
                Schema.SandboxRestoreSetting.TableName,
                Schema.SandboxRestoreSetting.RestoreToHostFk.Name);
            queryBuilder.AddJoin(JoinType.LeftJoin, Schema.Credential.TableName, Schema.Credential.CredentialId.Name, Comparison.Equals, Schema.SandboxRestoreSetting.TableName, Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostCredentialsFk.Name);
            // The filter matches the subscriber table's VmFk column against the given ID.
            queryBuilder.AddWhere(Schema.ScheduleSubscriber.VmFk.Name, Comparison.Equals, virtualMachineDbId);

            if (!includeRemovedHosts)
            {
                WhereClause whereClause = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null, ComparisonMode.SqliteDefault);
                whereClause.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1, ComparisonMode.SqliteDefault);
                queryBuilder.AddWhere(whereClause);
            }

            string query = queryBuilder.BuildQuery("GetByVirtualMachineDbId");

            using (var command = Context.CreateCommand())
            {
                command.CommandText = query;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var sandboxRestoreSetting = new SandboxRestoreSetting();
                        Map(reader, sandboxRestoreSetting);

                        if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name])))
                        {
                            switch ((Vmb.SharedContracts.Data.Config.CredentialTypes)System.Enum.Parse(typeof(Vmb.SharedContracts.Data.Config.CredentialTypes), database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]), true))
                            {
                                case Vmb.SharedContracts.Data.Config.CredentialTypes.UserAccount:
                                MapUserAccountCredentials(reader, sandboxRestoreSetting);
                                break;
                        
                        
                                case Vmb.SharedContracts.Data.Config.CredentialTypes.Network:
                                MapNetworkCredential(reader, sandboxRestoreSetting);
                                break;
                            }
                        }

                        sandboxRestoreSetting = MapBackupScheduleForSandboxRestoreSetting(reader, sandboxRestoreSetting);
                        sandboxRestoreSettings.Add(sandboxRestoreSetting);
                    }
                }
            }

            return sandboxRestoreSettings;
        }

        /// <summary>
        /// Loads all settings with Get's default removed-host filter and builds their subscription
        /// map.
        /// </summary>
        public Dictionary<SandboxRestoreSetting, List<string>> GetSandboxRestoreScheduleSubscriptions()
        {
            IEnumerable<SandboxRestoreSetting> sandboxRestoreSettings = Get();
            return GetSandboxRestoreScheduleSubscriptions(sandboxRestoreSettings.ToList());
        }
        
        /// <summary>
        /// Maps each given setting to the distinct virtual machine IDs subscribed to its backup
        /// schedule. Every setting starts with an empty list, so settings without subscribers still
        /// appear. Passing the same instance twice makes Dictionary.Add throw. Example: A on
        /// schedule S1 and B on S2, with subscriber rows (S1, vm1), (S1, vm2), (S1, vm1) and (S2,
        /// vm1), gives A: [vm1, vm2] and B: [vm1].
        /// </summary>
        public Dictionary<SandboxRestoreSetting, List<string>> GetSandboxRestoreScheduleSubscriptions(List<SandboxRestoreSetting> settings)
        {
            var subscriptions = new Dictionary<SandboxRestoreSetting, List<string>>();
            foreach (SandboxRestoreSetting setting in settings)
            {
                subscriptions.Add(setting, new List<string>());
            }

            List<string> scheduleIds = new List<string>();
            // Schedule IDs come from the settings' loaded BackupSchedule objects, so a setting
            // with a null BackupSchedule throws NullReferenceException here.
            scheduleIds.AddRange(settings.Select(setting => setting.BackupSchedule.ID));
            
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.SandboxRestoreSetting.TableName);
            // Inner joins from setting to schedule to subscriber give one row per setting and
            // subscribing VM. No removed-host filter is added here, so the input list alone
            // decides which settings count.
            queryBuilder.AddJoin(JoinType.InnerJoin,
                Schema.BackupSchedule.TableName,
                Schema.BackupSchedule.BackupScheduleId.Name,
                Comparison.Equals,
                Schema.SandboxRestoreSetting.TableName,
                Schema.SandboxRestoreSetting.BackupScheduleFk.Name);
            
            queryBuilder.AddJoin(JoinType.InnerJoin,
                Schema.ScheduleSubscriber.TableName,
                Schema.ScheduleSubscriber.BackupScheduleFk.Name,
                Comparison.Equals,
                Schema.BackupSchedule.TableName,
                Schema.BackupSchedule.BackupScheduleId.Name);

            queryBuilder.AddJoin(JoinType.LeftJoin,
                Schema.Host.TableName,
                Schema.Host.HostId.Name,
                Comparison.Equals,
                Schema.SandboxRestoreSetting.TableName,
                Schema.SandboxRestoreSetting.RestoreToHostFk.Name);
            
            queryBuilder.AddJoin(JoinType.LeftJoin,
                Schema.Credential.TableName,
                Schema.Credential.CredentialId.Name,
                Comparison.Equals,
                Schema.SandboxRestoreSetting.TableName,
                Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostCredentialsFk.Name);

            // The column is qualified with the subscriber table name so it refers to that table
            // among the joined ones. The IN list is built here: each ID is wrapped in single
            // quotes, embedded quotes are doubled and null becomes empty, so the IDs a and o'b
            // become 'a','o''b'.
            queryBuilder.AddWhere(Schema.ScheduleSubscriber.TableName + "." + Schema.ScheduleSubscriber.BackupScheduleFk.Name,
                Comparison.In,
                string.Join(",", scheduleIds.Select(s => $"'{(s ?? string.Empty).Replace("'", "''")}'" ).ToArray()));

            string query = queryBuilder.BuildQuery("GetSandboxRestoreScheduleSubscriptions");

            using (var command = Context.CreateCommand())
            {
                command.CommandText = query;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var sandboxRestoreSetting = new SandboxRestoreSetting();
                        
                        Map(reader, sandboxRestoreSetting);
                        if (!string.IsNullOrEmpty(database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name])))
                        {
                            switch ((Vmb.SharedContracts.Data.Config.CredentialTypes)System.Enum.Parse(typeof(Vmb.SharedContracts.Data.Config.CredentialTypes), database.ParseDataRowMember<string>(reader[Schema.Credential.Type.Name]), true))
                            {
                                case Vmb.SharedContracts.Data.Config.CredentialTypes.UserAccount:
                                MapUserAccountCredentials(reader, sandboxRestoreSetting);
                                break;
                        
                        
                                case Vmb.SharedContracts.Data.Config.CredentialTypes.Network:
                                MapNetworkCredential(reader, sandboxRestoreSetting);
                                break;
                            }
                        }

                        // Only the row's setting ID and its VmFk column are used below; the mapped
                        // object itself is not stored.
                        sandboxRestoreSetting = MapBackupScheduleForSandboxRestoreSetting(reader, sandboxRestoreSetting);
                        
                        string vmId = database.ParseDataRowMember<string>(reader[Schema.ScheduleSubscriber.VmFk.Name]);

                        KeyValuePair<SandboxRestoreSetting, List<string>> keyValuePair = new KeyValuePair<SandboxRestoreSetting, List<string>>(null, null);
                        // Keys are the caller's objects, and the object mapped from this row is a
                        // different instance, so the matching key is found by comparing IDs in a
                        // linear scan.
                        foreach (var pair in subscriptions)
                        {
                            if (pair.Key.ID == sandboxRestoreSetting.ID)
                            {
                                keyValuePair = pair;
                                break;
                            }
                        }

                        // A null key after the scan means the row's setting ID matched no input
                        // setting, for example another setting sharing a listed schedule; that
                        // raises an exception with a fixed code.
                        if (keyValuePair.Key == null)
                        {
                            throw new Exception("ALTERR_STUB");
                        }

// ReSharper disable once PossibleNullReferenceException
                        if (!subscriptions[keyValuePair.Key].Contains(vmId))
                        {
                            subscriptions[keyValuePair.Key].Add(vmId);
                        }
                    }
                }
            }

            return subscriptions;
        }

        /// <summary>
        /// Inserts one setting and returns its ID, assigning a new GUID when the ID is null or
        /// empty; the caller's object is modified in place. BackupSchedule must be set, since the
        /// value map reads its ID. Database errors surface as exceptions from ExecuteNonQuery.
        /// </summary>
        public string Create(SandboxRestoreSetting sandboxRestoreSetting)
        {
            // Credentials are created first, with a GUID assigned when they have none, so their ID
            // is already set when MapSandboxRestoreSettingValues copies it into the credentials
            // foreign-key column of the insert.
            if (sandboxRestoreSetting.RestoreToUnconfiguredHostCredentials != null)
            {
                var credentialsRepo = RepositoryProvider.GetRepository<ICredentials>();
            
                if (string.IsNullOrEmpty(sandboxRestoreSetting.RestoreToUnconfiguredHostCredentials.ID))
                {
                    sandboxRestoreSetting.RestoreToUnconfiguredHostCredentials.ID = System.Guid.NewGuid().ToString();
                }

                credentialsRepo.Create(sandboxRestoreSetting.RestoreToUnconfiguredHostCredentials);
            }
            
            if (string.IsNullOrEmpty(sandboxRestoreSetting.ID))
            {
                sandboxRestoreSetting.ID = System.Guid.NewGuid().ToString();
            }

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Insert;
            queryBuilder.SelectFromTable(Schema.SandboxRestoreSetting.TableName);
            // The same value map serves Update, so insert and update always write the same column
            // set.
            queryBuilder.Inserts = MapSandboxRestoreSettingValues(sandboxRestoreSetting);
        
            string query = queryBuilder.BuildQuery("Create");
        
            bool completed;
        
            using (var command = Context.CreateCommand())
            {
                command.CommandText = query;
                completed = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out int result);
            }
        
            if (completed)
            {
                Context.Tracer.Debug($"Sandbox Restore Setting: {sandboxRestoreSetting.ID} bas been created", this);
                return sandboxRestoreSetting.ID;
            }
            
            Context.Tracer.Debug($"Sandbox Restore Setting: {sandboxRestoreSetting.ID} could not be created - Command Failed", this);
            throw new Exception("ALTERR_CONFIGREPOS_072");
        }

        /// <summary>
        /// ToList makes every insert run now instead of on enumeration; the first failure throws
        /// and leaves the earlier inserts in place. The returned IDs follow the input order.
        /// </summary>
        public IEnumerable<string> Create(IEnumerable<SandboxRestoreSetting> sandboxRestoreSettings)
        {
            return sandboxRestoreSettings.Select(Create).ToList();
        }
        
        /// <summary>
        /// Detaches every setting that points at the given host by writing an empty string, not
        /// null, into the host foreign key. Such settings then find no host in the left join, so
        /// their host columns read as null and the removed-host filter keeps them. A host ID that
        /// no setting uses updates no rows.
        /// </summary>
        public void UnassignHost(string hostId)
        {
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.SandboxRestoreSetting.TableName);
            queryBuilder.Updates = new Dictionary<string, object>
            {
                {Schema.SandboxRestoreSetting.RestoreToHostFk.Name, string.Empty},
            };
            queryBuilder.AddWhere(Schema.SandboxRestoreSetting.RestoreToHostFk.Name, Comparison.Equals, hostId);

            string query = queryBuilder.BuildQuery("UnassignHost");

            bool completed;

            using (var command = Context.CreateCommand())
            {
                command.CommandText = query;
                completed = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out int result);
            }

            if (completed)
            {
                Context.Tracer.Debug($"Sandbox Restore Settings have been unassigned from Host ID: {hostId}", this);
                return;
            }
            
            Context.Tracer.Debug($"Sandbox Restore Settings could not be unassigned from Host ID: {hostId} - Command Failed", this);
            throw new Exception($"ALTERR_CONFIGREPOS_073|^|{hostId}");
        }

        /// <summary>
        /// Runs one UPDATE per host ID in order; an exception stops the loop with earlier hosts
        /// already detached.
        /// </summary>
        public void UnassignHost(IEnumerable<string> hostIds)
        {
            foreach (string hostId in hostIds)
            {
                UnassignHost(hostId);
            }
        }
        
        /// <summary>
        /// Overwrites every column of the setting row matched by ID, using the same map as Create.
        /// Credentials with an ID are updated through the credential repository first; a
        /// credentials object whose ID is null or empty is not written there, and that empty ID is
        /// what goes into the foreign-key column. BackupSchedule must be non-null for the map.
        /// </summary>
        public void Update(SandboxRestoreSetting sandboxRestoreSetting)
        {
            if (sandboxRestoreSetting.RestoreToUnconfiguredHostCredentials != null && !string.IsNullOrEmpty(sandboxRestoreSetting.RestoreToUnconfiguredHostCredentials.ID))
            {
                RepositoryProvider.GetRepository<ICredentials>().Update(sandboxRestoreSetting.RestoreToUnconfiguredHostCredentials);
            }

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.SandboxRestoreSetting.TableName);
            queryBuilder.Updates = MapSandboxRestoreSettingValues(sandboxRestoreSetting);
            // The ID column is also in the value map, so it is rewritten with the same value it is
            // matched on.
            queryBuilder.AddWhere(Schema.SandboxRestoreSetting.SandboxRestoreSettingId.Name, Comparison.Equals, sandboxRestoreSetting.ID);

            string query = queryBuilder.BuildQuery("Update");

            bool completed;

            using (var command = Context.CreateCommand())
            {
                command.CommandText = query;
                completed = int.TryParse(command.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out int result);
            }

            if (completed)
            {
                Context.Tracer.Debug($"Sandbox Restore Setting ID: {sandboxRestoreSetting.ID} has been updated", this);
                return;
            }
            
            Context.Tracer.Debug($"Sandbox Restore Setting ID: {sandboxRestoreSetting.ID} could not be updated", this);
            throw new Exception("ALTERR_CONFIGREPOS_074");
        }

        /// <summary>
        /// Updates run one by one in input order; a failure leaves the earlier ones applied.
        /// </summary>
        public void Update(IEnumerable<SandboxRestoreSetting> sandboxRestoreSettings)
        {
            foreach (SandboxRestoreSetting sandboxRestoreSetting in sandboxRestoreSettings)
            {
                Update(sandboxRestoreSetting);
            }
        }

        /// <summary>
        /// Loads the setting first, through Get with its default removed-host filter, to learn the
        /// credentials ID, deletes those credentials, then deletes the setting row. A row count of
        /// zero, as for an unknown ID, raises nothing and the trace message is still written.
        /// </summary>
        public void Delete(string sandboxRestoreSettingId)
        {
            SandboxRestoreSetting sandboxRestoreSetting = Get(sandboxRestoreSettingId);

            if (sandboxRestoreSetting.RestoreToUnconfiguredHostCredentials != null)
            {
                RepositoryProvider.GetRepository<ICredentials>().Delete(sandboxRestoreSetting.RestoreToUnconfiguredHostCredentials.ID);
            }
            
            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Delete;
            queryBuilder.SelectFromTable(Schema.SandboxRestoreSetting.TableName);
            queryBuilder.AddWhere(Schema.SandboxRestoreSetting.SandboxRestoreSettingId.Name, Comparison.Equals, sandboxRestoreSettingId);

            string query = queryBuilder.BuildQuery("Delete");

            using (var command = Context.CreateCommand())
            {
                command.CommandText = query;
                command.ExecuteNonQuery();
            }
            
            Context.Tracer.Debug($"Sandbox Restore Setting ID: {sandboxRestoreSettingId} has been deleted", this);
        }

        /// <summary>
        /// Deletes run one by one in input order; an exception stops the loop with earlier settings
        /// already gone.
        /// </summary>
        public void Delete(IEnumerable<string> sandboxRestoreSettingIds)
        {
            foreach (string sandboxRestoreSettingId in sandboxRestoreSettingIds)
            {
                Delete(sandboxRestoreSettingId);
            }
        }

        /// <summary>
        /// Column-to-value map shared by Create, as Inserts, and Update, as Updates. The restore
        /// type is stored as its int value, which Map reads back through Enum.Parse. Ports are
        /// joined with '|' in the invariant culture, so [80, 443] is stored as "80|443"; a null
        /// list stores null and an empty list stores an empty string, and Map reads both back as
        /// null. Null credentials store a null foreign key; a null BackupSchedule throws
        /// NullReferenceException.
        /// </summary>
        private static Dictionary<string, object> MapSandboxRestoreSettingValues(SandboxRestoreSetting sandboxRestoreSetting)
        {
            return new Dictionary<string, object>
            {
                {Schema.SandboxRestoreSetting.SandboxRestoreSettingId.Name, sandboxRestoreSetting.ID},
                {Schema.SandboxRestoreSetting.BackupScheduleFk.Name, sandboxRestoreSetting.BackupSchedule.ID},
                {Schema.SandboxRestoreSetting.RestoreToHostFk.Name, sandboxRestoreSetting.RestoreToHostId},
                {Schema.SandboxRestoreSetting.Comments.Name, sandboxRestoreSetting.Comments},
                {Schema.SandboxRestoreSetting.RestoreToLocation.Name, sandboxRestoreSetting.RestoreToLocation},
                {Schema.SandboxRestoreSetting.RestoreToDatastore.Name, sandboxRestoreSetting.RestoreToDatastore},
                {Schema.SandboxRestoreSetting.SandboxRestoreType.Name, (int)sandboxRestoreSetting.SandboxRestoreType},
                {Schema.SandboxRestoreSetting.AutoDeleteDays.Name, sandboxRestoreSetting.AutoDelayDays},
                {Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostAddress.Name, sandboxRestoreSetting.RestoreToUnconfiguredHostAddress},
                {Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostAuthToken.Name, sandboxRestoreSetting.RestoreToUnconfiguredHostAuthToken},
                {Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostLabel.Name, sandboxRestoreSetting.RestoreToUnconfiguredHostLabel},
                {Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostName.Name, sandboxRestoreSetting.RestoreToUnconfiguredHostName},
                {Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostCredentialsFk.Name, sandboxRestoreSetting.RestoreToUnconfiguredHostCredentials?.ID},
                {Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostSsoAddress.Name, sandboxRestoreSetting.RestoreToUnconfiguredHostSsoAddress},
                {Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostSsoCertificatePath.Name, sandboxRestoreSetting.RestoreToUnconfiguredHostSsoCertificatePath},
                {Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostSsoCertificatePrivateKeyPassword.Name, sandboxRestoreSetting.RestoreToUnconfiguredHostSsoCertificatePrivateKeyPassword},
                {Schema.SandboxRestoreSetting.RestoreToUnconfiguredHostPorts.Name, sandboxRestoreSetting.RestoreToUnconfiguredHostPorts != null ? string.Join("|", sandboxRestoreSetting.RestoreToUnconfiguredHostPorts.Select(x => x.ToString(CultureInfo.InvariantCulture)).ToArray()) : null},
            };
        }
    }
}
