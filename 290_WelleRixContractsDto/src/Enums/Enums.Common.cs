/*
 * Declares shared vocabulary for the program's messages: a class of string topic values, two
 * classes of short string codes, and many enums marked [DataContract] with [EnumMember] on their
 * members. DataContractSerializer writes each marked value as its member name, while casts,
 * integer storage and numeric serializers see the number, so both the name and the number of a
 * marked member are part of a contract. Many enums add alias members without [EnumMember] that
 * reuse an existing number, and the [Flags] enums build combined values from bits. Nothing here
 * holds state, runs code or needs calls in any order; what matters is defaults, numbering and how
 * values combine.
 */
using System;
using System.Runtime.Serialization;

// ReSharper disable InconsistentNaming
namespace WelleRix.Contracts.Dto.Enums
{
    namespace Common
    {
        /// <summary>
        /// The topics are static fields rather than constants, so they cannot be switch case labels
        /// or attribute arguments; compare against them with string equality. Every value is
        /// lowercase with words joined by hyphens, and == on strings is ordinal and case-sensitive,
        /// so "Connect" would not match the Connect topic.
        /// </summary>
        public static class InstructionTopic
        {
            /// <summary>
            /// Connect, Disconnect, Reconnecting and Reconnect are four separate values.
            /// "reconnect" is a prefix of "reconnecting", so a StartsWith("reconnect") test would
            /// match both topics, while exact equality keeps them apart.
            /// </summary>
            public static string Connect = "connect";
            public static string Disconnect = "disconnect";
            public static string Reconnecting = "reconnecting";
            public static string Reconnect = "reconnect";
            public static string Broadcast = "broadcast";
            public static string Data = "data";
            public static string Activity = "activity";
            public static string OperationInstruction = "operation-instruction";
            public static string InstructionResponse = "instruction-response";
            public static string MessageReceived = "message-received";
            public static string InfrastructureUpdate = "infrastructure-update";
            public static string OffsiteServerInfrastructureUpdate = "offsite-server-infrastructure-update";
            public static string EndpointInfrastructureUpdate = "endpoint-infrastructure-update";
            public static string SiteManagerAdded = "site-manager-added";
            public static string ConnectorAdded = "connector-added";
            /// <summary>
            /// "paged-restorable-data" ends with the whole of "restorable-data", so an EndsWith or
            /// Contains test would send paged messages to the RestorableData handler as well; only
            /// a full-string match separates the two.
            /// </summary>
            public static string RestorableData = "restorable-data";
            public static string PagedRestorableData = "paged-restorable-data";
            public static string VerifyBackupLocation = "verify-backup-location";
            public static string TestConnectionBackupLocation = "test-connection-backup-location";
            public static string JobErrorMessage = "job-error-message";
            public static string VerifyDecryptionKey = "verify-decryption-key";
            public static string JobDriveList = "job-drive-list";
            public static string DirectoryList = "directory-list";
            public static string CreateFolder = "create-folder";
            public static string AssignLicenseKey = "assign-license-key";
            public static string UnassignLicenseKey = "unassign-license-key";
            public static string TestHostConnection = "test-host-connection";
            public static string HostAgentUpgrade = "host-agent-upgrade";
            public static string OperationHistory = "operation-history";
            public static string ErrorHistory = "error-history";
            public static string Rediscover = "rediscover";
            public static string AbortJob = "abort-job";
            public static string SiteManagerSyncErrors = "site-manager-sync-errors";
            public static string NotificationServiceOverride = "notification-service-override";
            public static string SiteUpdated = "site-updated";
            public static string CleanMspData = "clean-msp-data";
            public static string Logout = "logout";
            public static string SplaUpdate = "spla-update";
            public static string RefreshSplaKeys = "refresh-spla-keys";
            /// <summary>
            /// "push-update-activity" begins with "push-update", the same prefix trap as the
            /// restorable-data pair, so PushUpdate and PushUpdateActivity are told apart only by
            /// full equality.
            /// </summary>
            public static string PushUpdate = "push-update";
            public static string PushUpdateActivity = "push-update-activity";
            public static string ConfigDownload = "config-download";
            public static string ForceTemplateAssignment = "force-template-assignment";
            public static string StartFromScratch = "start-from-scratch";
            public static string BackupSettings = "backup-settings";
            public static string BackupLocationPool = "backup-location-pool";
            public static string SetMasterEncryptionKey = "set-master-encryption-key";
            public static string SetDefaultBackupLocationPool = "set-default-backup-location-pool";
            public static string DeleteBackupLocationPool = "delete-backup-location-pool";
            public static string SetBackupLocationSubscribers = "set-backup-location-subscribers";
            public static string AddAccount = "add-account";
            public static string ForwardPassword = "forward-password";
            public static string SetAccountAccess = "set-account-access";
            public static string ActiveModeUpdate = "active-mode-update";
            public static string UpdateAccount = "update-account";
            public static string DeleteAccount = "delete-account";
            public static string RegenerateAccountPassword = "regenerate-account-password";
            public static string CdpUpdate = "cdp-update";
            public static string RequestAccountBackupLocation = "request-account-backup-location";
            public static string UpdateAccountBackupLocation = "update-account-backup-location";
            public static string OffsiteServerAdded = "offsite-server-added";
            public static string UpdateOffsiteServerIpAndPorts = "update-offsite-server-ip-and-ports";
            public static string RefreshOffsiteServerAccounts = "refresh-offsite-server-accounts";
            public static string GetAllOffsiteServerAccounts = "get-all-offsite-server-accounts";
            public static string SwitchUnmanagedOffsiteServerAccountToManaged = "switch-unmanaged-offsite-server-account-to-managed";
            public static string SwitchUnmanagedOffsiteServerBackupLocationToManaged = "switch-unmanaged-offsite-server-backup-location-to-managed";
            public static string SendStorageReports = "send-storage-reports";
            public static string VerifyOffsiteServerAccountPassword = "verify-offsite-server-account-password";
            /// <summary>
            /// OfficeTenantIdAcquired uses the prefix "office-" without "365", while the next eight
            /// values all start with "office-365-"; a prefix filter on "office-365-" leaves this
            /// one out.
            /// </summary>
            public static string OfficeTenantIdAcquired = "office-tenant-id-acquired";
            public static string Office365Activity = "office-365-activity";
            public static string Office365Discovered = "office-365-discovered";
            public static string Office365MailboxDiscovered = "office-365-mailbox-discovered";
            public static string Office365SharePointSiteDiscovered = "office-365-share-point-site-discovered";
            public static string Office365OneDriveAccountDiscovered = "office-365-one-drive-account-discovered";
            public static string Office365SubscriptionLimitExceeded = "office-365-subscription-limit-exceeded";
            public static string Office365ReloadActiveUserInterface = "office-365-reload-active-user-interface";
            /// <summary>
            /// "office-365-discovery" and "office-365-discovered" (Office365Discovered) share
            /// everything but their endings, so a shortened or prefix comparison would merge the
            /// two topics.
            /// </summary>
            public static string Office365Discovery = "office-365-discovery";
            public static string VmOffsiteCopyLocationsWithStatus = "vm-offsite-copy-locations-with-status";
            public static string SetBackupLocationPoolsBackupPriority = "set-backup-location-pools-backup-priority";
            public static string SetMultipleOffsiteBackupLocationPoolsEnabledState = "set-multiple-offsite-backup-location-pools-enabled-state";
            public static string UpdateRestrictions = "update-restrictions";
            public static string RetrieveVolumes = "retrieve-volumes";
            public static string RetrieveBackupSchedules = "retrieve-backup-schedules";
            public static string RetrieveBackupSettings = "retrieve-backup-settings";
            public static string RetrieveMachineDetails = "retrieve-machine-details";
            public static string IsBackupEncryptionKeySet = "is-backup-encryption-key-set";
            public static string SetBackupSettings = "set-backup-settings";
            public static string RetrieveRestorableServers = "retrieve-restorable-servers";
            public static string RetrieveRestorableVersions = "retrieve-restorable-versions";
            public static string RetrieveBackedUpVolumes = "retrieve-backed-up-volumes";
            public static string TestHypervisorConnection = "test-hypervisor-connection";
            public static string SetLicenseKey = "set-license-key";
            public static string SetProtectedVolumes = "set-protected-volumes";
            public static string TestAosConnection = "test-aos-connection";
            public static string EndpointManagerAdded = "endpoint-manager-added";
            public static string EndpointManagerInstallationStatus = "endpoint-manage-installation-status";
            public static string SetBackupPolicies = "set-backup-policies";
            public static string RetrieveBackupPolicies = "retrieve-backup-policies";
            public static string AssignBackupPolicies = "assign-backup-policies";
            public static string DeleteBackupPolicies = "delete-backup-policies";
            public static string ChangeDefaultBackupPolicies = "change-default-backup-policies";
            public static string DeleteEndpoints = "delete-endpoints";
            public static string RetrieveBackupLocations = "retrieve-backup-locations";
            public static string RetrieveEndpoints = "retrieve-endpoints";
            public static string DeleteBackupLocation = "delete-backup-location";
            public static string RetrieveInstallationDetails = "retrieve-installation-details";
            public static string UnlinkFromCmc = "unlink-from-cmc";
            public static string ApproveEndpoints = "approve-endpoints";
            public static string DeleteBackupData = "delete-backup-data";
            public static string GenerateAndSendErrorReports = "generate-and-send-error-reports";
            public static string RetrieveRestorableEndpoints = "retrieve-restorable-endpoints";
            public static string StartGranularRestoreSession = "start-granular-restore-session";
            public static string RetrieveGranularRestoreDirectories = "retrieve-granular-restore-directories";
            public static string FilterGranularRestoreFiles = "filter-granular-restore-files";
            public static string EndGranularRestoreSession = "end-granular-restore-session";
            public static string SetBackupLocation = "set-backup-location";
            public static string UpdateInformation = "update-information";
            /// <summary>
            /// "consent-to-start-from-scratch" ends with the whole StartFromScratch value
            /// "start-from-scratch", so an EndsWith test for the latter also matches this topic.
            /// </summary>
            public static string ConsentToStartFromScratch = "consent-to-start-from-scratch";
            public static string ConfigureInstallation = "configure-installation";
            public static string RetrieveInstallationConfiguration = "retrieve-installation-configuration";
            public static string SetEndpointAgents = "set-endpoint-agents";
            public static string UnconfigureCustomer = "unconfigure-customer";
            public static string ModifyIpAddress = "modify-ip-address";
            public static string ConfigureCustomerEncryption = "configure-customer-encryption";
            public static string DeleteGroupLabels = "delete-group-labels";
            public static string SetGroupLabels = "set-group-labels";
            public static string ViewSkippedFiles = "view-skipped-files";
            public static string SkipFiles = "skip-files";
            public static string UpdateDisabledEndpoint = "update-disabled-endpoint";
            /// <summary>
            /// These last three are the only values that begin with "mpm-", so a prefix filter on
            /// "mpm-" selects exactly MpmSitesDiscovered, MpmJobNotification and
            /// MpmPerformedActionsUpdate.
            /// </summary>
            public static string MpmSitesDiscovered = "mpm-sites-discovered";
            public static string MpmJobNotification = "mpm-job-notification";
            public static string MpmPerformedActionsUpdate = "mpm-performed-actions-update";
        }

        /// <summary>
        /// Members are numbered explicitly from 0 to 24 with no gaps, and Successful is 0, so a
        /// field never assigned reads as Successful. DataContractSerializer writes the member name,
        /// so renaming a member changes the text peers receive even when its number is kept.
        /// </summary>
        [Serializable, DataContract]
        public enum AgentConnectionStatus
        {
            [EnumMember] Successful = 0,
            [EnumMember] InvalidAgentPassword = 1,
            [EnumMember] InvalidPortalCredentials = 2,
            [EnumMember] InvalidPortalTempKey = 3,
            [EnumMember] InvalidPortalAccountType = 4,
            [EnumMember] InactivePortalAccount = 5,
            [EnumMember] NoPortalAccess = 6,
            [EnumMember] EntityIdNotFound = 7,
            [EnumMember] StorageCodeNotFound = 8,
            [EnumMember] NetworkIssues = 9,
            [EnumMember] Unknown = 10,
            [EnumMember] AccountLocked = 11,
            [EnumMember] ConnectorNotSupported = 12,
            [EnumMember] ConnectorConflict = 13,
            [EnumMember] AgentBlocked = 14,
            // Appended for the MSP client (294), which names them.
            [EnumMember] Success = 15,
            [EnumMember] PasswordLockedAfterRepeatedFailedPasswordAttempts = 16,
            [EnumMember] BlockedDueToPayment = 17,
            [EnumMember] UnknownError = 18,
            [EnumMember] NetworkError = 19,
            /// <summary>
            /// Successful (0), Success (15) and OK (20) are three distinct numbers, so a check for
            /// one does not accept the others. The same holds for InvalidAgentPassword (1) and
            /// InvalidPassword (22), NetworkIssues (9) and NetworkError (19), and Unknown (10) and
            /// UnknownError (18).
            /// </summary>
            [EnumMember] OK = 20,
            [EnumMember] EntityDisabled = 21,
            [EnumMember] InvalidPassword = 22,
            [EnumMember] InvalidAgentId = 23,
            /// <summary>
            /// NoAccessPermission (24) is separate from NoPortalAccess (6), and AccountLocked (11)
            /// from PasswordLockedAfterRepeatedFailedPasswordAttempts (16); a handler for one case
            /// of each pair does not see the other.
            /// </summary>
            [EnumMember] NoAccessPermission = 24
        }

        /// <summary>
        /// None is 0 and therefore the value of any unassigned field, so a disconnect that sets no
        /// reason reads as None rather than Unregistered or Conflict.
        /// </summary>
        [Serializable, DataContract]
        public enum AgentDisconnectedReason
        {
            [EnumMember] None = 0,
            [EnumMember] Unregistered = 1,
            [EnumMember] Conflict = 2
        }

        /// <summary>
        /// None is 0 and is the default; the named kinds run 1 to 10 with no gaps. Casting any
        /// other integer still compiles and runs, giving an unnamed value for which Enum.IsDefined
        /// returns false.
        /// </summary>
        [Serializable, DataContract]
        public enum AgentSyncErrorType
        {
            [EnumMember] None = 0,
            [EnumMember] Infrastructure = 1,
            [EnumMember] OperationHistory = 2,
            [EnumMember] Progress = 3,
            [EnumMember] Tamper = 4,
            [EnumMember] SplaUsage = 5,
            // Appended for the MSP client (294), which names them.
            [EnumMember] PortalUpdateFailed = 6,
            [EnumMember] OperationHistoryQueueDamaged = 7,
            [EnumMember] SplaUsageQueueDamaged = 8,
            [EnumMember] SyncErrorQueueDamaged = 9,
            [EnumMember] LoadAgentIdentificationFailure = 10
        }

        /// <summary>
        /// Only 0 and 2 are named; 1 has no member. The identifier LannotoVmBackup stands for 0
        /// here, 1 in ConsumerType and 2 in SubscriptionTier, so convert between these enums by
        /// name, never by integer cast.
        /// </summary>
        [Serializable, DataContract]
        public enum AgentType
        {
            [EnumMember] LannotoVmBackup = 0,
            [EnumMember] LannotoPhysicalServerBackup = 2
        }

        /// <summary>
        /// Value 2 has no member, so the values run 0, 1, 3, 4. A cast of 2 yields an unnamed
        /// value, and DataContractSerializer refuses to write a value that matches no [EnumMember].
        /// </summary>
        [Serializable, DataContract]
        public enum AlertCheck
        {
            [EnumMember] AgentConnectivity = 0,
            [EnumMember] SkippedSchedule = 1,
            [EnumMember] AlertStateRetention = 3,
            [EnumMember] ProductConnectivity = 4
        }

        /// <summary>
        /// Pending is 0, so an alert message created without a status counts as pending; Sent is
        /// the only other state.
        /// </summary>
        [Serializable, DataContract]
        public enum AlertMessageStatus
        {
            [EnumMember] Pending = 0,
            [EnumMember] Sent = 1
        }

        /// <summary>
        /// Numeric order does not follow severity: Fail is 1, Warn 2 and Info 3, so a test such as
        /// state &gt;= Warn also admits Info. Compare against named members instead of ranges.
        /// </summary>
        [Serializable, DataContract]
        public enum AlertState
        {
            [EnumMember] Ok = 0,
            [EnumMember] Fail = 1,
            [EnumMember] Warn = 2,
            [EnumMember] Info = 3,
            // Appended for the MSP client (294), which names them.
            [EnumMember] Critical = 4,
            /// <summary>
            /// Warning (5) and Warn (2) are distinct values, as are Critical (4) and Fail (1); code
            /// that checks one member of each pair misses the other.
            /// </summary>
            [EnumMember] Warning = 5
        }

        /// <summary>
        /// Agent is 0, so an item whose type is never set is taken as an agent.
        /// </summary>
        [Serializable, DataContract]
        public enum AlertStateItemType
        {
            [EnumMember] Agent = 0,
            [EnumMember] VirtualMachine = 1
        }

        /// <summary>
        /// Numbered 0 to 5 without gaps; AgentConnection is the zero value and so what an unset
        /// field holds.
        /// </summary>
        [Serializable, DataContract]
        public enum AlertStateType
        {
            [EnumMember] AgentConnection = 0,
            [EnumMember] SkippedBackup = 1,
            [EnumMember] SkippedOffsiteCopy = 2,
            [EnumMember] SkippedVerification = 3,
            [EnumMember] OffsiteServerConnection = 4,
            [EnumMember] EndpointManagerConnection = 5
        }

        /// <summary>
        /// A [Flags] set in which each member is a single bit, so values combine with |: backup and
        /// offsite failures together are BackupFailed | OffsiteFailed = 2 | 32 = 34. Test
        /// membership with (value &amp; flag) != 0 or HasFlag. DataContractSerializer writes a
        /// combination as the member names separated by spaces, here "BackupFailed OffsiteFailed".
        /// </summary>
        [Serializable, DataContract, Flags]
        public enum AlertType
        {
            /// <summary>
            /// None is 0, the empty set. HasFlag(None) returns true for every value, so test for an
            /// empty set with value == None.
            /// </summary>
            [EnumMember] None = 0,
            [EnumMember] BackupSuccess = 1 << 0, // 1
            [EnumMember] BackupFailed = 1 << 1, // 2
            [EnumMember] BackupSkipped = 1 << 2, // 4
            [EnumMember] BackupWarning = 1 << 3, // 8
            [EnumMember] OffsiteSuccess = 1 << 4, // 16
            [EnumMember] OffsiteFailed = 1 << 5, // 32
            [EnumMember] OffsiteSkipped = 1 << 6, // 64
            [EnumMember] OffsiteWarning = 1 << 7, // 128
            [EnumMember] RestoreSuccess = 1 << 8, // 256
            [EnumMember] RestoreFailed = 1 << 9, // 512
            [EnumMember] RestoreWarning = 1 << 10, // 1024
            [EnumMember] VerificationSuccess = 1 << 11, // 2048
            [EnumMember] VerificationFailed = 1 << 12, // 4096
            [EnumMember] VerificationSkipped = 1 << 13, // 8192
            [EnumMember] VerificationWarning = 1 << 14, // 16384
            [EnumMember] SandboxSuccess = 1 << 15, // 32768
            [EnumMember] SandboxFailed = 1 << 16, // 65536
            [EnumMember] SandboxWarning = 1 << 17, // 131072
            [EnumMember] BootSuccess = 1 << 18, // 262144
            [EnumMember] BootFailed = 1 << 19, // 524288
            [EnumMember] BootWarning = 1 << 20, // 1048576
            [EnumMember] AgentDisconnected = 1 << 21, // 2097152
            [EnumMember] AgentReconnected = 1 << 22, // 4194304
            [EnumMember] FreeSpaceLow = 1 << 23, // 8388608
            [EnumMember] FreeSpaceNormal = 1 << 24, // 16777216
            [EnumMember] HostAgentDisconnection = 1 << 25, // 33554432
            [EnumMember] OffsiteServerDisconnected = 1 << 26, // 67108864
            [EnumMember] OffsiteServerReconnected = 1 << 27, // 134217728
            [EnumMember] OffsiteServerFreeSpaceLow = 1 << 28, // 268435456
            [EnumMember] OffsiteServerFreeSpaceNormal = 1 << 29, // 536870912
            /// <summary>
            /// Bit 30 is the highest bit that keeps an int positive; 1 &lt;&lt; 31 is int.MinValue.
            /// Office365AlertType avoids this limit with a ulong base.
            /// </summary>
            [EnumMember] ReplicationFailed = 1 << 30 // 1073741824
        }

        /// <summary>
        /// Connected (1) and NotConnected (2) are both positive, so status &gt; 0 is not a success
        /// test; compare with Connected. Unknown (0) is the default.
        /// </summary>
        [DataContract]
        public enum AosConnectionStatus
        {
            [EnumMember] Unknown = 0,
            [EnumMember] Connected = 1,
            [EnumMember] NotConnected = 2,
            [EnumMember] IncorrectCredentials = 3,
            [EnumMember] Unsupported = 4,
            [EnumMember] StorageNotFound = 5
        }

        /// <summary>
        /// The member names carry version numbers that differ from their values: Version6 is 0 and
        /// Version7 is 1, so comparing the integer to 6 or 7 never matches; compare members
        /// instead.
        /// </summary>
        [Serializable, DataContract]
        public enum AosVersion
        {
            [EnumMember] Version6 = 0,
            [EnumMember] Version7 = 1,
            // Appended for the MSP client (294), which names them.
            [EnumMember] Vmb9 = 2
        }

        /// <summary>
        /// The first member is set to 1 and the next 26 take implicit values counting up by one,
        /// ending with AccountIsOnServer = 27; explicit numbering resumes at 28. Inserting a member
        /// inside the implicit block shifts every later one by one, and AccountIsOnServer would
        /// then become 28 and share its number with WindowsAgentInstallerMsiCall, so new members
        /// belong at the end with explicit values.
        /// </summary>
        [Serializable, DataContract]
        public enum ApiCallIdentifier
        {
            /// <summary>
            /// Starting at 1 leaves 0 without a member, and 0 is what an unassigned field of this
            /// type holds.
            /// </summary>
            [EnumMember] AgentApiAddOperationHistoryUrl = 1,
            /// <summary>
            /// Implicit value 2. Blank lines between groups do not affect numbering; only member
            /// order does.
            /// </summary>
            [EnumMember] AgentApiAddSyncErrorUrl,

            [EnumMember] AgentApiRegisterUrl,
            [EnumMember] AgentApiAuthenticateUrl,
            [EnumMember] AgentApiGetAgentMspDetailsUrl,
            [EnumMember] AgentApiUnregisterUrl,

            [EnumMember] AgentApiInstructionResponseUrl,

            [EnumMember] AgentApiSavePublicKeyUrl,
            [EnumMember] AgentApiAllowedUrl,
            [EnumMember] AgentApiSaveTimezoneUrl,
            [EnumMember] AgentApiLatestSplaKeyUrl,
            [EnumMember] AgentApiAddSplaUsageUrl,
            [EnumMember] AgentApiTestConnectionUrl,
            /// <summary>
            /// AgentApiMinSupportedVersionUrl is 14 and MinSupportedVersion further down is 62;
            /// similar names here are separate values.
            /// </summary>
            [EnumMember] AgentApiMinSupportedVersionUrl,

            [EnumMember] AgentApiUpdateInfrastructureFailureUrl,
            [EnumMember] AgentApiUpdateInfrastructureLastUpdateTimeUrl,
            [EnumMember] AgentApiUpdateInfrastructureUrl,

            /// <summary>
            /// GetInstructionPublicKey is 18 by implicit counting, while InstructionPublicKey below
            /// is 58.
            /// </summary>
            [EnumMember] AgentApiGetInstructionPublicKey,

            [EnumMember] PublicApiSignInUrl,
            [EnumMember] AgentApiInstallationStatus,
            [EnumMember] AgentApiBackupSettingsDownloadUrl,
            [EnumMember] AgentApiAddFreeSpaceAlert,
            [EnumMember] AgentApiWelcomeMessageUrl,
            /// <summary>
            /// RoeUrl is 24 here, 11 in BaasApiCallIdentifier and 4 in OfficeApiCallIdentifier; the
            /// shared name does not mean a shared number.
            /// </summary>
            [EnumMember] RoeUrl,
            [EnumMember] AgentRefreshOffsiteLocationDetails,
            [EnumMember] StorageStatistics,
            /// <summary>
            /// Value 27, the last implicit one, directly below the explicit
            /// WindowsAgentInstallerMsiCall = 28.
            /// </summary>
            [EnumMember] AccountIsOnServer,
            // Appended for the MSP client (294), which names them.
            [EnumMember] WindowsAgentInstallerMsiCall = 28,
            [EnumMember] CheckPortalLogin = 29,
            [EnumMember] AgentRegistration = 30,
            [EnumMember] AuthenticateAgent = 31,
            [EnumMember] AgentSavePkc = 32,
            [EnumMember] SendTimezone = 33,
            [EnumMember] UnregisterAgent = 34,
            [EnumMember] AuthenticateTestAgentConnection = 35,
            [EnumMember] UpdateInstructionResult = 36,
            [EnumMember] UpdateInstructions3 = 37,
            [EnumMember] UpdateHeartbeat = 38,
            [EnumMember] UpdateInstallationStatus = 39,
            [EnumMember] UpdateInfrastructureFailure = 40,
            [EnumMember] GetSplaKey = 41,
            [EnumMember] AddFreeSpaceAlert = 42,
            [EnumMember] AddAgentSyncErrors = 43,
            [EnumMember] AddAgentSplaUsageStatistics = 44,
            [EnumMember] AddAgentOperationHistory = 45,
            [EnumMember] SubmitStorageStatistic = 46,
            [EnumMember] RefreshAccountsDetailsManagedByCmc = 47,
            [EnumMember] ManagementInstructionKeyV5 = 48,
            [EnumMember] AgentMspDetailsV5 = 49,
            [EnumMember] IsVersionSupported = 50,
            [EnumMember] IsAgentAllowedV5 = 51,
            [EnumMember] AgentConfigDownload = 52,
            [EnumMember] GenerateAccessKey = 53,
            /// <summary>
            /// ConfigDownload (54) is separate from AgentConfigDownload (52); it also shares a name
            /// with the InstructionTopic field ConfigDownload, which is a string, and nothing here
            /// links the two.
            /// </summary>
            [EnumMember] ConfigDownload = 54,
            [EnumMember] UpdateActivity = 55,
            [EnumMember] SignIn = 56,
            [EnumMember] EmailExists = 57,
            [EnumMember] InstructionPublicKey = 58,
            [EnumMember] PushMessage = 59,
            [EnumMember] LastUpdate = 60,
            [EnumMember] AddBackupFailureUpload = 61,
            [EnumMember] MinSupportedVersion = 62,
            [EnumMember] TestConnection = 63,
            [EnumMember] SplaUsageStatistic = 64,
            [EnumMember] RefreshSpla = 65,
            [EnumMember] TimezoneCheck = 66,
            [EnumMember] AllowedTo = 67,
            [EnumMember] FinaliseUploadKeyExchange = 68,
            [EnumMember] ResultShortPoll = 69,
            [EnumMember] UnregisterFromControlPanel = 70,
            [EnumMember] GetAgentMspDetails = 71,
            [EnumMember] AuthenticateWithMsp = 72,
            [EnumMember] RegisterWithManagementConsole = 73,
            [EnumMember] AddRunningSyncError = 74,
            [EnumMember] AddCompletedOperationHistory = 75,
            [EnumMember] IsBeta = 76,
            [EnumMember] DownloadRule = 77,
            [EnumMember] SyncOffsiteLocationDetails = 78,
            /// <summary>
            /// 79 is the highest value; C# allows two members to share a number, so nothing stops a
            /// new member from reusing one by mistake.
            /// </summary>
            [EnumMember] GetMspStorageUsage = 79
        }

        /// <summary>
        /// Values 0 to 18 without gaps. Several later names resemble earlier ones yet carry other
        /// numbers: Agent is 1 but AgentApi 13, Rules 5 but Rule 17, so a lookup keyed by one does
        /// not find the other.
        /// </summary>
        [Serializable, DataContract]
        public enum ApiIdentifier
        {
            [EnumMember] Public = 0,
            [EnumMember] Agent = 1,
            [EnumMember] BaaS = 2,
            [EnumMember] Authentication = 3,
            [EnumMember] Signaler = 4,
            [EnumMember] Rules = 5,
            [EnumMember] Office = 6,
            [EnumMember] PhysicalServer = 7,
            [EnumMember] Endpoint = 8,
            [EnumMember] Mpm = 9,
            // Appended for the MSP client (294), which names them.
            [EnumMember] DataApi = 10,
            [EnumMember] CmcAgent = 11,
            [EnumMember] PortalApi = 12,
            [EnumMember] AgentApi = 13,
            [EnumMember] Portal = 14,
            [EnumMember] Mgmt = 15,
            [EnumMember] Pmgmt = 16,
            [EnumMember] Rule = 17,
            [EnumMember] LannotoCmcMspService = 18
        }

        /// <summary>
        /// Us is 0, so a field never set selects Us.
        /// </summary>
        [Serializable, DataContract]
        public enum ApiInstance
        {
            [EnumMember] Us = 0,
            [EnumMember] Eu = 1
        }

        /// <summary>
        /// Http is 0 and the default; Socket is 1.
        /// </summary>
        [Serializable, DataContract]
        public enum ApiType
        {
            [EnumMember] Http = 0,
            [EnumMember] Socket = 1
        }

        /// <summary>
        /// Unknown is 0, so an unset result is neither success nor a named failure;
        /// AssignedSuccessfully (1) is the only value whose name reports success.
        /// </summary>
        [DataContract]
        public enum AssignLicenseKeyResult
        {
            [EnumMember] Unknown = 0,
            [EnumMember] AssignedSuccessfully = 1,
            [EnumMember] BlackListed = 2,
            [EnumMember] Expired = 3,
            [EnumMember] MaxActivationsReached = 4,
            [EnumMember] WrongProductVersion = 5,
            [EnumMember] InvalidKey = 6,
            [EnumMember] ClusterSupportRequired = 7,
            /// <summary>
            /// ConnectionIssue is 8 here but 2 in UnassignLicenseKeyResult; map between the two
            /// result enums by name.
            /// </summary>
            [EnumMember] ConnectionIssue = 8,
            [EnumMember] Error = 9,
            [EnumMember] HostDoesNotExist = 10,
            // Appended for the engine (221), which names them.
            [EnumMember] NullOrWhitespace = 11,
            [EnumMember] InvalidSignature = 12,
            [EnumMember] VerifierExpired = 13,
            [EnumMember] VerifierIsEvaluation = 14,
            [EnumMember] LicenseNotAvailable = 15
        }

        /// <summary>
        /// Every member has an explicit number, mostly rising by one in declaration order, so line
        /// order carries no meaning and integers stored elsewhere keep their meaning only while
        /// numbers stay fixed. Many entries come in families such as a base action with Requested,
        /// Approved and Rejected forms; each is its own value and no arithmetic links them.
        /// </summary>
        [Serializable, DataContract]
        public enum AuditActionTopic
        {
            /// <summary>
            /// ActivateUserAccount is 0, the value any unset topic field holds.
            /// </summary>
            [EnumMember] ActivateUserAccount = 0,
            [EnumMember] AccountFailedLogin = 1,
            [EnumMember] AccountPasswordChanged = 2,
            [EnumMember] AccountPasswordResetRequest = 3,
            [EnumMember] AccountPasswordReset = 4,
            [EnumMember] AccountEmailAddressChanged = 5,
            [EnumMember] MailboxRestoreToZip = 6,
            [EnumMember] MailboxRestoreToMailbox = 7,
            [EnumMember] MailboxBrowsed = 8,
            [EnumMember] RequestResetTwoFactorAuthentication = 9,
            [EnumMember] ResetTwoFactorAuthentication = 10,
            [EnumMember] AccountDeleted = 11,
            [EnumMember] TwoFaEnabled = 12,
            [EnumMember] TwoFaDisabled = 13,
            [EnumMember] TwoFaDeviceChanged = 14,
            [EnumMember] TwoFaAccountRecovery = 15,
            [EnumMember] CustomerPortalAccessRevoked = 16,
            [EnumMember] ManualMailboxBackupPerformed = 17,
            [EnumMember] O365OrganisationAdded = 18,
            [EnumMember] O365OrganisationRemoved = 19,
            [EnumMember] O365OrganisationReGranted = 20,
            [EnumMember] MailboxIncludedForBackup = 21,
            [EnumMember] MailboxExcludedForBackup = 22,
            [EnumMember] MultipleMailboxesIncludedForBackup = 23,
            [EnumMember] MultipleMailboxesExcludedForBackup = 24,
            [EnumMember] MailboxBackupsSuspended = 25,
            [EnumMember] MailboxBackupsUnsuspended = 26,
            [EnumMember] AccountPendingActivation = 27,
            [EnumMember] SharePointObjectIncludedForBackup = 28,
            [EnumMember] SharePointObjectExcludedForBackup = 29,
            [EnumMember] MultipleSharePointObjectsIncludedForBackup = 30,
            [EnumMember] MultipleSharePointObjectsExcludedForBackup = 31,
            [EnumMember] SharePointObjectBackupsSuspended = 32,
            [EnumMember] SharePointObjectBackupsUnsuspended = 33,
            [EnumMember] SharePointObjectRestoreToZip = 34,
            [EnumMember] SharePointObjectRestoreToSharePointObject = 35,
            [EnumMember] OneDriveBrowsed = 36,
            [EnumMember] SharePointBrowsed = 37,
            [EnumMember] AccountRestrictionsApplied = 38,
            [EnumMember] AccountRestrictionsRemoved = 39,
            [EnumMember] AccountIsPrimaryFlagSet = 40,
            [EnumMember] AccountIsPrimaryFlagUnSet = 41,
            [EnumMember] MailboxContentDownloaded = 42,
            [EnumMember] OneDriveContentDownloaded = 43,
            [EnumMember] SharePointContentDownloaded = 44,
            [EnumMember] MultipleMailboxContentDownloaded = 45,
            [EnumMember] CustomerDeleted = 46,
            [EnumMember] MultipleSharePointObjectsBackupSuspended = 47,
            [EnumMember] MultipleSharePointObjectsBackupUnsuspended = 48,
            [EnumMember] MultipleMailboxBackupSuspended = 49,
            [EnumMember] MultipleMailboxBackupUnsuspended = 50,
            [EnumMember] BackupPlanChangedByUser = 51,
            [EnumMember] AccountSuccessfulLogin = 52,
            [EnumMember] MailboxItemPreviewed = 53,
            [EnumMember] ViewSkippedFiles = 54,
            [EnumMember] AbortedJob = 55,
            [EnumMember] MailboxRestoreToSameMailbox = 56,
            [EnumMember] MailboxRestoreToDifferentMailbox = 57,
            [EnumMember] EpmAccessKeyGenerated = 58,
            [EnumMember] CustomerEpaPermanentAccessKeyGenerated = 59,
            /// <summary>
            /// [Obsolete] makes each reference to this member a compiler warning, but it stays an
            /// [EnumMember] with value 60, so it still serializes and still reads back from data
            /// that contains it.
            /// </summary>
            [EnumMember] [Obsolete] EndpointManagerRegistered = 60,
            [EnumMember] BackupPolicySet = 61,
            [EnumMember] EndpointsApproved = 62,
            [EnumMember] BackupPolicyAssigned = 63,
            [EnumMember] EndpointDeleted = 64,
            [EnumMember] EndpointCustomerDeleted = 65,
            [EnumMember] BackupLocationChanges = 66,
            [EnumMember] EpmConfigurationBackupChanges = 67,
            [EnumMember] EpmServerAddressModified = 68,
            /// <summary>
            /// Also obsolete, value 69; the same rules as for EndpointManagerRegistered apply.
            /// </summary>
            [EnumMember] [Obsolete] EndpointDisabledReenabled = 69,
            [EnumMember] RestoreRequest = 70,
            [EnumMember] GranularBrowsingSessionStarted = 71,
            [EnumMember] InternalAccountSearch = 72,
            [EnumMember] InternalAccountView = 73,
            [EnumMember] InternalOrganisationSearch = 74,
            [EnumMember] InternalOrganisationView = 75,
            [EnumMember] InternalAccountSuccessfulLogin = 76,
            [EnumMember] InternalAccountPasswordResetRequest = 77,
            [EnumMember] InternalAccountPasswordReset = 78,
            [EnumMember] Office365UserDeleted = 79,
            [EnumMember] ConversationBackupsSuspended = 80,
            [EnumMember] ConversationBackupsUnsuspended = 81,
            [EnumMember] GroupMailboxBackupsSuspended = 82,
            [EnumMember] GroupMailboxBackupsUnsuspended = 83,
            [EnumMember] TeamsChatBackupsSuspended = 84,
            [EnumMember] TeamsChatBackupsUnsuspended = 85,
            [EnumMember] ConversationIncludedForBackup = 86,
            [EnumMember] ConversationExcludedForBackup = 87,
            [EnumMember] GroupMailboxIncludedForBackup = 88,
            [EnumMember] GroupMailboxExcludedForBackup = 89,
            [EnumMember] TeamsChatIncludedForBackup = 90,
            [EnumMember] TeamsChatExcludedForBackup = 91,
            [EnumMember] MultipleConversationsIncludedForBackup = 92,
            [EnumMember] MultipleConversationsExcludedForBackup = 93,
            [EnumMember] MultipleGroupMailboxesIncludedForBackup = 94,
            [EnumMember] MultipleGroupMailboxesExcludedForBackup = 95,
            [EnumMember] MultipleTeamsChatsIncludedForBackup = 96,
            [EnumMember] MultipleTeamsChatsExcludedForBackup = 97,
            [EnumMember] MultipleConversationsBackupSuspended = 98,
            [EnumMember] MultipleConversationsBackupUnsuspended = 99,
            [EnumMember] MultipleGroupMailboxesBackupSuspended = 100,
            [EnumMember] MultipleGroupMailboxesBackupUnsuspended = 101,
            [EnumMember] MultipleTeamsChatsBackupSuspended = 102,
            [EnumMember] MultipleTeamsChatsBackupUnsuspended = 103,
            /// <summary>
            /// TeamworkRestoreToHtml is 104, and TeamsRestoreToHtml at the end of the enum is 544;
            /// they are two separate values.
            /// </summary>
            [EnumMember] TeamworkRestoreToHtml = 104,
            [EnumMember] TeamworkRestoreToTeamChannel = 105,
            [EnumMember] EndpointBackupDataDeleted = 106,
            [EnumMember] MultipleBackupPlansChangedByUser = 107, // Multiple instances with customers' backup plans being changed at the same time
            [EnumMember] BackupPlanDowngraded = 108, // Backup plan of a subscription service has been downgraded forcibly by other operations
            [EnumMember] Office365ForceBillRunTriggered = 109,
            [EnumMember] AdjustBackupLimits = 110,
            [EnumMember] InternalExportItemizedBillingReport = 111,
            [EnumMember] SubscriptionActivated = 112,
            [EnumMember] SubscriptionDeactivated = 113,

            // Msp Permissions Manager service
            [EnumMember] SiteBrowsed = 114,
            [EnumMember] ExternalSharingLevelSet = 115,
            [EnumMember] CleanUpOrphanedUsers = 116,
            [EnumMember] RemoveEveryonePermissions = 117,
            [EnumMember] RevokeAccessForAUserOrGroup = 118,
            [EnumMember] RemoveSharingLink = 119,
            [EnumMember] ResetInheritance = 120,
            [EnumMember] SetItemPermissions = 121,
            [EnumMember] GeneratedFullSitePermissionsReport = 122,
            [EnumMember] GeneratedUserAndGroupAccessReport = 123,
            [EnumMember] GeneratedExternalAccessReport = 124,
            [EnumMember] O365OrganisationMpmAdded = 125,
            [EnumMember] O365OrganisationMpmRemoved = 126,
            [EnumMember] O365OrganisationMpmReGranted = 127,
            [EnumMember] MpmDiscoveryComplete = 128,
            [EnumMember] SubscriptionTrialStarted = 129,
            [EnumMember] MpmFullSitePermissionsReport = 130,
            [EnumMember] MpmUserAccessReport = 131,
            [EnumMember] MpmExternalAccessReport = 132,
            [EnumMember] RemoveAllSharingLinks = 133,
            [EnumMember] SetMigrationDataCentreRegion = 134,

            // Backup Report warnings
            [EnumMember] IgnoreBackupWarnings = 135,
            [EnumMember] IgnoreBackupWarningsFemale = 136,
            // MPM
            [EnumMember] MpmPolicyCreated = 137,
            [EnumMember] MpmPolicyEdited = 138,
            [EnumMember] MpmPolicyRemoved = 139,
            [EnumMember] MpmPolicySetToDefault = 140,
            [EnumMember] MpmPolicyAssigned = 141,
            [EnumMember] MpmPolicyUnassigned = 142,
            [EnumMember] MpmCISOAssigned = 143,
            [EnumMember] MpmViolationApprovedInFullAudit = 144,
            /// <summary>
            /// The singular and plural names differ by one letter but carry separate numbers, 144
            /// and 145; the same holds for each Violation/Violations pair below.
            /// </summary>
            [EnumMember] MpmViolationsApprovedInFullAudit = 145,
            [EnumMember] MpmViolationApprovedInIncrementalAudit = 146,
            [EnumMember] MpmViolationsApprovedInIncrementalAudit = 147,
            [EnumMember] MpmViolationResetToPolicy = 148,
            [EnumMember] MpmViolationFixed = 149,
            [EnumMember] MpmViolationsFixed = 150,
            [EnumMember] MpmNotifiedGroupOwner = 151,
            [EnumMember] MpmFullAuditPerformed = 152,
            [EnumMember] MpmIncrementalAuditPerformed = 153,
            //M365 Permissions Manager From To Do. Artefact of changes to retention policy settings - Global settings from the ribbon & 4 Eyes Approval settings
            [EnumMember] SetRetentionPolicySettings = 154,
            [EnumMember] SetRetentionPolicySettingsOnboarding = 155,
            [EnumMember] SetRetentionPolicySettingsRetentionChange = 156,
            [EnumMember] SetRetentionPolicySettingsRetentionOff = 157,
            [EnumMember] SetRetentionPolicySettingsRetentionOn = 158,
            [EnumMember] SetRetentionPolicySettingsPurgeChange = 159,
            [EnumMember] SetRetentionPolicySettingsPurgeOff = 160,
            [EnumMember] SetRetentionPolicySettingsPurgeOn = 161,
            //M365 Permissions Manager To Do from MPM
            [EnumMember] MpmViolationApprovedInFullAuditInToDo = 162,
            /// <summary>
            /// The InToDo members (162 to 170) are separate from the matching names without the
            /// suffix, such as MpmViolationFixed at 149 and MpmViolationFixedInToDo at 166.
            /// </summary>
            [EnumMember] MpmViolationsApprovedInFullAuditInToDo = 163,
            [EnumMember] MpmViolationApprovedInIncrementalAuditInToDo = 164,
            [EnumMember] MpmViolationsApprovedInIncrementalAuditInToDo = 165,
            [EnumMember] MpmViolationFixedInToDo = 166,
            [EnumMember] MpmViolationsFixedInToDo = 167,
            [EnumMember] MpmViolationResetToPolicyInToDo = 168,
            [EnumMember] MpmViolationApprovedInSiteAuditInToDo = 169,
            [EnumMember] MpmViolationNotifiedGroupOwnersInToDo = 170,
            [EnumMember] CopyPermissionsToUser = 171,
            [EnumMember] CopyPermissionsToUsers = 172,
            [EnumMember] MpmOperationHistoryReport = 173,
            [EnumMember] MpmEnforceAutomaticSettingsEnabled = 174,
            [EnumMember] MpmEnforceAutomaticSettingsDisabled = 175,
            [EnumMember] MpmAutoDeleteTeamsSharedItemsEnabled = 176,
            [EnumMember] MpmAutoDeleteTeamsSharedItemsDisabled = 177,
            [EnumMember] MpmAutoDeleteTeamsSharedItemsEnabledZeroDaysGracePeriod = 178,
            [EnumMember] MpmAutomaticallyFixSharingAndConfigurationViolationsEnabled = 179,
            [EnumMember] MpmAutomaticallyFixSharingAndConfigurationViolationsDisabled = 180,
            [EnumMember] MpmMpmAutomaticallyFixSharingAndConfigurationViolationsEnabledZeroDaysGracePeriod = 181,
            /// <summary>
            /// From here to 223 most actions appear as a base member with Requested, Approved and
            /// Rejected forms, each numbered on its own: MailboxExcludedForBackupRequested is 186,
            /// its Approved form 187 and its Rejected form 188, while the plain
            /// MailboxExcludedForBackup is 22.
            /// </summary>
            [EnumMember] FourEyeApprovalEnabled = 182,
            [EnumMember] EditFourEyePolicySettingsRequestRequested = 183,
            [EnumMember] EditFourEyePolicySettingsRequestEnableApproved = 184,
            [EnumMember] EditFourEyePolicySettingsRequestRejected = 185,
            [EnumMember] MailboxExcludedForBackupRequested = 186,
            [EnumMember] MailboxExcludedForBackupApproved = 187,
            [EnumMember] MailboxExcludedForBackupRejected = 188,
            [EnumMember] SharePointObjectExcludedForBackupRequested = 189,
            [EnumMember] SharePointObjectExcludedForBackupApproved = 190,
            [EnumMember] SharePointObjectExcludedForBackupRejected = 191,
            [EnumMember] ConversationBackupsSuspendedRequested = 192,
            [EnumMember] ConversationBackupsSuspendedApproved = 193,
            [EnumMember] ConversationBackupsSuspendedRejected = 194,
            [EnumMember] GroupMailboxExcludedForBackupRequested = 195,
            [EnumMember] GroupMailboxExcludedForBackupApproved = 196,
            [EnumMember] GroupMailboxExcludedForBackupRejected = 197,
            [EnumMember] TeamsChatExcludedForBackupRequested = 198,
            [EnumMember] TeamsChatExcludedForBackupApproved = 199,
            [EnumMember] TeamsChatExcludedForBackupRejected = 200,
            [EnumMember] MailboxBackupsSuspendedRequested = 201,
            [EnumMember] MailboxBackupsSuspendedApproved = 202,
            [EnumMember] MailboxBackupsSuspendedRejected = 203,
            [EnumMember] SharePointObjectBackupsSuspendedRequested = 204,
            [EnumMember] SharePointObjectBackupsSuspendedApproved = 205,
            [EnumMember] SharePointObjectBackupsSuspendedRejected = 206,
            [EnumMember] GroupMailboxBackupsSuspendedRequested = 207,
            [EnumMember] GroupMailboxBackupsSuspendedApproved = 208,
            [EnumMember] GroupMailboxBackupsSuspendedRejected = 209,
            [EnumMember] TeamsChatBackupsSuspendedRequested = 210,
            [EnumMember] TeamsChatBackupsSuspendedApproved = 211,
            [EnumMember] TeamsChatBackupsSuspendedRejected = 212,
            [EnumMember] O365OrganisationRemovedRequested = 213,
            [EnumMember] O365OrganisationRemovedApproved = 214,
            [EnumMember] O365OrganisationRemovedRejected = 215,
            [EnumMember] SetRetentionPolicySettingsRequested = 216,
            [EnumMember] SetRetentionPolicySettingsApproved = 217,
            [EnumMember] SetRetentionPolicySettingsRejected = 218,
            [EnumMember] ConversationExcludedForBackupRequested = 219,
            [EnumMember] ConversationExcludedForBackupApproved = 220,
            [EnumMember] ConversationExcludedForBackupRejected = 221,
            [EnumMember] FourEyeApprovalDisabled = 222,
            /// <summary>
            /// EditFourEyePolicySettingsRequestEnableApproved is 184 and this Disable counterpart
            /// 223, and FourEyeApprovalEnabled (182) and FourEyeApprovalDisabled (222) are likewise
            /// far apart; the values are not adjacent.
            /// </summary>
            [EnumMember] EditFourEyePolicySettingsRequestDisableApproved = 223,

            /// <summary>
            /// The Multiple...Requested members (224 to 233) are separate from their single-object
            /// forms, such as SharePointObjectExcludedForBackupRequested at 189.
            /// </summary>
            [EnumMember] MultipleSharePointObjectsBackupSuspendedRequested = 224,
            [EnumMember] MultipleGroupMailboxesBackupSuspendedRequested = 225,
            [EnumMember] MultipleTeamsChatsBackupSuspendedRequested = 226,
            [EnumMember] MultipleSharePointObjectsExcludedForBackupRequested = 227,
            [EnumMember] MultipleGroupMailboxesExcludedForBackupRequested = 228,
            [EnumMember] MultipleTeamsChatsExcludedForBackupRequested = 229,
            [EnumMember] MultipleMailboxesExcludedForBackupRequested = 230,
            [EnumMember] MultipleConversationsExcludedForBackupRequested = 231,
            [EnumMember] MultipleMailboxBackupSuspendedRequested = 232,
            [EnumMember] MultipleConversationsBackupSuspendedRequested = 233,
            /// <summary>
            /// Planner members span 234 to 252; PlannerRestoreToDifferentGroup (252) is listed
            /// after the bulk members rather than next to PlannerRestoreToSameGroup (237), which
            /// changes nothing because every value is explicit.
            /// </summary>
            [EnumMember] PlannerObjectIncludedForBackup = 234,
            [EnumMember] PlannerObjectExcludedForBackup = 235,
            [EnumMember] PlannerRestoreToZip = 236,
            [EnumMember] PlannerRestoreToSameGroup = 237,
            [EnumMember] PlannerObjectExcludedForBackupRequested = 238,
            [EnumMember] PlannerObjectExcludedForBackupApproved = 239,
            [EnumMember] PlannerObjectExcludedForBackupRejected = 240,
            [EnumMember] PlannerObjectBackupsSuspended = 241,
            [EnumMember] PlannerObjectBackupsUnsuspended = 242,
            [EnumMember] PlannerObjectBackupsSuspendedRequested = 243,
            [EnumMember] PlannerObjectBackupsSuspendedApproved = 244,
            [EnumMember] PlannerObjectBackupsSuspendedRejected = 245,
            [EnumMember] MultiplePlannerObjectsBackupsSuspended = 246,
            [EnumMember] MultiplePlannerObjectsBackupsUnsuspended = 247,
            [EnumMember] MultiplePlannerObjectsExcludedForBackup = 248,
            [EnumMember] MultiplePlannerObjectsIncludedForBackup = 249,
            [EnumMember] MultiplePlannerObjectsBackupsSuspendedRequested = 250,
            [EnumMember] MultiplePlannerObjectsExcludedForBackupRequested = 251,
            [EnumMember] PlannerRestoreToDifferentGroup = 252,

            // New messages
            [EnumMember] AbortOperation = 253,
            [EnumMember] CustomerAdded = 254,
            [EnumMember] AddOffsiteBackupLocation = 255,
            [EnumMember] AddPrimaryBackupLocation = 256,
            [EnumMember] AssignVirtualMachineToOffsiteBackupLocation = 257,
            [EnumMember] AssignVirtualMachineToPrimaryBackupLocation = 258,
            [EnumMember] AssignVmToBackupSettingsTemplate = 259,
            [EnumMember] ChangeBackupEncryptionKey = 260,
            [EnumMember] ChangeObsConnectionDetails = 261,
            [EnumMember] CreateBackupSettingsTemplate = 262,
            [EnumMember] CreateBackupStorageSharedReport = 263,
            [EnumMember] CreateItemisedBillingSharedReport = 264,
            [EnumMember] CreateOffsiteCopyStorageSharedReport = 265,
            [EnumMember] DeleteBackupSettingsTemplate = 266,
            [EnumMember] DeleteBackupStorageSharedReport = 267,
            [EnumMember] DeleteItemisedBillingSharedReport = 268,
            [EnumMember] DeleteOffsiteBackupLocation = 269,
            [EnumMember] DeleteOffsiteCopyStorageSharedReport = 270,
            [EnumMember] DeletePrimaryBackupLocation = 271,
            [EnumMember] DisableAlerts = 272,
            [EnumMember] DisableDailySummary = 273,
            [EnumMember] EnableAlerts = 274,
            [EnumMember] EnableDailySummary = 275,
            [EnumMember] ExportBackupStorageToCsv = 276,
            [EnumMember] ExportItemisedBillingReportToCsv = 277,
            [EnumMember] ExportOffsiteCopyStorageToCsv = 278,
            [EnumMember] GrantObsAccessToCustomer = 279,
            [EnumMember] LicenseHost = 280,
            [EnumMember] ModifyAlerts = 281,
            [EnumMember] ModifyApbInstallationName = 282,
            [EnumMember] ModifyBackupSettingsTemplate = 283,
            [EnumMember] ModifyCustomerName = 284,
            [EnumMember] ModifyDailySummary = 285,
            [EnumMember] ModifyObsInstallationName = 286,
            [EnumMember] ModifyOffsiteBackupLocation = 287,
            [EnumMember] ModifyPrimaryBackupLocation = 288,
            [EnumMember] ModifyVmbInstallationName = 289,
            [EnumMember] OBSLinkGenerated = 290,
            [EnumMember] PortalAccessGranted = 291,
            [EnumMember] PortalAccessRevoked = 292,
            [EnumMember] PSBLinkGenerated = 293,
            [EnumMember] PushSubAgent = 294,
            [EnumMember] RemoveApbInstallation = 295,
            [EnumMember] RemoveObsInstallation = 296,
            [EnumMember] RemoveVmbInstallation = 297,
            [EnumMember] RestorePhysicalServerVolume = 298,
            [EnumMember] RestoreVirtualMachine = 299,
            [EnumMember] SetOffsiteBackupLocationAsDefault = 300,
            [EnumMember] SetPrimaryBackupLocationAsDefault = 301,
            [EnumMember] TakeBackup = 302,
            [EnumMember] TakeOffsiteCopy = 303,
            [EnumMember] UnassignVmToBackupSettingsTemplate = 304,
            /// <summary>
            /// UnconfigureCustomer here is the integer 305; the InstructionTopic field of the same
            /// name is a string, and nothing in this file converts one into the other.
            /// </summary>
            [EnumMember] UnconfigureCustomer = 305,
            [EnumMember] UnlicenseHost = 306,
            [EnumMember] UpgradeApbInstallation = 307,
            [EnumMember] UpgradeObsInstallation = 308,
            [EnumMember] UpgradeVmbInstallation = 309,
            [EnumMember] VMBLinkGenerated = 310,
            [EnumMember] RevokeObsAccessFromCustomer = 311,

            /// <summary>
            /// The OneNote actions take 312 to 317 and sit apart from the other restore and browse
            /// actions, such as OneDriveBrowsed at 36.
            /// </summary>
            [EnumMember] OneNoteRestoreToOneDrive = 312,
            [EnumMember] OneNoteRestoreToSameOneDrive = 313,
            [EnumMember] OneNoteRestoreToSharePoint = 314,
            [EnumMember] OneNoteRestoreToSameSharePoint = 315,
            [EnumMember] OneNoteRestoreToZip = 316,
            [EnumMember] OneNoteBrowsed = 317,

            /// <summary>
            /// The InPlaceArchiveMailbox actions take 318 to 324 and are distinct from the ordinary
            /// mailbox actions, such as MailboxBrowsed at 8.
            /// </summary>
            [EnumMember] InPlaceArchiveMailboxBrowsed = 318,
            [EnumMember] InPlaceArchiveMailboxRestoreToPrimaryMailbox = 319,
            [EnumMember] InPlaceArchiveMailboxRestoreToSameMailbox = 320,
            [EnumMember] InPlaceArchiveMailboxRestoreToDifferentMailbox = 321,
            [EnumMember] InPlaceArchiveMailboxRestoreToZip = 322,
            [EnumMember] InPlaceArchiveMailboxItemPreviewed = 323,
            [EnumMember] InPlaceArchiveMailboxContentDownloaded = 324,

            [EnumMember] CreateAuditSharedReport = 325,
            [EnumMember] DeleteAuditSharedReport = 326,
            [EnumMember] ExportAuditReportToCsv = 327,

            [EnumMember] CreateBackupStatusSharedReport = 328,
            [EnumMember] DeleteBackupStatusSharedReport = 329,
            /// <summary>
            /// Numbering jumps from 329 to 400 here, so the integers 330 to 399 name no member of
            /// this enum and Enum.IsDefined returns false for them.
            /// </summary>
            [EnumMember] ExportBackupStatusReportToCsv = 400,

            [EnumMember] VmbStatusReport = 401,

            [EnumMember] UpdateTwoFaRecoveryEmail = 402,

            // Backup Rationalization
            [EnumMember] ProvisionNewUserBackups = 403,
            /// <summary>
            /// UnprovisionNewUserBackups (404) and UnProvisionNewGroupsAndSharePointBackups (406)
            /// differ in a capital P; C# names are case-sensitive, and DataContractSerializer
            /// writes each name exactly as declared.
            /// </summary>
            [EnumMember] UnprovisionNewUserBackups = 404,
            [EnumMember] ProvisionNewGroupsAndSharePointBackups = 405,
            [EnumMember] UnProvisionNewGroupsAndSharePointBackups = 406,

            // MPM Policy Creator
            [EnumMember] MpmPolicyCreatorPolicyCreatedUpdated = 407,
            [EnumMember] MpmPolicyCreatorPolicyCreatedUpdatedWithSettings = 408,
            [EnumMember] MpmExcludeSiteFromPolicy = 409,
            [EnumMember] MpmRemovePolicyExclusionForSite = 410,
            [EnumMember] MpmClearDefaultPolicy = 411,
            /// <summary>
            /// MpmViolationApproved (412) is a separate value from MpmViolationApprovedInFullAudit
            /// (144) and the other approval members.
            /// </summary>
            [EnumMember] MpmViolationApproved = 412,
            [EnumMember] MpmViolationsApproved = 413,
            [EnumMember] MpmViolationApprovedInReAudit = 414,
            [EnumMember] MpmViolationsApprovedInReAudit = 415,
            [EnumMember] MpmViolationsApprovedMixed = 416,
            [EnumMember] EntraIdUserBackupsSuspended = 417,
            [EnumMember] EntraIdUserBackupsUnsuspended = 418,
            [EnumMember] EntraIdUserBackupsSuspendedRequested = 419,

            /// <summary>
            /// The EntraIdGroup suspension members (420 to 422) mirror the EntraIdUser ones (417 to
            /// 419) but have their own numbers.
            /// </summary>
            [EnumMember] EntraIdGroupBackupsSuspended = 420,
            [EnumMember] EntraIdGroupBackupsUnsuspended = 421,
            [EnumMember] EntraIdGroupBackupsSuspendedRequested = 422,

            [EnumMember] ProvisionUserWorkloads = 423,
            [EnumMember] ProvisionGroupWorkloads = 424,

            [EnumMember] EntraRestoreToZip = 425,
            [EnumMember] EntraRestoreToSameEntraUser = 426,
            [EnumMember] EntraRestoreToSameEntraGroup = 427,

            [EnumMember] EntraIdUserBackupsSuspendedApproved = 428,
            [EnumMember] EntraIdUserBackupsSuspendedRejected = 429,
            [EnumMember] EntraIdGroupBackupsSuspendedApproved= 430,
            [EnumMember] EntraIdGroupBackupsSuspendedRejected = 431,

            /// <summary>
            /// The EntraIdUser provisioning family runs 432 to 436 and the group family 437 to 441;
            /// each state has its own number, so a switch must list every one it handles.
            /// </summary>
            [EnumMember] EntraIdUserBackupsUnprovisioned=432,
            [EnumMember] EntraIdUserBackupsProvisioned= 433,
            [EnumMember] EntraIdUserBackupsUnprovisionedRequested = 434,
            [EnumMember] EntraIdUserBackupsUnprovisionedApproved= 435,
            [EnumMember] EntraIdUserBackupsUnprovisionedRejected = 436,

            [EnumMember] EntraIdGroupBackupsUnprovisioned = 437,
            [EnumMember] EntraIdGroupBackupsProvisioned= 438,
            [EnumMember] EntraIdGroupBackupsUnprovisionedRequested= 439,
            [EnumMember] EntraIdGroupBackupsUnprovisionedApproved= 440,
            [EnumMember] EntraIdGroupBackupsUnprovisionedRejected= 441,

            /// <summary>
            /// The bulk EntraId members from 442 to 453 are separate from the single-object members
            /// with the same action, such as EntraIdGroupBackupsUnsuspended at 421.
            /// </summary>
            [EnumMember] MultipleEntraIdGroupBackupsUnsuspended = 442,
            [EnumMember] MultipleEntraIdGroupBackupsSuspended = 443,
            [EnumMember] MultipleEntraIdGroupBackupsSuspendedRequested = 444,

            [EnumMember] MultipleEntraIdUserBackupsUnsuspended = 445,
            [EnumMember] MultipleEntraIdUserBackupsSuspended = 446,
            [EnumMember] MultipleEntraIdUserBackupsSuspendedRequested = 447,

            [EnumMember] MultipleEntraIdGroupBackupsProvisioned = 448,
            [EnumMember] MultipleEntraIdGroupBackupsUnprovisioned = 449,
            [EnumMember] MultipleEntraIdGroupBackupsUnprovisionedRequested = 450,

            [EnumMember] MultipleEntraIdUserBackupsProvisioned =451,
            [EnumMember] MultipleEntraIdUserBackupsUnprovisioned = 452,
            [EnumMember] MultipleEntraIdUserBackupsUnprovisionedRequested = 453,

            /// <summary>
            /// MpmDailySummaryEnabled is 455; 454 names no member.
            /// </summary>
            [EnumMember] MpmDailySummaryEnabled = 455,
            [EnumMember] MpmDailySummaryDisabled = 456,
            [EnumMember] MpmDailySummaryTimeModified = 457,
            [EnumMember] MpmDailySummaryRecipientsModified = 458,
            [EnumMember] MpmAdminDeliveryMethodModified = 459,
            [EnumMember] MpmUserDeliveryMethodModified = 460,
            [EnumMember] MpmAdminRecipientsModified = 461,

            /// <summary>
            /// The three Update members take 462 to 464 and are separate from
            /// ProvisionUserWorkloads (423) and ProvisionGroupWorkloads (424).
            /// </summary>
            [EnumMember] UpdateUnprovisionedUserWorkloads = 462,
            [EnumMember] UpdateUnprovisionedGroupWorkloads = 463,
            [EnumMember] UpdateOfficeAppsProvisionState = 464,

            // Msp Operator Review
            [EnumMember] AllSelectedMailboxBackupsSuspendedApproved = 465,
            /// <summary>
            /// From 465 to 500 the AllSelected members give each kind of object an Approved form on
            /// an odd value and a Rejected form on an even one, 465 and 466 for mailbox suspension;
            /// nothing enforces that pattern, and AllSelectOfficeAppProvisionDecision at 501 is odd
            /// without being an Approved form.
            /// </summary>
            [EnumMember] AllSelectedMailboxBackupsSuspendedRejected = 466,
            [EnumMember] AllSelectedMailboxExcludedForBackupApproved = 467,
            [EnumMember] AllSelectedMailboxExcludedForBackupRejected = 468,
            [EnumMember] AllSelectedConversationBackupsSuspendedApproved = 469,
            [EnumMember] AllSelectedConversationBackupsSuspendedRejected = 470,
            [EnumMember] AllSelectedConversationExcludedForBackupApproved = 471,
            [EnumMember] AllSelectedConversationExcludedForBackupRejected = 472,
            [EnumMember] AllSelectedSharePointBackupsSuspendedApproved = 473,
            [EnumMember] AllSelectedSharePointBackupsSuspendedRejected = 474,
            [EnumMember] AllSelectedSharePointExcludedForBackupApproved = 475,
            [EnumMember] AllSelectedSharePointExcludedForBackupRejected = 476,
            [EnumMember] AllSelectedOneDriveBackupsSuspendedApproved = 477,
            [EnumMember] AllSelectedOneDriveBackupsSuspendedRejected = 478,
            [EnumMember] AllSelectedOneDriveExcludedForBackupApproved = 479,
            [EnumMember] AllSelectedOneDriveExcludedForBackupRejected = 480,
            [EnumMember] AllSelectedGroupMailboxBackupsSuspendedApproved = 481,
            [EnumMember] AllSelectedGroupMailboxBackupsSuspendedRejected = 482,
            [EnumMember] AllSelectedGroupMailboxExcludedForBackupApproved = 483,
            [EnumMember] AllSelectedGroupMailboxExcludedForBackupRejected = 484,
            [EnumMember] AllSelectedTeamsChatBackupsSuspendedApproved = 485,
            [EnumMember] AllSelectedTeamsChatBackupsSuspendedRejected = 486,
            [EnumMember] AllSelectedTeamsChatExcludedForBackupApproved = 487,
            [EnumMember] AllSelectedTeamsChatExcludedForBackupRejected = 488,
            [EnumMember] AllSelectedPlannerObjectBackupsSuspendedApproved = 489,
            [EnumMember] AllSelectedPlannerObjectBackupsSuspendedRejected = 490,
            [EnumMember] AllSelectedPlannerObjectExcludedForBackupApproved = 491,
            [EnumMember] AllSelectedPlannerObjectExcludedForBackupRejected = 492,
            [EnumMember] AllSelectedEntraIdGroupBackupsSuspendedApproved = 493,
            [EnumMember] AllSelectedEntraIdGroupBackupsSuspendedRejected = 494,
            [EnumMember] AllSelectedEntraIdGroupBackupsUnprovisionedApproved = 495,
            [EnumMember] AllSelectedEntraIdGroupBackupsUnprovisionedRejected = 496,
            [EnumMember] AllSelectedEntraIdUserBackupsSuspendedApproved = 497,
            [EnumMember] AllSelectedEntraIdUserBackupsSuspendedRejected = 498,
            [EnumMember] AllSelectedEntraIdUserBackupsUnprovisionedApproved = 499,
            [EnumMember] AllSelectedEntraIdUserBackupsUnprovisionedRejected = 500,
            [EnumMember] AllSelectOfficeAppProvisionDecision = 501,

            /// <summary>
            /// The members from 502 to 537 alternate, SharePoint on even values and OneDrive on odd
            /// ones, for example SharePointIncludedForBackup 508 and OneDriveIncludedForBackup 509.
            /// </summary>
            [EnumMember] MultipleSharePointsIncludedForBackup = 502,
            [EnumMember] MultipleOneDrivesIncludedForBackup = 503,
            [EnumMember] MultipleSharePointsExcludedForBackupRequested = 504,
            [EnumMember] MultipleOneDrivesExcludedForBackupRequested = 505,
            [EnumMember] MultipleSharePointsBackupSuspended = 506,
            [EnumMember] MultipleOneDrivesBackupSuspended = 507,
            /// <summary>
            /// SharePointIncludedForBackup (508) is separate from SharePointObjectIncludedForBackup
            /// (28), and the same holds for the other SharePoint and SharePointObject pairs.
            /// </summary>
            [EnumMember] SharePointIncludedForBackup = 508,
            [EnumMember] OneDriveIncludedForBackup = 509,
            [EnumMember] SharePointExcludedForBackup = 510,
            [EnumMember] OneDriveExcludedForBackup = 511,
            [EnumMember] SharePointBackupsSuspended = 512,
            [EnumMember] OneDriveBackupsSuspended = 513,
            [EnumMember] SharePointBackupsUnsuspended = 514,
            [EnumMember] OneDriveBackupsUnsuspended = 515,
            [EnumMember] SharePointRestoreToZip = 516,
            [EnumMember] OneDriveRestoreToZip = 517,
            [EnumMember] SharePointRestoreToSharePoint = 518,
            [EnumMember] OneDriveRestoreToOneDrive = 519,
            [EnumMember] SharePointBackupsSuspendedRequested = 520,
            [EnumMember] OneDriveBackupsSuspendedRequested = 521,
            [EnumMember] SharePointBackupsSuspendedApproved = 522,
            [EnumMember] OneDriveBackupsSuspendedApproved = 523,
            [EnumMember] SharePointBackupsSuspendedRejected = 524,
            [EnumMember] OneDriveBackupsSuspendedRejected = 525,
            [EnumMember] SharePointExcludedForBackupRequested = 526,
            [EnumMember] OneDriveExcludedForBackupRequested = 527,
            [EnumMember] SharePointExcludedForBackupApproved = 528,
            [EnumMember] OneDriveExcludedForBackupApproved = 529,
            [EnumMember] SharePointExcludedForBackupRejected = 530,
            [EnumMember] OneDriveExcludedForBackupRejected  = 531,
            [EnumMember] MultipleSharePointsExcludedForBackup = 532,
            [EnumMember] MultipleOneDrivesExcludedForBackup = 533,
            [EnumMember] MultipleSharePointsBackupUnsuspended = 534,
            [EnumMember] MultipleOneDrivesBackupUnsuspended = 535,
            [EnumMember] MultipleSharePointsBackupSuspendedRequested = 536,
            [EnumMember] MultipleOneDrivesBackupSuspendedRequested = 537,

            /// <summary>
            /// The per-workload aborted-job members (538 to 543) are separate from the general
            /// AbortedJob (55) and from AbortOperation (253).
            /// </summary>
            [EnumMember] MailboxAbortedJob = 538,
            [EnumMember] OneDriveAbortedJob = 539,
            [EnumMember] UserConversationAbortedJob = 540,
            [EnumMember] GroupMailboxAbortedJob = 541,
            [EnumMember] SharePointAbortedJob = 542,
            [EnumMember] TeamsChannelAbortedJob = 543,
            
            /// <summary>
            /// 544 is the highest value; a new member needs a number not used above, since the
            /// compiler accepts two members with the same value.
            /// </summary>
            [EnumMember] TeamsRestoreToHtml = 544
        }

        /// <summary>
        /// Security is 0, so an audit entry whose type is never set is filed as Security. AbortJob
        /// (6) here is a type, separate from AuditActionTopic.AbortedJob (55).
        /// </summary>
        [Serializable, DataContract]
        public enum AuditActionType
        {
            [EnumMember] Security = 0,
            [EnumMember] Account = 1,
            [EnumMember] Informational = 2,
            [EnumMember] Configuration = 3,
            [EnumMember] Backup = 4,
            [EnumMember] Restore = 5,
            [EnumMember] AbortJob = 6,
            [EnumMember] Management = 7
        }

        /// <summary>
        /// Unknown (0) is the default; AOS (1) and Standard (2) are the two named kinds.
        /// </summary>
        [Serializable, DataContract]
        public enum BaasAccountType
        {
            [EnumMember] Unknown = 0,
            [EnumMember] AOS = 1,
            // An offsite server's own user account, as the console link (140) creates it.
            [EnumMember] Standard = 2
        }

        /// <summary>
        /// Explicit values 0 to 24 with no gaps. Names repeat across the call-identifier enums with
        /// other numbers: AccountIsOnServer is 23 here, 27 in ApiCallIdentifier, 1 in
        /// EndpointApiCallIdentifier and 19 in PhysicalServerApiCallIdentifier, so each value must
        /// be read with its own type.
        /// </summary>
        [Serializable, DataContract]
        public enum BaasApiCallIdentifier
        {
            [EnumMember] AuthenticateUrl = 0,
            [EnumMember] GetMspDetailUrl = 1,
            [EnumMember] RegisterUrl = 2,
            [EnumMember] SavePublicKeyUrl = 3,
            [EnumMember] UnregisterUrl = 4,
            [EnumMember] SendStorageUsageReportUrl = 5,
            [EnumMember] SendStorageUsageReportPerVm = 6,
            [EnumMember] AddAccounts = 7,
            [EnumMember] DeleteAccounts = 8,
            [EnumMember] UpdateAccounts = 9,
            [EnumMember] RespondUrl = 10,
            [EnumMember] RoeUrl = 11,
            [EnumMember] SetTimezone = 12,
            /// <summary>
            /// The ReplyTo members (13 to 17) are separate values from the matching action members:
            /// AddAccounts is 7 and ReplyToAddAccounts 13.
            /// </summary>
            [EnumMember] ReplyToAddAccounts = 13,
            [EnumMember] ReplyToUpdateAccounts = 14,
            [EnumMember] ReplyToDeleteAccounts = 15,
            [EnumMember] ReplyToSetAccountAccess = 16,
            [EnumMember] ReplyToTestConnectionFromRentevan = 17,
            [EnumMember] SyncData = 18,
            [EnumMember] AddFreeSpaceAlert = 19,
            [EnumMember] UpdateOffsiteServerDetails = 20,
            [EnumMember] ApiUpdateInfrastructureLastUpdateTime = 21,
            [EnumMember] StorageStatistics = 22,
            [EnumMember] AccountIsOnServer = 23,
            [EnumMember] GetInstructionPublicKey = 24
        }

        /// <summary>
        /// Unknown is 0, so history without a recorded consistency reads as Unknown, not
        /// CrashConsistent.
        /// </summary>
        [Serializable, DataContract]
        public enum BackupHistoryConsistencyType
        {
            [EnumMember] Unknown = 0,
            [EnumMember] ApplicationConsistent = 1,
            [EnumMember] CrashConsistent = 2
        }

        /// <summary>
        /// Marked members carry the numbers 0 to 21; the unmarked lines are aliases that reuse an
        /// existing number and add none. An alias has no [EnumMember], so DataContractSerializer
        /// writes a value set through it under the marked member's name: BackupLocationType.Azure
        /// goes out as "Cloud". Enum.ToString on a number shared by two names may return either,
        /// and Enum.GetNames lists both.
        /// </summary>
        [Serializable, DataContract]
        public enum BackupLocationType
        {
            [EnumMember] Unknown = 0,
            [EnumMember] Local = 1,
            [EnumMember] Network = 2,
            [EnumMember] Server = 3,
            [EnumMember] DriveRotation = 4,
            [EnumMember] Cloud = 5,
            [EnumMember] S3 = 6,
            [EnumMember] UncShare = 7,
            [EnumMember] WelleRix = 8,
            [EnumMember] LannotoAzureCloud = 9,
            /// <summary>
            /// Azure equals Cloud (5). Removed below is numbered explicitly; an implicit member
            /// after this line would take Cloud + 1 = 6 and clash with S3.
            /// </summary>
            Azure = Cloud,
            [EnumMember] Removed = 10,
            [EnumMember] Usb = 11,
            [EnumMember] Nas = 12,
            [EnumMember] OffsiteLocal = 13,
            [EnumMember] OffsiteVirtual = 14,
            // The names the offsite server's console link (140) sends.
            LocalDrive = Local,
            UncPath = UncShare,
            /// <summary>
            /// NA equals Unknown (0), LocalDrive equals Local (1) and UncPath equals UncShare (7),
            /// so each pair compares equal with ==, and a switch cannot list both names of a pair
            /// because the compiler rejects duplicate case values.
            /// </summary>
            NA = Unknown,
            // Appended for the MSP client (294), which names them.
            [EnumMember] ConnectedToUnc = 15,
            /// <summary>
            /// ConnectedToUnc (15), ConnectedToServer (16) and ConnectedToCloud (17) are separate
            /// from UncShare (7), Server (3) and Cloud (5), and S3Cloud (18) is separate from S3
            /// (6); none of them is an alias.
            /// </summary>
            [EnumMember] ConnectedToServer = 16,
            [EnumMember] ConnectedToCloud = 17,
            [EnumMember] S3Cloud = 18,
            [EnumMember] ConnectedToHost = 19,
            /// <summary>
            /// Undefined (20) differs from Unknown (0), and only Unknown is the default.
            /// </summary>
            [EnumMember] Undefined = 20,
            [EnumMember] BackupServer = 21
        }

        /// <summary>
        /// FileFolder is 0 and therefore the default for a policy whose type is never set.
        /// </summary>
        [DataContract]
        public enum BackupPolicyBackupType
        {
            [EnumMember] FileFolder = 0,
            [EnumMember] FullImage = 1,
            [EnumMember] DataVolume = 2,
            [EnumMember] VssBackup = 3
        }

        /// <summary>
        /// Date, Month and Year rise from 0 to 2, so comparing values orders them from the finest
        /// node to the coarsest.
        /// </summary>
        [DataContract]
        public enum BackupVersionNodeType
        {
            [EnumMember] Date = 0,
            [EnumMember] Month = 1,
            [EnumMember] Year = 2
        }

        /// <summary>
        /// Ignore is -1, below Pending (0), so a range test such as status &gt;= Pending excludes
        /// it; Pending, Processing and Processed use the same numbers as InvoiceStatus.
        /// </summary>
        [Serializable, DataContract]
        public enum BillingStatus
        {
            [EnumMember] Ignore = -1,
            [EnumMember] Pending = 0,
            [EnumMember] Processing = 1,
            [EnumMember] Processed = 2
        }

        /// <summary>
        /// Values rise as the named interval lengthens, ending with Never at 4; the default is
        /// OnceEveryFifteenMinutes (0), not Never.
        /// </summary>
        [Serializable, DataContract]
        public enum CdpAppConsistency
        {
            [EnumMember] OnceEveryFifteenMinutes = 0,
            [EnumMember] OnceAnHour = 1,
            [EnumMember] OnceEveryFourHours = 2,
            [EnumMember] OnceADay = 3,
            [EnumMember] Never = 4
        }

        /// <summary>
        /// Starts at 1 and rises with the interval, from EveryFiveMinutes (1) to EveryTwelveHours
        /// (7). No member has the value 0, so default(CdpMaxFrequency) names nothing and
        /// DataContractSerializer refuses to write it; assign a member before sending.
        /// </summary>
        [Serializable, DataContract]
        public enum CdpMaxFrequency
        {
            [EnumMember] EveryFiveMinutes = 1,
            [EnumMember] EveryFifteenMinutes = 2,
            [EnumMember] EveryThirtyMinutes = 3,
            [EnumMember] EveryHour = 4,
            [EnumMember] EveryFourHours = 5,
            [EnumMember] EveryEightHours = 6,
            [EnumMember] EveryTwelveHours = 7
        }

        /// <summary>
        /// Numbers are sparse: 6 and 8 to 19 are unused, and 20 to 23 form a separate block.
        /// Unknown (-1) has no [EnumMember], so DataContractSerializer cannot write it, and it is
        /// not the default: an unassigned field holds Management (0).
        /// </summary>
        [Serializable, DataContract]
        public enum CloudApp
        {
            Unknown = -1,
            [EnumMember] Management = 0,
            [EnumMember] VmBackup = 1,
            [EnumMember] Office365 = 2,
            [EnumMember] SharePoint = 3,
            [EnumMember] EndpointBackup = 4,
            [EnumMember] Support = 5,
            /// <summary>
            /// Mpm is 7 here but 9 in both ConsumerType and ApiIdentifier; only the name matches.
            /// </summary>
            [EnumMember] Mpm = 7,
            [EnumMember] EmailLiveTracking = 20,
            [EnumMember] EmailSecurity = 21,
            [EnumMember] NextGenerationWebFilter = 22,
            [EnumMember] ServiceDashboard = 23
        }

        /// <summary>
        /// Unknown (0) is the default; Security, Backup and Administration take 1 to 3.
        /// </summary>
        [Serializable, DataContract]
        public enum CloudApplicationCategoryType
        {
            [EnumMember] Unknown = 0,
            [EnumMember] Security = 1,
            [EnumMember] Backup = 2,
            [EnumMember] Administration = 3
        }

        [Serializable, DataContract]
        public enum CloudApplicationSectionType
        {
            [EnumMember] Unknown = 0,
            [EnumMember] IndividualTools = 1,
            [EnumMember] AdminSettings = 2
        }

        /// <summary>
        /// NA is an alias for Unknown (0), while None is its own value 2, so NA == Unknown holds
        /// but NA == None does not.
        /// </summary>
        [Serializable, DataContract]
        public enum CloudBackupLocationType
        {
            [EnumMember] Unknown = 0,
            [EnumMember] Azure = 1,
            NA = Unknown,
            // Appended for the MSP client (294), which names them.
            [EnumMember] None = 2
        }

        /// <summary>
        /// Successful is 0, so a status never set reads as success.
        /// </summary>
        [DataContract]
        public enum ConfigBackupStatus
        {
            [EnumMember] Successful = 0,
            [EnumMember] Failing = 1,
            [EnumMember] FailingStorageException = 2,
            Complete = Successful,
            Failed = Failing,
            /// <summary>
            /// Complete and Failed above alias Successful (0) and Failing (1). FailedTooLarge
            /// carries its own number; without "= 3" it would follow the alias Failed and take 2,
            /// the value of FailingStorageException.
            /// </summary>
            [EnumMember] FailedTooLarge = 3
        }

        /// <summary>
        /// Values run 1 to 3 with no zero member, so default(ConnectWiseSeverity) is unnamed and
        /// cannot be written by DataContractSerializer. The numbers differ from
        /// ErrorMessageSeverity, where Warning is 1 and Error 2.
        /// </summary>
        [Serializable, DataContract]
        public enum ConnectWiseSeverity
        {
            [EnumMember] Info = 1,
            [EnumMember] Warning = 2,
            [EnumMember] Error = 3
        }

        /// <summary>
        /// LabTech is the only member and, at 0, also the default. DeliveryMechanism.LabTech is 2,
        /// a flag bit, so the two do not convert by cast.
        /// </summary>
        [Serializable, DataContract]
        public enum ConnectorType
        {
            [EnumMember] LabTech = 0
        }

        /// <summary>
        /// The value 5 is skipped between Office365 and LannotoPhysicalServerBackup.
        /// </summary>
        [Serializable, DataContract]
        public enum ConsumerType
        {
            /// <summary>
            /// WelleRixManagementConsole is 0, so it is what an unset consumer field holds.
            /// </summary>
            [EnumMember] WelleRixManagementConsole = 0,
            [EnumMember] LannotoVmBackup = 1,
            [EnumMember] LannotoOffsiteServer = 2,
            [EnumMember] ConnectWiseAutomate = 3,
            [EnumMember] Office365 = 4,
            /// <summary>
            /// LannotoPhysicalServerBackup is 6 here, 2 in AgentType and 3 in SubscriptionTier.
            /// </summary>
            [EnumMember] LannotoPhysicalServerBackup = 6,
            [EnumMember] LannotoEndpointBackup = 7,
            [EnumMember] LannotoSupportPortal = 8,
            [EnumMember] Mpm = 9,
            [EnumMember] SelfServicedUser = 10,
            // Appended for the MSP client (294), which names them.
            [EnumMember] SDK = 11
        }

        /// <summary>
        /// Unlike InstructionTopic these are const, so the compiler copies each value into every
        /// assembly that uses it; a changed value reaches callers only when they are rebuilt.
        /// Constants can also serve as switch case labels.
        /// </summary>
        public static class ContactTypeCode
        {
            public const string General = "GEN";
            public const string Technical = "TEC";
            public const string Billing = "BIL";
        }

        /// <summary>
        /// Unknown (0) is the default. Marked values run 0 to 12; Success and FailedDirectoryExists
        /// are aliases that add no number.
        /// </summary>
        [Serializable, DataContract]
        public enum CreateNewFolderResult
        {
            [EnumMember] Unknown = 0,
            [EnumMember] Error = 1,
            [EnumMember] CreatedSuccessfully = 2,
            [EnumMember] HostDoesNotExist = 3,
            [EnumMember] CannotConnectToHost = 4,
            [EnumMember] FolderAlreadyExists = 5,
            [EnumMember] InvalidFolderName = 6,
            /// <summary>
            /// Success equals CreatedSuccessfully (2). SpecialFolder below is numbered explicitly,
            /// so it does not take 3 from the alias and clash with HostDoesNotExist.
            /// </summary>
            Success = CreatedSuccessfully,
            // Refusals the offsite server's console link (140) reports.
            [EnumMember] SpecialFolder = 7,
            [EnumMember] OsDrive = 8,
            [EnumMember] FailedInvalidDriveLetter = 9,
            FailedDirectoryExists = FolderAlreadyExists,
            // Appended for the MSP client (294), which names them.
            [EnumMember] HostNotFound = 10,
            /// <summary>
            /// PathAlreadyExists (11) is not an alias of FolderAlreadyExists (5), and HostNotFound
            /// (10) is not one of HostDoesNotExist (3); a check for an existing folder or a missing
            /// host must name both values.
            /// </summary>
            [EnumMember] PathAlreadyExists = 11,
            [EnumMember] ParentPathNotFound = 12
        }

        /// <summary>
        /// Pending is 0, so a new request stays pending until a caller sets Approved or Rejected.
        /// </summary>
        [DataContract]
        public enum CriticalActionRequestStatus
        {
            Pending = 0,
            Approved = 1,
            Rejected = 2
        }

        /// <summary>
        /// Numbers differ from SubscriptionStatus, where Trial is -1 and Active 1: casting
        /// SubscriptionStatus.Active (1) to this enum gives Trial, so convert by name.
        /// </summary>
        [Serializable, DataContract]
        public enum CustomerSubscriptionStatus
        {
            [EnumMember] Unknown = 0,
            [EnumMember] Trial = 1,
            [EnumMember] TrialExpired = 2,
            [EnumMember] Active = 3,
            [EnumMember] Deactivated = 4,
            [EnumMember] Paused = 5
        }

        /// <summary>
        /// Azure is 0 and the default here; BackupLocationType.Azure is 5 and
        /// CloudBackupLocationType.Azure is 1, so the shared name carries no shared number.
        /// </summary>
        [Serializable, DataContract]
        public enum DataCentre
        {
            [EnumMember] Azure = 0,
            [EnumMember] Hsdc = 1
        }

        /// <summary>
        ///     Refers to all active servers within the current data centre region.
        /// </summary>
        [Serializable, DataContract]
        public enum DataCentreRegion
        {
            /// <summary>
            /// DE is 0, so a record that never sets a region reads as DE.
            /// </summary>
            [EnumMember] DE = 0,
            [EnumMember] UK = 1,
            [EnumMember] US = 2,
            [EnumMember] CA = 3,
            [EnumMember] FR = 4,
            [EnumMember] CH = 5,
            [EnumMember] ATL = 6
        }

        /// <summary>
        /// False is 0 and True is 1, so (DatabaseBooleanRecordStatus)Convert.ToInt32(flag) maps a
        /// bool onto it and an (int) cast gives back 0 or 1.
        /// </summary>
        public enum DatabaseBooleanRecordStatus
        {
            [EnumMember] False = 0,
            [EnumMember] True = 1
        }

        /// <summary>
        /// Active is 0 and so the value of any unset field of this type; InActive is 1.
        /// </summary>
        [Serializable, DataContract]
        public enum DatabaseRecordStatus
        {
            [EnumMember] Active = 0,
            [EnumMember] InActive = 1,

            [EnumMember] Both = 2
            //  Select both active and in active records. This is used during queries which fetch/remmove agent data when agent is removed from cloud.
            //  We need to remove old backup/restore history. Using this during delete removes old history for both active (unreg) and in-active (unconfigured) agents.
        }

        /// <summary>
        /// Failed is 0, so a result left unassigned reports failure; only an explicit Successful
        /// (1) signals success. Success and Failure are aliases without [EnumMember] and go out on
        /// the wire as Successful and Failed.
        /// </summary>
        [DataContract]
        public enum DeleteBackupDataResult
        {
            [EnumMember] Failed = 0,
            [EnumMember] Successful = 1,
            Success = Successful,
            Failure = Failed
        }

        /// <summary>
        /// Same shape as DeleteBackupDataResult: Failed is 0 and the default, Successful is 1, and
        /// the unmarked aliases Success and Failure sit on those two numbers.
        /// </summary>
        [DataContract]
        public enum DeleteBackupLocationResult
        {
            [EnumMember] Failed = 0,
            [EnumMember] Successful = 1,
            Success = Successful,
            Failure = Failed
        }

        /// <summary>
        /// Failed (0) is the default here too; since Failure == Failed, either name works in
        /// comparisons, but a switch may list only one of them.
        /// </summary>
        [DataContract]
        public enum DeleteBackupPolicyResult
        {
            [EnumMember] Failed = 0,
            [EnumMember] Successful = 1,
            Success = Successful,
            Failure = Failed
        }

        /// <summary>
        /// Same two values and aliases as the other delete results, so an unassigned endpoint
        /// deletion result is Failed.
        /// </summary>
        [DataContract]
        public enum DeleteEndpointResult
        {
            [EnumMember] Failed = 0,
            [EnumMember] Successful = 1,
            Success = Successful,
            Failure = Failed
        }

        /// <summary>
        /// Numbers match SetGroupLabelResult, with Failed at 0 in both, so an unset result reads as
        /// failure in either enum.
        /// </summary>
        [DataContract]
        public enum DeleteGroupLabelResult
        {
            [EnumMember] Failed = 0,
            [EnumMember] Successful = 1,
            Success = Successful,
            Failure = Failed
        }

        /// <summary>
        /// Flags: Email is 1 and LabTech 2, so both together are 3, written by
        /// DataContractSerializer as "Email LabTech". None (0) is the empty set, and HasFlag(None)
        /// is true for any value.
        /// </summary>
        [Serializable, DataContract, Flags]
        public enum DeliveryMechanism
        {
            [EnumMember] None = 0,
            [EnumMember] Email = 1 << 0,
            [EnumMember] LabTech = 1 << 1
        }

        /// <summary>
        /// Shares 0 and 1 with MailboxDiscoveryStatus, where Provisioned and Suppressed carry the
        /// same numbers; Discovered (2) exists only here, so casting it to MailboxDiscoveryStatus
        /// yields an unnamed value.
        /// </summary>
        [Serializable, DataContract]
        public enum DiscoveryStatus
        {
            [EnumMember] Provisioned = 0,
            [EnumMember] Suppressed = 1,
            [EnumMember] Discovered = 2
        }

        /// <summary>
        /// Numbers 0 to 6 line up with System.IO.DriveType (Fixed there is LocalDisk here, Ram is
        /// RamDisk), so an integer cast from DriveInfo.DriveType gives the matching member.
        /// </summary>
        [Serializable, DataContract]
        public enum DriveTypes
        {
            [EnumMember] Unknown = 0,
            [EnumMember] NoRoot = 1,
            [EnumMember] RemovableDisk = 2,
            [EnumMember] LocalDisk = 3,
            [EnumMember] NetworkDrive = 4,
            [EnumMember] CdRom = 5,
            [EnumMember] RamDisk = 6
        }

        /// <summary>
        /// NotSet (0) is the default and Unknown aliases it, so an unknown status and an unset one
        /// compare equal; Failed aliases FailedToAssign (3).
        /// </summary>
        [DataContract]
        public enum EndpointAgentBackupPolicyStatus
        {
            [EnumMember] NotSet = 0,
            [EnumMember] Assigning = 1,
            [EnumMember] Assigned = 2,
            [EnumMember] FailedToAssign = 3,
            Unknown = NotSet,
            Failed = FailedToAssign
        }

        /// <summary>
        /// Disconnected is 0, so a status never set reads as disconnected.
        /// </summary>
        [DataContract]
        public enum EndpointAgentConnectionStatus
        {
            [EnumMember] Disconnected = 0,
            [EnumMember] Connected = 1
        }

        /// <summary>
        /// Flags with eight single-bit members from 1 to 128. The bit positions do not match
        /// AlertType, where RestoreSuccess is 256 rather than 1, so a set of one type cannot be
        /// cast to the other.
        /// </summary>
        [Serializable, DataContract, Flags]
        public enum EndpointAlertType
        {
            [EnumMember] None = 0,
            [EnumMember] RestoreSuccess = 1 << 0,
            [EnumMember] RestoreFailed = 1 << 1,
            [EnumMember] RestoreWarning = 1 << 2,
            [EnumMember] GranularRestoreSuccess = 1 << 3,
            [EnumMember] GranularRestoreFailed = 1 << 4,
            [EnumMember] GranularRestoreWarning = 1 << 5,
            [EnumMember] EndpointManagerDisconnected = 1 << 6,
            [EnumMember] ConfigurationStorageLocationFailed = 1 << 7
        }

        /// <summary>
        /// Only the first member has an explicit value; the rest count up from 0, so
        /// AccountIsOnServer is 1, Register 3 and UpdateConfigBackupStatus 19.
        /// PhysicalServerApiCallIdentifier has similar names with other explicit numbers (Register
        /// is 2 there), and inserting a member here renumbers every later one.
        /// </summary>
        [Serializable, DataContract]
        public enum EndpointApiCallIdentifier
        {
            [EnumMember] RulesOfEngagement = 0,
            [EnumMember] AccountIsOnServer,

            [EnumMember] GetMspDetails,
            [EnumMember] Register,
            [EnumMember] Authenticate,
            [EnumMember] SetPublicKey,
            [EnumMember] SetTimeZone,
            [EnumMember] GetInstructionPublicKey,
            [EnumMember] Respond,
            [EnumMember] GetLatestSubscriptionBasedLicenseKey,
            [EnumMember] UpdateInstallationDetails,
            [EnumMember] UpdateInstallationStatus,
            [EnumMember] SyncData,
            [EnumMember] UpdateSubscriptionUsage,
            [EnumMember] UpdateStorageUsage,
            [EnumMember] SendOperationHistory,
            [EnumMember] Unregister,
            [EnumMember] UpdateLastInfrastructureUpdate,
            [EnumMember] RegisterEndpointAgent,
            [EnumMember] UpdateConfigBackupStatus
        }

        /// <summary>
        /// Unknown is 0 and the default. Values 0 to 4 match MpmJobResult, but 5 is Aborted here
        /// and Warnings there, so the two must not be cast into each other.
        /// </summary>
        [DataContract]
        public enum EndpointJobResult
        {
            Unknown = 0,
            Queued = 1,
            InProgress = 2,
            Success = 3,
            Failed = 4,
            Aborted = 5
        }

        /// <summary>
        /// Unknown, Backup and Restore carry 0, 1 and 2, the same as in MailboxOperationType,
        /// PlannerOperationType, SharePointObjectOperationType and TeamworkOperationType.
        /// </summary>
        [Serializable, DataContract]
        public enum EndpointOperationType
        {
            [EnumMember] Unknown = 0,
            [EnumMember] Backup = 1,
            [EnumMember] Restore = 2
        }

        /// <summary>
        /// SetUpAsNew is 0 and the default.
        /// </summary>
        [DataContract]
        public enum EndpointRegistrationMode
        {
            [EnumMember] SetUpAsNew = 0,
            [EnumMember] Migrate = 1,
            /// <summary>
            /// RegularRegistration aliases SetUpAsNew (0). ReplaceExisting is numbered explicitly;
            /// left implicit it would take 0 + 1 = 1 and equal Migrate.
            /// </summary>
            RegularRegistration = SetUpAsNew,
            [EnumMember] ReplaceExisting = 2
        }

        /// <summary>
        /// Three aliases map Undefined, Full and File onto Unknown (0), FullRestore (1) and
        /// GranularFileRestore (2); only the marked names appear in DataContractSerializer output.
        /// </summary>
        [Serializable, DataContract]
        public enum EndpointSubOperationType
        {
            [EnumMember] Unknown = 0,
            [EnumMember] FullRestore = 1,
            [EnumMember] GranularFileRestore = 2,
            Undefined = Unknown,
            Full = FullRestore,
            File = GranularFileRestore
        }

        /// <summary>
        /// Three-letter codes as const strings, compiled into callers like ContactTypeCode;
        /// comparisons are exact, so lowercase codes do not match.
        /// </summary>
        public static class EntityTypeCode
        {
            public const string Customer = "USR";
            public const string Msp = "MSP";
            public const string Distributor = "DIS";
        }

        /// <summary>
        /// All is 0, so a filter never set covers every entity type.
        /// </summary>
        [Serializable, DataContract]
        public enum EntityTypeFilter
        {
            [EnumMember] All = 0,
            [EnumMember] Msp = 1,
            [EnumMember] Customers = 2
        }

        /// <summary>
        /// Carries no [DataContract] or [EnumMember]; DataContractSerializer then treats every
        /// member as part of the contract by name. Unknown is 0 and the default.
        /// </summary>
        public enum EntraRestoreWarningsType
        {
            Unknown = 0,
            AppRoleAssignmentDoesNotExists = 1,
            GroupOwnerDoesNotExists = 2,
            GroupMemberDoesNotExists = 3,
            AuthenticationMethodGeneralFailure = 4,
            AppRoleAssignmentGeneralFailure = 5,
            PhotoGeneralFailure = 6,
            GroupOwnerGeneralFailure = 7,
            GroupMemberGeneralFailure = 8,
            UserZipGeneralFailure = 9,
            UserRelationshipsZipGeneralFailure = 10,
            UserPhotoZipGeneralFailure = 11,
            GroupZipGeneralFailure = 12,
            GroupRelationshipsZipGeneralFailure = 13,
            GroupPhotoZipGeneralFailure = 14,
            CustomSecurityAttributesDeactivated = 15,
            CustomSecurityAttributeGeneralFailure = 16
        }

        /// <summary>
        /// Values are explicit and declared out of order, and 10 names no member. They track
        /// JobOperationType only in part: ConfigBackupError and ConfigBackup are both 18, but
        /// RestoreError is 2 while Restore is 3, and DiskRestoreError is 16 while DiskRestore is
        /// 15, so map by name.
        /// </summary>
        [Serializable, DataContract]
        public enum ErrorMessageOperationType
        {
            [EnumMember] Default = 0,
            [EnumMember] BackupError = 1,
            [EnumMember] RestoreError = 2,
            [EnumMember] OffsiteCopyError = 3,
            [EnumMember] OffsiteRestoreError = 4,
            [EnumMember] RetentionError = 5,
            [EnumMember] RollbackError = 6,
            [EnumMember] VerificationError = 7,
            [EnumMember] RemoteExecutorError = 8,
            [EnumMember] WcfCommunicationError = 9,
            [EnumMember] InstantBootError = 11,
            [EnumMember] ReverseSeedError = 12,
            [EnumMember] SeedImportError = 13,
            [EnumMember] DataVerificationError = 14,
            [EnumMember] RdfOptimizationError = 15,
            [EnumMember] DiskRestoreError = 16,
            [EnumMember] HostDisconnectedError = 17,
            [EnumMember] ConfigBackupError = 18,
            [EnumMember] ReplicationError = 19,
            [EnumMember] ReplicationImportError = 20,
            /// <summary>
            /// ReplicationBootError, ReplicationMakeLiveError and ReplicationSwitchOffError take 50
            /// to 52; their place in the list, before 21 and 22, does not affect their values.
            /// </summary>
            [EnumMember] ReplicationBootError = 50,
            [EnumMember] ReplicationMakeLiveError = 51,
            [EnumMember] ReplicationSwitchOffError = 52,
            [EnumMember] SetJobScripts = 21,
            [EnumMember] ValidationScript = 22
        }

        /// <summary>
        /// Information aliases Info (0) and Critical aliases Error (2). Ok is 3, above Error, so
        /// numeric order is not severity order: severity &gt;= Warning also admits Ok.
        /// </summary>
        [Serializable, DataContract]
        public enum ErrorMessageSeverity
        {
            [EnumMember] Info = 0,
            [EnumMember] Warning = 1,
            [EnumMember] Error = 2,
            Information = Info,
            Critical = Error,
            [EnumMember] Ok = 3
        }

        /// <summary>
        /// All is 0, so an unset choice reports on everything; None is 3, not the default.
        /// </summary>
        [Serializable, DataContract]
        public enum EuReportingType
        {
            [EnumMember] All = 0,
            [EnumMember] Favourites = 1,
            [EnumMember] Subset = 2,
            [EnumMember] None = 3
        }

        /// <summary>
        /// Unknown is 0 and the default.
        /// </summary>
        [Serializable, DataContract]
        public enum FailedPaymentReason
        {
            [EnumMember] Unknown = 0,
            [EnumMember] InvalidCreditCardDetails = 1,
            [EnumMember] ExpiredCreditCard = 2
        }

        /// <summary>
        /// NTFS is 0, so an unset file system reads as NTFS. Unknown aliases Other (3) and is
        /// declared last, so no implicit member follows it.
        /// </summary>
        [Serializable, DataContract]
        public enum FileSystemType
        {
            [EnumMember] NTFS = 0,
            [EnumMember] FAT32 = 1,
            [EnumMember] ReFS = 2,
            [EnumMember] Other = 3,
            [EnumMember] ExFAT = 4,
            Unknown = Other
        }

        /// <summary>
        /// Success aliases Active (1), so a session reported as Success compares equal to Active;
        /// NotActive (0) is the default.
        /// </summary>
        [DataContract]
        public enum GranularRestoreSessionStatus
        {
            [EnumMember] NotActive = 0,
            [EnumMember] Active = 1,
            Success = Active
        }

        /// <summary>
        /// Unknown is 0 and Connected is 2, so a numeric test such as status &gt; Disconnected also
        /// admits InstallRequired and the later states.
        /// </summary>
        [Serializable, DataContract]
        public enum HostAccessibilityStatus
        {
            [EnumMember] Unknown = 0,
            [EnumMember] Disconnected = 1,
            [EnumMember] Connected = 2,
            [EnumMember] InstallRequired = 3,
            [EnumMember] UpdateRequired = 4,
            [EnumMember] InstallInProgress = 5
        }

        /// <summary>
        /// Unknown (0) is the default; InProgress is 1, and Successful, Failed and Cancelled follow
        /// as 2 to 4.
        /// </summary>
        [Serializable, DataContract]
        public enum HostAgentUpgradeStatus
        {
            [EnumMember] Unknown = 0,
            [EnumMember] InProgress = 1,
            [EnumMember] Successful = 2,
            [EnumMember] Failed = 3,
            [EnumMember] Cancelled = 4
        }

        /// <summary>
        /// MacAddress is the only member and, at 0, the default.
        /// </summary>
        [Serializable, DataContract]
        public enum HostIdentifierType
        {
            [EnumMember] MacAddress = 0
        }

        /// <summary>
        /// Later members repeat earlier kinds under other names and numbers: HyperV is 1 and HV 7,
        /// VmWare is 2 and VMware 9, Unknown is 0 and UNDEFINED 8. C# names are case-sensitive, so
        /// VmWare and VMware are two members and a test for one misses the other. PhysicalServer is
        /// 3 here but 2 in HypervisorType.
        /// </summary>
        [Serializable, DataContract]
        public enum HostType
        {
            [EnumMember] Unknown = 0,
            [EnumMember] HyperV = 1,
            [EnumMember] VmWare = 2,
            [EnumMember] PhysicalServer = 3,
            [EnumMember] Proxmox = 4,
            // Appended for the MSP client (294), which names them.
            [EnumMember] ESXI = 5,
            [EnumMember] VCENTER = 6,
            [EnumMember] HV = 7,
            [EnumMember] UNDEFINED = 8,
            [EnumMember] VMware = 9,
            [EnumMember] AgentLocal = 10,
            [EnumMember] M365 = 11
        }

        /// <summary>
        /// Standard is 0 and PhysicalServer 2; 1 names no member.
        /// </summary>
        [Serializable, DataContract]
        public enum HypervisorType
        {
            [EnumMember] Standard = 0,
            [EnumMember] PhysicalServer = 2
        }

        /// <summary>
        /// Three aliases share numbers: None with Unknown (0), UpdatingApplication with Installing
        /// (2), and UpdateFailed with InstallationFailed (5). Failed (1) is separate from
        /// InstallationFailed, so a failure check must test both 1 and 5.
        /// </summary>
        [Serializable, DataContract]
        public enum InstallationStatus
        {
            [EnumMember] Unknown = 0,
            [EnumMember] Failed = 1,
            [EnumMember] Installing = 2,
            [EnumMember] Installed = 3,
            [EnumMember] Rolledback = 4,
            [EnumMember] InstallationFailed = 5,
            None = Unknown,
            UpdatingApplication = Installing,
            UpdateFailed = InstallationFailed
        }

        /// <summary>
        /// Unknown is 0, so a response that never sets a status is neither success nor failure;
        /// PartialSuccess (2) lies between Success and Failed.
        /// </summary>
        [Serializable, DataContract]
        public enum InstructionResponseStatus
        {
            [EnumMember] Unknown = 0,
            [EnumMember] Success = 1,
            [EnumMember] PartialSuccess = 2,
            [EnumMember] Failed = 3
        }

        /// <summary>
        /// Pending (0) is the default; the three values equal BillingStatus's, which adds Ignore at
        /// -1.
        /// </summary>
        [Serializable, DataContract]
        public enum InvoiceStatus
        {
            [EnumMember] Pending = 0,
            [EnumMember] Processing = 1,
            [EnumMember] Processed = 2
        }

        /// <summary>
        /// Values are explicit and not in declaration order: SimulateBackup (6) is listed before
        /// SeedToDisk (2). Unknown is 0 and the default; NA (41) is a separate member, not an alias
        /// of Unknown.
        /// </summary>
        [Serializable, DataContract]
        public enum JobOperationType
        {
            [EnumMember] Unknown = 0,
            [EnumMember] Backup = 1,
            [EnumMember] SimulateBackup = 6,
            [EnumMember] SeedToDisk = 2,
            [EnumMember] Restore = 3,
            [EnumMember] Retention = 4,
            [EnumMember] Migrate = 5,
            [EnumMember] OffsiteBackup = 7,
            [EnumMember] OffsiteRestore = 8,
            [EnumMember] Verification = 9,
            [EnumMember] DedupRebuild = 10,
            [EnumMember] InstantBoot = 11,
            [EnumMember] SeedImport = 12,
            [EnumMember] DataVerification = 13,
            [EnumMember] RdfOptimization = 14,
            [EnumMember] DiskRestore = 15,
            [EnumMember] RetentionCleanup = 16,
            [EnumMember] HostDisconnected = 17,
            [EnumMember] ConfigBackup = 18,
            [EnumMember] Replication = 19,
            [EnumMember] ReplicationImport = 20,
            [EnumMember] SetJobScripts = 21,
            [EnumMember] ValidationScript = 22,
            // Appended for the MSP client (294), which names them.
            [EnumMember] BackupHyperV = 23,
            [EnumMember] BackupVmware = 24,
            /// <summary>
            /// ReplicationHyperV (25) and ReplicationVmware (26) are separate from Replication
            /// (19), as BackupHyperV and BackupVmware are from Backup (1); a test for replication
            /// jobs must list each value.
            /// </summary>
            [EnumMember] ReplicationHyperV = 25,
            [EnumMember] ReplicationVmware = 26,
            [EnumMember] ActiveSync = 27,
            [EnumMember] ReplicationPlannedFailover = 28,
            [EnumMember] BackupAgentVhdOnLocalDrive = 29,
            [EnumMember] BackupCloud = 30,
            [EnumMember] ReplicationCloud = 31,
            [EnumMember] ActiveSyncCloud = 32,
            [EnumMember] BackupAgentFile = 33,
            [EnumMember] BackupAgentFolder = 34,
            [EnumMember] BackupAgentPhysical = 35,
            [EnumMember] SbsCohoAddition = 36,
            [EnumMember] SbsCohoDeletion = 37,
            [EnumMember] RecoveryRealVm = 38,
            [EnumMember] RecoveryNutanix = 39,
            [EnumMember] RecoveryAzure = 40,
            [EnumMember] NA = 41,
            [EnumMember] OffsiteCopyAgent = 42,
            [EnumMember] VerificationAgent = 43
        }

        /// <summary>
        /// None is 0 and the default; Undefined (10) is a separate member, and Backup (5) here is
        /// not JobOperationType.Backup (1).
        /// </summary>
        [Serializable, DataContract]
        public enum JobSubOperationType
        {
            [EnumMember] None = 0,
            [EnumMember] SandboxRestore = 1,
            [EnumMember] ReverseSeed = 2,
            [EnumMember] ReplicationAdd = 3,
            [EnumMember] ReplicationAttach = 4,
            // Appended for the MSP client (294), which names them.
            [EnumMember] Backup = 5,
            [EnumMember] InitialCopy = 6,
            [EnumMember] IncrementalSync = 7,
            [EnumMember] ReverseReplication = 8,
            [EnumMember] Continuous = 9,
            [EnumMember] Undefined = 10
        }

        /// <summary>
        /// Unknown (0) is the default; IgnoreSmaCheck (4) and Blacklist (5) are ordinary values,
        /// not flags, so they do not combine with Active.
        /// </summary>
        [Serializable, DataContract]
        public enum LicensKeyStatus
        {
            [EnumMember] Unknown = 0,
            [EnumMember] Active = 1,
            [EnumMember] Refunded = 2,
            [EnumMember] Invalid = 3,
            [EnumMember] IgnoreSmaCheck = 4,
            // Appended for the engine (221), which names them.
            [EnumMember] Blacklist = 5
        }

        /// <summary>
        /// Provisioned (0) is the default, matching DiscoveryStatus.
        /// </summary>
        [Serializable, DataContract]
        public enum MailboxDiscoveryStatus
        {
            [EnumMember] Provisioned = 0,
            [EnumMember] Suppressed = 1
        }

        [Serializable, DataContract]
        public enum MailboxOperationType
        {
            [EnumMember] Unknown = 0,
            [EnumMember] Backup = 1,
            [EnumMember] Restore = 2
        }

        /// <summary>
        /// ZipFile is 0, so an unset destination means ZipFile, and Unknown is 4.
        /// PlannerRestoreDestination.SamePlannerGroup is 2, which here is OtherMailbox, while
        /// SamePlannerGroup here is 7, so convert between these enums by name.
        /// </summary>
        [Serializable, DataContract]
        public enum MailboxRestoreDestination
        {
            [EnumMember] ZipFile = 0,
            [EnumMember] SameMailbox = 1,
            [EnumMember] OtherMailbox = 2,
            [EnumMember] EmailAttachment = 3,
            [EnumMember] Unknown = 4,
            [EnumMember] PstFile = 5,
            [EnumMember] TeamsChannel = 6,
            [EnumMember] SamePlannerGroup = 7,
            [EnumMember] OtherPlannerGroup = 8,
            [EnumMember] SameOneNote = 9,
            [EnumMember] OtherOneNote = 10
        }

        /// <summary>
        /// Explicit values 0 to 18 without gaps; the trailing comma after the last member is
        /// allowed by C# and changes nothing.
        /// </summary>
        [Serializable, DataContract]
        public enum MpmApiCallIdentifier
        {
            [EnumMember] RulesOfEngagement = 0,
            [EnumMember] DiscoveryComplete = 1,
            [EnumMember] JobNotification = 2,
            [EnumMember] ReportComplete = 3,
            [EnumMember] DailySummaryReportComplete = 4,
            [EnumMember] GetInactiveTenants = 5,
            [EnumMember] PurgeInactiveTenants = 6,
            [EnumMember] DetectedViolationsReportComplete = 7,
            [EnumMember] FullAuditRequired = 8,
            [EnumMember] CISOStateChangedToNonCompliantReport = 9,
            [EnumMember] SiteOwnerStateChangedToNonCompliantReport = 10,
            [EnumMember] UserAddedDetection = 11,
            [EnumMember] DetectNoDefaultPolicySites = 12,
            [EnumMember] UpdateSubscriptionUsage = 13,
            [EnumMember] NewViolationsDetectedReport = 14,
            [EnumMember] AdminStateChangedToNonCompliantReport = 15,
            [EnumMember] AutomaticFixReport = 16,
            [EnumMember] SharingActivityDetectedReport = 17,
            [EnumMember] PerformedActionsUpdate = 18,
        }

        /// <summary>
        /// Unknown (0) is the default; Warnings (5) lies between Failed and Aborted.
        /// </summary>
        [Serializable, DataContract]
        public enum MpmJobResult
        {
            Unknown = 0,
            Queued = 1,
            InProgress = 2,
            Success = 3,
            Failed = 4,
            Warnings = 5,
            Aborted = 6
        }

        /// <summary>
        /// Unknown is -1 and marked, so it can be written; it is not the default, Sending (0) is.
        /// </summary>
        [Serializable, DataContract]
        public enum NotificationHistoryStatusType
        {
            [EnumMember] Unknown = -1,
            [EnumMember] Sending = 0,
            [EnumMember] Sent = 1,
            [EnumMember] Rejected = 2,
            [EnumMember] Spam = 3,
            [EnumMember] Bounced = 4,
            [EnumMember] SoftBounced = 5,
            [EnumMember] Deferred = 6,
            [EnumMember] NoRecipients = 7
        }

        /// <summary>
        /// A [Flags] set on a ulong base, so bits past 31 are available; combinations work as in
        /// AlertType, for example MailboxBackupFailed | MailboxRestoreFailed = 2 | 4 = 6. Casting a
        /// value to int drops bits 32 and up: unchecked (int)TeamworkDeltaFailed is 0.
        /// </summary>
        [Serializable, DataContract, Flags]
        public enum Office365AlertType : ulong
        {
            [EnumMember] None = 0,
            [EnumMember] MailboxBackupSuccess = (ulong)1 << 0, // 1
            [EnumMember] MailboxBackupFailed = (ulong)1 << 1, // 2
            [EnumMember] MailboxRestoreFailed = (ulong)1 << 2, // 4
            [EnumMember] MailboxRestoreSuccess = (ulong)1 << 3, // 8
            [EnumMember] SiteBackupSuccess = (ulong)1 << 4, // 16
            [EnumMember] SiteBackupFailed = (ulong)1 << 5, // 32
            [EnumMember] AccountBackupSuccess = (ulong)1 << 6, // 64
            [EnumMember] AccountBackupFailed = (ulong)1 << 7, // 128
            [EnumMember] SiteRestoreSuccess = (ulong)1 << 8, // 256
            [EnumMember] SiteRestoreFailed = (ulong)1 << 9, // 512
            [EnumMember] AccountRestoreSuccess = (ulong)1 << 10, // 1024
            [EnumMember] AccountRestoreFailed = (ulong)1 << 11, // 2048
            [EnumMember] MailboxBackupWarning = (ulong)1 << 12, // 4096
            [EnumMember] OneDriveBackupWarning = (ulong)1 << 13, // 8192
            [EnumMember] SharePointBackupWarning = (ulong)1 << 14, // 16384
            [EnumMember] TeamworkBackupSuccess = (ulong)1 << 15, // 32768
            [EnumMember] TeamworkBackupWarning = (ulong)1 << 16, // 65536
            [EnumMember] TeamworkBackupFailed = (ulong)1 << 17, // 131072
            [EnumMember] TeamworkRestoreSuccess = (ulong)1 << 18, // 262144
            [EnumMember] SiteReportSuccessfulRestoreZip = (ulong)1 << 19, // 524288
            [EnumMember] AccountReportSuccessfulRestoreZip = (ulong)1 << 20, // 1048576
            [EnumMember] SiteReportSuccessfulRestore = (ulong)1 << 21, // 2097152
            [EnumMember] AccountReportSuccessfulRestore = (ulong)1 << 22, // 4194304
            [EnumMember] SiteFirstBackupFailed = (ulong)1 << 23, // 8388608
            [EnumMember] AccountFirstBackupFailed = (ulong)1 << 24, // 16777216
            [EnumMember] MailboxReportSuccessfulRestore = (ulong)1 << 25, // 33554432
            [EnumMember] MailboxFirstBackupFailed = (ulong)1 << 26, // 67108864
            [EnumMember] MailboxDeltaFailed = (ulong)1 << 27, // 134217728
            [EnumMember] MailboxReportSuccessfulRestoreMultipleMailboxesZip = (ulong)1 << 28, //268435456
            [EnumMember] MailboxReportSuccessfulRestoreZip = (ulong)1 << 29, //536870912
            [EnumMember] TeamworkRestoreFailed = (ulong)1 << 30, //1073741824
            [EnumMember] TeamworkFirstBackupFailed = (ulong)1 << 31, //2147483648
            /// <summary>
            /// (ulong)1 &lt;&lt; 32 is 4294967296. The cast matters: with an int left operand C#
            /// masks the shift count to five bits, so 1 &lt;&lt; 32 would equal 1, the value of
            /// MailboxBackupSuccess.
            /// </summary>
            [EnumMember] TeamworkDeltaFailed = (ulong)1 << 32,
            [EnumMember] TeamworkReportSuccessfulRestore = (ulong)1 << 33,
            [EnumMember] TeamworkReportSuccessfulRestoreZip = (ulong)1 << 34,
            [EnumMember] PlannerGroupReportSuccessfulRestore = (ulong)1 << 35,
            [EnumMember] PlannerGroupReportSuccessfulRestoreZip = (ulong)1 << 36,
            [EnumMember] PlannerRestoreFailed = 73014444032,
            [EnumMember] PlannerBackupSuccess = (ulong)1 << 37,
            [EnumMember] PlannerBackupFailed = (ulong)1 << 38,
            [EnumMember] PlannerDeltaFailed = (ulong)1 << 39,
            [EnumMember] InPlaceArchiveMailboxRestoreFailed = (ulong)1 << 40,
            [EnumMember] InPlaceArchiveMailboxReportSuccessfulRestore = (ulong)1 << 41,
            [EnumMember] InPlaceArchiveMailboxReportSuccessfulRestoreZip = (ulong)1 << 42,
            [EnumMember] InPlaceArchiveMailboxBackupSuccess = (ulong)1 << 43, // 8796093022208
            [EnumMember] InPlaceArchiveMailboxBackupFailed = (ulong)1 << 44, // 17592186044416
            [EnumMember] InPlaceArchiveMailboxDeltaFailed = (ulong)1 << 45, // 35184372088832
        }

        /// <summary>
        /// Versions rise from 0 to 5, so a test such as version &gt;= Adapr (3) also accepts
        /// AdaprWithTeams and AdaprWithPlanner; Unknown (0) is the default and sorts below Initial.
        /// </summary>
        [Serializable, DataContract]
        public enum Office365AppManifestVersion
        {
            [EnumMember] Unknown = 0,
            [EnumMember] Initial = 1,
            [EnumMember] PreAdapr = 2,
            [EnumMember] Adapr = 3,
            [EnumMember] AdaprWithTeams = 4,
            [EnumMember] AdaprWithPlanner = 5
        }

        /// <summary>
        /// Started is 0 and the default; Queued is 3, after Completed and Failed, so comparing
        /// values does not sort Queued before Started.
        /// </summary>
        [Serializable, DataContract]
        public enum Office365JobStatus
        {
            [EnumMember] Started = 0,
            [EnumMember] Completed = 1,
            [EnumMember] Failed = 2,
            [EnumMember] Queued = 3
        }

        /// <summary>
        /// Values are explicit with gaps (12 to 20, 22, 24, 29 to 37 and 40), so integers in those
        /// gaps name no job type; a new type needs an unused number.
        /// </summary>
        [Serializable, DataContract]
        public enum Office365JobType
        {
            [EnumMember] TenantMailboxesFullSync = 0,
            [EnumMember] MailboxFullSync = 1,
            [EnumMember] MailboxInfoSync = 2,
            [EnumMember] MailboxFolderStructureSync = 3,
            [EnumMember] MailboxFolderMessageItemsSync = 4,
            [EnumMember] MailboxesDiscovery = 5,
            [EnumMember] GetBackupHistoryForMailbox = 6,
            [EnumMember] GetBackupHistoryForMailboxFolder = 7,
            [EnumMember] SearchSessionCreation = 8,
            [EnumMember] MailboxFolderItemsRetention = 9,
            [EnumMember] MailboxRestore = 10,
            [EnumMember] MailboxCleanup = 11,

            // SharePoint Organisation
            [EnumMember] SharePointSiteFullSync = 21,
            [EnumMember] SharePointOneDriveFullSync = 23,

            // SharePoint Object Cleanup
            [EnumMember] SharePointSiteCleanup = 25,
            [EnumMember] SharePointOneDriveCleanup = 26,

            // SharePoint Object Restore
            [EnumMember] SharePointSiteRestore = 27,
            [EnumMember] SharePointOneDriveRestore = 28,

            [EnumMember] GroupMailboxBackup = 38,
            [EnumMember] GroupMailboxRestore = 39,

            [EnumMember] TeamworkBackup = 41,
            [EnumMember] TeamworkRestore = 42,

            [EnumMember] PlannerBackup = 43,
            [EnumMember] PlannerRestore = 44,

            [EnumMember] OneNoteRestore = 45,

            [EnumMember] InPlaceArchiveMailboxRestore = 46,

            [EnumMember] EntraUserUpkeepSync = 47,
            [EnumMember] EntraUserFirstTimeSync = 48,

            [EnumMember] EntraUserRestore = 49,
            [EnumMember] EntraGroupRestore = 50,

            [EnumMember] EntraGroupUpkeepSync = 51,
            [EnumMember] EntraGroupFirstTimeSync = 52,
        }

        /// <summary>
        /// Folder is 0 and the default; Unknown is 2, between Message and Items.
        /// </summary>
        [Serializable, DataContract]
        public enum Office365RestoreSelectionType
        {
            [EnumMember] Folder = 0,
            [EnumMember] Message = 1, //email
            [EnumMember] Unknown = 2,
            [EnumMember] Items = 3,
            [EnumMember] Drives = 4,
            [EnumMember] Notebook = 5
        }

        /// <summary>
        /// Values 0 to 42 are explicit, and 13 and 19 name no member. RoeUrl is 4 here.
        /// </summary>
        [Serializable, DataContract]
        public enum OfficeApiCallIdentifier
        {
            [EnumMember] FlagForActivity = 0,
            [EnumMember] UpdateBillingDatabaseWithEveryBackup = 1,
            [EnumMember] ReportMailboxRestoreResult = 2,
            [EnumMember] RaiseMailboxAlert = 3,
            [EnumMember] RoeUrl = 4,
            [EnumMember] ReportMailboxRestoreToZipResult = 5,
            [EnumMember] GetInactiveTenants = 6,
            [EnumMember] PurgeTenants = 7,
            [EnumMember] MailboxDiscovered = 8,
            [EnumMember] SubscriptionLimitExceeded = 9,
            [EnumMember] ReloadActiveUserInterface = 10,
            [EnumMember] UpdateBillingDatabaseWithEverySharePointSite = 11,
            [EnumMember] ReportSharePointSiteRestoreResult = 12,
            [EnumMember] SharePointSiteDiscovered = 14,
            [EnumMember] SharePointSiteSubscriptionLimitExceeded = 15,
            [EnumMember] SharePointSiteRaiseAlert = 16,
            [EnumMember] UpdateBillingDatabaseWithEveryOneDriveAccountBackup = 17,
            [EnumMember] ReportOneDriveAccountRestoreResult = 18,
            [EnumMember] OneDriveAccountDiscovered = 20,
            [EnumMember] OneDriveAccountSubscriptionLimitExceeded = 21,
            [EnumMember] OneDriveAccountRaiseAlert = 22,
            [EnumMember] DiscoveryResult = 23,
            [EnumMember] ViewSkippedItemsResult = 24,
            [EnumMember] ReportTeamworkRestoreToZipResult = 25,
            [EnumMember] ReportTeamworkRestoreToTeamResult = 26,
            [EnumMember] RaiseTeamworkAlert = 27,
            [EnumMember] ReportUserLicenseAbuse = 28,
            [EnumMember] ToggleUserLicenseAbuseNotification = 29,
            [EnumMember] SetEntityMigrationStatus = 30,

            [EnumMember] SetTenantAsMigrated = 31,
            [EnumMember] GetTenantAndCmcEntityToMigrate = 32,
            [EnumMember] ReportAutoDisabledBackups = 33,
            [EnumMember] PurgeAzureTenants = 34,
            [EnumMember] ReportPlannerRestoreToZipResult = 35,
            [EnumMember] ReportPlannerRestoreToGroupResult = 36,
            [EnumMember] RaisePlannerAlert = 37,
            [EnumMember] ReportOneNoteResult = 38,
            [EnumMember] ReportInPlaceArchiveMailboxRestoreResult = 39,
            [EnumMember] ReportInPlaceArchiveMailboxRestoreToZipResult = 40,
            [EnumMember] RaiseInPlaceArchiveMailboxAlert = 41,
            [EnumMember] Office365Discovered = 42
        }

        /// <summary>
        /// Values 0 to 3 match OfficeMailboxStatus, which adds WithWarnings at 4; Unknown is 0 in
        /// both.
        /// </summary>
        [Serializable, DataContract]
        public enum OfficeDomainStatus
        {
            [EnumMember] Unknown = 0,
            [EnumMember] NotBackedUp = 1,
            [EnumMember] Failed = 2,
            [EnumMember] Successful = 3
        }

        /// <summary>
        /// ZipArchive (0) is the default; PstFile is 1 here but 5 in MailboxRestoreDestination.
        /// </summary>
        [Serializable, DataContract]
        public enum OfficeFileRestoreDestinationType
        {
            [EnumMember] ZipArchive = 0,
            [EnumMember] PstFile = 1
        }

        /// <summary>
        /// WithWarnings (4) sits above Successful (3), so status &gt;= Successful also admits it.
        /// </summary>
        [Serializable, DataContract]
        public enum OfficeMailboxStatus
        {
            [EnumMember] Unknown = 0,
            [EnumMember] NotBackedUp = 1,
            [EnumMember] Failed = 2,
            [EnumMember] Successful = 3,
            [EnumMember] WithWarnings = 4
        }

        /// <summary>
        /// Unknown is 0 here, whereas ZipFile is 0 in MailboxRestoreDestination; SameOneNote is 2
        /// here and 9 there.
        /// </summary>
        [Serializable, DataContract]
        public enum OneNoteRestoreDestination
        {
            [EnumMember] Unknown = 0,
            [EnumMember] ZipFile = 1,
            [EnumMember] SameOneNote = 2,
            [EnumMember] OtherOneNote = 3
        }

        /// <summary>
        /// Queued, InProgress and Finished alias Pending (0), Processing (1) and Processed (2).
        /// Running (5) is not an alias of Processing, so code that tests for work under way must
        /// name both.
        /// </summary>
        [Serializable, DataContract]
        public enum OperationControllerStatus
        {
            [EnumMember] Pending = 0,
            [EnumMember] Processing = 1,
            [EnumMember] Processed = 2,
            [EnumMember] Paused = 3,
            Queued = Pending,
            InProgress = Processing,
            Finished = Processed,
            // Appended for the MSP client (294), which names them.
            [EnumMember] Cancelling = 4,
            [EnumMember] Running = 5,
            [EnumMember] Initialising = 6
        }

        /// <summary>
        /// Unknown (0) is the default. Failure aliases Failed (2), while Cancelled (9) is separate
        /// from Aborted (3), and None (10) is separate from both Unknown and Empty (6).
        /// </summary>
        [Serializable, DataContract]
        public enum OperationResult
        {
            [EnumMember] Unknown = 0,
            [EnumMember] Success = 1,
            [EnumMember] Failed = 2,
            [EnumMember] Aborted = 3,
            [EnumMember] InProgress = 4,
            [EnumMember] Postponed = 5,
            [EnumMember] Empty = 6,
            Failure = Failed,
            // Appended for the MSP client (294), which names them.
            [EnumMember] CompletedWithErrors = 7,
            [EnumMember] Warnings = 8,
            [EnumMember] Cancelled = 9,
            [EnumMember] None = 10
        }

        /// <summary>
        /// Scores rise from Blank (0) to VeryStrong (5), so range tests work: score &gt;= Medium
        /// accepts 3, 4 and 5.
        /// </summary>
        [Serializable, DataContract]
        public enum PasswordScore
        {
            [EnumMember] Blank = 0,
            [EnumMember] VeryWeak = 1,
            [EnumMember] Weak = 2,
            [EnumMember] Medium = 3,
            [EnumMember] Strong = 4,
            [EnumMember] VeryStrong = 5
        }

        /// <summary>
        /// Explicit values 0 to 19 without gaps; the same names appear in EndpointApiCallIdentifier
        /// with other numbers, for example SendOperationHistory is 10 here and 15 there.
        /// </summary>
        [Serializable, DataContract]
        public enum PhysicalServerApiCallIdentifier
        {
            [EnumMember] RulesOfEngagement = 0,
            [EnumMember] GetMspDetails = 1,
            [EnumMember] Register = 2,
            [EnumMember] Authenticate = 3,
            [EnumMember] SetPublicKey = 4,
            [EnumMember] SetTimeZone = 5,
            [EnumMember] GetInstructionPublicKey = 6,
            [EnumMember] Respond = 7,
            [EnumMember] UpdateLastInfrastructureUpdate = 8,
            [EnumMember] GetLatestSubscriptionBasedLicenseKey = 9,
            [EnumMember] SendOperationHistory = 10,
            [EnumMember] Unregister = 11,
            [EnumMember] UpdateInstallationStatus = 12,
            [EnumMember] UpdateInfrastructureFailure = 13,
            [EnumMember] SyncData = 14,
            [EnumMember] UpdateSubscriptionUsage = 15,
            [EnumMember] UpdateStorageUsage = 16,
            [EnumMember] UpdateInstallationDetails = 17,
            [EnumMember] SendFreeSpaceAlert = 18,
            [EnumMember] AccountIsOnServer = 19
        }

        /// <summary>
        /// Unknown (0) is the default and Success is 1, so status &gt; Success does not mean
        /// success; values 2 to 7 each name a different outcome.
        /// </summary>
        [Serializable, DataContract]
        public enum PhysicalServerHostConnectionStatus
        {
            [EnumMember] Unknown = 0,
            [EnumMember] Success = 1,
            [EnumMember] Failed = 2,
            [EnumMember] FailedAuthentication = 3,
            [EnumMember] InvalidCredentials = 4,
            [EnumMember] AlreadyManaged = 5,
            [EnumMember] RestrictedModeOn = 6,
            [EnumMember] LicenseUnlicensed = 7
        }

        /// <summary>
        /// Unknown (0) is the default; VirtualMachine is 1 and VHD 2.
        /// </summary>
        [Serializable, DataContract]
        public enum PhysicalServerRestoreType
        {
            [EnumMember] Unknown = 0,
            [EnumMember] VirtualMachine = 1,
            [EnumMember] VHD = 2
        }

        [Serializable, DataContract]
        public enum PlannerOperationType
        {
            [EnumMember] Unknown = 0,
            [EnumMember] Backup = 1,
            [EnumMember] Restore = 2
        }

        /// <summary>
        /// Unknown is 0 and the default; ZipFile, SamePlannerGroup and OtherPlannerGroup take 1 to
        /// 3, the same layout as RestoreDestination and OneNoteRestoreDestination.
        /// </summary>
        [Serializable, DataContract]
        public enum PlannerRestoreDestination
        {
            [EnumMember] Unknown = 0,
            [EnumMember] ZipFile = 1,
            [EnumMember] SamePlannerGroup = 2,
            [EnumMember] OtherPlannerGroup = 3
        }

        /// <summary>
        /// Unknown (0) is the default; the named kinds run 1 to 5 with no gaps.
        /// </summary>
        [Serializable, DataContract]
        public enum PlannerRestoreWarningsType
        {
            [EnumMember] Unknown = 0,
            [EnumMember] Bucket = 1,
            [EnumMember] Task = 2,
            [EnumMember] Attachment = 3,
            [EnumMember] Comment = 4,
            [EnumMember] TaskBoardFormat = 5
        }

        /// <summary>
        /// NoVersions is 0, so an unset summary reads as having no versions; Error is 4 and
        /// VmAttached 5.
        /// </summary>
        [Serializable, DataContract]
        public enum ReplicationSummaryStatus
        {
            [EnumMember] NoVersions = 0,
            [EnumMember] Replicating = 1,
            [EnumMember] Replicated = 2,
            [EnumMember] Paused = 3,
            [EnumMember] Error = 4,
            [EnumMember] VmAttached = 5
        }

        /// <summary>
        /// Values 0 to 8 without gaps; SuccessfulBackups (0) is the default.
        /// </summary>
        [Serializable, DataContract]
        public enum ReportType
        {
            [EnumMember] SuccessfulBackups = 0,
            [EnumMember] FailedBackups = 1,
            [EnumMember] SuccessfulRestores = 2,
            [EnumMember] FailedRestores = 3,
            [EnumMember] OperationHistoryDailySummary = 4,
            [EnumMember] EndpointBackupDailySummary = 5,
            [EnumMember] MpmDailySummary = 6,
            [EnumMember] Office365BackupDailySummary = 7,
            [EnumMember] MpmNotificationManagement = 8
        }

        /// <summary>
        /// Unknown (0) is the default. Failed (2) and Failure (4) are two different values, not an
        /// alias pair as in OperationResult, so a failure test must accept both.
        /// </summary>
        [Serializable, DataContract]
        public enum ResponseResult
        {
            [EnumMember] Unknown = 0,
            [EnumMember] Success = 1,
            [EnumMember] Failed = 2,
            /// <summary>
            ///     Used to indicate an operation has been skipped due to not being licensed.
            /// </summary>
            [EnumMember] Skipped = 3,
            // Appended for the MSP client (294), which names them.
            [EnumMember] Failure = 4,
            /// <summary>
            /// SentToAgent (5) and NoOp (6) are neither Success nor a failure value, so code that
            /// treats anything but Success as an error also counts them.
            /// </summary>
            [EnumMember] SentToAgent = 5,
            [EnumMember] NoOp = 6
        }

        /// <summary>
        /// Unknown is 0; Same and Other are 2 and 3 here, while SharePointObjectRestoreDestination
        /// uses 1 and 2 for them.
        /// </summary>
        [Serializable, DataContract]
        public enum RestoreDestination
        {
            [EnumMember] Unknown = 0,
            [EnumMember] ZipFile = 1,
            [EnumMember] Same = 2,
            [EnumMember] Other = 3
        }

        /// <summary>
        /// A [Flags] set whose Always is -1, all bits on, so Always &amp; x is non-zero and
        /// Always.HasFlag(x) is true for every x. SocketConnectedAndHeartbeatOk is its own bit 4,
        /// not HeartbeatOk | SocketConnected (3): (3 &amp; 4) == 0, so holding both separate bits
        /// does not match it.
        /// </summary>
        [Serializable, DataContract, Flags]
        public enum RoeAllow
        {
            [EnumMember] Always = -1,
            /// <summary>
            /// Never is 0, the empty set and the default; HasFlag(Never) is true for any value, so
            /// test for it with ==.
            /// </summary>
            [EnumMember] Never = 0,
            [EnumMember] HeartbeatOk = 1 << 0,
            [EnumMember] SocketConnected = 1 << 1,
            [EnumMember] SocketConnectedAndHeartbeatOk = 1 << 2
        }

        /// <summary>
        /// AWS is 0 and the default; None is 2, so an unset field does not read as None, and Amazon
        /// (3) is separate from AWS.
        /// </summary>
        [Serializable, DataContract]
        public enum S3BackupLocationType
        {
            [EnumMember] AWS = 0,
            [EnumMember] Wasabi = 1,
            // Appended for the MSP client (294), which names them.
            [EnumMember] None = 2,
            [EnumMember] Amazon = 3
        }

        /// <summary>
        /// TestRestore (0) is the default.
        /// </summary>
        [Serializable, DataContract]
        public enum SandboxRestoreType
        {
            [EnumMember] TestRestore = 0,
            [EnumMember] Verification = 1
        }

        /// <summary>
        /// Backup (0) is the default.
        /// </summary>
        [Serializable, DataContract]
        public enum SavedSearchTemplateType
        {
            [EnumMember] Backup = 0,
            [EnumMember] OffsiteCopy = 1
        }

        [Serializable, DataContract]
        public enum SavedSearchViewType
        {
            [EnumMember] Detailed = 0,
            [EnumMember] StorageAndTransferSize = 1,
            [EnumMember] NextScheduled = 2,
            [EnumMember] OperationDuration = 3
        }

        /// <summary>
        /// Weekly is 0 and the default; Daily is 3, so values do not sort by period length.
        /// </summary>
        [Serializable, DataContract]
        public enum ScheduleType
        {
            [EnumMember] Weekly = 0,
            [EnumMember] MonthlyDayOfMonth = 1,
            [EnumMember] MonthlyWeekOfMonth = 2,
            [EnumMember] Daily = 3
        }

        /// <summary>
        /// Local is 0 and the default, not None (2); Wan is 1 and Aos 3.
        /// </summary>
        [Serializable, DataContract]
        public enum ServerBackupLocationType
        {
            [EnumMember] Local = 0,
            [EnumMember] Wan = 1,
            [EnumMember] None = 2,
            [EnumMember] Aos = 3,
            // The server kinds of the offsite server's console link (140).
            [EnumMember] General = 4,
            [EnumMember] IscsiBackUp = 5,
            /// <summary>
            /// NA aliases None (2). The members after it are numbered explicitly, so none takes
            /// None + 1 = 3, the value of Aos.
            /// </summary>
            NA = None,
            // Appended for the MSP client (294), which names them.
            [EnumMember] SecondaryLocationV9 = 6,
            [EnumMember] LegacyLocation = 7,
            [EnumMember] CenterDevice = 8,
            [EnumMember] CenterDeviceBackupManager = 9
        }

        /// <summary>
        /// Failed (0) is the default. AzureAccountExists aliases FailedDuplicate (2), so the two
        /// names are one value and a switch can list only one of them.
        /// </summary>
        [DataContract]
        public enum SetBackupLocationResult
        {
            [EnumMember] Failed = 0,
            [EnumMember] Successful = 1,
            [EnumMember] FailedDuplicate = 2,
            Success = Successful,
            Failure = Failed,
            AzureAccountExists = FailedDuplicate
        }

        /// <summary>
        /// Failed (0) is the default and Success and Failure alias Successful and Failed, as in
        /// DeleteBackupPolicyResult, whose numbers are the same.
        /// </summary>
        [DataContract]
        public enum SetBackupPolicyResult
        {
            [EnumMember] Failed = 0,
            [EnumMember] Successful = 1,
            Success = Successful,
            Failure = Failed
        }

        /// <summary>
        /// Numbers match DeleteGroupLabelResult: Failed is 0 and so the reading of an unset result.
        /// </summary>
        [DataContract]
        public enum SetGroupLabelResult
        {
            [EnumMember] Failed = 0,
            [EnumMember] Successful = 1,
            Success = Successful,
            Failure = Failed
        }

        [Serializable, DataContract]
        public enum SharePointObjectOperationType
        {
            [EnumMember] Unknown = 0,
            [EnumMember] Backup = 1,
            [EnumMember] Restore = 2
        }

        /// <summary>
        /// ZipFile (0) is the default and Unknown is 4; values 0 to 4 sit at the same numbers as
        /// the first five members of MailboxRestoreDestination.
        /// </summary>
        [Serializable, DataContract]
        public enum SharePointObjectRestoreDestination
        {
            [EnumMember] ZipFile = 0,
            [EnumMember] Same = 1,
            [EnumMember] Other = 2,
            [EnumMember] EmailAttachment = 3,
            [EnumMember] Unknown = 4
        }

        /// <summary>
        /// None (0) is the default. Failure (2) and Failed (6) are different values, as are None
        /// and Undefined (8), so tests for failure or absence must name both.
        /// </summary>
        [Serializable, DataContract]
        public enum SnapshotResult
        {
            [EnumMember] None = 0,
            [EnumMember] Success = 1,
            [EnumMember] Failure = 2,
            [EnumMember] CrashConsistent = 3,
            [EnumMember] Removed = 4,
            // Appended for the MSP client (294), which names them.
            [EnumMember] NotNecessary = 5,
            [EnumMember] Failed = 6,
            [EnumMember] Partial = 7,
            [EnumMember] Undefined = 8
        }

        /// <summary>
        /// Unknown (0) is the default; None (3) and Disabled (4) are separate from NoSubscription
        /// (2).
        /// </summary>
        [Serializable, DataContract]
        public enum SplaStatus
        {
            [EnumMember] Unknown = 0,
            [EnumMember] Active = 1,
            [EnumMember] NoSubscription = 2,
            // Appended for the MSP client (294), which names them.
            [EnumMember] None = 3,
            [EnumMember] Disabled = 4
        }

        /// <summary>
        /// Unknown (0) is the default.
        /// </summary>
        [Serializable, DataContract]
        public enum SubscriptionActivationType
        {
            [EnumMember] Unknown = 0,
            [EnumMember] ShoppingCartLink = 1,
            [EnumMember] DistributorDetails = 2,
            [EnumMember] EntityPendingApproval = 3
        }

        /// <summary>
        /// 5 and 6 name no member. M365PermissionManager is 7, as are
        /// SubscriptionTier.M365PermissionManager and CloudApp.Mpm, but VmBackup is 1 here while
        /// SubscriptionTier.LannotoVmBackup is 2, so the two subscription enums do not convert by
        /// cast.
        /// </summary>
        [Serializable, DataContract]
        public enum SubscriptionService
        {
            [EnumMember] Unknown = 0,
            [EnumMember] VmBackup = 1,
            [EnumMember] Office365Backup = 2,
            [EnumMember] SharePoint = 3,
            /// <summary>
            /// Obsolete with a message, so any reference compiles with that warning; as an
            /// [EnumMember] with value 4 it still serializes and reads back.
            /// </summary>
            [EnumMember, Obsolete("Endpoint subscription is now combined with Office365")]
            EndpointBackup = 4,

            [EnumMember] M365PermissionManager = 7
        }

        [Serializable, DataContract]
        public enum SubscriptionServiceSetStatus
        {
            [EnumMember] Unknown = 0,
            [EnumMember] Disabled = 1,
            [EnumMember] Enabled = 2
        }

        /// <summary>
        /// No member is 0, so default(SubscriptionStatus) names nothing. Trial states are negative
        /// (-1 and -2), and 2 and 5 are unused; a test like status &gt; 0 therefore excludes both
        /// trial states.
        /// </summary>
        [Serializable, DataContract]
        public enum SubscriptionStatus
        {
            [EnumMember] Trial = -1,
            [EnumMember] TrialExpired = -2,
            [EnumMember] Active = 1,
            [EnumMember] Deactivated = 3,
            [EnumMember] Finished = 4,
            [EnumMember] Hold = 6,
            [EnumMember] New = 7
        }

        /// <summary>
        /// Values 0 to 7 without gaps; Mailbox (0) is the default.
        /// </summary>
        [Serializable, DataContract]
        public enum SubscriptionTier
        {
            [EnumMember] Mailbox = 0,
            [EnumMember] MailboxOneDriveSharepoint = 1,
            [EnumMember] LannotoVmBackup = 2,
            [EnumMember] LannotoPhysicalServerBackup = 3,
            [EnumMember] EndpointFree = 4,
            [EnumMember] EndpointSubscription = 5,
            [EnumMember] Office365Premium = 6,
            [EnumMember] M365PermissionManager = 7
        }

        [Serializable, DataContract]
        public enum TeamworkOperationType
        {
            [EnumMember] Unknown = 0,
            [EnumMember] Backup = 1,
            [EnumMember] Restore = 2
        }

        /// <summary>
        /// Unknown (0) is the default; TeamChannel is 2 here and TeamsChannel 6 in
        /// MailboxRestoreDestination.
        /// </summary>
        [Serializable, DataContract]
        public enum TeamworkRestoreDestination
        {
            [EnumMember] Unknown = 0,
            [EnumMember] ZipFile = 1,
            [EnumMember] TeamChannel = 2
        }

        /// <summary>
        /// Unknown (0) is the default and Applied is 1; values 2 to 8 each name another outcome, so
        /// status != Applied covers all of them together with Unknown.
        /// </summary>
        [Serializable, DataContract]
        public enum TemplateAppliedStatus
        {
            [EnumMember] Unknown = 0,
            [EnumMember] Applied = 1,
            [EnumMember] OverriddenByManualProductChanges = 2,
            [EnumMember] ErrorApplying = 3,
            [EnumMember] CannotApplyDueToStartFromScratch = 4,
            [EnumMember] EncryptionRequired = 5,
            [EnumMember] LicenseIssue = 6,
            [EnumMember] OperationInProgress = 7,
            [EnumMember] CdpNotSupported = 8
        }

        /// <summary>
        /// The only member is 1, so default(TemplateReportType) is 0 and names nothing; set
        /// OperationHistory explicitly.
        /// </summary>
        [Serializable, DataContract]
        public enum TemplateReportType
        {
            [EnumMember] OperationHistory = 1
        }

        /// <summary>
        /// Failed (0) is the default; Success and Failure alias 1 and 0. The two warning values (3
        /// and 4) are neither Successful nor Failed, so a test for == Successful rejects them.
        /// </summary>
        [DataContract]
        public enum TestBackupLocationConnectivityResult
        {
            [EnumMember] Failed = 0,
            [EnumMember] Successful = 1,
            [EnumMember] FailedDuplicate = 2,
            [EnumMember] WarningInUseAsCustomerBackupLocation = 3,
            [EnumMember] WarningInUseAsConfigBackupLocation = 4,
            Success = Successful,
            Failure = Failed
        }

        /// <summary>
        /// CustomerBackupLocation (0) is the default.
        /// </summary>
        [DataContract]
        public enum TestBackupLocationConnectivityType
        {
            [EnumMember] CustomerBackupLocation = 0,
            [EnumMember] ConfigBackupLocation = 1,
            [EnumMember] UnconfiguredBackupLocation = 2
        }

        /// <summary>
        /// Unknown (0) is the default. Schedule (3) and Scheduled (5) are two values, as are
        /// Unknown and Undefined (8); a test for scheduled runs must name both.
        /// </summary>
        [Serializable, DataContract]
        public enum TriggerType
        {
            [EnumMember] Unknown = 0,
            [EnumMember] Manual = 1,
            [EnumMember] Msp = 2,
            [EnumMember] Schedule = 3,
            [EnumMember] Cdp = 4,
            // Appended for the MSP client (294), which names them.
            [EnumMember] Scheduled = 5,
            [EnumMember] NewVmInBackedUpGroup = 6,
            [EnumMember] VmAssociation = 7,
            [EnumMember] Undefined = 8
        }

        /// <summary>
        /// Unknown (0) is the default; UnassignedSuccessfully (1) is the only value whose name
        /// reports success.
        /// </summary>
        [Serializable, DataContract]
        public enum UnassignLicenseKeyResult
        {
            [EnumMember] Unknown = 0,
            [EnumMember] UnassignedSuccessfully = 1,
            [EnumMember] ConnectionIssue = 2,
            [EnumMember] OtherError = 3
        }

        /// <summary>
        /// Failed (0) is the default, so an unconfigure result never set reads as failure; Success
        /// and Failure are unmarked aliases.
        /// </summary>
        [DataContract]
        public enum UnconfigureCustomerResult
        {
            [EnumMember] Failed = 0,
            [EnumMember] Successful = 1,
            Success = Successful,
            Failure = Failed
        }

        /// <summary>
        /// Percentage (0) is the default, so a quantity with no unit set is read as a percentage.
        /// </summary>
        [Serializable, DataContract]
        public enum UnitType
        {
            [EnumMember] Percentage = 0,
            [EnumMember] Bytes = 1,
            [EnumMember] NumberOfItems = 2
        }

        /// <summary>
        /// Failed (0) is the default here as well; only an explicit Successful (1) reports success.
        /// </summary>
        [DataContract]
        public enum UpdateDisabledEndpointResult
        {
            [EnumMember] Failed = 0,
            [EnumMember] Successful = 1,
            Success = Successful,
            Failure = Failed
        }

        /// <summary>
        /// Ready is 1; Unknown (0) and values 2 to 5 are all other states, so a readiness check
        /// must compare with Ready.
        /// </summary>
        [Serializable, DataContract]
        public enum VirtualMachineRestoreStatus
        {
            [EnumMember] Unknown = 0,
            [EnumMember] Ready = 1,
            [EnumMember] NeverBackedUp = 2,
            [EnumMember] Locked = 3,
            [EnumMember] Error = 4,
            [EnumMember] RepositoryUnavailable = 5
        }

        /// <summary>
        /// The value 1 is skipped. 2 lines up with HypervisorType.PhysicalServer and
        /// AgentType.LannotoPhysicalServerBackup.
        /// </summary>
        [Serializable, DataContract]
        public enum VirtualMachineType
        {
            /// <summary>
            /// StandardVirtualMachine is 0 and so the default workload type.
            /// </summary>
            [EnumMember] StandardVirtualMachine = 0,
            [EnumMember] PhysicalServerWorkload = 2
        }

        /// <summary>
        /// Values 0 to 23 without gaps; Monitoring (0) is the default. OperationHistoryDailySummary
        /// is 4 here and in ReportType, but MpmDailySummary is 21 here and 6 there, so equal
        /// numbers for one pair do not hold for the others.
        /// </summary>
        [Serializable, DataContract]
        public enum WorkerType
        {
            [EnumMember] Monitoring = 0,
            [EnumMember] OperationHistoryDailyDigest = 1,
            [EnumMember] OperationHistoryImmediate = 2,
            [EnumMember] Maintenance = 3,
            [EnumMember] OperationHistoryDailySummary = 4,
            [EnumMember] KeyRefresh = 5,
            [EnumMember] UnbilledUsage = 6,
            [EnumMember] TrialExpired = 7,
            [EnumMember] CloudCollection = 8,
            [EnumMember] BillingCollection = 9,
            [EnumMember] AuditCollection = 10,
            [EnumMember] SmaSync = 11,
            [EnumMember] ConfigMonitoring = 12,
            [EnumMember] Alerts = 13,
            [EnumMember] Office365Activity = 14,
            [EnumMember] Office365InactiveDomains = 15,
            [EnumMember] Office365SubscriptionLimit = 16,
            [EnumMember] TwoFaNotification = 17,
            [EnumMember] O365UnmanagedCustomerExpiredSubscription = 18,
            [EnumMember] EndpointDailySummary = 19,
            [EnumMember] StorageStatisticsActualSizePatching = 20,
            [EnumMember] MpmDailySummary = 21,
            [EnumMember] Office365DailySummary = 22,
            [EnumMember] FourEyeRequestsNotification = 23
        }
    }
}
