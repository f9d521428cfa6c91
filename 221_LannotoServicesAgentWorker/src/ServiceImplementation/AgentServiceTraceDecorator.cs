/*
 * Wraps one inner IAgentService in a WCF-hosted decorator that runs every operation inside a
 * ScopedTraceSource built from a single shared trace source. The constructor stores the tracer and
 * then builds the inner service through a factory while a scope is open, so construction runs
 * under the same tracing scope as later calls. Each public method opens a new scope, casts the
 * inner service to one narrower agent interface, forwards every argument unchanged and returns the
 * inner result and out values as they are. The using block disposes the scope whether the inner
 * call returns or throws. The host keeps one instance for all clients and lets calls overlap, so
 * the two readonly fields are the only state that concurrent requests share.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Contracts.Data.CentralMonitoringConsole;
using Lannoto.Contracts.Data.Charts;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataVerification;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DriveManagement;
using Lannoto.Contracts.Data.DriveSharing;
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Installers;
using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Contracts.Data.LocationManagement;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Data.Security;
using Lannoto.Contracts.Data.Vmware;
using WelleRix.Contracts.Dto.AgentApi.Connector;
using Lannoto.Contracts.Mappers;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Interface.Data;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Vmb.SharedContracts.Data;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.InstantBoot;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Lannoto.Vmb.SharedContracts.Data.Reset;
using Lannoto.Vmb.SharedContracts.Data.VirtualDiskRestore;
using Lannoto.Contracts.Data.ProfileMigration;
using ActiveInstantBoot = Lannoto.Vmb.SharedContracts.Data.InstantBoot.ActiveInstantBoot;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using BackupLocationPool = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool;
using BackupSchedule = Lannoto.Vmb.SharedContracts.Data.Config.BackupSchedule;
using CannotUseLicenseKeyReason = Lannoto.Vmb.SharedContracts.Data.Licensing.CannotUseLicenseKeyReason;
using ClusterHostVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.ClusterHostVmIdentifier;
using ClusterType = Lannoto.Vmb.SharedContracts.Data.HostManagement.ClusterType;
using ClusterVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.ClusterVmIdentifier;
using FailedHostConnectionReason = Lannoto.Vmb.SharedContracts.Data.HostManagement.FailedHostConnectionReason;
using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;
using HostCluster = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostCluster;
using HostOperatingSystemType = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using HostVmBackupLocationIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.HostVmBackupLocationIdentifier;
using HostVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.HostVmIdentifier;
using Job = Lannoto.Vmb.SharedContracts.Data.Jobs.Job;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;
using LicenseDetails = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseDetails;
using LocalBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation;
using ResetFlag = Lannoto.Vmb.SharedContracts.Data.Config.ResetFlag;
using S3BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.S3BackupLocation;
using ServerBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.ServerBackupLocation;
using VirtualMachine = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;
using Cdp = Lannoto.Vmb.SharedContracts.Data.Cdp;
using ReplicationSummary = Lannoto.Contracts.Data.ReplicationSummary;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    /// <summary>
    /// InstanceContextMode.Single makes WCF send every client call to this one object, and
    /// ConcurrencyMode.Multiple lets those calls run on several threads at once without WCF
    /// serialising them. Because of that the class stores nothing per call in fields, and the inner
    /// service is reached from many threads together. MaxItemsInObjectGraph caps how many objects
    /// the data contract serializer will read or write in one message, so a request or reply whose
    /// object graph exceeds it fails in serialization and never reaches, or never leaves, these
    /// methods.
    /// </summary>
    [ServiceBehavior(
        InstanceContextMode = InstanceContextMode.Single,
        ConcurrencyMode = ConcurrencyMode.Multiple,
        MaxItemsInObjectGraph = 656360)]
    public class AgentServiceTraceDecorator : IAgentService
    {
        /// <summary>
        /// Shared by every call and never reassigned after construction. Each method wraps it in
        /// its own ScopedTraceSource, so all threads read the same reference while each request
        /// gets its own scope object.
        /// </summary>
        private readonly ITraceSource tracer;
        /// <summary>
        /// Receives every forwarded call. It is typed as IAgentService, yet each method casts it to
        /// a narrower interface first; an object that does not implement the interface a given
        /// method casts to makes that method throw InvalidCastException, raised inside the open
        /// trace scope and so still followed by the scope's disposal.
        /// </summary>
        private readonly IAgentService agentService;

        /// <summary>
        /// Takes a factory rather than a ready instance so the inner service is created only once
        /// the trace scope is open. The tracer is mandatory; the factory is invoked exactly once,
        /// here, and its result is kept for the life of the singleton instance.
        /// </summary>
        public AgentServiceTraceDecorator(ITraceSource tracer, Func<IAgentService> createAgentService)
        {
            // The null check runs before the factory, so a missing tracer fails at once without
            // building the inner service; every method later hands this same field to
            // ScopedTraceSource.
            this.tracer = tracer ?? throw new ArgumentNullException(nameof(tracer));

            // The scope is opened before the factory runs and disposed as soon as it returns, so
            // whatever the inner service does while being built runs under the same trace source
            // as later calls. If the factory throws, the scope is still disposed and the exception
            // leaves the constructor, so no decorator instance is produced.
            using (new ScopedTraceSource(this.tracer))
            {
                // The result is stored without further inspection; the first use of it is the
                // interface cast inside whichever forwarding method runs first.
                this.agentService = createAgentService();
            }
        }

        /// <summary>
        /// Every forwarding method follows this shape: open a scope on the shared tracer, cast to
        /// one interface, forward, return. The using block disposes the scope after the inner call
        /// returns or throws, so no scope outlives its request, even on failure. Here the cast
        /// targets the error-report interface, which GenerateErrorReport and
        /// GetNextErrorReportBytes also use.
        /// </summary>
        public ServiceReturn AbortErrorReport(string sessionToken)
        {
            // A fresh scope object is created per call, so concurrent requests allowed by
            // ConcurrencyMode.Multiple never share one; only the underlying tracer is common to
            // them.
            using (new ScopedTraceSource(this.tracer))
            {
                // The return value is produced inside the using block, so the scope is disposed
                // after the inner call has finished and its result has been captured, and before
                // the caller receives it.
                return ((IAgentErrorReport)agentService).AbortErrorReport(sessionToken);
            }
        }

        /// <summary>
        /// The job identifier goes through as given; no lookup or validation of jobId happens at
        /// this layer, so empty or unknown ids are handled entirely by the job-management
        /// implementation.
        /// </summary>
        public ServiceReturn AbortJob(string sessionToken, string jobId)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentJobManagement)agentService).AbortJob(sessionToken, jobId);
            }
        }

        /// <summary>
        /// Hands a single Job object to the job-management interface; this layer makes no copy, so
        /// the inner implementation works on the very instance the caller supplied.
        /// </summary>
        public ServiceReturn AddJob(string sessionToken, Job job)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentJobManagement)agentService).AddJob(sessionToken, job);
            }
        }

        /// <summary>
        /// List form of AddJob. The whole list goes to the inner service in one call, so how an
        /// empty or null list, or a failure partway through, is treated is decided there rather
        /// than by this decorator.
        /// </summary>
        public ServiceReturn AddJobList(string sessionToken, List<Job> jobs)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentJobManagement)agentService).AddJobList(sessionToken, jobs);
            }
        }

        /// <summary>
        /// The out parameter failureReason is bound straight to the inner call's out argument, so
        /// whatever the licensing implementation assigns is what the caller receives; if the inner
        /// call throws, the caller gets the exception and no reason.
        /// </summary>
        public ServiceReturn AddPerpetualLicense(string sessionToken, string signedLicenseKey,
            out CannotUseLicenseKeyReason failureReason)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentLicensing) agentService).AddPerpetualLicense(sessionToken, signedLicenseKey,
                    out failureReason);
            }
        }

        /// <summary>
        /// Subscription counterpart of AddPerpetualLicense: it takes a SubscriptionLicenseDetails
        /// object instead of a signed key string and reports a CannotUseLicenseKeyReason through
        /// the same out path.
        /// </summary>
        public ServiceReturn AddSubscriptionLicense(string sessionToken,
            SubscriptionLicenseDetails subscriptionLicenseDetails,
            out CannotUseLicenseKeyReason failureReason)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentLicensing) agentService).AddSubscriptionLicense(sessionToken, subscriptionLicenseDetails, out failureReason);
            }
        }

        /// <summary>
        /// Forwards the host, the signed key and the out reason together; the HostBase is passed on
        /// as received, so the same host object reaches the licensing layer.
        /// </summary>
        public ServiceReturn AssignLicenseKeyToHost(string sessionToken, HostBase host, string signedLicenseKey,
            out CannotUseLicenseKeyReason failureReason)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentLicensing) agentService).AssignLicenseKeyToHost(sessionToken, host, signedLicenseKey, out failureReason);
            }
        }

        /// <summary>
        /// Two separate lists, machines and hosts, plus one license key are forwarded in a single
        /// call; any pairing between the lists is up to the inner implementation. Unlike the host
        /// variant there is no out failure reason, so problems can only come back through the
        /// returned ServiceReturn or an exception.
        /// </summary>
        public ServiceReturn AssignLicenseKeyToVirtualMachines(string sessionToken,
            List<VirtualMachineDetailsForLicenseAssignment> virtualMachinesForAssigning,
            List<HostDetailsForLicenseAssignment> hostsForAssing, string licenseKey)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentLicensing) agentService).AssignLicenseKeyToVirtualMachines(sessionToken, virtualMachinesForAssigning, hostsForAssing, licenseKey);
            }
        }

        /// <summary>
        /// The authentication token in the out parameter comes straight from the connectivity
        /// interface; this layer neither stores nor inspects it, so repeated calls each receive
        /// whatever the inner service issues.
        /// </summary>
        public ServiceReturn Authenticate(string sessionToken, HostBase host, out string authenticationToken)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConnectivity) agentService).Authenticate(sessionToken, host, out authenticationToken);
            }
        }

        /// <summary>
        /// Unlike Authenticate, this form hands no token back to the caller; only the ServiceReturn
        /// returns.
        /// </summary>
        public ServiceReturn AuthenticateAndSaveBackupAgentToken(string sessionToken, HostBase host)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConnectivity)agentService).AuthenticateAndSaveBackupAgentToken(sessionToken, host);
            }
        }

        /// <summary>
        /// Opens an error query whose out queryToken is the handle that GetNewErrorMessages,
        /// GetNextErrorMessages, GetFullErrorMessages, GetFullErrorMessagesForJobs,
        /// GetErrorJobIdFromId and IsErrorHistoryQueryTokenValid take as input. The defaults for
        /// from, to and vmGuids here apply only to callers bound to this class; callers going
        /// through the interface get the interface's defaults, because C# takes optional values
        /// from the static type at the call site.
        /// </summary>
        public ServiceReturn BeginErrorMessageQuery(string sessionToken, out string queryToken,
            DateTime? from = null, DateTime? to = null, IEnumerable<string> vmGuids = null)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                // All three optional values are passed explicitly, so a null supplied at this
                // layer reaches the inner query unchanged; the inner method's own defaults never
                // apply through this path.
                return ((IAgentErrorHistory) agentService).BeginErrorMessageQuery(sessionToken, out queryToken, from, to, vmGuids);
            }
        }

        /// <summary>
        /// Job-history counterpart of BeginErrorMessageQuery. Its out queryToken feeds
        /// GetNewJobHistoryEntries, GetNextJobHistoryEntries, IsJobHistoryQueryTokenValid and
        /// EndJobHistoryQuery. Here from and to have no defaults, so every caller must pass them,
        /// even when passing null.
        /// </summary>
        public ServiceReturn BeginJobHistoryQuery(string sessionToken, out string queryToken, DateTime? from,
            DateTime? to, ArchivedJobQueryParameters parameters)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentHistory) agentService).BeginJobHistoryQuery(sessionToken, out queryToken, from, to, parameters);
            }
        }

        /// <summary>
        /// One of the few operations that take no sessionToken; it is keyed by an identifier
        /// string, and the AgentServiceSessionData comes back through out exactly as the
        /// connectivity layer produced it.
        /// </summary>
        public ServiceReturn CheckForPersistentSession(string identifier,
            out AgentServiceSessionData persistentSession)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConnectivity)agentService).CheckForPersistentSession(identifier, out persistentSession);
            }
        }

        /// <summary>
        /// The result travels inside ServiceReturn&lt;T&gt; rather than an out parameter. The fully
        /// qualified type name pins it to the Updates namespace, which has no using directive at
        /// the top. manualCheck is forwarded unchanged.
        /// </summary>
        public ServiceReturn<Lannoto.Contracts.Data.Updates.CheckForUpdateDetails> CheckForUpdate(string sessionToken, bool manualCheck)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentLicensing) agentService).CheckForUpdate(sessionToken, manualCheck);
            }
        }

        /// <summary>
        /// The corruption flag is assigned by the inner data-verification call and passed back
        /// regardless of what the ServiceReturn reports, so callers read both.
        /// </summary>
        public ServiceReturn CheckIfCorruptionDetected(string sessionToken, out bool corruptionDetected)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentDataVerification) agentService).CheckIfCorruptionDetected(sessionToken, out corruptionDetected);
            }
        }

        /// <summary>
        /// Existence check that reports the matching pool's id through the out string; the pool
        /// object is only relayed, so the rules for what counts as a match belong to the
        /// configuration implementation.
        /// </summary>
        public ServiceReturn ConfigBackupLocationPoolExists(string sessionToken,
            BackupLocationPool backupLocationPool,
            out string existingBackupLocationPoolId)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigBackupLocationPoolExists(sessionToken, backupLocationPool, out existingBackupLocationPoolId);
            }
        }

        /// <summary>
        /// The IEnumerable argument is handed on without being enumerated here, so any deferred
        /// work in a lazily built sequence runs when the inner service iterates it, not in this
        /// method.
        /// </summary>
        public ServiceReturn ConfigBackupLocationPoolsBackupPriorities(string sessionToken,
            IEnumerable<BackupLocationPoolBackupPriority> backupLocationPoolsBackupPriority)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigBackupLocationPoolsBackupPriorities(sessionToken, backupLocationPoolsBackupPriority);
            }
        }

        /// <summary>
        /// Schedule counterpart of ConfigBackupLocationPoolExists, returning the found schedule's
        /// id through scheduleId.
        /// </summary>
        public ServiceReturn ConfigBackupScheduleExists(string sessionToken,
            BackupSchedule backupSchedule, out string scheduleId)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigBackupScheduleExists(sessionToken, backupSchedule, out scheduleId);
            }
        }

        /// <summary>
        /// Creates several schedules in one call and returns their ids as a sequence; this layer
        /// does not pair output ids with input positions, so any ordering guarantee comes from the
        /// inner service.
        /// </summary>
        public ServiceReturn ConfigCreateBackupSchedules(string sessionToken,
            IEnumerable<BackupSchedule> backupSchedules, out IEnumerable<string> scheduleIds)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigCreateBackupSchedules(sessionToken, backupSchedules, out scheduleIds);
            }
        }

        /// <summary>
        /// hostClusterDei is the only optional argument and defaults to null; it is forwarded
        /// explicitly after the out createdHosts, matching the inner signature's order. The flags
        /// isStandAlone and isNewCluster pass through unchanged, so any check on how they combine
        /// happens in the configuration layer.
        /// </summary>
        public ServiceReturn ConfigCreateHosts(string sessionToken, IEnumerable<HostDei> hosts, bool isStandAlone,
            bool isNewCluster, out IEnumerable<HostDei> createdHosts, HostClusterDei hostClusterDei = null)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigCreateHosts(sessionToken, hosts, isStandAlone, isNewCluster, out createdHosts,
                    hostClusterDei);
            }
        }

        /// <summary>
        /// Creates the email and event-log settings in one call and hands back two ids, each
        /// through its own out parameter named after the setting it belongs to.
        /// </summary>
        public ServiceReturn ConfigCreateNotificationSetting(string sessionToken,
            NotificationSetting emailNotificationSetting, NotificationSetting eventLogNotificationSetting,
            out string emailNotificationSettingsId, out string eventLogNotificationSettingsId)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigCreateNotificationSetting(
                    sessionToken, emailNotificationSetting, eventLogNotificationSetting,
                    out emailNotificationSettingsId, out eventLogNotificationSettingsId);
            }
        }

        /// <summary>
        /// Returns two id sequences, one for the created sandbox restore settings and one for
        /// backup schedules, so a single create call yields both kinds of id for the caller to
        /// keep.
        /// </summary>
        public ServiceReturn ConfigCreateSandboxRestoreSettings(string sessionToken,
            IEnumerable<SandboxRestoreSetting> sandboxRestoreSettings, out IEnumerable<string> sandboxRestoreSettingIds,
            out IEnumerable<string> backupScheduleIds)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigCreateSandboxRestoreSettings(sessionToken, sandboxRestoreSettings, out sandboxRestoreSettingIds, out backupScheduleIds);
            }
        }

        /// <summary>
        /// The output pairs string keys with HostVmIdentifier values as KeyValuePair items in a
        /// sequence rather than a dictionary, so duplicate keys can be represented.
        /// triggerConfigSync is passed through as given.
        /// </summary>
        public ServiceReturn ConfigCreateVirtualMachines(string sessionToken,
            IEnumerable<VirtualMachineDei> virtualMachines, bool triggerConfigSync,
            out IEnumerable<KeyValuePair<string, HostVmIdentifier>> hostVmIdentifiers)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration)agentService).ConfigCreateVirtualMachines(sessionToken, virtualMachines,
                    triggerConfigSync, out hostVmIdentifiers);
            }
        }

        /// <summary>
        /// Reads the single verification flag as ServiceReturn&lt;bool&gt;;
        /// ConfigDataSetDataVerificationSettings, directly below, writes it.
        /// </summary>
        public ServiceReturn<bool> ConfigDataGetDataVerificationSettings(string sessionToken)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration)agentService).ConfigDataGetDataVerificationSettings(sessionToken);
            }
        }

        /// <summary>
        /// Writes the flag that ConfigDataGetDataVerificationSettings reads; the bool passes
        /// through without change.
        /// </summary>
        public ServiceReturn ConfigDataSetDataVerificationSettings(string sessionToken, bool backupHealthMonitorEnabled)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration)agentService).ConfigDataSetDataVerificationSettings(sessionToken,
                    backupHealthMonitorEnabled);
            }
        }

        /// <summary>
        /// Deletes pools by id only and has no out success flag, unlike ConfigDeleteHost and the
        /// other delete methods that follow.
        /// </summary>
        public ServiceReturn ConfigDeleteBackupLocationPools(string sessionToken,
            IEnumerable<string> backupLocationPoolIds)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigDeleteBackupLocationPools(sessionToken, backupLocationPoolIds);
            }
        }

        /// <summary>
        /// Removes a named global; the same name key is used by ConfigGetGlobal,
        /// ConfigGetGlobalState, ConfigGetGlobalValue and ConfigSetGlobalState.
        /// </summary>
        public ServiceReturn ConfigDeleteGlobal(string sessionToken, string name)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigDeleteGlobal(sessionToken, name);
            }
        }

        /// <summary>
        /// Single-host delete that reports through out success; ConfigDeleteHosts is the batch form
        /// and also takes cluster ids.
        /// </summary>
        public ServiceReturn ConfigDeleteHost(string sessionToken, string hostId, out bool success)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigDeleteHost(sessionToken, hostId, out success);
            }
        }

        /// <summary>
        /// Batch delete with host ids and cluster ids as separate sequences, and one success flag
        /// for the whole call rather than one per item.
        /// </summary>
        public ServiceReturn ConfigDeleteHosts(string sessionToken, IEnumerable<string> hosts, IEnumerable<string> clusterIds, out bool success)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigDeleteHosts(sessionToken, hosts, clusterIds, out success);
            }
        }

        /// <summary>
        /// Deletes sandbox restore settings by passing whole setting objects rather than ids, with
        /// one combined success flag.
        /// </summary>
        public ServiceReturn ConfigDeleteSandboxRestoreSettings(string sessionToken, IEnumerable<SandboxRestoreSetting> sandboxRestoreSettings, out bool success)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigDeleteSandboxRestoreSettings(sessionToken, sandboxRestoreSettings, out success);
            }
        }

        /// <summary>
        /// Takes a sequence of ClusterVmIdentifier values, so one call can remove several machines
        /// even though the name is singular; one success flag covers all of them.
        /// </summary>
        public ServiceReturn ConfigDeleteVirtualMachine(string sessionToken,
            IEnumerable<ClusterVmIdentifier> clusterVmIdentifiers, out bool success)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigDeleteVirtualMachine(sessionToken, clusterVmIdentifiers, out success);
            }
        }

        /// <summary>
        /// The policy list arrives through out as List&lt;RetentionPolicy&gt;, the same element
        /// type ConfigUpdateRetentionPolicies takes for upserts and deletions.
        /// </summary>
        public ServiceReturn ConfigGetAllAvailableRetentionPolicies(string sessionToken,
            out List<RetentionPolicy> policies)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetAllAvailableRetentionPolicies(sessionToken, out policies);
            }
        }

        /// <summary>
        /// Returns pool ids only, not pool objects; each id can be passed to
        /// ConfigGetBackupLocationPool for details.
        /// </summary>
        public ServiceReturn ConfigGetAssignedOffsitePoolsForVm(string sessionToken, string virtualMachineId,
            out List<string> offsitePoolIds)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetAssignedOffsitePoolsForVm(sessionToken, virtualMachineId, out offsitePoolIds);
            }
        }

        /// <summary>
        /// The out type is written fully qualified, pinning it to the BackupAgent type in the
        /// Contracts.Data.Config namespace.
        /// </summary>
        public ServiceReturn ConfigGetBackupAgentByHost(string sessionToken, string hostId, out Lannoto.Contracts.Data.Config.BackupAgent backupAgent)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetBackupAgentByHost(sessionToken, hostId, out backupAgent);
            }
        }

        /// <summary>
        /// BackupLocation here is the alias declared at the top, so the out value is the
        /// Vmb.SharedContracts Config type rather than any same-named type in the imported
        /// Contracts namespaces; the same alias governs every BackupLocation parameter below.
        /// </summary>
        public ServiceReturn ConfigGetBackupLocation(string sessionToken,
            string backupLocationId, out BackupLocation backupLocation)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration)agentService).ConfigGetBackupLocation(sessionToken, backupLocationId, out backupLocation);
            }
        }

        /// <summary>
        /// getSubscriberCount defaults to false and is forwarded after the out argument, keeping
        /// the inner method's order; a caller that omits it sends false explicitly rather than
        /// relying on the inner method's default.
        /// </summary>
        public ServiceReturn ConfigGetBackupLocationPool(string sessionToken, string backupLocationPoolId,
            out BackupLocationPool backupLocationPool, bool getSubscriberCount = false)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetBackupLocationPool(sessionToken, backupLocationPoolId,
                    out backupLocationPool, getSubscriberCount);
            }
        }

        /// <summary>
        /// isPrimary is a nullable bool, and null, true and false all reach the inner call as
        /// given, so a null filter is not turned into either value here; getSubscriberCount
        /// defaults to false.
        /// </summary>
        public ServiceReturn ConfigGetBackupLocationPools(string sessionToken,
            out IEnumerable<BackupLocationPool> backupLocationPools, bool? isPrimary = null, bool getSubscriberCount = false)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetBackupLocationPools(sessionToken, out backupLocationPools, isPrimary, getSubscriberCount);
            }
        }

        /// <summary>
        /// Returns the schedule and a subscriptions dictionary keyed by BackupSchedule objects, so
        /// lookups in it depend on that type's equality rules rather than on an id string.
        /// getSubscriberCount has no default here.
        /// </summary>
        public ServiceReturn ConfigGetBackupSchedule(string sessionToken, string id,
            out BackupSchedule backupSchedule, out Dictionary<BackupSchedule, List<VirtualMachineBase>> subscriptions,
            bool getSubscriberCount)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetBackupSchedule(sessionToken, id, out backupSchedule, out subscriptions, getSubscriberCount);
            }
        }

        /// <summary>
        /// getHosts defaults to false, so a caller bound to this class that omits it forwards
        /// false.
        /// </summary>
        public ServiceReturn ConfigGetCluster(string sessionToken, string clusterId,
            out HostCluster hostCluster, bool getHosts = false)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetCluster(sessionToken, clusterId, out hostCluster, getHosts);
            }
        }

        /// <summary>
        /// Looks clusters up by host names and returns them as the IHostCluster interface, unlike
        /// ConfigGetCluster and ConfigGetClustersByType, which return the concrete HostCluster.
        /// </summary>
        public ServiceReturn ConfigGetClusters(string sessionToken, List<string> hostNames,
            out IEnumerable<IHostCluster> hostClusters)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetClusters(sessionToken, hostNames, out hostClusters);
            }
        }

        /// <summary>
        /// default(ClusterType) is the enum's zero value, so a caller that omits clusterType
        /// forwards whichever member is numbered zero.
        /// </summary>
        public ServiceReturn ConfigGetClustersByType(string sessionToken,
            out IEnumerable<HostCluster> hostClusters, ClusterType clusterType = default(ClusterType))
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetClustersByType(sessionToken, out hostClusters, clusterType);
            }
        }

        /// <summary>
        /// Read with no arguments beyond the session token; the DashboardShortcuts value comes back
        /// through out.
        /// </summary>
        public ServiceReturn ConfigGetDashboardFlags(string sessionToken, out DashboardShortcuts shortcuts)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetDashboardFlags(sessionToken, out shortcuts);
            }
        }

        /// <summary>
        /// ConfigGetGlobal and ConfigGetGlobalValue have identical signatures, a name in and a
        /// Global out, yet route to different members of the configuration interface; keeping both
        /// lets each reach its own inner method.
        /// </summary>
        public ServiceReturn ConfigGetGlobal(string sessionToken, string name, out Global global)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetGlobal(sessionToken, name, out global);
            }
        }

        /// <summary>
        /// Boolean view of a named global; ConfigSetGlobalState writes the same kind of value.
        /// </summary>
        public ServiceReturn ConfigGetGlobalState(string sessionToken, string name, out bool state)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetGlobalState(sessionToken, name, out state);
            }
        }

        /// <summary>
        /// Second Global reader with the same signature as ConfigGetGlobal; it goes to
        /// ConfigGetGlobalValue on the inner service, not ConfigGetGlobal.
        /// </summary>
        public ServiceReturn ConfigGetGlobalValue(string sessionToken, string name, out Global global)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetGlobalValue(sessionToken, name, out global);
            }
        }

        /// <summary>
        /// getHostDetailsOnly comes before the out host here, unlike the trailing optional flags
        /// elsewhere, and is forwarded in the same position.
        /// </summary>
        public ServiceReturn ConfigGetHost(string sessionToken, string hostId, bool getHostDetailsOnly, out Host host)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetHost(sessionToken, hostId, getHostDetailsOnly, out host);
            }
        }

        /// <summary>
        /// Returns a HostBase wrapped in ServiceReturn&lt;T&gt; instead of a Host through out, so
        /// this path yields the base type only.
        /// </summary>
        public ServiceReturn<HostBase> ConfigGetHostBase(string sessionToken, string hostId)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetHostBase(sessionToken, hostId);
            }
        }

        /// <summary>
        /// Returns a list of HostBase with no filter arguments at all; ConfigGetHostsBase adds
        /// includeRestoreHost.
        /// </summary>
        public ServiceReturn<List<HostBase>> ConfigGetHostDetailsOnly(string sessionToken)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetHostDetailsOnly(sessionToken);
            }
        }

        /// <summary>
        /// Four optional flags follow the out sequence. includeVirtualMachines is the only one that
        /// defaults to true, so a caller that omits every flag forwards true for it and false for
        /// the other three.
        /// </summary>
        public ServiceReturn ConfigGetHosts(string sessionToken, out IEnumerable<Host> hosts,
            bool loadClusterDetails = false, bool checkConnectedLocations = false, bool includeRestoreHost = false, bool includeVirtualMachines = true)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetHosts(sessionToken, out hosts, loadClusterDetails, checkConnectedLocations, includeRestoreHost, includeVirtualMachines);
            }
        }

        /// <summary>
        /// Omitting includeRestoreHost forwards false; the base-type hosts come back in
        /// ServiceReturn&lt;T&gt;.
        /// </summary>
        public ServiceReturn<IEnumerable<HostBase>> ConfigGetHostsBase(string sessionToken, bool includeRestoreHost = false)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetHostsBase(sessionToken, includeRestoreHost);
            }
        }

        /// <summary>
        /// The required hostNames list sits after the out hosts parameter and before the two
        /// optional flags; C# requires optional parameters last, so any new required parameter must
        /// go before those flags.
        /// </summary>
        public ServiceReturn ConfigGetHostsByNames(string sessionToken, out IEnumerable<Host> hosts,
            List<string> hostNames, bool loadClusterDetails = false, bool checkConnectedLocations = false)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetHostsByNames(sessionToken, out hosts, hostNames, loadClusterDetails, checkConnectedLocations);
            }
        }

        /// <summary>
        /// Base-type counterpart of ConfigGetHostsByType; HostType is the Vmb.SharedContracts
        /// Config alias from the top.
        /// </summary>
        public ServiceReturn<IEnumerable<HostBase>> ConfigGetHostsBaseByType(string sessionToken,
            HostType hostType, bool includeRestoreHost = false)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetHostsBaseByType(sessionToken, hostType, includeRestoreHost);
            }
        }

        /// <summary>
        /// Filters by HostType; both trailing flags default to false and are forwarded explicitly.
        /// </summary>
        public ServiceReturn ConfigGetHostsByType(string sessionToken, out IEnumerable<Host> hosts,
            HostType hostType, bool loadClusterDetails = false, bool includeRestoreHost = false)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetHostsByType(sessionToken, out hosts, hostType, loadClusterDetails, includeRestoreHost);
            }
        }

        /// <summary>
        /// Relays the MasterEncryptionKey object through out; this layer keeps no copy of it
        /// between calls.
        /// </summary>
        public ServiceReturn ConfigGetMasterEncryptionKey(string sessionToken,
            out MasterEncryptionKey masterEncryptionKey)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetMasterEncryptionKey(sessionToken, out masterEncryptionKey);
            }
        }

        /// <summary>
        /// notificationType is a plain int, so any integer, including zero or a negative value,
        /// reaches the inner service, which decides what it selects.
        /// </summary>
        public ServiceReturn ConfigGetNotificationSettings(string sessionToken,
            int notificationType, out NotificationSetting notificationSetting)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetNotificationSettings(sessionToken, notificationType, out notificationSetting);
            }
        }

        /// <summary>
        /// Returns the OffsiteCopySetting through out with no filter arguments.
        /// </summary>
        public ServiceReturn ConfigGetOffsiteCopySettings(string sessionToken, out OffsiteCopySetting offsiteCopySetting)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetOffsiteCopySettings(sessionToken, out offsiteCopySetting);
            }
        }

        /// <summary>
        /// Reads all reset flags; ConfigUpsertResetFlags writes the same ResetFlag type, aliased at
        /// the top to the Vmb.SharedContracts Config type.
        /// </summary>
        public ServiceReturn ConfigGetResetFlags(string sessionToken, out IEnumerable<ResetFlag> resetFlags)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetResetFlags(sessionToken, out resetFlags);
            }
        }

        /// <summary>
        /// Like ConfigGetSchedules, it returns both the settings and a dictionary keyed by
        /// SandboxRestoreSetting objects whose values are lists of VirtualMachineBase; key lookups
        /// rely on that type's equality.
        /// </summary>
        public ServiceReturn ConfigGetSandboxRestoreSettings(string sessionToken, out IEnumerable<SandboxRestoreSetting> sandboxRestoreSettings, out Dictionary<SandboxRestoreSetting, List<VirtualMachineBase>> subscriptions, bool getSubscriberCount)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetSandboxRestoreSettings(sessionToken, out sandboxRestoreSettings, out subscriptions, getSubscriberCount);
            }
        }

        /// <summary>
        /// Returns one SandboxRestoreSetting, found by sandboxRestoreSettingId, together with the
        /// same kind of subscriptions dictionary; getSubscriberCount must be passed.
        /// </summary>
        public ServiceReturn ConfigGetSandboxRestoreSettingSchedule(string sessionToken, string sandboxRestoreSettingId, out SandboxRestoreSetting backupSchedule, out Dictionary<SandboxRestoreSetting, List<VirtualMachineBase>> subscriptions, bool getSubscriberCount)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetSandboxRestoreSettingSchedule(sessionToken, sandboxRestoreSettingId, out backupSchedule, out subscriptions, getSubscriberCount);
            }
        }

        /// <summary>
        /// enabledOnly and jobOperationType narrow the schedules returned; getSubscriberCount has
        /// no default here, unlike in ConfigGetBackupLocationPool, so every caller states it.
        /// </summary>
        public ServiceReturn ConfigGetSchedules(string sessionToken, bool enabledOnly,
            JobOperationType jobOperationType, out IEnumerable<BackupSchedule> backupSchedules,
            out Dictionary<BackupSchedule, List<VirtualMachineBase>> subscriptions, bool getSubscriberCount)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetSchedules(sessionToken, enabledOnly, jobOperationType, out backupSchedules, out subscriptions, getSubscriberCount);
            }
        }

        /// <summary>
        /// Takes one id and returns VirtualMachineBase items linked to it; what kind of object the
        /// id names is left to the inner service.
        /// </summary>
        public ServiceReturn ConfigGetSubscribers(string sessionToken, string id,
            out IEnumerable<VirtualMachineBase> virtualMachines)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetSubscribers(sessionToken, id, out virtualMachines);
            }
        }

        /// <summary>
        /// Takes a list of database ids and returns a list of VirtualMachine objects, so the
        /// singular name covers a batch lookup.
        /// </summary>
        public ServiceReturn ConfigGetVirtualMachine(string sessionToken,
            List<string> virtualMachineDbIds, out List<VirtualMachine> virtualMachines)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetVirtualMachine(sessionToken, virtualMachineDbIds, out virtualMachines);
            }
        }

        /// <summary>
        /// Returns every virtual machine as VirtualMachineBase with no filter; GetVirtualMachine
        /// further down has the same shape but routes to the summary interface.
        /// </summary>
        public ServiceReturn ConfigGetVirtualMachines(string sessionToken,
            out IEnumerable<VirtualMachineBase> virtualMachines)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetVirtualMachines(sessionToken, out virtualMachines);
            }
        }

        /// <summary>
        /// Per-machine lookup of sandbox restore settings by database id.
        /// </summary>
        public ServiceReturn ConfigGetVirtualMachineSandboxRestoreSettings(string sessionToken,
            string virtualMachineDbId, out IEnumerable<SandboxRestoreSetting> sandboxRestoreSettings)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetVirtualMachineSandboxRestoreSettings(sessionToken, virtualMachineDbId, out sandboxRestoreSettings);
            }
        }

        /// <summary>
        /// Per-machine lookup of backup schedules by database id; writes go through
        /// ConfigUpsertVirtualMachinesBackupSchedules.
        /// </summary>
        public ServiceReturn ConfigGetVirtualMachineSchedules(string sessionToken,
            string virtualMachineDbId, out IEnumerable<BackupSchedule> backupSchedules)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigGetVirtualMachineSchedules(sessionToken, virtualMachineDbId, out backupSchedules);
            }
        }

        /// <summary>
        /// Matches a list of host names and returns existing hosts in a Dictionary keyed by int;
        /// what that int stands for is set by the inner service, and this layer only relays the
        /// dictionary.
        /// </summary>
        public ServiceReturn ConfigHostExists(string sessionToken, List<string> hostNames,
            out Dictionary<int, Host> existingHosts)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigHostExists(sessionToken, hostNames, out existingHosts);
            }
        }

        /// <summary>
        /// Looks a host up by address and returns it in ServiceReturn&lt;Host&gt;;
        /// includeRestoreHost is required here rather than optional as in ConfigGetHostsBase.
        /// </summary>
        public ServiceReturn<Host> ConfigHostExistsByAddress(string sessionToken, string hostAddress, bool includeRestoreHost)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigHostExistsByAddress(sessionToken, hostAddress, includeRestoreHost);
            }
        }

        /// <summary>
        /// Relays the credentials object and returns the outcome in success; several write methods
        /// below take the same SecurityChallengeCredentials type.
        /// </summary>
        public ServiceReturn ConfigPreVerifySecurityChallengeCredentials(string sessionToken,
            SecurityChallengeCredentials securityChallengeCredentials, out bool success)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigPreVerifySecurityChallengeCredentials(sessionToken, securityChallengeCredentials, out success);
            }
        }

        /// <summary>
        /// Existence check for a sandbox restore setting that returns its id, following the same
        /// pattern as ConfigBackupScheduleExists.
        /// </summary>
        public ServiceReturn ConfigSandboxRestoreSettingExists(string sessionToken,
            SandboxRestoreSetting sandboxRestoreSetting, out string sandboxRestoreSettingId)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigSandboxRestoreSettingExists(sessionToken, sandboxRestoreSetting, out sandboxRestoreSettingId);
            }
        }

        /// <summary>
        /// The token string is handed only to the inner call; nothing here records it.
        /// </summary>
        public ServiceReturn ConfigSetBackupAgentAuthenticationToken(string sessionToken,
            string backupAgentId,
            string authenticationToken)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigSetBackupAgentAuthenticationToken(sessionToken, backupAgentId, authenticationToken);
            }
        }

        /// <summary>
        /// Writes the boolean form of a named global and reports success; ConfigGetGlobalState
        /// reads it.
        /// </summary>
        public ServiceReturn ConfigSetGlobalState(string sessionToken, string name, bool state,
            out bool success)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigSetGlobalState(sessionToken, name, state, out success);
            }
        }

        /// <summary>
        /// Takes a whole Global object rather than a separate name and value, unlike
        /// ConfigSetGlobalState.
        /// </summary>
        public ServiceReturn ConfigSetGlobalValue(string sessionToken, Global global, out bool success)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigSetGlobalValue(sessionToken, global, out success);
            }
        }

        /// <summary>
        /// Host counterpart of ConfigSetBackupAgentAuthenticationToken, keyed by host id.
        /// </summary>
        public ServiceReturn ConfigSetHostAuthenticationToken(string sessionToken, string hostId,
            string authenticationToken)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigSetHostAuthenticationToken(sessionToken, hostId, authenticationToken);
            }
        }

        /// <summary>
        /// The key string, the credentials and the verifySecurityChallenge flag go to the inner
        /// call together; reading the key back through ConfigGetMasterEncryptionKey yields a
        /// MasterEncryptionKey object, not a string.
        /// </summary>
        public ServiceReturn ConfigSetMasterEncryptionKey(string sessionToken,
            string masterEncryptionKey, SecurityChallengeCredentials securityChallengeCredentials,
            bool verifySecurityChallenge, out bool success)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigSetMasterEncryptionKey(sessionToken, masterEncryptionKey, securityChallengeCredentials, verifySecurityChallenge, out success);
            }
        }

        /// <summary>
        /// One flag in and no out value, so only the ServiceReturn reports the result.
        /// </summary>
        public ServiceReturn ConfigSetMultipleOffsiteCopiesEnabled(string sessionToken, bool multipleOffsiteCopiesEnabled)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigSetMultipleOffsiteCopiesEnabled(sessionToken, multipleOffsiteCopiesEnabled);
            }
        }

        /// <summary>
        /// Sends a candidate key to the inner service and returns the comparison result in isMatch.
        /// </summary>
        public ServiceReturn ConfigTestMasterEncryptionKey(string sessionToken,
            string masterEncryptionKey, out bool isMatch)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigTestMasterEncryptionKey(sessionToken, masterEncryptionKey, out isMatch);
            }
        }

        /// <summary>
        /// isPrimary and isDefault travel together as adjacent bools; swapping them at a call site
        /// would still compile, so argument order matters.
        /// </summary>
        public ServiceReturn ConfigToggleDefaultBackupLocationPool(string sessionToken, string backupLocationPoolId, bool isPrimary,
            bool isDefault)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigToggleDefaultBackupLocationPool(sessionToken, backupLocationPoolId, isPrimary, isDefault);
            }
        }

        /// <summary>
        /// Applies one boolean to a whole list of virtual machine references in a single call.
        /// </summary>
        public ServiceReturn ConfigUpdateApplicationConsistent(string sessionToken,
            List<string> lannotoVirtualMachineRefs, bool enabledBoolean)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigUpdateApplicationConsistent(sessionToken, lannotoVirtualMachineRefs, enabledBoolean);
            }
        }

        /// <summary>
        /// Batch update with one success flag; ConfigCreateBackupSchedules is the create path and
        /// returns ids instead.
        /// </summary>
        public ServiceReturn ConfigUpdateBackupSchedules(string sessionToken,
            IEnumerable<BackupSchedule> backupSchedules, out bool success)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigUpdateBackupSchedules(sessionToken, backupSchedules, out success);
            }
        }

        /// <summary>
        /// Updates a cluster from a HostClusterDei, the same type ConfigCreateHosts accepts as its
        /// optional cluster argument.
        /// </summary>
        public ServiceReturn ConfigUpdateCluster(string sessionToken, HostClusterDei hostCluster,
            out bool success)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigUpdateCluster(sessionToken, hostCluster, out success);
            }
        }

        /// <summary>
        /// Single-host address update; ConfigUpdateHosts below updates several hosts from the same
        /// HostDei type.
        /// </summary>
        public ServiceReturn ConfigUpdateHostAddress(string sessionToken, HostDei host, out bool success)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigUpdateHostAddress(sessionToken, host, out success);
            }
        }

        /// <summary>
        /// Batch host update with one success flag for all hosts.
        /// </summary>
        public ServiceReturn ConfigUpdateHosts(string sessionToken, IEnumerable<HostDei> hosts, out bool success)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigUpdateHosts(sessionToken, hosts, out success);
            }
        }

        /// <summary>
        /// Update counterpart of ConfigCreateNotificationSetting: the same two settings go in, but
        /// a single success flag comes out instead of two ids.
        /// </summary>
        public ServiceReturn ConfigUpdateNotificationSetting(string sessionToken,
            NotificationSetting emailNotificationSetting, NotificationSetting eventLogNotificationSetting,
            out bool success)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigUpdateNotificationSetting(
                    sessionToken, emailNotificationSetting, eventLogNotificationSetting, out success);
            }
        }

        /// <summary>
        /// Sends three lists at once, updates, upserts and deletions, along with the credentials
        /// object. This layer applies none of them and passes them in this order, so the order in
        /// which they take effect is the inner service's.
        /// </summary>
        public ServiceReturn ConfigUpdateRetentionPolicies(string sessionToken,
            List<RetentionPolicyUpdate> retentionPolicyUpdates, List<RetentionPolicy> policiesToUpsert,
            List<RetentionPolicy> policiesToDelete, SecurityChallengeCredentials securityChallengeCredentials, out bool success)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigUpdateRetentionPolicies(sessionToken, retentionPolicyUpdates, policiesToUpsert, policiesToDelete, securityChallengeCredentials, out success);
            }
        }

        /// <summary>
        /// Update path for sandbox restore settings, with the same single-flag pattern as the other
        /// batch updates.
        /// </summary>
        public ServiceReturn ConfigUpdateSandboxRestoreSettings(string sessionToken,
            IEnumerable<SandboxRestoreSetting> sandboxRestoreSettings, out bool success)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigUpdateSandboxRestoreSettings(sessionToken, sandboxRestoreSettings, out success);
            }
        }

        /// <summary>
        /// The inner service's view of the pools after the upsert comes back through
        /// updatedBackupLocationPools, separate from the input sequence, which this layer leaves as
        /// it was.
        /// </summary>
        public ServiceReturn ConfigUpsertBackupLocationPools(string sessionToken,
            IEnumerable<BackupLocationPool> backupLocationPools, out IEnumerable<BackupLocationPool> updatedBackupLocationPools)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigUpsertBackupLocationPools(sessionToken, backupLocationPools, out updatedBackupLocationPools);
            }
        }

        /// <summary>
        /// Five booleans follow the identifiers and are passed in the same order; swapping two of
        /// them at a call site still compiles, so keeping the order matters.
        /// </summary>
        public ServiceReturn ConfigUpsertResetFlagPermissionGranted(string sessionToken, IEnumerable<ClusterHostVmIdentifier> clusterVmIdentifiers, bool upsertPrimaryLocation, bool upsertSecondaryLocation,
            bool resetFlagPermissionGranted, bool resetRequired, bool syncConfig)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigUpsertResetFlagPermissionGranted(sessionToken, clusterVmIdentifiers, upsertPrimaryLocation, upsertSecondaryLocation, resetFlagPermissionGranted, resetRequired, syncConfig);
            }
        }

        /// <summary>
        /// Writes ResetFlag values; ConfigGetResetFlags reads them.
        /// </summary>
        public ServiceReturn ConfigUpsertResetFlags(string sessionToken,
            IEnumerable<ResetFlag> resetFlags)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigUpsertResetFlags(sessionToken, resetFlags);
            }
        }

        /// <summary>
        /// Upserts a sequence of reset parameters with one permission flag for the whole sequence.
        /// </summary>
        public ServiceReturn ConfigUpsertResetParameters(string sessionToken, IEnumerable<ResetParameters> resetParameters,
            bool resetPermissionGranted)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigUpsertResetParameters(sessionToken, resetParameters, resetPermissionGranted);
            }
        }

        /// <summary>
        /// localRetention and offsiteRetention are plain ints forwarded without range checks here;
        /// any rule on zero or negative counts lives in the inner service.
        /// </summary>
        public ServiceReturn ConfigUpsertVirtualMachineBackupRetentionSettings(string sessionToken,
            IEnumerable<string> virtualMachineDbIds, int localRetention, int offsiteRetention, SecurityChallengeCredentials securityChallengeCredentials)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigUpsertVirtualMachineBackupRetentionSettings(sessionToken, virtualMachineDbIds, localRetention, offsiteRetention, securityChallengeCredentials);
            }
        }

        /// <summary>
        /// Same retention pair as the method above, but it takes a GfsArchivalPolicy, resolved
        /// through the Cdp namespace alias, in place of security challenge credentials.
        /// </summary>
        public ServiceReturn ConfigUpsertVirtualMachineBackupRetentionSettingsWithGfs(string sessionToken, IEnumerable<string> virtualMachineDbIds, int localRetention, int offsiteRetention, Cdp.GfsArchivalPolicy gfsArchivalPolicy)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigUpsertVirtualMachineBackupRetentionSettingsWithGfs(sessionToken, virtualMachineDbIds, localRetention, offsiteRetention, gfsArchivalPolicy);
            }
        }


        /// <summary>
        /// Dictionary keyed by string whose values are VirtualMachineBackupSettingsDei;
        /// syncConfiguration is forwarded unchanged.
        /// </summary>
        public ServiceReturn ConfigUpsertVirtualMachineBackupSettings(string sessionToken,
            Dictionary<string, VirtualMachineBackupSettingsDei> virtualMachineBackupSettingsDei,
            bool syncConfiguration)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration)agentService).ConfigUpsertVirtualMachineBackupSettings(sessionToken,
                    virtualMachineBackupSettingsDei, syncConfiguration);
            }
        }

        /// <summary>
        /// Sends machine ids and excluded drives as two separate sequences in one call.
        /// </summary>
        public ServiceReturn ConfigUpsertVirtualMachineExcludedDrives(string sessionToken,
            IEnumerable<string> virtualMachineDbIds, IEnumerable<string> excludedDrives)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigUpsertVirtualMachineExcludedDrives(sessionToken, virtualMachineDbIds, excludedDrives);
            }
        }

        /// <summary>
        /// Six collection arguments, three of them of the same Dictionary&lt;string,
        /// List&lt;string&gt;&gt; type, plus syncConfig. Because primaryPools, offsitePools and
        /// unassignVmsFromOffsitePools share a type, swapping two of them compiles silently, so
        /// call sites must keep this order.
        /// </summary>
        public ServiceReturn ConfigUpsertVirtualMachinesBackupLocation(string sessionToken,
            Dictionary<string, List<string>> primaryPools,
            Dictionary<string, List<string>> offsitePools,
            List<string> deletedPools,
            List<string> unassignPrimaryIds,
            Dictionary<string, List<string>> unassignVmsFromOffsitePools, bool syncConfig)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigUpsertVirtualMachinesBackupLocation(sessionToken, primaryPools, offsitePools, deletedPools, unassignPrimaryIds, unassignVmsFromOffsitePools, syncConfig);
            }
        }

        /// <summary>
        /// Assignments and unassignments as string-to-list dictionaries and deletions as a list,
        /// with no sync flag, unlike the backup location variant above.
        /// </summary>
        public ServiceReturn ConfigUpsertVirtualMachinesBackupSchedules(string sessionToken,
            Dictionary<string, List<string>> schedules,
            List<string> deletedSchedules,
            Dictionary<string, List<string>> unassignScheduleIds)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigUpsertVirtualMachinesBackupSchedules(sessionToken,
                    schedules, deletedSchedules, unassignScheduleIds);
            }
        }

        /// <summary>
        /// assign and unassign share a type and sit next to each other, so their order must be
        /// kept; deleted settings go as objects rather than ids.
        /// </summary>
        public ServiceReturn ConfigUpsertVirtualMachinesSandboxRestoreSettings(string sessionToken,
            Dictionary<string, List<string>> assign, Dictionary<string, List<string>> unassign, List<SandboxRestoreSetting> deletedSandboxRestoreSettings)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ConfigUpsertVirtualMachinesSandboxRestoreSettings(sessionToken, assign, unassign, deletedSandboxRestoreSettings);
            }
        }

        /// <summary>
        /// Forwards the host, parent path and folder name to the file-system interface; the
        /// resulting path comes back through newFolderPath from the inner service rather than being
        /// combined here.
        /// </summary>
        public ServiceReturn CreateNewDirectory(string sessionToken, Host host, string parentPath,
            string folderName,
            out string newFolderPath)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentFileSystem) agentService).CreateNewDirectory(sessionToken, host, parentPath, folderName, out newFolderPath);
            }
        }

        /// <summary>
        /// Removes a virtual machine through the host-environment interface, taking Host and
        /// VirtualMachine objects rather than ids.
        /// </summary>
        public ServiceReturn DeleteVirtualMachine(string sessionToken, Host host,
            VirtualMachine virtualMachine)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentHostEnvironment) agentService).DeleteVirtualMachine(sessionToken, host, virtualMachine);
            }
        }

        /// <summary>
        /// disableCdp defaults to false and is forwarded explicitly.
        /// </summary>
        public ServiceReturn DisableReplication(string sessionToken,
            List<VirtualMachineDei> virtualMachineIdentifiers, bool disableCdp = false)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentReplication) agentService).DisableReplication(sessionToken, virtualMachineIdentifiers, disableCdp);
            }
        }

        /// <summary>
        /// Per-host errors come back in a SortedList keyed by string, so iterating it yields
        /// entries in ascending key order; updateVmNamesInConfig and isManuallyTriggered go through
        /// unchanged.
        /// </summary>
        public ServiceReturn DiscoverAndInsertVirtualMachines(string sessionToken,
            List<string> hostIds, out SortedList<string, ErrorMessage> hostErrors, bool updateVmNamesInConfig,
            bool isManuallyTriggered)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentVirtualMachineSummary) agentService).DiscoverAndInsertVirtualMachines(sessionToken, hostIds, out hostErrors, updateVmNamesInConfig, isManuallyTriggered);
            }
        }

        /// <summary>
        /// Starts from one HostBase and returns a list of full Host objects through out.
        /// </summary>
        public ServiceReturn DiscoverEnvironment(string sessionToken, HostBase host, out List<Host> hosts)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentHostEnvironment) agentService).DiscoverEnvironment(sessionToken, host, out hosts);
            }
        }

        /// <summary>
        /// version is a DateTime passed through as is, alongside the machine system id and cluster
        /// id.
        /// </summary>
        public ServiceReturn DismissAffectedVirtualMachine(string sessionToken,
            string virtualMachineSystemId, string clusterId, DateTime version)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentDataVerification) agentService).DismissAffectedVirtualMachine(sessionToken, virtualMachineSystemId, clusterId, version);
            }
        }

        /// <summary>
        /// Last step of the job-history query sequence begun by BeginJobHistoryQuery, taking the
        /// same queryToken.
        /// </summary>
        public ServiceReturn EndJobHistoryQuery(string sessionToken, string queryToken)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentHistory) agentService).EndJobHistoryQuery(sessionToken, queryToken);
            }
        }

        /// <summary>
        /// exchangeSessionToken is the Guid that ExchangeItemLevelRestoreInitializeStreamV7 returns
        /// through out; the count comes back as an int.
        /// </summary>
        public ServiceReturn ExchangeItemLevelResotreGetCurrentMailboxCount(string sessionToken,
            Host host,
            System.Guid exchangeSessionToken, out int currentMailboxCount)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentExchangeItemLevelRestore) agentService).ExchangeItemLevelResotreGetCurrentMailboxCount(sessionToken, host,
                    exchangeSessionToken, out currentMailboxCount);
            }
        }

        /// <summary>
        /// success is an out parameter placed before the exchangeSessionToken argument, and the
        /// forwarded call keeps that order.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreCancelExtraction(string sessionToken,
            Host host,
            out bool success, System.Guid exchangeSessionToken)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentExchangeItemLevelRestore) agentService).ExchangeItemLevelRestoreCancelExtraction(sessionToken, host, out success,
                    exchangeSessionToken);
            }
        }

        /// <summary>
        /// Takes only the host, with no session Guid, unlike most of the Exchange methods, so it is
        /// not tied to one Guid-identified session at this layer.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreDispose(string sessionToken, Host host,
            out bool success)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentExchangeItemLevelRestore) agentService).ExchangeItemLevelRestoreDispose(sessionToken, host, out success);
            }
        }

        /// <summary>
        /// Extracts to the given path within the Guid-identified session; success comes back
        /// through out.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreExtract(string sessionToken, Host host,
            string path,
            out bool success, System.Guid exchangeSessionToken)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentExchangeItemLevelRestore) agentService).ExchangeItemLevelRestoreExtract(sessionToken, host, path, out success, exchangeSessionToken);
            }
        }

        /// <summary>
        /// Returns an ExchangeExtractionProgress for the given session through out.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreGetExtractionProgress(string sessionToken,
            Host host,
            out ExchangeExtractionProgress exchangeExtractionProgress, System.Guid exchangeSessionToken)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentExchangeItemLevelRestore) agentService).ExchangeItemLevelRestoreGetExtractionProgress(sessionToken, host,
                    out exchangeExtractionProgress, exchangeSessionToken);
            }
        }

        /// <summary>
        /// Takes an ExchangeItemID, the same type ExchangeQueueExtractItems accepts in a list, and
        /// returns the full ExchangeEmail.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreGetFullEmail(string sessionToken, Host host,
            ExchangeItemID e,
            out ExchangeEmail exchangeEmail, System.Guid exchangeSessionToken)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentExchangeItemLevelRestore) agentService).ExchangeItemLevelRestoreGetFullEmail(sessionToken, host, e, out exchangeEmail, exchangeSessionToken);
            }
        }

        /// <summary>
        /// Opens an Exchange restore session and returns the Guid that the session-scoped Exchange
        /// methods take as exchangeSessionToken. Its thirteen inputs, the backup drive path,
        /// timestamp, EDB location, encryption flag and password among them, pass straight through;
        /// the password goes only to the inner call.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreInitializeStreamV7(string sessionToken,
            Host host,
            string restoreAdditionalInformation, string vmSystemGuid, string backupDrivePath, string customerId,
            DateTime timestamp, string edbLocation, bool encrypted, string password, bool isHyperV,
            BackupLocation backupLocation, string clusterId, out System.Guid exchangeSessionToken)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentExchangeItemLevelRestore) agentService).ExchangeItemLevelRestoreInitializeStreamV7(sessionToken, host, restoreAdditionalInformation, vmSystemGuid,
                    backupDrivePath, customerId, timestamp, edbLocation, encrypted, password, isHyperV, backupLocation, clusterId, out exchangeSessionToken);
            }
        }

        /// <summary>
        /// The string n goes to the inner call unchanged;
        /// ExchangeItemLevelRestoreRetrievePreviewItems reads preview items by start index and
        /// count.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreRequestPreviewItems(string sessionToken,
            Host host, string n, out bool success, System.Guid exchangeSessionToken)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentExchangeItemLevelRestore) agentService).ExchangeItemLevelRestoreRequestPreviewItems(sessionToken, host, n,
                    out success, exchangeSessionToken);
            }
        }

        /// <summary>
        /// Takes nodeId; ExchangeItemLevelRestoreRetrieveTreeNodes returns tree nodes together with
        /// an acknowledgement counter.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreRequestTreeSubNodes(string sessionToken,
            Host host,
            string nodeId, out bool success, System.Guid exchangeSessionToken)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentExchangeItemLevelRestore) agentService).ExchangeItemLevelRestoreRequestTreeSubNodes(sessionToken, host, nodeId,
                    out success, exchangeSessionToken);
            }
        }

        /// <summary>
        /// Like ExchangeItemLevelRestoreDispose, it takes no session Guid and reports success
        /// through out.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreReset(string sessionToken, Host host,
            out bool success)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentExchangeItemLevelRestore) agentService).ExchangeItemLevelRestoreReset(sessionToken, host, out success);
            }
        }

        /// <summary>
        /// Clears the extraction list for the Guid-identified session; there is no out value.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreResetExtractionList(string sessionToken,
            Host host,
            System.Guid exchangeSessionToken)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentExchangeItemLevelRestore) agentService).ExchangeItemLevelRestoreResetExtractionList(sessionToken, host, exchangeSessionToken);
            }
        }

        /// <summary>
        /// startItem and count are ints forwarded without bounds checks at this layer; the preview
        /// list comes back through out.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreRetrievePreviewItems(string sessionToken,
            Host host,
            int startItem, int count, out List<ExchangePreview> exchangePreviewList, System.Guid exchangeSessionToken)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentExchangeItemLevelRestore) agentService).ExchangeItemLevelRestoreRetrievePreviewItems(sessionToken, host, startItem, count, out exchangePreviewList, exchangeSessionToken);
            }
        }

        /// <summary>
        /// lastAcknowledgement goes in and newAcknowledgement comes out, both long, so a caller can
        /// feed the returned value into its next call; max is an int forwarded unchanged.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreRetrieveTreeNodes(string sessionToken,
            Host host,
            int max, long lastAcknowledgement, out long newAcknowledgement,
            out List<ExchangeTreeNode> exchangeTreeNodeList, System.Guid exchangeSessionToken)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentExchangeItemLevelRestore) agentService).ExchangeItemLevelRestoreRetrieveTreeNodes(sessionToken, host, max,
                    lastAcknowledgement,
                    out newAcknowledgement, out exchangeTreeNodeList, exchangeSessionToken);
            }
        }

        /// <summary>
        /// The ExchangeColumn and the isAscending flag go through as given.
        /// </summary>
        public ServiceReturn ExchangeItemLevelRestoreSortActiveMailList(string sessionToken,
            Host host, ExchangeColumn column,
            bool isAscending, System.Guid exchangeSessionToken)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentExchangeItemLevelRestore) agentService).ExchangeItemLevelRestoreSortActiveMailList(sessionToken, host, column,
                    isAscending, exchangeSessionToken);
            }
        }

        /// <summary>
        /// Queues a list of ExchangeItemID values within the given session.
        /// </summary>
        public ServiceReturn ExchangeQueueExtractItems(string sessionToken, Host host,
            List<ExchangeItemID> items,
            System.Guid exchangeSessionToken)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentExchangeItemLevelRestore) agentService).ExchangeQueueExtractItems(sessionToken, host, items, exchangeSessionToken);
            }
        }

        /// <summary>
        /// Returns the resulting LicenseDetails through out; the host is passed as HostBase.
        /// </summary>
        public ServiceReturn GenerateAndAssignTrialKey(string sessionToken, HostBase host,
            out LicenseDetails licenseDetails)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentLicensing) agentService).GenerateAndAssignTrialKey(sessionToken, host, out licenseDetails);
            }
        }

        /// <summary>
        /// Takes host ids, report settings and user details; GetNextErrorReportBytes and
        /// AbortErrorReport are the other two members routed to the same error-report interface.
        /// </summary>
        public ServiceReturn GenerateErrorReport(string sessionToken, List<string> hostIds,
            ReportSettings reportSettings,
            ReportUserDetails reportUserDetails)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentErrorReport) agentService).GenerateErrorReport(sessionToken, hostIds, reportSettings, reportUserDetails);
            }
        }

        /// <summary>
        /// ActiveInstantBoot is the alias at the top for the Vmb.SharedContracts InstantBoot type.
        /// </summary>
        public ServiceReturn GetActiveInstantBoots(string sessionToken,
            out List<ActiveInstantBoot> activeInstantBoots)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentVirtualMachineSummary) agentService).GetActiveInstantBoots(sessionToken, out activeInstantBoots);
            }
        }

        /// <summary>
        /// Returns a list of ProgressContainer with no filter; GetActivityForJob narrows it to one
        /// job id.
        /// </summary>
        public ServiceReturn<List<ProgressContainer>> GetActivity(string sessionToken)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentActivity)agentService).GetActivity(sessionToken);
            }
        }

        /// <summary>
        /// Single ProgressContainer for the given job id, inside ServiceReturn&lt;T&gt;.
        /// </summary>
        public ServiceReturn<ProgressContainer> GetActivityForJob(string sessionToken, string jobId)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentActivity)agentService).GetActivityForJob(sessionToken, jobId);
            }
        }

        /// <summary>
        /// Returns the agent machine name through out.
        /// </summary>
        public ServiceReturn GetAgentMachineName(string sessionToken, out string agentMachineName)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConnectivity) agentService).GetAgentMachineName(sessionToken, out agentMachineName);
            }
        }

        /// <summary>
        /// Returns records plus two separate counts, totalRecords and totalRecordsDisplay. hostType
        /// defaults to default(HostType), the enum's zero value, when omitted.
        /// </summary>
        public ServiceReturn GetArchivedOperations(string sessionToken,
            ArchivedOperationsQueryParameters archivedOperationsQueryParameters,
            out IEnumerable<ArchivedJob> archivedJobs,
            out int totalRecords, out int totalRecordsDisplay, HostType hostType = default(HostType))
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentReports) agentService).GetArchivedOperations(sessionToken, archivedOperationsQueryParameters, out archivedJobs, out totalRecords, out totalRecordsDisplay, hostType);
            }
        }

        /// <summary>
        /// Checks a BackupLocation for a given host through drive management; the status object
        /// comes back through out.
        /// </summary>
        public ServiceReturn GetBackupLocationStatus(string sessionToken, HostBase host, BackupLocation backupLocation, out BackupLocationStatus backupLocationStatus)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentDriveManagement) agentService).GetBackupLocationStatus(sessionToken, host, backupLocation, out backupLocationStatus);
            }
        }

        /// <summary>
        /// One status per backup location, returned as a list with no input filter.
        /// </summary>
        public ServiceReturn GetBackupLocationVerificationStatus(string sessionToken,
            out List<BackupLocationVerificationStatus> backupLocationVerificationStatuses)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentDataVerification) agentService).GetBackupLocationVerificationStatus(sessionToken, out backupLocationVerificationStatuses);
            }
        }

        /// <summary>
        /// Resolves the cluster for a Host object through the host-environment interface, not the
        /// configuration lookup that ConfigGetCluster uses.
        /// </summary>
        public ServiceReturn GetCluster(string sessionToken, Host host, out HostCluster hostCluster)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentHostEnvironment) agentService).GetCluster(sessionToken, host, out hostCluster);
            }
        }

        /// <summary>
        /// Returns local drives as LocalBackupLocation entries, the same type ShareLocation takes.
        /// </summary>
        public ServiceReturn GetConnectedLocalDrives(string sessionToken, Host host, out List<LocalBackupLocation> driveList)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentDriveManagement) agentService).GetConnectedLocalDrives(sessionToken, host, out driveList);
            }
        }

        /// <summary>
        /// Same two-count pattern as GetArchivedOperations, routed to the reports interface for
        /// error messages.
        /// </summary>
        public ServiceReturn GetErrorHistory(string sessionToken,
            ErrorHistoryQueryParameters errorHistoryQueryParameters,
            out IEnumerable<ErrorMessage> errorMessages,
            out int totalRecords,
            out int totalRecordsDisplay)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentReports) agentService).GetErrorHistory(sessionToken, errorHistoryQueryParameters, out errorMessages, out totalRecords, out totalRecordsDisplay);
            }
        }

        /// <summary>
        /// Maps an id to a job id within a query opened by BeginErrorMessageQuery, returning the
        /// result in ServiceReturn&lt;string&gt;.
        /// </summary>
        public ServiceReturn<string> GetErrorJobIdFromId(string sessionToken, string queryToken, string id)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentErrorHistory) agentService).GetErrorJobIdFromId(sessionToken, queryToken, id);
            }
        }

        /// <summary>
        /// Parameter order differs from most Exchange calls: the session Guid comes before the out
        /// list.
        /// </summary>
        public ServiceReturn GetExchangeSubfolders(string sessionToken, Host host, string nodeId, System.Guid exchangeSessionToken, out List<ExchangeTreeNode> exchangeTreeNodeList)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentExchangeItemLevelRestore) agentService).GetExchangeSubfolders(sessionToken, host, nodeId, exchangeSessionToken, out exchangeTreeNodeList);
            }
        }

        /// <summary>
        /// Takes a query token and a sequence of error ids and returns full messages;
        /// GetFullErrorMessagesForJobs does the same keyed by job ids.
        /// </summary>
        public ServiceReturn GetFullErrorMessages(string sessionToken, string queryToken,
            IEnumerable<string> errorIds,
            out List<ErrorMessage> errorMessages)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentErrorHistory) agentService).GetFullErrorMessages(sessionToken, queryToken, errorIds, out errorMessages);
            }
        }

        /// <summary>
        /// Job-id form of GetFullErrorMessages, sharing the same query token.
        /// </summary>
        public ServiceReturn GetFullErrorMessagesForJobs(string sessionToken, string queryToken,
            IEnumerable<string> jobIds,
            out List<ErrorMessage> errorMessages)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentErrorHistory) agentService).GetFullErrorMessagesForJobs(sessionToken, queryToken, jobIds, out errorMessages);
            }
        }

        /// <summary>
        /// Datastore names for one host, as strings; GetHostsDatastores returns them for every host
        /// at once.
        /// </summary>
        public ServiceReturn GetHostDatastores(string sessionToken, Host host,
            out List<string> datastores)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentHostEnvironment) agentService).GetHostDatastores(sessionToken, host, out datastores);
            }
        }

        /// <summary>
        /// External identifier for a HostBase, returned through out.
        /// </summary>
        public ServiceReturn GetHostExternalIdentifier(string sessionToken, HostBase host, out HostExternalIdentifier hostExternalIdentifier)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentHostEnvironment) agentService).GetHostExternalIdentifier(sessionToken, host, out hostExternalIdentifier);
            }
        }

        /// <summary>
        /// Looks the operating system type up by host id and returns it in ServiceReturn&lt;T&gt;;
        /// HostOperatingSystemType is the HostManagement alias.
        /// </summary>
        public ServiceReturn<HostOperatingSystemType> GetHostOperatingSystemType(string sessionToken, string hostId)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentHostEnvironment) agentService).GetHostOperatingSystemType(sessionToken, hostId);
            }
        }

        /// <summary>
        /// Dictionary keyed by HostBase objects, so lookups in it depend on that type's equality
        /// rather than on an id string.
        /// </summary>
        public ServiceReturn GetHostsDatastores(string sessionToken,
            out Dictionary<HostBase, List<string>> hostsDatastores)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentHostEnvironment) agentService).GetHostsDatastores(sessionToken, out hostsDatastores);
            }
        }

        /// <summary>
        /// Returns infrastructure summaries through out with no filter.
        /// </summary>
        public ServiceReturn GetInfrastructureSummary(string sessionToken,
            out IEnumerable<InfrastructureSummary> infrastructureSummaries)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentVirtualMachineSummary) agentService).GetInfrastructureSummary(sessionToken, out infrastructureSummaries);
            }
        }

        /// <summary>
        /// maxItems defaults to int.MaxValue, 2,147,483,647, so omitting it puts no caller-side cap
        /// on how many items are requested.
        /// </summary>
        public ServiceReturn GetJobHistorySets(string sessionToken, out List<ArchivedJob> archivedJobs,
            int maxItems = int.MaxValue)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentHistory) agentService).GetJobHistorySets(sessionToken, out archivedJobs, maxItems);
            }
        }

        /// <summary>
        /// Single archived job by id, through out.
        /// </summary>
        public ServiceReturn GetJobResult(string sessionToken, string jobId, out ArchivedJob archivedJob)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentHistory) agentService).GetJobResult(sessionToken, jobId, out archivedJob);
            }
        }

        /// <summary>
        /// verifyKey is forwarded unchanged; the results come back as a list of LicenseDetails
        /// inside ServiceReturn&lt;T&gt;.
        /// </summary>
        public ServiceReturn<List<LicenseDetails>> GetLicenseDetailsForAllHost(string sessionToken,
            bool verifyKey)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentLicensing) agentService).GetLicenseDetailsForAllHost(sessionToken, verifyKey);
            }
        }

        /// <summary>
        /// Returns a list of named value tuples; the element names host, failureReason and
        /// licenseDetails exist only at compile time, so code that receives these tuples without
        /// the same declared names sees Item1 to Item3.
        /// </summary>
        public ServiceReturn<List<(HostBase host, CannotUseLicenseKeyReason failureReason, LicenseDetails licenseDetails)>>
            GetLicenseDetailsForHosts(string sessionToken, bool verifyKey)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentLicensing) agentService).GetLicenseDetailsForHosts(sessionToken, verifyKey);
            }
        }

        /// <summary>
        /// Single-host form with two out values, the details and the reason a key cannot be used.
        /// </summary>
        public ServiceReturn GetLicenseDetailsForHost(string sessionToken, HostBase host, bool verifyKey,
            out LicenseDetails licenseDetails,
            out CannotUseLicenseKeyReason failureReason)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentLicensing) agentService).GetLicenseDetailsForHost(sessionToken, host, verifyKey, out licenseDetails, out failureReason);
            }
        }

        /// <summary>
        /// Mixes both return styles: the details arrive in ServiceReturn&lt;LicenseDetails&gt;
        /// while the failure reason comes through out.
        /// </summary>
        public ServiceReturn<LicenseDetails> GetLicenseDetailsForLicenseKey(string sessionToken, string licenseKey, out CannotUseLicenseKeyReason failureReason)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentLicensing) agentService).GetLicenseDetailsForLicenseKey(sessionToken, licenseKey, out failureReason);
            }
        }

        /// <summary>
        /// Looks details up by the machine's license id string, with the same two-value output as
        /// GetLicenseDetailsForHost.
        /// </summary>
        public ServiceReturn GetLicenseDetailsForVirtualMachine(string sessionToken,
            string virtualMachineLicenseId,
            out LicenseDetails licenseDetailsResult, out CannotUseLicenseKeyReason failureReason)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentLicensing) agentService).GetLicenseDetailsForVirtualMachine(sessionToken, virtualMachineLicenseId, out licenseDetailsResult,
                    out failureReason);
            }
        }

        /// <summary>
        /// validate is forwarded as given.
        /// </summary>
        public ServiceReturn<List<LicenseDetails>> GetLicenses(string sessionToken, bool validate)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentLicensing) agentService).GetLicenses(sessionToken, validate);
            }
        }

        /// <summary>
        /// Returns the license assignments as a list inside ServiceReturn&lt;T&gt;.
        /// </summary>
        public ServiceReturn<List<LicenseAssignments>> GetLicensesAssignments(string sessionToken)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentLicensing) agentService).GetLicensesAssignments(sessionToken);
            }
        }

        /// <summary>
        /// Returns a LicensingUrls value inside ServiceReturn&lt;T&gt;.
        /// </summary>
        public ServiceReturn<LicensingUrls> GetLicensingUrls(string sessionToken)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentLicensing) agentService).GetLicensingUrls(sessionToken);
            }
        }

        /// <summary>
        /// Returns the management server address for a Host through out.
        /// </summary>
        public ServiceReturn GetManagementServerAddress(string sessionToken, Host host,
            out string managementServerAddress)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentHostEnvironment) agentService).GetManagementServerAddress(
                    sessionToken, host, out managementServerAddress);
            }
        }

        /// <summary>
        /// MountedDriveStatus is the same type UnmountDrives takes, so entries from this result can
        /// be passed back to it.
        /// </summary>
        public ServiceReturn<List<MountedDriveStatus>> GetMountedDriveStatus(string sessionToken)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentRestoreOperations) agentService).GetMountedDriveStatus(sessionToken);
            }
        }

        /// <summary>
        /// Two out lists, archived jobs and VirtualMachineSummaryBackup results, both filled by one
        /// inner call.
        /// </summary>
        public ServiceReturn GetMultipleJobResults(string sessionToken, List<string> jobIds,
            out List<ArchivedJob> archivedJobs,
            out List<VirtualMachineSummaryBackup> cdpResults)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentHistory) agentService).GetMultipleJobResults(sessionToken, jobIds, out archivedJobs, out cdpResults);
            }
        }

        /// <summary>
        /// Returns messages together with the moreErrorsAvailable flag; maxItems defaults to
        /// int.MaxValue, so omitting it sets no caller-side limit.
        /// </summary>
        public ServiceReturn GetNewErrorMessages(string sessionToken, string queryToken,
            out List<ErrorMessage> errorMessages, out bool moreErrorsAvailable, int maxItems = int.MaxValue)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentErrorHistory) agentService).GetNewErrorMessages(sessionToken, queryToken, out errorMessages, out moreErrorsAvailable, maxItems);
            }
        }

        /// <summary>
        /// Job-history counterpart of GetNewErrorMessages, with the same flag-and-limit shape.
        /// </summary>
        public ServiceReturn GetNewJobHistoryEntries(string sessionToken, string queryToken,
            out List<ArchivedJob> archivedJobs,
            out bool moreJobsAvailable, int maxItems = int.MaxValue)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentHistory) agentService).GetNewJobHistoryEntries(sessionToken, queryToken, out archivedJobs, out moreJobsAvailable, maxItems);
            }
        }

        /// <summary>
        /// Returns the brief subscription details inside ServiceReturn&lt;T&gt;.
        /// </summary>
        public ServiceReturn<NewSubscriptionLicenseDetailsBrief> GetNewSubscriptionLicense(string sessionToken)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentLicensing) agentService).GetNewSubscriptionLicense(sessionToken);
            }
        }

        /// <summary>
        /// Same parameters as GetNewErrorMessages but routed to a different inner member, so the
        /// difference between the two is decided entirely by the inner service.
        /// </summary>
        public ServiceReturn GetNextErrorMessages(string sessionToken, string queryToken,
            out List<ErrorMessage> errorMessages, out bool moreErrorsAvailable, int maxItems = int.MaxValue)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentErrorHistory) agentService).GetNextErrorMessages(sessionToken, queryToken, out errorMessages, out moreErrorsAvailable, maxItems);
            }
        }

        /// <summary>
        /// Takes no query token; the next SegmentTransport comes back through out.
        /// </summary>
        public ServiceReturn GetNextErrorReportBytes(string sessionToken, out SegmentTransport bytes)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentErrorReport) agentService).GetNextErrorReportBytes(sessionToken, out bytes);
            }
        }

        /// <summary>
        /// Job-history counterpart of GetNextErrorMessages, with the same token, flag and limit.
        /// </summary>
        public ServiceReturn GetNextJobHistoryEntries(string sessionToken, string queryToken,
            out List<ArchivedJob> archivedJobs,
            out bool moreJobsAvailable, int maxItems = int.MaxValue)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentHistory) agentService).GetNextJobHistoryEntries(sessionToken, queryToken, out archivedJobs, out moreJobsAvailable, maxItems);
            }
        }

        /// <summary>
        /// Pending callbacks come back in a Dictionary keyed by string.
        /// </summary>
        public ServiceReturn GetPendingCallbacks(string sessionToken,
            out Dictionary<string, CallbackArgument> callbacks)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentCallbacks) agentService).GetPendingCallbacks(sessionToken, out callbacks);
            }
        }

        /// <summary>
        /// Read side of the proxy pair; SaveProxySettings writes the same ProxyData type.
        /// </summary>
        public ServiceReturn<ProxyData> GetProxySettings(string sessionToken)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentProxySettings) agentService).GetProxySettings(sessionToken);
            }
        }

        /// <summary>
        /// Returns full VirtualMachine objects through the replication interface.
        /// </summary>
        public ServiceReturn GetRelicationVirtualMachineBackupSettings(string sessionToken,
            out IEnumerable<VirtualMachine> virtualMachines)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentReplication) agentService).GetRelicationVirtualMachineBackupSettings(sessionToken, out virtualMachines);
            }
        }

        /// <summary>
        /// onlyRecent is forwarded unchanged; the chart entries come back in
        /// ServiceReturn&lt;T&gt;.
        /// </summary>
        public ServiceReturn<List<ReplicationHistoryChart>> GetReplicationHistory(string sessionToken, string virtualMachineId, bool onlyRecent)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentReports) agentService).GetReplicationHistory(sessionToken, virtualMachineId, onlyRecent);
            }
        }

        /// <summary>
        /// Takes VirtualMachineHostDei identifiers and returns only a ServiceReturn, with no
        /// per-machine out value.
        /// </summary>
        public ServiceReturn GetReplicationVmsBootStatus(string sessionToken,
            List<VirtualMachineHostDei> virtualMachineIdentifiers)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentReplication) agentService).GetReplicationVmsBootStatus(sessionToken, virtualMachineIdentifiers);
            }
        }

        /// <summary>
        /// Resolves a list of backup paths inside one BackupLocation to restore details.
        /// </summary>
        public ServiceReturn GetRestorableVirtualMachinesFromPaths(string sessionToken,
            BackupLocation backupLocation, List<string> virtualMachineBackupPaths,
            out List<VirtualMachineRestoreDetails> vmRestoreDetails)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentRestoreOperations) agentService).GetRestorableVirtualMachinesFromPaths(sessionToken, backupLocation, virtualMachineBackupPaths, out vmRestoreDetails);
            }
        }

        /// <summary>
        /// filterReplicationHosts is a nullable HostType and a null reaches the inner call as null;
        /// status comes back through out while the host list travels inside ServiceReturn&lt;T&gt;.
        /// </summary>
        public ServiceReturn<List<ReplicationHost>> GetServerReplicationHosts(string sessionToken,
            ServerBackupLocation location, HostType? filterReplicationHosts, out ServerLocationStatus status)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentReplication) agentService).GetServerReplicationHosts(sessionToken, location, filterReplicationHosts, out status);
            }
        }

        /// <summary>
        /// ignoreHiddenOrSystem travels with the path; the subdirectories come back through out as
        /// a list.
        /// </summary>
        public ServiceReturn GetSubDirectories(string sessionToken, Host host, string directoryPath, bool ignoreHiddenOrSystem,
            out List<LannotoDirectoryInfo> subDirectories)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentFileSystem) agentService).GetSubDirectories(sessionToken, host, directoryPath, ignoreHiddenOrSystem, out subDirectories);
            }
        }

        /// <summary>
        /// Takes a dictionary keyed by BackupLocation with a bool per location and returns one
        /// keyed the same way, so matching keys depends on BackupLocation equality.
        /// </summary>
        public ServiceReturn GetUnconfiguredVirtualMachinesForRestore(string sessionToken,
            Dictionary<BackupLocation, bool> backupLocations,
            out Dictionary<BackupLocation, List<VirtualMachineRestoreDetails>> vmRestoreDetails)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentRestoreOperations) agentService).GetUnconfiguredVirtualMachinesForRestore(sessionToken, backupLocations, out vmRestoreDetails);
            }
        }

        /// <summary>
        /// Returns the count as an int through out.
        /// </summary>
        public ServiceReturn GetVirtualMachineCount(string sessionToken, HostBase host, out int count)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentHostEnvironment) agentService).GetVirtualMachineCount(sessionToken, host, out count);
            }
        }

        /// <summary>
        /// Disk list for a VirtualMachine on a HostBase.
        /// </summary>
        public ServiceReturn GetVirtualMachineDisks(string sessionToken, HostBase host,
            VirtualMachine virtualMachine,
            out List<VirtualDisk> disks)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentHostEnvironment) agentService).GetVirtualMachineDisks(sessionToken, host, virtualMachine, out disks);
            }
        }

        /// <summary>
        /// ReplicationSummary is the alias for the Contracts.Data ReplicationSummary, and
        /// VirtualMachineReplicationSummary is reached as a member of it.
        /// </summary>
        public ServiceReturn<ReplicationSummary.VirtualMachineReplicationSummary>
            GetVirtualMachineReplicationInfo(string sessionToken, VirtualMachineDei virtualMachineIdentifier)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentReplication) agentService).GetVirtualMachineReplicationInfo(sessionToken, virtualMachineIdentifier);
            }
        }

        /// <summary>
        /// Summaries for all machines through out; the next method returns a list that also covers
        /// unconfigured machines inside ServiceReturn&lt;T&gt;.
        /// </summary>
        public ServiceReturn GetVirtualMachineReplicationSummary(string sessionToken,
            out IEnumerable<ReplicationSummary.VirtualMachineReplicationSummary> replicationSummaries)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentReplication) agentService).GetVirtualMachineReplicationSummary(sessionToken, out replicationSummaries);
            }
        }

        /// <summary>
        /// List form inside ServiceReturn&lt;T&gt;, taking only the session token.
        /// </summary>
        public ServiceReturn<List<ReplicationSummary.VirtualMachineReplicationSummary>> GetVirtualMachineReplicationSummaryWithUnconfigured(
            string sessionToken)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentReplication) agentService).GetVirtualMachineReplicationSummaryWithUnconfigured(sessionToken);
            }
        }

        /// <summary>
        /// configuredVmsToInclude travels with isPrimary and the location; the
        /// unconfigured-location variant below has no such list.
        /// </summary>
        public ServiceReturn GetVirtualMachinesAvailableForRestoreFromConfiguredLocation(
            string sessionToken, BackupLocation backupLocation,
            bool isPrimary,
            List<ClusterVmIdentifier> configuredVmsToInclude, out List<VirtualMachineRestoreDetails> vmRestoreDetails)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentRestoreOperations) agentService).GetVirtualMachinesAvailableForRestoreFromConfiguredLocation(sessionToken, backupLocation, isPrimary, configuredVmsToInclude, out vmRestoreDetails);
            }
        }

        /// <summary>
        /// Same shape as the configured-location call, minus the list of machines to include.
        /// </summary>
        public ServiceReturn GetVirtualMachinesAvailableForRestoreFromUnconfiguredLocation(
            string sessionToken, BackupLocation backupLocation,
            bool isPrimary,
            out List<VirtualMachineRestoreDetails> vmRestoreDetails)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentRestoreOperations) agentService).GetVirtualMachinesAvailableForRestoreFromUnconfiguredLocation(sessionToken, backupLocation, isPrimary, out vmRestoreDetails);
            }
        }

        /// <summary>
        /// Summaries for the given ClusterVmIdentifier list, returned through out.
        /// </summary>
        public ServiceReturn GetVirtualMachineSummary(string sessionToken,
            List<ClusterVmIdentifier> clusterVmIdentifiers, out IEnumerable<VirtualMachineSummary> virtualMachineSummaries)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentVirtualMachineSummary) agentService).GetVirtualMachineSummary(sessionToken, clusterVmIdentifiers, out virtualMachineSummaries);
            }
        }

        /// <summary>
        /// Same shape as ConfigGetVirtualMachines but routed to the summary interface.
        /// </summary>
        public ServiceReturn GetVirtualMachine(string sessionToken,
            out IEnumerable<VirtualMachineBase> virtualMachineSummaries)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentVirtualMachineSummary) agentService).GetVirtualMachine(sessionToken, out virtualMachineSummaries);
            }
        }

        /// <summary>
        /// Single machine by ClusterVmIdentifier, returned inside ServiceReturn&lt;T&gt;.
        /// </summary>
        public ServiceReturn<VirtualMachineBase> GetVirtualMachineBase(string sessionToken,
            ClusterVmIdentifier clusterVmIdentifier)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentVirtualMachineSummary)agentService).GetVirtualMachineBase(sessionToken, clusterVmIdentifier);
            }
        }

        /// <summary>
        /// Summaries filtered by host id.
        /// </summary>
        public ServiceReturn GetVirtualMachineSummaryByHostId(string sessionToken, string hostId,
            out IEnumerable<VirtualMachineSummary> virtualMachineSummaries)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentVirtualMachineSummary) agentService).GetVirtualMachineSummaryByHostId(sessionToken, hostId, out virtualMachineSummaries);
            }
        }

        /// <summary>
        /// List form of the summaries, with no filter.
        /// </summary>
        public ServiceReturn GetVirtualMachineSummaryView(string sessionToken,
            out List<VirtualMachineSummary> virtualMachineSummaries)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentVirtualMachineSummary) agentService).GetVirtualMachineSummaryView(sessionToken, out virtualMachineSummaries);
            }
        }

        /// <summary>
        /// Returns the count inside ServiceReturn&lt;int&gt; through the host-environment
        /// interface.
        /// </summary>
        public ServiceReturn<int> GetVirtualMachineWithCdpCount(string sessionToken)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentHostEnvironment)agentService).GetVirtualMachineWithCdpCount(sessionToken);
            }
        }

        /// <summary>
        /// Routed to the MSP link interface rather than licensing; force is forwarded unchanged.
        /// </summary>
        public ServiceReturn HandleSubscriptionLicense(string sessionToken, bool force)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentMspLink)agentService).HandleSubscriptionLicense(sessionToken, force);
            }
        }

        /// <summary>
        /// Credentials travel as plain string arguments straight to the inner call; two out values
        /// report whether the operation was cancelled and the OperationCancelledReason.
        /// </summary>
        public ServiceReturn InstallBackupAgent(string sessionToken, string node, string domain, string userName,
            string password, out bool cancelled,
            string callbackToken, string hostId, out OperationCancelledReason cancelledReason)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentInstallers) agentService).InstallBackupAgent(sessionToken, node, domain, userName, password, out cancelled, callbackToken, hostId, out cancelledReason);
            }
        }

        /// <summary>
        /// Takes a list of VssAgentInstallParameters in one call.
        /// </summary>
        public ServiceReturn InstallGuestAgent(string sessionToken, List<VssAgentInstallParameters> installInstructions)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentInstallers) agentService).InstallGuestAgent(sessionToken, installInstructions);
            }
        }

        /// <summary>
        /// Takes the instantBootSessionId that InstantBootStartSession returns.
        /// </summary>
        public ServiceReturn InstantBootDiscardVm(string sessionToken, string instantBootSessionId)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentInstantBoot) agentService).InstantBootDiscardVm(sessionToken, instantBootSessionId);
            }
        }

        /// <summary>
        /// Same session id as the other session-scoped instant boot calls.
        /// </summary>
        public ServiceReturn InstantBootEndSession(string sessionToken, string instantBootSessionId)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentInstantBoot) agentService).InstantBootEndSession(sessionToken, instantBootSessionId);
            }
        }

        /// <summary>
        /// The one instant boot read that takes no session id; it returns a Dictionary keyed by
        /// string.
        /// </summary>
        public ServiceReturn InstantBootGetSessionsStatuses(string sessionToken,
            out Dictionary<string, InstantBootData> instantBootData)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentInstantBoot) agentService).InstantBootGetSessionsStatuses(sessionToken, out instantBootData);
            }
        }

        /// <summary>
        /// Status for one session id, returned through out.
        /// </summary>
        public ServiceReturn InstantBootGetSessionStatus(string sessionToken, string instantBootSessionId,
            out InstantBootStatus instantBootStatus)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentInstantBoot) agentService).InstantBootGetSessionStatus(sessionToken, instantBootSessionId, out instantBootStatus);
            }
        }

        /// <summary>
        /// Reports through out whether the session can be retried; InstantBootRetry takes the same
        /// id.
        /// </summary>
        public ServiceReturn InstantBootIsRetryable(string sessionToken, string instantBootSessionId,
            out bool isRetryable)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentInstantBoot) agentService).InstantBootIsRetryable(sessionToken, instantBootSessionId, out isRetryable);
            }
        }

        /// <summary>
        /// Session-scoped call that takes the same id and returns only a ServiceReturn.
        /// </summary>
        public ServiceReturn InstantBootMakeLiveVm(string sessionToken, string instantBootSessionId)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentInstantBoot) agentService).InstantBootMakeLiveVm(sessionToken, instantBootSessionId);
            }
        }

        /// <summary>
        /// Session-scoped call that takes the same id and returns only a ServiceReturn.
        /// </summary>
        public ServiceReturn InstantBootRetry(string sessionToken, string instantBootSessionId)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentInstantBoot) agentService).InstantBootRetry(sessionToken, instantBootSessionId);
            }
        }

        /// <summary>
        /// Returns instantBootSessionId through out; every other instant boot method here except
        /// InstantBootGetSessionsStatuses takes that id as input.
        /// </summary>
        public ServiceReturn InstantBootStartSession(string sessionToken, Host host,
            VirtualMachine virtualMachine,
            InstantBootParameters instantBootParameters, out string instantBootSessionId)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentInstantBoot) agentService).InstantBootStartSession(sessionToken, host, virtualMachine, instantBootParameters, out instantBootSessionId);
            }
        }

        /// <summary>
        /// Takes an address or name plus credentials and reports installed through out.
        /// </summary>
        public ServiceReturn IsAgentInstalled(string sessionToken, string machineIpAddressOrName, string userName,
            string password, string domain,
            out bool installed)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConnectivity) agentService).IsAgentInstalled(sessionToken, machineIpAddressOrName, userName, password, domain, out installed);
            }
        }

        /// <summary>
        /// Routed to the MSP link interface; availability comes back through out.
        /// </summary>
        public ServiceReturn IsLannotoRmmAvailable(string sessionToken, out bool isAvailable)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentMspLink) agentService).IsLannotoRmmAvailable(sessionToken, out isAvailable);
            }
        }

        /// <summary>
        /// Checks the given Host through the host-environment interface; only a ServiceReturn comes
        /// back.
        /// </summary>
        public ServiceReturn IsAzureStackHci(string sessiontToken, Host host)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentHostEnvironment) agentService).IsAzureStackHci(sessiontToken, host);
            }
        }

        /// <summary>
        /// Validity check for a token from BeginErrorMessageQuery.
        /// </summary>
        public ServiceReturn IsErrorHistoryQueryTokenValid(string sessionToken, string queryToken,
            out bool isValid)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentErrorHistory) agentService).IsErrorHistoryQueryTokenValid(sessionToken, queryToken, out isValid);
            }
        }

        /// <summary>
        /// Validity check for a token from BeginJobHistoryQuery.
        /// </summary>
        public ServiceReturn IsJobHistoryQueryTokenValid(string sessionToken, string queryToken, out bool isValid)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentHistory) agentService).IsJobHistoryQueryTokenValid(sessionToken, queryToken, out isValid);
            }
        }

        /// <summary>
        /// Reports through out whether the component is up to date for the given HostBase.
        /// </summary>
        public ServiceReturn IsSubAgentUpToDate(string sessionToken, HostBase host, out bool upToDate)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConnectivity) agentService).IsSubAgentUpToDate(sessionToken, host, out upToDate);
            }
        }

        /// <summary>
        /// Takes host type, address and credentials as separate arguments instead of a Host object.
        /// </summary>
        public ServiceReturn IsWindows10(string sessionToken, HostType hostType, string hostAddress,
            string username, string password)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentHostEnvironment) agentService).IsWindows10(sessionToken, hostType, hostAddress, username, password);
            }
        }

        /// <summary>
        /// partitionNumber is an int forwarded unchanged; virtualDiskId is the id
        /// ItemLevelRestoreOpenVirtualDiskV7 returns.
        /// </summary>
        public ServiceReturn ItemLevelRestoreClosePartition(string sessionToken, Host host,
            string virtualDiskId,
            int partitionNumber, out bool isClosed)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentItemLevelRestore) agentService).ItemLevelRestoreClosePartition(sessionToken, host, virtualDiskId, partitionNumber, out isClosed);
            }
        }

        /// <summary>
        /// Takes the same virtualDiskId and reports isClosed through out.
        /// </summary>
        public ServiceReturn ItemLevelRestoreCloseVirtualDisk(string sessionToken, Host host,
            string virtualDiskId,
            out bool isClosed)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentItemLevelRestore) agentService).ItemLevelRestoreCloseVirtualDisk(sessionToken, host, virtualDiskId, out isClosed);
            }
        }

        /// <summary>
        /// Takes the same virtualDiskId and reports success through out.
        /// </summary>
        public ServiceReturn ItemLevelRestoreEndOperation(string sessionToken, Host host,
            string virtualDiskId, out bool success)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentItemLevelRestore) agentService).ItemLevelRestoreEndOperation(sessionToken, host, virtualDiskId, out success);
            }
        }

        /// <summary>
        /// The ruleset is a SortedList keyed by string with a bool per entry, so it is passed with
        /// keys already ordered; the destination and UNC domain, user and password go only to the
        /// inner call.
        /// </summary>
        public ServiceReturn ItemLevelRestoreExtractRuleset(string sessionToken, Host host,
            string virtualDiskId,
            SortedList<string, bool> ruleset, string dest, string uncDomain, string uncUsername, string uncPassword,
            out bool success)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentItemLevelRestore) agentService).ItemLevelRestoreExtractRuleset(
                    sessionToken, host, virtualDiskId, ruleset, dest, uncDomain, uncUsername, uncPassword, out success);
            }
        }

        /// <summary>
        /// Results for the given virtual disk come back as a FileLevelRestoreResult through out.
        /// </summary>
        public ServiceReturn ItemLevelRestoreGetResults(string sessionToken, Host host,
            string virtualDiskId,
            out FileLevelRestoreResult ilrRes)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentItemLevelRestore) agentService).ItemLevelRestoreGetResults(sessionToken, host, virtualDiskId, out ilrRes);
            }
        }

        /// <summary>
        /// Returns only a success flag through out; no directory list comes back from this call.
        /// </summary>
        public ServiceReturn ItemLevelRestoreListDirectoriesAsync(string sessionToken, Host host,
            string virtualDiskId,
            string directoryPath, out bool success)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentItemLevelRestore) agentService).ItemLevelRestoreListDirectoriesAsync(sessionToken, host, virtualDiskId, directoryPath, out success);
            }
        }

        /// <summary>
        /// Like the directory call, it returns only a success flag and no file list.
        /// </summary>
        public ServiceReturn ItemLevelRestoreListFilesAsync(string sessionToken, Host host,
            string virtualDiskId,
            string directoryPath, out bool success)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentItemLevelRestore) agentService).ItemLevelRestoreListFilesAsync(sessionToken, host, virtualDiskId, directoryPath, out success);
            }
        }

        /// <summary>
        /// Valid partitions for the disk come back as a list of PartitionInfo.
        /// </summary>
        public ServiceReturn ItemLevelRestoreListValidPartitions(string sessionToken, Host host,
            string virtualDiskId,
            out List<PartitionInfo> partitions)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentItemLevelRestore) agentService).ItemLevelRestoreListValidPartitions(sessionToken, host, virtualDiskId,
                    out partitions);
            }
        }

        /// <summary>
        /// Same inputs as ItemLevelRestoreOpenVirtualDiskV7 minus directory, returning a list of
        /// VirtualDiskInfo instead of one id; hostType sits after the out list and is forwarded in
        /// that position.
        /// </summary>
        public ServiceReturn ItemLevelRestoreListVirtualDisksV7(string sessionToken, Host host,
            BackupLocation restoreFromLocation,
            string restoreAdditionalInformation,
            string path, DateTime timestamp, string password, bool encrypted, out List<VirtualDiskInfo> virtualDisks,
            HostType hostType,
            string customerId, string clusterId, string vmSystemId)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentItemLevelRestore) agentService).ItemLevelRestoreListVirtualDisksV7(sessionToken, host, restoreFromLocation, restoreAdditionalInformation,
                    path, timestamp, password, encrypted, out virtualDisks, hostType, customerId, clusterId, vmSystemId);
            }
        }

        /// <summary>
        /// The partition result is a FileLevelRestoreOpenPartitionResult, returned through the out
        /// parameter isOpened.
        /// </summary>
        public ServiceReturn ItemLevelRestoreOpenPartition(string sessionToken, Host host,
            string virtualDiskId,
            int partitionNumber, out FileLevelRestoreOpenPartitionResult isOpened)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentItemLevelRestore) agentService).ItemLevelRestoreOpenPartition(sessionToken, host, virtualDiskId, partitionNumber, out isOpened);
            }
        }

        /// <summary>
        /// Returns openedVirtualDiskId, the value the other item-level restore calls take as
        /// virtualDiskId; the password and all location details pass straight through.
        /// </summary>
        public ServiceReturn ItemLevelRestoreOpenVirtualDiskV7(string sessionToken, Host host,
            BackupLocation restoreFromLocation,
            string restoreAdditionalInformation, string path, DateTime timestamp, string password, string directory,
            bool encrypted, out string openedVirtualDiskId,
            HostType hostType, string customerId, string clusterId, string vmSystemId)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentItemLevelRestore) agentService).ItemLevelRestoreOpenVirtualDiskV7(
                    sessionToken, host, restoreFromLocation, restoreAdditionalInformation, path, timestamp, password, directory, encrypted, out openedVirtualDiskId,
                    hostType,
                    customerId, clusterId, vmSystemId);
            }
        }

        /// <summary>
        /// Portal key or username, password and allowManagement go straight to the MSP link
        /// interface.
        /// </summary>
        public ServiceReturn MspConnect(string sessionToken, string entityId, string portalKeyOrUsername,
            string portalPassword, bool allowManagement)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentMspLink)agentService).MspConnect(sessionToken, entityId, portalKeyOrUsername, portalPassword, allowManagement);
            }
        }

        /// <summary>
        /// Returns MspStatus through out; MspTestConnection returns the same type.
        /// </summary>
        public ServiceReturn MspGetStatus(string sessionToken, out MspStatus mspStatus)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentMspLink)agentService).MspGetStatus(sessionToken, out mspStatus);
            }
        }

        /// <summary>
        /// Takes only the session token.
        /// </summary>
        public ServiceReturn MspReconnect(string sessionToken)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentMspLink)agentService).MspReconnect(sessionToken);
            }
        }

        /// <summary>
        /// Two out values, a message string and isBeta.
        /// </summary>
        public ServiceReturn MspRetrieveRegisterWelcomeMessage(string sessionToken, out string message, out bool isBeta)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentMspLink)agentService).MspRetrieveRegisterWelcomeMessage(sessionToken, out message, out isBeta);
            }
        }

        /// <summary>
        /// Takes only the session token and returns a ServiceReturn.
        /// </summary>
        public ServiceReturn MspSendInfrastructureAsync(string sessionToken)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentMspLink)agentService).MspSendInfrastructureAsync(sessionToken);
            }
        }

        /// <summary>
        /// Takes portal credentials and returns MspStatus through out.
        /// </summary>
        public ServiceReturn MspTestConnection(string sessionToken, string portalKeyOrUsername, string portalPassword, out MspStatus mspStatus)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentMspLink)agentService).MspTestConnection(sessionToken, portalKeyOrUsername, portalPassword, out mspStatus);
            }
        }

        /// <summary>
        /// Takes SecurityChallengeCredentials, like several configuration writes.
        /// </summary>
        public ServiceReturn MspUnregister(string sessionToken, SecurityChallengeCredentials securityChallengeCredentials)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentMspLink) agentService).MspUnregister(sessionToken, securityChallengeCredentials);
            }
        }

        /// <summary>
        /// Routed to the licensing interface, with a list of Host objects.
        /// </summary>
        public ServiceReturn NotifyHostPushed(string sessionToken, List<Host> hosts)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentLicensing) agentService).NotifyHostPushed(sessionToken, hosts);
            }
        }

        /// <summary>
        /// A single bool, pauseResume, covers both directions; what true and false mean is set by
        /// the inner service.
        /// </summary>
        public ServiceReturn PauseReplication(string sessionToken,
            List<VirtualMachineDei> virtualMachineIdentifiers, bool pauseResume)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentReplication) agentService).PauseReplication(sessionToken, virtualMachineIdentifiers, pauseResume);
            }
        }

        /// <summary>
        /// spaceFreed maps each HostVmBackupLocationIdentifier to a long, so each amount is not
        /// limited to int range.
        /// </summary>
        public ServiceReturn PerformRetention(string sessionToken,
            List<RetentionParameters> retentionArguments, SecurityChallengeCredentials securityChallengeCredentials, out Dictionary<HostVmBackupLocationIdentifier, long> spaceFreed)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentMaintenance)agentService).PerformRetention(sessionToken  , retentionArguments, securityChallengeCredentials, out spaceFreed);
            }
        }

        /// <summary>
        /// Same inputs and spaceFreed output as PerformRetention, plus a jobId out.
        /// </summary>
        public ServiceReturn PerformRetentionJob(string sessionToken, List<RetentionParameters> retentionArguments, SecurityChallengeCredentials securityChallengeCredentials, out Dictionary<HostVmBackupLocationIdentifier, long> spaceFreed, out string jobId)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentMaintenance)agentService).PerformRetentionJob(sessionToken, retentionArguments, securityChallengeCredentials, out spaceFreed, out jobId);
            }
        }

        /// <summary>
        /// Chart calls all take a ChartQuery and return a typed chart list through out.
        /// </summary>
        public ServiceReturn PlotAvgBackupDurationPerDay(string sessionToken, ChartQuery chartQuery,
            out List<TrendBackupDurationChart> trendBackupDurationCharts)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentCharts) agentService).PlotAvgBackupDurationPerDay(sessionToken, chartQuery, out trendBackupDurationCharts);
            }
        }

        /// <summary>
        /// Returns BackupSizePieChart entries.
        /// </summary>
        public ServiceReturn PlotBackupDriveStatus(string sessionToken, ChartQuery chartQuery,
            out List<BackupSizePieChart> backupSizePieCharts)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentCharts) agentService).PlotBackupDriveStatus(sessionToken, chartQuery, out backupSizePieCharts);
            }
        }

        /// <summary>
        /// Returns CompressionChart entries.
        /// </summary>
        public ServiceReturn PlotCompression(string sessionToken, ChartQuery chartQuery,
            out List<CompressionChart> compressionCharts)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentCharts) agentService).PlotCompression(sessionToken, chartQuery, out compressionCharts);
            }
        }

        /// <summary>
        /// Returns TrendBackupTransferChart entries.
        /// </summary>
        public ServiceReturn PlotDataBackedUpPerDay(string sessionToken, ChartQuery chartQuery,
            out List<TrendBackupTransferChart> trendBackupTransferCharts)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentCharts) agentService).PlotDataBackedUpPerDay(sessionToken, chartQuery, out trendBackupTransferCharts);
            }
        }

        /// <summary>
        /// Returns DeduplicationRatioChart entries.
        /// </summary>
        public ServiceReturn PlotDeduplicationRatio(string sessionToken, ChartQuery chartQuery,
            out List<DeduplicationRatioChart> deduplicationRatioCharts)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentCharts) agentService).PlotDeduplicationRatio(sessionToken, chartQuery, out deduplicationRatioCharts);
            }
        }

        /// <summary>
        /// Returns TrendBackupSizeChart entries.
        /// </summary>
        public ServiceReturn PlotTotalBackupSizePerDay(string sessionToken, ChartQuery chartQuery,
            out List<TrendBackupSizeChart> trendBackupSizeCharts)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentCharts) agentService).PlotTotalBackupSizePerDay(sessionToken, chartQuery, out trendBackupSizeCharts);
            }
        }

        /// <summary>
        /// Takes only the session token and returns a ServiceReturn.
        /// </summary>
        public ServiceReturn PollConnection(string sessionToken)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConnectivity) agentService).PollConnection(sessionToken);
            }
        }

        /// <summary>
        /// Takes credentials directly instead of a session token, plus oldSessionToken and two
        /// persistence flags, and returns the session data and three strings through out.
        /// makeConnectionPersistent and isPersistentConnection are adjacent bools, so swapping them
        /// at a call site compiles silently.
        /// </summary>
        public ServiceReturn RegisterConnection(string domain, string username, string password, string clientProtocolVersion,
            string oldSessionToken,
            AgentServiceSessionType agentServiceSessionType, bool makeConnectionPersistent,
            bool isPersistentConnection, out AgentServiceSessionData agentServiceSessionData,
            out string otherIpConnected,
            out string protocolVersionRequired, out string currentAgentProductVersion)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConnectivity)agentService).RegisterConnection(domain, username, password, clientProtocolVersion, oldSessionToken, agentServiceSessionType, makeConnectionPersistent, isPersistentConnection, out agentServiceSessionData, out otherIpConnected, out protocolVersionRequired,
                    out currentAgentProductVersion);
            }
        }

        /// <summary>
        /// Reports success through out with no other inputs.
        /// </summary>
        public ServiceReturn ReloadNotificationSettings(string sessionToken, out bool success)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentNotifications) agentService).ReloadNotificationSettings(sessionToken, out success);
            }
        }

        /// <summary>
        /// Removes by license key string.
        /// </summary>
        public ServiceReturn RemoveLicense(string sessionToken, string licenseKey)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentLicensing) agentService).RemoveLicense(sessionToken, licenseKey);
            }
        }

        /// <summary>
        /// Paired with SetSubscriptionLicenseAsDefault, keyed by the same license key.
        /// </summary>
        public ServiceReturn RemoveSubscriptionLicenseAsDefault(string sessionToken, string licenseKey)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentLicensing) agentService).RemoveSubscriptionLicenseAsDefault(sessionToken, licenseKey);
            }
        }

        /// <summary>
        /// Takes only the session token; routed to the configuration interface.
        /// </summary>
        public ServiceReturn ResetAllVirtualMachineTemplates(string sessionToken)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).ResetAllVirtualMachineTemplates(sessionToken);
            }
        }

        /// <summary>
        /// Takes no session token, only a host id, and routes to the central monitoring console
        /// interface.
        /// </summary>
        public ServiceReturn ResetHostReconnectionStatus(string hostId)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentCentralMonitoringConsole) agentService).ResetHostReconnectionStatus(hostId);
            }
        }

        /// <summary>
        /// Keyed by license key.
        /// </summary>
        public ServiceReturn ResetSubscriptionLicenseUsage(string sessionToken, string licenseKey)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentLicensing) agentService).ResetSubscriptionLicenseUsage(sessionToken, licenseKey);
            }
        }

        /// <summary>
        /// One bool, get, goes in and another, dismissed, comes out.
        /// </summary>
        public ServiceReturn RetentionNotificationFlag(string sessionToken, bool get, out bool dismissed)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).RetentionNotificationFlag(sessionToken, get, out dismissed);
            }
        }

        /// <summary>
        /// Takes no session token; the CmcInstance comes back through out.
        /// </summary>
        public ServiceReturn RetrieveAgentInstance(bool checkBackupLocationsStatus,
            out CmcInstance cmcInstance)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentCentralMonitoringConsole) agentService).RetrieveAgentInstance(checkBackupLocationsStatus, out cmcInstance);
            }
        }

        /// <summary>
        /// The location type is the S3BackupLocationType nested in the Contracts.Data.Config
        /// S3BackupLocation, written fully qualified because the S3BackupLocation alias at the top
        /// points to the Vmb.SharedContracts type; regions return as string pairs.
        /// </summary>
        public ServiceReturn
            RetrieveS3Regions(string sessionToken, Lannoto.Contracts.Data.Config.S3BackupLocation.S3BackupLocationType s3BackupLocationType,
                out List<KeyValuePair<string, string>> regions)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentDriveManagement) agentService).RetrieveS3Regions(sessionToken, s3BackupLocationType, out regions);
            }
        }

        /// <summary>
        /// Takes SmaLicenseApBrief entries and returns one SmaLicenseCheckResultApBrief through
        /// out.
        /// </summary>
        public ServiceReturn SafeSmaExpiryCheck(string sessionToken,
            List<SmaLicenseApBrief> licensing,
            out SmaLicenseCheckResultApBrief licenseResult)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentLicensing) agentService).SafeSmaExpiryCheck(sessionToken, licensing, out licenseResult);
            }
        }

        /// <summary>
        /// Write side of the proxy pair read by GetProxySettings.
        /// </summary>
        public ServiceReturn SaveProxySettings(string sessionToken, ProxyData proxy)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentProxySettings) agentService).SaveProxySettings(sessionToken, proxy);
            }
        }

        /// <summary>
        /// token is an int here, unlike the string tokens elsewhere; filesToAttach is a list of
        /// paths as strings, and success and message come back through out.
        /// </summary>
        public ServiceReturn SendEmail(string sessionToken, NotificationSetting notificationSetting,
            string subject,
            string body, bool isHtml, int token, List<string> filesToAttach, out bool success, out string message)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentNotifications) agentService).SendEmail(sessionToken, notificationSetting, subject, body,
                    isHtml, token, filesToAttach, out success, out message);
            }
        }

        /// <summary>
        /// Applies to a sequence of host ids.
        /// </summary>
        public ServiceReturn SetFreewareRetention(string sessionToken, IEnumerable<string> hostIds)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).SetFreewareRetention(sessionToken, hostIds);
            }
        }

        /// <summary>
        /// maxConcurrency is an int forwarded without range checks here.
        /// </summary>
        public ServiceReturn SetHostMaxConcurrency(string sessionToken, string hostId, int maxConcurrency)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).SetHostMaxConcurrency(sessionToken, hostId, maxConcurrency);
            }
        }

        /// <summary>
        /// Offsite counterpart of SetHostMaxConcurrency, with the same int forwarded as given.
        /// </summary>
        public ServiceReturn SetHostMaxOffsiteConcurrency(string sessionToken, string hostId,
            int maxConcurrency)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration) agentService).SetHostMaxOffsiteConcurrency(sessionToken, hostId, maxConcurrency);
            }
        }

        /// <summary>
        /// Keyed by license key; RemoveSubscriptionLicenseAsDefault is its partner.
        /// </summary>
        public ServiceReturn SetSubscriptionLicenseAsDefault(string sessionToken, string licenseKey)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentLicensing) agentService).SetSubscriptionLicenseAsDefault(sessionToken, licenseKey);
            }
        }

        /// <summary>
        /// cdpFrequency is a Cdp.CdpMaxFrequency resolved through the namespace alias, and
        /// targetHostDetails a ReplicationTargetHostSummary reached through the ReplicationSummary
        /// alias.
        /// </summary>
        public ServiceReturn SetupReplication(string sessionToken,
            List<VirtualMachineHostDei> virtualMachineIdentifiers, string replicationPoolId,
            ReplicationSummary.ReplicationTargetHostSummary targetHostDetails, Cdp.CdpMaxFrequency cdpFrequency, string settingsReplicationTargetHostId)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentReplication) agentService).SetupReplication(sessionToken, virtualMachineIdentifiers, replicationPoolId, targetHostDetails, cdpFrequency, settingsReplicationTargetHostId);
            }
        }

        /// <summary>
        /// Takes a LocalBackupLocation and two flags and returns ShareDetails inside
        /// ServiceReturn&lt;T&gt;.
        /// </summary>
        public ServiceReturn<ShareDetails> ShareLocation(string sessionToken, LocalBackupLocation localBackupLocation, bool isRestore,
            bool includeRootFolderName)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentDriveManagement) agentService).ShareLocation(sessionToken, localBackupLocation, isRestore, includeRootFolderName);
            }
        }

        /// <summary>
        /// Reports whether it exists through out, keyed by host id and VM system id.
        /// </summary>
        public ServiceReturn SnapshotExists(string sessionToken, string hostId, string vmSystemId,
            out bool exists)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentHostEnvironment) agentService).SnapshotExists(sessionToken, hostId, vmSystemId, out exists);
            }
        }

        /// <summary>
        /// Takes only the session token.
        /// </summary>
        public ServiceReturn StartNewSubscriptionLicenseCheck(string sessionToken)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentLicensing) agentService).StartNewSubscriptionLicenseCheck(sessionToken);
            }
        }

        /// <summary>
        /// Routed to the job-management interface with a backup location id.
        /// </summary>
        public ServiceReturn StartRdfShrink(string sessionToken, string backupLocationId)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentJobManagement) agentService).StartRdfShrink(sessionToken, backupLocationId);
            }
        }

        /// <summary>
        /// Routed to the maintenance interface with a list of database ids.
        /// </summary>
        public ServiceReturn SyncRetentionPolicies(string sessionToken, List<string> virtualMachinedbIds)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentMaintenance) agentService).SyncRetentionPolicies(sessionToken, virtualMachinedbIds);
            }
        }

        /// <summary>
        /// Tests by backup agent id.
        /// </summary>
        public ServiceReturn TestBackupAgentConnection(string sessionToken, string backupAgentId)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConnectivity) agentService).TestBackupAgentConnection(sessionToken, backupAgentId);
            }
        }

        /// <summary>
        /// Takes no arguments at all, not even a session token.
        /// </summary>
        public ServiceReturn TestConnection()
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConnectivity) agentService).TestConnection();
            }
        }

        /// <summary>
        /// Address or name plus credentials in, HostConnectionResponse out.
        /// </summary>
        public ServiceReturn TestConnectionToMachine(string sessionToken, string machineIpAddressOrName,
            string userName, string password,
            string domain, out HostConnectionResponse hostConnectionResponse)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConnectivity) agentService).TestConnectionToMachine(sessionToken, machineIpAddressOrName,
                    userName, password, domain, out hostConnectionResponse);
            }
        }

        /// <summary>
        /// Four out values: two bools for the management console and hypervisor connections, a
        /// failure reason and the host name, all from one inner call.
        /// </summary>
        public ServiceReturn TestHostConnection(string sessionToken, HostBase host,
            ConnectionsToTest connectionsToTest,
            out bool successfulConnectionManagementConsole, out bool successfulConnectionHypervisor,
            out FailedHostConnectionReason failureReason, out string hostName)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentHostEnvironment) agentService).TestHostConnection(sessionToken, host, connectionsToTest,
                    out successfulConnectionManagementConsole, out successfulConnectionHypervisor, out failureReason, out hostName);
            }
        }

        /// <summary>
        /// Same HostConnectionResponse output as TestConnectionToMachine, but takes a HostBase.
        /// </summary>
        public ServiceReturn TestMachineConnectionStatus(string sessionToken, HostBase host,
            out HostConnectionResponse hostConnectionResponse)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConnectivity) agentService).TestMachineConnectionStatus(sessionToken, host, out hostConnectionResponse);
            }
        }

        /// <summary>
        /// Returns the resulting bool inside ServiceReturn&lt;bool&gt;.
        /// </summary>
        public ServiceReturn<bool> ToggleAutoRenew(string sessionToken, string licenseKey)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentLicensing) agentService).ToggleAutoRenew(sessionToken, licenseKey);
            }
        }

        /// <summary>
        /// Unassigns from one HostBase.
        /// </summary>
        public ServiceReturn UnassignLicenseKeyFromHost(string sessionToken, HostBase host)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentLicensing) agentService).UnassignLicenseKeyFromHost(sessionToken, host);
            }
        }

        /// <summary>
        /// Takes single machine and host details, whereas AssignLicenseKeyToVirtualMachines takes
        /// lists.
        /// </summary>
        public ServiceReturn UnassignLicenseKeyFromVirtualMachines(string sessionToken,
            VirtualMachineDetailsForLicenseAssignment virtualMachineDetails,
            HostDetailsForLicenseAssignment hostDetails, string licenseKey)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentLicensing) agentService).UnassignLicenseKeyFromVirtualMachines(sessionToken, virtualMachineDetails,
                    hostDetails, licenseKey);
            }
        }

        /// <summary>
        /// Mirror of InstallBackupAgent, with the same parameters and the same two cancellation
        /// outputs.
        /// </summary>
        public ServiceReturn UninstallBackupAgent(string sessionToken, string node, string domain,
            string userName, string password, out bool cancelled,
            string callbackToken, string hostId, out OperationCancelledReason cancelledReason)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentInstallers) agentService).UninstallBackupAgent(sessionToken, node, domain, userName, password, out cancelled, callbackToken, hostId, out cancelledReason);
            }
        }

        /// <summary>
        /// Takes MountedDriveStatus entries such as those GetMountedDriveStatus returns.
        /// </summary>
        public ServiceReturn UnmountDrives(string sessionToken, List<MountedDriveStatus> mountedDriveStatuses)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentRestoreOperations) agentService).UnmountDrives(sessionToken, mountedDriveStatuses);
            }
        }

        /// <summary>
        /// removePersistentConnections defaults to true, the only optional flag in this class whose
        /// default is true besides includeVirtualMachines, so omitting it forwards true.
        /// </summary>
        public ServiceReturn UnregisterConnection(string sessionToken, bool removePersistentConnections = true)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConnectivity) agentService).UnregisterConnection(sessionToken, removePersistentConnections);
            }
        }

        /// <summary>
        /// version, checksum and thumbprint go through as strings without inspection here.
        /// </summary>
        public ServiceReturn UpgradeAgent(string sessionToken, string version, string checksum, string thumbprint)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentInstallers) agentService).UpgradeAgent(sessionToken, version, checksum, thumbprint);
            }
        }

        /// <summary>
        /// Returns ImmutableBackupLocationAtRisk entries through the summary interface.
        /// </summary>
        public ServiceReturn GetImmutableBackupLocationsAtRisk(string sessionToken, out List<ImmutableBackupLocationAtRisk> backupLocations)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentVirtualMachineSummary)agentService).GetImmutableBackupLocationsAtRisk(sessionToken, out backupLocations);
            }
        }

        /// <summary>
        /// Takes no session token; the result arrives inside ServiceReturn&lt;T&gt;.
        /// </summary>
        public ServiceReturn<ProfileMigrationSupport> GetV8ProfileMigrationStatus()
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentProfileMigration)agentService).GetV8ProfileMigrationStatus();
            }
        }

        /// <summary>
        /// Takes no arguments and no session token.
        /// </summary>
        public ServiceReturn StartProfileMigrationTool()
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentProfileMigration)agentService).StartProfileMigrationTool();
            }
        }

        /// <summary>
        /// Returns the existence result inside ServiceReturn&lt;bool&gt;, keyed by database id.
        /// </summary>
        public ServiceReturn<bool> ConfigVirtualMachineExists(string sessionToken, string virtualMachineDbId)
        {
            using (new ScopedTraceSource(this.tracer))
            {
                return ((IAgentConfiguration)agentService).ConfigVirtualMachineExists(sessionToken, virtualMachineDbId);
            }
        }
    }
}
