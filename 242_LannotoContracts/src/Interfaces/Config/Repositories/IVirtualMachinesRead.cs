/*
 * Read-only queries over configured virtual machines. Lookups go by database id, cluster VM
 * identifier, cluster, host, host type, license key, backup schedule or backup location pool, and
 * counts and summary metrics are also offered. Most lookups take includeRemovedHosts, which
 * defaults to false.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Collections.Generic;
using ClusterVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.ClusterVmIdentifier;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using VirtualMachine = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
    public interface IVirtualMachinesRead
    {
        VirtualMachine Get(string virtualMachineDbId, bool includeRemovedHosts = false);
        /// <summary>
        /// Returns the lighter VirtualMachineBase. getSecondaryPoolIds defaults to false here, as
        /// getProtectData and getSecondaryIds do on GetBase.
        /// </summary>
        VirtualMachineBase GetVirtualMachine(string virtualMachineDbId, bool includeRemovedHosts = false, bool getSecondaryPoolIds = false);
        VirtualMachine GetByClusterVmIdentifier(ClusterVmIdentifier clusterVmIdentifier, bool includeRemovedHosts = false);
        VirtualMachine GetVmDetailsOnlyByClusterVmIdentifier(ClusterVmIdentifier clusterVmIdentifier);
        VirtualMachineBase GetBaseByClusterVmIdentifier(ClusterVmIdentifier clusterVmIdentifier, bool includeRemovedHosts = false);
        IEnumerable<VirtualMachine> GetWithReplication(bool includeRemovedHosts = false);
        IEnumerable<VirtualMachine> GetCDPEnabledVMs(bool includeRemovedHosts = false);
        IEnumerable<VirtualMachine> GetByClusterId(string clusterId, bool includeRemovedHosts = false);
        List<VirtualMachine> Get(IEnumerable<string> virtualMachineDbIds, bool includeRemovedHosts = false);
        List<VirtualMachineBase> GetBase(IEnumerable<string> virtualMachineDbIds, bool getProtectData = false, bool getSecondaryIds = false);
        IEnumerable<VirtualMachine> Get(bool includeRemovedHosts = false);
        HostType GetHostType(string virtualMachineDbId);
        HostType GetHostTypeBySystemId(string virtualMachineSystemId);
        IEnumerable<VirtualMachine> GetBasicDetailsOnlyByHostId(string hostId);
        IEnumerable<VirtualMachine> GetByHostId(string hostId, bool includeRemovedHosts = false);
        IEnumerable<VirtualMachine> GetByLicenseKey(string licenseKey);
        /// <summary>
        /// Besides the pool id, callers must pass isPrimary, isConnectedToHost and isDefault, which
        /// have no defaults. vmOffsitePools is optional and null by default.
        /// </summary>
        IEnumerable<VirtualMachineBase> GetVmDetailsOnlyByBackupLocationPoolId(string backupLocationPoolId, bool isPrimary, bool isConnectedToHost, bool isDefault, bool includeRemovedHosts = false, List<VirtualMachineOffsiteLocationPool> vmOffsitePools = null);
        IEnumerable<VirtualMachineBase> GetSubscribers(string backupScheduleId, bool includeRemovedHosts = false);
        List<SummaryRequirements> GetSummaryRequirements(IEnumerable<string> virtualMachineDbIds);
        /// <summary>
        /// Maps each string key to a named tuple of three ints: primaryCbsCount,
        /// replicationCbsCount and immutableCbsCount.
        /// </summary>
        Dictionary<string, (int primaryCbsCount, int replicationCbsCount, int immutableCbsCount)> GetHostsVmMetricsDetails();
        Dictionary<string, int> GetConfiguratedVmsCount();
        /// <summary>
        /// Counts machines for one backup location pool id, with isPrimary required and no
        /// includeRemovedHosts flag.
        /// </summary>
        int GetVmsByBackupLocationPoolCount(string backupLocationPoolId, bool isPrimary);
    }
}
