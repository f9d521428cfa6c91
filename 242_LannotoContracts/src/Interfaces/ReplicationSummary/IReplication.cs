/*
 * Declares the repository of ReplicationSummaryInfo records, with list and single lookups, create,
 * update, hard and logical delete, and targeted updates of last-operation, boot and replication
 * status. Many queries take an includeDeleted flag that sits beside LogicalDelete.
 * GetByReplicationJobId, Get(string) and the status updates take no such flag.
 */
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.ReplicationSummary;
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.ReplicationSummary
{
    public interface IReplication
    {
        List<ReplicationSummaryInfo> Get(bool includeDeleted);
        Dictionary<string, int> GetReplicatedCounts(bool includeDeleted = false);
        ReplicationSummaryInfo Get(string id);
        /// <summary>
        /// This Get overload returns a ReplicationBootStatus rather than a ReplicationSummaryInfo,
        /// so the Get overloads give different result types depending on the arguments.
        /// </summary>
        ReplicationBootStatus Get(VirtualMachineDei vm, bool includeDeleted);
        ReplicationSummaryInfo GetByInfrastructreId(string id, bool includeDeleted);
        List<ReplicationSummaryInfo> GetByAccountId(string id, bool includeDeleted);
        /// <summary>
        /// Only to be used when job status is interrupted.
        /// Has a small risk of returning multiple records.
        /// </summary>
        ReplicationSummaryInfo GetByReplicationJobId(string jobId); 
        bool Create(ReplicationSummaryInfo summary);
        bool Update(ReplicationSummaryInfo summary);
        bool Delete(string id);
        /// <summary>
        /// deleted defaults to true, so LogicalDelete(id) is the same call as LogicalDelete(id,
        /// true).
        /// </summary>
        bool LogicalDelete(string id, bool deleted = true);
        bool Exists(string infrastructureId);
        List<string> GetDistinctReplicationHostIds();
        /// <summary>
        /// replicationTargetHost is optional and defaults to null; the first two arguments are
        /// required.
        /// </summary>
        bool UpsertReplicationSummary(InfrastructureSummary virtualMachineHostDetails, string aosUsername, ReplicationTargetHostSummary replicationTargetHost = null);
        bool UpdateLastOperationDetails(InfrastructureSummary virtualMachineHostDetails, ReplicationSummaryInfo summary);
        bool DeleteReplicationSummary(string virtualMachineId, string virtualMachineSystemId);
        List<VirtualMachineReplicationSummary> GetVirtualMachineReplicationSummary(bool includeDeleted = false);
        VirtualMachineReplicationSummary GetVirtualMachineReplicationSummary(VirtualMachineDei vm);
        bool UpdateInterimLastOperationDetails(string virtualMachinedbId, string replicationJobId, DateTime replicationTime, ReplicationSummaryStatus replicationResult);
        /// <summary>
        /// bootedVmId and lastOperationError both default to null, so a call can pass only the
        /// infrastructure id and the boot status.
        /// </summary>
        bool UpdateBootStatus(string infrastructureId, BootStatus bootStatus, string? bootedVmId = null, ErrorMessage? lastOperationError = null);
        bool UpdateReplicationStatus(string infrastructureId, ReplicationSummaryStatus replicationState);
        List<ReplicationBootStatus> GetReplicationBootStatus();
        void UpsertAosReplicationHostId(string hostId);
    }
}
