/*
 * Full read-write repository contract for configured virtual machines, extending
 * IVirtualMachinesRead. It creates machines from VirtualMachineDei records with licensing checks
 * and subscribes them to backup schedules. It also moves machines between backup location pools,
 * reassigns license keys, and sets retention, backup, replication and CDP settings as well as
 * template status. Many queries take includeRemovedHosts, which defaults to false. Bulk updates
 * take lists of virtual machine database ids, and several report their outcome as a bool or int.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Dto;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using System.Collections.Generic;
using BackupLocationPool = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool;
using ClusterVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.ClusterVmIdentifier;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using HostVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.HostVmIdentifier;
using VirtualMachine = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;
using VssAgentStatus = Lannoto.Vmb.SharedContracts.Data.Config.VssAgentStatus;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
    public interface IVirtualMachines : IVirtualMachinesRead
    {
        string GetVMIdByClusterVmIdentifier(ClusterVmIdentifier clusterVmIdentifier, bool includeRemovedHosts = false);
        Dictionary<string, HashSet<string>> GetUniqueVirtualMachineLicenseIdsPerHost();
        IEnumerable<VirtualMachineBase> GetVmsBase(bool includeRemovedHosts = false);
        IEnumerable<VirtualMachineDiscoveryIdentifier> GetVirtualMachinesIdentifier(bool includeRemovedHosts = false);
        /// <summary>
        /// Batch create keyed on the host's current license key. Licensing checks default to on,
        /// both overrides default to off, and defaultPrimaryPoolId defaults to null. It returns
        /// discovery identifiers, unlike the dictionary-based create overloads, which return pairs
        /// of id and HostVmIdentifier.
        /// </summary>
        IEnumerable<IVirtualMachineDiscoveryIdentifier> Create(IEnumerable<VirtualMachineDei> virtualMachines, string hostCurrentLicenseKey, bool skipVssOverride = false
            , bool checkLicensingRequirements = true, bool setDedupDefaultDisableOverride = false, string defaultPrimaryPoolId = null);
        /// <summary>
        /// Returns virtual machine briefs grouped under string keys.
        /// ISandboxRestoreSettings.GetBrief takes this same dictionary type.
        /// </summary>
        Dictionary<string, List<SummaryVirtualMachineBaseBrief>> GetScheduledVms();
        IVirtualMachineDiscoveryIdentifier GetVMIdentifier(string virtualMachineDbId);
        List<VirtualMachineBase> GetVirtualMachinesBase(string hostId = "", bool includeRemovedHosts = false);
        VirtualMachineBase GetVirtualMachineBase(ClusterVmIdentifier clusterVmIdentifier);
        IEnumerable<VirtualMachine> GetByHostId(string hostId, Dictionary<string, BackupLocationPool> pools);
        IEnumerable<IVirtualMachineDiscoveryIdentifier> GetBaseByHostId(string hostId);
        IEnumerable<VirtualMachineBase> GetVirtualMachineBase(List<string> hostIdList, string virtualMachineSystemId, bool includeRemovedHosts = false);
        bool AtLeastOneVMAssignedToBackupLocation();
        /// <summary>
        /// Groups discovery identifiers under string keys for the given host id list.
        /// virtualMachineSystemId is optional and null by default.
        /// </summary>
        Dictionary<string, List<VirtualMachineDiscoveryIdentifier>> GetVirtualMachineIdentifier(List<string> hostIdList, string virtualMachineSystemId = null, bool includeRemovedHosts = false);
        /// <summary>
        /// Single create that takes a LicenseDetails dictionary keyed by string instead of one
        /// license key. The batch overload takes the same dictionary type, so one instance can be
        /// passed across a whole batch.
        /// </summary>
        KeyValuePair<string, HostVmIdentifier> Create(VirtualMachineDei virtualMachine, Dictionary<string, LicenseDetails> licenseKeysCache, bool skipVssOverride = false
            , bool checkLicensingRequirements = true, bool setDedupDefaultDisableOverride = false);
        IEnumerable<KeyValuePair<string, HostVmIdentifier>> Create(IEnumerable<VirtualMachineDei> virtualMachines, Dictionary<string, LicenseDetails> licenseKeysCache, bool skipVssOverride = false
            , bool checkLicensingRequirements = true, bool setDedupDefaultDisableOverride = false);
        /// <summary>
        /// Subscribe and unsubscribe link virtual machine database ids to one backup schedule id,
        /// either singly or as a collection.
        /// </summary>
        void Subscribe(string virtualMachineDbId, string backupScheduleId);
        void Subscribe(IEnumerable<string> virtualMachineDbIds, string backupScheduleId);
        void Unsubscribe(string virtualMachineDbId, string backupScheduleId);
        void Unsubscribe(IEnumerable<string> virtualMachineDbIds, string backupScheduleId);
        void Delete(string virtualMachineDbId);
        void Delete(IEnumerable<string> virtualMachineDbIds);
        void DeleteByHostId(string hostId);
        void UpdatePrimaryBackupLocationPool(IEnumerable<string> virtualMachinesToUpdate, string backupLocationPoolId);
        /// <summary>
        /// License key reassignment works per machine, per list, per host or by old key. The host
        /// and old-key forms return a bool, and the clearing form takes only the key id.
        /// </summary>
        void UpdateLicenseKeyId(string virtualMachineId, string licenseKeyId);
        bool UpdateLicenseKeyIdByHostId(string hostId, string licenseKeyId);
        bool UpdateLicenseKeyIdByLicenseKey(string oldLicenseKeyId, string licenseKeyId);
        void ClearicenseKeyId(string licenseKeyId);
        void UpdateLicenseKeyId(List<string> virtualMachineIds, string licenseKeyId);
        void UpdateVirtualMachineName(string virtualMachineDatabaseId, string newVirtualMachineName);
        void UpdateVirtualMachineAgentStatus(string virtualMachineDatabaseId, VssAgentStatus vssAgentStatus);
        void UpdateApplicationConsistent(List<string> virtualMachineDatabaseIds, bool enabled);
        /// <summary>
        /// Sets primary and secondary retention days and the GFS archival policy for the listed
        /// machines. The weekly, monthly and yearly GFS counts default to 0.
        /// </summary>
        void UpsertBackupRetentionSettings(List<string> virtualMachinesToUpdate, int retentionDaysToUpdate, int secondaryRetentionDaysToUpdate, GfsArchivalPolicy archivalPolicyToUpdate, int gfsArchiveWeekly = 0, int gfsArchiveMonthly = 0, int gfsArchiveYearly = 0);
        /// <summary>
        /// Overload limited to secondary retention: secondary days may be null and isImmutable
        /// defaults to true.
        /// </summary>
        void UpsertBackupRetentionSettings(List<string> virtualMachinesToUpdate, int? secondaryRetentionDaysToUpdate = null, bool isImmutable = true);
        void UpsertExcludedDrives(List<string> virtualMachinesToUpdate, List<string> excludedDrivesToUpdate);
        void UpsertBackupSettings(List<string> virtualMachinesToUpdate, VirtualMachineBackupSettingsDei virtualMachineBackupSettings);
        /// <summary>
        /// Takes one replication pool id, one CDP frequency and one target host id for the whole
        /// list of VirtualMachineHostDei. The disable and pause calls that follow take
        /// VirtualMachineDei lists instead.
        /// </summary>
        void SetupReplicationSettings(List<VirtualMachineHostDei> virtualMachinesToUpdate, string replicationPoolId, CdpMaxFrequency cdpFrequency, string settingsReplicationTargetHostId);
        void DisableReplication(List<VirtualMachineDei> virtualMachinesToUpdate);
        void DisableCdp(List<VirtualMachineDei> virtualMachinesToUpdate);
        void PauseReplication(List<VirtualMachineDei> virtualMachinesToUpdate, bool paused);
        void SetDataVerificationStatus(List<string> virtualMachinesToUpdate, bool dataVerficationEnabled);
        void SetTemplateStatusToOverriddenByManualProductChanges(List<string> virtualMachinesDbIds);
        void ResetAllVirtualMachineTemplates();
        void SetHostId(string virtualMachineDbId, string hostId);
        int GetVirtualMachineWithCdpCount();
        void UpdateCdpEnabledByHostType(bool cdpEnabled, List<string> backupSettingIds);
        List<VirtualMachine> GetByHostType(HostType hostType, bool includeRemovedHosts = false);
        Dictionary<string, SummaryHostBaseBrief> GetConfiguredSummarySettings();
        List<VirtualMachine> GetDuplicateVirtualMachines();
        /// <summary>
        /// Both pool changes swap a current pool id for a new one and return a bool.
        /// </summary>
        bool ChangeVirtualMachinesSecondaryPoolId(string currentPoolId, string newPoolId);
        bool ChangeVirtualMachinesReplicationPoolId(string currentPoolId, string newPoolId);
        bool ClearVirtualMachinePrimaryDefaultLocation();
        bool HasSecondaryAssignedToImmutable(string virtualMachineId);
        List<string> GetVirtualMachinesWithoutSecondaryLocationSet();
        /// <summary>
        /// The two primary default setters differ in their inputs. One takes a backup location id
        /// for unassigned machines, while the other takes a pool id and an explicit list of machine
        /// ids.
        /// </summary>
        bool SetVirtualMachinePrimaryDefaultLocationForUnassigned(string backupLocationId);
        int FixVirtualMachineLicenseKey();
        bool SetVirtualMachinePrimaryDefaultLocationForAutoConfig(string backupLocationPoolId, List<string> virtualMachineIds);
        List<VirtualMachine> GetVirtualMachinesByHostIdAndSystemIds(string hostId, List<string> systemIds);
    }
}
