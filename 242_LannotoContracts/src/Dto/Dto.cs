/*
 * Defines serializable result types that HeartbeatResult gathers into one object, one property per
 * kind of callback or status; most of them pair a payload (a list, a flag or a brief) with a
 * SimpleResponse holding Success and Data. Most constructors give an object built in code a
 * SimpleResponse with Success true and empty lists, while several payloads start null and need
 * null checks by readers. DataContractSerializer does not run constructors when it deserializes,
 * so a received instance carries only what was sent. HostBaseBrief and HostBasicBrief describe a
 * host and the addresses and credentials used to reach it.
 */
using Lannoto.Common.Encryption;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Jobs;
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Dto
{
    using Contracts.Data;
    using System.Runtime.Serialization;

    /// <summary>
    /// Each property is a separate sub-result, and all but HostDisconnectedResult carry their own
    /// SimpleResponse, so one part can report failure while the others report success; readers
    /// should check each part on its own rather than assume one status for the whole heartbeat.
    /// </summary>
    [DataContract]
    public class HeartbeatResult
    {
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

        /// <summary>
        /// The HeartbeatResult constructor never assigns this, and the type has no constructor of
        /// its own, so this stays null until a caller sets it.
        /// </summary>
        [DataMember]
        public CorruptionDetectedCallbackResult CorruptionDetectedCallbackResult { get; set; }

        [DataMember]
        public ConfigurationSyncIssueResult ConfigurationSyncIssueResult { get; set; }

        /// <summary>
        /// This is assigned in the constructor, but FileConsistentNotificationResult has no
        /// constructor, so its SimpleResponse is null and its flag is false until set.
        /// </summary>
        [DataMember]
        public FileConsistentNotificationResult FileConsistentNotificationResult { get; set; }

        /// <summary>
        /// With no Name on DataMember, the serialized member name is the property name,
        /// CdpCompletedJobCallbackResult, whose word order differs from the type name; renaming the
        /// property changes the wire contract.
        /// </summary>
        [DataMember]
        public CdpJobCompletedCallbackResult CdpCompletedJobCallbackResult { get; set; }

        [DataMember]
        public HostDisconnectedResult HostDisconnectedResult { get; set; }

        /// <summary>
        /// The member is serialized as ReplicationBootStatusResult, the property name, not the
        /// longer type name; both ends must agree on this name.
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

        /// <summary>
        /// Pre-builds nearly every part as a fresh default object, so code filling in a heartbeat
        /// can add to lists or set flags directly without first creating containers.
        /// </summary>
        public HeartbeatResult()
        {
            // DateTime.Now gives local time with Kind Local; comparing it against UTC timestamps
            // needs a conversion first.
            this.Timestamp = DateTime.Now;
            this.ActivityStreamResult = new ActivityStreamResult();
            this.ErrorCallbacksResult = new ErrorCallbacksResult();
            this.AgentInstallerProgressCallbacksResult = new AgentInstallerProgressCallbacksResult();
            this.AgentInstallerCompletedCallbacksResult = new AgentInstallerCompletedCallbacksResult();
            this.StartFromScratchCallbacksResult = new StartFromScratchCallbacksResult();
            this.AgentConnectionTestResult = new AgentConnectionTestResult();
            this.HostDiscoveryResult = new HostDiscoveryResult();
            this.FileLevelRestoreHeartbeatResult = new FileLevelRestoreHeartbeatResult();
            this.ExchangeLevelRestoreHeartbeatResult = new ExchangeLevelRestoreHeartbeatResult();
            this.UpdateNotificationHeartbeatResult = new UpdateNotificationHeartbeatResult();
            this.UpdateAvailableCallbackResult = new UpdateAvailableCallbackResult();
            this.SmaStatusCallbackResult = new SmaStatusCallbackResult();
            // The three error-report parts start null, unlike most others, so they are present on
            // a heartbeat only when a caller sets them; a reader must null-check them before use.
            this.ErrorReportUploadResult = null;
            this.ErrorReportUploadProgress = null;
            this.ErrorReportGenerationResult = null;
            // This is the only part built here with an explicit failure: passing false makes its
            // SimpleResponse.Success false, while the other defaults built here report true or
            // carry no SimpleResponse.
            this.NewSubscriptionLicenseCheckResult = new NewSubscriptionLicenseCheckResult(false);
            this.VssAgentInstallerCompletedCallbacksResult = new VssAgentInstallerCompletedCallbacksResult();
            this.MspPortalLinkStatusResult = new MspPortalLinkStatusResult();
            this.MspAgentConflictCallbackResult = new MspAgentConflictCallbackResult();
            this.InstantBootStatusResult = new InstantBootStatusResult();
            this.InstantBootCallbackResult = new InstantBootCallbackResult();
            this.ConfigurationSyncIssueResult = new ConfigurationSyncIssueResult();
            this.CdpCompletedJobCallbackResult = new CdpJobCompletedCallbackResult();
            this.HostDisconnectedResult = new HostDisconnectedResult();
            this.ReplicationBootStatusResult = new ReplicationBootStatusCallbackResult();
            this.ExchangeRefsNotifyResult = new ExchangeRefsNotifyResult();
            this.MountedDriveStatusResult = new MountedDriveStatusResult();
            this.SessionTokenStatusResult = new SessionTokenStatusResult();
            this.ImmutableBackupLocationsAtRiskResult = new ImmutableBackupLocationsAtRiskResult();
            this.FileConsistentNotificationResult = new FileConsistentNotificationResult();
            this.MspPortalLinkStatusResult = new MspPortalLinkStatusResult();
        }
    }

    /// <summary>
    /// Holds JobBrief entries plus a response; a new instance has an empty Jobs list and Success
    /// true, so "no jobs, successful" is the default state.
    /// </summary>
    [DataContract]
    public class ActivityStreamResult
    {
        [DataMember]
        public List<JobBrief> Jobs { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        public ActivityStreamResult()
        {
            this.Jobs = new List<JobBrief>();
            this.SimpleResponse = new SimpleResponse
            {
                Success = true,
                Data = null
            };
        }
    }

    /// <summary>
    /// Its payload is the completed CdpJobBrief list; it starts empty with Success true, so a
    /// default instance reports nothing completed.
    /// </summary>
    [DataContract]
    public class CdpJobCompletedCallbackResult
    {
        [DataMember]
        public List<CdpJobBrief> CompletedCdpJobs { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        public CdpJobCompletedCallbackResult()
        {
            this.CompletedCdpJobs = new List<CdpJobBrief>();
            this.SimpleResponse = new SimpleResponse
            {
                Success = true,
                Data = null
            };
        }
    }

    /// <summary>
    /// Only SimpleResponse is set in the constructor, so Conflict keeps the bool default of false
    /// on a new instance.
    /// </summary>
    [DataContract]
    public class MspAgentConflictCallbackResult
    {
        [DataMember]
        public bool Conflict { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        public MspAgentConflictCallbackResult()
        {
            this.SimpleResponse = new SimpleResponse
            {
                Success = true,
                Data = null
            };
        }
    }
    /// <summary>
    /// Starts with an empty status list and Success true; an empty list means no entries to report,
    /// not a failure.
    /// </summary>
    [DataContract]
    public class ReplicationBootStatusCallbackResult
    {
        [DataMember]
        public List<ReplicationBootStatusBrief> ReplicationBootStatus { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        public ReplicationBootStatusCallbackResult()
        {
            this.ReplicationBootStatus = new List<ReplicationBootStatusBrief>();
            this.SimpleResponse = new SimpleResponse
            {
                Success = true,
                Data = null
            };
        }
    }

    /// <summary>
    /// Status is not set by the constructor and stays null, so a default instance reports success
    /// with no status brief; readers must null-check Status.
    /// </summary>
    [DataContract]
    public class MspPortalLinkStatusResult
    {
        [DataMember]
        public MspStatusBrief Status { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        public MspPortalLinkStatusResult()
        {
            this.SimpleResponse = new SimpleResponse
            {
                Success = true,
                Data = null
            };
        }
    }

    /// <summary>
    /// Unlike most result types here, this one has no DataContract attribute; serializers that
    /// honour the attribute then fall back to all public read-write properties, which here are the
    /// same two members marked DataMember.
    /// </summary>
    public class ErrorCallbacksResult
    {
        [DataMember]
        public List<ErrorNotificationBrief> ErrorNotifications { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        public ErrorCallbacksResult()
        {
            // An empty list, rather than null, lets callers append notifications straight away.
            this.ErrorNotifications = new List<ErrorNotificationBrief>();
            this.SimpleResponse = new SimpleResponse
            {
                Success = true,
                Data = null
            };
        }
    }

    /// <summary>
    /// No constructor: CorruptionDetected defaults to false and SimpleResponse to null, so readers
    /// cannot rely on SimpleResponse being present.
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
    /// The identifier strings start empty rather than null and the callback brief is pre-built, so
    /// an instance built in code can be read without null checks; ManualShutdown starts false.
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

        public InstantBootCallbackResult()
        {
            SessionId = string.Empty;
            ClusterId = string.Empty;
            VirtualMachineSystemId = string.Empty;
            ManualShutdown = false;
            InstantBootCallback = new InstantBootCallbackBrief();
            SimpleResponse = new SimpleResponse { Success = true, Data = null };
        }
    }

    /// <summary>
    /// Starts with an empty list of InstantBootStatusBrief entries and Success true.
    /// </summary>
    [DataContract]
    public class InstantBootStatusResult
    {
        [DataMember]
        public List<InstantBootStatusBrief> InstantBootStatuses { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        public InstantBootStatusResult()
        {
            InstantBootStatuses = new List<InstantBootStatusBrief>();
            this.SimpleResponse = new SimpleResponse
            {
                Success = true,
                Data = null
            };
        }
    }

    /// <summary>
    /// Progress is a list of string pairs rather than a dictionary, so repeated keys and insertion
    /// order are kept as given. Like ErrorCallbacksResult it has no DataContract attribute.
    /// </summary>
    public class AgentInstallerProgressCallbacksResult
    {
        [DataMember]
        public List<KeyValuePair<string, string>> InstallerProgress { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }
        public AgentInstallerProgressCallbacksResult()
        {
            this.InstallerProgress = new List<KeyValuePair<string, string>>();
            this.SimpleResponse = new SimpleResponse
            {
                Success = true,
                Data = null
            };
        }
    }

    /// <summary>
    /// Starts with an empty outcome list and Success true; it has no DataContract attribute, like
    /// the other installer callback results here.
    /// </summary>
    public class AgentInstallerCompletedCallbacksResult
    {
        [DataMember]
        public List<InstallerOutcomeBrief> InstallerOutcome { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        public AgentInstallerCompletedCallbacksResult()
        {
            this.InstallerOutcome = new List<InstallerOutcomeBrief>();
            this.SimpleResponse = new SimpleResponse
            {
                Success = true,
                Data = null
            };
        }
    }

    /// <summary>
    /// This has the same shape as AgentInstallerCompletedCallbacksResult, but its list holds
    /// VssAgentInstallerOutcomeBrief entries; it starts empty with Success true.
    /// </summary>
    public class VssAgentInstallerCompletedCallbacksResult
    {
        [DataMember]
        public List<VssAgentInstallerOutcomeBrief> InstallerOutcome { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        public VssAgentInstallerCompletedCallbacksResult()
        {
            this.InstallerOutcome = new List<VssAgentInstallerOutcomeBrief>();
            this.SimpleResponse = new SimpleResponse
            {
                Success = true,
                Data = null
            };
        }

    }

    public class StartFromScratchCallbacksResult
    {
        [DataMember]
        public List<ResetParametersUiBrief> ResetParametersList { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        public StartFromScratchCallbacksResult()
        {
            // The list starts null, not empty as in most siblings, so readers have to tell "no
            // list sent" (null) apart from an empty list.
            this.ResetParametersList = null;
            this.SimpleResponse = new SimpleResponse
            {
                Success = true,
                Data = null
            };
        }
    }

    public class UpdateAvailableCallbackResult
    {
        [DataMember]
        public CheckForUpdatesBrief CheckForUpdatesBrief { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        public UpdateAvailableCallbackResult()
        {
            // The brief starts null, so a default instance reports success with no update
            // information; readers must null-check it.
            this.CheckForUpdatesBrief = null;
            this.SimpleResponse = new SimpleResponse
            {
                Success = true,
                Data = null
            };
        }
    }

    public class SmaStatusCallbackResult
    {
        [DataMember]
        public List<SmaStatusBrief> SmaStatusDetails { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        public SmaStatusCallbackResult()
        {
            // Details start null rather than as an empty list; code adding entries has to create
            // the list first.
            this.SmaStatusDetails = null;
            this.SimpleResponse = new SimpleResponse
            {
                Success = true,
                Data = null
            };
        }
    }

    /// <summary>
    /// Result and SimpleResponse.Success are independent: a default instance reports Success true
    /// with Result false.
    /// </summary>
    [DataContract]
    public class AgentConnectionTestResult
    {
        [DataMember]
        public bool Result { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        public AgentConnectionTestResult()
        {
            this.SimpleResponse = new SimpleResponse
            {
                Success = true,
                Data = null
            };
        }
    }

    /// <summary>
    /// Callback result for host disconnection within Vmb
    /// </summary>
    [DataContract]
    public class HostDisconnectedResult
    {
        /// <summary>
        /// This type has no SimpleResponse, so HostIds is its only member; it starts empty, so a
        /// default instance lists no hosts.
        /// </summary>
        [DataMember]
        public List<string> HostIds { get; set; }

        public HostDisconnectedResult()
        {
            this.HostIds = new List<string>();
        }
    }

    [DataContract]
    public class HostDiscoveryResult
    {
        /// <summary>
        /// Each pair links a string key to a bool; a list is used rather than a dictionary, so
        /// duplicate keys are kept.
        /// </summary>
        [DataMember]
        public List<KeyValuePair<string, bool>> HostDiscoveryStatus { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        public HostDiscoveryResult()
        {
            HostDiscoveryStatus = new List<KeyValuePair<string, bool>>();

            this.SimpleResponse = new SimpleResponse
            {
                Success = true,
                Data = null
            };
        }
    }

    [DataContract]
    public class FileLevelRestoreHeartbeatResult
    {
        /// <summary>
        /// Progress is a plain int that defaults to 0; nothing here enforces a range.
        /// </summary>
        [DataMember]
        public int Progress { get; set; }
        
        [DataMember]
        public FileLevelRestoreHeartbeatBrief HeartbeatResult { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        public FileLevelRestoreHeartbeatResult()
        {
            // The brief starts null, so readers must check it before use even when Success is
            // true.
            HeartbeatResult = null;
            this.SimpleResponse = new SimpleResponse
            {
                Success = true,
                Data = null
            };
        }
    }

    [DataContract]
    public class ExchangeLevelRestoreHeartbeatResult
    {
        [DataMember]
        public ExchangeExtractionProgressBrief ExchangeExtractionProgress { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        public ExchangeLevelRestoreHeartbeatResult()
        {
            // The extraction progress starts null; a default instance carries only a successful
            // response.
            this.ExchangeExtractionProgress = null;
            this.SimpleResponse = new SimpleResponse
            {
                Success = true,
                Data = null
            };
        }
    }

    [DataContract]
    public class NewSubscriptionLicenseCheckResult
    {
        [DataMember]
        public bool NewSubscriptionLicenseAvailable { get; set; }
        [DataMember]
        public string NewSubscriptionLicenseKey { get; set; }
        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        /// <summary>
        /// There is no parameterless constructor, so callers choose Success explicitly; the key
        /// starts as an empty string and availability as false. For example, new
        /// NewSubscriptionLicenseCheckResult(true) gives Success true but still no license
        /// available.
        /// </summary>
        public NewSubscriptionLicenseCheckResult(bool success)
        {
            this.NewSubscriptionLicenseAvailable = false;
            this.NewSubscriptionLicenseKey = string.Empty;
            this.SimpleResponse = new SimpleResponse
            {
                Success = success,
                Data = null
            };
        }
    }

    [DataContract]
    public class UpdateNotificationHeartbeatResult
    {
        [DataMember]
        public bool HostRequiresUpdate { get; set; }

        [DataMember]
        public bool UpdateNotificationSeen { get; set; }
        /// <summary>
        /// This list is not initialized and stays null on a new instance, unlike the empty lists in
        /// most sibling types; both flags start false.
        /// </summary>
        [DataMember]
        public List<string> VMsConfiguredOnPreviousVMBInstallation { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        public UpdateNotificationHeartbeatResult()
        {
            this.SimpleResponse = new SimpleResponse
            {
                Success = true,
                Data = null
            };
        }
    }

    /// <summary>
    /// Result starts false, and both paths stay null until set; the constructor only fills
    /// SimpleResponse.
    /// </summary>
    [DataContract]
    public class ErrorReportGenerationResult
    {
        [DataMember]
        public bool Result { get; set; }

        [DataMember]
        public string FullPath { get; set; }

        [DataMember]
        public string DirectoryPath { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        public ErrorReportGenerationResult()
        {
            this.SimpleResponse = new SimpleResponse
            {
                Success = true,
                Data = null
            };
        }
    }

    [DataContract]
    public class ErrorReportUploadResult
    {
        /// <summary>
        /// Result defaults to false while Success is true, so the two must be read separately.
        /// </summary>
        [DataMember]
        public bool Result { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        public ErrorReportUploadResult()
        {
            this.SimpleResponse = new SimpleResponse
            {
                Success = true,
                Data = null
            };
        }
    }

    [DataContract]
    public class ErrorReportUploadProgress
    {
        /// <summary>
        /// ProgressPercentage is a plain int defaulting to 0 with no range check, and Activity
        /// starts null.
        /// </summary>
        [DataMember]
        public int ProgressPercentage { get; set; }

        [DataMember]
        public string Activity { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        public ErrorReportUploadProgress()
        {
            this.SimpleResponse = new SimpleResponse
            {
                Success = true,
                Data = null
            };
        }
    }

    [DataContract]
    public class ConfigurationSyncIssueResult
    {
        /// <summary>
        /// The flag defaults to false; only SimpleResponse is built.
        /// </summary>
        [DataMember]
        public bool ConfigurationSyncIssue { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        public ConfigurationSyncIssueResult()
        {
            this.SimpleResponse = new SimpleResponse
            {
                Success = true,
                Data = null
            };
        }
    }

    [DataContract]
    public class FileConsistentNotificationResult
    {
        /// <summary>
        /// No constructor, so both members hold type defaults: false and null.
        /// </summary>
        [DataMember]
        public bool FileConsistentNotification { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }
    }

    [DataContract]
    public class ExchangeRefsNotifyResult
    {
        public ExchangeRefsNotifyResult()
        {
            // The constructor sits before the properties but sets only SimpleResponse;
            // ShowRefsNotification stays false.
            SimpleResponse = new SimpleResponse { Success = true, Data = null };
        }

        [DataMember]
        public bool ShowRefsNotification { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }
    }

    [DataContract]
    public class MountedDriveStatusResult
    {
        /// <summary>
        /// The optional parameter lets callers build a failing result in one step, while new
        /// MountedDriveStatusResult() gives Success true. MountedDriveStatuses is never initialized
        /// and stays null.
        /// </summary>
        public MountedDriveStatusResult(bool success = true)
        {
            SimpleResponse = new SimpleResponse { Success = success, Data = null };
        }

        [DataMember]
        public List<MountedDriveStatusBrief> MountedDriveStatuses { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }
    }

    [DataContract]
    public class SessionTokenStatusResult
    {
        /// <summary>
        /// Success defaults to true through the optional parameter, while SessionTokenValid keeps
        /// its bool default of false, so a default instance means "response OK, token not valid".
        /// </summary>
        public SessionTokenStatusResult(bool success = true)
        {
            SimpleResponse = new SimpleResponse { Success = success, Data = null };
        }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        [DataMember]
        public bool SessionTokenValid { get; set; }
    }

    [DataContract]
    public class ImmutableBackupLocationsAtRiskResult
    {
        [DataMember]
        public List<ImmutableBackupLocationAtRisk> BackupLocationsAtRisk { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        public ImmutableBackupLocationsAtRiskResult()
        {
            // Starts with an empty list and Success true.
            this.BackupLocationsAtRisk = new List<ImmutableBackupLocationAtRisk>();
            this.SimpleResponse = new SimpleResponse
            {
                Success = true,
                Data = null
            };
        }
    }

    /// <summary>
    /// A flat host record carrying two parallel groups of connection fields, one for a management
    /// server and one for the hypervisor, each with address, credentials id, domain, username,
    /// password, SSO address and ports. UseManagementServerConnection is a separate flag beside the
    /// two groups.
    /// </summary>
    [DataContract]
    public class HostBaseBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string HostName { get; set; }

        /// <summary>
        /// HostType, HostEnvironmentStatus and HostOperatingSystemType are plain ints; nothing here
        /// checks their values.
        /// </summary>
        [DataMember]
        public int HostType { get; set; }

        [DataMember]
        public string HostLabel { get; set; }

        [DataMember]
        public bool UseManagementServerConnection { get; set; }

        [DataMember]
        public bool IsManaged { get; set; }

        #region ManagementServer Properties

        [DataMember]
        public string ManagementServerAddress { get; set; }

        [DataMember]
        public string ManagementServerCredentialsId { get; set; }

        [DataMember]
        public string ManagementServerDomain { get; set; }

        [DataMember]
        public string ManagementServerUsername { get; set; }

        [DataMember]
        public string ManagementServerPassword { get; set; }

        [DataMember]
        public string ManagementServerSsoAddress { get; set; }

        /// <summary>
        /// A list of ports rather than a single one; the constructor makes it an empty list.
        /// </summary>
        [DataMember]
        public List<int> ManagementServerPorts { get; set; }
        #endregion

        #region Hypervisor Properties

        [DataMember]
        public string HypervisorAddress { get; set; }

        [DataMember]
        public string HypervisorCredentialsId { get; set; }

        [DataMember]
        public string HypervisorDomain { get; set; }

        [DataMember]
        public string HypervisorUsername { get; set; }

        [DataMember]
        public string HypervisorPassword { get; set; }

        [DataMember]
        public string HypervisorSsoAddress { get; set; }

        /// <summary>
        /// This matches ManagementServerPorts; it is also initialized empty by the constructor.
        /// </summary>
        [DataMember]
        public List<int> HypervisorPorts { get; set; }
        #endregion

        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string HardwareId { get; set; }

        [DataMember]
        public bool IsLocalHost { get; set; }

        [DataMember]
        public string AuthenticationToken { get; set; }

        [DataMember]
        public bool HasConnectedLocations { get; set; }

        [DataMember]
        public bool Authenticated { get; set; }

        [DataMember]
        public int HostEnvironmentStatus { get; set; }

        [DataMember]
        public bool Removed { get; set; }

        /// <summary>
        /// Both concurrency limits are plain ints defaulting to 0, and nothing here validates them.
        /// </summary>
        [DataMember]
        public int MaxConcurrency { get; set; }

        [DataMember]
        public int MaxOffsiteConcurrency { get; set; }

        [DataMember]
        public string ManagedByBackupAgentId { get; set; }

        [DataMember]
        public bool RestoreOnly { get; set; }

        [DataMember]
        public int HostOperatingSystemType { get; set; }

        [DataMember]
        public bool IsAzureStackHci { get; set; }

        [DataMember]
        public string LicenseKeyId { get; set; }

        [DataMember]
        public string FleecingStorage { get; set; }

        /// <summary>
        /// Only the two port lists are initialized; every string stays null and every flag false
        /// until set, so readers must null-check the strings.
        /// </summary>
        public HostBaseBrief()
        {
            this.HypervisorPorts = new List<int>();
            this.ManagementServerPorts = new List<int>();
        }
    }

    /// <summary>
    /// A minimal connection record with one address plus domain, username and password; it has no
    /// constructor, so every property starts null.
    /// </summary>
    [DataContract]
    public class HostBasicBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string HostAddress { get; set; }

        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }
    }
}
