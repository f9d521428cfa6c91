using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Callbacks
{
    /// <summary>
    /// This type tells the receiver which callback payload to expect. Values are matched by name,
    /// so rename a member only together with every listener.
    /// </summary>
    [DataContract]
    public enum CallbackArgumentType
    {
        [EnumMember]
        ErrorMessageCallback,
        [EnumMember]
        DriveConnectedCallback,
        [EnumMember]
        DriveDisconnectedCallback,
        [EnumMember]
        EmailSentEventCallback,
        [EnumMember]
        AgentInstallProgressChangedCallback,
        [EnumMember]
        AgentInstalledCallback,
        [EnumMember]
        AgentUninstalledCallback,
        [EnumMember]
        BackupFolderDeleteCompletedCallback,
        [EnumMember]
        ResetParameters,
        [EnumMember]
        JobReadyCallback,
        [EnumMember]
        UpdateAvailable,
        [EnumMember]
        SplaLicenseReconnected,
        [EnumMember]
        ErrorReportUploadComplete,
        [EnumMember]
        ErrorReportCompleteCallback,

        [EnumMember]
        VssAgentInstalledCallback,
        [EnumMember]
        MspAgentConflict,
        [EnumMember]
        InstantBootCallReadyCallback,
        [EnumMember]
        InstantBootStatusesReadyCallback,
        [EnumMember]
        InstantBootShutdownCallback,
        [EnumMember]
        DataVerificationCorruptionDetectedCallback,
        [EnumMember]
        ConfigurationSyncIssueCallback,
        /// <summary>
        /// The payload for this value is the BackupAgentConnectionStatusCallback class of the same
        /// name.
        /// </summary>
        [EnumMember]
        BackupAgentConnectionStatusCallback,
        [EnumMember]
        FileConsistentByDefaultNotification,
        [EnumMember]
        ReplicationVmsBootStatusCallback,
        [EnumMember]
        ReplicationCompleteCallback,
        [EnumMember]
        SmaStatusCallback,
        [EnumMember]
        ReplicationHostConnectionStatusChanged,
        // Appended for the MSP client (294), which names them.
        [EnumMember] InfrastructureConflict,
        // The instant boot manager (217) reports that a booted VM is being shut down.
        [EnumMember] InstantBootShutdown,
        // The job handler's (281) names for these callbacks; they stand last so that they number
        // no member after them.
        Reset = ResetParameters,
        JobReady = JobReadyCallback,
        Error = ErrorMessageCallback,
        // Appended for the offsite server library (264), which names them.
        [EnumMember] ReplicationBootStatus = 29,
        [EnumMember] ReplicationComplete = 30,
        [EnumMember] ReplicationTargetHostHandshakeFailed = 31,
        // Appended for the engine (221), which names them.
        [EnumMember] MspPortalPPConfigChanged = 32,
        [EnumMember] MspConfiguration = 33,
        [EnumMember] DefaultGUIValues = 34
    }
}
