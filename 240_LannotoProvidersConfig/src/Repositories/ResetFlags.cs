/*
 * Stores and reads reset flags: rows keyed by cluster id, virtual machine system id and backup
 * location id that record whether a backup must be reset, why, and whether permission or force
 * applies. Every method follows one pattern. It takes a fresh query builder from the injected
 * database and sets the query type, table, columns or value dictionary and WHERE clauses. It then
 * builds the SQL text and runs it on a command created from the base class Context inside a using
 * block. Reads turn each data record into a model through Map, which the extended VM query reuses
 * before adding joined VM and host columns. Upsert relies on the three-key Get overload to carry
 * over a stored realm id when the caller supplies none.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.Config.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using VirtualMachine = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;
using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;
using ClusterVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.ClusterVmIdentifier;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using Lannoto.Contracts.Data.Database.Enums;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Lannoto.Store.Contracts;
using ResetFlag = Lannoto.Providers.Config.Helpers.Schema.ResetFlag;
using ResetFlagModel = Lannoto.Vmb.SharedContracts.Data.Config.ResetFlag;

namespace Lannoto.Providers.Config.Repositories
{
    /// <summary>
    /// Serves both IResetFlags and IResetFlagsReads from one instance; the schema alias ResetFlag
    /// supplies the table and column names, while ResetFlagModel is the row object handed back to
    /// callers.
    /// </summary>
    public class ResetFlags : Repository<ResetFlagModel>, IResetFlags, IResetFlagsReads
    {
        /// <summary>
        /// Used for two jobs: creating a new query builder on every call and converting raw record
        /// values through ParseDataRowMember.
        /// </summary>
        private readonly IDatabase database;

        public ResetFlags(
			IDatabaseContext context,
			IDatabase database,
			IRepositoryProvider repositoryProvider)
			: base(context, repositoryProvider)
		{
            // A null database fails at construction rather than at the first query, since every
            // method dereferences this field.
            this.database = database ?? throw new ArgumentNullException(nameof(database));
        }

		/// <summary>
		/// Copies one row into a model the caller has already allocated. Because it takes the base
		/// model type, GetResetRequiredVms can pass a ResetFlagExtended and fill the extra fields
		/// afterwards. Columns are looked up by name, so any reader passed in must include every
		/// ResetFlag column read here.
		/// </summary>
		protected override void Map(IDataRecord record, ResetFlagModel resetFlag)
		{
            resetFlag.ClusterId = database.ParseDataRowMember<string>(record[ResetFlag.ClusterId.Name], false);
            resetFlag.VirtualMachineSystemId = database.ParseDataRowMember<string>(record[ResetFlag.VirtualMachineSystemId.Name], false);
            resetFlag.BackupLocationId = database.ParseDataRowMember<string>(record[ResetFlag.BackupLocationId.Name], false);
            resetFlag.RealmId = database.ParseDataRowMember<string>(record[ResetFlag.RealmID.Name], false);
            resetFlag.BackupTaken = database.ParseDataRowMember<bool>(record[ResetFlag.BackupTaken.Name], false);
            // The reason column is read as a string and parsed case-insensitively into
            // ResetBackupReason. Enum.Parse accepts a member name or a numeric string such as "2".
            // A non-numeric string that matches no member name throws, which aborts the whole
            // read.
            resetFlag.ResetRequiredReason = (ResetBackupReason)Enum.Parse(typeof(ResetBackupReason), 
                database.ParseDataRowMember<string>(record[ResetFlag.ResetRequiredReason.Name], false), true);
            resetFlag.ResetPermissionGranted = database.ParseDataRowMember<bool>(record[ResetFlag.ResetPermissionGranted.Name], false);
            resetFlag.ForceReset = database.ParseDataRowMember<bool>(record[ResetFlag.ForceReset.Name], false);
            resetFlag.RealmId = database.ParseDataRowMember<string>(record[ResetFlag.RealmID.Name], false);


		}

        /// <summary>
        /// Returns every flag for one VM in one cluster, one entry per backup location; the list is
        /// empty, not null, when nothing matches.
        /// </summary>
        public List<ResetFlagModel> Get(ClusterVmIdentifier clusterVmIdentifier)
        {
            var resetFlagList = new List<ResetFlagModel>();

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(ResetFlag.TableName);

            // Both key parts become required filters; clusterVmIdentifier itself must not be null,
            // since its properties are read here.
            queryBuilder.AddWhere(ResetFlag.ClusterId.Name, Comparison.Equals, clusterVmIdentifier.ClusterId);
            queryBuilder.AddWhere(ResetFlag.VirtualMachineSystemId.Name, Comparison.Equals, clusterVmIdentifier.VirtualMachineSystemId);

            var query = queryBuilder.BuildQuery("Get");
            using (var queryCommand = this.Context.CreateCommand())
            {
                queryCommand.CommandText = query;
                using (IDataReader record = queryCommand.ExecuteReader())
                {
                    while (record.Read())
                    {
                        var resetFlag = new ResetFlagModel();
                        this.Map(record, resetFlag);
                        resetFlagList.Add(resetFlag);
                    }
                }
            }

            return resetFlagList;
        }

        /// <summary>
        /// Looks up the single flag for a VM at one backup location, using backupLocation.ID as the
        /// third key. Only the first row read is mapped and returned. Returning from inside the
        /// loop still disposes the reader and the command through the using blocks. No match yields
        /// null.
        /// </summary>
        public ResetFlagModel Get(ClusterVmIdentifier clusterVmIdentifier, BackupLocation backupLocation)
        {
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(ResetFlag.TableName);

            queryBuilder.AddWhere(ResetFlag.ClusterId.Name, Comparison.Equals, clusterVmIdentifier.ClusterId);
            queryBuilder.AddWhere(ResetFlag.VirtualMachineSystemId.Name, Comparison.Equals, clusterVmIdentifier.VirtualMachineSystemId);
            queryBuilder.AddWhere(ResetFlag.BackupLocationId.Name, Comparison.Equals, backupLocation.ID);

            var query = queryBuilder.BuildQuery("Get");
            using (var queryCommand = this.Context.CreateCommand())
            {
                queryCommand.CommandText = query;
                using (IDataReader record = queryCommand.ExecuteReader())
                {
                    while (record.Read())
                    {
                        var resetFlag = new ResetFlagModel();
                        this.Map(record, resetFlag);
                        return resetFlag;

                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same lookup as the overload above but with raw id strings. Upsert calls this one to
        /// fetch a stored realm id, so changing its filters changes what Upsert preserves.
        /// </summary>
        public ResetFlagModel Get(string ClusterId,  string VirtualMachineSystemId, string backupLocationId)
        {
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(ResetFlag.TableName);

            queryBuilder.AddWhere(ResetFlag.ClusterId.Name, Comparison.Equals, ClusterId);
            queryBuilder.AddWhere(ResetFlag.VirtualMachineSystemId.Name, Comparison.Equals, VirtualMachineSystemId);
            queryBuilder.AddWhere(ResetFlag.BackupLocationId.Name, Comparison.Equals, backupLocationId);

            var query = queryBuilder.BuildQuery("Get");
            using (var queryCommand = Context.CreateCommand())
            {
                queryCommand.CommandText = query;
                using (IDataReader record = queryCommand.ExecuteReader())
                {
                    while (record.Read())
                    {
                        var resetFlag = new ResetFlagModel();
                        this.Map(record, resetFlag);
                        return resetFlag;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the entire table with no WHERE clause; the list grows with the table and is empty
        /// when the table has no rows.
        /// </summary>
        public List<ResetFlagModel> Get()
        {
            var resetFlagList = new List<ResetFlagModel>();

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;
            queryBuilder.SelectAllColumns();
            queryBuilder.SelectFromTable(ResetFlag.TableName);

            var query = queryBuilder.BuildQuery("Get");

            using (var queryCommand = this.Context.CreateCommand())
            {
                queryCommand.CommandText = query;
                using (IDataReader record = queryCommand.ExecuteReader())
                {
                    while (record.Read())
                    {
                        var resetFlag = new ResetFlagModel();
                        this.Map(record, resetFlag);
                        resetFlagList.Add(resetFlag);
                    }
                }
            }

            return resetFlagList;
        }

        /// <summary>
        /// Writes one full row from the model and returns the affected-row count reported by
        /// ExecuteNonQuery. The query type is Insert, and the builder labels the SQL text Upsert.
        /// </summary>
        public int Upsert(ResetFlagModel resetFlag)
        {
            // The reason is stored as its integer value here, while Map parses it back from a
            // string, so reads depend on that numeric form passing through Enum.Parse.
            var inserts = new Dictionary<string, object>
            {
                {ResetFlag.ClusterId.Name, resetFlag.ClusterId},
                {ResetFlag.VirtualMachineSystemId.Name, resetFlag.VirtualMachineSystemId },
                {ResetFlag.BackupLocationId.Name, resetFlag.BackupLocationId },
                {ResetFlag.BackupTaken.Name, resetFlag.BackupTaken },
                {ResetFlag.ResetRequiredReason.Name, (int)resetFlag.ResetRequiredReason},
                {ResetFlag.ResetPermissionGranted.Name, resetFlag.ResetPermissionGranted},
                {ResetFlag.ForceReset.Name, resetFlag.ForceReset}
            };

            // A realm id that is blank, or equal to the string form of Guid.Empty, counts as
            // absent. Example: if RealmId is null, the stored row for the same cluster, VM and
            // location is read and its realm id is written back. If no row exists yet, the realm
            // column is left out of the insert entirely.
            if (!string.IsNullOrWhiteSpace(resetFlag.RealmId) && resetFlag.RealmId != Guid.Empty.ToString())
            {
                inserts.Add(ResetFlag.RealmID.Name, resetFlag.RealmId);
            }
            else
            {
                // This read runs on its own command before the insert is built, so it sees the row
                // as currently stored.
                ResetFlagModel flagFromDb = Get(resetFlag.ClusterId, resetFlag.VirtualMachineSystemId, resetFlag.BackupLocationId);
                if (flagFromDb != null)
                {
                    inserts.Add(ResetFlag.RealmID.Name, flagFromDb.RealmId);
                }
            }

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Insert;
            queryBuilder.Inserts = inserts;
            queryBuilder.SelectFromTable(ResetFlag.TableName);

            var query = queryBuilder.BuildQuery("Upsert");

            using (var queryCommand = Context.CreateCommand())
            {
                queryCommand.CommandText = query;
                var rowsAffected = queryCommand.ExecuteNonQuery();

                return rowsAffected;
            }
        }

        /// <summary>
        /// Changes only the fields whose arguments are non-null, on rows matching all three keys.
        /// Passing only forceReset: true leaves the reason and the permission as they are. With all
        /// three arguments null, the builder receives an empty Updates dictionary. The affected-row
        /// count is discarded.
        /// </summary>
        public void Update(string clusterId, string virtualMachineSystemId, string backupLocationId, 
            int? resetRequiredReason = null, bool? resetPermissionGranted = null, bool? forceReset = null)
        {
            var updates = new Dictionary<string, object>();
            if(resetRequiredReason != null)
            {
                // The reason is written as the raw int given, with no check that it names a
                // ResetBackupReason member.
                updates.Add(ResetFlag.ResetRequiredReason.Name, resetRequiredReason);
            }
            if(resetPermissionGranted != null)
            {
                updates.Add(ResetFlag.ResetPermissionGranted.Name, resetPermissionGranted);
            }
            if(forceReset != null)
            {
                updates.Add(ResetFlag.ForceReset.Name, forceReset);
            }

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.Updates = updates;
            queryBuilder.SelectFromTable(ResetFlag.TableName);

            queryBuilder.AddWhere(ResetFlag.ClusterId.Name, Comparison.Equals, clusterId);
            queryBuilder.AddWhere(ResetFlag.VirtualMachineSystemId.Name, Comparison.Equals, virtualMachineSystemId);
            queryBuilder.AddWhere(ResetFlag.BackupLocationId.Name, Comparison.Equals, backupLocationId);

            var query = queryBuilder.BuildQuery("Update");

            using (var queryCommand = Context.CreateCommand())
            {
                queryCommand.CommandText = query;
                queryCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Sets the reset reason on every flag at one backup location, across all clusters and VMs,
        /// and returns how many rows changed; zero means no flag uses that location.
        /// </summary>
        public int UpdateResetRequiredByLocationId(string backupLocationId, int resetRequiredReason)
        {
            var updates = new Dictionary<string, object>
            {
                {ResetFlag.ResetRequiredReason.Name, resetRequiredReason}
            };

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.Updates = updates;
            queryBuilder.SelectFromTable(ResetFlag.TableName);

            queryBuilder.AddWhere(ResetFlag.BackupLocationId.Name, Comparison.Equals, backupLocationId);

            var query = queryBuilder.BuildQuery("UpdateResetRequiredByLocationId");

            using (IDbCommand queryCommand = Context.CreateCommand())
            {
                queryCommand.CommandText = query;
                var rowsAffected = queryCommand.ExecuteNonQuery();

                return rowsAffected;
            }
        }

        /// <summary>
        /// Works like the location variant but filters on the realm column, which Upsert fills
        /// either from the model or from the previously stored row.
        /// </summary>
        public int UpdateResetRequiredByRealmId(string realmId, int resetRequiredReason)
        {
            var updates = new Dictionary<string, object>
            {
                {ResetFlag.ResetRequiredReason.Name, resetRequiredReason}
            };

            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Update;
            queryBuilder.Updates = updates;
            queryBuilder.SelectFromTable(ResetFlag.TableName);

            queryBuilder.AddWhere(ResetFlag.RealmID.Name, Comparison.Equals, realmId);

            string query = queryBuilder.BuildQuery("UpdateResetRequiredByRealmId");

            using (IDbCommand queryCommand = Context.CreateCommand())
            {
                queryCommand.CommandText = query;
                int rowsAffected = queryCommand.ExecuteNonQuery();

                return rowsAffected;
            }
        }

        /// <summary>
        /// Removes the flag keyed by cluster, VM and location. If no such row exists, nothing
        /// changes and nothing is reported, since no count is returned.
        /// </summary>
        public void Delete(ClusterVmIdentifier clusterHostVmIdentifier, string backupLocationId)
        {
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Delete;
            queryBuilder.SelectFromTable(ResetFlag.TableName);

            queryBuilder.AddWhere(ResetFlag.ClusterId.Name, Comparison.Equals, clusterHostVmIdentifier.ClusterId);
            queryBuilder.AddWhere(ResetFlag.VirtualMachineSystemId.Name, Comparison.Equals, clusterHostVmIdentifier.VirtualMachineSystemId);
            queryBuilder.AddWhere(ResetFlag.BackupLocationId.Name, Comparison.Equals, backupLocationId);

            var query = queryBuilder.BuildQuery("Delete");
            using (var queryCommand = this.Context.CreateCommand())
            {
                queryCommand.CommandText = query;
                queryCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes every flag at the given location regardless of cluster or VM.
        /// </summary>
        public void Delete(string backupLocationId)
        {
            var queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Delete;
            queryBuilder.SelectFromTable(ResetFlag.TableName);

            queryBuilder.AddWhere(ResetFlag.BackupLocationId.Name, Comparison.Equals, backupLocationId);
            var query = queryBuilder.BuildQuery("Delete");

            using (var queryCommand = this.Context.CreateCommand())
            {
                queryCommand.CommandText = query;
                queryCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Lists flags at one backup location that still await a reset: permission not yet granted
        /// and a reason other than 0. Each entry is enriched with the owning VM's and host's names
        /// and ids.
        /// </summary>
        public List<ResetFlagExtended> GetResetRequiredVms(string backupLocation)
        {
            var resetList = new List<ResetFlagExtended>();

            IQueryBuilder queryBuilder = database.GetQueryBuilder();
            queryBuilder.QueryType = QueryType.Select;

            // The flag columns come from the schema's Fields list by FullName; the joined VM and
            // host columns below are added by Name, the same key the loop uses to read them from
            // each record.
            var selectColumns = ResetFlag.Fields.Select(s => s.FullName).ToList(); //Get column names from ResetFlag schema

            selectColumns.Add(Schema.VirtualMachine.VirtualMachineName.Name);              //Get name and Id of parent VM
            selectColumns.Add(Schema.VirtualMachine.VirtualMachineDbId.Name);

            selectColumns.Add(Schema.Host.HostName.Name);                                  //Get name and Id of parent Host
            selectColumns.Add(Schema.Host.HostId.Name);
            selectColumns.Add(Schema.Host.HostType.Name);

            queryBuilder.SelectColumns(selectColumns.ToArray());
            queryBuilder.SelectFromTable(ResetFlag.TableName);
            // The left join keeps a flag row even when no VM with its system id exists; the VM and
            // host columns are then null for that row.
            queryBuilder.AddJoin(JoinType.LeftJoin, Schema.VirtualMachine.TableName, Schema.VirtualMachine.VirtualMachineSystemId.Name, Comparison.Equals, ResetFlag.TableName, ResetFlag.VirtualMachineSystemId.Name);
            // The host is matched on the VM's host foreign key and, through the sub-join, on its
            // cluster foreign key equalling the flag's cluster id, so a host recorded under a
            // different cluster does not attach.
            queryBuilder.AddJoin(new JoinClause(JoinType.LeftJoin, Schema.Host.TableName, Schema.Host.HostId.Name, Comparison.Equals, Schema.VirtualMachine.TableName, Schema.VirtualMachine.HostFk.Name, default(ComparisonMode))
                .AddSubJoinClause(Schema.Host.TableName, Schema.Host.ClusterFk.Name, Comparison.Equals, ResetFlag.TableName, ResetFlag.ClusterId.Name, default(ComparisonMode), true));
            queryBuilder.AddWhere(ResetFlag.BackupLocationId.Name, Comparison.Equals, backupLocation);
            queryBuilder.AddWhere(ResetFlag.ResetPermissionGranted.Name, Comparison.Equals, false);
            // A reason of 0 is excluded, so setting the reason to 0 through the update methods
            // removes a flag from this list.
            queryBuilder.AddWhere(ResetFlag.ResetRequiredReason.Name, Comparison.NotEquals, 0);

            string query = queryBuilder.BuildQuery("GetResetRequiredVms");
            using (IDbCommand queryCommand = Context.CreateCommand())
            {
                queryCommand.CommandText = query;
                using (IDataReader record = queryCommand.ExecuteReader())
                {
                    while (record.Read())
                    {
                        var resetFlag = new ResetFlagExtended();
                        // Map fills the base flag fields first; the VM and host fields are then
                        // read from the joined columns selected above.
                        Map(record, resetFlag);
                        resetFlag.VirtualMachineName    = database.ParseDataRowMember<string>(record[Schema.VirtualMachine.VirtualMachineName.Name], false);
                        resetFlag.VirtualMachineDbId    = database.ParseDataRowMember<string>(record[Schema.VirtualMachine.VirtualMachineDbId.Name], false);
                        resetFlag.HostName              = database.ParseDataRowMember<string>(record[Schema.Host.HostName.Name], false);
                        resetFlag.HostId                = database.ParseDataRowMember<string>(record[Schema.Host.HostId.Name], false);
                        // HostType is parsed as an int, unlike the string columns read before it.
                        resetFlag.HostType              = database.ParseDataRowMember<int>(record[Schema.Host.HostType.Name], false);

                        resetList.Add(resetFlag);
                    }
                }
            }

            return resetList;
        }
    }
}
