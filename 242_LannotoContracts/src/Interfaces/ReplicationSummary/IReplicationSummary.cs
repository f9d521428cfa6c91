/*
 * Declares the top-level replication summary service. It creates the schema, opens a database
 * context or a unit of work, and offers setup upserts, last-operation, boot and replication status
 * updates, deletes and summary reads. IReplication keys its status updates by infrastructure id,
 * but UpdateBootStatus and UpdateReplicationStatus here take a cluster id and a VM system id.
 */
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.ReplicationSummary;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using System.Collections.Generic;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using SlimJob = Lannoto.Vmb.SharedContracts.Data.Jobs.SlimJob;

namespace Lannoto.Contracts.Interfaces.ReplicationSummary
{
    public interface IReplicationSummary
    {
        void CreateSchema();
        IReplicationSummaryContext GetDbContext(bool readonlyMode);
        /// <summary>
        /// readonlyMode is required for GetDbContext but defaults to false here, so
        /// GetReplicationUow() passes false.
        /// </summary>
        IReplicationSummaryUow GetReplicationUow(bool readonlyMode = false);
        bool UpsertReplicationSetup(List<VirtualMachineHostDei> virtualMachines, ReplicationTargetHostSummary hostDetails, string aosUsername);

        /// <summary>
        /// This version takes a BaseResult and an isVmAttached flag, whereas IReplication's method
        /// of the same name takes a ReplicationSummaryStatus.
        /// </summary>
        bool UpdateInterimLastOperationDetails(string virtualMachinedbId, string replicationJobId, System.DateTime replicationTime, BaseResult replicationResult, bool isVmAttached);

        bool UpdateLastOperationDetails(string virtualMachinedbId, ArchivedJob job);

        bool InsertOperationDetailsAOS(SlimJob job,string accountName, string accoutnId, BackupLocation location, HostOperatingSystemType hostOsType, bool isVmAttached);
        bool UpdateBootStatus(string clusterId, string virtualMachineSystemId, BootStatus bootStatus, string? bootedVmId = null, ErrorMessage? lastOperationError = null);
        bool UpdateReplicationStatus(string clusterId, string virtualMachineSystemId, ReplicationSummaryStatus replicationState);
        /// <summary>
        /// DeleteReplication is overloaded on either a list of VMs or a single replication account
        /// id string.
        /// </summary>
        bool DeleteReplication(List<VirtualMachineDei> virtualMachines);
        bool DeleteReplication(string replicationAccountId);
        List<ReplicationBootStatus> GetReplicationBootStatus(List<VirtualMachineDei> virtualMachines);
        List<ReplicationBootStatus> GetReplicationBootStatus();
        List<InfrastructureSummary> GetReplicationInfrastructureSummary();
        IEnumerable<VirtualMachineReplicationSummary> GetVirtualMachineReplicationSummary();
        void MarkReplicationAndBootStatusAsFailed();
    }
}
