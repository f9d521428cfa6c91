/*
 * Builds the absolute folder and file paths the product uses under the machine-wide application
 * data folder, deriving each one on every read and never caching it. Most paths hang off
 * ProfileFolderParent, which is formed from the brand's company and profile folder names. Most
 * properties combine one parent property with one name from FileAndFolderNames, so moving a parent
 * moves everything beneath it. The backup cache and maintenance paths start instead from
 * DynamicProfileFolderParent, which adds the optional service name, while the dedup service, AOS
 * and V8 trees each have their own root. Two override properties read an override file through
 * GetPathsOverride and return a folder only when it exists on disk.
 */
using System;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts.Data.Overrides;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.PathBuilders
{
    /// <summary>
    /// Holds nothing but the two constructor values. Because no path is stored, any change in what
    /// the brand manager returns appears on the next property read.
    /// </summary>
    public class ProfileFolderProvider : IProfileFolderProvider
    {
        /// <summary>
        /// Supplies CompanyName, ProfileFolderName, AosFolderName and DedupServiceFolderName. It is
        /// dereferenced with no null check each time a branded path is built, so a null manager
        /// fails on first use rather than in the constructor.
        /// </summary>
        private readonly IProductBrandManager brandManager;
        /// <summary>
        /// Optional per-service subfolder name, read only by DynamicProfileFolderParent.
        /// </summary>
        private readonly string serviceName;

        /// <summary>
        /// Leaving serviceName at its null default gives the shared layout with no per-service
        /// subfolder.
        /// </summary>
        public ProfileFolderProvider(IProductBrandManager brandManager, string serviceName = null)
        {
            this.brandManager = brandManager;
            this.serviceName = serviceName;
        }

        /// <summary>
        /// Root of most paths: CommonApplicationData, then the brand's company folder, then its
        /// profile folder name, giving
        /// CommonApplicationData\&lt;CompanyName&gt;\&lt;ProfileFolderName&gt;. It is recomputed on
        /// every get, so every derived path reflects the brand manager's current names.
        /// </summary>
        public string ProfileFolderParent => Paths.Combine(
            Paths.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), brandManager.CompanyName), brandManager.ProfileFolderName);

        /// <summary>
        /// Uses the fixed company folder "Lannoto" rather than brandManager.CompanyName, so this
        /// path stays the same whatever branding is active.
        /// </summary>
        public string ProfileFolderParentV8 => Paths.Combine(
            Paths.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lannoto"), 
            FileAndFolderNames.ProfileFolderNameV8);

        /// <summary>
        /// Like ProfileFolderParentV8, this ignores branding and always sits under the fixed
        /// "Lannoto" folder.
        /// </summary>
        public string AosFolderParentV8 => Paths.Combine(
            Paths.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lannoto"),
            FileAndFolderNames.AosProfileFolderNameV8);

        /// <summary>
        /// Per-service variant of the profile root. The backup cache and maintenance paths use it,
        /// so differently named services keep separate caches while still sharing logs, overrides,
        /// tokens and configuration.
        /// </summary>
        public string DynamicProfileFolderParent
        {
            get
            {
                // Null, empty and whitespace-only names all fall back to the shared root. For
                // example, serviceName "X" gives ProfileFolderParent combined with "X", while "  "
                // gives ProfileFolderParent itself.
                if (!string.IsNullOrWhiteSpace(serviceName))
                {
                    return Paths.Combine(ProfileFolderParent, serviceName);
                }

                return ProfileFolderParent;
            }
        }

        /// <summary>
        /// Built on the shared root rather than the per-service one, so the log folder does not
        /// vary with serviceName.
        /// </summary>
        public string LogFolderParent => Paths.Combine(ProfileFolderParent, FileAndFolderNames.ProfileFolderLogFolderParent);

        public string LogArchiveFolder => Paths.Combine(LogFolderParent, FileAndFolderNames.LogArchiveFolder);

        /// <summary>
        /// The error report file lives inside the override folder, so it moves with
        /// OverrideFolderParent.
        /// </summary>
        public string OverrideErrorReport => Paths.Combine(OverrideFolderParent, FileAndFolderNames.OverrideErrorReport);

        /// <summary>
        /// Parent of every property named with the OverridePath suffix below. Those are plain
        /// paths: only the two temp folder overrides actually open a file here.
        /// </summary>
        public string OverrideFolderParent => Paths.Combine(ProfileFolderParent, FileAndFolderNames.OverrideFolder);

        public string SnaphotOverridePath => Paths.Combine(OverrideFolderParent, FileAndFolderNames.SnaphotOverridePath);

        public string AllowManagedExsiAsStandaloneOverridePath => Paths.Combine(OverrideFolderParent, FileAndFolderNames.AllowManagedExsiAsStandalone);

        public string AllowCdpOnVmwareOverridePath => Paths.Combine(OverrideFolderParent, FileAndFolderNames.AllowCdpOnVmware);

        public string EnableCmcMonitoringOverridePath => Paths.Combine(OverrideFolderParent, FileAndFolderNames.EnableCmcMonitoring);

        public string VerificationFolder => Paths.Combine(ProfileFolderParent, FileAndFolderNames.VerificationFolder);

        public string CbtTrackingFolder => Paths.Combine(ProfileFolderParent, FileAndFolderNames.CbtTrackingFolder);

        public string TempFolder => Paths.Combine(ProfileFolderParent, FileAndFolderNames.ProfileFolderTempFolder);

        public string WorkingFolder => Paths.Combine(ProfileFolderParent, FileAndFolderNames.ProfileFolderWorkingFolder);

        public string ConsoleDataFolder => Paths.Combine(ProfileFolderParent, FileAndFolderNames.ProfileFolderConsoleDataFolder);

        /// <summary>
        /// The console files chain through ConsoleDataFolder, so the connection, instance, language
        /// and logged-in user files all share one folder.
        /// </summary>
        public string ConsoleConnectionDetailsStoragePath => Paths.Combine(ConsoleDataFolder, FileAndFolderNames.ProfileFolderConsoleConnectionDetailsStoragePath);

        public string ConsoleInstanceDetailsStoragePath => Paths.Combine(ConsoleDataFolder, FileAndFolderNames.ProfileFolderInstanceDetailsStoragePath);

        /// <summary>
        /// Starts from DynamicProfileFolderParent, so this folder and everything built on it gets
        /// the service subfolder when serviceName is set. That covers the errors, history, billing,
        /// sandbox restore, summary and agent VSS paths.
        /// </summary>
        public string BackupDataFolderCache => Paths.Combine(DynamicProfileFolderParent, FileAndFolderNames.ProfileFolderBackupDataFolderCache);

        /// <summary>
        /// Per-service for the same reason as the backup cache; MaintenanceStatePath nests inside
        /// it and inherits that placement.
        /// </summary>
        public string MaintenanceCachePath => Paths.Combine(DynamicProfileFolderParent, FileAndFolderNames.MaintenanceCache);

        public string MaintenanceStatePath => Paths.Combine(MaintenanceCachePath, FileAndFolderNames.MaintenanceStatePath);

        public string BackupDataFolderErrors => Paths.Combine(BackupDataFolderCache, FileAndFolderNames.ProfileFolderBackupDataFolderErrors);

        public string BackupDataFolderHistory => Paths.Combine(BackupDataFolderCache, FileAndFolderNames.ProfileFolderBackupDataFolderHistory);

        public string BackupDataFolderBilling => Paths.Combine(BackupDataFolderCache, FileAndFolderNames.ProfileFolderBackupDataFolderBilling);

        public string BackupDataFolderSandboxRestore => Paths.Combine(BackupDataFolderCache, FileAndFolderNames.ProfileFolderBackupDataFolderSandboxRestore);

        /// <summary>
        /// Database files sit two levels below the cache. ErrorHistoryDatabasePath is
        /// DynamicProfileFolderParent, then the cache folder, then the errors folder, then the
        /// database file name.
        /// </summary>
        public string ErrorHistoryDatabasePath => Paths.Combine(BackupDataFolderErrors, FileAndFolderNames.ProfileFolderErrorHistoryDatabasePath);

        public string ErrorHistoryCacheDatabasePath => Paths.Combine(BackupDataFolderErrors, FileAndFolderNames.ProfileFolderErrorHistoryCacheDatabasePath);

        public string JobHistoryDatabasePath => Paths.Combine(BackupDataFolderHistory, FileAndFolderNames.ProfileFolderJobHistoryDatabasePath);

        public string JobHistoryCacheDatabasePath => Paths.Combine(BackupDataFolderHistory, FileAndFolderNames.ProfileFolderJobHistoryCacheDatabasePath);

        public string SuccessfulSandboxRestoresDatabasePath => Paths.Combine(BackupDataFolderSandboxRestore, FileAndFolderNames.ProfileFolderSuccessfulSandboxRestoresDatabasePath);

        public string ConsoleLanguageDetailsStoragePath => Paths.Combine(ConsoleDataFolder, FileAndFolderNames.ProfileFolderConsoleLanguageDetailsStoragePath);

        public string ScreenshotDataFolder => Paths.Combine(ProfileFolderParent, FileAndFolderNames.ProfileFolderScreenshotFolder);

        public string ConcurrencyOverridePath => Paths.Combine(OverrideFolderParent, FileAndFolderNames.ConcurrencyOverride);

        public string ApPortalStagingOverridePath => Paths.Combine(OverrideFolderParent, FileAndFolderNames.ApPortalStagingOverride);

        public string BackupHealthMonitorDisableAbortOverridePath => Paths.Combine(OverrideFolderParent, FileAndFolderNames.BackupHealthMonitorDisableAbortOverride);

        /// <summary>
        /// Returns the configured temp folder only when the override file yields a non-empty path
        /// that names an existing folder. Any other outcome, including a missing or empty file,
        /// gives "" rather than null, so callers must test for an empty string.
        /// </summary>
        public string TempFolderOverride
        {
            get
            {
                // The file is located and reread on every get, so edits to it take effect on the
                // next read.
                var overridePath = Paths.Combine(OverrideFolderParent, FileAndFolderNames.OverrideTempFolder);
                var paths = GetPathsOverride(overridePath);
                // The checks run in order: a null result from a missing or empty file
                // short-circuits before the field is read, and FolderOp.Exists is reached only for
                // a non-empty path.
                if (paths != null && !string.IsNullOrEmpty(paths.TempFolderPathOverride) && FolderOp.Exists(paths.TempFolderPathOverride))
                    return paths.TempFolderPathOverride;
                return "";
            }
        }

        /// <summary>
        /// The dedup folder override from the same override file as TempFolderOverride, under the
        /// same rules: "" when there is none or its folder does not exist.
        /// </summary>
        public string DedupServiceTempFolderOverride
        {
            get
            {
                var overridePath = Paths.Combine(OverrideFolderParent, FileAndFolderNames.OverrideTempFolder);
                var paths = GetPathsOverride(overridePath);
                if (paths != null && !string.IsNullOrEmpty(paths.DedupFolderPathOverride) && FolderOp.Exists(paths.DedupFolderPathOverride))
                    return paths.DedupFolderPathOverride;
                return "";
            }
        }

        /// <summary>
        /// The kill list folder sits under the dedup service root, which never takes the
        /// serviceName subfolder.
        /// </summary>
        public string DedupServiceKillListFolder => Paths.Combine(DedupServiceFolderParent, FileAndFolderNames.ProfileFolderDedupFolderDedupServiceKillListFolder);

        // The dedup service's own files beside its kill list folder: the connection details the
        // local service writes, its realm mappings and its checksum database folder.
        public string DedupServiceConnectionDetailsPath => Paths.Combine(DedupServiceFolderParent, "DedupServiceConnectionDetails.altj");

        public string DedupServiceRealmsMappingPath => Paths.Combine(DedupServiceFolderParent, "RealmsMapping.altj");

        public string DedupServiceChecksumDbFolder => Paths.Combine(DedupServiceFolderParent, "ChecksumDb");

        // The dedup service's logs and their archive, named as LogFolderParent and LogArchiveFolder.
        public string DedupServiceLogFolderParent => Paths.Combine(DedupServiceFolderParent, FileAndFolderNames.ProfileFolderLogFolderParent);

        public string DedupServiceLogArchiveFolder => Paths.Combine(DedupServiceLogFolderParent, FileAndFolderNames.LogArchiveFolder);

        /// <summary>
        /// Returns null when the file is missing or its text is empty. Otherwise it parses the text
        /// one of two ways, chosen by the first non-whitespace character.
        /// </summary>
        private ProfileFolderPathsOverrides GetPathsOverride(string filePath)
        {
            if (FileOp.Exists(filePath))
            {
                var strContent = TextWriter.ReadAllText(filePath);
                if (!string.IsNullOrEmpty(strContent))
                {
                    // Leading whitespace is ignored only for this test. Text such as "  {…}"
                    // counts as JSON, and the untrimmed text is handed to the deserializer to fill
                    // ProfileFolderPathsOverrides.
                    if (strContent.Trim().StartsWith("{"))
                    {
                        return new JsonSerializer().Deserialize<ProfileFolderPathsOverrides>(strContent);
                    }

                    // Any other text is taken, as read, as a single path and applied to both the
                    // temp and the dedup override. For example, a file holding D:\Work sets both
                    // fields to that text, so TempFolderOverride and
                    // DedupServiceTempFolderOverride report the same folder.
                    return new ProfileFolderPathsOverrides
                    {
                        TempFolderPathOverride = strContent,
                        DedupFolderPathOverride = strContent,
                    };
                }
            }

            return null;
        }

        public string ConfigDataFolder => Paths.Combine(ProfileFolderParent, FileAndFolderNames.ProfileFolderConfigDataFolder);

        /// <summary>
        /// Uses the same config folder name as ConfigDataFolder but under the AOS root, so the two
        /// folders never coincide.
        /// </summary>
        public string AosConfigDataFolder => Paths.Combine(AosFolderParent, FileAndFolderNames.ProfileFolderConfigDataFolder);

        public string WindowsAllowedUsersPath => Paths.Combine(ConfigDataFolder, FileAndFolderNames.ProfileFolderWindowsAllowedUsersPath);

        public string SplaFolderParent => Paths.Combine(ProfileFolderParent, FileAndFolderNames.ProfileFolderSplaFolder);

        public string InstantBootFolderParent => Paths.Combine(ProfileFolderParent, FileAndFolderNames.ProfileFolderInstantBootFolder);

        public string InstantBootOpenIscsiPorts => Paths.Combine(InstantBootFolderParent, FileAndFolderNames.ProfileFolderInstantBootOpenIscsiPortsPath);

        public string SplaFolderPendingReports =>
            Paths.Combine(SplaFolderParent, FileAndFolderNames.ProfileFolderSplaFolderPendingReports);

        public string BackupDataFolderSummary => Paths.Combine(BackupDataFolderCache, FileAndFolderNames.ProfileFolderBackupDataFolderSummary);

        public string VirtualMachineSummaryDatabasePath => Paths.Combine(BackupDataFolderSummary, FileAndFolderNames.ProfileFolderVirtualMachineSummaryDatabasePath);

        public string ChartDatabasePath => Paths.Combine(BackupDataFolderHistory, FileAndFolderNames.ProfileFolderChartDatabasePath);

        public string StorageBillingDatabasePath => Paths.Combine(BackupDataFolderBilling, FileAndFolderNames.ProfileFolderStorageBillDatabasePath);

        public string DataVerificationDatabasePath => Paths.Combine(BackupDataFolderHistory, FileAndFolderNames.ProfileFolderDataVerificationDatabasePath);

        public string ReplicationSummaryDatabasePath => Paths.Combine(BackupDataFolderSummary, FileAndFolderNames.ProfileFolderReplicationSummaryDatabasePath);

        /// <summary>
        /// Although it concerns the AOS service, this file is placed in the profile's override
        /// folder, not under AosFolderParent.
        /// </summary>
        public string AosServiceConfigurationPath => Paths.Combine(OverrideFolderParent, FileAndFolderNames.AosProfileFolderConfigurationPath);

        public string ConfigDatabasePath => Paths.Combine(ConfigDataFolder, FileAndFolderNames.ProfileFolderConfigDatabasePath);

        public string ProfileFolderProxyConfigPath => Paths.Combine(ConfigDataFolder, FileAndFolderNames.ProfileFolderProxyConfigPath);

        public string ProfileFolderLoggedInUserPath => Paths.Combine(ConsoleDataFolder, FileAndFolderNames.ProfileFolderLoggedInUserPath);

        /// <summary>
        /// Goes two names deep: the agent VSS repo folder inside the backup cache, then its
        /// database file. AgentVssPath and AgentVssStorePath use a separate VSS folder within the
        /// same cache.
        /// </summary>
        public string AgentVssRepoPath => Paths.Combine(Paths.Combine(BackupDataFolderCache, FileAndFolderNames.AgentVssRepo), FileAndFolderNames.VssRepoDatabase);

        public string AgentVssPath => Paths.Combine(BackupDataFolderCache, FileAndFolderNames.VssFolder);

        public string AgentVssStorePath => Paths.Combine(AgentVssPath, FileAndFolderNames.AgentVssStore);

        /// <summary>
        /// The shared tokens folder holds the session token, agent session data, update data and
        /// the MSP identity files declared further down.
        /// </summary>
        public string TokensFolderParent => Paths.Combine(ProfileFolderParent, FileAndFolderNames.ProfileFolderTokensFolderParent);

        public string SessionTokenPath => Paths.Combine(TokensFolderParent, FileAndFolderNames.ProfileFolderSessionTokenPath);

        public string BackupAgentTwoWaySessionData => Paths.Combine(TokensFolderParent, FileAndFolderNames.BackupAgentTwoWaySessionData);

        public string AgentSessionData => Paths.Combine(TokensFolderParent, FileAndFolderNames.AgentSessionData);

        public string VolumeBitmapStoreOverridesPath => Paths.Combine(OverrideFolderParent, FileAndFolderNames.VolumeBitmapStoreOverrides);

        public string VssSettingOverridePath => Paths.Combine(OverrideFolderParent, FileAndFolderNames.VssSettingOverride);

        public string IsUpgradeFlagPath => Paths.Combine(OverrideFolderParent, FileAndFolderNames.IsUpgradeFlag);

        /// <summary>
        /// Upgrade files sit inside InstallersFolder, which is declared further down; properties
        /// resolve on read, so declaration order does not matter.
        /// </summary>
        public string UpgradeFolder => Paths.Combine(InstallersFolder, FileAndFolderNames.InstallersUpgradeFolder);

        public string CmcSubAgentUpgradePath => Paths.Combine(UpgradeFolder, FileAndFolderNames.CmcSubAgentUpgradeFileName);

        /// <summary>
        /// The CMC folder and token folder sit directly under the branded AOS root, not the profile
        /// root.
        /// </summary>
        public string AosCmcFolderPath => Paths.Combine(AosFolderParent, FileAndFolderNames.AosCmcFolder);
        /// <summary>
        /// Reuses the profile tokens folder name, but under AosFolderParent, so AOS CMC credentials
        /// stay apart from the profile's own tokens.
        /// </summary>
        public string AosCmcTokenPath => Paths.Combine(AosFolderParent, FileAndFolderNames.ProfileFolderTokensFolderParent);

        public string AosCmcPkiPath => Paths.Combine(AosCmcTokenPath, FileAndFolderNames.AosProfileFolderCmcPkcPath);

        public string AosCmcLoginDetails => Paths.Combine(AosCmcTokenPath, FileAndFolderNames.AosProfileFolderCmcLoginDetailsPath);

        public string AosCmcConnectionManagerPath => Paths.Combine(AosCmcTokenPath, FileAndFolderNames.AosCmcConnectionManagerPath);

        public string ConnectorFolderParent => Paths.Combine(ProfileFolderParent, FileAndFolderNames.ConnectorFolderParent);

        /// <summary>
        /// The offsite server's log folder and its archive follow the same naming as
        /// LogFolderParent and LogArchiveFolder, one level inside the connector tree.
        /// </summary>
        public string ConnectorOffsiteServer => Paths.Combine(ConnectorFolderParent, FileAndFolderNames.ConnectorOffsiteServerFolder);
        public string ConnectorOffsiteServerLogsParent => Paths.Combine(ConnectorOffsiteServer, FileAndFolderNames.ProfileFolderLogFolderParent);
        public string ConnectorOffsiteServerLogsArchive => Paths.Combine(ConnectorOffsiteServerLogsParent, FileAndFolderNames.LogArchiveFolder);

        public string CmcInstallerRolledBackPath => Paths.Combine(UpgradeFolder, FileAndFolderNames.CmcInstallerRolledBackFileName);

        /// <summary>
        /// Unlike its neighbours, this returns the bare name from FileAndFolderNames rather than a
        /// full path; NotificationDataFullPath attaches it to ProfileFolderParent.
        /// </summary>
        public string NotificationDataPath => FileAndFolderNames.ProfileFolderNotificationDataPath;

        public string NotificationDataFullPath => Paths.Combine(ProfileFolderParent, NotificationDataPath);

        public string UpdateDataPath => Paths.Combine(TokensFolderParent, FileAndFolderNames.UpdateData);

        public string InstallersFolder => Paths.Combine(ProfileFolderParent, FileAndFolderNames.InstallersFolder);

        public string ErrorReportFolder => Paths.Combine(ProfileFolderParent, FileAndFolderNames.ProfileFolderErrorReport);

        public string ErrorReportFolderSegment => Paths.Combine(ErrorReportFolder, FileAndFolderNames.ProfileFolderErrorReportSegment);

        public string ErrorReportFolderMerged => Paths.Combine(ErrorReportFolder, FileAndFolderNames.ProfileFolderErrorReportMerged);

        public string ErrorReportFolderDiagnostics => Paths.Combine(ErrorReportFolder, FileAndFolderNames.ProfileFolderErrorReportDiagnostics);

        /// <summary>
        /// Repeats the company and profile folder chain of ProfileFolderParent and then appends the
        /// brand's dedup service folder name. Dedup files therefore share the branded root but
        /// never take the serviceName subfolder.
        /// </summary>
        public string DedupServiceFolderParent => Paths.Combine(Paths.Combine(
            Paths.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), brandManager.CompanyName), brandManager.ProfileFolderName), brandManager.DedupServiceFolderName);

        /// <summary>
        /// The AOS root is a sibling of the profile folder under the same branded company folder,
        /// giving CommonApplicationData\&lt;CompanyName&gt;\&lt;AosFolderName&gt;. Unlike
        /// AosFolderParentV8, it follows the active brand.
        /// </summary>
        public string AosFolderParent => Paths.Combine(
            Paths.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), brandManager.CompanyName), brandManager.AosFolderName);

        /// <summary>
        /// The MSP tree has instructions, database sync, connection, operation history, error sync
        /// and SPLA subfolders, and each queue or sync file nests in one of them.
        /// </summary>
        public string MspFolderParent => Paths.Combine(ProfileFolderParent, FileAndFolderNames.ProfileFolderMspFolder);
        public string MspFolderInstructions => Paths.Combine(MspFolderParent, FileAndFolderNames.ProfileFolderMspFolderInstructions);
        public string MspFolderDatabasesSync => Paths.Combine(MspFolderParent, FileAndFolderNames.ProfileFolderMspFolderDatabasesSync);
        public string MspFolderConnection => Paths.Combine(MspFolderParent, FileAndFolderNames.ProfileFolderMspFolderConnection);
        public string MspLatestInfrastructureSyncPath => Paths.Combine(MspFolderDatabasesSync, FileAndFolderNames.LatestInfrastructureSyncFilePath);
        public string MspPreviousInfrastructureSyncPath => Paths.Combine(MspFolderDatabasesSync, FileAndFolderNames.PreviousInfrastructureSyncFilePath);
        public string MspDefaultRulesOfEngagementPath => Paths.Combine(MspFolderParent, FileAndFolderNames.MspDefaultRulesOfEngagementPath);

        public string MspFolderOperationHistory => Paths.Combine(MspFolderParent, FileAndFolderNames.ProfileFolderMspFolderOperationHistory);

        public string MspFolderErrorSync => Paths.Combine(MspFolderParent, FileAndFolderNames.ProfileFolderMspFolderErrorSync);

        public string MspFolderSpla => Paths.Combine(MspFolderParent, FileAndFolderNames.ProfileFolderMspFolderSpla);

        /// <summary>
        /// The operation history, storage statistics and both free space alert files share the
        /// operation history folder.
        /// </summary>
        public string MspOperationHistoryQueuePath => Paths.Combine(MspFolderOperationHistory, FileAndFolderNames.ProfileFolderMspOperationHistoryQueuePath);

        public string MspStorageStatisticsQueuePath => Paths.Combine(MspFolderOperationHistory, FileAndFolderNames.ProfileFolderMspStorageUsageQueuePath);

        public string MspFreeSpaceAlertQueuePath => Paths.Combine(MspFolderOperationHistory, FileAndFolderNames.MspFreeSpaceAlertQueuePath);

        public string MspFreeSpaceAlertDeltaPath => Paths.Combine(MspFolderOperationHistory, FileAndFolderNames.MspFreeSpaceAlertDeltaPath);

        public string MspSyncErrorsQueuePath => Paths.Combine(MspFolderErrorSync, FileAndFolderNames.ProfileFolderMspSyncErrorsQueuePath);

        public string MspConnectionManagerPath => Paths.Combine(MspFolderConnection, FileAndFolderNames.ProfileFolderMspConnectionManagerPath);

        public string MspSplaUsagePath => Paths.Combine(MspFolderSpla, FileAndFolderNames.ProfileFolderMspSplaUsageQueuePath);

        /// <summary>
        /// The MSP agent identity, login, token and PKI files are kept in the shared tokens folder,
        /// not under MspFolderParent.
        /// </summary>
        public string MspAgentIdentification => Paths.Combine(TokensFolderParent, FileAndFolderNames.ProfileFolderMspAgentIdentificationPath);

        public string MspAgentLoginDetails => Paths.Combine(TokensFolderParent, FileAndFolderNames.ProfileFolderMspAgentLoginDetailsPath);

        public string MspTokenPath => Paths.Combine(TokensFolderParent, FileAndFolderNames.ProfileFolderMspTokenPath);

        public string MspPkiPath => Paths.Combine(TokensFolderParent, FileAndFolderNames.ProfileFolderMspPkcPath);

        public string PauseSchedulerOverridePath => Paths.Combine(OverrideFolderParent, FileAndFolderNames.PauseSchedulerOverride);

        public string DatabaseCacheOverridePath => Paths.Combine(OverrideFolderParent, FileAndFolderNames.DatabaseCacheOverride);

        public string ConfigBackupPath => Paths.Combine(ProfileFolderParent, FileAndFolderNames.ConfigBackupFolder);

        /// <summary>
        /// The VDDK process logs nest inside the main log folder, so they share its place under the
        /// shared root.
        /// </summary>
        public string VddkProcessLogsFolder => Paths.Combine(LogFolderParent, FileAndFolderNames.VddkProcessLogs);

        public string DedupDefaultDisableOverridePath => Paths.Combine(OverrideFolderParent, FileAndFolderNames.DedupDefaultDisableOverride);

        public string SessionMaximumDurationOverridePath => Paths.Combine(OverrideFolderParent, FileAndFolderNames.SessionMaximumDurationOverridePath);

        public string BackupHealthMonitorMaxDurationOverridePath => Paths.Combine(OverrideFolderParent, FileAndFolderNames.BackupHealthMonitorMaxDurationOverridePath);

        /// <summary>
        /// Named without the OverridePath suffix, but built the same way inside the override
        /// folder.
        /// </summary>
        public string DisableBackgroundInfrastructureRefresh => Paths.Combine(OverrideFolderParent, FileAndFolderNames.DisableBackgroundInfrastructureRefresh);
        public string ProxyClientConfigOverridePath => Paths.Combine(OverrideFolderParent, FileAndFolderNames.ProxyClientConfigOverride);
        public string SubscriptionLicensesSyncTimerOverridePath => Paths.Combine(OverrideFolderParent, FileAndFolderNames.SubscriptionLicensesSyncTimerOverridePath);
        public string ApPortalEndUserSubscriptionApiConnectionPath => Paths.Combine(OverrideFolderParent, FileAndFolderNames.ApPortalEndUserSubscriptionApiConnectionPath);
    }
}
