/*
 * Declares the contract for reading and maintaining stored per-VM backup summaries, infrastructure
 * records, active instant boots and schedule promises. Readers return summaries filtered by host,
 * cluster/VM identifiers or configuration state. Writers change stored state and mostly take an
 * updateMsp flag, default true. The dictionary returned by GetUpdateData has the same
 * host-to-discovery-identifier shape that CreateVirtualMachineOnFirstConfigure and
 * UpdateHostDetailsAndVirtualMachineName accept, so it can be passed straight to either. Three
 * events let implementations notify subscribers, and ForceMspUpdate is the only member that takes
 * no arguments and returns nothing.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.History
{
    public interface IVirtualMachineSummaryProvider
    {
        /// <summary>
        /// Plain EventHandler with no payload, so subscribers learn only that an update happened
        /// and must query for details.
        /// </summary>
        event EventHandler UpdateMspEventHandler;

        /// <summary>
        /// The only event with typed arguments; the auto-configuration data travels in
        /// DataTransferAutoConfigEventArgs.
        /// </summary>
        event EventHandler<Contracts.Data.DataTransfer.DataTransferAutoConfigEventArgs> AutoConfigUpdate;

        event EventHandler SubscriptionLicenseSyncEventHandler;

        /// <summary>
        /// includeRemovedHosts defaults to false, so a bare Get() leaves out summaries of hosts
        /// flagged removed unless the caller opts in; the other overloads follow the same default.
        /// </summary>
        IEnumerable<Contracts.Data.HostManagement.VirtualMachineSummary> Get(bool includeRemovedHosts = false);

        /// <summary>
        /// Returns nothing, so any result reaches the caller only through the dictionary passed in,
        /// keyed by string.
        /// </summary>
        void GetUnconfigured(Dictionary<string, Contracts.Dto.SummaryHostBaseBrief> summary);

        IEnumerable<Contracts.Data.HostManagement.VirtualMachineSummary> Get(List<Vmb.SharedContracts.Data.Config.ClusterVmIdentifier> clusterVmIdentifiers, bool includeRemovedHosts = false);

        /// <summary>
        /// configuredOnly and includeRemovedHosts both default to false, so Get(hostId) returns
        /// configured and unconfigured VMs of that host.
        /// </summary>
        IEnumerable<Contracts.Data.HostManagement.VirtualMachineSummary> Get(string hostId, bool configuredOnly = false, bool includeRemovedHosts = false);

        /// <summary>
        /// Returns one summary rather than a sequence; all three identifiers are strings, with the
        /// VM given by its system id rather than its stored id.
        /// </summary>
        Contracts.Data.HostManagement.VirtualMachineSummary GetSummary(string hostId, string clusterId, string virtualMachineSystemId);

        IEnumerable<Contracts.Data.HostManagement.VirtualMachineSummary> GetUnconfigured();

        /// <summary>
        /// clusterId is optional; passing null leaves the cluster filter unset.
        /// </summary>
        List<Contracts.Data.HostManagement.InfrastructureSummary> GetInfrastructure(string clusterId = null);

        IEnumerable<Contracts.Data.HostManagement.InfrastructureSummary> GetVirtualMachineInfrastructure(Vmb.SharedContracts.Data.Config.ClusterHostIdentifier clusterHostIdentifier);

        /// <summary>
        /// Two overloads: one counts across hosts with the removed-host switch, the other counts a
        /// single host and has no such switch.
        /// </summary>
        int CountAll(bool includeRemovedHosts = false);

        int CountAll(string hostId);

        List<Contracts.Data.HostManagement.VirtualMachineSummaryBackup> GetBackupInformation(List<string> jobIds);

        IEnumerable<Contracts.Data.HostManagement.VirtualMachineSummary> GetVirtualMachineSummaryWithSkippedSchedule(string clusterId, List<string> virtualMachineId);

        List<Contracts.Data.HostManagement.VirtualMachineSummaryImmutableAtRisk> GetVirtualMachineSummariesAtRisk();

        bool AtLeastOneVMBackedUp();

        /// <summary>
        /// Returns both hosts through out parameters; the target is given by name and the original
        /// by id, so the caller receives resolved IHost objects for each.
        /// </summary>
        void VirtualMachineMovedBetweenHosts(string clusterId, string targetHostName, string originalHostId, string virtualMachineDbId, out Vmb.SharedContracts.Data.Config.IHost targetHost, out Vmb.SharedContracts.Data.Config.IHost originalHost);

        /// <summary>
        /// Takes a config unit of work, so the lookup uses the caller's configuration context;
        /// pairs in hostVmIdIdentifiers are string key/value pairs.
        /// </summary>
        Dictionary<Vmb.SharedContracts.Data.Config.IHost, List<Vmb.SharedContracts.Data.Config.IVirtualMachineDiscoveryIdentifier>> GetUpdateData(List<KeyValuePair<string, string>> hostVmIdIdentifiers, Interfaces.Config.IConfigUow uow);

        void CreateVirtualMachineOnFirstConfigure(Dictionary<Vmb.SharedContracts.Data.Config.IHost, List<Vmb.SharedContracts.Data.Config.IVirtualMachineDiscoveryIdentifier>> updateData, bool updateMsp = true);

        void UpdateHostDetailsAndVirtualMachineName(Dictionary<Vmb.SharedContracts.Data.Config.IHost, List<Vmb.SharedContracts.Data.Config.IVirtualMachineDiscoveryIdentifier>> updateData, bool updateMsp = true);

        /// <summary>
        /// Takes concrete VirtualMachineBase items, while the next two updaters accept the
        /// IVirtualMachineBase interface.
        /// </summary>
        void UpdateAllScheduleTimes(IEnumerable<Vmb.SharedContracts.Data.Config.VirtualMachineBase> virtualMachines,
            Dictionary<Vmb.SharedContracts.Data.Config.BackupSchedule, List<string>> scheduleSubscriptions, bool updateMsp = true);

        /// <summary>
        /// The schedule map links each BackupSchedule to a list of strings, the same shape used by
        /// UpdateNextVerificationTime and UpdateSchedulePromise.
        /// </summary>
        void UpdateNextBackupTime(IEnumerable<Vmb.SharedContracts.Data.Config.IVirtualMachineBase> virtualMachines,
            Dictionary<Vmb.SharedContracts.Data.Config.BackupSchedule, List<string>> scheduleSubscriptions, bool updateMsp = true);

        void UpdateNextVerificationTime(IEnumerable<Vmb.SharedContracts.Data.Config.IVirtualMachineBase> virtualMachines,
            Dictionary<Vmb.SharedContracts.Data.Config.BackupSchedule, List<string>> scheduleSubscriptions, bool updateMsp = true);

        void ForceMspUpdate();

        void UpdateHostRemovedFlag(string hostId, bool hostRemoved, bool updateMsp = true);

        /// <summary>
        /// Takes the whole ArchivedJob; the NoLock variant below takes the same details as separate
        /// values.
        /// </summary>
        void UpdateLastOperationDetails(string virtualMachineDbId, Contracts.Data.Jobs.ArchivedJob archivedJob,
            bool updateMsp = true);

        void DeleteLatestBackupData(string virtualMachineDbId, bool isPrimary, bool updateMsp = true);

        /// <summary>
        /// No updateMsp parameter, unlike most writers here. Sizes and duration are long values;
        /// isInterim and offsiteBackupLocationPoolId are passed explicitly.
        /// </summary>
        void UpdateLastOperationDetailsNoLock(string virtualMachineDbId, string jobId,
            Vmb.SharedContracts.Data.Jobs.JobOperationType operationType, Vmb.SharedContracts.Data.Controllers.BaseResult jobResult, bool hasWarnings, DateTime timeStarted, long totalLatestSize, long totalSize,
            long originalSizeProcessed, long treatedSizeProcessed, long totalVmSourceSize, long totalDuration, bool isInterim, string offsiteBackupLocationPoolId);

        void DeleteAllHostVmsFromConfigured(List<string> hostIds, bool updateMsp = true);

        void SetVirtualMachinesOffsiteBackupLocationPool(List<Contracts.Data.Config.VirtualMachineOffsiteLocationPool> virtualMachinesOffsiteLocationPool,
            List<string> poolIdThatAreImmutable, IEnumerable<Vmb.SharedContracts.Data.Config.BackupLocationPool> secondaryPools, List<Contracts.Data.Config.VirtualMachineOffsiteLocationPool> originalFullList);

        /// <summary>
        /// clearAllOtherOffsiteRelatedFields defaults to true, so callers must pass false to limit
        /// the change.
        /// </summary>
        void UnSetVirtualMachinesOffsiteDataOfVmBackupLocationPool(IEnumerable<Contracts.Data.Config.VirtualMachineOffsiteLocationPool> virtualMachinesOffsiteLocationPool, bool clearAllOtherOffsiteRelatedFields = true);

        void ResetFirstBackupLocationForDefaultBackupLocation(IEnumerable<string> virtualMachineIds);

        Contracts.Data.OffsiteBackupLocation.OffsiteBackupLocationsPoolId GetOffsiteBackupLocationsPoolId(string virtualMachineDbId);

        void ChangeOffsiteLocationPoolId(string oldPoolId, string newPoolId, List<string> virtualMachineIds);

        void ResetImmutableExpiryDate(List<string> virtualMachineDbIds);

        void UpdateHostLabelForUnconfiguredVms(List<string> hostIds, bool updateMsp = true);

        void UpdateHostLabel(string hostId, string hostNewName);

        /// <summary>
        /// Returns a bool and reports per-host errors through an out SortedList keyed by string, so
        /// callers get the error list even when the result is false.
        /// </summary>
        bool DiscoverLiveVirtualMachines(List<string> hostIds, out SortedList<string, Contracts.Data.Messages.ErrorMessage> hostErrors, bool updateVmNamesInConfig = true,
            bool updateMsp = true);

        void DeleteVirtualMachine(Vmb.SharedContracts.Data.Config.ClusterVmIdentifier clusterVmIdentifier, bool updateMsp = true);

        /// <summary>
        /// Read-only flag; callers can check it before starting another discovery.
        /// </summary>
        bool DiscoveryInProgress { get; }

        void DeleteInfrastructure(List<string> infrastructureIds, bool updateMsp = true);

        void DeleteInfrastructureByCluster(List<string> clusterIds, bool updateMsp = true);

        void DeleteInfrastructureByHost(List<string> hostIds, bool updateMsp = true);

        List<Vmb.SharedContracts.Data.InstantBoot.ActiveInstantBoot> GetActiveInstantBoots();

        Vmb.SharedContracts.Data.InstantBoot.ActiveInstantBoot GetActiveInstantBoot(string id);

        /// <summary>
        /// Upsert: one call serves both insert and replace of an active instant boot.
        /// </summary>
        void UpsertActiveInstantBoot(Vmb.SharedContracts.Data.InstantBoot.ActiveInstantBoot activeInstantBoot);

        void DeleteActiveInstantBoot(string id);

        void UpdateSchedulePromise(Dictionary<Vmb.SharedContracts.Data.Config.BackupSchedule, List<string>> scheduleSubscriptions);

        /// <summary>
        /// Reads back what UpdateSchedulePromise stores.
        /// </summary>
        IEnumerable<Contracts.Data.HostManagement.SchedulePromise> GetSchedulePromise();
    }
}
