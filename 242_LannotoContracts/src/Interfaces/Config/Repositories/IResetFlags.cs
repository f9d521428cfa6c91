/*
 * Write side of reset flag storage, building on IResetFlagsReads. Single updates address a flag by
 * cluster id, virtual machine system id and backup location id, with every field to change left
 * nullable. Bulk updates by location or realm, and upsert, return an int.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Collections.Generic;
using ClusterVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.ClusterVmIdentifier;
using ResetFlag = Lannoto.Vmb.SharedContracts.Data.Config.ResetFlag;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
    public interface IResetFlags : IResetFlagsReads
    {
        int Upsert(ResetFlag resetFlag);
        void Update(string clusterId, string virtualMachineSystemId, string backupLocationId, int? resetRequiredReason = null, bool? resetPermissionGranted = null, bool? forceReset = null);
        int UpdateResetRequiredByLocationId(string backupLocationId, int resetRequiredReason);
        int UpdateResetRequiredByRealmId(string realmId, int resetRequiredReason);
        void Delete(ClusterVmIdentifier clusterHostVmIdentifier, string backupLocationId);
        void Delete(string backupLocationId);
        List<ResetFlagExtended> GetResetRequiredVms(string backupLocation);
    }
}
