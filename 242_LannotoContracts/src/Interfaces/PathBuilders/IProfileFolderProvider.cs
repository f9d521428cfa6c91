/*
 * Exposes local locations as read-only strings, grouped by concern. The groups cover profile and
 * service roots, logs, temporary and working folders, backup data databases, configuration,
 * upgrade state, override files and the MSP sync queues. The contract does not say whether a
 * location exists or must be created first.
 */
namespace Lannoto.Contracts.Interfaces.PathBuilders
{
    /// <summary>
    /// Provides paths for folders and files that are used on the local machine.
    /// </summary>
    public interface IProfileFolderProvider
    {
        /// <summary>
        /// Profile parents, with V8 variants for the profile and AOS roots. AosFolderParent,
        /// declared further down, is a separate member from AosFolderParentV8.
        /// </summary>
        string ProfileFolderParent { get; }
        string ProfileFolderParentV8 { get; }
        string AosFolderParentV8 { get; }
        string DynamicProfileFolderParent { get; }
        string DedupServiceFolderParent { get; }

        /// <summary>
        /// Connector roots and the offsite server's logs, with a parent and an archive folder for
        /// those logs.
        /// </summary>
        string ConnectorFolderParent { get; }
        string ConnectorOffsiteServer { get; }
        string ConnectorOffsiteServerLogsParent { get; }
        string ConnectorOffsiteServerLogsArchive { get; }
        string LogArchiveFolder { get; }
        string OverrideErrorReport { get; }

        string LogFolderParent { get; }
        string MaintenanceCachePath { get; }
        string MaintenanceStatePath { get; }

        /// <summary>
        /// TempFolderOverride is declared apart from TempFolder, so code needing the temp location
        /// must choose which one it reads.
        /// </summary>
        string OverrideFolderParent { get; }
        string CbtTrackingFolder { get; }
        string TempFolder { get; }

        string WorkingFolder { get; }
        string ConsoleDataFolder { get; }
        string ConsoleConnectionDetailsStoragePath { get; }
        string ConsoleInstanceDetailsStoragePath { get; }

        /// <summary>
        /// Backup data subfolders and history databases. Error history and job history each have
        /// both a database path and a cache database path.
        /// </summary>
        string BackupDataFolderCache { get; }
        string BackupDataFolderErrors { get; }
        string BackupDataFolderHistory { get; }
        string BackupDataFolderSandboxRestore { get; }
        string ErrorHistoryDatabasePath { get; }
        string ErrorHistoryCacheDatabasePath { get; }
        string JobHistoryDatabasePath { get; }
        string JobHistoryCacheDatabasePath { get; }
        string SuccessfulSandboxRestoresDatabasePath { get; }

        string TempFolderOverride { get; }

        /// <summary>
        /// The dedup service's folder override ("" when none) and its kill list folder.
        /// </summary>
        string DedupServiceTempFolderOverride { get; }
        string DedupServiceKillListFolder { get; }
        /// <summary>
        /// Remaining dedup service locations, including its own log parent and archive, separate
        /// from the general log folders.
        /// </summary>
        string DedupServiceConnectionDetailsPath { get; }
        string DedupServiceRealmsMappingPath { get; }
        string DedupServiceChecksumDbFolder { get; }
        string DedupServiceLogFolderParent { get; }
        string DedupServiceLogArchiveFolder { get; }

        /// <summary>
        /// Configuration data folders, with a separate one for AOS.
        /// </summary>
        string ConfigDataFolder { get; }
        string AosConfigDataFolder { get; }
        string WindowsAllowedUsersPath { get; }
        string SplaFolderParent { get; }
        string InstantBootFolderParent { get; }
        string InstantBootOpenIscsiPorts { get; }
        string SplaFolderPendingReports { get; }
        string BackupDataFolderSummary { get; }

        /// <summary>
        /// Paths of the summary, chart, billing, verification and replication databases.
        /// </summary>
        string VirtualMachineSummaryDatabasePath { get; }
        string ChartDatabasePath { get; }
        string StorageBillingDatabasePath { get; }
        string DataVerificationDatabasePath { get; }
        string ReplicationSummaryDatabasePath { get; }

        string ConfigDatabasePath { get; }

        string ProfileFolderProxyConfigPath { get; }
        string ProfileFolderLoggedInUserPath { get; }

        string AgentVssRepoPath { get; }
        string AgentVssPath { get; }
        string AgentVssStorePath { get; }
        string TokensFolderParent { get; }
        string SessionTokenPath { get; }
        string VssSettingOverridePath { get; }
        string DedupDefaultDisableOverridePath { get; }

        string IsUpgradeFlagPath { get;}
        string UpgradeFolder { get; }
        string CmcSubAgentUpgradePath { get; }

        /// <summary>
        /// CMC locations under AOS, parallel to the MSP token, PKI and login paths below.
        /// </summary>
        string AosCmcFolderPath { get; }
        string AosCmcTokenPath { get; }
        string AosCmcPkiPath { get; }
        string AosCmcLoginDetails { get; }
        string AosCmcConnectionManagerPath { get; }
        string CmcInstallerRolledBackPath { get; }

        string NotificationDataPath { get; }
        string NotificationDataFullPath { get; }
        string UpdateDataPath { get; }

        /// <summary>
        /// The error report folder has segment, merged and diagnostics variants.
        /// </summary>
        string InstallersFolder { get; }
        string ErrorReportFolder { get; }
        string ErrorReportFolderSegment { get; }
        string ErrorReportFolderMerged { get; }
        string ErrorReportFolderDiagnostics { get; }
        string AosFolderParent { get; }
        string ConsoleLanguageDetailsStoragePath { get; }
        string ScreenshotDataFolder { get; }

        /// <summary>
        /// Each override setting has its own path property rather than a key in one shared file.
        /// </summary>
        string ConcurrencyOverridePath { get; }
        string ApPortalStagingOverridePath { get; }
        string BackupHealthMonitorDisableAbortOverridePath { get; }
        string BackupHealthMonitorMaxDurationOverridePath { get; }
        string BackupAgentTwoWaySessionData { get; }
        string AgentSessionData { get; }
        string VolumeBitmapStoreOverridesPath { get; }
        string SessionMaximumDurationOverridePath { get; }
        string SnaphotOverridePath { get; }
        string AllowManagedExsiAsStandaloneOverridePath { get; }
        string AllowCdpOnVmwareOverridePath { get; }
        string SubscriptionLicensesSyncTimerOverridePath { get; }
        string EnableCmcMonitoringOverridePath { get; }

        string VerificationFolder { get; }

        /// <summary>
        /// MSP folders and files: sync folders, the latest and previous infrastructure snapshots,
        /// queue paths for statistics, history, alerts and sync errors, and the agent's identity,
        /// login, token and PKI files.
        /// </summary>
        string MspFolderParent { get; }
        string MspFolderInstructions { get; }
        string MspFolderDatabasesSync { get; }
        string MspFolderConnection { get; }
        string MspLatestInfrastructureSyncPath { get; }
        string MspPreviousInfrastructureSyncPath { get; }
        string MspFolderOperationHistory { get; }
        string MspFolderErrorSync { get; }
        string MspFolderSpla { get; }
        string MspStorageStatisticsQueuePath { get; }
        string MspOperationHistoryQueuePath { get; }
        string MspFreeSpaceAlertQueuePath { get; }
        string MspFreeSpaceAlertDeltaPath { get; }
        string MspSyncErrorsQueuePath { get; }
        string MspConnectionManagerPath { get; }
        string MspSplaUsagePath { get; }
        string MspAgentIdentification { get; }
        string MspAgentLoginDetails { get; }
        string MspTokenPath { get; }
        string MspPkiPath { get; }
        string ProxyClientConfigOverridePath { get; }
        string AosServiceConfigurationPath { get; }
        string PauseSchedulerOverridePath { get; }
        string DatabaseCacheOverridePath { get; }
        string ConfigBackupPath { get; }
        string VddkProcessLogsFolder { get; }
        string ApPortalEndUserSubscriptionApiConnectionPath { get; }
        string DisableBackgroundInfrastructureRefresh { get; }
    }
}
