/*
 * Holds the file names, folder names, relative paths and a few fixed absolute paths used by the
 * error-report code, grouped under nested static classes. The fields are mutable static strings,
 * not constants, and a few are built by interpolating earlier fields. Those are computed once, in
 * textual order, when the type is initialized. Reassigning a source field later does not update
 * any field already derived from it. Moving a derived field above its source would read null,
 * which interpolates as an empty string.
 */
namespace Lannoto.Providers.ErrorReport
{
    public static class Globals
    {
        /// <summary>
        /// Fixed absolute path on the C: drive, not resolved from the environment, so it only
        /// matches machines with that standard install location.
        /// </summary>
        public static string MsInfoLocation = "C:\\Program Files\\Common Files\\Microsoft Shared\\MSInfo\\msinfo32.exe";
        public static string MsInfoFileName = "msinfo.nfo";
        public static string ExplorerFileName = "Explorer.exe";
        public static string HardDiskListerFileName = "HardDiskLister.txt";
        public static string DriveReliabilityCountersFileName = "DriveReliability.txt";
        public static string StorageSpacesDirectFileName = "StorageSpacesDirect.txt";
        public static string VmInfoFileName = "VMInfo.txt";
        public static string VmGuestServicesVersionFileName = "VMGuestServicesVersion.txt";
        public static string TroubleshooterFolderName = "Troubleshooter";
        public static string TroubleshooterProgramName = "Troubleshooter.cmd";
        public static string VssLogFileName = "vssdll_error.txt";
        /// <summary>
        /// Evaluates to C:\vssdll_error.txt at type initialization; it depends on VssLogFileName
        /// being declared above it.
        /// </summary>
        public static string VssLogLocation = $"C:\\{VssLogFileName}";
        public static string ProfileFolder = "Profiles";
        public static string VMBProfileFolder = "VMBackup";
        public static string OBSProfileFolder = "OffsiteBackupServer";
        public static string DataTransferTempFolder = "DataTransferTemp";
        public static string DataTransferTempAbsFolder = "DataTransferTempABS";
        public static string DataTransferTempFlrFolder = "DataTransferTempFLR";
        public static string TempFolder = "Temp";
        /// <summary>
        /// Yields VMBackup\Config\ConfigData.dat. The Config segment is a literal, so changing
        /// ConfigFolderName does not change this path.
        /// </summary>
        public static string ConfigDataPartial = $"{VMBProfileFolder}\\Config\\ConfigData.dat";
        /// <summary>
        /// These partial paths are relative and use Windows backslash separators; they need a base
        /// folder prepended before use.
        /// </summary>
        public static string WanCredentialsPartial = $"Config\\credentials.dat";
        public static string WanLoginCredentialsPartial = $"Config\\logincredentials.dat";
        public static string WanConnectionsPartial = $"BackupData\\connections.dat";
        /// <summary>
        /// The name of an environment variable rather than a path; its value must be looked up at
        /// run time.
        /// </summary>
        public static string SystemRoot = "SYSTEMROOT";
        public static string VddkFolderName = "VDDK";
        public static string ConversionFolderName = "Conversion";
        public static string ConfigFolderName = "Config";
        public static string LogsFolderName = "Logs";
        public static string BackupDataFolderName = "BackupData";
        public static string HistoryFolderName = "History";
        /// <summary>
        /// Command text for DiskShadow, paired with the script and output file names below, not a
        /// file name itself.
        /// </summary>
        public static string ListWritersCommand = "list writers";
        public static string DiskShadowScriptName = "dsscript.txt";
        public static string DiskShadowOutput = "DiskShadow.txt";
        public static string ConfigReportFolder = "Configuration";
        public static string RegistryReportFolder = "Registry";
        public static string RegistryInfoFile = "RegistryInfo.dat";
        public static string ConfigFileHosts = "Hosts.dat";
        public static string ConfigFileBackupLocations = "BackupLocations.dat";
        public static string ConfigFileNotifications = "Notifications.dat";
        public static string ConfigFileAdvanced = "AdvancedSettings.dat";
        public static string ConfigFileSchedules = "Schedules.dat";
        public static string ConfigFileRetention = "Retention.dat";
        public static string ConfigFileBackupAgent = "BackupAgent.dat";
        public static string ConfigFileMaintenanceRoutine = "MaintenanceRoutine.dat";
        public static string ConfigFileOther = "OtherConfigs.dat";

        public static string VmWareCbtData = "VmwareCbtData";
        public static string AosVerificationFolder = "Verification";
        /// <summary>
        /// Two-level relative paths under a Connector folder, again using backslash separators.
        /// </summary>
        public static string BaasConnectorLogs = "Connector\\OffsiteBackupServer\\Logs";
        public static string BaasConnectorCache = "Connector\\OffsiteBackupServer\\Cache";
        public static string OverrideFolder = "overrides";
        public static string OptionsFolder = "Options";

        public static class SBL
        {
            public static string StoreFolder = "Store";
            public static string StoreServiceProfileFolder = "StoreService";

            public static class DedupService
            {
                /// <summary>
                /// nameof yields "DedupService", so renaming the nested class also renames this
                /// folder.
                /// </summary>
                public static string RootFolder = $"{nameof(DedupService)}";
                public static string TrackedBlockDetailsFolder = "TrackedBlocks";
            }
        }
    }
}
