/*
 * Keeps the configured virtual machine summary table in step with finished jobs, removed hosts and
 * infrastructure changes. For an archived job, it reads the VM's schedules and pools from config,
 * asks the schedule searcher for next and last run times, has Map turn the job into column values
 * and updates the VM's existing summary row. Scheduled backup or vault jobs also upsert a schedule
 * promise row in the same transaction. The public wrappers take discoveryLock around the NoLock
 * workers and then may raise UpdateMspEventHandler. Host deletion clears the configured rows
 * before the unconfigured rows, and infrastructure rows are upserted by counting first and then
 * inserting or updating.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Lannoto.Base;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Providers.History.Summary.Helpers;
using Schema = Lannoto.Providers.History.Summary.Helpers.Schema;
using VMSchema = Lannoto.Providers.History.Summary.Helpers.Schema.ConfiguredVirtualMachine;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Contracts.Interfaces.Scheduler;
using System.Reflection;
using Lannoto.Contracts.Data.Scheduler;
using Newtonsoft.Json;
using BackupLocationPool = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool;
using BackupSchedule = Lannoto.Vmb.SharedContracts.Data.Config.BackupSchedule;
using ClusterVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.ClusterVmIdentifier;

namespace Lannoto.Providers.History.Summary
{
    public partial class VirtualMachineSummaryProvider : VirtualMachineSummaryProviderBase, IVirtualMachineSummaryProvider
    {
        #region Private Methods

        /// <summary>
        /// Applies one archived job to the VM's summary row, resolving the VM id from the job when
        /// none is given. updateMspInner tells the locked caller whether to raise the MSP event: it
        /// is false only for a Skipped result. Nothing is written unless the job type is supported,
        /// the VM id can be found, a summary row already exists and Map returns at least one
        /// column.
        /// </summary>
        private void UpdateLastOperationDetailsNoLock(string virtualMachineDbId, Lannoto.Contracts.Data.Jobs.ArchivedJob archivedJob, out bool updateMspInner)
        {
            // Assigned before any branch so every return path, including the unsupported-type
            // branch and each early return, leaves the out parameter set.
            updateMspInner = true;
            // Only certain operations are captured
            if (archivedJob.JobType.OperationType == JobOperationType.AcqVssWriter
                || archivedJob.JobType.OperationType == JobOperationType.AzureArchive
                || archivedJob.JobType.OperationType == JobOperationType.OffsiteReplication
                || ((archivedJob.JobType.OperationType == JobOperationType.OnsiteBackupFull 
                    || archivedJob.JobType.OperationType == JobOperationType.OnsiteBackupImmutable) 
                    && archivedJob.JobType.SubOperationType == JobSubOperationType.Verification)
                || archivedJob.JobType.OperationType == JobOperationType.NodeJournalsMigration)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                    $"Attempt Archived Job Upsert: Virtual Machine Database Id {virtualMachineDbId}, Archived Job Id {archivedJob.ID}");

                // skip secondary jobs in MSP encrypted setups
                if (archivedJob.OperationResult != null && 
                    archivedJob.OperationResult.JobResult == Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult.Skipped)
                {
                    // The same Skipped test is made again before mapping, so these jobs get the
                    // in-progress column set rather than the full one.
                    updateMspInner = false;
                }

                List<BackupSchedule> virtualMachineSchedules;
                // destinationBackupLocationPool starts as null because it is only loaded for
                // AzureArchive jobs; it later drives the encryption flag, which is false for every
                // other type.
                BackupLocationPool backupLocationPool, destinationBackupLocationPool = null;
                // All config reads happen in this one unit of work, which is disposed before the
                // summary database context is opened.
                using (IConfigUow configUow = config.GetConfigUow(true))
                {

                    // A null or empty id is resolved from the job's cluster id and source system
                    // id. A caller id made only of whitespace is not resolved here and is used as
                    // given.
                    if (string.IsNullOrEmpty(virtualMachineDbId))
                    {
                        virtualMachineDbId = configUow.VirtualMachines.GetVMIdByClusterVmIdentifier(new ClusterVmIdentifier
                        {
                            ClusterId = archivedJob.ClusterId,
                            VirtualMachineSystemId = archivedJob.SourceVirtualMachineSystemId
                        }, false);

                        if (string.IsNullOrWhiteSpace(virtualMachineDbId)) 
                        { 
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                $"Skipping Archived Job Upsert: Virtual Machine Database Id: {virtualMachineDbId}, Archived Job Id {archivedJob.ID}");
                            // The VM is not known to config, so nothing is written and
                            // updateMspInner keeps the value set above.
                            return;
                        }
                    }

                    // ToList runs the query while the unit of work is still open, so the list
                    // stays usable after it is disposed.
                    virtualMachineSchedules = configUow.BackupSchedules.GetVirtualMachineSchedules(virtualMachineDbId).ToList();
                    // The default pool is compared with the job's destination pool later, to tell
                    // whether an archive went to the first offsite location.
                    backupLocationPool = configUow.BackupLocationPools.GetDefault(false);

                    if(archivedJob.JobType.OperationType == JobOperationType.AzureArchive)
                    {
                        destinationBackupLocationPool = configUow.BackupLocationPools.Get(archivedJob.DestinationBackupLocationPoolId);
                    }
                }

                // Addiional Check
                Dictionary<BackupSchedule, List<string>> virtualMachineSchedulesMap = new Dictionary<BackupSchedule, List<string>>();
                // Each distinct schedule maps to a list holding only this VM, which is the form
                // the schedule searcher takes. Schedules equal by BackupSchedule.Equals are added
                // once, so Add cannot throw on a duplicate key. For example, [S1, S1', S2] with
                // S1' equal to S1 gives {S1: [vm], S2: [vm]}.
                foreach (BackupSchedule backupSchedule in virtualMachineSchedules)
                {
                    // BackupSchedule.Equals() also checks the parent Schedule.Equals()
                    if (!virtualMachineSchedulesMap.ContainsKey(backupSchedule))
                    {
                        virtualMachineSchedulesMap.Add(backupSchedule, new List<string> { virtualMachineDbId });
                    }
                }

                // Only the Commit near the end of this block saves changes. The early returns
                // below leave the context without committing.
                using (IDatabaseContext database = this.database.GetContext(connectionStringDetails))
                {
                    IQueryBuilder queryBuilder = this.database.GetQueryBuilder();

                    // Counts the summary rows for this VM id to decide whether there is a row to
                    // update.
                    queryBuilder.QueryType = QueryType.Select;
                    queryBuilder.SelectCount();
                    queryBuilder.SelectFromTable(Schema.ConfiguredVirtualMachine.TableName);
                    queryBuilder.AddWhere(Schema.ConfiguredVirtualMachine.VirtualMachineId.Name, Comparison.Equals, virtualMachineDbId);

                    
                    int read = Convert.ToInt32(database.ExecuteScalar(queryBuilder.BuildQuery("UpdateLastOperationDetailsNoLock")));

                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                        $"Determine whether INSERT (Records == 0) OR UPDATE (Records > 0): Records = {read}");
                    // A row is only updated, never inserted here, despite the wording of the trace
                    // above.
                    if (read <= 0) // no record 
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                            $"No Record Exists for Virtual Machine Database Id {virtualMachineDbId}. Cannot update with Archived Job {archivedJob.ID}");
                        return;
                    }

                    // All six times start as non-null DateTime.MinValue, and only the ones
                    // matching the job type are replaced. For example, an AcqVssWriter job leaves
                    // the vault and verification times at MinValue when they reach Map.
                    DateTime? nextScheduledBackupTime = new DateTime?(DateTime.MinValue), nextScheduledVaultTime = new DateTime?(DateTime.MinValue),
                        nextScheduledVerificationTime = new DateTime?(DateTime.MinValue), lastScheduledBackupTime = new DateTime?(DateTime.MinValue),
                        lastScheduledVaultTime = new DateTime?(DateTime.MinValue), lastScheduledVerificationTime = new DateTime?(DateTime.MinValue);
                    OffsiteBackupLocationNumber offsiteBackupLocationNumber = OffsiteBackupLocationNumber.Unknown;
                    if (!string.IsNullOrEmpty(virtualMachineDbId))
                    {
                        // A backup job refreshes only the backup pair of times.
                        if (archivedJob.JobType.OperationType == JobOperationType.AcqVssWriter)
                        {
                            nextScheduledBackupTime = scheduleSearcher.NextScheduledJob(new JobType { OperationType = JobOperationType.AcqVssWriter }, virtualMachineDbId, virtualMachineSchedulesMap);
                            lastScheduledBackupTime = scheduleSearcher.LastScheduledJob(new JobType { OperationType = JobOperationType.AcqVssWriter }, virtualMachineDbId, virtualMachineSchedulesMap);
                        }
                        // A vault job refreshes the vault pair and works out which offsite
                        // location it wrote to. OffsiteReplication jobs keep Unknown.
                        if (archivedJob.JobType.OperationType == JobOperationType.AzureArchive)
                        {
                            nextScheduledVaultTime = scheduleSearcher.NextScheduledJob(new JobType { OperationType = JobOperationType.AzureArchive }, virtualMachineDbId, virtualMachineSchedulesMap);
                            lastScheduledVaultTime = scheduleSearcher.LastScheduledJob(new JobType { OperationType = JobOperationType.AzureArchive }, virtualMachineDbId, virtualMachineSchedulesMap);
                            // An archive to the default pool counts as the first location. Any
                            // other pool, or no default pool at all, is resolved per VM by
                            // DetermineOffsiteBackupLocationNumber.
                            if (backupLocationPool != null && backupLocationPool.ID == archivedJob.DestinationBackupLocationPoolId)
                            {
                                offsiteBackupLocationNumber = OffsiteBackupLocationNumber.First;
                            }
                            else
                            {
                                offsiteBackupLocationNumber = DetermineOffsiteBackupLocationNumber(virtualMachineDbId, archivedJob.DestinationBackupLocationPoolId);
                            }
                        }

                        // Verification jobs and node journal migrations both feed the verification
                        // times. The searcher is asked for OnsiteBackupFull verification schedules
                        // whether the job was Full or Immutable.
                        if (archivedJob.JobType.OperationType == JobOperationType.NodeJournalsMigration
                                || ((archivedJob.JobType.OperationType == JobOperationType.OnsiteBackupFull
                                    || archivedJob.JobType.OperationType == JobOperationType.OnsiteBackupImmutable)
                                    && archivedJob.JobType.SubOperationType == JobSubOperationType.Verification))
                        {
                            DateTime? nextVerificationJobTime = scheduleSearcher.NextScheduledJob(new JobType { OperationType = JobOperationType.OnsiteBackupFull, SubOperationType = JobSubOperationType.Verification }, virtualMachineDbId, virtualMachineSchedulesMap);
                            DateTime? nextNodeMigrationJobTime = scheduleSearcher.NextScheduledJob(new JobType { OperationType = JobOperationType.NodeJournalsMigration, SubOperationType = JobSubOperationType.None }, virtualMachineDbId, virtualMachineSchedulesMap);

                            // The verification and node-migration candidates are merged into one
                            // time by Map. The last argument is false for the next time here and
                            // true for the last time below.
                            nextScheduledVerificationTime = Map.GetCorrectVerificationScheduleTime(nextVerificationJobTime, nextNodeMigrationJobTime, false);

                            DateTime? lastVerificationJobTime = scheduleSearcher.LastScheduledJob(new JobType { OperationType = JobOperationType.OnsiteBackupFull, SubOperationType = JobSubOperationType.Verification }, virtualMachineDbId, virtualMachineSchedulesMap);
                            DateTime? lastNodeMigrationJobTime = scheduleSearcher.LastScheduledJob(new JobType { OperationType = JobOperationType.NodeJournalsMigration, SubOperationType = JobSubOperationType.None }, virtualMachineDbId, virtualMachineSchedulesMap);

                            lastScheduledVerificationTime = Map.GetCorrectVerificationScheduleTime(lastVerificationJobTime, lastNodeMigrationJobTime, true);
                        }
                    }

                    // A fresh builder is used because the previous one still holds the count
                    // select and its where clause.
                    queryBuilder = this.database.GetQueryBuilder();
                    queryBuilder.QueryType = QueryType.Update;
                    queryBuilder.SelectFromTable(Schema.ConfiguredVirtualMachine.TableName);

                    // OperationResult is checked for null here, as near the top of the method, so a
                    // null result takes the full mapping below.
                    if (archivedJob.OperationResult != null &&
                        archivedJob.OperationResult.JobResult == Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult.Skipped)
                    {
                        // Skipped jobs are mapped without the encryption flag, and the trace says
                        // only the last and next times were mapped.
                        queryBuilder.Updates = Map.ArchivedJobValuesInProgress(
                            archivedJob,
                            nextScheduledBackupTime,
                            nextScheduledVaultTime,
                            nextScheduledVerificationTime,
                            lastScheduledBackupTime,
                            lastScheduledVaultTime,
                            lastScheduledVerificationTime,
                            new List<OffsiteBackupLocationNumber> { offsiteBackupLocationNumber }
                            );

                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"ARCHIVED JOB: Virtual Machine DB Id {virtualMachineDbId} Mapped Last and Next times");
                    }
                    else // all other results
                    {
                        // Only an AzureArchive job has a destination pool loaded, so this flag is
                        // true only for archives to a pool whose IsImmutable returns true.
                        bool isEncryptionEnabled = destinationBackupLocationPool != null
                                && destinationBackupLocationPool.IsImmutable();

                        queryBuilder.Updates = Map.ArchivedJobValues(
                            archivedJob,
                            nextScheduledBackupTime,
                            nextScheduledVaultTime,
                            nextScheduledVerificationTime,
                            lastScheduledBackupTime,
                            lastScheduledVaultTime,
                            lastScheduledVerificationTime,
                            new List<OffsiteBackupLocationNumber> { offsiteBackupLocationNumber },
                            isEncryptionEnabled
                            );

                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"ARCHIVED JOB: Virtual Machine DB Id {virtualMachineDbId} Mapped all values");                        
                    }

                    // An empty update set returns before executing or committing, so no schedule
                    // promise is written either.
                    if (queryBuilder.Updates.Count == 0)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Skipping Archived Job Upsert: Virtual Machine Database Id {virtualMachineDbId}, Archived Job Id {archivedJob.ID}. No Updates detected");
                        return;
                    }

                    // The where clause limits the update to this VM's row. Without it the update
                    // would apply to the whole table.
                    queryBuilder.AddWhere(Schema.ConfiguredVirtualMachine.VirtualMachineId.Name, Comparison.Equals, virtualMachineDbId);

                    database.ExecuteNonQuery(queryBuilder.BuildQuery("UpdateLastOperationDetailsNoLock"));
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"UPDATED VM SUMMARY TABLE WITH ARCHIVED JOB: Virtual Machine DB Id {virtualMachineDbId}");

                    // Only backup and vault jobs update the schedule promise, and only when the
                    // job was started by a schedule.
                    if (archivedJob.JobType.OperationType == JobOperationType.AcqVssWriter
                        || archivedJob.JobType.OperationType == JobOperationType.AzureArchive)
                    {
                        // Only add schedule promise for scheduled jobs
                        // VMsNeedingSchedulePromise list from API is controlled by scheduled jobs
                        if (archivedJob.TriggerType == TriggerType.Schedule)
                        {
                            // Get new reference in case it was in the past
                            string vmDbId = archivedJob.SourceVirtualMachineDbId;

                            // The promise is updated first. GetValueOrDefault turns a null search
                            // result into DateTime.MinValue, and for a backup job the vault time
                            // is still MinValue from its starting value, and the other way round
                            // for a vault job.
                            queryBuilder = GetUpdateQuerySchedulePromise(vmDbId, nextScheduledBackupTime.GetValueOrDefault(), nextScheduledVaultTime.GetValueOrDefault());

                            // An update that affects zero rows means no promise row exists yet, so
                            // one is inserted. The insert counts as successful only when exactly
                            // one row is affected.
                            if (database.ExecuteNonQuery(queryBuilder.BuildQuery("UpdateLastOperationDetailsNoLock")) == 0)
                            {
                                List<string> virtualMachinePreventScheduleDbId = new List<string> { vmDbId };
                                queryBuilder = GetInsertQuerySchedulePromise(virtualMachinePreventScheduleDbId, nextScheduledBackupTime.GetValueOrDefault(), nextScheduledVaultTime.GetValueOrDefault());
                                string result = database.ExecuteNonQuery(queryBuilder.BuildQuery("UpdateLastOperationDetailsNoLock")) == 1
                                    ? "Successful" : "Unsuccessful";
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Schedule Promise inserted for Virtual Machine DB Id: {vmDbId} Result: {result}");
                            }
                            else
                            {
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Schedule Promise updated for Virtual Machine DB Id: {vmDbId}");
                            }
                        }
                    }
                    // One commit covers the summary update and any schedule promise change
                    // together.
                    database.Commit();
                }
            }
            else
            {
                // Unsupported job types are only traced. updateMspInner stays true, so the locked
                // caller can still raise the MSP event for them.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Skipping Archived Job Upsert: Virtual Machine Database Id {virtualMachineDbId}, Archived Job Id {archivedJob.ID}. Job Type not supported: {Enum.GetName(typeof(JobOperationType), archivedJob.JobType.OperationType)}");
            }
        }


        /// <summary>
        /// Updates a VM's summary row from job values passed one by one rather than from an
        /// archived job. It accepts only backup, offsite replication and vault jobs and ignores all
        /// others without a trace. It takes no lock itself, raises no event, computes no schedule
        /// times and writes no schedule promise.
        /// </summary>
        public void UpdateLastOperationDetailsNoLock(string virtualMachineDbId, string jobId, JobOperationType operationType,
            Vmb.SharedContracts.Data.Controllers.BaseResult jobResult, bool hasWarnings, DateTime timeStarted, long totalLatestSize, 
            long totalSize, long originalSizeProcessed, long treatedSizeProcessed, long totalVmSourceSize, 
            long totalDuration, bool isInterim, string offsiteBackupLocationPoolId)
        {
            // Only certain operations are captured
            if (operationType == JobOperationType.AcqVssWriter
                || operationType == JobOperationType.OffsiteReplication
                || operationType == JobOperationType.AzureArchive)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                    $"Attempt Archived Job Upsert: Virtual Machine Database Id {virtualMachineDbId}");

                // Same existence check as the archived-job path: a missing summary row means
                // nothing is written.
                using (IDatabaseContext database = this.database.GetContext(connectionStringDetails))
                {
                    IQueryBuilder queryBuilder = this.database.GetQueryBuilder();

                    queryBuilder.QueryType = QueryType.Select;
                    queryBuilder.SelectCount();
                    queryBuilder.SelectFromTable(Schema.ConfiguredVirtualMachine.TableName);
                    queryBuilder.AddWhere(Schema.ConfiguredVirtualMachine.VirtualMachineId.Name, Comparison.Equals, virtualMachineDbId);


                    int read = Convert.ToInt32(database.ExecuteScalar(queryBuilder.BuildQuery("UpdateLastOperationDetailsNoLock")));

                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                        $"Determine whether INSERT (Records == 0) OR UPDATE (Records > 0): Records = {read}");
                    if (read <= 0) // no record 
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                            $"No Record Exists for Virtual Machine Database Id {virtualMachineDbId}. Cannot update with Job Id{jobId}");
                        return;
                    }

                   
                    // A fresh builder is used because the count select built above cannot be
                    // reused for the update.
                    queryBuilder = this.database.GetQueryBuilder();
                    queryBuilder.QueryType = Lannoto.Contracts.Data.Database.Enums.QueryType.Update;
                    queryBuilder.SelectFromTable(Schema.ConfiguredVirtualMachine.TableName);

                    // Stays Unknown for everything except vault jobs.
                    OffsiteBackupLocationNumber offsiteBackupLocationNumber = OffsiteBackupLocationNumber.Unknown;

                    if(operationType == JobOperationType.AzureArchive)
                    {
                        BackupLocationPool backupLocationPool;
                        // Unlike the archived-job path, the config unit of work is opened here
                        // while the database context is still open.
                        using (IConfigUow configUow = config.GetConfigUow(true))
                        {
                            backupLocationPool = configUow.BackupLocationPools.GetDefault(false);
                        }

                        // Same rule as the archived-job path: the default pool is the first
                        // location, and any other pool is resolved per VM.
                        if (backupLocationPool != null 
                            && backupLocationPool.ID == offsiteBackupLocationPoolId)
                        {
                            offsiteBackupLocationNumber = OffsiteBackupLocationNumber.First;
                        }
                        else
                        {
                            offsiteBackupLocationNumber = DetermineOffsiteBackupLocationNumber(virtualMachineDbId, offsiteBackupLocationPoolId);
                        }
                    }

                    // Warnings are dropped when the job succeeded. Success with warnings is stored
                    // as hasWarnings false, while Failure with warnings keeps true.
                    if(hasWarnings 
                        && jobResult == Vmb.SharedContracts.Data.Controllers.BaseResult.Success)
                    {
                        hasWarnings = false;
                    }

                    // The CDP mapping takes a single location number, where the archived-job
                    // mappings take a list.
                    queryBuilder.Updates = Map.ArchivedJobValuesCdp(
                        jobId,
                        operationType,
                        jobResult,
                        hasWarnings,
                        timeStarted,
                        totalLatestSize,
                        totalSize,
                        originalSizeProcessed,
                        treatedSizeProcessed,
                        totalVmSourceSize,
                        totalDuration,
                        isInterim,
                        offsiteBackupLocationNumber
                        );

                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"ARCHIVED JOB: Virtual Machine DB Id {virtualMachineDbId} Mapped all values");
                    
                    // Nothing to write, so the method returns before executing or committing.
                    if (queryBuilder.Updates.Count == 0)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Skipping Archived Job Upsert: Virtual Machine Database Id {virtualMachineDbId}, Archived Job Id {jobId}. No Updates detected");
                        return;
                    }

                    queryBuilder.AddWhere(Schema.ConfiguredVirtualMachine.VirtualMachineId.Name, Comparison.Equals, virtualMachineDbId);

                    database.ExecuteNonQuery(queryBuilder.BuildQuery("UpdateLastOperationDetailsNoLock"));
                    // Commits before the trace, so the trace is only written after a successful
                    // commit.
                    database.Commit();
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"UPDATED VM SUMMARY TABLE WITH ARCHIVED JOB: Virtual Machine DB Id {virtualMachineDbId}");
                }
            }
        }

        /// <summary>
        /// Used to 'Reset' the ImmutableExpiryDate
        /// </summary>
        /// <param name="virtualMachineDbIds"></param>
        public void ResetImmutableExpiryDate(List<string> virtualMachineDbIds)
        {
            // Clears ImmutableExpiryDate for every listed VM with a single update and one commit.
            // No lock is taken here.
            using (IDatabaseContext database = this.database.GetContext(connectionStringDetails))
            {

                IQueryBuilder queryBuilder = this.database.GetQueryBuilder();
                queryBuilder.QueryType = QueryType.Update;
                // The ids are joined into one quoted list for the In comparison, with embedded
                // single quotes doubled. For example, ["a", "b'c"] gives 'a','b''c', and a null id
                // gives ''.
                queryBuilder.SelectFromTable(Schema.ConfiguredVirtualMachine.TableName);

                // add our where vmDbId in (x,y,z)
                queryBuilder.AddWhere(Schema.ConfiguredVirtualMachine.VirtualMachineId.Name, Comparison.In,
                    string.Join(",", virtualMachineDbIds.Select(id => "'" + id?.Replace("'", "''") + "'")));

                // Set immutable expiry date to null
                queryBuilder.Updates = new Dictionary<string, object>
                {
                    { Schema.ConfiguredVirtualMachine.ImmutableExpiryDate.Name, null } // do a reset
                };

                // The statement sets the column to null only on rows whose VirtualMachineId is in
                // the list.
                database.ExecuteNonQuery(queryBuilder.BuildQuery("ResetImmutableExpiryDate"));
                database.Commit();

                logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"RESET ImmutableExpiryDate for Virtual Machine DB Id {string.Join(",", virtualMachineDbIds)}"); 
            }
        }


        /// <summary>
        /// Runs the archived-job update under discoveryLock. The MSP event is raised only when a
        /// handler is attached, the caller asked for it and the worker did not clear updateMspInner
        /// for a Skipped job. The handler runs while the lock is still held.
        /// </summary>
        public void UpdateLastOperationDetails(string virtualMachineDbId, Lannoto.Contracts.Data.Jobs.ArchivedJob archivedJob, bool updateMsp = true)
        {
            lock (discoveryLock)
            {
                UpdateLastOperationDetailsNoLock(virtualMachineDbId, archivedJob, out bool updateMspInner);
                if (UpdateMspEventHandler != null && updateMsp && updateMspInner)
                {
                    UpdateMspEventHandler(this, new EventArgs());
                }
            }
        }

        #region Delete

        /// <summary>
        /// REQUIRES LOCK
        /// </summary>
        /// <param name="hostIds"></param>
        private void DeleteAllHostVmsFromConfiguredNoLock(List<string> hostIds)
        {
            // Expects the caller to hold discoveryLock. For each host it reads the VM ids from the
            // configured table and deletes those rows one by one. There is a single commit for all
            // hosts, and then the unconfigured rows are deleted in a separate context with their
            // own commit, so the configured deletions stay committed even if that second step
            // fails.
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "");
            using (IDatabaseContext database = this.database.GetContext(connectionStringDetails))
            {
                foreach (string hostId in hostIds)
                {
                    // Create a list of all the virtual machine Ids for this host, because this will be part of our 'restrictions'
                    IQueryBuilder queryBuilder = this.database.GetQueryBuilder();
                    
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Getting Virtual Machine IDs for Host Id: {hostId}");

                    queryBuilder.QueryType = Lannoto.Contracts.Data.Database.Enums.QueryType.Select;
                    queryBuilder.SelectColumn(Schema.ConfiguredVirtualMachine.VirtualMachineId.Name);
                    queryBuilder.SelectFromTable(Schema.ConfiguredVirtualMachine.TableName);
                    queryBuilder.AddWhere(Schema.ConfiguredVirtualMachine.HostId.Name, Comparison.Equals, hostId);

                    // Each returned row is turned into a VM id string. Those ids are then used as
                    // the delete keys.
                    List<string> vmDbIds = (from DataRow virtualMachineDb in
                                                          database.ExecuteQuery(queryBuilder.BuildQuery("DeleteAllHostVmsFromConfiguredNoLock")).Rows
                                                      select this.database.ParseDataRowMember<string>(virtualMachineDb, Schema.ConfiguredVirtualMachine.VirtualMachineId.Name, false)).ToList();
                    foreach (string vmDbId in vmDbIds)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, 
                            $"DELETING RECORD IN VirtualmachineSummary VIRTUAL MACHINE WITH DB ID: {vmDbId}");
                        queryBuilder = this.database.GetQueryBuilder();
                        queryBuilder.QueryType = QueryType.Delete;
                        queryBuilder.SelectFromTable(Schema.ConfiguredVirtualMachine.TableName);
                        queryBuilder.AddWhere(Schema.ConfiguredVirtualMachine.VirtualMachineId.Name, Comparison.Equals, vmDbId);
                        database.ExecuteNonQuery(queryBuilder.BuildQuery("DeleteAllHostVmsFromConfiguredNoLock"));
                    }
                }

                // The deletions for all hosts are committed together, only after every host has
                // been processed.
                database.Commit();
            }

            // Runs after the configured-table context has been disposed.
            DeleteAllHostVmsFromUnconfigured(hostIds);
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Completed");
        }

        /// <summary>
        /// Locked entry point for host deletion. The MSP event is raised whenever a handler is
        /// attached and updateMsp is true, even if no rows matched or hostIds was empty.
        /// </summary>
        public void DeleteAllHostVmsFromConfigured(List<string> hostIds, bool updateMsp = true)
        {
            lock (discoveryLock)
            {
                DeleteAllHostVmsFromConfiguredNoLock(hostIds);
                if (UpdateMspEventHandler != null && updateMsp)
                {
                    UpdateMspEventHandler(this, new EventArgs());
                }
            }
        }


        /// <summary>
        /// Deletes every unconfigured VM row for each host directly by host id, without first
        /// reading the rows. There is one commit after all hosts. In the code shown, it is called
        /// only from the NoLock delete, after that method's commit.
        /// </summary>
        private void DeleteAllHostVmsFromUnconfigured(IEnumerable<string> hostIds)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "");
            using (IDatabaseContext database = this.database.GetContext(connectionStringDetails))
            {
                foreach (string hostId in hostIds)
                {

                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"DELETING RECORD IN UnconfiguredVirtualMachine HOST ID: {hostId}");
                    IQueryBuilder queryBuilder = this.database.GetQueryBuilder();
                    queryBuilder.QueryType = Lannoto.Contracts.Data.Database.Enums.QueryType.Delete;
                    queryBuilder.SelectFromTable(Schema.UnconfiguredVirtualMachine.TableName);
                    // Unlike the configured-table deletes, this comparison passes
                    // ComparisonMode.SqliteDefault.
                    queryBuilder.AddWhere(Schema.UnconfiguredVirtualMachine.HostId.Name, Comparison.Equals, hostId, ComparisonMode.SqliteDefault);
                    database.ExecuteNonQuery(queryBuilder.BuildQuery("DeleteAllHostVmsFromUnconfigured"));
                }
                database.Commit();
            }
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Completed");
        }

 

        #endregion


        #region Infrastructure




        /// <summary>
        /// Inserts or updates one infrastructure summary row keyed by Id. Rows without both a
        /// ClusterId and an Id are skipped. The count and the write happen in the same context,
        /// with no lock taken here.
        /// </summary>
        private void UpsertInfrastructure(InfrastructureSummary infrastructureSummary)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                $"Attempt Upsert (Infrastructure): Infrastructure Id {infrastructureSummary.Id}, Cluster Id {infrastructureSummary.ClusterId}, Label {infrastructureSummary.Label}");

            if (string.IsNullOrEmpty(infrastructureSummary.ClusterId)
                || string.IsNullOrEmpty(infrastructureSummary.Id))
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, 
                    $"Skipping Upsert: NullOrEmpty");
                return;
            }

            using (IDatabaseContext database = this.database.GetContext(connectionStringDetails))
            {
                IQueryBuilder queryBuilder = this.database.GetQueryBuilder();
                queryBuilder.QueryType = QueryType.Select;
                queryBuilder.SelectCount();
                queryBuilder.SelectFromTable(Schema.InfrastructureSummary.TableName);
                // The existence check uses Id alone, so ClusterId does not take part in matching a
                // row.
                queryBuilder.AddWhere(Schema.InfrastructureSummary.Id.Name, Comparison.Equals, infrastructureSummary.Id, ComparisonMode.SqliteDefault);

                int read = Convert.ToInt32(database.ExecuteScalar(queryBuilder.BuildQuery("UpsertInfrastructure")));

                logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                    $"Determine whether INSERT (Records == 0) OR UPDATE (Records > 0): Records = {read}");

                // A new builder is needed because the count select above cannot be reused for the
                // write.
                queryBuilder = this.database.GetQueryBuilder();

                // For example, a count of 0 gives an insert, and a count of 1 or more gives an
                // update of the matching rows.
                queryBuilder.QueryType = read > 0 ? QueryType.Update : QueryType.Insert;

                queryBuilder.SelectFromTable(Schema.InfrastructureSummary.TableName);

                if (queryBuilder.QueryType == QueryType.Insert)
                {
                    // Inserts and updates use the same Map.InfrastructureValues columns. Only the
                    // update gets a where clause.
                    queryBuilder.Inserts = Map.InfrastructureValues(infrastructureSummary);
                }
                else if (queryBuilder.QueryType == QueryType.Update)
                {
                    // The where clause on Id limits the update to this infrastructure's row.
                    // Without it the update would apply to the whole table.
                    queryBuilder.Updates = Map.InfrastructureValues(infrastructureSummary);
                    queryBuilder.AddWhere(Schema.InfrastructureSummary.Id.Name, Comparison.Equals, infrastructureSummary.Id, ComparisonMode.SqliteDefault);
                }

                database.ExecuteNonQuery(queryBuilder.BuildQuery("UpsertInfrastructure"));
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"UPSERT VM INFRASTRUCTURE SUMMARY TABLE: Id: {infrastructureSummary.Id} Cluster Id: {infrastructureSummary.ClusterId} Label {infrastructureSummary.Label}");

                // The commit comes after the trace, so the trace can appear even when the commit
                // then fails.
                database.Commit();
            }
        }



        #endregion
    }


    #endregion
}
