/*
 * Writes rows of the configured virtual machine summary table: it inserts a row per virtual
 * machine on first configuration, then updates host details, the host-removed flag, scheduled
 * backup, offsite copy and verification times, and offsite pool ids. Most methods open their own
 * database context, build one query per machine from a fresh query builder, execute it, trace it
 * and call Commit once after the loop, so a throw inside the loop skips that Commit. Schedule
 * times come from IScheduleSearcher, given a map of backup schedules to subscription lists.
 * SetOffsiteBackupLocationPoolId instead runs inside a context the caller supplies and never
 * commits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Scheduler;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using WelleRix.Contracts.Dto;
using System.Collections;
using Lannoto.Base.Utilities;
using Schema = Lannoto.Providers.History.Summary.Helpers.Schema;
using BackupSchedule = Lannoto.Vmb.SharedContracts.Data.Config.BackupSchedule;

namespace Lannoto.Providers.History.Summary.Helpers
{
    /// <summary>
    /// Stateless helpers; every method takes its database, connection details and logger as
    /// arguments, so calls do not depend on each other's order except through the rows they write.
    /// </summary>
    internal static class SummaryUpdaters
    {
        /// <summary>
        /// Inserts a summary row for every machine of every host in updateData, marked as
        /// configured, and commits all inserts together after both loops finish.
        /// </summary>
        internal static void CreateVirtualMachineOnFirstConfigure(
            IDatabase database, ConnectionStringDetails connectionStringDetails, Dictionary<IHost, List<IVirtualMachineDiscoveryIdentifier>> updateData, ILogProvider logProvider)
        {
            using (IDatabaseContext dbContext = database.GetContext(connectionStringDetails))
            {
                foreach (KeyValuePair<IHost, List<IVirtualMachineDiscoveryIdentifier>> hostVirtualMachines in updateData)
                {
                    IHost host = hostVirtualMachines.Key;
                    foreach (IVirtualMachineDiscoveryIdentifier virtualMachine in hostVirtualMachines.Value)
                    {
                        // A machine with a null or empty ID throws before its insert, leaving the
                        // using block before Commit is reached for the whole batch.
                        if (String.IsNullOrEmpty(virtualMachine.ID))
                        {
                            throw new Exception("ALTERR_STUB_SA");
                        }

                        IQueryBuilder query = database.GetQueryBuilder();
                        query.QueryType = QueryType.Insert;
                        query.SelectFromTable(Schema.ConfiguredVirtualMachine.TableName);
                        // The three null arguments and configured mark this as a first-time
                        // row with no schedule or offsite data yet.
                        query.Inserts = Map.VirtualMachineSummaryValues(host, virtualMachine, null, null, null, configured: true);
                        dbContext.ExecuteNonQuery(query.BuildQuery("CreateVirtualMachineOnFirstConfigure"));
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"CREATE RECORD IN VM SUMMARY TABLE Virtual Machine DB Id: {virtualMachine.ID}");
                    }
                }

                // One commit covers every insert made in this context.
                dbContext.Commit();
            }
        }

        /// <summary>
        /// Rewrites host details and the machine name on existing summary rows; the affected row
        /// count is not checked, so a machine with no row is silently skipped.
        /// </summary>
        internal static void UpdateHostDetailsAndVirtualMachineName(
            IDatabase database, ConnectionStringDetails connectionStringDetails, Dictionary<IHost, List<IVirtualMachineDiscoveryIdentifier>> updateData, ILogProvider logProvider)
        {
            using (IDatabaseContext dbContext = database.GetContext(connectionStringDetails))
            {
                foreach (KeyValuePair<IHost, List<IVirtualMachineDiscoveryIdentifier>> hostVirtualMachines in updateData)
                {
                    IHost host = hostVirtualMachines.Key;
                    foreach (IVirtualMachineDiscoveryIdentifier virtualMachine in hostVirtualMachines.Value)
                    {
                        if(String.IsNullOrEmpty(virtualMachine.ID))
                        {
                            throw new Exception("ALTERR_STUB_SA");
                        }
                        
                        IQueryBuilder query = database.GetQueryBuilder();
                        query.QueryType = QueryType.Update;
                        query.SelectFromTable(Schema.ConfiguredVirtualMachine.TableName);
                        query.Updates = Map.VirtualMachineSummaryValuesHostDetailsAndVirtualMachineName(host, virtualMachine);
                        // Matching ignores case here, unlike the schedule-time updaters below,
                        // which pass no comparison mode.
                        query.AddWhere(Schema.ConfiguredVirtualMachine.VirtualMachineId.Name, Comparison.Equals, virtualMachine.ID, ComparisonMode.OrdinalIgnoreCase);
                        dbContext.ExecuteNonQuery(query.BuildQuery("UpdateHostDetailsAndVirtualMachineName"));
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"UPSERT VM SUMMARY TABLE - Host Details - Virtual Machine Id: {virtualMachine.ID}");
                    }
                }

                dbContext.Commit();
            }
        }

        /// <summary>
        /// Turns a time into a quoted SQL literal in UTC, e.g. a UTC value renders as 'yyyy-MM-dd
        /// HH:mm:ss.fffZ' because the K specifier writes Z for UTC; a value of Unspecified kind is
        /// treated as local by ToUniversalTime. Null becomes the bare keyword NULL so it can be
        /// spliced directly into the CASE text.
        /// </summary>
        private static string ToDatabaseTime(DateTime? time)
        {
            return time != null ? $"'{time.Value.ToUniversalTime().ToString(@"yyyy-MM-dd HH:mm:ss.fffK", CultureInfo.InvariantCulture)}'" : "NULL";
        }

        /// <summary>
        /// For each machine, asks the searcher for the next and last backup run, stores the next
        /// time through Map and computes LastBackupScheduleTime in the database with a CASE
        /// expression.
        /// </summary>
        internal static void UpdateNextBackupTime(IDatabase database, ConnectionStringDetails connectionStringDetails, IEnumerable<IVirtualMachineBase> virtualMachines,
            Dictionary<BackupSchedule, List<string>> scheduleSubscriptions, IScheduleSearcher scheduleSearcher, ILogProvider logProvider)
        {
            using (IDatabaseContext dbContext = database.GetContext(connectionStringDetails))
            {
                foreach (IVirtualMachineBase virtualMachine in virtualMachines)
                {
                    if (String.IsNullOrEmpty(virtualMachine.ID))
                    {
                        throw new Exception("ALTERR_STUB_SA");
                    }

                    // The searcher is queried per machine ID with the backup operation type only,
                    // so every schedule subscribed for that machine is considered.
                    DateTime? nextBackupTime = scheduleSearcher.NextScheduledJob(new JobType() { OperationType = JobOperationType.Backup }, virtualMachine.ID, scheduleSubscriptions);
                    
                    IQueryBuilder query = database.GetQueryBuilder();
                    query.QueryType = QueryType.Update;
                    query.SelectFromTable(Schema.ConfiguredVirtualMachine.TableName);
                    query.Updates = Map.VirtualMachineSummaryValuesNextBackupTime(nextBackupTime);
                    query.AddWhere(Schema.ConfiguredVirtualMachine.VirtualMachineId.Name, Comparison.Equals, virtualMachine.ID);
                    DateTime? lastScheduledJob = scheduleSearcher.LastScheduledJob(new JobType() { OperationType = JobOperationType.Backup }, virtualMachine.ID, scheduleSubscriptions);
                    // CASE rule: never attempted gives the next scheduled time; an attempt earlier
                    // than the last scheduled run keeps the attempt time; otherwise the last
                    // scheduled run is used. Example: last run 10:00, attempt 09:00 gives 09:00;
                    // attempt 10:05 gives 10:00. If lastScheduledJob is null the comparison with
                    // NULL is never true, so the ELSE branch writes NULL.
                    query.Updates.Add(Schema.ConfiguredVirtualMachine.LastBackupScheduleTime.Name, query.BuildField(
                        $@"CASE WHEN(LastAttemptedBackupTime IS NULL) THEN {ToDatabaseTime(nextBackupTime)}
                                                                                            WHEN(LastAttemptedBackupTime < {ToDatabaseTime(lastScheduledJob)}) THEN LastAttemptedBackupTime ELSE {ToDatabaseTime(lastScheduledJob)} END"));
                    dbContext.ExecuteNonQuery(query.BuildQuery("UpdateNextBackupTime"));
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"UPSERT VM SUMMARY TABLE - Next Backup Time - Virtual Machine Id: {virtualMachine.ID}");
                }

                dbContext.Commit();
            }
        }

        /// <summary>
        /// Handles only machines with at least one secondary backup location; rows of other
        /// machines are left unchanged.
        /// </summary>
        internal static void UpdateNextAndLastScheduledOffsiteCopyTime(IDatabase database, ConnectionStringDetails connectionStringDetails,
            IEnumerable<VirtualMachineBase> virtualMachines,
            Dictionary<BackupSchedule, List<string>> scheduleSubscriptions, IScheduleSearcher scheduleSearcher, ILogProvider logProvider)
        {
            using (IDatabaseContext dbContext = database.GetContext(connectionStringDetails))
            {
                foreach (VirtualMachineBase virtualMachine in virtualMachines.Where(w => w.SecondaryBackupLocationsIds != null && w.SecondaryBackupLocationsIds.Any()))
                {
                    if (String.IsNullOrEmpty(virtualMachine.ID))
                    {
                        throw new Exception("ALTERR_STUB_SA");
                    }

                    // This builder is used only to wrap the CASE text with BuildField; a fresh
                    // builder is taken below to run the update.
                    IQueryBuilder query = database.GetQueryBuilder();
                    DateTime? nextOffsiteCopyTime = scheduleSearcher.NextScheduledJob(new JobType() { OperationType = JobOperationType.OffsiteBackup }, virtualMachine.ID, scheduleSubscriptions);
                    DateTime? lastScheduledJob = scheduleSearcher.LastScheduledJob(new JobType() { OperationType = JobOperationType.OffsiteBackup }, virtualMachine.ID, scheduleSubscriptions);
                    Dictionary<string, object> updates = new Dictionary<string, object>();

                    // Same CASE rule as for backups, applied to the first offsite copy against its
                    // last-attempted column.
                    updates.Add(Schema.ConfiguredVirtualMachine.LastOffsiteCopyScheduleTime.Name, query.BuildField($@"CASE WHEN({Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyTime.Name} IS NULL) THEN {ToDatabaseTime(nextOffsiteCopyTime)}
                                                                                            WHEN({Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyTime.Name} < {ToDatabaseTime(lastScheduledJob)}) THEN {Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyTime.Name} ELSE {ToDatabaseTime(lastScheduledJob)}
                    END"));
                    // The second offsite column is written only with two or more secondary
                    // locations, and it uses the same next and last times as the first, because
                    // the searcher is queried per machine and operation type, not per location.
                    if (virtualMachine.SecondaryBackupLocationsIds.Count >= 2)
                    {
                        updates[Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyScheduleTime.Name] =
                            query.BuildField($@"CASE WHEN({Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyTime.Name} IS NULL) THEN {ToDatabaseTime(nextOffsiteCopyTime)}
                                                                                            WHEN({Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyTime.Name} < {ToDatabaseTime(lastScheduledJob)}) THEN {Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyTime.Name} ELSE {ToDatabaseTime(lastScheduledJob)}
                    END");
                    }

                    // Map receives this same dictionary with the next copy time, so whatever it
                    // contributes goes into the single UPDATE along with the CASE fields.
                    Map.VirtualMachineSummaryValuesNextOffsiteCopyTime(updates, nextOffsiteCopyTime);
                    query = database.GetQueryBuilder();
                    query.QueryType = QueryType.Update;
                    query.SelectFromTable(Schema.ConfiguredVirtualMachine.TableName);
                    query.Updates = updates;
                    query.AddWhere(Schema.ConfiguredVirtualMachine.VirtualMachineId.Name, Comparison.Equals, virtualMachine.ID);


                    dbContext.ExecuteNonQuery(query.BuildQuery("UpdateNextAndLastScheduledOffsiteCopyTime"));
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"UPSERT VM SUMMARY TABLE - Next Offsite Copy Time - Virtual Machine Id: {virtualMachine.ID}");
                }

                dbContext.Commit();
            }
        }

        /// <summary>
        /// The verification times merge two schedules, local full verification and remote
        /// non-incremental verification; Map.GetCorrectVerificationScheduleTime picks the value
        /// written for both the next and the last pair.
        /// </summary>
        internal static void UpdateNextVerificationTime(IDatabase database, ConnectionStringDetails connectionStringDetails, IEnumerable<IVirtualMachineBase> virtualMachines,
            Dictionary<BackupSchedule, List<string>> scheduleSubscriptions, IScheduleSearcher scheduleSearcher, ILogProvider logProvider)
        {
            using (IDatabaseContext dbContext = database.GetContext(connectionStringDetails))
            {
                foreach (IVirtualMachineBase virtualMachine in virtualMachines)
                {
                    if (String.IsNullOrEmpty(virtualMachine.ID))
                    {
                        throw new Exception("ALTERR_STUB_SA");
                    }

                    IQueryBuilder query = database.GetQueryBuilder();
                    query.QueryType = QueryType.Update;
                    query.SelectFromTable(Schema.ConfiguredVirtualMachine.TableName);

                    DateTime? nextVerificationTime = scheduleSearcher.NextScheduledJob(new JobType()
                    {
                        OperationType = JobOperationType.Verification,
                        SubOperationType = JobSubOperationType.FullVerification
                    }, virtualMachine.ID, scheduleSubscriptions);

                    DateTime? nextRemoteVerificationTime = scheduleSearcher.NextScheduledJob(new JobType()
                    {
                        OperationType = JobOperationType.RemoteVerification,
                        SubOperationType = JobSubOperationType.RemoteNoneIncremental
                    }, virtualMachine.ID, scheduleSubscriptions);

                    // Both calls to the chooser pass true, so the next and last values are
                    // selected by the same rule.
                    DateTime? nextScheduledVerification = Map.GetCorrectVerificationScheduleTime(nextVerificationTime, nextRemoteVerificationTime, true);

                    query.Updates = Map.VirtualMachineSummaryValuesNextVerificationTime(nextScheduledVerification);

                    DateTime? lastScheduledVerification = scheduleSearcher.LastScheduledJob(new JobType()
                    {
                        OperationType = JobOperationType.Verification,
                        SubOperationType = JobSubOperationType.FullVerification
                    }, virtualMachine.ID, scheduleSubscriptions);

                    DateTime? lastScheduledRemoteVerification = scheduleSearcher.LastScheduledJob(new JobType()
                    {
                        OperationType = JobOperationType.RemoteVerification,
                        SubOperationType = JobSubOperationType.RemoteNoneIncremental
                    }, virtualMachine.ID, scheduleSubscriptions);

                    DateTime? correctLastScheduledVerification = Map.GetCorrectVerificationScheduleTime(lastScheduledVerification, lastScheduledRemoteVerification, true);

                    // Same CASE rule as for backups, but using the chosen next and last
                    // verification times and the LastAttemptedVerificationTime column.
                    query.Updates.Add(Schema.ConfiguredVirtualMachine.LastVerificationScheduleTime.Name, query.BuildField($@"CASE WHEN({Schema.ConfiguredVirtualMachine.LastAttemptedVerificationTime.Name} IS NULL) THEN {ToDatabaseTime(nextScheduledVerification)} WHEN({Schema.ConfiguredVirtualMachine.LastAttemptedVerificationTime.Name} < {ToDatabaseTime(correctLastScheduledVerification)}) THEN {Schema.ConfiguredVirtualMachine.LastAttemptedVerificationTime.Name} ELSE {ToDatabaseTime(correctLastScheduledVerification)} END"));
                    query.AddWhere(Schema.ConfiguredVirtualMachine.VirtualMachineId.Name, Comparison.Equals, virtualMachine.ID);
                    dbContext.ExecuteNonQuery(query.BuildQuery("UpdateNextVerificationTime"));
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"UPSERT VM SUMMARY TABLE - Next Verification Time - Virtual Machine Id: {virtualMachine.ID}");
                }

                dbContext.Commit();
            }
        }

        /// <summary>
        /// Sets the removed flag on every summary row whose host ID matches regardless of case, in
        /// one statement, and commits.
        /// </summary>
        internal static void UpdateHostRemovedFlag(IDatabase database, ConnectionStringDetails connectionStringDetails, string hostId, bool hostRemoved, ILogProvider logProvider)
        {
            using (IDatabaseContext dbContext = database.GetContext(connectionStringDetails))
            {
                IQueryBuilder query = database.GetQueryBuilder();
                query.QueryType = QueryType.Update;
                query.SelectFromTable(Schema.ConfiguredVirtualMachine.TableName);
                query.Updates = Map.VirtualMachineSummaryValuesHostRemoved(hostRemoved);
                query.AddWhere(Schema.ConfiguredVirtualMachine.HostId.Name, Comparison.Equals, hostId, ComparisonMode.OrdinalIgnoreCase);
                dbContext.ExecuteNonQuery(query.BuildQuery("UpdateHostRemovedFlag"));
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"UPSERT VM SUMMARY TABLE - Host Removed - Host Id: {hostId}");
                dbContext.Commit();
            }
        }

        /// <summary>
        /// Works inside the caller's context and does not commit, so the caller owns the
        /// transaction and must commit or discard both statements.
        /// </summary>
        internal static void SetOffsiteBackupLocationPoolId(IDatabase database, IDatabaseContext dbContext, string virtualMachineId, OffsiteBackupLocationNumber offsiteBackupLocationNumber,
            string offsiteBackupLocationPoolId = null, bool clearAllOtherOffsiteRelatedFields = false, bool potentialClearExpired = false, ILogProvider logProvider = null)
        {
            // Optionally clears ImmutableExpiryDate on this machine's row first, but only where
            // the pool id column for the chosen location is null or differs from the new pool id,
            // i.e. when the pool actually changes.
            if (potentialClearExpired)
            {
                IQueryBuilder clearExpiredVmsQuery = database.GetQueryBuilder();
                clearExpiredVmsQuery.QueryType = QueryType.Update;
                clearExpiredVmsQuery.SelectFromTable(Schema.ConfiguredVirtualMachine.TableName);
                clearExpiredVmsQuery.Updates = new Dictionary<string, object>()
                {
                    {Schema.ConfiguredVirtualMachine.ImmutableExpiryDate.Name, null}
                };
                clearExpiredVmsQuery.AddWhere(Schema.ConfiguredVirtualMachine.VirtualMachineId, Comparison.Equals, virtualMachineId);
                // First selects the first pool column; every other location number selects the
                // second.
                string offsitePoolIdColumn = offsiteBackupLocationNumber == OffsiteBackupLocationNumber.First
                    ? Schema.ConfiguredVirtualMachine.FirstOffsiteBackupLocationPoolId.Name
                    : Schema.ConfiguredVirtualMachine.SecondOffsiteBackupLocationPoolId.Name;
                WhereClause clearExpiredVmsWhereClause = new WhereClause(offsitePoolIdColumn, Comparison.Equals, null);
                // The null and not-equal tests are joined with OR into one clause, which is then
                // added beside the machine ID condition.
                clearExpiredVmsWhereClause.AddClause(LogicOperator.Or, offsitePoolIdColumn, Comparison.NotEquals, offsiteBackupLocationPoolId);
                clearExpiredVmsQuery.AddWhere(clearExpiredVmsWhereClause);
                int retCount = dbContext.ExecuteNonQuery(clearExpiredVmsQuery.BuildQuery("SetOffsiteBackupLocationPoolId"));
                // retCount is 0 when the row already holds the same pool id.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"{retCount} ImmutableExpiryDate VMS changed. VM ID {virtualMachineId}");
            }

            IQueryBuilder query = database.GetQueryBuilder();
            query.QueryType = QueryType.Update;
            query.SelectFromTable(Schema.ConfiguredVirtualMachine.TableName);
            // Map builds the column values for the chosen location;
            // clearAllOtherOffsiteRelatedFields is passed through to decide which other offsite
            // columns it resets.
            query.Updates = Map.OffsiteBackupLocationPoolId(offsiteBackupLocationNumber, offsiteBackupLocationPoolId, clearAllOtherOffsiteRelatedFields);
            query.AddWhere(Schema.ConfiguredVirtualMachine.VirtualMachineId, Comparison.Equals, virtualMachineId);

            // Exactly one row must change; zero or several matches throw, after the optional
            // expiry clear has already run in this same context.
            if (dbContext.ExecuteNonQuery(query.BuildQuery("SetOffsiteBackupLocationPoolId")) != 1)
            {
                throw new Exception("No record matched the update criteria");
            }
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"The first offsite backup location pool id of virtual machine with id '{virtualMachineId}' will be been set to '{offsiteBackupLocationPoolId}'");
        }
    }
}
