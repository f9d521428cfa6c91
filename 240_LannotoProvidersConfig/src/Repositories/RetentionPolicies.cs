/*
 * Reads and writes retention policy rows, turning database records into RetentionPolicy objects
 * and objects back into column-to-value dictionaries. Most queries are built with a query builder
 * obtained from the injected database, while commands are created from the base repository's
 * Context. The full read left-joins the backup location table so that each policy can carry its
 * location's volume name, pool and a sub-type derived from the location and server type. Inserts
 * and updates share one value map. CreateMissingRetentionPolicy creates policies for retention day
 * counts used in virtual machine backup settings but not yet covered by a mutable policy.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Data.OffsiteBackupLocation;
using Lannoto.Providers.Config.Helpers;
using Lannoto.Store.Contracts;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using Lannoto.Vmb.SharedContracts.Data.Config;
using LocationType = Lannoto.Vmb.SharedContracts.Data.Config.LocationType;
using Schema = Lannoto.Providers.Config.Helpers.Schema;

namespace Lannoto.Providers.Config.Repositories
{
    /// <summary>
    /// Repository over the retention policy table; the base class receives Map as its per-record
    /// mapping.
    /// </summary>
    public class RetentionPolicies : Repository<RetentionPolicy>, IRetentionPolicies
    {
        /// <summary>
        /// Supplies query builders and typed parsing of record values; commands are created from
        /// the base class Context, not from this field.
        /// </summary>
        private readonly IDatabase database;

        /// <summary>
        /// The base constructor runs before these checks, so it receives context and
        /// repositoryProvider before they are tested for null.
        /// </summary>
        public RetentionPolicies(IDatabaseContext context, IDatabase database, IRepositoryProvider repositoryProvider)
            : base(context, repositoryProvider)
        {
            if (context == null)
                throw new ArgumentNullException("context");

            if (database == null)
                throw new ArgumentNullException("database");

            if (repositoryProvider == null)
                throw new ArgumentNullException("repositoryProvider");

            this.database = database;
        }

        #region Private Methods

        /// <summary>
        /// Copies the policy columns from the record into the object. It reads backup location
        /// columns only when BackupLocationIdFk is non-blank, because those columns come from the
        /// location table through the left join in GetRetentionPolicies.
        /// </summary>
        protected override void Map(IDataRecord record, RetentionPolicy retentionPolicy)
        {
            retentionPolicy.Id = database.ParseDataRowMember<string>(record[Schema.RetentionPolicy.Id.Name]);
            retentionPolicy.IsPrimary = database.ParseDataRowMember<bool>(record[Schema.RetentionPolicy.IsPrimary.Name]);
            retentionPolicy.RetentionDays = database.ParseDataRowMember<int>(record[Schema.RetentionPolicy.RetentionDays.Name]);
            retentionPolicy.GfsArchivalPolicy = database.ParseDataRowMember<Vmb.SharedContracts.Data.Cdp.GfsArchivalPolicy>(record[Schema.RetentionPolicy.GfsArchivalPolicy.Name], true);
            retentionPolicy.GfsArchiveWeekly = database.ParseDataRowMember<int>(record[Schema.RetentionPolicy.GfsArchiveWeekly.Name]);
            retentionPolicy.GfsArchiveMonthly = database.ParseDataRowMember<int>(record[Schema.RetentionPolicy.GfsArchiveMonthly.Name]);
            retentionPolicy.GfsArchiveYearly = database.ParseDataRowMember<int>(record[Schema.RetentionPolicy.GfsArchiveYearly.Name]);
            retentionPolicy.CanDelete = database.ParseDataRowMember<bool>(record[Schema.RetentionPolicy.CanDelete.Name]);
            retentionPolicy.IsDefault = database.ParseDataRowMember<bool>(record[Schema.RetentionPolicy.IsDefault.Name]);
            retentionPolicy.IsImmutable = database.ParseDataRowMember<bool>(record[Schema.RetentionPolicy.IsImmutable.Name]);
            retentionPolicy.BackupLocationIdFk = database.ParseDataRowMember<string>(record[Schema.RetentionPolicy.BackupLocationIdFk.Name]);
            // A policy with a null, empty or whitespace location key skips every location column,
            // so its location fields keep whatever values they already had.
            if (!string.IsNullOrWhiteSpace(retentionPolicy.BackupLocationIdFk))
            {
                retentionPolicy.BackupLocationVolumeName = database.ParseDataRowMember<string>(record[Schema.BackupLocation.VolumeName.Name]);
                var type = database.ParseDataRowMember<LocationType>(record[Schema.BackupLocation.LocationType.Name], true);
                retentionPolicy.BackupLocationPoolId = database.ParseDataRowMember<string>(record[Schema.BackupLocation.BackupLocationPoolFk.Name]);
                // Derives the sub-type from two columns: Cloud gives WelleRix, and S3 checks the
                // server type. Any other location type leaves BackupLocationType unset.
                switch (type)
                {
                    case LocationType.Cloud:
                        retentionPolicy.BackupLocationType = SubBackupLocationType.WelleRix;
                        break;
                    case LocationType.S3:
                        // ServerType is read only for S3 locations. S3Object maps to ObjectStorage
                        // and S3Block maps to S3Block; any other server type leaves
                        // BackupLocationType unchanged.
                        var s3type = database.ParseDataRowMember<S3BackupLocationType>(record[Schema.BackupLocation.ServerType.Name], true);
                        if (s3type == S3BackupLocationType.S3Object)
                        {
                            retentionPolicy.BackupLocationType = SubBackupLocationType.ObjectStorage;
                        }
                        else if (s3type == S3BackupLocationType.S3Block)
                        {
                            retentionPolicy.BackupLocationType = SubBackupLocationType.S3Block;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Produces the column-name-to-value map used as the insert values and as the update set.
        /// Id is included, and so is BackupLocationIdFk, but none of the joined location columns,
        /// since those belong to the backup location table.
        /// </summary>
        private static Dictionary<string, object> MapValues(RetentionPolicy retentionPolicy)
        {
            return new Dictionary<string, object>
            {
                { Schema.RetentionPolicy.Id.Name, retentionPolicy.Id },
                { Schema.RetentionPolicy.IsPrimary.Name, retentionPolicy.IsPrimary },
                { Schema.RetentionPolicy.RetentionDays.Name, retentionPolicy.RetentionDays },
                { Schema.RetentionPolicy.GfsArchivalPolicy.Name, retentionPolicy.GfsArchivalPolicy },
                { Schema.RetentionPolicy.GfsArchiveWeekly.Name, retentionPolicy.GfsArchiveWeekly },
                { Schema.RetentionPolicy.GfsArchiveMonthly.Name, retentionPolicy.GfsArchiveMonthly },
                { Schema.RetentionPolicy.GfsArchiveYearly.Name, retentionPolicy.GfsArchiveYearly },
                { Schema.RetentionPolicy.CanDelete.Name, retentionPolicy.CanDelete },
                { Schema.RetentionPolicy.IsDefault.Name, retentionPolicy.IsDefault },
                { Schema.RetentionPolicy.IsImmutable.Name, retentionPolicy.IsImmutable },
                { Schema.RetentionPolicy.BackupLocationIdFk.Name, retentionPolicy.BackupLocationIdFk }
            };
        }

        /// <summary>
        /// Counts rows whose Id equals the given id and returns true when the count is above zero;
        /// the scalar result is converted to an int before the comparison.
        /// </summary>
        public bool PolicyExists(string id)
        {
            var qb = database.GetQueryBuilder();
            qb.QueryType = QueryType.Select;
            qb.SelectCount();
            qb.SelectFromTable(Schema.RetentionPolicy.TableName);
            qb.AddWhere(Schema.RetentionPolicy.Id.Name, Comparison.Equals, id);
            string query = qb.BuildQuery("PolicyExists");
            using (IDbCommand cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }

        #endregion

        #region IRetentionPolicies

        /// <summary>
        /// Returns every policy, each mapped through Map. If the table is empty the result is an
        /// empty list, not null.
        /// </summary>
        public List<RetentionPolicy> GetRetentionPolicies()
        {
            var retentionPolicies = new List<RetentionPolicy>();

            var queryBuilder = database.GetQueryBuilder();
            // Policy columns are taken by FullName, while the four location columns added below
            // are taken by Name.
            var columns = Schema.RetentionPolicy.Fields.Select(x => { return x.FullName; }).ToList();
            columns.Add(Schema.BackupLocation.VolumeName.Name);
            columns.Add(Schema.BackupLocation.ServerType.Name);
            columns.Add(Schema.BackupLocation.LocationType.Name);
            columns.Add(Schema.BackupLocation.BackupLocationPoolFk.Name);
            queryBuilder.SelectColumns(columns.ToArray());
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectFromTable(Schema.RetentionPolicy.TableName);
            // A left join keeps policies without a backup location in the result; their location
            // columns come back empty, and Map then skips them because the key is blank.
            queryBuilder.AddJoin(JoinType.LeftJoin, Schema.BackupLocation.TableName, Schema.BackupLocation.BackupLocationId.Name, Comparison.Equals
                , Schema.RetentionPolicy.TableName, Schema.RetentionPolicy.BackupLocationIdFk.Name);

            var query = queryBuilder.BuildQuery("GetRetentionPolicies");
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var retentionPolicy = new RetentionPolicy();
                        Map(reader, retentionPolicy);
                        retentionPolicies.Add(retentionPolicy);
                    }
                }
            }
            return retentionPolicies;
        }
        /// <summary>
        /// Returns only policies that are neither primary nor immutable. Only the retention policy
        /// table is queried, without the backup location join.
        /// </summary>
        public List<RetentionPolicy> GetSecondaryMutableRetentionPolicies()
        {
			var retentionPolicies = new List<RetentionPolicy>();
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Schema.RetentionPolicy.TableName);
            var columns = Schema.RetentionPolicy.Fields.Select(x => { return x.Name; }).ToList();
            queryBuilder.SelectColumns(columns.ToArray());
            // The two conditions compare the flag columns with 0, so both IsPrimary and
            // IsImmutable must be false for a row to be returned.
            queryBuilder.AddWhere(Schema.RetentionPolicy.IsPrimary.Name, Comparison.Equals, 0);
            queryBuilder.AddWhere(Schema.RetentionPolicy.IsImmutable.Name, Comparison.Equals, 0);
            var query = queryBuilder.BuildQuery("GetSecondaryMutableRetentionPolicies");
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var retentionPolicy = new RetentionPolicy();
                        Map(reader, retentionPolicy);
                        retentionPolicies.Add(retentionPolicy);
                    }
                }
            }
            return retentionPolicies;
        }

        /// <summary>
        /// Inserts one policy using the MapValues columns. The affected-row count is formatted with
        /// the invariant culture and parsed back to decide on success; on failure it throws
        /// ALTERR_RETENTIONPOLICIES_001.
        /// </summary>
        public void InsertRetentionPolicy(RetentionPolicy retentionPolicy)
        {
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Insert;
            queryBuilder.SelectFromTable(Schema.RetentionPolicy.TableName);
            queryBuilder.Inserts = MapValues(retentionPolicy);

            bool success;
            var query = queryBuilder.BuildQuery("InsertRetentionPolicy");
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                var affected = cmd.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture);
                success = int.TryParse(affected, out var result);
            }
            if (!success)
            {
                throw new Exception("ALTERR_RETENTIONPOLICIES_001");
            }
        }    
        
        /// <summary>
        /// Works in two passes on the same command. The first pass finds distinct secondary
        /// retention day counts from non-immutable VM settings that have no matching secondary
        /// mutable policy. The second pass finds distinct primary retention day counts with no
        /// matching primary mutable policy. Each missing value becomes a new policy. For example,
        /// if VM settings use primary retention of 7, 14 and 30 days and primary mutable policies
        /// exist for 7 and 30, the second pass inserts one primary policy with RetentionDays 14.
        /// </summary>
        public void CreateMissingRetentionPolicy()
        {
            using (var cmd = Context.CreateCommand())
            {
                // This SQL is written as an interpolated string rather than built with the query
                // builder; DISTINCT keeps a value shared by many VMs to a single new policy.
                cmd.CommandText = $"Select DISTINCT {Schema.VirtualMachineBackupSetting.SecondaryRetentionDays.Name} From {Schema.VirtualMachineBackupSetting.TableName} where {Schema.VirtualMachineBackupSetting.SecondaryRetentionIsImmutable.Name} = false AND {Schema.VirtualMachineBackupSetting.SecondaryRetentionDays.Name} NOT IN("
                        + $"Select {Schema.RetentionPolicy.RetentionDays} FROM {Schema.RetentionPolicy.TableName} where {Schema.RetentionPolicy.IsImmutable} = false AND {Schema.RetentionPolicy.IsPrimary} = false);";

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Each created policy gets a fresh GUID id, DeleteOldBackups, zero weekly,
                        // monthly and yearly archive counts, CanDelete true, and no backup
                        // location.
                        InsertRetentionPolicy(new RetentionPolicy
                        {                            
                            CanDelete = true,
                            GfsArchivalPolicy = Vmb.SharedContracts.Data.Cdp.GfsArchivalPolicy.DeleteOldBackups,
                            GfsArchiveMonthly = 0,
                            GfsArchiveWeekly = 0,
                            GfsArchiveYearly = 0,
                            IsDefault = false,
                            IsPrimary = false,
                            IsImmutable = false,
                            Id = Guid.NewGuid().ToString(),
                            RetentionDays = database.ParseDataRowMember<int>(reader[Schema.VirtualMachineBackupSetting.SecondaryRetentionDays.Name]),
                        });
                    }
                }

                // The same command object is reused for the primary pass; only its text is
                // replaced.
                cmd.CommandText = $"Select DISTINCT {Schema.VirtualMachineBackupSetting.RetentionDays.Name} From {Schema.VirtualMachineBackupSetting.TableName} where {Schema.VirtualMachineBackupSetting.RetentionDays.Name} NOT IN("
                       + $"Select {Schema.RetentionPolicy.RetentionDays} FROM {Schema.RetentionPolicy.TableName} where {Schema.RetentionPolicy.IsImmutable} = false AND {Schema.RetentionPolicy.IsPrimary} = true);";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Same defaults as the secondary pass, except IsPrimary is true, and
                        // RetentionDays comes from the VM setting's RetentionDays column.
                        InsertRetentionPolicy(new RetentionPolicy
                        {
                         
                            CanDelete = true,
                            GfsArchivalPolicy = Vmb.SharedContracts.Data.Cdp.GfsArchivalPolicy.DeleteOldBackups,
                            GfsArchiveMonthly = 0,
                            GfsArchiveWeekly = 0,
                            GfsArchiveYearly = 0,
                            IsDefault = false,
                            IsPrimary = true,
                            IsImmutable = false,
                            Id = Guid.NewGuid().ToString(),
                            RetentionDays = database.ParseDataRowMember<int>(reader[Schema.VirtualMachineBackupSetting.RetentionDays.Name]),
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Inserts each policy in list order through InsertRetentionPolicy; an exception from one
        /// item stops the rest of the list.
        /// </summary>
        public void InsertRetentionPolicies(List<RetentionPolicy> retentionPolicies)
        {
            retentionPolicies.ForEach(InsertRetentionPolicy);
        }

        /// <summary>
        /// Overwrites every MapValues column of the row whose Id matches the policy's Id; on
        /// failure it throws ALTERR_RETENTIONPOLICIES_002.
        /// </summary>
        public void UpdateRetentionPolicy(RetentionPolicy retentionPolicy)
        {
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.RetentionPolicy.TableName);
            queryBuilder.Updates = MapValues(retentionPolicy);
            queryBuilder.AddWhere(Schema.RetentionPolicy.Id.Name, Comparison.Equals, retentionPolicy.Id);

            bool success;
            var query = queryBuilder.BuildQuery("UpdateRetentionPolicy");
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                var affected = cmd.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture);
                success = int.TryParse(affected, out var result);
            }
            if (!success)
            {
                throw new Exception("ALTERR_RETENTIONPOLICIES_002");
            }
        }

        /// <summary>
        /// Sets IsImmutable to false and clears BackupLocationIdFk on every policy whose location
        /// key is in the given list. It throws ALTERR_RETENTIONPOLICIES_002 when no row is
        /// affected, so a list that matches no policy raises an error.
        /// </summary>
        public void ChangeToNormalRetentionPolicies(List<string> backupLocationIds)
        {
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.SelectFromTable(Schema.RetentionPolicy.TableName);
            queryBuilder.Updates = new Dictionary<string, object>
            {
                { Schema.RetentionPolicy.IsImmutable.Name, false },
                { Schema.RetentionPolicy.BackupLocationIdFk.Name, null }
            };

            // Each id is wrapped in double quotes with any inner double quote doubled, and a null
            // id becomes an empty string; for example, ab"c becomes "ab""c", and two ids a and b
            // are joined as "a","b".
            var backupLocations = backupLocationIds.Select(c => { return "\"" + (c ?? string.Empty).Replace("\"", "\"\"") + "\""; }).ToList();

            queryBuilder.AddWhere(Schema.RetentionPolicy.BackupLocationIdFk.Name, Comparison.In, string.Join(",", backupLocations));
          

            bool success;
            var query = queryBuilder.BuildQuery("ChangeToNormalRetentionPolicies");
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                var affected = cmd.ExecuteNonQuery();
                success = affected > 0;
            }
            if (!success)
            {
                throw new Exception("ALTERR_RETENTIONPOLICIES_002");
            }
        }

        /// <summary>
        /// Sets SecondaryRetentionIsImmutable to false on each VM backup setting whose VmDatabaseId
        /// is linked to the given pool in the offsite location pool table. The pool id is passed as
        /// a parameter, with null sent as an empty string, and the affected-row count is not
        /// checked.
        /// </summary>
        public void ResetVirutalMachineSettingsRetention(string poolID)
        {
            var query = $@"Update {Schema.VirtualMachineBackupSetting.TableName} SET {Schema.VirtualMachineBackupSetting.SecondaryRetentionIsImmutable.Name} = false WHERE {Schema.VirtualMachineBackupSetting.VmDatabaseId.Name}" 
                + $@" in (SELECT {Schema.VirtualMachineOffsiteLocationPool.VirtualMachineFk.Name} FROM {Schema.VirtualMachineOffsiteLocationPool.TableName} WHERE {Schema.VirtualMachineOffsiteLocationPool.BackupLocationPoolFk} = @poolID)";
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                var parameter = cmd.CreateParameter();
                parameter.ParameterName = "@poolID";
                parameter.Value = (object)poolID ?? string.Empty;
                cmd.Parameters.Add(parameter);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Updates each policy in list order through UpdateRetentionPolicy; the first exception
        /// stops the remaining updates.
        /// </summary>
        public void UpdateRetentionPolicies(List<RetentionPolicy> retentionPolicies)
        {
            retentionPolicies.ForEach(UpdateRetentionPolicy);
        }

        /// <summary>
        /// Deletes the row whose Id matches the policy's Id; on failure it throws
        /// ALTERR_RETENTIONPOLICIES_003.
        /// </summary>
        public void DeleteRetentionPolicy(RetentionPolicy retentionPolicy)
        {
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Delete;
            queryBuilder.SelectFromTable(Schema.RetentionPolicy.TableName);
            queryBuilder.AddWhere(Schema.RetentionPolicy.Id.Name, Comparison.Equals, retentionPolicy.Id);

            bool success;
            var query = queryBuilder.BuildQuery("DeleteRetentionPolicy");
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                string affected = cmd.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture);
                success = (int.TryParse(affected, out int result)) ? true : false;
            }
            if (!success)
            {
                throw new Exception("ALTERR_RETENTIONPOLICIES_003");
            }
        }

        /// <summary>
        /// Deletes each policy in list order through DeleteRetentionPolicy, one statement per item.
        /// </summary>
        public void DeleteRetentionPolicies(List<RetentionPolicy> retentionPolicies)
        {
            retentionPolicies.ForEach(DeleteRetentionPolicy);
        }

        /// <summary>
        /// Deletes all rows whose Id is in the list with one statement. A null or empty list
        /// returns without querying.
        /// </summary>
        public void DeleteRetentionPolicies(List<string> retentionPolicyIds)
        {
            if(retentionPolicyIds == null || !retentionPolicyIds.Any())
            {
                return;
            }

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Delete;
            queryBuilder.SelectFromTable(Schema.RetentionPolicy.TableName);
            // Each id is single-quoted with inner single quotes doubled, and null becomes an empty
            // string; for example, a and o'b become 'a','o''b'.
            queryBuilder.AddWhere(Schema.RetentionPolicy.Id.Name, Comparison.In, string.Join(",", retentionPolicyIds.Select(s=>"'" + (s ?? string.Empty).Replace("'", "''") + "'").ToArray()));

            var query = queryBuilder.BuildQuery("DeleteRetentionPolicies");
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = query;
                // The exception is raised only when no row at all was deleted; if at least one id
                // matched, ids that matched nothing raise no error.
                if (cmd.ExecuteNonQuery() <= 0)
                {
                    throw new Exception("ALTERR_RETENTIONPOLICIES_004");
                }
            }
        }

        #endregion
    }
}    
