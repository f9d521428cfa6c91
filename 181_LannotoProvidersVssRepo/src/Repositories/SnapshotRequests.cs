/*
 * Stores snapshot requests in a database table and keeps three child tables in step with them:
 * jobs, virtual machines and volumes, each keyed by the snapshot request identifier. Most reads
 * build one SELECT that left-joins the three child tables, groups by request ID and
 * group-concatenates the child keys into three aliased columns, which Map splits on '|' back into
 * lists. Some reads then run GetVolumes or GetVirtualMachines once per row to attach full child
 * records. Insert and Update write the parent row first and add child rows only after that
 * succeeds, while DeleteSnapshotRequest removes the children before the parent. The host-based
 * cleanup methods pick requests by host list and heartbeat age and strip jobs or volumes from
 * them. Each statement is built by the builder from the injected IDatabase and run through a
 * command from the inherited Context.
 */
namespace Lannoto.Providers.VssRepo.Repositories
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using Lannoto.Common.Tracing.Sources;
    using Lannoto.Contracts.Data.Database.Clauses;
    using Lannoto.Contracts.Data.Database.Enums;
    using Lannoto.Contracts.Data.VSS.Repo;
    using Lannoto.Contracts.Interfaces.Database;
    using Lannoto.Contracts.Interfaces.VSS.Repo;
    using Lannoto.Contracts.Interfaces.VSS.Repo.Repositories;
    using static Lannoto.Providers.VssRepo.Helpers.Schema;
    using Lannoto.Vmb.SharedContracts.Data.Config;
    using Newtonsoft.Json;
    using SnapshotRequest = Lannoto.Providers.VssRepo.Helpers.Schema.SnapshotRequest;
    using SnapshotRequestEntity = Lannoto.Contracts.Data.VSS.Repo.SnapshotRequest;
    using VirtualMachine = Lannoto.Providers.VssRepo.Helpers.Schema.VirtualMachine;
    using VirtualMachineEntity = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;

    /// <summary>
    /// Provides access to the request snapshot repository
    /// </summary>
    public class SnapshotRequests : Repository<SnapshotRequestEntity>, ISnapshotRequests
    {
        /// <summary>
        /// Supplies the query builders and the column-value parsing used throughout; the commands
        /// that execute the built SQL come from the inherited Context instead.
        /// </summary>
        private readonly IDatabase database;

        /// <summary>
        /// Initializes a new instance of the <see cref="SnapshotRequests"/> class.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="database">The database.</param>
        /// <param name="repositoryProvider">The repository provider.</param>
        public SnapshotRequests(IDatabaseContext context, IDatabase database, IRepositoryProvider repositoryProvider) : base(context, repositoryProvider)
        {
            this.database = database;
        }

        /// <summary>
        /// Maps the specified record.
        /// </summary>
        /// <param name="record">The record.</param>
        /// <param name="snapshotRequest">The snapshot request to populate.</param>
        protected override void Map(IDataRecord record, SnapshotRequestEntity snapshotRequest)
        {
            // Map expects a row shaped by the grouped join queries in this class. Besides the
            // SnapshotRequest columns it reads the three SnapshotRequestGroupConcat aliases, so
            // the record must contain those aliased columns. A row from a plain select of the
            // request table does not have them. Columns are looked up by bare Name, which is why
            // the selects alias or name them that way.
            snapshotRequest.SnapshotRequestId = this.database.ParseDataRowMember<string>(record[SnapshotRequest.SnapshotRequestId.Name]);
            snapshotRequest.SnapshotSetId = this.database.ParseDataRowMember<string>(record[SnapshotRequest.SnapshotSetId.Name]);
            snapshotRequest.SnapshotDetails = this.database.ParseDataRowMember<string>(record[SnapshotRequest.SnapshotDetails.Name]);
            snapshotRequest.ClusterId = this.database.ParseDataRowMember<string>(record[SnapshotRequest.ClusterId.Name]);
            snapshotRequest.HostId = this.database.ParseDataRowMember<string>(record[SnapshotRequest.HostId.Name]);
            // SpecifyKind relabels the parsed value as UTC without changing its ticks. This pairs
            // with MapSnapshotRequestValues, which writes ToUniversalTime values, and with the
            // DateTime.UtcNow arithmetic in GetUnusedSnapshotRequests.
            snapshotRequest.LastHeartBeatTimestamp = DateTime.SpecifyKind(this.database.ParseDataRowMember<DateTime>(record[SnapshotRequest.LastHeartBeatTimestamp.Name]), DateTimeKind.Utc);
            snapshotRequest.RequestTimestamp = DateTime.SpecifyKind(this.database.ParseDataRowMember<DateTime>(record[SnapshotRequest.RequestTimestamp.Name]), DateTimeKind.Utc);
            // The column holds the integer written by the (int) cast in MapSnapshotRequestValues;
            // IDatabase turns it back into the enum with its customEnum option.
            snapshotRequest.HostOperatingSystemType = this.database.ParseDataRowMember<Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType>(record[SnapshotRequest.HostOperatingSystemType.Name], customEnum: true);
            snapshotRequest.AppConsistent = this.database.ParseDataRowMember<bool>(record[SnapshotRequest.AppConsistent.Name]);
            // A NULL UsingCbt is read as true, so rows without a stored value count as using CBT.
            // This matches the NULL-or-1 condition in GetPreviousSnapshotRequest.
            snapshotRequest.UsingCbt = record[SnapshotRequest.UsingCbt.Name] != DBNull.Value ? this.database.ParseDataRowMember<bool>(record[SnapshotRequest.UsingCbt.Name]) : true;

            // Because three child tables are left-joined, each request appears once per
            // combination of job, VM and volume rows, so a job ID repeats in the concatenation.
            // For example, with jobs A and B and three VMs the column could hold A|B|A|B|A|B, and
            // Distinct reduces it to A and B.
            var jobIds = this.database.ParseDataRowMember<string>(record[SnapshotRequestGroupConcat.JobIds]);
            // With no joined job rows the aggregate is null or empty, and JobIds is left as the
            // entity already had it rather than set to an empty list.
            if (!string.IsNullOrEmpty(jobIds))
            {
                snapshotRequest.JobIds = jobIds.Split('|').Distinct().ToList();
            }

            // Same split-and-deduplicate step for VM system IDs, which repeat once per joined job
            // and volume row.
            var virtualSystemIds = this.database.ParseDataRowMember<string>(record[SnapshotRequestGroupConcat.VirtualMachineSystemIds]);
            if (!string.IsNullOrEmpty(virtualSystemIds))
            {
                snapshotRequest.VirtualMachineSystemIds = virtualSystemIds.Split('|').Distinct().ToList();
            }

            // Volume identifiers likewise repeat per joined job and VM row; only the identifiers
            // come from here, and full VolumeDetail records need GetVolumes.
            var volumes = this.database.ParseDataRowMember<string>(record[SnapshotRequestGroupConcat.Volumes]);
            if (!string.IsNullOrEmpty(volumes))
            {
                snapshotRequest.Volumes = volumes.Split('|').Distinct().ToList();
            }
        }

        /// <summary>
        /// Fills a SnapshotRequestJob from a row of the job table alone, with no grouping columns;
        /// GetJobs is its caller.
        /// </summary>
        private void MapJob(IDataRecord record, SnapshotRequestJob snapshotRequestJob)
        {
            snapshotRequestJob.SnaphsotRequestId = this.database.ParseDataRowMember<string>(record[Job.SnapshotRequestId.Name]);
            snapshotRequestJob.JobId = this.database.ParseDataRowMember<string>(record[Job.JobId.Name]);
        }

        /// <summary>
        /// Inserts the specified snapshot request.
        /// </summary>
        /// <param name="snapshotRequest">The snapshot request.</param>
        /// <returns>SnapshotRequest.</returns>
        public SnapshotRequestEntity Insert(SnapshotRequestEntity snapshotRequest)
        {
            // The request ID keys the parent row and is passed to every child insert below, so an
            // empty ID throws before any SQL runs.
            if (string.IsNullOrEmpty(snapshotRequest.SnapshotRequestId))
            {
                throw new Exception("ALTERR_STUB_HBA_SNAPSHOT_INSERT_ID_002");
            }

            var builder = this.database.GetQueryBuilder();
            builder.QueryType = QueryType.Insert;
            builder.SelectFromTable(SnapshotRequest.TableName);
            // MapSnapshotRequestValues gives column-to-value pairs for the parent row; the builder
            // turns them into the INSERT column list and values.
            builder.Inserts = MapSnapshotRequestValues(snapshotRequest);

            var query = builder.BuildQuery("Insert");
            var result = false;

            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;
                // ExecuteNonQuery returns the affected row count. More than zero means the parent
                // row was written and the child inserts may go ahead.
                result = cmd.ExecuteNonQuery() > 0;
            }

            // Child rows are written only after the parent row exists, in the order VMs, jobs,
            // volumes, each as its own statement through the same Context.
            if (result)
            {
                foreach (var virtualMachine in snapshotRequest.VirtualMachineDetails)
                {
                    // The request-wide AppConsistent flag is stored on each VM row.
                    // GetVirtualMachines and GetVirtualMachine later turn it into
                    // BackupSettings.SkipVss.
                    AddVirtualMachine(snapshotRequest.SnapshotRequestId, virtualMachine.VirtualMachineSystemId, virtualMachine, snapshotRequest.AppConsistent);
                }

                foreach (var jobId in snapshotRequest.JobIds)
                {
                    // AddJob inserts a plain row without checking for an existing pair, so a
                    // duplicate job ID in the list gives a duplicate row. Map's Distinct hides it
                    // on read.
                    AddJob(snapshotRequest.SnapshotRequestId, jobId);
                }

                foreach (var volume in snapshotRequest.VolumeDetails)
                {
                    // Unlike VMs and jobs, a volume row takes its request ID from the VolumeDetail
                    // itself, not from snapshotRequest.SnapshotRequestId.
                    AddVolume(volume);
                }

                return snapshotRequest;
            }

            // Reached when the INSERT reported zero affected rows. The exception carries only a
            // code string, and no child rows have been written.
            throw new Exception("ALTERR_STUB_HBA_SNAPSHOT_INSERT_001");
        }

        /// <summary>
        /// Updates the specified snapshot request.
        /// </summary>
        /// <param name="snapshotRequest">The snapshot request.</param>
        /// <returns>SnapshotRequest.</returns>
        public SnapshotRequestEntity Update(SnapshotRequestEntity snapshotRequest)
        {
            // Same guard as Insert. The ID is both the WHERE key and the ID given to the child
            // inserts.
            if (string.IsNullOrEmpty(snapshotRequest.SnapshotRequestId))
            {
                throw new Exception("ALTERR_STUB_HBA_SNAPSHOT_UPDATE_ID_002");
            }

            var builder = this.database.GetQueryBuilder();
            builder.QueryType = QueryType.Update;
            builder.SelectFromTable(SnapshotRequest.TableName);
            // The SET list is the same full column map Insert uses. Because SnapshotSetId is left
            // out when empty, an empty value leaves the stored set ID unchanged instead of
            // clearing it.
            builder.Updates = MapSnapshotRequestValues(snapshotRequest);
            // Matches on the table-qualified ID column; the new ID value in the SET list equals
            // the WHERE value, so the key does not change.
            builder.AddWhere(SnapshotRequest.SnapshotRequestId.FullName, Comparison.Equals, snapshotRequest.SnapshotRequestId);

            var query = builder.BuildQuery("Update");
            var result = false;

            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;
                // Zero affected rows means no request had this ID. Control then falls through to
                // the exception below instead of creating one.
                result = cmd.ExecuteNonQuery() > 0;
            }

            // Children are added through the same Add methods as in Insert. This method issues no
            // DELETE against the child tables, so existing job, VM and volume rows stay in place
            // alongside the newly inserted ones.
            if (result)
            {
                foreach (var virtualMachine in snapshotRequest.VirtualMachineDetails)
                {
                    AddVirtualMachine(snapshotRequest.SnapshotRequestId, virtualMachine.VirtualMachineSystemId, virtualMachine, snapshotRequest.AppConsistent);
                }

                foreach (var jobId in snapshotRequest.JobIds)
                {
                    AddJob(snapshotRequest.SnapshotRequestId, jobId);
                }

                foreach (var volume in snapshotRequest.VolumeDetails)
                {
                    AddVolume(volume);
                }

                return snapshotRequest;
            }

            // Reached when no parent row matched the ID. Nothing was inserted into the child
            // tables.
            throw new Exception("ALTERR_STUB_HBA_SNAPSHOT_UPDATE_001");
        }

        /// <summary>
        /// Determines if the snapshot request exists.
        /// </summary>
        /// <param name="snapshotRequestId">The snapshot request identifier.</param>
        /// <returns><see cref="Boolean"/>.</returns>
        public bool Exists(string snapshotRequestId)
        {
            // Builds the same grouped join as Get(string) and only checks whether it yields a row.
            // Map is not called, so the aggregate columns are computed but unused.
            var builder = this.database.GetQueryBuilder();

            builder.SelectFromTable(SnapshotRequest.TableName);
            builder.QueryType = QueryType.Select;

            // Selects every SnapshotRequest field by its table-qualified FullName, then three
            // group-concat aggregates aliased with the SnapshotRequestGroupConcat names that Map
            // reads back.
            var selectColumns = SnapshotRequest.Fields.Select(s => s.FullName).ToList();
            selectColumns.Add(builder.BuildAggregation(Job.JobId.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.JobIds));
            selectColumns.Add(builder.BuildAggregation(VirtualMachine.VirtualMachineSystemId.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.VirtualMachineSystemIds));
            selectColumns.Add(builder.BuildAggregation(Volume.VolumeIdentifier.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.Volumes));
            builder.SelectColumns(selectColumns.ToArray());

            // Left joins keep requests that have no VMs, jobs or volumes: their aggregate columns
            // come back empty instead of the request being dropped. Grouping by request ID then
            // collapses the multiplied join rows into one row per request.
            builder.AddJoin(JoinType.LeftJoin, VirtualMachine.TableName, VirtualMachine.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            builder.AddJoin(JoinType.LeftJoin, Job.TableName, Job.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            builder.AddJoin(JoinType.LeftJoin, Volume.TableName, Volume.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            builder.GroupBy(new GroupByClause(SnapshotRequest.SnapshotRequestId.FullName));

            // The ID filter applies to the parent column before grouping, so at most one group can
            // come back.
            builder.AddWhere(SnapshotRequest.SnapshotRequestId.FullName, Comparison.Equals, snapshotRequestId);

            var query = builder.BuildQuery("Exists");

            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;

                using (var reader = cmd.ExecuteReader())
                {
                    // The loop body returns on the first row, so this acts as a single "is there
                    // any row" test.
                    while (reader.Read())
                    {
                        return true;
                    }
                }
            }

            // No row means no parent row with that ID. Child rows pointing at a missing parent are
            // not found this way, because the query starts from the request table.
            return false;
        }

        /// <summary>
        /// Gets this instance.
        /// </summary>
        /// <returns>List&lt;SnapshotRequest&gt;.</returns>
        public List<SnapshotRequestEntity> Get()
        {
            // Same grouped join as Exists with no WHERE clause, so every stored request is
            // returned, one entity per request ID.
            var snapshotRequests = new List<SnapshotRequestEntity>();
            var builder = this.database.GetQueryBuilder();

            builder.SelectFromTable(SnapshotRequest.TableName);
            builder.QueryType = QueryType.Select;

            var selectColumns = SnapshotRequest.Fields.Select(s => s.FullName).ToList();
            selectColumns.Add(builder.BuildAggregation(Job.JobId.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.JobIds));
            selectColumns.Add(builder.BuildAggregation(VirtualMachine.VirtualMachineSystemId.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.VirtualMachineSystemIds));
            selectColumns.Add(builder.BuildAggregation(Volume.VolumeIdentifier.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.Volumes));
            builder.SelectColumns(selectColumns.ToArray());

            builder.AddJoin(JoinType.LeftJoin, VirtualMachine.TableName, VirtualMachine.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            builder.AddJoin(JoinType.LeftJoin, Job.TableName, Job.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            builder.AddJoin(JoinType.LeftJoin, Volume.TableName, Volume.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            // Without the GROUP BY, a request with two jobs and two volumes would come back as
            // four separate entities.
            builder.GroupBy(new GroupByClause(SnapshotRequest.SnapshotRequestId.FullName));

            var query = builder.BuildQuery("Get");

            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;

                using (var reader = cmd.ExecuteReader())
                {
                    // Map fills only the scalar columns and the three ID lists; VolumeDetails and
                    // VirtualMachineDetails are not loaded here.
                    while (reader.Read())
                    {
                        var snapshotRequest = new SnapshotRequestEntity();
                        this.Map(reader, snapshotRequest);
                        snapshotRequests.Add(snapshotRequest);
                    }
                }
            }

            return snapshotRequests;
        }

        /// <summary>
        /// Gets the jobs.
        /// </summary>
        /// <returns>List&lt;SnapshotRequestJob&gt;.</returns>
        public List<SnapshotRequestJob> GetJobs()
        {
            // Reads the job table directly with no join or grouping, so each stored job row
            // becomes one SnapshotRequestJob, duplicates included.
            var results = new List<SnapshotRequestJob>();
            var builder = this.database.GetQueryBuilder();

            builder.SelectFromTable(Job.TableName);
            builder.QueryType = QueryType.Select;

            var selectColumns = Job.Fields.Select(s => s.FullName).ToList();
            builder.SelectColumns(selectColumns.ToArray());

            var query = builder.BuildQuery("GetJobs");

            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var job = new SnapshotRequestJob();
                        this.MapJob(reader, job);
                        results.Add(job);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Gets the specified snapshot request identifier.
        /// </summary>
        /// <param name="snapshotRequestId">The snapshot request identifier.</param>
        /// <returns>SnapshotRequest.</returns>
        public SnapshotRequestEntity Get(string snapshotRequestId)
        {
            // Returns the first grouped row for the ID, or null when none exists.
            var builder = this.database.GetQueryBuilder();

            builder.SelectFromTable(SnapshotRequest.TableName);
            builder.QueryType = QueryType.Select;

            var selectColumns = SnapshotRequest.Fields.Select(s => s.FullName).ToList();
            selectColumns.Add(builder.BuildAggregation(Job.JobId.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.JobIds));
            selectColumns.Add(builder.BuildAggregation(VirtualMachine.VirtualMachineSystemId.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.VirtualMachineSystemIds));
            selectColumns.Add(builder.BuildAggregation(Volume.VolumeIdentifier.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.Volumes));
            builder.SelectColumns(selectColumns.ToArray());

            builder.AddJoin(JoinType.LeftJoin, VirtualMachine.TableName, VirtualMachine.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            builder.AddJoin(JoinType.LeftJoin, Job.TableName, Job.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            builder.AddJoin(JoinType.LeftJoin, Volume.TableName, Volume.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            builder.GroupBy(new GroupByClause(SnapshotRequest.SnapshotRequestId.FullName));

            builder.AddWhere(SnapshotRequest.SnapshotRequestId.FullName, Comparison.Equals, snapshotRequestId);

            var query = builder.BuildQuery("Get");

            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var snapshotRequest = new SnapshotRequestEntity();
                        this.Map(reader, snapshotRequest);

                        // Returning from inside the loop disposes the reader and command through
                        // the enclosing using blocks.
                        return snapshotRequest;
                    }
                }
            }

            // Null, not an empty entity, signals a missing request; DeleteSnapshotRequest relies
            // on this to return early.
            return null;
        }

        /// <summary>
        /// Gets the matching snapshot request.
        /// </summary>
        /// <param name="clusterId">The cluster identifier.</param>
        /// <param name="hostId">The host identifier.</param>
        /// <param name="volumes">The volumes.</param>
        /// <param name="snapshotNewerThan">The snapshot newer than.</param>
        /// <param name="usingCbt">if the snapshot request is using CBT</param>
        /// <returns>SnapshotRequest.</returns>
        public SnapshotRequestEntity GetMatchingCrashConsistentSnapshotRequest(string clusterId, string hostId, List<string> volumes, DateTime snapshotNewerThan, bool usingCbt)
        {
            // SQL narrows candidates by cluster, optional host, request time and optional CBT
            // flag. Volume coverage is then checked in code per candidate. The first candidate
            // that passes is returned, in whatever order the database yields rows, since no ORDER
            // BY is set.
            var builder = this.database.GetQueryBuilder();

            builder.SelectFromTable(SnapshotRequest.TableName);
            builder.QueryType = QueryType.Select;

            var selectColumns = SnapshotRequest.Fields.Select(s => s.FullName).ToList();
            selectColumns.Add(builder.BuildAggregation(Job.JobId.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.JobIds));
            selectColumns.Add(builder.BuildAggregation(VirtualMachine.VirtualMachineSystemId.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.VirtualMachineSystemIds));
            selectColumns.Add(builder.BuildAggregation(Volume.VolumeIdentifier.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.Volumes));
            builder.SelectColumns(selectColumns.ToArray());

            builder.AddJoin(JoinType.LeftJoin, VirtualMachine.TableName, VirtualMachine.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            builder.AddJoin(JoinType.LeftJoin, Job.TableName, Job.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            builder.AddJoin(JoinType.LeftJoin, Volume.TableName, Volume.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            builder.GroupBy(new GroupByClause(SnapshotRequest.SnapshotRequestId.FullName));

            builder.AddWhere(SnapshotRequest.ClusterId.FullName, Comparison.Equals, clusterId);

            // An empty or null hostId adds no host condition, so requests from any host in the
            // cluster qualify.
            if (!string.IsNullOrEmpty(hostId))
            {
                builder.AddWhere(SnapshotRequest.HostId.FullName, Comparison.Equals, hostId);
            }

            // GreaterOrEquals keeps requests made at or after snapshotNewerThan, including exactly
            // at that instant.
            builder.AddWhere(SnapshotRequest.RequestTimestamp.FullName, Comparison.GreaterOrEquals, snapshotNewerThan);

            // With usingCbt false no condition is added at all, so CBT and non-CBT requests both
            // qualify. Only true narrows the set.
            if (usingCbt)
            {
                builder.AddWhere(SnapshotRequest.UsingCbt.FullName, Comparison.Equals, true, ComparisonMode.SqliteDefault);
            }

            var query = builder.BuildQuery("GetMatchingCrashConsistentSnapshotRequest");

            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var result = new SnapshotRequestEntity();
                        Map(reader, result);

                        // One extra query per candidate loads the full volume rows, so this method
                        // issues up to one query per grouped row before a match.
                        var snapshotVolumes = GetVolumes(result.SnapshotRequestId);
                        // A candidate passes when it has at least one volume and holds every
                        // requested volume; extra volumes are allowed. For example, requested C:
                        // and D: against a request with C:, D:, E: passes, while requested F:
                        // fails. An empty requested list passes any candidate that has a volume.
                        // The comparison is exact and case-sensitive.
                        if (snapshotVolumes.Any() && volumes.All(vol => snapshotVolumes.Select(x => x.VolumeIdentifier).Contains(vol)))
                        {
                            // The result carries the full volume rows just loaded;
                            // VirtualMachineDetails is left unloaded.
                            result.VolumeDetails = snapshotVolumes;
                            return result;
                        }
                    }
                }
            }

            // Null when no candidate had volumes covering the requested set.
            return null;
        }

        /// <summary>
        /// Gets the matching app consistent snapshot request.
        /// </summary>
        /// <param name="clusterId">The cluster identifier.</param>
        /// <param name="hostId">The host identifier.</param>
        /// <param name="vmSystemIds">The vm system ids.</param>
        /// <param name="volumes">The volumes.</param>
        /// <param name="snapshotNewerThan">The snapshot newer than.</param>
        /// <param name="usingCbt">if the snapshot request is using CBT</param>
        /// <returns>SnapshotRequest.</returns>
        public SnapshotRequestEntity GetMatchingAppConsistentSnapshotRequest(string clusterId, string hostId, List<string> vmSystemIds, List<string> volumes, DateTime snapshotNewerThan, bool usingCbt)
        {
            // Same SQL filters as the crash-consistent lookup. The in-code check then also needs
            // the stored AppConsistent flag, at least one VM, and coverage of every requested VM
            // system ID as well as every requested volume.
            var builder = this.database.GetQueryBuilder();

            builder.SelectFromTable(SnapshotRequest.TableName);
            builder.QueryType = QueryType.Select;

            var selectColumns = SnapshotRequest.Fields.Select(s => s.FullName).ToList();
            selectColumns.Add(builder.BuildAggregation(Job.JobId.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.JobIds));
            selectColumns.Add(builder.BuildAggregation(VirtualMachine.VirtualMachineSystemId.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.VirtualMachineSystemIds));
            selectColumns.Add(builder.BuildAggregation(Volume.VolumeIdentifier.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.Volumes));
            builder.SelectColumns(selectColumns.ToArray());

            builder.AddJoin(JoinType.LeftJoin, VirtualMachine.TableName, VirtualMachine.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            builder.AddJoin(JoinType.LeftJoin, Job.TableName, Job.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            builder.AddJoin(JoinType.LeftJoin, Volume.TableName, Volume.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            builder.GroupBy(new GroupByClause(SnapshotRequest.SnapshotRequestId.FullName));

            builder.AddWhere(SnapshotRequest.ClusterId.FullName, Comparison.Equals, clusterId);

            // An empty hostId widens the search to the whole cluster, as in the crash-consistent
            // lookup.
            if (!string.IsNullOrEmpty(hostId))
            {
                builder.AddWhere(SnapshotRequest.HostId.FullName, Comparison.Equals, hostId);
            }

            builder.AddWhere(SnapshotRequest.RequestTimestamp.FullName, Comparison.GreaterOrEquals, snapshotNewerThan);

            // As before, usingCbt false leaves CBT unconstrained rather than requiring non-CBT
            // requests.
            if (usingCbt)
            {
                builder.AddWhere(SnapshotRequest.UsingCbt.FullName, Comparison.Equals, true, ComparisonMode.SqliteDefault);
            }

            var query = builder.BuildQuery("GetMatchingAppConsistentSnapshotRequest");

            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var result = new SnapshotRequestEntity();
                        Map(reader, result);

                        var snapshotVolumes = GetVolumes(result.SnapshotRequestId);
                        // Two extra queries per candidate, for volumes and VMs, run before the
                        // flag and coverage checks.
                        var snapshotVms = GetVirtualMachines(result.SnapshotRequestId);
                        // Requires both child sets to be non-empty and to be supersets of the
                        // requested lists. For example, requested VM v1 against a request holding
                        // v1 and v2 passes, but a request holding only v2 fails. The AppConsistent
                        // check comes after the queries, so non-app-consistent candidates still
                        // cost two lookups.
                        if (snapshotVolumes.Any() && snapshotVms.Any() && result.AppConsistent &&
                            vmSystemIds.All(vm => snapshotVms.Select(x => x.VirtualMachineSystemId).Contains(vm)) &&
                            volumes.All(vol => snapshotVolumes.Select(x => x.VolumeIdentifier).Contains(vol)))
                        {
                            // Only the volume rows are attached; the VMs loaded for the check are
                            // not copied onto the result.
                            result.VolumeDetails = snapshotVolumes;

                            return result;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Removes the job interest for the specified host identifiers.
        /// </summary>
        /// <param name="hostIds">The host identifiers.</param>
        public void RemoveJobInterestForHosts(List<string> hostIds)
        {
            // Maps request ID to its job IDs across all given hosts, then deletes those jobs. A
            // null hostIds list does nothing.
            var snaphsotMap = new Dictionary<string, List<string>>();
            if (hostIds != null)
            {
                foreach (var hostId in hostIds)
                {
                    // GetSnapshotRequestsByHostId returns grouped requests for one host and also
                    // loads their volume and VM records through extra queries.
                    var snapshotRequests = GetSnapshotRequestsByHostId(hostId);
                    foreach (var snapshotRequest in snapshotRequests)
                    {
                        // Requests with no job IDs are not added to the map, so they cause no
                        // deletes.
                        if (snapshotRequest.JobIds != null && snapshotRequest.JobIds.Any())
                        {
                            snaphsotMap.Add(snapshotRequest.SnapshotRequestId, snapshotRequest.JobIds);
                        }
                    }
                }

                foreach (var item in snaphsotMap)
                {
                    foreach (var jobId in item.Value)
                    {
                        // RemoveJob filters on job ID alone, so rows with this job ID under any
                        // snapshot request are deleted, not just this request's.
                        this.RemoveJob(jobId);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the volumes not using CBT that are older than specified heartbeat minutes.
        /// </summary>
        /// <param name="hostIds">The host identifiers.</param>
        /// <param name="heartbeatOlderThanMinutes">The heartbeat older than minutes.</param>
        public void RemoveVolumesNotUsingCbtForHosts(List<string> hostIds, int heartbeatOlderThanMinutes)
        {
            // A null or empty host list does nothing, which also keeps the IN list in
            // GetNonCbtSnapshots from being built empty.
            if (hostIds != null && hostIds.Any())
            {
                // Returns requests on these hosts with UsingCbt false, a heartbeat at least
                // heartbeatOlderThanMinutes old, no jobs and at least one volume, with
                // VolumeDetails filled from the volume table.
                var snaphsotsToRemove = GetNonCbtSnapshots(hostIds, heartbeatOlderThanMinutes);

                foreach (var snapshotRequest in snaphsotsToRemove)
                {
                    foreach (var volume in snapshotRequest.VolumeDetails)
                    {
                        // Deletes one volume row, matched by request ID and snapshot ID. The
                        // parent request and its other children stay, so the request can still be
                        // found with fewer volumes.
                        RemoveVolumeBySnapshotId(volume.SnapshotRequestId, volume.SnapshotId);
                        this.Context.Tracer.Debug($"Removed Snapshot ID: {volume.SnapshotId} for Snapshot Request ID: {volume.SnapshotRequestId} since its not using CBT", this, "RemoveVolumesNotUsingCbtForHosts");
                    }
                }
            }
        }

        /// <summary>
        /// Removes the stale job interests for the specified host identifiers.
        /// </summary>
        /// <param name="hostIds">The host identifiers.</param>
        /// <param name="snapshotStaleJobMinutes">The snapshot stale job minutes.</param>
        public void RemoveStaleJobInterestsForHosts(List<string> hostIds, int snapshotStaleJobMinutes)
        {
            // Same null-or-empty guard as above, protecting the IN list built inside
            // GetSnapshotsWhichHaveStaleJobs.
            if (hostIds != null && hostIds.Any())
            {
                // Yields requests on these hosts whose heartbeat is at least
                // snapshotStaleJobMinutes old and that still have job IDs.
                var snapshotsWithStaleJobsToRemove = this.GetSnapshotsWhichHaveStaleJobs(hostIds, snapshotStaleJobMinutes);

                foreach (var snapshotRequest in snapshotsWithStaleJobsToRemove)
                {
                    if (snapshotRequest.JobIds != null && snapshotRequest.JobIds.Any())
                    {
                        foreach (var jobId in snapshotRequest.JobIds)
                        {
                            // Deletes by job ID alone, across every request that references this
                            // job, and traces each removal at debug level.
                            this.RemoveJob(jobId);
                            this.Context.Tracer.Debug($"Removed stale interest for Job ID: {jobId}", this, "RemoveStaleJobInterestsForHosts");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the unused snapshot requests for the specified host identifiers.
        /// </summary>
        /// <param name="hostIds">The host identifiers.</param>
        /// <param name="snapshotStaleHours">The snapshot stale hours.</param>
        /// <param name="snapshotStaleSnapshotNotTakenMinutes">
        /// The snapshot stale snapshot not taken minutes.
        /// </param>
        /// <returns>List&lt;SnapshotRequest&gt;.</returns>
        public List<SnapshotRequestEntity> GetUnusedSnapshotRequests(List<string> hostIds, int snapshotStaleHours, int snapshotStaleSnapshotNotTakenMinutes)
        {
            // Loads all requests for the given hosts, then keeps those judged unused by heartbeat
            // age and by whether volumes, jobs or snapshot details are present. hostIds must not
            // be null, since it is projected directly when building the IN list.
            var results = new List<SnapshotRequestEntity>();
            var builder = this.database.GetQueryBuilder();

            builder.SelectFromTable(SnapshotRequest.TableName);
            builder.QueryType = QueryType.Select;
            var selectColumns = SnapshotRequest.Fields.Select(s => s.FullName).ToList();
            selectColumns.Add(builder.BuildAggregation(Job.JobId.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.JobIds));
            selectColumns.Add(builder.BuildAggregation(VirtualMachine.VirtualMachineSystemId.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.VirtualMachineSystemIds));
            selectColumns.Add(builder.BuildAggregation(Volume.VolumeIdentifier.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.Volumes));
            builder.SelectColumns(selectColumns.ToArray());

            builder.AddJoin(JoinType.LeftJoin, VirtualMachine.TableName, VirtualMachine.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            builder.AddJoin(JoinType.LeftJoin, Job.TableName, Job.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            builder.AddJoin(JoinType.LeftJoin, Volume.TableName, Volume.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            builder.GroupBy(new GroupByClause(SnapshotRequest.SnapshotRequestId.FullName));

            // Each host ID is wrapped in single quotes with embedded quotes doubled, then joined
            // by commas. For example, h1 and o'k become 'h1','o''k'. A null entry becomes ''
            // through the null-conditional Replace.
            builder.AddWhere(SnapshotRequest.HostId.Name, Comparison.In, string.Join(",", hostIds.Select(s => $"'{s?.Replace("'", "''")}'").ToArray()));

            var query = builder.BuildQuery("GetUnusedSnapshotRequests");

            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var snapshotRequest = new SnapshotRequestEntity();
                        this.Map(reader, snapshotRequest);

                        // One query per request loads its volume rows; the presence test only
                        // needs whether any exist.
                        var volumes = GetVolumes(snapshotRequest.SnapshotRequestId);

                        // A request is skipped as still in use when its heartbeat is under
                        // snapshotStaleHours old and it has volumes, has jobs, or has no snapshot
                        // details with a heartbeat under snapshotStaleSnapshotNotTakenMinutes old.
                        // With 24 hours and 30 minutes, a detail-less request with no volumes or
                        // jobs is skipped at 10 minutes and returned at 45. Any request with a
                        // 25-hour-old heartbeat is returned regardless.
                        if ((volumes.Any() ||
                             snapshotRequest.JobIds.Any() ||
                             (string.IsNullOrEmpty(snapshotRequest.SnapshotDetails) &&
                              DateTime.UtcNow.Subtract(snapshotRequest.LastHeartBeatTimestamp).TotalMinutes < snapshotStaleSnapshotNotTakenMinutes)) &&
                            DateTime.UtcNow.Subtract(snapshotRequest.LastHeartBeatTimestamp).TotalHours < snapshotStaleHours)
                        {
                            continue;
                        }

                        // Returned requests carry Map's ID lists but no VolumeDetails or
                        // VirtualMachineDetails.
                        results.Add(snapshotRequest);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Gets the previous snapshot request.
        /// </summary>
        /// <param name="clusterId">The cluster identifier.</param>
        /// <param name="hostId">The host identifier.</param>
        /// <param name="volume">The volume.</param>
        /// <param name="latestSnapshotTime">The latest snapshot time.</param>
        /// <returns>SnapshotRequest.</returns>
        public SnapshotRequestEntity GetPreviousSnapshotRequest(string clusterId, string hostId, string volume, DateTime latestSnapshotTime)
        {
            // Finds the latest-heartbeat request in a cluster that included the given volume, was
            // requested strictly before latestSnapshotTime, and counts as CBT (NULL or 1). It can
            // also be limited to one host. At most one row comes back.
            var builder = this.database.GetQueryBuilder();
            builder.SelectFromTable(SnapshotRequest.TableName);
            builder.QueryType = QueryType.Select;

            var selectColumns = SnapshotRequest.Fields.Select(s => s.FullName).ToList();
            selectColumns.Add(builder.BuildAggregation(Job.JobId.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.JobIds));
            selectColumns.Add(builder.BuildAggregation(VirtualMachine.VirtualMachineSystemId.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.VirtualMachineSystemIds));
            selectColumns.Add(builder.BuildAggregation(Volume.VolumeIdentifier.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.Volumes));
            builder.SelectColumns(selectColumns.ToArray());

            builder.AddWhere(SnapshotRequest.ClusterId.FullName, Comparison.Equals, clusterId);
            // This filter acts on the joined volume rows before grouping, so the aggregated
            // Volumes list of the result holds only entries equal to this volume.
            builder.AddWhere(Volume.VolumeIdentifier.FullName, Comparison.Equals, volume);

            // A single WhereClause holds both alternatives, UsingCbt equal to null or equal to 1,
            // joined by Or and added to the builder as one condition. Together with Map's
            // NULL-as-true rule, this treats unset rows as CBT.
            var cbtClause = new WhereClause(SnapshotRequest.UsingCbt.Name, Comparison.Equals, null);
            cbtClause.AddClause(LogicOperator.Or, SnapshotRequest.UsingCbt.Name, Comparison.Equals, 1);

            builder.AddWhere(cbtClause);
            // LessThan excludes a request made exactly at latestSnapshotTime, so the current
            // snapshot's own request is not returned.
            builder.AddWhere(SnapshotRequest.RequestTimestamp.FullName, Comparison.LessThan, latestSnapshotTime, ComparisonMode.SqliteDefault);

            if (!string.IsNullOrEmpty(hostId))
            {
                builder.AddWhere(SnapshotRequest.HostId.FullName, Comparison.Equals, hostId);
            }

            builder.AddJoin(JoinType.LeftJoin, VirtualMachine.TableName, VirtualMachine.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            builder.AddJoin(JoinType.LeftJoin, Job.TableName, Job.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            builder.AddJoin(JoinType.LeftJoin, Volume.TableName, Volume.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            // Descending heartbeat order with the limit of 1 below picks the request most recently
            // heartbeated among the matches.
            builder.AddOrderBy(SnapshotRequest.LastHeartBeatTimestamp.FullName, Sorting.Descending);
            builder.GroupBy(new GroupByClause(SnapshotRequest.SnapshotRequestId.FullName, ComparisonMode.OrdinalIgnoreCase));
            builder.LimitClause = new LimitClause(1);

            var query = builder.BuildQuery("GetPreviousSnapshotRequest");

            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var result = new SnapshotRequestEntity();
                        Map(reader, result);

                        // Volumes comes from the filtered aggregate. Each entry that equals the
                        // requested volume, ignoring case, is fetched in full through GetVolume
                        // and appended to VolumeDetails.
                        foreach (var vol in result.Volumes)
                        {
                            if (volume.Equals(vol, StringComparison.OrdinalIgnoreCase))
                            {
                                var snapshotRequestVol = GetVolume(result.SnapshotRequestId, vol);
                                if (snapshotRequestVol != null)
                                {
                                    result.VolumeDetails.Add(snapshotRequestVol);
                                }
                            }
                        }

                        // Returns after the first row. That row is already the only one because of
                        // the limit clause.
                        return result;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Adds the job.
        /// </summary>
        /// <param name="snapshotRequestId">The snapshot request identifier.</param>
        /// <param name="jobId">The job identifier.</param>
        public void AddJob(string snapshotRequestId, string jobId)
        {
            // Inserts one job row linking a job ID to a request. No uniqueness check is made here.
            var builder = this.database.GetQueryBuilder();
            builder.QueryType = QueryType.Insert;
            builder.SelectFromTable(Job.TableName);
            builder.Inserts = MapJobValues(snapshotRequestId, jobId);

            var query = builder.BuildQuery("AddJob");

            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes the job.
        /// </summary>
        /// <param name="jobId">The job identifier.</param>
        public void RemoveJob(string jobId)
        {
            // Deletes by job ID with no request filter, so the job's interest in every snapshot
            // request is removed at once. RemoveJobs is the per-request variant.
            var builder = this.database.GetQueryBuilder();
            builder.QueryType = QueryType.Delete;
            builder.SelectFromTable(Job.TableName);
            builder.AddWhere(Job.JobId.Name, Comparison.Equals, jobId);

            var query = builder.BuildQuery("RemoveJob");

            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Sets EncryptionKeyOverride to null on the VM before it is serialized into the VM row, so
        /// the stored JSON carries no value for that property.
        /// </summary>
        private static VirtualMachineBase SanatizeVirtualMachine(VirtualMachineBase virtualMachine)
        {
            // Remove sensitve data
            virtualMachine.EncryptionKeyOverride = null;

            return virtualMachine;
        }

        /// <summary>
        /// Adds the virtual machine.
        /// </summary>
        /// <param name="snapshotRequestId">The snapshot request identifier.</param>
        /// <param name="virtualMachineSystemId">The virtual machine system identifier.</param>
        /// <param name="virtualMachine">The virtual machine.</param>
        /// <param name="appConsistent">if the vss snapshot is application consistent</param>
        public void AddVirtualMachine(string snapshotRequestId, string virtualMachineSystemId, VirtualMachineBase virtualMachine, bool appConsistent)
        {
            var builder = this.database.GetQueryBuilder();
            builder.QueryType = QueryType.Insert;
            builder.SelectFromTable(VirtualMachine.TableName);
            // The VM is stored as its JSON serialization in the details column, with the
            // app-consistent flag in its own column. The read side combines the two again.
            builder.Inserts = MapVirtualmachineValues(snapshotRequestId, virtualMachineSystemId, SanatizeVirtualMachine(virtualMachine), appConsistent);

            var query = builder.BuildQuery("AddVirtualMachine");

            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes the virtual machine.
        /// </summary>
        /// <param name="snapshotRequestId">The snapshot request identifier.</param>
        /// <param name="virutalMachineId">The virutal machine identifier.</param>
        public void RemoveVirtualMachine(string snapshotRequestId, string virutalMachineId)
        {
            // Deletes a single VM row, matched on both the request ID and the VM system ID.
            var builder = this.database.GetQueryBuilder();
            builder.QueryType = QueryType.Delete;
            builder.SelectFromTable(VirtualMachine.TableName);
            builder.AddWhere(VirtualMachine.SnapshotRequestId.Name, Comparison.Equals, snapshotRequestId);
            builder.AddWhere(VirtualMachine.VirtualMachineSystemId.Name, Comparison.Equals, virutalMachineId);

            var query = builder.BuildQuery("RemoveVirtualMachine");

            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Adds the volume.
        /// </summary>
        /// <param name="volume">The volume.</param>
        public void AddVolume(VolumeDetail volume)
        {
            // Inserts one volume row from the VolumeDetail, which must already hold its
            // SnapshotRequestId. IsCsv is written here, but GetVolume and GetVolumes do not read
            // it back.
            var builder = this.database.GetQueryBuilder();
            builder.QueryType = QueryType.Insert;
            builder.SelectFromTable(Volume.TableName);
            builder.Inserts = MapVolumeValues(volume);

            var query = builder.BuildQuery("AddVolume");

            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes the volume by snapshot identifier.
        /// </summary>
        /// <param name="snapshotRequestId">The snapshot request identifier.</param>
        /// <param name="snapshotId">The snapshot identifier.</param>
        public void RemoveVolumeBySnapshotId(string snapshotRequestId, string snapshotId)
        {
            // Removes the volume row with this snapshot ID under the request. Other volumes of the
            // same request are untouched.
            var builder = this.database.GetQueryBuilder();
            builder.QueryType = QueryType.Delete;
            builder.SelectFromTable(Volume.TableName);
            builder.AddWhere(Volume.SnapshotRequestId.Name, Comparison.Equals, snapshotRequestId);
            builder.AddWhere(Volume.SnapshotId.Name, Comparison.Equals, snapshotId);

            var query = builder.BuildQuery("RemoveVolumeBySnapshotId");

            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes the volumes.
        /// </summary>
        /// <param name="snapshotRequestId">The snapshot request identifier.</param>
        /// <param name="volumeIdentifier">The volume identifier.</param>
        public void RemoveVolumes(string snapshotRequestId, string volumeIdentifier)
        {
            // Removes rows for one volume identifier under one request, however many snapshot IDs
            // they carry.
            var builder = this.database.GetQueryBuilder();
            builder.QueryType = QueryType.Delete;
            builder.SelectFromTable(Volume.TableName);
            builder.AddWhere(Volume.SnapshotRequestId.Name, Comparison.Equals, snapshotRequestId);
            builder.AddWhere(Volume.VolumeIdentifier.Name, Comparison.Equals, volumeIdentifier);

            var query = builder.BuildQuery("RemoveVolumes");

            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Gets the virtual machine.
        /// </summary>
        /// <param name="snapshotRequestId">The snapshot request identifier.</param>
        /// <param name="virutalMachineId">The virutal machine identifier.</param>
        /// <returns>VirtualMachine.</returns>
        public VirtualMachineEntity GetVirtualMachine(string snapshotRequestId, string virutalMachineId)
        {
            // result starts as an empty entity. When no row matches, or the matched row has empty
            // JSON, that empty entity is returned instead of null.
            var result = new VirtualMachineEntity();

            var builder = this.database.GetQueryBuilder();
            builder.QueryType = QueryType.Select;
            builder.SelectFromTable(VirtualMachine.TableName);
            builder.AddWhere(VirtualMachine.SnapshotRequestId.Name, Comparison.Equals, snapshotRequestId);
            builder.AddWhere(VirtualMachine.VirtualMachineSystemId.Name, Comparison.Equals, virutalMachineId);

            var query = builder.BuildQuery("GetVirtualMachine");

            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The details column holds the JSON written by AddVirtualMachine; the
                        // app-consistent flag sits in its own column.
                        var json = this.database.ParseDataRowMember<string>(reader[VirtualMachine.VirtualMachineDetails.Name]);
                        var vmAppConsistent = this.database.ParseDataRowMember<bool>(reader[VirtualMachine.AppConsistent.Name]);
                        if (!string.IsNullOrEmpty(json))
                        {
                            result = JsonConvert.DeserializeObject<VirtualMachineEntity>(json);
                            // BackupSettings is read and written through the VirtualMachineBase
                            // view of the deserialized entity.
                            VirtualMachineBase machineBase = result;
                            machineBase.BackupSettings = machineBase.BackupSettings != null ? machineBase.BackupSettings : new VirtualMachineBackupSettings();
                            // SkipVss is the inverse of the stored flag: a VM saved under a
                            // request with AppConsistent false comes back with SkipVss true.
                            // BackupSettings is created first when the JSON had none, so the
                            // assignment has a target.
                            machineBase.BackupSettings.SkipVss = !vmAppConsistent;
                        }

                        // Returns on the first matching row; the two-column filter should match at
                        // most one VM per request.
                        return result;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the virtual machines.
        /// </summary>
        /// <param name="snapshotRequestId">The snapshot request identifier.</param>
        /// <returns>List&lt;VirtualMachineBase&gt;.</returns>
        public List<VirtualMachineBase> GetVirtualMachines(string snapshotRequestId)
        {
            // Returns one VirtualMachineBase per VM row of the request. A row with empty JSON
            // still adds a default instance without the SkipVss adjustment.
            var results = new List<VirtualMachineBase>();

            var builder = this.database.GetQueryBuilder();
            builder.QueryType = QueryType.Select;
            builder.SelectFromTable(VirtualMachine.TableName);
            builder.AddWhere(VirtualMachine.SnapshotRequestId.Name, Comparison.Equals, snapshotRequestId);

            var query = builder.BuildQuery("GetVirtualMachines");

            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var result = new VirtualMachineBase();
                        var json = this.database.ParseDataRowMember<string>(reader[VirtualMachine.VirtualMachineDetails.Name]);
                        var vmAppConsistent = this.database.ParseDataRowMember<bool>(reader[VirtualMachine.AppConsistent.Name]);
                        if (!string.IsNullOrEmpty(json))
                        {
                            result = JsonConvert.DeserializeObject<VirtualMachineBase>(json);
                            result.BackupSettings = result.BackupSettings != null ? result.BackupSettings : new VirtualMachineBackupSettings();
                            // Same inversion as GetVirtualMachine: AppConsistent false on the row
                            // means SkipVss true on the returned settings.
                            result.BackupSettings.SkipVss = !vmAppConsistent;
                        }

                        results.Add(result);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Gets the volume.
        /// </summary>
        /// <param name="snapshotRequestId">The snapshot request identifier.</param>
        /// <param name="volumeIdentifier">The volume identifier.</param>
        /// <returns>VolumeDetail.</returns>
        public VolumeDetail GetVolume(string snapshotRequestId, string volumeIdentifier)
        {
            // Returns the first matching volume row, or null when none matches. This differs from
            // GetVirtualMachine, which returns an empty object.
            var result = new VolumeDetail();

            var builder = this.database.GetQueryBuilder();
            builder.QueryType = QueryType.Select;
            builder.SelectFromTable(Volume.TableName);
            builder.AddWhere(Volume.SnapshotRequestId.Name, Comparison.Equals, snapshotRequestId);
            builder.AddWhere(Volume.VolumeIdentifier.Name, Comparison.Equals, volumeIdentifier);

            var query = builder.BuildQuery("GetVolume");

            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.SnapshotRequestId = this.database.ParseDataRowMember<string>(reader[Volume.SnapshotRequestId.Name]);
                        result.PreviousSnapshotId = this.database.ParseDataRowMember<string>(reader[Volume.PreviousSnapshotId.Name]);
                        result.VolumeIdentifier = this.database.ParseDataRowMember<string>(reader[Volume.VolumeIdentifier.Name]);
                        result.SnapshotId = this.database.ParseDataRowMember<string>(reader[Volume.SnapshotId.Name]);
                        return result;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the volumes.
        /// </summary>
        /// <param name="snapshotRequestId">The snapshot request identifier.</param>
        /// <returns>List&lt;VolumeDetail&gt;.</returns>
        public List<VolumeDetail> GetVolumes(string snapshotRequestId)
        {
            // Reads every volume row of one request, including several rows that share a volume
            // identifier under different snapshot IDs.
            var results = new List<VolumeDetail>();

            var builder = this.database.GetQueryBuilder();
            builder.QueryType = QueryType.Select;
            builder.SelectFromTable(Volume.TableName);
            builder.AddWhere(Volume.SnapshotRequestId.Name, Comparison.Equals, snapshotRequestId);

            var query = builder.BuildQuery("GetVolumes");

            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var result = new VolumeDetail
                        {
                            SnapshotRequestId = this.database.ParseDataRowMember<string>(reader[Volume.SnapshotRequestId.Name]),
                            PreviousSnapshotId = this.database.ParseDataRowMember<string>(reader[Volume.PreviousSnapshotId.Name]),
                            VolumeIdentifier = this.database.ParseDataRowMember<string>(reader[Volume.VolumeIdentifier.Name]),
                            SnapshotId = this.database.ParseDataRowMember<string>(reader[Volume.SnapshotId.Name]),
                        };
                        results.Add(result);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Updates the heartbeat.
        /// </summary>
        /// <param name="snapshotRequestId">The snapshot request identifier.</param>
        public void UpdateHeartbeat(string snapshotRequestId)
        {
            // Stamps the current UTC time as the request's last heartbeat. An unknown ID affects
            // no rows and raises nothing.
            var builder = this.database.GetQueryBuilder();
            builder.QueryType = QueryType.Update;
            builder.SelectFromTable(SnapshotRequest.TableName);
            builder.Updates = new Dictionary<string, object> { { SnapshotRequest.LastHeartBeatTimestamp.Name, DateTime.UtcNow } };
            builder.AddWhere(SnapshotRequest.SnapshotRequestId.Name, Comparison.Equals, snapshotRequestId);

            var query = builder.BuildQuery("UpdateHeartbeat");

            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Updates the heartbeats.
        /// </summary>
        /// <param name="snapshotRequestIds">The snapshot request identifiers.</param>
        public void UpdateHeartbeats(List<string> snapshotRequestIds)
        {
            // Sets the same UTC timestamp on every listed request in one statement. The IN list is
            // quoted and escaped the same way as in GetUnusedSnapshotRequests.
            var builder = this.database.GetQueryBuilder();
            builder.QueryType = QueryType.Update;
            builder.SelectFromTable(SnapshotRequest.TableName);
            builder.Updates = new Dictionary<string, object> { { SnapshotRequest.LastHeartBeatTimestamp.Name, DateTime.UtcNow } };
            builder.AddWhere(SnapshotRequest.SnapshotRequestId.FullName, Comparison.In, string.Join(",", snapshotRequestIds.Select(s => $"'{s?.Replace("'", "''")}'")));

            var query = builder.BuildQuery("UpdateHeartbeats");

            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes the snapshot request.
        /// </summary>
        /// <param name="snapshotRequestId">The snapshot request identifier.</param>
        public void DeleteSnapshotRequest(string snapshotRequestId)
        {
            // Loads the request through the grouped Get so that its job, VM and volume keys are
            // known before anything is deleted. If no such request exists, the method returns
            // without running any DELETE.
            var snapshot = this.Get(snapshotRequestId);
            if (snapshot == null)
            {
                return;
            }

            // Children are removed before the parent row, and each group is skipped when its ID
            // list is null or empty.
            if (snapshot.JobIds != null && snapshot.JobIds.Count > 0)
            {
                // RemoveJobs matches both the request ID and the job IDs, so the same job under
                // other requests is kept, unlike RemoveJob.
                RemoveJobs(snapshotRequestId, snapshot.JobIds);
            }

            if (snapshot.VirtualMachineSystemIds != null && snapshot.VirtualMachineSystemIds.Count > 0)
            {
                // Uses the private list overload, which deletes this request's listed VMs with one
                // IN statement.
                RemoveVirtualMachine(snapshotRequestId, snapshot.VirtualMachineSystemIds);
            }

            if (snapshot.Volumes != null && snapshot.Volumes.Count > 0)
            {
                // The volume delete matches on the request ID alone, which also catches volume
                // rows beyond the listed identifiers.
                RemoveVolumesBySnapshotRequestId(snapshotRequestId);
            }

            var builder = this.database.GetQueryBuilder();
            builder.QueryType = QueryType.Delete;
            builder.SelectFromTable(SnapshotRequest.TableName);
            builder.AddWhere(SnapshotRequest.SnapshotRequestId.Name, Comparison.Equals, snapshotRequestId);

            var query = builder.BuildQuery("DeleteSnapshotRequest");

            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes the snapshot requests.
        /// </summary>
        /// <param name="snapshotRequestIds">The snapshot request identifiers.</param>
        public void DeleteSnapshotRequests(List<string> snapshotRequestIds)
        {
            // Runs the single delete per ID: one grouped read plus up to four DELETE statements
            // each. IDs that do not exist are skipped silently.
            foreach (var sId in snapshotRequestIds)
            {
                this.DeleteSnapshotRequest(sId);
            }
        }

        /// <summary>
        /// Gets the snapshot requests by job identifier.
        /// </summary>
        /// <param name="jobId">The job identifier.</param>
        /// <returns>List&lt;SnapshotRequest&gt;.</returns>
        public List<SnapshotRequestEntity> GetSnapshotRequestsByJobId(string jobId)
        {
            // Returns grouped requests that reference the given job ID.
            var results = new List<SnapshotRequestEntity>();
            var builder = this.database.GetQueryBuilder();

            builder.SelectFromTable(SnapshotRequest.TableName);
            builder.QueryType = QueryType.Select;

            var selectColumns = SnapshotRequest.Fields.Select(s => s.FullName).ToList();
            selectColumns.Add(builder.BuildAggregation(Job.JobId.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.JobIds));
            selectColumns.Add(builder.BuildAggregation(VirtualMachine.VirtualMachineSystemId.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.VirtualMachineSystemIds));
            selectColumns.Add(builder.BuildAggregation(Volume.VolumeIdentifier.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.Volumes));
            builder.SelectColumns(selectColumns.ToArray());

            builder.AddJoin(JoinType.LeftJoin, VirtualMachine.TableName, VirtualMachine.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            builder.AddJoin(JoinType.LeftJoin, Job.TableName, Job.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            builder.AddJoin(JoinType.LeftJoin, Volume.TableName, Volume.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            builder.GroupBy(new GroupByClause(SnapshotRequest.SnapshotRequestId.FullName));

            // The job filter acts before grouping, so each result's aggregated JobIds holds just
            // this job ID, not the request's other jobs.
            builder.AddWhere(Job.JobId.FullName, Comparison.Equals, jobId);

            var query = builder.BuildQuery("GetSnapshotRequestsByJobId");

            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var result = new SnapshotRequestEntity();
                        Map(reader, result);
                        results.Add(result);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Gets the snapshot requests by host identifier.
        /// </summary>
        /// <param name="hostId">The host identifier.</param>
        /// <returns>List&lt;SnapshotRequest&gt;.</returns>
        public List<SnapshotRequestEntity> GetSnapshotRequestsByHostId(string hostId)
        {
            // Returns grouped requests for one host, each with full volume and VM records, at a
            // cost of two extra queries per request.
            var results = new List<SnapshotRequestEntity>();
            var builder = this.database.GetQueryBuilder();

            builder.SelectFromTable(SnapshotRequest.TableName);
            builder.QueryType = QueryType.Select;

            var selectColumns = SnapshotRequest.Fields.Select(s => s.FullName).ToList();
            selectColumns.Add(builder.BuildAggregation(Job.JobId.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.JobIds));
            selectColumns.Add(builder.BuildAggregation(VirtualMachine.VirtualMachineSystemId.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.VirtualMachineSystemIds));
            selectColumns.Add(builder.BuildAggregation(Volume.VolumeIdentifier.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.Volumes));
            builder.SelectColumns(selectColumns.ToArray());

            builder.AddJoin(JoinType.LeftJoin, VirtualMachine.TableName, VirtualMachine.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            builder.AddJoin(JoinType.LeftJoin, Job.TableName, Job.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            builder.AddJoin(JoinType.LeftJoin, Volume.TableName, Volume.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            builder.GroupBy(new GroupByClause(SnapshotRequest.SnapshotRequestId.FullName));

            builder.AddWhere(SnapshotRequest.HostId.FullName, Comparison.Equals, hostId);

            var query = builder.BuildQuery("GetSnapshotRequestsByHostId");

            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var result = new SnapshotRequestEntity();
                        Map(reader, result);
                        result.VolumeDetails = GetVolumes(result.SnapshotRequestId);
                        result.VirtualMachineDetails = GetVirtualMachines(result.SnapshotRequestId);
                        results.Add(result);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Gets the non CBT snapshots that have no jobs older than heartbeatOlder minutes.
        /// </summary>
        /// <param name="hostIds">The host identifiers.</param>
        /// <param name="heartbeatOlderThanMinutes">The heartbeat older than minutes.</param>
        /// <returns>List&lt;SnapshotRequest&gt;.</returns>
        public List<SnapshotRequestEntity> GetNonCbtSnapshots(List<string> hostIds, int heartbeatOlderThanMinutes)
        {
            // Returns non-CBT requests on the given hosts whose heartbeat is older than the
            // cutoff, that have no jobs and at least one volume, with full volume rows attached.
            // hostIds must not be null.
            var results = new List<SnapshotRequestEntity>();
            var builder = this.database.GetQueryBuilder();

            builder.SelectFromTable(SnapshotRequest.TableName);
            builder.QueryType = QueryType.Select;
            var selectColumns = SnapshotRequest.Fields.Select(s => s.FullName).ToList();
            selectColumns.Add(builder.BuildAggregation(Job.JobId.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.JobIds));
            selectColumns.Add(builder.BuildAggregation(VirtualMachine.VirtualMachineSystemId.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.VirtualMachineSystemIds));
            selectColumns.Add(builder.BuildAggregation(Volume.VolumeIdentifier.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.Volumes));
            builder.SelectColumns(selectColumns.ToArray());

            builder.AddJoin(JoinType.LeftJoin, VirtualMachine.TableName, VirtualMachine.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            builder.AddJoin(JoinType.LeftJoin, Job.TableName, Job.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            builder.AddJoin(JoinType.LeftJoin, Volume.TableName, Volume.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            builder.GroupBy(new GroupByClause(SnapshotRequest.SnapshotRequestId.FullName));

            builder.AddWhere(SnapshotRequest.HostId.Name, Comparison.In, string.Join(",", hostIds.Select(s => $"'{s?.Replace("'", "''")}'").ToArray()));
            // The cutoff is now minus the given minutes, and heartbeats at or before it qualify.
            // For example, with 60 minutes at 12:00 UTC, a heartbeat at 11:00 qualifies and one at
            // 11:01 does not.
            builder.AddWhere(SnapshotRequest.LastHeartBeatTimestamp.Name, Comparison.LessOrEquals, DateTime.UtcNow.AddMinutes(-heartbeatOlderThanMinutes), ComparisonMode.SqliteDefault);
            // Keeps rows whose stored UsingCbt equals false, as rendered by the builder in its
            // SqliteDefault mode.
            builder.AddWhere(SnapshotRequest.UsingCbt.Name, Comparison.Equals, false, ComparisonMode.SqliteDefault);
            var query = builder.BuildQuery("GetNonCbtSnapshots");

            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var snapshotRequest = new SnapshotRequestEntity();
                        this.Map(reader, snapshotRequest);

                        // The job and volume checks run in code on Map's lists. A request that
                        // still has any job interest keeps its volumes.
                        if (!snapshotRequest.JobIds.Any() && snapshotRequest.Volumes.Any())
                        {
                            var volumes = this.GetVolumes(snapshotRequest.SnapshotRequestId);
                            snapshotRequest.VolumeDetails = volumes;
                            results.Add(snapshotRequest);
                        }
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Gets the snapshots which have stale jobs that are older than the snapshotStaleJobMinutes value.
        /// </summary>
        /// <param name="hostIds">The host identifiers.</param>
        /// <param name="snapshotStaleJobMinutes">The Job Ids heartbeat older than minutes.</param>
        /// <returns>List&lt;SnapshotRequest&gt;.</returns>
        public List<SnapshotRequestEntity> GetSnapshotsWhichHaveStaleJobs(List<string> hostIds, int snapshotStaleJobMinutes)
        {
            // Like GetNonCbtSnapshots, with no CBT condition: it keeps grouped requests on the
            // hosts whose heartbeat is at or before now minus snapshotStaleJobMinutes, if they
            // still list any job.
            var results = new List<SnapshotRequestEntity>();
            var builder = this.database.GetQueryBuilder();

            builder.SelectFromTable(SnapshotRequest.TableName);
            builder.QueryType = QueryType.Select;
            var selectColumns = SnapshotRequest.Fields.Select(s => s.FullName).ToList();
            selectColumns.Add(builder.BuildAggregation(Job.JobId.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.JobIds));
            selectColumns.Add(builder.BuildAggregation(VirtualMachine.VirtualMachineSystemId.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.VirtualMachineSystemIds));
            selectColumns.Add(builder.BuildAggregation(Volume.VolumeIdentifier.FullName, AggregationType.GroupConcat, SnapshotRequestGroupConcat.Volumes));
            builder.SelectColumns(selectColumns.ToArray());

            builder.AddJoin(JoinType.LeftJoin, VirtualMachine.TableName, VirtualMachine.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            builder.AddJoin(JoinType.LeftJoin, Job.TableName, Job.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            builder.AddJoin(JoinType.LeftJoin, Volume.TableName, Volume.SnapshotRequestId.Name, Comparison.Equals, SnapshotRequest.TableName, SnapshotRequest.SnapshotRequestId.Name);
            builder.GroupBy(new GroupByClause(SnapshotRequest.SnapshotRequestId.FullName));

            builder.AddWhere(SnapshotRequest.HostId.Name, Comparison.In, string.Join(",", hostIds.Select(s => $"'{s?.Replace("'", "''")}'").ToArray()));
            builder.AddWhere(SnapshotRequest.LastHeartBeatTimestamp.Name, Comparison.LessOrEquals, DateTime.UtcNow.AddMinutes(-snapshotStaleJobMinutes), ComparisonMode.SqliteDefault);
            var query = builder.BuildQuery("GetSnapshotsWhichHaveStaleJobs");

            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var snapshotRequest = new SnapshotRequestEntity();
                        this.Map(reader, snapshotRequest);
                        // Requests without job IDs are dropped here; the caller deletes the job
                        // IDs of those that remain.
                        if (snapshotRequest.JobIds.Any())
                        {
                            results.Add(snapshotRequest);
                        }
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Removes the volumes.
        /// </summary>
        /// <param name="volumes">The volumes.</param>
        public void RemoveVolumes(IEnumerable<VolumeDetail> volumes)
        {
            // One delete per VolumeDetail, each matching that detail's own request ID and volume
            // identifier.
            foreach (var volume in volumes)
            {
                this.RemoveVolumes(volume.SnapshotRequestId, volume.VolumeIdentifier);
            }
        }

        /// <summary>
        /// Removes the volumes by snapshot request identifier.
        /// </summary>
        /// <param name="snapshotRequestId">The snapshot request identifier.</param>
        public void RemoveVolumesBySnapshotRequestId(string snapshotRequestId)
        {
            // Deletes every volume row of the request, whatever the identifier or snapshot ID.
            var builder = this.database.GetQueryBuilder();
            builder.QueryType = QueryType.Delete;
            builder.SelectFromTable(Volume.TableName);
            builder.AddWhere(Volume.SnapshotRequestId.Name, Comparison.Equals, snapshotRequestId);

            var query = builder.BuildQuery("RemoveVolumesBySnapshotRequestId");

            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes the listed VMs of one request in one statement. The IDs are quoted with doubled
        /// single quotes and joined into an IN list.
        /// </summary>
        private void RemoveVirtualMachine(string snapshotRequestId, IEnumerable<string> virutalMachineIds)
        {
            var builder = this.database.GetQueryBuilder();
            builder.QueryType = QueryType.Delete;
            builder.SelectFromTable(VirtualMachine.TableName);
            builder.AddWhere(VirtualMachine.SnapshotRequestId.Name, Comparison.Equals, snapshotRequestId);
            builder.AddWhere(VirtualMachine.VirtualMachineSystemId.Name, Comparison.In, string.Join(",", virutalMachineIds.Select(s => $"'{s?.Replace("'", "''")}'")));

            var query = builder.BuildQuery("RemoveVirtualMachine");

            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes the listed job IDs only under this request, using the same quoting scheme for
        /// the IN list.
        /// </summary>
        private void RemoveJobs(string snapshotRequestId, IEnumerable<string> jobIds)
        {
            var builder = this.database.GetQueryBuilder();
            builder.QueryType = QueryType.Delete;
            builder.SelectFromTable(Job.TableName);
            builder.AddWhere(Job.SnapshotRequestId.Name, Comparison.Equals, snapshotRequestId);
            builder.AddWhere(Job.JobId.Name, Comparison.In, string.Join(",", jobIds.Select(s => $"'{s?.Replace("'", "''")}'")));

            var query = builder.BuildQuery("RemoveJobs");

            using (var cmd = this.Context.CreateCommand())
            {
                cmd.CommandText = query;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Keys are bare column Names. Timestamps go through ToUniversalTime, so a Local or
        /// Unspecified value is converted from local time, while a Utc value is kept as is. Map's
        /// SpecifyKind assumes this.
        /// </summary>
        private Dictionary<string, object> MapSnapshotRequestValues(SnapshotRequestEntity snapshotRequest)
        {
            var values = new Dictionary<string, object>
            {
                { SnapshotRequest.SnapshotRequestId.Name, snapshotRequest.SnapshotRequestId },
                { SnapshotRequest.ClusterId.Name, snapshotRequest.ClusterId },
                { SnapshotRequest.HostId.Name, snapshotRequest.HostId },
                { SnapshotRequest.LastHeartBeatTimestamp.Name, snapshotRequest.LastHeartBeatTimestamp.ToUniversalTime() },
                { SnapshotRequest.RequestTimestamp.Name, snapshotRequest.RequestTimestamp.ToUniversalTime() },
                { SnapshotRequest.SnapshotDetails.Name, snapshotRequest.SnapshotDetails },
                { SnapshotRequest.HostOperatingSystemType.Name, (int)snapshotRequest.HostOperatingSystemType },
                { SnapshotRequest.AppConsistent.Name, snapshotRequest.AppConsistent },
                { SnapshotRequest.UsingCbt.Name, snapshotRequest.UsingCbt }
            };

            // SnapshotSetId is left out when empty. An insert then leaves that column at its
            // default, and an update keeps whatever set ID is already stored.
            if (!string.IsNullOrEmpty(snapshotRequest.SnapshotSetId))
            {
                values.Add(SnapshotRequest.SnapshotSetId.Name, snapshotRequest.SnapshotSetId);
            }

            return values;
        }

        /// <summary>
        /// Column values for one volume row. IsCsv is included here even though the volume readers
        /// do not map it.
        /// </summary>
        private Dictionary<string, object> MapVolumeValues(VolumeDetail volumeDetail)
        {
            return new Dictionary<string, object>
            {
                { Volume.SnapshotRequestId.Name, volumeDetail.SnapshotRequestId },
                { Volume.PreviousSnapshotId.Name, volumeDetail.PreviousSnapshotId },
                { Volume.SnapshotId.Name, volumeDetail.SnapshotId },
                { Volume.VolumeIdentifier.Name, volumeDetail.VolumeIdentifier },
                { Volume.IsCsv.Name, volumeDetail.IsCsv },
            };
        }

        /// <summary>
        /// Serializes the VM with Newtonsoft defaults into the details column. Callers pass it
        /// through SanatizeVirtualMachine first.
        /// </summary>
        private Dictionary<string, object> MapVirtualmachineValues(string snapshotRequestId, string virtualMachineSystemId, VirtualMachineBase virtualMachine, bool appConsistent)
        {
            return new Dictionary<string, object>
            {
                { VirtualMachine.SnapshotRequestId.Name, snapshotRequestId },
                { VirtualMachine.VirtualMachineSystemId.Name, virtualMachineSystemId },
                { VirtualMachine.VirtualMachineDetails.Name, JsonConvert.SerializeObject(virtualMachine) },
                { VirtualMachine.AppConsistent.Name, appConsistent },
            };
        }

        /// <summary>
        /// The two columns of a job row; no other data about the job is stored in this table.
        /// </summary>
        private Dictionary<string, object> MapJobValues(string snapshotRequestId, string jobId)
        {
            return new Dictionary<string, object>
            {
                { Job.SnapshotRequestId.Name, snapshotRequestId },
                { Job.JobId.Name, jobId }
            };
        }
    }
}
