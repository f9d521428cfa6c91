/*
 * Reads and writes backup location pool rows and the references to them held by hosts, virtual
 * machines, backup locations and the offsite link table. Each query is assembled with the query
 * builder from the injected database, run through a command created by the base repository's
 * Context, and each pool row is filled by Map and then given its locations from the
 * IBackupLocations repository. Lookups for a virtual machine fall back to the default pool of the
 * matching primary or secondary type when no pool is assigned. That fallback is skipped when the
 * default pool holds a host-bound Local location and the machine's host type is Offsite.
 * ToggleDefault keeps at most one default pool per primary flag by clearing the others before
 * setting the chosen one. Delete clears every foreign reference before it removes the pool row
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.Config.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using LocationType = Lannoto.Vmb.SharedContracts.Data.Config.LocationType;
using LocalBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using BackupLocationPoolPriorityType = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPoolPriorityType;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using BackupLocationPool = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool;

using Convert = System.Convert;
using DataTable = System.Data.DataTable;

namespace Lannoto.Providers.Config.Repositories
{
    /// <summary>
    /// Repository for BackupLocationPool objects. The base class supplies Context, which creates
    /// commands and the tracer, and RepositoryProvider, which gives access to the location, virtual
    /// machine and offsite link repositories this class calls.
    /// </summary>
    public class BackupLocationPools : Repository<BackupLocationPool>, IBackupLocationPools
    {
        /// <summary>
        /// Used to get a fresh query builder for every statement and to convert raw record values,
        /// while the commands themselves come from Context.
        /// </summary>
        private readonly IDatabase database;

        /// <summary>
        /// Only the database argument is checked for null here; context and repositoryProvider are
        /// handed to the base constructor unchecked at this level.
        /// </summary>
        public BackupLocationPools(IDatabaseContext context, IDatabase database,
            IRepositoryProvider repositoryProvider)
            : base(context, repositoryProvider)
        {
            if (database == null)
                throw new ArgumentNullException(nameof(database));
            this.database = database;
        }

        /// <summary>
        /// Copies one pool row's columns onto the given object but leaves BackupLocations
        /// untouched, so every reader loop below calls MapBackupLocations right after it.
        /// </summary>
        protected override void Map(System.Data.IDataRecord record, BackupLocationPool backupLocationPool)
        {
            backupLocationPool.ID = database.ParseDataRowMember<string>(record[Schema.BackupLocationPool.BackupLocationPoolId.Name]);
            backupLocationPool.PoolLabel = database.ParseDataRowMember<string>(record[Schema.BackupLocationPool.Label.Name]);
            backupLocationPool.PriorityType =
                database.ParseDataRowMember<BackupLocationPoolPriorityType>(record[Schema.BackupLocationPool.PriorityType.Name], true);
            // IsPrimary is read as an int and turned into a bool, so any nonzero value becomes
            // true; for example 1 gives true and 0 gives false.
            backupLocationPool.IsPrimary = Convert.ToBoolean(
                database.ParseDataRowMember<int>(record[Schema.BackupLocationPool.IsPrimary.Name]));
            // IsDefault and IsCMCManaged are read as nullable ints; Convert.ToBoolean on a null
            // value yields false, so a NULL column reads as not default and not managed.
            backupLocationPool.IsDefault = Convert.ToBoolean(
                database.ParseDataRowMember<Int32?>(record[Schema.BackupLocationPool.IsDefault.Name]));
            backupLocationPool.IsCMCManaged =
                Convert.ToBoolean(
                    database.ParseDataRowMember<Int32?>(record[Schema.BackupLocationPool.IsCMCManaged.Name]));
            backupLocationPool.OffsiteServerId =
                database.ParseDataRowMember<string>(record[Schema.BackupLocationPool.OffsiteServerId.Name]);
            backupLocationPool.BackupPriority =
                database.ParseDataRowMember<int?>(record[Schema.BackupLocationPool.BackupPriority.Name]);
        }

        /// <summary>
        /// Fills BackupLocations by asking the IBackupLocations repository for all locations with
        /// this pool's ID, which needs ID to be mapped first. The record argument is not read.
        /// </summary>
        protected void MapBackupLocations(System.Data.IDataRecord record, BackupLocationPool backupLocationPool)
        {
            var backupLocationRepo = RepositoryProvider.GetRepository<IBackupLocations>();
            // The cast requires GetByPoolId to return an actual List<BackupLocation>; any other
            // collection type throws InvalidCastException here.
            backupLocationPool.BackupLocations = (List<BackupLocation>)backupLocationRepo.GetByPoolId(backupLocationPool.ID);
        }

        #region IBackupLocationPools Members

        /// <summary>
        ///     Returns <see cref="BackupLocationPool" />
        /// </summary>
        /// <param name="backupLocationPoolId"></param>
        /// <returns></returns>
        public BackupLocationPool Get(string backupLocationPoolId)
        {
            // Selects every column of the pool table where the pool ID matches the argument.
            var builder = database.GetQueryBuilder();

            builder.QueryType = QueryType.Select;
            builder.SelectAllColumns();
            builder.SelectFromTables(Schema.BackupLocationPool.TableName);
            builder.AddWhere(Schema.BackupLocationPool.BackupLocationPoolId.Name, Comparison.Equals,
                backupLocationPoolId);

            string qry = builder.BuildQuery("Get");

            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = qry;

                using (var reader = cmd.ExecuteReader())
                {
                    // The return inside the loop means only the first matching row is used, even
                    // if several rows share the ID.
                    while (reader.Read())
                    {
                        var backupLocationPool = new BackupLocationPool();
                        Map(reader, backupLocationPool);
                        MapBackupLocations(reader, backupLocationPool);
                        return backupLocationPool;
                    }
                }
            }

            // Reached only when the query returns no row, so an unknown ID throws instead of
            // returning null. The error code has the requested ID appended after a dash.
            throw new Exception("ALTERR_CONFIGREPOS_010-" + backupLocationPoolId);
        }

        /// <summary>
        ///     Returns a collection of <see cref="BackupLocationPool" />
        /// </summary>
        /// <param name="backupLocationPoolIds"></param>
        /// <returns></returns>
        public IEnumerable<BackupLocationPool> Get(IEnumerable<string> backupLocationPoolIds)
        {
            // Looks up each ID in order through Get(string). Because that method throws for an
            // unknown ID, the loop stops at the first missing one and none of the pools gathered
            // so far are returned.
            var backupLocationPools = new List<BackupLocationPool>();
            foreach (string backupLocationPoolId in backupLocationPoolIds)
            {
                var backupLocationPool = Get(backupLocationPoolId);
                if (backupLocationPool != null)
                {
                    backupLocationPools.Add(backupLocationPool);
                }
            }

            return backupLocationPools;
        }

        /// <summary>
        ///     Returns a <see cref="BackupLocationPool"/> that is marked as the default one for a given location type.
        /// </summary>
        /// <param name="isPrimary">Type of location, either Primary or Secondary.</param>
        /// <returns>
        ///     A <see cref="BackupLocationPool"/>that is marked as the default one for a given location type if found; otherwise null.
        /// </returns>
        public BackupLocationPool GetDefault(bool isPrimary)
        {
            // Filters on both the primary flag and IsDefault = true. ToggleDefault tries to keep
            // only one such row per primary flag, but if several exist the first row read is
            // returned.
            var builder = database.GetQueryBuilder();
            builder.QueryType = QueryType.Select;
            builder.SelectAllColumns();
            builder.SelectFromTables(Schema.BackupLocationPool.TableName);

            builder.AddWhere(Schema.BackupLocationPool.IsPrimary.Name, Comparison.Equals, isPrimary);
            builder.AddWhere(Schema.BackupLocationPool.IsDefault.Name, Comparison.Equals, true);

            string qry = builder.BuildQuery("GetDefault");
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = qry;

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var backupLocationPool = new BackupLocationPool();
                        Map(reader, backupLocationPool);
                        MapBackupLocations(reader, backupLocationPool);
                        return backupLocationPool;
                    }
                }
            }
            // No default pool for this primary flag; callers treat null as having no fallback.
            return null;
        }

        /// <summary>
        /// Gets the primary[backup] location pool of this vm because:
        /// 1. The [primary] location pool already assigned to this VM
        /// 2. The [primary] default location pool at the time when this VM was backed up
        /// 3. The [primary] default location pool at the time when this VM was added
        /// </summary>
        /// <param name="virtualMachineDbId"></param>
        /// <returns></returns>
        public BackupLocationPool GetPrimaryByVirtualMachineDbId(string virtualMachineDbId)
        {
            // First tries the pool the machine points to directly, joining the VirtualMachine
            // table on its primary pool foreign key to the pool ID.
            var builder = database.GetQueryBuilder();
            builder.QueryType = QueryType.Select;
            builder.SelectAllColumns();
            builder.SelectFromTables(Schema.BackupLocationPool.TableName);

            string onColumn = Schema.VirtualMachine.PrimaryBackupLocationPoolFk.Name;
            var joinClause = new JoinClause(JoinType.InnerJoin,
                Schema.VirtualMachine.TableName,
                onColumn, Comparison.Equals,
                Schema.BackupLocationPool.TableName,
                Schema.BackupLocationPool.BackupLocationPoolId.Name);
            builder.AddJoin(joinClause);
            // The fully qualified column name is used for the filter because two tables take part
            // in the query.
            builder.AddWhere(Schema.VirtualMachine.VirtualMachineDbId.FullName, Comparison.Equals, virtualMachineDbId);

            string qry = builder.BuildQuery("GetPrimaryByVirtualMachineDbId");

            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = qry;

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var backupLocationPool = new BackupLocationPool();
                        Map(reader, backupLocationPool);
                        MapBackupLocations(reader, backupLocationPool);
                        return backupLocationPool;
                    }
                }
            }

            // Else it's not in the host for this VM. Try to return the single event
            // of assigned pool to this machine
            bool hostLocalNodeFoundInDefaultPool = false;
            // Fallback when the machine has no directly assigned primary pool: take the default
            // primary pool, if there is one.
            var primaryPool = GetDefault(true);
            if (primaryPool != null)
            {
                // Scans only Local locations; the loop stops at the first one whose connected host
                // has a non-empty ID.
                var localPrimaryPoolloc = primaryPool.BackupLocations.Where(x => x.LocationType == LocationType.Local);
                foreach (var localPrimaryLoc in localPrimaryPoolloc)
                {
                    // The cast assumes every location of type Local is a
                    // LocalBackupLocation; any other runtime type throws InvalidCastException
                    // here.
                    var loc = (LocalBackupLocation)localPrimaryLoc;
                    if (!string.IsNullOrEmpty(loc.ConnectedToHost?.ID))
                    {
                        hostLocalNodeFoundInDefaultPool = true;
                        break;
                    }
                }
                // The default primary pool is withheld only when it holds a Local
                // location tied to a host and this machine's host type is Offsite; without either
                // condition the default is returned.
                if ((hostLocalNodeFoundInDefaultPool) && (RepositoryProvider.GetRepository<IVirtualMachines>().GetHostType(virtualMachineDbId) == HostType.Offsite))
                {
                    return null;
                }
                return primaryPool;
            }

            // No assigned pool and no default primary pool exist.
            return null;
        }

        /// <summary>
        /// Returns a collection of <see cref="BackupLocationPool"/> that are offsite pools of the provided virtualMachineDbId.
        /// </summary>
        /// <param name="virtualMachineDbId">Virtual machine to find the pools assigned to.</param>
        /// <returns>
        ///     If the virtualMachineDbId already exists in VirtualMachineOffsiteLocationPool, then 
        ///     the list of assigned VirtualMachineOffsiteLocationPool pools will be returned.
        ///     If empty then the default location pool from HostsAndLocationPools that has isPrimary 
        ///     flag set to false will be returned.
        /// </returns>
        public IEnumerable<BackupLocationPool> GetOffsiteByVirtualMachineDbId(string virtualMachineDbId)
        {
            // Result list that is returned in every case, so callers get an empty list rather than
            // null when nothing applies.
            List<BackupLocationPool> offsitePools = new List<BackupLocationPool>();

            var builder = database.GetQueryBuilder();
            builder.QueryType = QueryType.Select;
            builder.SelectAllColumns();
            builder.SelectFromTables(Schema.BackupLocationPool.TableName);

            // Two inner joins link the machine to its rows in VirtualMachineOffsiteLocationPool,
            // and those rows to the pool table, so one machine can yield several offsite pools.
            builder.AddJoin(new JoinClause(JoinType.InnerJoin,
                Schema.VirtualMachine.TableName,
                Schema.VirtualMachine.VirtualMachineDbId.Name, Comparison.Equals,
                Schema.VirtualMachineOffsiteLocationPool.TableName,
                Schema.VirtualMachineOffsiteLocationPool.VirtualMachineFk.Name)
            );

            builder.AddJoin(new JoinClause(JoinType.InnerJoin,
                Schema.VirtualMachineOffsiteLocationPool.TableName,
                Schema.VirtualMachineOffsiteLocationPool.BackupLocationPoolFk.Name, Comparison.Equals,
                Schema.BackupLocationPool.TableName,
                Schema.BackupLocationPool.BackupLocationPoolId.Name));

            builder.AddWhere(Schema.VirtualMachine.VirtualMachineDbId.FullName, Comparison.Equals,
                virtualMachineDbId);

            string qry = builder.BuildQuery("GetOffsiteByVirtualMachineDbId");

            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = qry;

                using (var reader = cmd.ExecuteReader())
                {
                    // Unlike the single-pool lookups, this loop keeps every matching row.
                    while (reader.Read())
                    {
                        var backupLocationPool = new BackupLocationPool();
                        Map(reader, backupLocationPool);
                        MapBackupLocations(reader, backupLocationPool);
                        offsitePools.Add(backupLocationPool);
                    }
                }
            }
            // Any explicitly assigned offsite pools take precedence, and the default secondary
            // pool is not added in that case.
            if(offsitePools.Any())
            {
                return offsitePools;
            }

            // Else we are not assigned any, so we return the available pools. If there are none then nothing is returned.
            var defaultPool = GetDefault(false);
            if(defaultPool == null)
            {
                return offsitePools;
            }

            var anyLocalEventLocationExists = false;
            // Despite the variable names this looks for Local locations inside the
            // default secondary pool, the same test the primary lookup applies.
            var localSecondardPoolloc = defaultPool.BackupLocations.Where(x => x.LocationType == LocationType.Local);
            foreach (var localSecondardPool in localSecondardPoolloc)
            {
                // Same cast rule as in the primary lookup: a Local location that is not a
                // LocalBackupLocation throws InvalidCastException.
                var loc = (LocalBackupLocation)localSecondardPool;
                if (!string.IsNullOrEmpty(loc.ConnectedToHost?.ID))
                {
                    anyLocalEventLocationExists = true;
                    break;
                }
            }
            // If the default secondary pool holds a host-bound Local location and the machine's
            // host is Offsite, the empty list is returned. Otherwise the default pool becomes the
            // only entry.
            if ((anyLocalEventLocationExists) && (RepositoryProvider.GetRepository<IVirtualMachines>().GetHostType(virtualMachineDbId) == HostType.Offsite))
            {
                return offsitePools;
            }

            offsitePools.Add(defaultPool);
            return offsitePools;
        }

        /// <summary>
        /// Gets primary[backup] location pool of this VM for its replication because:
        /// 1. The [primary] location pool already assigned to this VM for its replication
        /// 2. The [primary] default location pool at the time when this VM was replicated
        /// 3. The [primary] default location pool at the time when this VM was replicated
        /// </summary>
        /// <param name="virtualMachineDbId"></param>
        /// <returns></returns>
        public BackupLocationPool GetByVirtualMachineDbIdReplication(string virtualMachineDbId)
        {
            // Same shape as the direct primary lookup, but it joins on the machine's replication
            // pool foreign key and has no default-pool fallback.
            var builder = database.GetQueryBuilder();
            builder.QueryType = QueryType.Select;
            builder.SelectAllColumns();
            builder.SelectFromTables(Schema.BackupLocationPool.TableName);

            string onColumn = Schema.VirtualMachine.ReplicationBackupLocationPoolFk.Name;
            var joinClause = new JoinClause(JoinType.InnerJoin,
                Schema.VirtualMachine.TableName,
                onColumn, Comparison.Equals,
                Schema.BackupLocationPool.TableName,
                Schema.BackupLocationPool.BackupLocationPoolId.Name);
            builder.AddJoin(joinClause);
            builder.AddWhere(Schema.VirtualMachine.VirtualMachineDbId.FullName, Comparison.Equals, virtualMachineDbId);

            string qry = builder.BuildQuery("GetByVirtualMachineDbIdReplication");

            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = qry;

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var backupLocationPool = new BackupLocationPool();
                        Map(reader, backupLocationPool);
                        MapBackupLocations(reader, backupLocationPool);
                        return backupLocationPool;
                    }
                }
            }

            // No replication pool is assigned to this machine, or the machine ID does not exist.
            return null;
        }

        /// <summary>
        /// Get the <see cref="BackupLocationPool"/> assocaited with the provided <see cref="Host"/> defined by hostId.
        /// </summary>
        /// <param name="hostId">Defines which <see cref="Host"/> is assocaited with required BackupLocationPool.</param>
        /// <param name="primary">Specify if the <see cref="BackupLocationPool"/> is a backup or replication pool.</param>
        /// <param name="includeRemovedHosts"></param>
        /// <returns>The <see cref="BackupLocationPool"/> assocaited with the provided <see cref="Host"/> defined by hostId if successfull; otherwise null.</returns>
        public BackupLocationPool GetByHostId(string hostId, bool primary, bool includeRemovedHosts = false)
        {
            var builder = database.GetQueryBuilder();
            builder.QueryType = QueryType.Select;
            builder.SelectAllColumns();
            builder.SelectFromTables(Schema.BackupLocationPool.TableName);

            // The primary argument picks which host foreign key column is joined: the primary pool
            // column when true, the secondary pool column when false.
            string onColumn = primary
                ? Schema.Host.PrimaryBackupLocationPoolFk.Name
                : Schema.Host.SecondaryBackupLocationPoolFk.Name;
            var joinClause = new JoinClause(JoinType.InnerJoin,
                Schema.Host.TableName,
                onColumn, Comparison.Equals,
                Schema.BackupLocationPool.TableName,
                Schema.BackupLocationPool.BackupLocationPoolId.Name);
            builder.AddJoin(joinClause);
            builder.AddWhere(Schema.Host.HostId.FullName, Comparison.Equals, hostId);
            if (!includeRemovedHosts)
            {
                //In case the host has been deleted, but the vm being backedup was associated with the host, the host delete will not delete the reference from VirtualMachine, so when the last VM backed up is deleted (again) we have to do it here
                //Also, in future we may have a restore where the VM's host as been removed (not just deleted) so we want to include removed ones if were using this in a restore.
                var removedClause = new WhereClause(Schema.Host.Removed.Name, Comparison.Equals, null);
                removedClause.AddClause(LogicOperator.Or, Schema.Host.Removed.Name, Comparison.NotEquals, 1);
                builder.AddWhere(removedClause); 
            }

            string qry = builder.BuildQuery("GetByHostId");

            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = qry;

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var backupLocationPool = new BackupLocationPool();
                        Map(reader, backupLocationPool);
                        MapBackupLocations(reader, backupLocationPool);
                        return backupLocationPool;
                    }
                }
            }

            return null;
        }

        /// <summary>
        ///     Returns a collection of <see cref="BackupLocationPool" />
        /// </summary>
        /// <param name="isPrimary">Defines which pools to return, backup or replication.</param>
        /// <returns></returns>
        public IEnumerable<BackupLocationPool> Get(bool? isPrimary = null)
        {
            // With isPrimary null no filter is added and every pool is returned; true or false
            // limits the result to pools with that flag.
            var backupLocationPools = new List<BackupLocationPool>();
            var builder = database.GetQueryBuilder();
            builder.QueryType = QueryType.Select;
            builder.SelectAllColumns();
            builder.SelectFromTable(Schema.BackupLocationPool.TableName);
            if (isPrimary.HasValue)
            {
                builder.AddWhere(Schema.BackupLocationPool.IsPrimary.Name, Comparison.Equals, isPrimary);
            }

            string qry = builder.BuildQuery("Get");

            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = qry;

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var backupLocationPool = new BackupLocationPool();
                        Map(reader, backupLocationPool);
                        MapBackupLocations(reader, backupLocationPool);
                        backupLocationPools.Add(backupLocationPool);
                    }
                }
            }

            return backupLocationPools;
        }

        /// <summary>
        /// Retrieves all poolIds
        /// </summary>
        /// <returns>A collection of all current poolIds</returns>
        public HashSet<string> GetPoolIds()
        {
            // Only the ID column is selected and neither Map nor MapBackupLocations runs, so this
            // is cheaper than Get(). The HashSet drops duplicate IDs.
            var backupLocationPoolIds = new HashSet<string>();
            var builder = database.GetQueryBuilder();
            builder.QueryType = QueryType.Select;
            builder.SelectColumn(Schema.BackupLocationPool.BackupLocationPoolId.Name);
            builder.SelectFromTable(Schema.BackupLocationPool.TableName);

            var qry = builder.BuildQuery("GetPoolIds");

            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = qry;

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        backupLocationPoolIds.Add(database.ParseDataRowMember<string>(reader[Schema.BackupLocationPool.BackupLocationPoolId.Name]));
                    }
                }
            }

            return backupLocationPoolIds;
        }

        /// <summary>
        ///     Returns a collection of <see cref="BackupLocationPool" />
        /// </summary>
        /// <returns></returns>
        public IEnumerable<BackupLocationPool> GetMangedByCMC()
        {
            // Returns only pools whose IsCMCManaged column equals true, each one with its
            // locations loaded.
            var backupLocationPools = new List<BackupLocationPool>();
            var builder = database.GetQueryBuilder();
            builder.QueryType = QueryType.Select;
            builder.SelectAllColumns();
            builder.SelectFromTable(Schema.BackupLocationPool.TableName);

            builder.AddWhere(Schema.BackupLocationPool.IsCMCManaged.Name, Comparison.Equals, true);

            string qry = builder.BuildQuery("GetMangedByCMC");

            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = qry;

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var backupLocationPool = new BackupLocationPool();
                        Map(reader, backupLocationPool);
                        MapBackupLocations(reader, backupLocationPool);
                        backupLocationPools.Add(backupLocationPool);
                    }
                }
            }

            return backupLocationPools;
        }

        public string Create(BackupLocationPool backupLocationPool)
        {
            // A missing ID is replaced with a new GUID string on the caller's object itself, so
            // the caller sees the generated ID after the call as well as in the return value.
            if (string.IsNullOrEmpty(backupLocationPool.ID))
            {
                // create unique id for backup location pool
                backupLocationPool.ID = Guid.NewGuid().ToString();
            }
            var builder = database.GetQueryBuilder();
            builder.QueryType = QueryType.Insert;
            builder.SelectFromTable(Schema.BackupLocationPool.TableName);
            // The same column map that Update uses, so an insert writes every mapped column, ID
            // included.
            builder.Inserts = MapBackupLocationPoolValues(backupLocationPool);

            bool success;
            string qry = builder.BuildQuery("Create");
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = qry;
                int result;
                // ExecuteNonQuery returns an int and its invariant string form always parses, so
                // success records that the command returned a count, not how many rows it changed.
                success = int.TryParse(cmd.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out result);
            }
            if (success)
            {
                Context.Tracer.Debug($"Backup Location Pool ID: {backupLocationPool.ID} created", this, "Create");
                return backupLocationPool.ID;
            }
            Context.Tracer.Debug("Backup Location Pool could not be created - Command Failed", this, "Create");
            throw new Exception("ALTERR_CONFIGREPOS_011");
        }

        public IEnumerable<string> Create(IEnumerable<BackupLocationPool> backupLocationPools)
        {
            // ToList forces every insert to run before returning. If one insert throws, the ones
            // before it have already run and are not undone here.
            return backupLocationPools.Select(Create).ToList();
        }

        /// <summary>
        ///     Returns whether or not Backup Location Pool Was updated
        /// </summary>
        /// <param name="backupLocationPool"></param>
        /// <returns></returns>
        public void Update(BackupLocationPool backupLocationPool)
        {
            // Overwrites every mapped column of the row with this ID, IsDefault included. Setting
            // IsDefault this way does not clear the flag on other pools; ToggleDefault does that.
            var builder = database.GetQueryBuilder();
            builder.QueryType = QueryType.Update;
            builder.SelectFromTable(Schema.BackupLocationPool.TableName);
            builder.Updates = MapBackupLocationPoolValues(backupLocationPool);
            builder.AddWhere(Schema.BackupLocationPool.BackupLocationPoolId.Name, Comparison.Equals,
                backupLocationPool.ID);

            bool success;
            string qry = builder.BuildQuery("Update");
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = qry;
                int result;
                success = int.TryParse(cmd.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out result);
            }
            if (success)
            {
                Context.Tracer.Debug($"Backup Location Pool ID: {backupLocationPool.ID} updated", this,
                    "Update");
                return;
            }
            Context.Tracer.Debug("Backup Location Pool could not be updated - Command Failed", this,
                "Update");
            throw new Exception("ALTERR_CONFIGREPOS_012");
        }

        /// <summary>
        /// Handles the logic to toggle a Backup Location Pool isDefault flag. If provided pool's isDefault flag is being set to true then 
        /// all other pools of a given primary location type will have their isDefault flag set to false.
        /// </summary>
        /// <param name="backupLocationPoolId">Backup Location Pool ID which isDefault flag to set.</param>
        /// <param name="isPrimary">Defines which pools are affected by the operation.</param>
        /// <param name="isDefault">Value to set for the IsDefault flag.</param>
        public void ToggleDefault(string backupLocationPoolId, bool isPrimary, bool isDefault, bool fromAutoConfiguration = false)
        {
            bool bAutoConfigEnable = false;
            // When making a pool the default, first clear IsDefault on every other pool with the
            // same primary flag so that only the target remains set afterwards.
            if (isDefault)
            {
                var builder = database.GetQueryBuilder();
                builder.QueryType = QueryType.Update;
                builder.SelectFromTable(Schema.BackupLocationPool.TableName);
                builder.Updates = new Dictionary<string, object>
                {
                    {Schema.BackupLocationPool.IsDefault.Name, false}
                };

                builder.AddWhere(Schema.BackupLocationPool.BackupLocationPoolId.Name, Comparison.NotEquals, backupLocationPoolId);
                builder.AddWhere(Schema.BackupLocationPool.IsPrimary.Name, Comparison.Equals, isPrimary);
                string qry = builder.BuildQuery("ToggleDefault");
                using (var cmd = Context.CreateCommand())
                {
                    cmd.CommandText = qry;

                    cmd.ExecuteNonQuery();
                }
                // Set only after the clearing update, which makes the condition below true when
                // isDefault is true.
                bAutoConfigEnable = true;
                Context.Tracer.Debug(
                    $"All Backup Location Pools of primary type {isPrimary} apart from ID: {backupLocationPoolId} set to default = false",
                    this, "ToggleDefault");
            }
            // The condition is true when isDefault is false and, through the flag, when it is
            // true, so the write on the target row always follows.
            if ((!isDefault) || (bAutoConfigEnable))
            {
                var builder = database.GetQueryBuilder();
                builder.QueryType = QueryType.Update;
                builder.SelectFromTable(Schema.BackupLocationPool.TableName);
                builder.Updates = new Dictionary<string, object>
                {
                    {Schema.BackupLocationPool.IsDefault.Name, isDefault}
                };
                builder.AddWhere(Schema.BackupLocationPool.BackupLocationPoolId.Name, Comparison.Equals,
                    backupLocationPoolId);
                // The target row is also matched on the primary flag. If the pool's stored flag
                // differs from isPrimary nothing is updated here, although the clearing step above
                // may already have run.
                builder.AddWhere(Schema.BackupLocationPool.IsPrimary.Name, Comparison.Equals, isPrimary);

                string qry = builder.BuildQuery("ToggleDefault");
                using (var cmd = Context.CreateCommand())
                {
                    cmd.CommandText = qry;

                    cmd.ExecuteNonQuery();
                }
                Context.Tracer.Debug($"Backup Location Pool ID: {backupLocationPoolId} updated", this,
                    "ToggleDefault");
            }
        }

        public void Update(IEnumerable<BackupLocationPool> backupLocationPools)
        {
            foreach (var backupLocationPool in backupLocationPools)
            {
                Update(backupLocationPool);
            }
        }

        /// <summary>
        ///     Returns whether or not Backup Location Pool Was deleted
        /// </summary>
        public void Delete(string backupLocationPoolId)
        {
            // Step 1 - Delete all backup locations (including the map)
            var backupLocationRepo = RepositoryProvider.GetRepository<IBackupLocations>();
            // Deletes the pool's backup locations first; the step header says the location map
            // goes with them inside that repository.
            backupLocationRepo.DeleteByPoolId(backupLocationPoolId);

            // Step 2 - update hosts and virtual machines, by removing FK references
            var builder = database.GetQueryBuilder();
            builder.QueryType = QueryType.Update;
            builder.SelectFromTable(Schema.Host.TableName);
            // Host foreign keys that point at this pool are set to an empty string, not NULL; the
            // same value is used for every reference cleared below.
            builder.Updates = MapHostPrimaryLocationPool(string.Empty);
            builder.AddWhere(Schema.Host.PrimaryBackupLocationPoolFk.Name, Comparison.Equals,
                backupLocationPoolId);

            // Only the final delete of the pool row assigns this; the updates that clear
            // references do not check their results.
            bool success;
            string qry = builder.BuildQuery("Delete");
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = qry;

                cmd.ExecuteNonQuery();
            }
            Context.Tracer.Debug("Deleted primary backup location pool reference from Hosts table", this,
                "Delete");

            var builder2 = database.GetQueryBuilder();
            builder2.QueryType = QueryType.Update;
            builder2.SelectFromTable(Schema.Host.TableName);
            builder2.Updates = MapHostSecondaryLocationPool(string.Empty);
            builder2.AddWhere(Schema.Host.SecondaryBackupLocationPoolFk.Name, Comparison.Equals,
                backupLocationPoolId);

            qry = builder2.BuildQuery("Delete");
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = qry;

                cmd.ExecuteNonQuery();
            }
            Context.Tracer.Debug($"Deleted secondary backup location pool reference from Hosts table", this,
                "Delete");

            var builder3 = database.GetQueryBuilder();
            builder3.QueryType = QueryType.Update;
            builder3.SelectFromTable(Schema.VirtualMachine.TableName);
            builder3.Updates = MapVirtualMachinePrimaryLocationPool(string.Empty);
            builder3.AddWhere(Schema.VirtualMachine.PrimaryBackupLocationPoolFk.Name, Comparison.Equals,
                backupLocationPoolId);

            qry = builder3.BuildQuery("Delete");
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = qry;

                cmd.ExecuteNonQuery();
            }
            Context.Tracer.Debug($"Deleted primary backup location pool reference from VirtualMachine table", this,
                "Delete");

            var vmOffsiteLocationPoolsRepo = RepositoryProvider.GetRepository<IVirtualMachineOffsiteLocationPools>();
            // Offsite assignments live in a link table, so each matching row is deleted through
            // its repository rather than cleared with an update.
            var vmOffsiteLocationPools = vmOffsiteLocationPoolsRepo.GetByBackupLocationPoolIds(new string[] { backupLocationPoolId });
            foreach(var pool in vmOffsiteLocationPools)
            {
                vmOffsiteLocationPoolsRepo.Delete(pool.ID);
            }

            Context.Tracer.Debug($"Deleted secondary backup location pool reference from VirtualMachine table", this,
                    "Delete");

            var builder4 = database.GetQueryBuilder();
            builder4.QueryType = QueryType.Update;
            builder4.SelectFromTable(Schema.VirtualMachine.TableName);
            builder4.Updates = MapVirtualMachineReplicationLocationPool(string.Empty);
            builder4.AddWhere(Schema.VirtualMachine.ReplicationBackupLocationPoolFk.Name, Comparison.Equals,
                backupLocationPoolId);

            qry = builder4.BuildQuery("Delete");
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = qry;

                cmd.ExecuteNonQuery();
            }
            Context.Tracer.Debug("Deleted replication backup location pool reference from VirtualMachine table", this,
                "Delete");

            // Removes the pool row last, after every host, machine and link reference to its ID
            // has been cleared above.
            var builder5 = database.GetQueryBuilder();
            builder5.QueryType = QueryType.Delete;
            builder5.SelectFromTable(Schema.BackupLocationPool.TableName);
            builder5.AddWhere(Schema.BackupLocationPool.BackupLocationPoolId.Name, Comparison.Equals,
                backupLocationPoolId);

            qry = builder5.BuildQuery("Delete");
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = qry;
                int result;
                success = int.TryParse(cmd.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out result);
            }
            if (!success)
            {
                Context.Tracer.Debug("Backup Location Pool could not be deleted - Command Failed", this,
                    "Delete");
                throw new Exception("ALTERR_CONFIGREPOS_013");
            }
            Context.Tracer.Debug($"Backup Location Pool ID: {backupLocationPoolId} deleted", this, "Delete");
        }

        public void Delete(IEnumerable<string> backupLocationPoolIds)
        {
            foreach (string backupLocationPoolId in backupLocationPoolIds)
            {
                Delete(backupLocationPoolId);
            }
        }

        public void UnassignAllBackupLocations(string backupLocationPoolId)
        {
            // Detaches the pool's locations by blanking their pool foreign key; unlike Delete, the
            // location rows stay in the table.
            var builder5 = database.GetQueryBuilder();
            builder5.QueryType = QueryType.Update;
            builder5.SelectFromTable(Schema.BackupLocation.TableName);
            builder5.Updates = new Dictionary<string, object>()
            {
                { Schema.BackupLocation.BackupLocationPoolFk.Name, string.Empty }
            };
            builder5.AddWhere(Schema.BackupLocation.BackupLocationPoolFk.Name, Comparison.Equals, backupLocationPoolId);

            bool success;
            string qry = builder5.BuildQuery("UnassignAllBackupLocations");
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = qry;
                int result;
                success = int.TryParse(cmd.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out result);
            }
            if (success)
            {
                Context.Tracer.Debug($"Backup locations of Backup Location Pool ID: {backupLocationPoolId} have been unassigned"
                    , this, "UnassignAllBackupLocations");
            }
            else
            {
                Context.Tracer.Debug($"Backup locations of Backup Location Pool ID: {backupLocationPoolId} could not be unassigned - Command failed"
                    , this, "UnassignAllBackupLocations");
                // The thrown text joins the error code and the pool ID with the separator shown.
                throw new Exception("ALTERR_CONFIGREPOS_014|^|" + backupLocationPoolId);
            }
        }

        public void UnassignAllBackupLocations(IEnumerable<string> backupLocationPoolIds)
        {
            foreach (string backupLocationPoolId in backupLocationPoolIds)
            {
                UnassignAllBackupLocations(backupLocationPoolId);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Column-to-value map shared by Create (as Inserts) and Update (as Updates). PriorityType
        /// is stored as its integer value, and ID is included, so an update writes the same ID it
        /// filters on.
        /// </summary>
        private static Dictionary<string, object> MapBackupLocationPoolValues(BackupLocationPool backupLocationPool)
        {
            return new Dictionary<string, object>()
            {
                { Schema.BackupLocationPool.BackupLocationPoolId.Name, backupLocationPool.ID },
                { Schema.BackupLocationPool.Label.Name, backupLocationPool.PoolLabel },
                { Schema.BackupLocationPool.PriorityType.Name, (int)backupLocationPool.PriorityType },
                { Schema.BackupLocationPool.IsPrimary.Name, backupLocationPool.IsPrimary },
                { Schema.BackupLocationPool.IsDefault.Name, backupLocationPool.IsDefault },
                { Schema.BackupLocationPool.IsCMCManaged.Name, backupLocationPool.IsCMCManaged },
                { Schema.BackupLocationPool.OffsiteServerId.Name, backupLocationPool.OffsiteServerId },
                { Schema.BackupLocationPool.BackupPriority.Name, backupLocationPool.BackupPriority },
            };
        }

        /// <summary>
        /// Each of these helpers builds a one-column update map for a single foreign key; Delete
        /// passes string.Empty to blank the reference.
        /// </summary>
        private Dictionary<string, object> MapHostPrimaryLocationPool(string backupLocationPoolId)
        {
            return new Dictionary<string, object>()
            {
                { Schema.Host.PrimaryBackupLocationPoolFk.Name, backupLocationPoolId }
            };
        }

        private Dictionary<string, object> MapHostSecondaryLocationPool(string backupLocationPoolId)
        {
            return new Dictionary<string, object>()
            {
                { Schema.Host.SecondaryBackupLocationPoolFk.Name, backupLocationPoolId }
            };
        }

        private Dictionary<string, object> MapVirtualMachinePrimaryLocationPool(string backupLocationPoolId)
        {
            return new Dictionary<string, object>()
            {
                { Schema.VirtualMachine.PrimaryBackupLocationPoolFk.Name, backupLocationPoolId }
            };
        }

        private Dictionary<string, object> MapVirtualMachineReplicationLocationPool(string backupLocationPoolId)
        {
            return new Dictionary<string, object>()
            {
                { Schema.VirtualMachine.ReplicationBackupLocationPoolFk.Name, backupLocationPoolId }
            };
        }

        /// <summary>
        /// Sets the managed flag and the offsite server ID together. Called with only the pool ID,
        /// it sets the flag to false and the server ID to null. Returns false when no row has that
        /// ID.
        /// </summary>
        public bool ToggleIsCMCManaged(string backupLocationPoolId, bool isCMCManaged = false, string offsiteServerId = null)
        {
            var builder = database.GetQueryBuilder();
            builder.QueryType = QueryType.Update;
            builder.SelectFromTable(Schema.BackupLocationPool.TableName);
            builder.Updates = new Dictionary<string, object>
                {
                    {Schema.BackupLocationPool.IsCMCManaged.Name, isCMCManaged},
                    {Schema.BackupLocationPool.OffsiteServerId.Name, offsiteServerId}
                };
            builder.AddWhere(Schema.BackupLocationPool.BackupLocationPoolId.Name, Comparison.Equals,
                backupLocationPoolId);

            var qry = builder.BuildQuery("ToggleIsCMCManaged");
            bool result;
            using (var cmd = Context.CreateCommand())
            { 
                cmd.CommandText = qry;
                result = cmd.ExecuteNonQuery() > 0;
            }
            Context.Tracer.Debug(
                $"Set Backup Location Pool : {backupLocationPoolId} and set isCMCManaged to {isCMCManaged}, was successful?  {result}",
                this, "ToggleIsCMCManaged");
            return result;
        }

        public bool ChangePoolIdAndSetDefaultFalse(string currentPoolId, string newPoolId, string offsiteServerId)
        {
            var builder = database.GetQueryBuilder();
            builder.QueryType = QueryType.Update;
            builder.SelectFromTable(Schema.BackupLocationPool.TableName);
            // Rewrites the pool's primary key. Rows in other tables that still hold currentPoolId
            // are not changed by this method.
            builder.Updates = new Dictionary<string, object>
            {
                {Schema.BackupLocationPool.BackupLocationPoolId.Name, newPoolId},
                {Schema.BackupLocationPool.IsCMCManaged.Name, !string.IsNullOrWhiteSpace(offsiteServerId)},
                {Schema.BackupLocationPool.OffsiteServerId.Name, string.IsNullOrWhiteSpace(offsiteServerId) ? null : offsiteServerId},
                {Schema.BackupLocationPool.IsDefault.Name, false }
            };
            builder.AddWhere(Schema.BackupLocationPool.BackupLocationPoolId.Name, Comparison.Equals,
                currentPoolId);

            var qry = builder.BuildQuery("ChangePoolIdAndSetDefaultFalse");
            bool result;
            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = qry;
                result = cmd.ExecuteNonQuery() > 0;
            }
            Context.Tracer.Debug(
                $"Changing Pool Id: {currentPoolId} to {newPoolId}, was successful?  {result}",
                this, "ChangePoolIdAndSetDefaultFalse");
            return result;
        }

        public bool CdpEnabledOnBackupLoactionInPast(string backupLocationPoolId)
        {
            var builder = database.GetQueryBuilder();
            builder.QueryType = QueryType.Select;
            
            // cast to boolean and use MAX since it will return 0 in case there are no CDP tasks for a given backup location pool Id
            var MaxAggregationTypeOfCdpEnabled = builder.BuildAggregation("(CASE WHEN " + Schema.VirtualMachineBackupSetting.CdpEnabled.Name + " IS NOT NULL THEN 1 ELSE 0 END)", AggregationType.Max, "CdpEnabledInPast");
            builder.SelectColumn(MaxAggregationTypeOfCdpEnabled);
            builder.SelectFromTable(Schema.VirtualMachine.TableName);

            // Inner join from the machine to its backup settings rows on the machine's database
            // ID, limited below to machines whose primary pool is this one.
            builder.AddJoin(JoinType.InnerJoin, Schema.VirtualMachineBackupSetting.TableName,
                Schema.VirtualMachineBackupSetting.VmDatabaseId.Name, Comparison.Equals,
                Schema.VirtualMachine.TableName, Schema.VirtualMachine.VirtualMachineDbId.Name
            );

            builder.AddWhere(new WhereClause(
                Schema.VirtualMachine.PrimaryBackupLocationPoolFk.Name,
                Comparison.Equals,
                backupLocationPoolId));

            var qry = builder.BuildQuery("CdpEnabledOnBackupLoactionInPast");

            using (var cmd = Context.CreateCommand())
            {
                cmd.CommandText = qry;
                var dbResult = cmd.ExecuteScalar();

                // When no row matches, MAX yields NULL, which the provider returns as DBNull, and
                // that is treated as false.
                if (dbResult == DBNull.Value)
                {
                    return false;
                }

                // Unboxing to long requires the provider to return the aggregate as a 64-bit
                // integer; any other boxed numeric type throws InvalidCastException.
                return (long)dbResult > 0;
            }
        }

        #endregion Private Methods
    }
}
