/*
 * Declares the agent's configuration contract, which reads and writes hosts, clusters, virtual
 * machines, backup location pools, schedules, retention policies, sandbox restore settings, reset
 * flags, globals, notification settings and the master encryption key. Each member is a WCF
 * operation, so arguments go out in the request and every out parameter comes back in the reply.
 * Most operations report status through a plain ServiceReturn and return data through out
 * parameters, though some use ServiceReturn<T> or a bare value instead. Only some operations take
 * a session token. The using aliases pin names like Host and BackupLocation to the
 * Vmb.SharedContracts types, because an alias is resolved before any type with the same name in an
 * imported namespace.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.DataVerification;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Security;
using Lannoto.Contracts.Data.Services;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Reset;
using System.Collections.Generic;
using System.ServiceModel;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using BackupLocationPool = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool;
using BackupSchedule = Lannoto.Vmb.SharedContracts.Data.Config.BackupSchedule;
using ClusterHostVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.ClusterHostVmIdentifier;
using ClusterType = Lannoto.Vmb.SharedContracts.Data.HostManagement.ClusterType;
using ClusterVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.ClusterVmIdentifier;
using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;
using HostCluster = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostCluster;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using HostVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.HostVmIdentifier;
using ResetFlag = Lannoto.Vmb.SharedContracts.Data.Config.ResetFlag;
using VirtualMachine = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;

namespace Lannoto.Services.Agent.Interface
{
    /// <summary>
    /// WCF contract for the agent's configuration store. Operations that take the session token
    /// first need a registered connection before they are used. Changing a signature
    /// changes the wire contract, so clients must be regenerated.
    /// </summary>
    [ServiceContract]
    public interface IAgentConfiguration
    {
        /// <summary>
        /// By default only includeVirtualMachines is true. C# writes default values into each
        /// caller when it compiles, so changing a default here only affects callers rebuilt against
        /// this interface.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigGetHosts(out IEnumerable<Host> hosts, bool loadClusterDetails = false, bool checkConnectedLocations = false, bool includeRestoreHost = false, bool includeVirtualMachines = true);

        /// <summary>
        /// Unlike ConfigGetHosts, the list comes back inside the generic ServiceReturn instead of
        /// an out parameter, and it is typed as HostBase rather than Host.
        /// </summary>
        [OperationContract]
        ServiceReturn<IEnumerable<HostBase>> ConfigGetHostsBase(bool includeRestoreHost = false);

        /// <summary>
        /// This is a filtered form of ConfigGetHosts that has no checkConnectedLocations or
        /// includeVirtualMachines options.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigGetHostsByType(out IEnumerable<Host> hosts, HostType hostType, bool loadClusterDetails = false, bool includeRestoreHost = false);

        /// <summary>
        /// The pool is looked up by its string id, and subscriber counting is off unless the caller
        /// asks for it.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigGetBackupLocationPool(string backupLocationPoolId, out BackupLocationPool backupLocationPool, bool getSubscriberCount = false);


        /// <summary>
        /// isPrimary is a nullable bool, so null is a third state, separate from true and false,
        /// and it is what callers get when they leave the argument out.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigGetBackupLocationPools(out IEnumerable<BackupLocationPool> backupLocationPools, bool? isPrimary = null, bool getSubscriberCount = false);

        /// <summary>
        /// Arguments are serialized into the request, so the service cannot change the caller's
        /// objects; the stored result reaches the caller only through updatedBackupLocationPools.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigUpsertBackupLocationPools(IEnumerable<BackupLocationPool> backupLocationPools, out IEnumerable<BackupLocationPool> updatedBackupLocationPools);

        /// <summary>
        /// The result is reported as an id string through the out parameter, not as a bool.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigBackupLocationPoolExists(BackupLocationPool backupLocationPool, out string existingBackupLocationPoolId);

        /// <summary>
        /// Pools are deleted by id only, so the caller must already hold the ids, for example from
        /// ConfigGetBackupLocationPools.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigDeleteBackupLocationPools(IEnumerable<string> backupLocationPoolIds);

        [OperationContract]
        ServiceReturn ConfigGetDashboardFlags(out DashboardShortcuts shortcuts);

        /// <summary>
        /// There are seven optional parameters, and autoConfigBrief defaults to null. A caller that
        /// sets one late argument by position must also pass every argument before it, or use named
        /// arguments.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigToggleDefaultBackupLocationPool(string backupLocationPoolId, bool isPrimary, bool isDefault, bool fromAutoConfiguration = false, Lannoto.Contracts.Dto.AutoConfigurationSettingsBrief autoConfigBrief = null, bool skipConfigSync = false, bool fromCP = false);

        /// <summary>
        /// backupLocationPoolsArePrimary applies to the whole batch, so primary and non-primary
        /// priorities need separate calls.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigBackupLocationPoolsBackupPriorities(IEnumerable<BackupLocationPoolBackupPriority> backupLocationPoolsBackupPriority, bool backupLocationPoolsArePrimary = false);

        /// <summary>
        /// dismissed is an out parameter, so the service must assign it on every call, whichever
        /// way get is set.
        /// </summary>
        [OperationContract]
        ServiceReturn RetentionNotificationFlag(string sessionToken, bool get, out bool dismissed);

        [OperationContract]
        ServiceReturn<HostBase> ConfigGetHostBase(string hostId);

        /// <summary>
        /// The names go in as a list, but the matches come back keyed by int rather than by host
        /// name.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigHostExists(string sessionToken, List<string> hostNames, out Dictionary<int, Host> existingHosts);

        /// <summary>
        /// The host comes back inside ServiceReturn&lt;Host&gt; instead of through an out
        /// parameter.
        /// </summary>
        [OperationContract]
        ServiceReturn<Host> ConfigHostExistsByAddress(string sessionToken, string hostAddress, bool includeRestoreHost);

        /// <summary>
        /// Returns the base type HostClusterBase. For WCF to serialize it, the concrete types
        /// must be known to the serializer.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigGetClusters(string sessionToken, List<string> hostNames, out IEnumerable<HostClusterBase> hostClusters);

        /// <summary>
        /// getHosts defaults to false.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigGetCluster(string sessionToken, string clusterId, out HostCluster hostCluster, bool getHosts = false);

        /// <summary>
        /// The write takes a HostClusterDei, while ConfigGetCluster returns a HostCluster, so a
        /// cluster read here cannot be passed straight back.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigUpdateCluster(string sessionToken, HostClusterDei hostCluster, out bool success);

        /// <summary>
        /// This operation returns the list directly, with no ServiceReturn, so the caller gets no
        /// status object alongside it. It takes no session token, and ClusterType.Unknown is the
        /// default filter.
        /// </summary>
        [OperationContract]
        IEnumerable<HostCluster> ConfigGetClustersByType(ClusterType clusterType = ClusterType.Unknown);

        /// <summary>
        /// The created hosts come back in createdHosts. hostClusterDei is optional and defaults to
        /// null.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigCreateHosts(string sessionToken, IEnumerable<HostDei> hosts,
            bool isStandAlone, bool isNewCluster, out IEnumerable<HostDei> createdHosts, HostClusterDei hostClusterDei = null);

        /// <summary>
        /// This is one of the host reads that takes no session token.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigGetHostDetailsOnly(string hostId, out Host host);

        /// <summary>
        /// There are two status values here, the ServiceReturn and the out bool success, and
        /// callers need to check both.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigUpdateHosts(string sessionToken, IEnumerable<HostDei> hosts, out bool success);

        /// <summary>
        /// This changes the address of a single host, while ConfigUpdateHosts takes a batch.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigUpdateHostAddress(string sessionToken, HostDei host, out bool success);

        /// <summary>
        /// Hosts and clusters are removed by id in one request, as two separate sequences.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigDeleteHosts(string sessionToken, IEnumerable<string> hosts, IEnumerable<string> clusterIds, out bool success);

        /// <summary>
        /// This is the single-host form of ConfigDeleteHosts and has no cluster list.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigDeleteHost(string sessionToken, string hostId, out bool success);

        /// <summary>
        /// The token is sent as a plain string argument, and no value comes back apart from the
        /// ServiceReturn.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigSetHostAuthenticationToken(string sessionToken, string hostId, string authenticationToken);

        [OperationContract]
        ServiceReturn ConfigGetBackupAgentByHost(string sessionToken, string hostId, out BackupAgent backupAgent);

        /// <summary>
        /// This mirrors ConfigSetHostAuthenticationToken, but is keyed by backup agent id.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigSetBackupAgentAuthenticationToken(string sessionToken, string backupAgentId, string authenticationToken);

        /// <summary>
        /// A list of database ids goes in, and a list of machines comes out, even though the name
        /// is singular.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigGetVirtualMachine(string sessionToken, List<string> virtualMachineDbIds, out List<VirtualMachine> virtualMachines);

        /// <summary>
        /// The existence answer is the bool inside ServiceReturn&lt;bool&gt;.
        /// </summary>
        [OperationContract]
        ServiceReturn<bool> ConfigVirtualMachineExists(string sessionToken, string virtualMachineDbId);

        /// <summary>
        /// The machines come back typed as VirtualMachineBase, not as the VirtualMachine type
        /// returned by ConfigGetVirtualMachine.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigGetVirtualMachines(string sessionToken, out IEnumerable<VirtualMachineBase> virtualMachines);

        [OperationContract]
        ServiceReturn ConfigGetVirtualMachineSchedules(string sessionToken, string virtualMachineDbId,
            out IEnumerable<BackupSchedule> backupSchedules);

        [OperationContract]
        ServiceReturn ConfigGetVirtualMachineSandboxRestoreSettings(string sessionToken, string virtualMachineDbId,
            out IEnumerable<SandboxRestoreSetting> sandboxRestoreSettings);

        [OperationContract]
        ServiceReturn ConfigGetAllAvailableRetentionPolicies(string sessionToken, out List<RetentionPolicy> policies);

        /// <summary>
        /// Updates, upserts and deletions travel as three separate lists in one request. The two
        /// trailing flags default to false.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigUpdateRetentionPolicies(string sessionToken, List<RetentionPolicyUpdate> retentionPolicyUpdates, List<RetentionPolicy> policiesToUpsert, List<RetentionPolicy> policiesToDelete, SecurityChallengeCredentials securityChallengeCredentials, out bool success, bool validateKeyAutoConfig = false, bool skipValidation = false);

        /// <summary>
        /// When triggerConfigSync is true, a configuration sync is pushed after the machines are
        /// created.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigCreateVirtualMachines(IEnumerable<VirtualMachineDei> virtualMachines, bool triggerConfigSync, out IEnumerable<KeyValuePair<string, HostVmIdentifier>> hostVmIdentifiers);

        /// <summary>
        /// This operation takes only host ids and no session token.
        /// </summary>
        [OperationContract]
        ServiceReturn SetFreewareRetention(IEnumerable<string> hostIds);

        /// <summary>
        /// The settings are keyed by string id, so a duplicate key cannot occur in one request.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigUpsertVirtualMachineBackupSettings(Dictionary<string, VirtualMachineBackupSettingsDei> virtualMachineBackupSettingsDei, bool syncConfiguration);

        [OperationContract]
        ServiceReturn ConfigUpdateApplicationConsistent(string sessionToken, List<string> lannotoVirtualMachineRefs,
            bool enabledBoolean);

        [OperationContract]
        ServiceReturn ConfigDeleteVirtualMachine(string sessionToken,
            IEnumerable<ClusterVmIdentifier> clusterVmIdentifiers, out bool success);

        [OperationContract]
        ServiceReturn ConfigGetResetFlags(out IEnumerable<ResetFlag> resetFlags);

        /// <summary>
        /// One call applies the same four boolean values to every identifier passed in.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigUpsertResetFlagPermissionGranted(IEnumerable<ClusterHostVmIdentifier> clusterHostVmIdentifiers, bool upsertPrimaryLocation, bool upsertSecondaryLocation, bool resetFlagPermissionGranted, bool resetRequired, bool syncConfig);

        [OperationContract]
        ServiceReturn ConfigUpsertResetFlags(IEnumerable<ResetFlag> resetFlags);

        /// <summary>
        /// resetPermissionGranted applies to every entry in resetParameters.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigUpsertResetParameters(IEnumerable<Lannoto.Contracts.Dto.ResetParametersUiBrief> resetParameters, bool resetPermissionGranted);

        /// <summary>
        /// Retention counts are plain ints with no range enforced by the contract.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigUpsertVirtualMachineBackupRetentionSettings(string sessionToken, string virtualMachineDbId, int localRetention, int offsiteRetention);

        /// <summary>
        /// This is the batch form of the operation above: one pair of retention counts and one
        /// GfsArchivalPolicy apply to every listed machine id.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigUpsertVirtualMachineBackupRetentionSettingsWithGfs(
            string sessionToken,
            IEnumerable<string> virtualMachineDbIds,
            int localRetention,
            int offsiteRetention,
            GfsArchivalPolicy gfsArchivalPolicy);

        /// <summary>
        /// The same excluded-drive list is applied to every listed machine id.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigUpsertVirtualMachineExcludedDrives(string sessionToken,
            IEnumerable<string> virtualMachineDbIds, IEnumerable<string> excludedDrives);

        /// <summary>
        /// Assignments, unassignments and deletions for primary and offsite pools go in one request
        /// as string-keyed maps and id lists.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigUpsertVirtualMachinesBackupLocation(Dictionary<string, List<string>> primaryPools, Dictionary<string, List<string>> offsitePools, List<string> deletedPools, List<string> unassignPrimaryIds, Dictionary<string, List<string>> unassignVmsFromOffsitePools, bool syncConfig);

        /// <summary>
        /// skipSyncConfig is optional and defaults to false, while the other arguments must all be
        /// passed.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigUpsertVirtualMachinesBackupSchedules(string sessionToken, Dictionary<string, List<string>> schedules, List<string> deletedSchedules, Dictionary<string, List<string>> unassignScheduleIds, bool skipSyncConfig = false);

        /// <summary>
        /// The subscriptions map is keyed by SandboxRestoreSetting. After deserialization the keys
        /// are new instances, so lookups with a separately obtained setting only match if that type
        /// defines value equality.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigGetSandboxRestoreSettings(string sessionToken, out IEnumerable<SandboxRestoreSetting> sandboxRestoreSettings,
            out Dictionary<SandboxRestoreSetting, List<VirtualMachineBase>> subscriptions, bool getSubscriberCount);

        [OperationContract]
        ServiceReturn ConfigGetSandboxRestoreSettingSchedule(string sessionToken, string sandboxRestoreSettingId, out SandboxRestoreSetting backupSchedule,
            out Dictionary<SandboxRestoreSetting, List<VirtualMachineBase>> subscriptions, bool getSubscriberCount);

        /// <summary>
        /// Two id sequences come back, one for the settings and one for schedules.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigCreateSandboxRestoreSettings(string sessionToken,
            IEnumerable<SandboxRestoreSetting> sandboxRestoreSettings, out IEnumerable<string> sandboxRestoreSettingIds,
            out IEnumerable<string> backupScheduleIds);

        [OperationContract]
        ServiceReturn ConfigUpdateSandboxRestoreSettings(string sessionToken,
            IEnumerable<SandboxRestoreSetting> sandboxRestoreSettings, out bool success);

        [OperationContract]
        ServiceReturn ConfigDeleteSandboxRestoreSettings(string sessionToken,
            IEnumerable<SandboxRestoreSetting> sandboxRestoreSettings, out bool success);

        [OperationContract]
        ServiceReturn ConfigSandboxRestoreSettingExists(string sessionToken,
            SandboxRestoreSetting sandboxRestoreSetting, out string sandboxRestoreSettingId);

        /// <summary>
        /// Assigning, unassigning and deleting settings all happen in one request.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigUpsertVirtualMachinesSandboxRestoreSettings(string sessionToken, Dictionary<string, List<string>> assign, Dictionary<string, List<string>> unassign, List<SandboxRestoreSetting> deletedSandboxRestoreSettings);

        /// <summary>
        /// This takes no session token.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigGetMasterEncryptionKey(out MasterEncryptionKey masterEncryptionKey);

        [OperationContract]
        ServiceReturn ConfigTestMasterEncryptionKey(string sessionToken, string masterEncryptionKey, out bool isMatch);

        [OperationContract]
        ServiceReturn ConfigPreVerifySecurityChallengeCredentials(string sessionToken, SecurityChallengeCredentials securityChallengeCredentials, out bool success);

        /// <summary>
        /// verifySecurityChallenge is a separate flag, so the credentials argument and whether it
        /// is checked are chosen independently.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigSetMasterEncryptionKey(string masterEncryptionKey, SecurityChallengeCredentials securityChallengeCredentials, bool verifySecurityChallenge, out bool success);

        /// <summary>
        /// As with the sandbox reads, the subscriptions map is keyed by BackupSchedule instances
        /// created by deserialization.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigGetBackupSchedule(string sessionToken, string id, out BackupSchedule backupSchedule,
            out Dictionary<BackupSchedule, List<VirtualMachineBase>> subscriptions, bool getSubscriberCount);

        [OperationContract]
        ServiceReturn ConfigGetSubscribers(string sessionToken, string id,
            out IEnumerable<VirtualMachineBase> virtualMachines);

        /// <summary>
        /// enabledOnly and jobOperationType are required filters, not optional ones.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigGetSchedules(string sessionToken, bool enabledOnly, JobOperationType jobOperationType,
            out IEnumerable<BackupSchedule> backupSchedules,
            out Dictionary<BackupSchedule, List<VirtualMachineBase>> subscriptions, bool getSubscriberCount);

        [OperationContract]
        ServiceReturn ConfigCreateBackupSchedules(string sessionToken, IEnumerable<BackupSchedule> backupSchedules,
            out IEnumerable<string> scheduleIds);

        [OperationContract]
        ServiceReturn ConfigBackupScheduleExists(string sessionToken, BackupSchedule backupSchedule, out string scheduleId);

        /// <summary>
        /// skipConfigSync is optional and defaults to false.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigUpdateBackupSchedules(string sessionToken, IEnumerable<BackupSchedule> backupSchedules, out bool success, bool skipConfigSync = false);

        [OperationContract]
        ServiceReturn ConfigGetGlobalValue(string sessionToken, string name, out Global global);

        [OperationContract]
        ServiceReturn ConfigSetGlobalValue(string sessionToken, Global global, out bool success);

        /// <summary>
        /// This has the same parameters as ConfigGetGlobalValue, but it is a separate operation on
        /// the wire.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigGetGlobal(string sessionToken, string name, out Global global);

        /// <summary>
        /// This takes no session token, unlike ConfigSetGlobalState.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigGetGlobalState(string name, out bool state);

        [OperationContract]
        ServiceReturn ConfigSetGlobalState(string sessionToken, string name, bool state, out bool success);

        [OperationContract]
        ServiceReturn ConfigDeleteGlobal(string sessionToken, string name);

        /// <summary>
        /// notificationType is a plain int, so the contract accepts any value.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigGetNotificationSettings(int notificationType, out NotificationSetting notificationSetting);

        /// <summary>
        /// The email and event-log settings are created together, and each one's id comes back in
        /// its own out parameter.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigCreateNotificationSetting(NotificationSetting emailNotificationSetting, NotificationSetting eventLogNotificationSetting, out string emailNotificationSettingsId, out string eventLogNotificationSettingsId);

        [OperationContract]
        ServiceReturn ConfigUpdateNotificationSetting(NotificationSetting emailNotificationSetting, NotificationSetting eventLogNotificationSetting, out bool success);

        [OperationContract]
        ServiceReturn ConfigGetBackupLocation(string sessionToken, string backupLocationId, out BackupLocation backupLocation);

        [OperationContract]
        ServiceReturn ResetAllVirtualMachineTemplates(string sessionToken);

        [OperationContract]
        ServiceReturn<bool> ConfigDataGetDataVerificationSettings(string sessionToken);

        /// <summary>
        /// maxConcurrency is a plain int with no range enforced by the contract, and the same holds
        /// for the offsite variant below.
        /// </summary>
        [OperationContract]
        ServiceReturn SetHostMaxConcurrency(string sessionToken, string hostId, int maxConcurrency);

        [OperationContract]
        ServiceReturn SetHostMaxOffsiteConcurrency(string sessionToken, string hostId, int maxConcurrency);

        [OperationContract]
        ServiceReturn ConfigGetOffsiteCopySettings(out OffsiteCopySetting offsiteCopySetting);

        [OperationContract]
        ServiceReturn ConfigSetMultipleOffsiteCopiesEnabled(bool multipleOffsiteCopiesEnabled);

        [OperationContract]
        ServiceReturn ConfigGetAssignedOffsitePoolsForVm(string virtualMachineId, out List<string> offsitePoolIds);

        /// <summary>
        /// The credentials brief is optional and defaults to null, and validateCreds defaults to
        /// false.
        /// </summary>
        [OperationContract]
        ServiceReturn ConfigTurnOffAutoConfiguration(out bool success, bool validateCreds = false, Lannoto.Contracts.Dto.SecurityChallengeCredentialsBrief securityChallengeCredentialsBrief = null);

        [OperationContract]
        ServiceReturn ConfigUpdateAutoConfiguration(Lannoto.Contracts.Dto.UpdateAutoConfigSettingsRequestBrief autoconfigSettingsRequestBrief, out bool success);

        /// <summary>
        /// Both trailing flags default to false.
        /// </summary>
        [OperationContract]
        ServiceReturn UpsertRetentionPoliciesAutoConfig(Lannoto.Contracts.Dto.UpdateRetentionPoliciesRequestBrief updateRetentionPoliciesRequestBrief, out bool success, bool validateEncKey = false, bool skipValidation = false);
    }
}
