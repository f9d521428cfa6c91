/*
 * Maintains links between virtual machine IDs and backup location pool IDs, where each link has
 * its own ID and an AddedAsDefault flag. Reads configure a query builder on the database field,
 * run the query through a command from the inherited Context, and turn each row into an entity
 * through Map. Some readers return only a single column, as strings. Writes build their column
 * values through MapVirtualMachineOffsiteLocationPoolValues. Insert uses insert-or-replace and
 * expects the caller to have set the ID. Rows flagged AddedAsDefault can be listed by virtual
 * machine or all deleted at once.
 */
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.Config.Extensions;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Lannoto.Providers.Config.Repositories
{
    public class VirtualMachineOffsiteLocationPools : Repository<VirtualMachineOffsiteLocationPool>, IVirtualMachineOffsiteLocationPools
    {
        /// <summary>
        /// Used both to create query builders and to convert raw cell values into typed values.
        /// </summary>
        private readonly IDatabase database;

        public VirtualMachineOffsiteLocationPools(IDatabaseContext context, IDatabase database, IRepositoryProvider repositoryProvider)
          : base (context, repositoryProvider)
        {
            if (database == null) { throw new ArgumentNullException("database"); }

            this.database = database;
        }

        protected override void Map(IDataRecord record, VirtualMachineOffsiteLocationPool virtualMachineOffsiteLocationPool)
        {
            virtualMachineOffsiteLocationPool.ID = database.ParseDataRowMember<string>(record[Helpers.Schema.VirtualMachineOffsiteLocationPool.VirtualMachineOffsiteLocationPoolId.Name]);
            virtualMachineOffsiteLocationPool.VirtualMachineId = database.ParseDataRowMember<string>(record[Helpers.Schema.VirtualMachineOffsiteLocationPool.VirtualMachineFk.Name]);
            virtualMachineOffsiteLocationPool.BackupLocationPoolId = database.ParseDataRowMember<string>(record[Helpers.Schema.VirtualMachineOffsiteLocationPool.BackupLocationPoolFk.Name]);
            // AddedAsDefault is read as a nullable bool, and a null cell becomes false, so the
            // entity never holds an unknown value.
            virtualMachineOffsiteLocationPool.AddedAsDefault = database.ParseDataRowMember<bool?>(record[Helpers.Schema.VirtualMachineOffsiteLocationPool.AddedAsDefault.Name]) ?? false;
        }

        /// <summary>
        /// The ID, virtual machine and pool columns are always included. The isDefault parameter
        /// controls only the AddedAsDefault column.
        /// </summary>
        private static Dictionary<string, object> MapVirtualMachineOffsiteLocationPoolValues(VirtualMachineOffsiteLocationPool virtualMachineOffsiteLocationPool, bool? isDefault)
        {
            var dictionary = new Dictionary<string, object>
            {
                { Helpers.Schema.VirtualMachineOffsiteLocationPool.VirtualMachineOffsiteLocationPoolId.Name, virtualMachineOffsiteLocationPool.ID },
                { Helpers.Schema.VirtualMachineOffsiteLocationPool.VirtualMachineFk.Name, virtualMachineOffsiteLocationPool.VirtualMachineId },
                { Helpers.Schema.VirtualMachineOffsiteLocationPool.BackupLocationPoolFk.Name, virtualMachineOffsiteLocationPool.BackupLocationPoolId }
            };

            // When isDefault is null, the AddedAsDefault column is left out of the values. Update
            // relies on this by passing null, so it never writes that column.
            if(isDefault.HasValue)
            {
                dictionary.Add(Helpers.Schema.VirtualMachineOffsiteLocationPool.AddedAsDefault.Name, isDefault.Value);
            }

            return dictionary;
        }

        public List<VirtualMachineOffsiteLocationPool> Get()
        {
            // Returns every link in the table, unfiltered. The result is empty when there are
            // none.
            List<VirtualMachineOffsiteLocationPool> list = new List<VirtualMachineOffsiteLocationPool>();

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Helpers.Schema.VirtualMachineOffsiteLocationPool.TableName);
            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = queryBuilder.BuildQuery(EFunctionString.Get);

                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var virtualMachineOffsiteLocationPool = new VirtualMachineOffsiteLocationPool();
                        Map(reader, virtualMachineOffsiteLocationPool);
                        list.Add(virtualMachineOffsiteLocationPool);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// The bool parameter always has a value when passed on, so inserts always write
        /// AddedAsDefault, using false unless the caller says otherwise. The ID is taken from the
        /// entity as is; nothing here generates it.
        /// </summary>
        public void Insert(VirtualMachineOffsiteLocationPool virtualMachineOffsiteLocationPool, bool isDefault = false)
        {
            var queryBuilder = database.GetQueryBuilder();
            // InsertOrReplace lets a second insert of an existing link stand in for an overwrite
            // instead of failing as a duplicate.
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.InsertOrReplace;
            queryBuilder.SelectFromTable(Helpers.Schema.VirtualMachineOffsiteLocationPool.TableName);
            queryBuilder.Inserts = MapVirtualMachineOffsiteLocationPoolValues(virtualMachineOffsiteLocationPool, isDefault);
            var success = false;
            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = queryBuilder.BuildQuery(EFunctionString.Insert);
                // Success means at least one row was affected. A count of zero leads to the trace
                // and exception below.
                success = command.ExecuteNonQuery() > 0;
            }

            if (success)
            {
                Context.Tracer.Debug("VirtualMachineOffsiteLocationPool entry has been inserted", this, EFunctionString.Insert);
            }
            else
            {
                Context.Tracer.Debug("Failed to insert VirtualMachineOffsiteLocationPool entry - Command Failed", this, EFunctionString.Insert);
                // The same error code is thrown for a failed insert, a failed single update and a
                // null list passed to the list update.
                throw new Exception("ALTERR_CONFIGREPOS_104");
            }
        }

        public void Update(VirtualMachineOffsiteLocationPool virtualMachineOffsiteLocationPool)
        {
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Update;
            queryBuilder.SelectFromTable(Helpers.Schema.VirtualMachineOffsiteLocationPool.TableName);
            // Passing null keeps AddedAsDefault out of the SET values, so an update changes only
            // the virtual machine and pool references, matched by ID.
            queryBuilder.Updates = MapVirtualMachineOffsiteLocationPoolValues(virtualMachineOffsiteLocationPool, null);

            queryBuilder.AddWhere(
                Helpers.Schema.VirtualMachineOffsiteLocationPool.VirtualMachineOffsiteLocationPoolId.Name, Contracts.Data.Database.Enums.Comparison.Equals, virtualMachineOffsiteLocationPool.ID);

            var success = false;
            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = queryBuilder.BuildQuery(EFunctionString.Update);
                // An ID that matches no row gives a count of zero, which the code below treats as
                // a failure and throws on.
                success = command.ExecuteNonQuery() > 0;
            }

            if (success)
            {
                Context.Tracer.Debug("VirtualMachineOffsiteLocationPool entry has been updated", this, EFunctionString.Update);
            }
            else
            {
                Context.Tracer.Debug("Failed to update VirtualMachineOffsiteLocationPool entry - Command Failed", this, EFunctionString.Update);
                throw new Exception("ALTERR_CONFIGREPOS_104");
            }
        }

        public void Update(IEnumerable<VirtualMachineOffsiteLocationPool> virtualMachineOffsiteLocationPools)
        {
            // A null list is rejected with a trace and exception before any update runs. An empty
            // list simply does nothing.
            if (virtualMachineOffsiteLocationPools == null)
            {
                Context.Tracer.Debug("Failed to update VirtualMachineOffsiteLocationPool entry - Invalid parameter", this, EFunctionString.Update);
                throw new Exception("ALTERR_CONFIGREPOS_104");
            }

            // Each link is updated with its own command. The first one that matches no row throws,
            // and earlier updates stay applied.
            foreach (VirtualMachineOffsiteLocationPool virtualMachineOffsiteLocationPool in virtualMachineOffsiteLocationPools)
            {
                Update(virtualMachineOffsiteLocationPool);
            }
        }

        public void Delete(string virtualMachineOffsiteLocationPoolId)
        {
            // Both null and empty IDs raise ArgumentNullException before any query is built.
            if (string.IsNullOrEmpty(virtualMachineOffsiteLocationPoolId))
                throw new ArgumentNullException("virtualMachineOffsiteLocationPoolId");

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Delete;
            queryBuilder.SelectFromTable(Helpers.Schema.VirtualMachineOffsiteLocationPool.TableName);
            queryBuilder.AddWhere(Helpers.Schema.VirtualMachineOffsiteLocationPool.VirtualMachineOffsiteLocationPoolId.Name, Contracts.Data.Database.Enums.Comparison.Equals, virtualMachineOffsiteLocationPoolId);

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = queryBuilder.BuildQuery(EFunctionString.Delete);
                // The affected-row count is ignored, so deleting an unknown ID raises no error and
                // is still traced as deleted.
                _ = command.ExecuteNonQuery();
            }

            Context.Tracer.Debug("VirtualMachineOffsiteLocationPool entry has been deleted", this, EFunctionString.Delete);
        }

        public List<VirtualMachineOffsiteLocationPool> GetByVirtualMachineId(string virtualMachineId)
        {
            // As with Delete, an empty string is rejected the same way as null.
            if (string.IsNullOrEmpty(virtualMachineId))
                throw new ArgumentNullException("virtualMachineId");

            List<VirtualMachineOffsiteLocationPool> list = new List<VirtualMachineOffsiteLocationPool>();

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Helpers.Schema.VirtualMachineOffsiteLocationPool.TableName);
            queryBuilder.AddWhere(Helpers.Schema.VirtualMachineOffsiteLocationPool.VirtualMachineFk.Name, Contracts.Data.Database.Enums.Comparison.Equals, virtualMachineId);

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = queryBuilder.BuildQuery(EFunctionString.GetByVirtualMachineId);

                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var virtualMachineOffsiteLocationPool = new VirtualMachineOffsiteLocationPool();
                        Map(reader, virtualMachineOffsiteLocationPool);
                        list.Add(virtualMachineOffsiteLocationPool);
                    }
                }

                // The list is returned from inside the using block, and the command is disposed as
                // the method exits.
                return list;
            }
        }

        /// <summary>
        /// Unlike GetByVirtualMachineId, this method does not check its argument. The ID goes
        /// straight into the WHERE filter.
        /// </summary>
        public List<string> GetPoolIdsByVirtualMachineId(string virtualMachineId)
        {
            List<string> list = new List<string>();

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
            // All columns are selected, but only BackupLocationPoolFk is read from each row. The
            // result holds one pool ID per matching link, in the order the reader returns them.
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Helpers.Schema.VirtualMachineOffsiteLocationPool.TableName);
            queryBuilder.AddWhere(Helpers.Schema.VirtualMachineOffsiteLocationPool.VirtualMachineFk.Name, Contracts.Data.Database.Enums.Comparison.Equals, virtualMachineId);

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = queryBuilder.BuildQuery(EFunctionString.GetPoolIdsByVirtualMachineId);

                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        list.Add(database.ParseDataRowMember<string>(reader[Helpers.Schema.VirtualMachineOffsiteLocationPool.BackupLocationPoolFk.Name]));
                    }
                }

                return list;
            }
        }

        public List<VirtualMachineOffsiteLocationPool> GetByBackupLocationPoolIds(IEnumerable<string> backupLocationPoolIds)
        {
            // A null enumerable, or any null or empty ID, throws. An empty enumerable passes this
            // check, because Any returns false.
            if (backupLocationPoolIds == null || backupLocationPoolIds.Any(x => string.IsNullOrEmpty(x)))
                throw new ArgumentNullException("backupLocationPoolIds");

            List<VirtualMachineOffsiteLocationPool> list = new List<VirtualMachineOffsiteLocationPool>();

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(Helpers.Schema.VirtualMachineOffsiteLocationPool.TableName);

            queryBuilder.AddWhere(
                Helpers.Schema.VirtualMachineOffsiteLocationPool.BackupLocationPoolFk.Name,
                Contracts.Data.Database.Enums.Comparison.In, string.Join(",", backupLocationPoolIds.Select(i => "'" + i.Replace("'", "''") + "'").ToArray()));

            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = queryBuilder.BuildQuery(EFunctionString.GetByBackupLocationPoolIds);

                using (IDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var virtualMachineOffsiteLocationPool = new VirtualMachineOffsiteLocationPool();
                        Map(reader, virtualMachineOffsiteLocationPool);
                        list.Add(virtualMachineOffsiteLocationPool);
                    }
                }

                return list;
            }
        }

        public bool ClearVirtualMachineSecondaryDefaultLocation()
        {
            var queryBuilder = database.GetQueryBuilder();
            // Despite the method's name, this deletes every row whose AddedAsDefault is true
            // rather than clearing the flag, so those links are removed entirely.
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Delete;
            queryBuilder.SelectFromTable(Helpers.Schema.VirtualMachineOffsiteLocationPool.TableName);
            queryBuilder.AddWhere(Helpers.Schema.VirtualMachineOffsiteLocationPool.AddedAsDefault.Name, Contracts.Data.Database.Enums.Comparison.Equals, true);
            var queryString = queryBuilder.BuildQuery(EFunctionString.ClearVirtualMachineSecondaryDefaultLocation);
            using (var command = Context.CreateCommand())
            {
                command.CommandText = queryString;
                var rows = command.ExecuteNonQuery();
                // This traces through the static Lannoto.Common.Tracing.Tracer, not
                // Context.Tracer, and logs the number of rows removed.
                Lannoto.Common.Tracing.Tracer.Trace(
                    $"{EFunctionString.ClearVirtualMachineSecondaryDefaultLocation} {rows} items changed", this, EFunctionString.ClearVirtualMachineSecondaryDefaultLocation);
                // Returns true when at least one row was deleted, and false when no link carried
                // the flag.
                return rows > 0;
            }
        }

        public List<string> GetVirtualMachineSecondaryDefaultLocation()
        {
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = Contracts.Data.Database.Enums.QueryType.Select;
            // Only the virtual machine column is selected. The result is the virtual machine ID of
            // each link flagged AddedAsDefault, with no pool IDs.
            queryBuilder.SelectColumn(Helpers.Schema.VirtualMachineOffsiteLocationPool.VirtualMachineFk.Name);
            queryBuilder.SelectFromTable(Helpers.Schema.VirtualMachineOffsiteLocationPool.TableName);
            queryBuilder.AddWhere(Helpers.Schema.VirtualMachineOffsiteLocationPool.AddedAsDefault.Name, Contracts.Data.Database.Enums.Comparison.Equals, true);

            var list = new List<string>();
            using (IDbCommand command = Context.CreateCommand())
            {
                command.CommandText = queryBuilder.BuildQuery(EFunctionString.GetVirtualMachineSecondaryDefaultLocation);
                using (IDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        list.Add(database.ParseDataRowMember<string>(reader[Helpers.Schema.VirtualMachineOffsiteLocationPool.VirtualMachineFk.Name]));
                    }
                return list;
            }
        }
    }
}
