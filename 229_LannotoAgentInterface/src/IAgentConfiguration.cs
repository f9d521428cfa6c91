using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Agent.Interface.Data;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Reset;

namespace Lannoto.Agent.Interface
{
	[ServiceContract]
	public interface IAgentConfiguration
	{
        #region Host
        /// <summary>
        /// The defaults keep the plain call to host data only. Cluster details and
        /// connected-location checks are added only when the flags are true.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigGetHosts(string sessionToken, out IEnumerable<Host> hosts, bool loadClusterDetails = false, bool checkConnectedLocations = false);

        /// <summary>
        /// The out parameter comes before the filter argument because optional parameters must come
        /// last.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigGetHostsByType(string sessionToken, out IEnumerable<Host> hosts, HostType hostType, bool loadClusterDetails = false, bool checkConnectedLocations = false);

        [OperationContract]
        AgentServiceReturn ConfigGetHostsByNames(string sessionToken, out IEnumerable<Host> hosts, List<string> hostNames, bool loadClusterDetails = false, bool checkConnectedLocations = false);
        #endregion

        #region BackupLocation
        /// <summary>
        /// getSubscriberCount defaults to false, so by default no subscriber count is computed.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigGetBackupLocationPool(string sessionToken, string backupLocationPoolId, out BackupLocationPool backupLocationPool, bool getSubscriberCount = false);

        /// <summary>
        /// A null isPrimary applies no primary or secondary filter. True or false restricts the
        /// result to that kind.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigGetBackupLocationPools(string sessionToken, out IEnumerable<BackupLocationPool> backupLocationPools, bool? isPrimary = null, bool getSubscriberCount = false);

        /// <summary>
        /// The pools returned are the ones after the upsert, not the input objects.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigUpsertBackupLocationPools(string sessionToken, IEnumerable<BackupLocationPool> backupLocationPools, out IEnumerable<BackupLocationPool> updatedBackupLocationPools);

        /// <summary>
        /// The out id names a matching pool that already exists.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigBackupLocationPoolExists(string sessionToken, BackupLocationPool backupLocationPool, out string existingBackupLocationPoolId);

        [OperationContract]
        AgentServiceReturn ConfigDeleteBackupLocationPools(string sessionToken, IEnumerable<string> backupLocationPoolIds);

        [OperationContract]
        AgentServiceReturn ConfigGetDashboardFlags(string sessionToken, out DashboardShortcuts shortcuts);
        
        /// <summary>
        /// The primary flag selects whether backupLocationPoolId is assigned as the primary or the
        /// secondary pool of each listed machine.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigUpdateVirtualMachinesBackupLocationPool(string sessionToken, IEnumerable<string> virtualMachinesToUpdate, string backupLocationPoolId, bool primary);

        /// <summary>
        /// The get flag selects between reading the dismissed flag and setting it.
        /// </summary>
        [OperationContract]
        AgentServiceReturn RetentionNotificationFlag(string sessionToken, bool get, out bool dismissed);
        #endregion

        #region Host
        [OperationContract]
        AgentServiceReturn ConfigGetHost(string sessionToken, string hostId, bool getHostDetailsOnly, out Host host);

        /// <summary>
        /// The result is keyed by int rather than by host name.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigHostExists(string sessionToken, List<string> hostNames, out Dictionary<int, Host> existingHosts);

        [OperationContract]
        AgentServiceReturn ConfigGetClusters(string sessionToken, List<string> hostNames, out IEnumerable<HostCluster> hostClusters);

        [OperationContract]
        AgentServiceReturn ConfigGetCluster(string sessionToken, string clusterId, out HostCluster hostCluster, bool getHosts = false);

        [OperationContract]
        AgentServiceReturn ConfigUpdateCluster(string sessionToken, HostClusterDei hostCluster, out bool success);

        /// <summary>
        /// ClusterType.Unknown (no type filter) is the default, so callers get clusters of every type unless they ask
        /// for one.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigGetClustersByType(string sessionToken, out IEnumerable<HostCluster> hostClusters, ClusterType clusterType = ClusterType.Unknown);

        /// <summary>
        /// This method handles creating either a standalone host as well as a cluster (and its associated hosts).
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigCreateHosts(string sessionToken, IEnumerable<HostDei> hosts, bool isStandAlone, bool isNewCluster, out IEnumerable<HostDei> createdHosts, HostClusterDei hostClusterDei = null);

        /// <summary>
        /// Success is reported both through the out flag and through ReturnResult.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigUpdateHosts(string sessionToken, IEnumerable<HostDei> hosts, out bool success);

        /// <summary>
        /// This method handles both the cleanup of existing vms from specified hosts as well as the deletion of the actual hosts
        /// as specified in the input parameters.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigDeleteHosts(string sessionToken, IEnumerable<string> hosts, IEnumerable<string> clusterIds, out bool success);

        /// <summary>
        /// This stores an authentication token against the host id given.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigSetHostAuthenticationToken(string sessionToken, string hostId, string authenticationToken);

        // Gets the VM details
        [OperationContract]
        AgentServiceReturn ConfigGetVirtualMachine(string sessionToken, List<string> virtualMachineDbIds, out List<VirtualMachine> virtualMachines);
        
        /// <summary>
        /// This operation takes no filter and returns all virtual machines.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigGetVirtualMachines(string sessionToken, out IEnumerable<VirtualMachine> virtualMachines);

        [OperationContract]
        AgentServiceReturn ConfigGetVirtualMachineSchedules(string sessionToken, string virtualMachineDbId, out IEnumerable<BackupSchedule> backupSchedules);

        // Used to retrieve the sandbox restore settings for a given virtual machine.
        [OperationContract]
        AgentServiceReturn ConfigGetVirtualMachineSandboxRestoreSettings(string sessionToken, string virtualMachineDbId, out IEnumerable<SandboxRestoreSetting> sandboxRestoreSettings);

        // This returns the list of retention policies that are available.
        [OperationContract]
        AgentServiceReturn ConfigGetAllAvailableRetentionPolicies(string sessionToken, out List<RetentionPolicy> policies);

        /// <summary>
        /// Each RetentionPolicyUpdate in the list describes one change.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigUpdateRetentionPolicies(string sessionToken, List<RetentionPolicyUpdate> retentionPolicyUpdates, out bool success);

        // This returns the list of retention policies that are available.
        [OperationContract]
        AgentServiceReturn ConfigGetAvailableBackupRetentionPolicies(string sessionToken, out IEnumerable<int> policies, bool secondary = true);

        /// <summary>
        /// Using the virtual machine dei data, this method creates a VirtualMachine entry for each item and associates 
        /// it with the machine hosting the VM. The virtual machine configuration ids are then returned in the hostVmIdentifiers
        /// out parameter.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigCreateVirtualMachines(string sessionToken, IEnumerable<VirtualMachineDei> virtualMachines, out IEnumerable<KeyValuePair<string, HostVmIdentifier>> hostVmIdentifiers);

        /// <summary>
        /// The dictionary is keyed by string, and each entry holds the backup settings for that
        /// key.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigUpsertVirtualMachineBackupSettings(string sessionToken, Dictionary<string, VirtualMachineBackupSettingsDei> virtualMachineBackupSettingsDei);

        /// <summary>
        /// Machines to delete are named by ClusterVmIdentifier rather than by a plain id.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigDeleteVirtualMachine(string sessionToken, IEnumerable<ClusterVmIdentifier> clusterVmIdentifiers, out bool success);

        #region Sandbox Restore
        /// <summary>
        /// This operation returns every reset flag, with no filter.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigGetResetFlags(string sessionToken, out IEnumerable<ResetFlag> resetFlags);

        /// <summary>
        /// This method upserts one or more ResetFlag settings. Only the properties marked as true will be updated.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigUpsertResetFlagPermissionGranted(string sessionToken, IEnumerable<ClusterHostVmIdentifier> clusterVmIdentifiers, bool upsertPrimaryLocation, bool upsertSecondaryLocation, bool resetFlagPermissionGranted, bool resetRequired);

        /// <summary>
        /// Whole ResetFlag objects are upserted here, unlike
        /// ConfigUpsertResetFlagPermissionGranted, which takes only the flags to change.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigUpsertResetFlags(string sessionToken, IEnumerable<ResetFlag> resetFlags);

        /// <summary>
        /// This method handles one or more ResetParameter objects
        ///  by upserting either the primary location details, or the secondary and resetFlagsParameters.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigUpsertResetParameters(string sessionToken, IEnumerable<ResetParameters> resetParameters, bool resetPermissionGranted);
        #endregion

        /// <summary>
        /// Both retention values apply alike to every id in virtualMachineDbIds.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigUpsertVirtualMachineBackupRetentionSettings(string sessionToken, IEnumerable<string> virtualMachineDbIds, int localRetention, int offsiteRetention);

        /// <summary>
        /// The same excluded drive list is applied to every listed machine.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigUpsertVirtualMachineExcludedDrives(string sessionToken, IEnumerable<string> virtualMachineDbIds, IEnumerable<string> excludedDrives);

        /// <summary>
        /// This method updates one or backup location for one or more virtual machines.
        /// If the primary or offsite pool ids parameter is populated for a given id, it also unassigns this id from
        /// any other VMs.
        /// Note that:
        /// 1) Entries added to both primaryPools and offsitePools could overwrite previosuly assigned location pools if
        /// no entries are found in the unassign parameter to unassign them.
        /// 2) Entries added to both the primaryPools and offsitePools parameters will have the location pool assigned to 
        /// all the corresponding virtual machines (if found in the database).
        /// 3) Entries in the unassign parameter will cause the location pool to be unassigned from the corresponding virtual
        /// machines.
        /// 4) If the deletedPools parameter contains an id, all entries that match it in both primaryPools and offsitePools will be
        /// automatically removed.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigUpsertVirtualMachinesBackupLocation(string sessionToken, Dictionary<string, List<string>> primaryPools, Dictionary<string, List<string>> offsitePools, List<string> deletedPools, List<string> unassignPrimaryIds, List<string> unassignOffsiteIds);

        /// <summary>
        /// As with the location pools, both schedules and unassignScheduleIds are keyed by string,
        /// with a list of strings as each value.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigUpsertVirtualMachinesBackupSchedules(string sessionToken, Dictionary<string, List<string>> schedules, List<string> deletedSchedules, Dictionary<string, List<string>> unassignScheduleIds);

        /// <summary>
        /// subscriptions is keyed by SandboxRestoreSetting itself, so the key type's equality
        /// decides which entries match.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigGetSandboxRestoreSettings(string sessionToken, out IEnumerable<SandboxRestoreSetting> sandboxRestoreSettings, out Dictionary<SandboxRestoreSetting, List<VirtualMachine>> subscriptions, bool getSubscriberCount);

        /// <summary>
        /// The result comes back in an out parameter named backupSchedule, but its type is
        /// SandboxRestoreSetting.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigGetSandboxRestoreSettingSchedule(string sessionToken, string sandboxRestoreSettingId, out SandboxRestoreSetting backupSchedule, out Dictionary<SandboxRestoreSetting, List<VirtualMachine>> subscriptions, bool getSubscriberCount);

        /// <summary>
        /// This returns two id lists, one for the settings created and one for the backup schedules
        /// created.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigCreateSandboxRestoreSettings(string sessionToken, IEnumerable<SandboxRestoreSetting> sandboxRestoreSettings, out IEnumerable<string> sandboxRestoreSettingIds, out IEnumerable<string> backupScheduleIds);

        [OperationContract]
        AgentServiceReturn ConfigUpdateSandboxRestoreSettings(string sessionToken, IEnumerable<SandboxRestoreSetting> sandboxRestoreSettings, out bool success);

        [OperationContract]
        AgentServiceReturn ConfigDeleteSandboxRestoreSettings(string sessionToken, IEnumerable<SandboxRestoreSetting> sandboxRestoreSettings, out bool success);

        /// <summary>
        /// The out parameter returns the id of a matching setting that already exists.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigSandboxRestoreSettingExists(string sessionToken, SandboxRestoreSetting sandboxRestoreSetting, out string sandboxRestoreSettingId);

        /// <summary>
        /// deletedSandboxRestoreSettings passes whole objects, while the location-pool variant
        /// passes ids.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigUpsertVirtualMachinesSandboxRestoreSettings(string sessionToken, Dictionary<string, List<string>> assign, Dictionary<string, List<string>> unassign, List<SandboxRestoreSetting> deletedSandboxRestoreSettings);

        // Gets the master encryption key
        [OperationContract]
        AgentServiceReturn ConfigGetMasterEncryptionKey(string sessionToken, out MasterEncryptionKey masterEncryptionKey);        

        // Sets the master encryption key
        [OperationContract]
        AgentServiceReturn ConfigSetMasterEncryptionKey(string sessionToken, string masterEncryptionKey, out bool success);

        // Delete a master encryption key
        [OperationContract]
        AgentServiceReturn ConfigDeleteMasterEncryptionKey(string sessionToken, string masterEncryptionKeyId, out bool success);
       
        /// <summary>
        /// subscriptions is keyed by BackupSchedule, so lookups depend on that type's equality.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigGetBackupSchedule(string sessionToken, string id, out BackupSchedule backupSchedule, out Dictionary<BackupSchedule, List<VirtualMachine>> subscriptions, bool getSubscriberCount);

        // This returns the virtual machines using the backup schedule
        [OperationContract]
        AgentServiceReturn ConfigGetSubscribers(string sessionToken, string id, out IEnumerable<VirtualMachine> virtualMachines);

        /// <summary>
        /// enabledOnly together with jobOperationType narrows which schedules are returned.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigGetSchedules(string sessionToken, bool enabledOnly, JobOperationType jobOperationType, out IEnumerable<BackupSchedule> backupSchedules, out Dictionary<BackupSchedule, List<VirtualMachine>> subscriptions, bool getSubscriberCount);

        /// <summary>
        /// The ids come back in the out parameter scheduleIds.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigCreateBackupSchedules(string sessionToken, IEnumerable<BackupSchedule> backupSchedules, out IEnumerable<string> scheduleIds);

        // Determines if an existing backup schedule exists
        [OperationContract]
        AgentServiceReturn ConfigBackupScheduleExists(string sessionToken, BackupSchedule backupSchedule, out string scheduleId);

        /// <summary>
        /// Success is reported both through the out flag and through ReturnResult.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigUpdateBackupSchedules(string sessionToken, IEnumerable<BackupSchedule> backupSchedules, out bool success);
        #endregion

        #region Global
        /// <summary>
        /// ConfigGetGlobalValue and ConfigGetGlobal share the same signature. Only their names tell
        /// them apart.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigGetGlobalValue(string sessionToken, string name, out Global global);

        [OperationContract]
        AgentServiceReturn ConfigSetGlobalValue(string sessionToken, Global global, out bool success);

        [OperationContract]
        AgentServiceReturn ConfigGetGlobal(string sessionToken, string name, out Global global);

        /// <summary>
        /// The state getter and setter work on a bool stored under the given name.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigGetGlobalState(string sessionToken, string name, out bool state);

        [OperationContract]
        AgentServiceReturn ConfigSetGlobalState(string sessionToken, string name, bool state, out bool success);

        /// <summary>
        /// This deletes the global stored under the given name.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigDeleteGlobal(string sessionToken, string name);
        #endregion

        #region NotificationSettings
        /// <summary>
        /// The notification type is a plain int, not an enum.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigGetNotificationSettings(string sessionToken, int notificationType, out NotificationSetting notificationSetting);

        /// <summary>
        /// Email and event-log settings are created together, and each gets its own id back.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigCreateNotificationSetting(string sessionToken, NotificationSetting emailNotificationSetting, NotificationSetting eventLogNotificationSetting, out string emailNotificationSettingsId, out string eventLogNotificationSettingsId);

        /// <summary>
        /// Email and event-log settings are updated together in a single call.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigUpdateNotificationSetting(string sessionToken, NotificationSetting emailNotificationSetting, NotificationSetting eventLogNotificationSetting, out bool success);
        #endregion

        #region BackupLocation
        /// <summary>
        /// This fetches one backup location by its id, not a pool.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ConfigGetBackupLocation(string sessionToken, string backupLocationId, out BackupLocation backupLocation);
        #endregion
    }
}
