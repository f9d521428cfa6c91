/*
 * Declares a repository of InfrastructureSummary records with lookups by id, by VM id with VM
 * system id, by cluster id with VM system id, and by VM database id, plus bool-returning create,
 * update, delete and two existence checks.
 */
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.ReplicationSummary;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.ReplicationSummary
{
    public interface IInfrastructureSummary
    {
        List<InfrastructureSummary> Get();
        InfrastructureSummary Get(string id);
        InfrastructureSummary Get(string virtualMachineId, string virtualMachineSystemId);
        InfrastructureSummary GetByClusterId(string clusterId, string virtualMachineSystemId);
        InfrastructureSummary GetByVirtualMachineDbId( string virtualMachineId);
        bool Create(InfrastructureSummary infrastructure);
        bool Update(InfrastructureSummary infrastructure);
        bool Delete(string id);
        bool Exists(string id);
        bool Exists(string hostId, string virtualMachineId, string virtualMachineSystemId);
    }
}
