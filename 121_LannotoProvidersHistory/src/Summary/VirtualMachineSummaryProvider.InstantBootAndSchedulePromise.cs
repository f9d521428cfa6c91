/*
 * Keeps the history summary tables in the database in step with instant boot state, discovered
 * infrastructure, host labels and backup schedules. It builds queries with
 * database.GetQueryBuilder and runs them in contexts from
 * database.GetContext(connectionStringDetails), and each write path commits before its using block
 * disposes the context. DeleteInfrastructure and UpdateHostLabelForUnconfiguredVms take
 * discoveryLock, call their NoLock counterparts, and then optionally raise UpdateMspEventHandler.
 * Values placed in IN and NOT IN lists are quoted by ToQuotedInListValue. Schedule promise
 * reconciliation reads the stored VM ids, compares them with the current subscriptions, deletes
 * the ids no longer scheduled and then inserts the new ones.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.History.Summary.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.InstantBoot;

namespace Lannoto.Providers.History.Summary
{
    public partial class VirtualMachineSummaryProvider : VirtualMachineSummaryProviderBase, Contracts.Interfaces.History.IVirtualMachineSummaryProvider
    {
        /// <summary>
        /// Signature for a discovery routine: it takes a host list, returns per-host errors keyed
        /// by string through an out parameter, and has a flag for updating VM names in config.
        /// </summary>
        private delegate void DiscoveryDelegate(List<HostBase> hosts, out SortedList<string, ErrorMessage> hostErrors, bool updateVmNamesInConfig);

        #region Active Instant Boot Operations

        /// <summary>
        /// Table contains a list of Active Instant Boot Virtual Machines
        /// </summary>
        /// <param name="activeInstantBoot"></param>
        public void UpsertActiveInstantBoot(ActiveInstantBoot activeInstantBoot)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format(
                "Upsert (Active Instant Boot): Id {0}, Cluster Id {1}, Host Id {2}, Vm System Id {3}"
                , activeInstantBoot.Id, activeInstantBoot.OriginalClusterId, activeInstantBoot.OriginalHostId, activeInstantBoot.OriginalVmSystemId
            ));
            // A null or empty Id returns before any context is opened, so no row is ever written
            // without a key.
            if (string.IsNullOrEmpty(activeInstantBoot.Id))
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Skipping Active Instant Boot Upsert: NullOrEmpty");
                return;
            }

            using (var context = database.GetContext(connectionStringDetails))
            {
                // A COUNT of rows with this Id decides between insert and update, and both queries
                // run in the same context.
                var selectQuery = database.GetQueryBuilder();
                selectQuery.QueryType = QueryType.Select;
                selectQuery.SelectCount();
                selectQuery.SelectFromTable(Schema.ActiveInstantBoot.TableName);
                selectQuery.AddWhere(Schema.ActiveInstantBoot.Id.Name, Comparison.Equals, activeInstantBoot.Id);

                // The scalar count is converted with Convert.ToInt32; for example, 0 leads to an
                // INSERT and 1 leads to an UPDATE.
                var record = Convert.ToInt32(context.ExecuteScalar(selectQuery.BuildQuery()));

                logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format(
                    "Determine whether Active Instant Boot Record is an INSERT (Records == 0) OR UPDATE (Records > 0): Records = {0}"
                    , record));

                var query = database.GetQueryBuilder();
                // Any count above zero selects Update, so if several rows share the Id, the WHERE
                // clause below updates all of them.
                query.QueryType = record > 0 ? QueryType.Update : QueryType.Insert;
                query.SelectFromTable(Schema.ActiveInstantBoot.TableName);
                if (query.QueryType == QueryType.Insert)
                {
                    // An insert takes the full mapped column set and needs no WHERE clause.
                    query.Inserts = Map.ActiveInstantBootValues(activeInstantBoot);
                }
                else if (query.QueryType == QueryType.Update)
                {
                    query.Updates = Map.ActiveInstantBootValues(activeInstantBoot);
                    // The Id filter limits the update to the matching row or rows; without it
                    // every row in the table would get these values.
                    query.AddWhere(Schema.ActiveInstantBoot.Id.Name, Comparison.Equals, activeInstantBoot.Id);
                }

                context.ExecuteNonQuery(query.BuildQuery());

                logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format(
                    "UPSERT ACTIVE INSTANT BOOT TABLE: Id: {0}, Cluster Id: {1}, Host Id: {2}, Vm System Id: {3}"
                    , activeInstantBoot.Id, activeInstantBoot.OriginalClusterId, activeInstantBoot.OriginalHostId, activeInstantBoot.OriginalVmSystemId
                ));

                // The write only persists through this Commit, which must run before the context
                // is disposed.
                context.Commit();
            }
        }

        /// <summary>
        /// Delete record by Id from the Active Instant Boot Virtual Machines table.
        /// </summary>
        /// <param name="id"></param>
        public void DeleteActiveInstantBoot(string id)
        {
            // No guard on id: if no row matches, the DELETE simply removes nothing.
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Deleting Active Instant Boot Id: {0}",id));

            using (var context = database.GetContext(connectionStringDetails))
            {
                var query = database.GetQueryBuilder();
                query.QueryType = QueryType.Delete;
                query.SelectFromTable(Schema.ActiveInstantBoot.TableName);
                query.AddWhere(Schema.ActiveInstantBoot.Id.Name, Comparison.Equals,id);

                context.ExecuteNonQuery(query.BuildQuery());

                context.Commit();
            }
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Active Instant Boot Deleted");
        }

        #endregion



        #region Discovery

        /// <summary>
        /// Does the delete without taking discoveryLock; DeleteInfrastructure calls it while
        /// holding that lock.
        /// </summary>
        private void DeleteInfrastructureNoLock(List<string> infrastructureIds)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Deleting infrastructure");
            // An empty list returns early, so a DELETE with an empty IN list is never built.
            if (!infrastructureIds.Any())
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Skipping Delete: Empty Host List");
                return;
            }

            using (var context = database.GetContext(connectionStringDetails))
            {
                var query = database.GetQueryBuilder();
                query.QueryType = QueryType.Delete;
                query.SelectFromTable(Schema.InfrastructureSummary.TableName);
                // The ids become one comma-joined quoted list; for example, ["a", "b'c"] becomes
                // 'a','b''c'.
                query.AddWhere(Schema.InfrastructureSummary.Id.Name, Comparison.In, string.Join(",", infrastructureIds.Select(ToQuotedInListValue).ToArray()));

                context.ExecuteNonQuery(query.BuildQuery());
                context.Commit();
            }

            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Infrastructure Deleted");
        }

        /// <summary>
        /// Wraps a value in single quotes and doubles any embedded quote, so ab'c becomes 'ab''c';
        /// null is treated as empty and becomes ''.
        /// </summary>
        private static string ToQuotedInListValue(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }

        /// <summary>
        /// The delete and the optional notification both run inside discoveryLock. updateMsp
        /// defaults to true, and the event fires only when a handler is attached and the flag is
        /// true.
        /// </summary>
        public void DeleteInfrastructure(List<string> infrastructureIds, bool updateMsp = true)
        {
            lock (discoveryLock)
            {
                DeleteInfrastructureNoLock(infrastructureIds);
                if (UpdateMspEventHandler != null && updateMsp)
                {
                    // The handler is invoked synchronously, so it runs while discoveryLock is
                    // still held.
                    UpdateMspEventHandler.Invoke(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// For each host id, the host is loaded from config and HostLabel is copied onto that
        /// host's unconfigured VM rows. Each host uses its own context and commit, so an exception
        /// partway through leaves earlier hosts already updated.
        /// </summary>
        private void UpdateHostLabelForUnconfiguredVmsNoLock(List<string> hostIds)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "");
            foreach (var hostId in hostIds)
            {
                HostBase hostBase;
                // The config unit of work is disposed before the database context is opened, so
                // the two are never held open together.
                using (var uow = config.GetConfigUow())
                {
                    hostBase = uow.Hosts.GetBase(hostId);
                }

                // Ids that config no longer knows are skipped and their rows keep the old label.
                if (hostBase == null) continue;

                using (var context = database.GetContext(connectionStringDetails))
                {
                    var query = database.GetQueryBuilder();
                    query.QueryType = QueryType.Update;
                    query.SelectFromTable(Schema.UnconfiguredVirtualMachine.TableName);
                    query.Updates = new Dictionary<string, object>()
                    {
                        {Schema.UnconfiguredVirtualMachine.HostLabel.Name, hostBase.HostLabel},
                    };
                    query.AddWhere(Schema.UnconfiguredVirtualMachine.HostId.Name, Comparison.Equals, hostId);

                    context.ExecuteNonQuery(query.BuildQuery());
                    context.Commit();
                }
            }
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Completed");
        }

        /// <summary>
        /// Same locking and notification pattern as DeleteInfrastructure, wrapped around the label
        /// refresh.
        /// </summary>
        public void UpdateHostLabelForUnconfiguredVms(List<string> hostIds, bool updateMsp = true)
        {
            lock (discoveryLock)
            {
                UpdateHostLabelForUnconfiguredVmsNoLock(hostIds);
                if (UpdateMspEventHandler != null && updateMsp)
                {
                    UpdateMspEventHandler.Invoke(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Takes no lock. It writes the new name into three tables through one context: HostName
        /// and HostLabel on unconfigured VMs, the same two columns on configured VMs, and Label on
        /// the infrastructure summary row. A single Commit at the end covers all three updates.
        /// </summary>
        public void UpdateHostLabel(string hostId, string hostNewName)
        {
            using (var context = database.GetContext(connectionStringDetails))
            {
                var query = database.GetQueryBuilder();
                query.QueryType = QueryType.Update;
                query.SelectFromTable(Schema.UnconfiguredVirtualMachine.TableName);
                query.Updates = new Dictionary<string, object>()
                {
                    {Schema.UnconfiguredVirtualMachine.HostName.Name, hostNewName},
                    {Schema.UnconfiguredVirtualMachine.HostLabel.Name, hostNewName},
                };
                query.AddWhere(Schema.UnconfiguredVirtualMachine.HostId.Name, Comparison.Equals, hostId);

                context.ExecuteNonQuery(query.BuildQuery());

                // Same host filter, but applied to the configured VM table.
                var queryPlanned = database.GetQueryBuilder();
                queryPlanned.QueryType = QueryType.Update;
                queryPlanned.SelectFromTable(Schema.ConfiguredVirtualMachine.TableName);
                queryPlanned.Updates = new Dictionary<string, object>()
                {
                    {Schema.ConfiguredVirtualMachine.HostName.Name, hostNewName},
                    {Schema.ConfiguredVirtualMachine.HostLabel.Name, hostNewName},
                };
                queryPlanned.AddWhere(Schema.ConfiguredVirtualMachine.HostId.Name, Comparison.Equals, hostId);

                context.ExecuteNonQuery(queryPlanned.BuildQuery());

                // The infrastructure summary row is matched by its HostId column, and only Label
                // changes.
                var queryInfrastructure = database.GetQueryBuilder();
                queryInfrastructure.QueryType = QueryType.Update;
                queryInfrastructure.SelectFromTable(Schema.InfrastructureSummary.TableName);
                queryInfrastructure.Updates = new Dictionary<string, object>()
                {
                    {Schema.InfrastructureSummary.Label.Name, hostNewName},
                };
                queryInfrastructure.AddWhere(Schema.InfrastructureSummary.HostId.Name, Comparison.Equals, hostId);

                context.ExecuteNonQuery(queryInfrastructure.BuildQuery());

                context.Commit();
            }
        }

        #endregion



        #region Unconfigured Virtual Machine


        /// <summary>
        /// Removes unconfigured VM rows in the given cluster whose system id is absent from the
        /// live list. Any exception is logged and swallowed, so discovery continues either way.
        /// </summary>
        private void DeleteStaleUnconfiguredVirtualMachines(string clusterId, List<string> liveVirtualMachinesDetectedInCluster)
        {
            try
            {
                // A null or empty live list skips the delete entirely; with NOT IN over an empty
                // set, every VM row in the cluster would otherwise match.
                if (liveVirtualMachinesDetectedInCluster != null && liveVirtualMachinesDetectedInCluster.Any())
                {
                    using (var context = database.GetContext(connectionStringDetails))
                    {
                        var query = database.GetQueryBuilder();
                        query.QueryType = QueryType.Delete;
                        query.SelectFromTable(Schema.UnconfiguredVirtualMachine.TableName);
                        query.AddWhere(Schema.UnconfiguredVirtualMachine.ClusterId.Name, Comparison.Equals, clusterId);
                        // The two conditions select rows in this cluster whose id is not live; for
                        // example, live ['v1','v2'] deletes a stored 'v3' in the cluster and keeps
                        // v1 and v2.
                        query.AddWhere(Schema.UnconfiguredVirtualMachine.VirtualMachineSystemId.Name, Comparison.NotIn, string.Join(",", liveVirtualMachinesDetectedInCluster.Select(ToQuotedInListValue).ToArray()), ComparisonMode.SqliteDefault);

                        var sql = query.BuildQuery();

                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Deleting Stale Virtual Machines. SQL: {0}", sql));
                        var actionResult = context.ExecuteNonQuery(sql).ToString(System.Globalization.CultureInfo.InvariantCulture);

                        int recordAffected;
                        // If the affected-row result does not parse as an Int32, it is traced as
                        // an exception together with the SQL; the commit still runs afterwards.
                        if (!Int32.TryParse(actionResult, out recordAffected))
                        {
                            logProvider.Trace(typeName, new Exception(string.Format("Delete Stale Virtual Machines on Discovery Failed: SQL: {0} Returned {1}", sql, actionResult)));
                        }

                        context.Commit();
                    }
                }
                else
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Delete Stale VMs from Unconfigured VM table ignored since no VMs have been passed. This probably means that the host is down");
                }
            }
            catch (Exception error)
            {
                // The exception becomes an ErrorMessage stamped with local time and is traced
                // instead of rethrown.
                var errorMessage = new ErrorMessage();
                errorMessage.BuildFromException(DateTime.Now, error);
                logProvider.Trace(typeName, errorMessage);
            }
        }

        #endregion



        #region Schedule Promise

        /// <summary>
        /// Reconciles the schedule promise table with the union of VM ids across all schedules in
        /// the map. The map's keys themselves are not used.
        /// </summary>
        public void UpdateSchedulePromise(Dictionary<BackupSchedule, List<string>> scheduleSubscriptions)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Checking for update SchedulePromise");
            // Case-insensitive, so "VM1" and "vm1" from different schedules collapse into one
            // entry here.
            var scheduledVms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            
            foreach (var item in scheduleSubscriptions)
            {
                if (item.Value.Any())
                {
                    item.Value.ForEach(s =>
                    {
                        scheduledVms.Add(s);
                    });
                }
            }
            
            // This is a materialized list, so the deferred Except queries below give the same
            // result each time they are enumerated.
            var promisesVms = GetSchedulePromiseVms();

            // insertNewVms holds ids that are scheduled but not stored, and removedVms holds ids
            // that are stored but not scheduled. For example, scheduled {A,B} and stored {B,C}
            // give insert {A} and delete {C}. Both are lazy LINQ queries, re-evaluated by every
            // Any, foreach and Count.
            var insertNewVms = scheduledVms.Except(promisesVms);
            var removedVms = promisesVms.Except(scheduledVms);

            // Deletes run and commit in their own context before any inserts.
            DeleteVmsFromSchedulePromise(removedVms);
            InsertVmsToSchedulePromise(insertNewVms);

            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Checking for update SchedulePromise - Done");
        }

        /// <summary>
        /// Uses one context and one INSERT per VM, followed by a single commit. The count is traced
        /// even when nothing was inserted.
        /// </summary>
        private void InsertVmsToSchedulePromise(IEnumerable<string> insertNewVms)
        {
            if (insertNewVms.Any())
            {
                using (var context = database.GetContext(connectionStringDetails))
                {
                    foreach (var newVm in insertNewVms)
                    {
                        // Both promise times start at DateTime.MaxValue for a newly scheduled VM.
                        var query = GetInsertQuerySchedulePromise(new[] { newVm }, DateTime.MaxValue, DateTime.MaxValue);

                        context.ExecuteNonQuery(query.BuildQuery());
                    }
                    context.Commit();
                }
            }
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Inserted {0} VMs in Schedule Promise.", insertNewVms.Count()));
        }


        /// <summary>
        /// Builds one INSERT against the schedule promise table. Each loop pass replaces Inserts,
        /// so the last id's values are the ones kept; callers in this file pass a single id.
        /// </summary>
        private IQueryBuilder GetInsertQuerySchedulePromise(IEnumerable<string> insertNewVms, DateTime nextBackupPromise, DateTime nextOffsiteCopyPromise)
        {
            var query = database.GetQueryBuilder();
            query.QueryType = QueryType.Insert;
            query.SelectFromTable(Schema.SchedulePromise.TableName);
            foreach (var newVm in insertNewVms)
            {
                query.Inserts = Map.SchedulePromiseValues(newVm, nextBackupPromise, nextOffsiteCopyPromise, true);
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Virtual machine ID " + newVm + " was added to Schedule Promise.");
            }

            return query;
        }

        /// <summary>
        /// Does nothing for an empty sequence; otherwise it issues one DELETE using an IN list of
        /// quoted ids.
        /// </summary>
        private void DeleteVmsFromSchedulePromise(IEnumerable<string> removedVms)
        {
            if (removedVms.Any())
            {
                using (var context = database.GetContext(connectionStringDetails))
                {
                    var query = database.GetQueryBuilder();
                    query.QueryType = QueryType.Delete;
                    query.SelectFromTable(Schema.SchedulePromise.TableName);
                    query.AddWhere(Schema.SchedulePromise.VirtualMachineId.Name, Comparison.In, string.Join(",", removedVms.Select(ToQuotedInListValue).ToArray()), ComparisonMode.SqliteDefault);

                    context.ExecuteNonQuery(query.BuildQuery());
                    context.Commit();
                }
                // The per-VM trace runs only after the delete has committed.
                removedVms.ToList().ForEach(v =>
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Virtual machine ID " + v + " was removed from Schedule Promise.");
                });
            }
        }

        /// <summary>
        /// Builds an UPDATE of one VM's next backup and offsite copy times, matched by VM id; the
        /// caller must execute and commit it.
        /// </summary>
        private IQueryBuilder GetUpdateQuerySchedulePromise(string virtualMachineId, DateTime nextBackupTime, DateTime nextOffsiteCopyTime)
        {
            var query = database.GetQueryBuilder();
            query.QueryType = QueryType.Update;
            query.SelectFromTable(Schema.SchedulePromise.TableName);
            query.Updates = Map.SchedulePromiseValues(virtualMachineId, nextBackupTime, nextOffsiteCopyTime, false);
            query.AddWhere(Schema.SchedulePromise.VirtualMachineId.Name, Comparison.Equals, virtualMachineId);

            return query;
        }

        /// <summary>
        /// Reads only the VM id column from every promise row and returns the ids as a list, which
        /// is empty when the table has no rows.
        /// </summary>
        private IEnumerable<string> GetSchedulePromiseVms()
        {
            var vms = new List<string>();

            using (var context = database.GetContext(connectionStringDetails, true))
            {
                var selectQuery = database.GetQueryBuilder();
                selectQuery.QueryType = QueryType.Select;
                selectQuery.SelectColumn(Schema.SchedulePromise.VirtualMachineId.Name);
                selectQuery.SelectFromTable(Schema.SchedulePromise.TableName);

                var dt = context.ExecuteQuery(selectQuery.BuildQuery());
                vms.AddRange(dt.Rows.Cast<DataRow>().Select(row => database.ParseDataRowMember<string>(row, Schema.SchedulePromise.VirtualMachineId.Name)));
            }

            return vms;
        }

        /// <summary>
        /// Reads every promise row and maps each one with ToSchedulePromise; an empty table yields
        /// an empty list.
        /// </summary>
        public IEnumerable<SchedulePromise> GetSchedulePromise()
        {
            var promises = new List<SchedulePromise>();

            using (var context = database.GetContext(connectionStringDetails, true))
            {
                var selectQuery = database.GetQueryBuilder();
                selectQuery.QueryType = QueryType.Select;
                selectQuery.SelectFromTable(Schema.SchedulePromise.TableName);

                var dt = context.ExecuteQuery(selectQuery.BuildQuery());
                promises.AddRange(dt.Rows.Cast<DataRow>().Select(row => row.ToSchedulePromise(database)));
            }

            return promises;
        }

        #endregion
    }
}
