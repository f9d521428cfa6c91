/*
 * Bundles everything one heartbeat returns into a single serializable object: HeartbeatResult
 * holds a timestamp plus one member per kind of callback, status or notification. Every other
 * class in the file except MaintenanceModeResult is the type of one of those members. Every result
 * class declared here except HostDisconnectedResult pairs its payload with its own SimpleResponse,
 * so each section carries a separate response rather than sharing one across the whole heartbeat.
 * Sections do not depend on each other, so a consumer can read only the members it needs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    /// <summary>
    /// No member sets EmitDefaultValue to false, so with DataContractSerializer any section left
    /// null is still written out as a null member rather than omitted.
    /// </summary>
    [DataContract]
    public class HeartbeatResult
    {
        /// <summary>
        /// The only member that is not a section; because DateTime is a value type, it is always
        /// present and holds DateTime.MinValue when never set.
        /// </summary>
        [DataMember]
        public DateTime Timestamp { get; set; }

        [DataMember]
        public ActivityStreamResult ActivityStreamResult { get; set; }

        [DataMember]
        public ErrorCallbacksResult ErrorCallbacksResult { get; set; }

        [DataMember]
        public AgentInstallerProgressCallbacksResult AgentInstallerProgressCallbacksResult { get; set; }

        [DataMember]
        public AgentInstallerCompletedCallbacksResult AgentInstallerCompletedCallbacksResult { get; set; }

        [DataMember]
        public StartFromScratchCallbacksResult StartFromScratchCallbacksResult { get; set; }

        [DataMember]
        public AgentConnectionTestResult AgentConnectionTestResult { get; set; }

        [DataMember]
        public HostDiscoveryResult HostDiscoveryResult { get; set; }

        [DataMember]
        public NewSubscriptionLicenseCheckResult NewSubscriptionLicenseCheckResult { get; set; }

        [DataMember]
        public FileLevelRestoreHeartbeatResult FileLevelRestoreHeartbeatResult { get; set; }

        [DataMember]
        public ExchangeLevelRestoreHeartbeatResult ExchangeLevelRestoreHeartbeatResult { get; set; }

        [DataMember]
        public UpdateNotificationHeartbeatResult UpdateNotificationHeartbeatResult { get; set; }

        [DataMember]
        public UpdateAvailableCallbackResult UpdateAvailableCallbackResult { get; set; }

        [DataMember]
        public SmaStatusCallbackResult SmaStatusCallbackResult { get; set; }

        [DataMember]
        public ErrorReportGenerationResult ErrorReportGenerationResult { get; set; }

        [DataMember]
        public ErrorReportUploadResult ErrorReportUploadResult { get; set; }

        [DataMember]
        public ErrorReportUploadProgress ErrorReportUploadProgress { get; set; }

        [DataMember]
        public VssAgentInstallerCompletedCallbacksResult VssAgentInstallerCompletedCallbacksResult { get; set; }

        [DataMember]
        public MspPortalLinkStatusResult MspPortalLinkStatusResult { get; set; }

        [DataMember]
        public MspAgentConflictCallbackResult MspAgentConflictCallbackResult { get; set; }

        [DataMember]
        public InstantBootStatusResult InstantBootStatusResult { get; set; }

        [DataMember]
        public InstantBootCallbackResult InstantBootCallbackResult { get; set; }

        [DataMember]
        public CorruptionDetectedCallbackResult CorruptionDetectedCallbackResult { get; set; }

        [DataMember]
        public ConfigurationSyncIssueResult ConfigurationSyncIssueResult { get; set; }

        [DataMember]
        public FileConsistentNotificationResult FileConsistentNotificationResult { get; set; }

        /// <summary>
        /// The property name (CdpCompletedJob…) differs from its type name (CdpJobCompleted…).
        /// Because DataMember gives no Name, the property name is what appears on the wire, so
        /// renaming the property changes the contract.
        /// </summary>
        [DataMember]
        public CdpJobCompletedCallbackResult CdpCompletedJobCallbackResult { get; set; }

        [DataMember]
        public HostDisconnectedResult HostDisconnectedResult { get; set; }

        /// <summary>
        /// The property is named ReplicationBootStatusResult while its type is
        /// ReplicationBootStatusCallbackResult; the serialized member name follows the property, so
        /// both ends must use that name.
        /// </summary>
        [DataMember]
        public ReplicationBootStatusCallbackResult ReplicationBootStatusResult { get; set; }

        [DataMember]
        public ExchangeRefsNotifyResult ExchangeRefsNotifyResult { get; set; }

        [DataMember]
        public MountedDriveStatusResult MountedDriveStatusResult { get; set; }

        [DataMember]
        public SessionTokenStatusResult SessionTokenStatusResult { get; set; }

        [DataMember]
        public ImmutableBackupLocationsAtRiskResult ImmutableBackupLocationsAtRiskResult { get; set; }
    }

    /// <summary>
    /// HeartbeatResult has no member of this type, so it is not part of the heartbeat bundle, even
    /// though it follows the same payload-plus-SimpleResponse layout.
    /// </summary>
    [DataContract]
    public class MaintenanceModeResult
    {
        [DataMember]
        public MaintenanceModeStateBrief MaintenanceModeState { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }
    }

    /// <summary>
    /// This is the layout repeated through the file: a payload (here a list of jobs) with a
    /// SimpleResponse beside it. The payload may instead be a list, a flag or a single brief.
    /// </summary>
    [DataContract]
    public class ActivityStreamResult
    {
        [DataMember]
        public List<JobBrief> Jobs { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }
    }

    [DataContract]
    public class CdpJobCompletedCallbackResult
    {
        [DataMember]
        public List<CdpJobBrief> CompletedCdpJobs { get; set; }
        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }
    }

    /// <summary>
    /// The bool is a value type, so an instance whose flag was never set reads and serializes as
    /// false.
    /// </summary>
    [DataContract]
    public class MspAgentConflictCallbackResult
    {
        [DataMember]
        public bool Conflict { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }
    }

    [DataContract]
    public class ReplicationBootStatusCallbackResult
    {
        [DataMember]
        public List<ReplicationBootStatusBrief> ReplicationBootStatus { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }
    }

    [DataContract]
    public class MspPortalLinkStatusResult
    {
        [DataMember]
        public MspStatusBrief Status { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }
    }

    /// <summary>
    /// The element type is written fully qualified because its namespace is not imported at the top
    /// of the file.
    /// </summary>
    public class ErrorCallbacksResult
    {
        [DataMember]
        public List<Lannoto.Contracts.Data.Jobs.ErrorNotificationBrief> ErrorNotifications { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }
    }

    /// <summary>
    /// Same single-flag shape as MspAgentConflictCallbackResult; an unset flag reads as false.
    /// </summary>
    [DataContract]
    public class CorruptionDetectedCallbackResult
    {
        [DataMember]
        public bool CorruptionDetected { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }
    }

    /// <summary>
    /// Mixes several scalars with a nested brief. All are independent members, and any of them may
    /// be null except ManualShutdown, which is a bool and defaults to false.
    /// </summary>
    [DataContract]
    public class InstantBootCallbackResult
    {
        [DataMember]
        public bool ManualShutdown { get; set; }

        [DataMember]
        public string SessionId { get; set; }

        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public InstantBootCallbackBrief InstantBootCallback { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }
    }

    [DataContract]
    public class InstantBootStatusResult
    {
        [DataMember]
        public List<InstantBootStatusBrief> InstantBootStatuses { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }
    }


    /// <summary>
    /// This is a list of KeyValuePair rather than a dictionary, so duplicate keys are allowed and
    /// entries keep the order in which they were added.
    /// </summary>
    public class AgentInstallerProgressCallbacksResult
    {
        [DataMember]
        public List<KeyValuePair<string, string>> InstallerProgress { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }
    }

    public class AgentInstallerCompletedCallbacksResult
    {
        [DataMember]
        public List<InstallerOutcomeBrief> InstallerOutcome { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }
    }

    /// <summary>
    /// This has the same shape as AgentInstallerCompletedCallbacksResult, including the property
    /// name InstallerOutcome, but uses a different element type. The two are told apart by which
    /// HeartbeatResult member holds them.
    /// </summary>
    public class VssAgentInstallerCompletedCallbacksResult
    {
        [DataMember]
        public List<VssAgentInstallerOutcomeBrief> InstallerOutcome { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }
    }

    public class StartFromScratchCallbacksResult
    {
        [DataMember]
        public List<ResetParametersBrief> ResetParametersList { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }
    }

    public class UpdateAvailableCallbackResult
    {
        [DataMember]
        public CheckForUpdatesBrief CheckForUpdatesBrief { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }
    }

    public class SmaStatusCallbackResult
    {
        [DataMember]
        public List<SmaStatusBrief> SmaStatusDetails { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }
    }
    /// <summary>
    /// The bool Result defaults to false, so an instance that was created but not filled reports
    /// false.
    /// </summary>
    [DataContract]
    public class AgentConnectionTestResult
    {
        [DataMember]
        public bool Result { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }
    }

    /// <summary>
    /// The only result class in the file without a SimpleResponse; it carries just a list of host
    /// ids.
    /// </summary>
    [DataContract]
    public class HostDisconnectedResult
    {
        [DataMember]
        public List<string> HostIds { get; set; }
    }

    [DataContract]
    public class HostDiscoveryResult
    {
        /// <summary>
        /// Uses the same list-of-pairs form as the installer progress, so a host key may appear
        /// more than once, and each pair carries its own bool.
        /// </summary>
        [DataMember]
        public List<KeyValuePair<string, bool>> HostDiscoveryStatus { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }
    }
}
