/*
 * Records per-VM replication state for backup jobs, the management console and workers, using two
 * kinds of rows reached through ReplicationSummaryUow: infrastructure rows (host and VM identity)
 * and replication summary rows linked to them by InfrastructureFk. Each public method opens its
 * own unit of work, read-only for queries and writable for changes. It does its lookups and
 * writes, then commits once with SaveChanges before the using block disposes the unit of work.
 * Construction runs CreateSchema first. Most methods catch every exception, trace it through the
 * optional logger and report failure as false or an empty result instead of throwing.
 */
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.ReplicationSummary;
using Lannoto.Contracts.Interfaces.Config.Helpers;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.ReplicationSummary;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;
using Lannoto.Vmb.SharedContracts.Data.Replication;
using SlimJob = Lannoto.Vmb.SharedContracts.Data.Jobs.SlimJob;
using System;
using System.Collections.Generic;

namespace Lannoto.Providers.ReplicationSummary
{
    public class ReplicationSummaryProvider : IReplicationSummary
    {
        IDatabase database;
        IDataDefinitionBuilder dataDefinitionBuilder;
        /// <summary>
        /// The database handle and connection details are kept so every GetDbContext and
        /// GetReplicationUow call can open a fresh context.
        /// </summary>
        ConnectionStringDetails connectionStringDetails;
        /// <summary>
        /// May be null; every trace call uses ?. so logging is skipped when no logger was given.
        /// </summary>
        ILogProvider logger;
        public ReplicationSummaryProvider(IDatabase database, IDataDefinitionBuilder dataDefinitionBuilder, ConnectionStringDetails connectionStringDetails, ILogProvider logger = null)
        {
            this.database = database;
            this.dataDefinitionBuilder = dataDefinitionBuilder;
            this.connectionStringDetails = connectionStringDetails;
            this.logger = logger;

            // Runs in the constructor without a try block, so an exception from the schema builder
            // propagates out of construction instead of being traced.
            CreateSchema();
        }

        public void CreateSchema()
        {
            // CreateConfigData is called before UpdateConfigData, and both run each time a
            // provider is built.
            dataDefinitionBuilder.CreateConfigData();
            dataDefinitionBuilder.UpdateConfigData();
        }

        public IReplicationSummaryContext GetDbContext(bool readonlyMode)
        {
            // Returns a new context on each call; the caller owns it and disposes it.
            return new ReplicationSummaryContext(database, connectionStringDetails, readonlyMode);
        }

        public IReplicationSummaryUow GetReplicationUow(bool readonlyMode)
        {
            // Each call opens a new unit of work with its own context; nothing is shared between
            // calls.
            return new ReplicationSummaryUow(database, connectionStringDetails, readonlyMode);
        }

        #region BACKUP_JOB
        /// <summary>
        /// Upserts one record per VM, passing the same target host details and AOS username to
        /// each, then commits them all with a single SaveChanges. An empty list upserts nothing but
        /// still commits and returns true. Any exception, including one from a null list, skips
        /// SaveChanges and returns false.
        /// </summary>
        public bool UpsertReplicationSetup(List<VirtualMachineHostDei> virtualMachines, ReplicationTargetHostSummary hostDetails, string aosUsername)
        {
            try
            {
                using (var replicationUow = GetReplicationUow(false))
                {
                    foreach (var vm in virtualMachines)
                    {
                        // The VM's numeric host type and OS type are cast straight to the enums.
                        replicationUow.Replication.UpsertReplicationSummary(new InfrastructureSummary()
                        {
                            ClusterId = vm.ClusterId,
                            HostId = vm.HostId,
                            HostType = (HostType)vm.HostType,
                            HostOperatingSystemType = (HostOperatingSystemType)vm.HostOperatingSystemType,
                            HostLabel = vm.HostLabel,
                            HostName = vm.HostName,
                            VirtualMachineId = vm.VirtualMachineId,
                            VirtualMachineName = vm.VirtualMachineName,
                            VirtualMachineSystemId = vm.VirtualMachineSystemId
                        }, aosUsername, hostDetails);
                    }
                    replicationUow.SaveChanges();
                }
                return true;
            }
            catch (Exception ex)
            {
                logger?.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                return false;
            }
        }

        /// <summary>
        /// Maps the job result and attach flag to a ReplicationSummaryStatus through Helpers.Map
        /// and stores it with the job id and time as interim last-operation details. Returns the
        /// repository's own updated flag, or false on an exception.
        /// </summary>
        public bool UpdateInterimLastOperationDetails(string virtualMachinedbId, string replicationJobId, DateTime replicationTime, BaseResult replicationResult, bool isVmAttached)
        {
            try
            {
                bool updated = false;
                using (var replicationUow = GetReplicationUow(false))
                {
                    updated = replicationUow.Replication.UpdateInterimLastOperationDetails(virtualMachinedbId, replicationJobId, replicationTime, Helpers.Map.ToReplicationSummaryStatus(replicationResult, isVmAttached));
                    // SaveChanges runs even when the repository reports that no row was updated.
                    replicationUow.SaveChanges();
                }
                return updated;
            }
            catch (Exception ex)
            {
                logger?.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                return false;
            }
        }

        /// <summary>
        /// Writes the final outcome of an archived job. When the job's operation result is a
        /// BackupOperationResult, its ReplicationNeeded flag is what gets passed to the status
        /// mapping; for any other result type that flag stays false.
        /// </summary>
        public bool UpdateLastOperationDetails(string virtualMachinedbId, ArchivedJob job)
        {
            try
            {
                bool updated = false;
                bool replicationNeeded = false;
                if (job.OperationResult is BackupOperationResult)
                {
                    replicationNeeded = ((BackupOperationResult)job.OperationResult).ReplicationResponseFlags.HasFlag(ReplicationResponseFlags.ReplicationNeeded);
                }

                using (var uow = GetReplicationUow(false))
                {
                    // The infrastructure row has to exist: a null result makes the next line
                    // throw, and the catch turns that into false.
                    var infra = uow.Infrastructure.GetByVirtualMachineDbId(virtualMachinedbId);
                    // The stored VM name follows the job's source name only when the job supplies
                    // a non-empty name that differs. For example, stored 'vm-a' with job name
                    // 'vm-b' becomes 'vm-b', while an empty job name keeps 'vm-a'.
                    if (infra.VirtualMachineName != job.SourceVmName && string.IsNullOrEmpty(job.SourceVmName) == false)
                    {
                        infra.VirtualMachineName = job.SourceVmName;
                        uow.Infrastructure.Update(infra);
                    }

                    // The start time is converted to UTC; a job without TimeStarted throws on
                    // .Value, and the method returns false.
                    updated = uow.Replication.UpdateLastOperationDetails(infra, new ReplicationSummaryInfo()
                    {
                        InfrastructureFk = infra.Id,
                        LastReplicationJobId = job.JobId,
                        LastReplicationResult = Helpers.Map.ToReplicationSummaryStatus(job.OperationResult.JobResult, replicationNeeded),
                        LastReplicationTime = job.OperationResult.TimeStarted.Value.ToUniversalTime(),
                        ReplicationAosAccountId = job.DestinationBackupLocationId,
                        ReplicationAosUsername = job.UserName
                    });

                    // The possible name change and the last-operation update are both committed by
                    // this one SaveChanges.
                    uow.SaveChanges();
                }
                return updated;
            }
            catch (Exception ex)
            {
                logger?.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                return false;
            }
        }

        /// <summary>
        /// Creates or refreshes both the infrastructure row and the replication summary row for a
        /// job's VM in one commit. The account id is stored lower-cased, so a null accountId throws
        /// and yields false.
        /// </summary>
        public bool InsertOperationDetailsAOS(SlimJob job, string accountName, string accountId, BackupLocation location, HostOperatingSystemType hostOsType, bool isVmAttached)
        {
            try
            {
                accountId = accountId.ToLower();

                // Both ids are required; if either is null, empty or whitespace, the job is traced
                // and false is returned before any database work.
                if (string.IsNullOrWhiteSpace(job.HostId) || string.IsNullOrWhiteSpace(job.VirtualMachineDbId))
                {
                    logger?.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, $"Job {job.ID} for VM {job.VmName} jas Host Id an dVmDbId Empty");
                    return false;
                }

                using (var uow = GetReplicationUow(false))
                {
                    // The infrastructure row is looked up by the VM db id together with the VM
                    // system id.
                    var infrastructure = uow.Infrastructure.Get(job.VirtualMachineDbId, job.VirtualMachineSystemId);
                    if (infrastructure == null)
                    {
                        // A new row gets a fresh Guid as its Id, which the replication summary
                        // then references through InfrastructureFk.
                        infrastructure = new InfrastructureSummary()
                        {
                            Id = Guid.NewGuid().ToString(),
                            ClusterId = job.ClusterId,
                            HostId = job.HostId,
                            HostLabel = job.HostLabel,
                            HostName = job.HostName,
                            HostType = Helpers.Map.ToHostType(hostOsType),
                            HostOperatingSystemType = hostOsType,
                            VirtualMachineId = job.VirtualMachineDbId,
                            VirtualMachineSystemId = job.VirtualMachineSystemId,
                            VirtualMachineName = job.VmName
                        };

                        uow.Infrastructure.Create(infrastructure);
                    }
                    else
                    {
                        // An existing row has its host and VM fields overwritten from the job;
                        // ClusterId is set only when a row is created.
                        infrastructure.HostId = job.HostId;
                        infrastructure.HostLabel = job.HostLabel;
                        infrastructure.HostName = job.HostName;
                        infrastructure.HostType = Helpers.Map.ToHostType(hostOsType);
                        infrastructure.HostOperatingSystemType = hostOsType;
                        infrastructure.VirtualMachineId = job.VirtualMachineDbId;
                        infrastructure.VirtualMachineSystemId = job.VirtualMachineSystemId;
                        infrastructure.VirtualMachineName = job.VmName;
                        uow.Infrastructure.Update(infrastructure);
                    }

                    // Looked up by the id of the infrastructure row just created or found, so the
                    // two rows stay linked.
                    var replicationSummary = uow.Replication.GetByInfrastructreId(infrastructure.Id, true);
                    if (replicationSummary == null)
                    {
                        // A job result of Unknown gives NotConfigured, and any other result is
                        // mapped with the attach flag; a new summary starts as NotAttached.
                        uow.Replication.Create(new ReplicationSummaryInfo()
                        {
                            Id = Guid.NewGuid().ToString(),
                            LastReplicationResult = job.OperationResult == BaseResult.Unknown ? ReplicationSummaryStatus.NotConfigured : Helpers.Map.ToReplicationSummaryStatus(job.OperationResult, isVmAttached),
                            BootStatus = BootStatus.NotAttached,
                            InfrastructureFk = infrastructure.Id,
                            ReplicationAosAccountId = accountId,
                            ReplicationAosUsername = accountName,
                            ReplicationTargetHostId = job.ReplicationTargetHostId
                        });
                    }
                    else
                    {
                        // On an existing summary, an Unknown result leaves the last result
                        // unchanged, and an empty target host id keeps the stored one.
                        if (job.OperationResult != BaseResult.Unknown)
                        {
                            replicationSummary.LastReplicationResult = Helpers.Map.ToReplicationSummaryStatus(job.OperationResult, isVmAttached);
                        }
                        if (string.IsNullOrEmpty(job.ReplicationTargetHostId) == false)
                        {
                            replicationSummary.ReplicationTargetHostId = job.ReplicationTargetHostId;
                        }

                        replicationSummary.ReplicationAosAccountId = accountId;
                        // In this branch the username comes from job.CustomerDisplayName, while a
                        // new summary takes accountName.
                        replicationSummary.ReplicationAosUsername = job.CustomerDisplayName;
                        uow.Replication.Update(replicationSummary);
                    }
                    uow.SaveChanges();
                }
                return true;
            }
            catch (Exception ex)
            {
                logger?.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                return false;
            }
        }

        #endregion

        #region GMC
        /// <summary>
        /// Deletes the replication summaries for the given VMs, each identified by VM id and system
        /// id, in one commit.
        /// </summary>
        public bool DeleteReplication(List<VirtualMachineDei> virtualMachines)
        {
            try
            {
                // A null or empty list counts as done: true is returned without opening a unit of
                // work.
                if (virtualMachines == null || virtualMachines.Count == 0)
                {
                    return true;
                }

                using (var replicationUow = GetReplicationUow(false))
                {
                    foreach (var vm in virtualMachines)
                    {
                        replicationUow.Replication.DeleteReplicationSummary(vm.VirtualMachineId, vm.VirtualMachineSystemId);
                    }
                    replicationUow.SaveChanges();
                }

                return true;
            }
            catch (Exception ex)
            {
                logger?.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                return false;
            }
        }

        /// <summary>
        /// Removes everything tied to one replication account: for each of its summaries, the
        /// infrastructure row is deleted first and then the summary row.
        /// </summary>
        public bool DeleteReplication(string replicationAccountId)
        {
            try
            {
                using (var replicationUow = GetReplicationUow(false))
                {
                    var replicationSummaries = replicationUow.Replication.GetByAccountId(replicationAccountId, true);

                    foreach (var replicationSummary in replicationSummaries)
                    {
                        replicationUow.Infrastructure.Delete(replicationSummary.InfrastructureFk);
                        replicationUow.Replication.Delete(replicationSummary.Id);
                    }
                    // Called once after the per-summary deletes, so the unused-host cleanup runs
                    // after this account's rows are removed and within the same commit.
                    replicationUow.ReplicationTargetHost.DeleteUnusedReplicationHosts();
                    replicationUow.SaveChanges();
                }

                return true;
            }
            catch (Exception ex)
            {
                logger?.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                return false;
            }
        }

        /// <summary>
        /// Reads the VM summary list through a read-only unit of work. If anything throws, the
        /// method returns whatever replicationSummary holds, which is the empty list unless the
        /// query already returned.
        /// </summary>
        public IEnumerable<VirtualMachineReplicationSummary> GetVirtualMachineReplicationSummary()
        {
            IEnumerable<VirtualMachineReplicationSummary> replicationSummary = new List<VirtualMachineReplicationSummary>();
            try
            {
                using (var replicationUow = GetReplicationUow(true))
                {
                    replicationSummary = replicationUow.Replication.GetVirtualMachineReplicationSummary(false);
                }
                return replicationSummary;
            }
            catch (Exception ex)
            {
                logger?.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                return replicationSummary;
            }
        }
        #endregion

        #region WORKER
        /// <summary>
        /// Finds the infrastructure row by cluster id and VM system id, then updates its boot
        /// status, booted VM id and last error. When no row matches, updated stays false but
        /// SaveChanges still runs.
        /// </summary>
        public bool UpdateBootStatus(string clusterId, string virtualMachineSystemId, BootStatus bootStatus, string bootedVmId = null, ErrorMessage lastOperationError = null)
        {
            try
            {
                bool updated = false;
                using (var replicationUow = GetReplicationUow(false))
                {
                    var infra = replicationUow.Infrastructure.GetByClusterId(clusterId, virtualMachineSystemId);
                    if (infra != null)
                    {
                        updated = replicationUow.Replication.UpdateBootStatus(infra.Id, bootStatus, bootedVmId, lastOperationError);
                    }
                    replicationUow.SaveChanges();
                }
                return updated;
            }
            catch (Exception ex)
            {
                logger?.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                return false;
            }
        }

        public bool UpdateReplicationStatus(string clusterId, string virtualMachineSystemId, ReplicationSummaryStatus replicationState)
        {
            try
            {

                // Pending is accepted without touching the database: true is returned although
                // nothing is written.
                if (replicationState == ReplicationSummaryStatus.Pending)
                {
                    return true;
                }

                bool updated = false;
                using (var replicationUow = GetReplicationUow(false))
                {
                    // Same lookup as UpdateBootStatus; an unmatched VM makes the method return
                    // false.
                    var infra = replicationUow.Infrastructure.GetByClusterId(clusterId, virtualMachineSystemId);
                    if (infra != null)
                    {
                        updated = replicationUow.Replication.UpdateReplicationStatus(infra.Id, replicationState);
                    }
                    replicationUow.SaveChanges();
                }
                return updated;
            }
            catch (Exception ex)
            {
                logger?.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                return false;
            }
        }

        /// <summary>
        /// Returns one entry per requested VM, in the given order. A VM with no stored row gets a
        /// default entry with NotAttached and NotConfigured.
        /// </summary>
        public List<ReplicationBootStatus> GetReplicationBootStatus(List<VirtualMachineDei> virtualMachines)
        {
            List<ReplicationBootStatus> vmReplicationState = new List<ReplicationBootStatus>();
            try
            {
                using (var uow = GetReplicationUow(true))
                {
                    foreach (VirtualMachineDei vm in virtualMachines)
                    {
                        var status = uow.Replication.Get(vm, false);
                        if (status == null)
                        {
                            status = new ReplicationBootStatus()
                            {
                                VirtualMachineId = vm.VirtualMachineId,
                                BootStatus = BootStatus.NotAttached,
                                ReplicationSummaryStatus = ReplicationSummaryStatus.NotConfigured,
                                VirtualMachineSystemId = vm.VirtualMachineSystemId,
                                LastOperationError = null
                            };
                        }

                        // Entries are added as the loop goes, so an exception part way through
                        // returns those gathered so far, and a null list gives an empty list.
                        vmReplicationState.Add(status);
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
            }

            return vmReplicationState;
        }

        /// <summary>
        /// Returns the repository's list directly; on an exception, the empty list created here is
        /// returned instead.
        /// </summary>
        public List<ReplicationBootStatus> GetReplicationBootStatus()
        {
            List<ReplicationBootStatus> vmReplicationState = new List<ReplicationBootStatus>();
            try
            {
                using (var uow = GetReplicationUow(true))
                {
                    return uow.Replication.GetReplicationBootStatus();
                }
            }
            catch (Exception ex)
            {
                logger?.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
            }
            return vmReplicationState;
        }

        /// <summary>
        /// Gets a list of all hosts and their associated vms
        /// </summary>
        public List<InfrastructureSummary> GetReplicationInfrastructureSummary()
        {
            try
            {
                using (var uow = GetReplicationUow(true))
                {
                    return uow.Infrastructure.Get();
                }
            }
            catch (Exception ex)
            {
                logger?.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                // Unlike the other query methods, the exception is traced and then rethrown
                // instead of being turned into an empty result.
                throw;
            }
        }

        /// <summary>
        /// Marks pending replications and unfinished boot, halt and delete operations as failed.
        /// </summary>
        public void MarkReplicationAndBootStatusAsFailed()
        {
            try
            {
                // Uses a writable unit of work over all summaries; changes are made row by row and
                // committed once after the loop.
                using (var uow = GetReplicationUow(false))
                {
                    foreach (var status in uow.Replication.GetVirtualMachineReplicationSummary(false))
                    {
                        // A Pending replication result becomes Error; other results are left as
                        // they are.
                        if (status.LastReplicationResult == ReplicationSummaryStatus.Pending)
                        {
                            uow.Replication.UpdateReplicationStatus(status.InfrastructureFk, ReplicationSummaryStatus.Error);
                        }

                        // An error message is built for every row, but it is stored only when the
                        // boot status matches one of the cases below, each of which first
                        // overwrites its OperationType.
                        var error = new ErrorMessage()
                        {
                            ErrorGroupGuid = "",
                            ErrorTime = DateTime.Now,
                            Items = new List<ErrorMessageItem>()
                            {
                                new ErrorMessageItem("ALTERR_AOS_JOBMANAGER_001", false)
                                {
                                   TopLevelItem=true,

                                }
                            },
                            JobId = status.LastReplicationJobId,
                            OperationType = ErrorMessageOperationType.Backup_Unknown,
                            Severity = ErrorMessageSeverity.Critical,
                            HostName = status.HostName,
                            VmGuid = status.VirtualMachineId,
                            VmName = status.VirtualMachineName,
                            VssError = false
                        };

                        // A Pending boot becomes Error with an empty booted VM id; Halting becomes
                        // HaltError and Deleting becomes DeletionError, both with a null booted VM
                        // id. Any other boot status is left unchanged.
                        switch (status.BootStatus)
                        {
                            case BootStatus.Pending: // mark as BOOT-ERROR
                                error.OperationType = ErrorMessageOperationType.VmReplicationManager_ReplicationBootStatus;
                                uow.Replication.UpdateBootStatus(status.InfrastructureFk, BootStatus.Error, string.Empty, error);
                                break;
                            case BootStatus.Halting: // mark as Halt-error
                                error.OperationType = ErrorMessageOperationType.VmReplicationManager_HaltBootedVmCmd;
                                uow.Replication.UpdateBootStatus(status.InfrastructureFk, BootStatus.HaltError, null, error);
                                break;
                            case BootStatus.Deleting: // mark as deletion-error
                                error.OperationType = ErrorMessageOperationType.VmReplicationManager_DeleteBootedVmCmd;
                                uow.Replication.UpdateBootStatus(status.InfrastructureFk, BootStatus.DeletionError, null, error);
                                break;
                        }
                    }
                    uow.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                // Failures are logged as a warning and swallowed, and the method returns normally
                // either way.
                logger?.TraceWarning(this, System.Reflection.MethodBase.GetCurrentMethod(), ex);
            }
        }
        #endregion
    }
}
