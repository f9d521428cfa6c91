/*
 * Bundles the status of many background features into one heartbeat reply. Each sub-result class
 * here pairs its payload with a SimpleResponse, and its constructor presets that response to
 * Success true with null Data. An untouched sub-result therefore reads as a success with empty or
 * default content. HeartbeatResult's constructor creates most sub-results up front and leaves only
 * the three error-report members null, so only the parts being reported need to be set.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.UI.Service.Interface.Dto
{
    [DataContract]
    public class HeartbeatResult
    {
        [DataMember]
        public DateTime Timestamp { get; set; }

        [DataMember]
        public ActivityStreamResult ActivityStreamResult { get; set; }

        [DataMember]
        public ErrorCallbacksResult ErrorCallbacksResult { get; set; }

        /// <summary>
        /// Installer progress and installer completion arrive in separate sub-results, so one
        /// heartbeat can carry both at once.
        /// </summary>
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
        public FileLevelRestoreHeartbeatResult FileLevelRestoreHeartbeatResult { get; set; }

        [DataMember]
        public ExchangeLevelRestoreHeartbeatResult ExchangeLevelRestoreHeartbeatResult { get; set; }

        [DataMember]
        public UpdateNotificationHeartbeatResult UpdateNotificationHeartbeatResult { get; set; }

        [DataMember]
        public UpdateAvailableCallbackResult UpdateAvailableCallbackResult { get; set; }

        [DataMember]
        public ErrorReportGenerationResult ErrorReportGenerationResult { get; set; }

        [DataMember]
        public ErrorReportUploadResult ErrorReportUploadResult { get; set; }

        [DataMember]
        public ErrorReportUploadProgress ErrorReportUploadProgress { get; set; }

        /// <summary>
        /// VSS agent installer outcomes use their own sub-result, separate from the general agent
        /// installer outcome list.
        /// </summary>
        [DataMember]
        public VssAgentInstallerCompletedCallbacksResult VssAgentInstallerCompletedCallbacksResult { get; set; }

        [DataMember]
        public MspPortalLinkStatusResult MspPortalLinkStatusResult { get; set; }

        [DataMember]
        public MspAgentConflictCallbackResult MspAgentConflictCallbackResult { get; set; }

        /// <summary>
        /// Because sub-results are created eagerly, a fresh reply already holds a full object
        /// graph, and consumers can read the nested lists without null checks except where noted
        /// below.
        /// </summary>
        public HeartbeatResult()
        {
            // Records local time when the object is built, not when it is sent; DateTime.Now
            // carries DateTimeKind.Local.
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
            // Unlike the other members, these three start null, so readers must check them for
            // null before use.
            this.ErrorReportUploadResult = null;
            this.ErrorReportUploadProgress = null;
            this.ErrorReportGenerationResult = null;
            this.VssAgentInstallerCompletedCallbacksResult = new VssAgentInstallerCompletedCallbacksResult();
            this.MspPortalLinkStatusResult = new MspPortalLinkStatusResult();
            this.MspAgentConflictCallbackResult = new MspAgentConflictCallbackResult();
        }
    }

    /// <summary>
    /// Carries activity jobs. With nothing added, it reports success and an empty job list.
    /// </summary>
    [DataContract]
    public class ActivityStreamResult
    {
        [DataMember]
        public System.Collections.Generic.List<JobBrief> Jobs { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        public ActivityStreamResult()
        {
            this.Jobs = new System.Collections.Generic.List<JobBrief>();
            this.SimpleResponse = new SimpleResponse
            {
                Success = true,
                Data = null
            };
        }
    }
    
    /// <summary>
    /// Conflict stays false unless set, so a fresh instance reports success with no conflict.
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
    /// The constructor leaves Status null and presets only the response.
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
    /// Carries error notifications as ErrorNotificationBrief items, starting from an empty list.
    /// </summary>
    public class ErrorCallbacksResult
    {
        [DataMember] public System.Collections.Generic.List<ErrorNotificationBrief> ErrorNotifications { get; set; }

        [DataMember] public SimpleResponse SimpleResponse { get; set; }

        public ErrorCallbacksResult()
        {
            this.ErrorNotifications = new System.Collections.Generic.List<ErrorNotificationBrief>();
            this.SimpleResponse = new SimpleResponse
            {
                Success = true,
                Data = null
            };
        }
    }

    /// <summary>
    /// Progress entries are string key and value pairs held in a list, so the same key may appear
    /// more than once and entries keep the order in which they were added.
    /// </summary>
    public class AgentInstallerProgressCallbacksResult
    {
        [DataMember]
        public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> InstallerProgress { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        public AgentInstallerProgressCallbacksResult()
        {
            this.InstallerProgress = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
            this.SimpleResponse = new SimpleResponse
            {
                Success = true,
                Data = null
            };
        }

    }

    /// <summary>
    /// Collects installer outcomes; the list starts empty.
    /// </summary>
    public class AgentInstallerCompletedCallbacksResult
    {
        [DataMember]
        public System.Collections.Generic.List<InstallerOutcomeBrief> InstallerOutcome { get; set; }


        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }


        public AgentInstallerCompletedCallbacksResult()
        {
            this.InstallerOutcome = new System.Collections.Generic.List<InstallerOutcomeBrief>();
            this.SimpleResponse = new SimpleResponse
            {
                Success = true,
                Data = null
            };
        }
    }

    /// <summary>
    /// Has the same shape as AgentInstallerCompletedCallbacksResult but holds
    /// VssAgentInstallerOutcomeBrief items.
    /// </summary>
    public class VssAgentInstallerCompletedCallbacksResult
    {
        [DataMember]
        public System.Collections.Generic.List<VssAgentInstallerOutcomeBrief> InstallerOutcome { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        public VssAgentInstallerCompletedCallbacksResult()
        {
            this.InstallerOutcome = new System.Collections.Generic.List<VssAgentInstallerOutcomeBrief>();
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
        public System.Collections.Generic.List<ResetParametersBrief> ResetParametersList { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        public StartFromScratchCallbacksResult()
        {
            // Unlike the other lists here, this one starts null, so a consumer gets null rather
            // than an empty list until it is set.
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
            // Holds no update information by default; a consumer gets null until a
            // CheckForUpdatesBrief is set.
            this.CheckForUpdatesBrief = null;
            this.SimpleResponse = new SimpleResponse
            {
                Success = true,
                Data = null
            };
        }
    }

    [DataContract]
    public class AgentConnectionTestResult
    {
        /// <summary>
        /// Defaults to false even though SimpleResponse is preset to success, so Result must be set
        /// explicitly for a positive outcome.
        /// </summary>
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

    [DataContract]
    public class HostDiscoveryResult
    {
        /// <summary>
        /// Maps a string key to a flag. Dictionary keys are unique, so setting the same key twice
        /// through the indexer keeps the last value, while Add with an existing key throws.
        /// </summary>
        [DataMember]
        public System.Collections.Generic.Dictionary<string, bool> HostDiscoveryStatus { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        public HostDiscoveryResult()
        {
            // Starts empty, so a key that is absent has no entry rather than a false value;
            // TryGetValue or ContainsKey tells the two apart.
            this.HostDiscoveryStatus = new System.Collections.Generic.Dictionary<string, bool>();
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
        /// Progress defaults to 0 and HeartbeatResult to null, so a fresh instance carries no file
        /// restore detail.
        /// </summary>
        [DataMember]
        public int Progress { get; set; }

        [DataMember]
        public FileLevelRestoreHeartbeatBrief HeartbeatResult { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }

        public FileLevelRestoreHeartbeatResult()
        {
            this.HeartbeatResult = null;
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
            // Null unless set, so readers must check it for null before reading the counts.
            this.ExchangeExtractionProgress = null;

            this.SimpleResponse = new SimpleResponse
            {
                Success = true,
                Data = null
            };
        }
    }

    /// <summary>
    /// Holds two flags, both false unless set, plus the usual preset success response.
    /// </summary>
    [DataContract]
    public class UpdateNotificationHeartbeatResult
    {
        [DataMember]
        public bool HostRequiresUpdate { get; set; }

        [DataMember]
        public bool UpdateNotificationSeen { get; set; }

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
}
