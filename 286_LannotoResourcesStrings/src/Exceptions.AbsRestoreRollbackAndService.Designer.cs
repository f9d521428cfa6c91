namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        /// <summary>
        ///   Looks up a localized string similar to The Azure subscription is pointing to the storage account {0} resource group {1}. The restore source is resource group {2}. If this is a correct set up, proceed with the restore..
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_006_SOL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Source resource group validation failed.
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_006_TS", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to https://docs.microsoft.com/en-us/azure/backup/backup-azure-arm-restore-vms#use-cross-region-restore.
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_006_URL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Create and restore file operation failed..
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_007 {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_007", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to EroorIcon.ico.
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_007_ICON", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_007_SHOW", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Please check if the role assignment at vault level is enabled..
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_007_SOL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to User unauthorized via role-based access control.
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_007_TS", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to https://azure.microsoft.com/en-gb/blog/announcing-a-significant-update-to-azure-vm-backup-protection-using-azure-role-based-access-control-/.
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_007_URL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to &quot;Create_and_restore_file operation marked as failed&quot;.
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_008 {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_008", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to EroorIcon.ico.
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_008_ICON", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_008_SHOW", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to &quot;Try creating the manual setup again in 20 miutes. If issue continues, contact Azure&quot;.
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_008_SOL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Create and restore operation seems to have failed..
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_008_TS", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to {empty}.
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_008_URL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Failed to create the file after 10 attempts: .
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_009 {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_009", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to EroorIcon.ico.
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_009_ICON", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_009_SHOW", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to &quot;Please try again after some time&quot;.
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_009_SOL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Failed to create the file after 10 attempts.
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_009_TS", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to {empty}.
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_009_URL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Create and restore VM operation failed due to internal error: .
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_010 {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_010", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to EroorIcon.ico.
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_010_ICON", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_010_SHOW", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to &quot;Please try again after some time&quot;.
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_010_SOL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Create and restore file operation failed due to internal error.
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_010_TS", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to {empty}.
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_010_URL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Create and restore operation seems to have failed and there are only {0} files present in the container ..
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_011 {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_011", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to EroorIcon.ico.
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_011_ICON", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_011_SHOW", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to &quot;Try creating the manual setup again in 20 miutes. If issue continues, contact Azure&quot;.
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_011_SOL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Create and restore operation seems to have failed..
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_011_TS", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to {0}.
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_011_URL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to There is a conflicting operation on the resource namespace microsoft.recoveryservices, and the system is unable to process the current request right now. Please retry after sometime.
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_012 {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_012", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to EroorIcon.ico.
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_012_ICON", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_012_SHOW", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Please retry the backup after 10 minutes. If the problem persists, contact Microsoft Support..
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_012_SOL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Backup failed due to a system error..
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_012_TS", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to https://docs.microsoft.com/azure/backup/troubleshoot-backup-errors#usererrorbackuptasksaresetuponcvmconfigurationshare.
        /// </summary>
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_012_URL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to It seems that the processing of your backup request is taking too long. Therefore, the processing of your request has to be stopped..
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_001 {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_001", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to ErrorIcon.ico.
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_001_ICON", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_001_SHOW", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Please try again after some time. If the issue persists, contact Microsoft Support..
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_001_SOL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Backup timed out..
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_001_TS", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to {3B5E0EF0-F390-488E-8FCD-ADE2A368679B}.
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_001_URL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Communication with agent timed out due to errors in handling APS volume.
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_002 {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_002", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to ErrorIcon.ico.
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_002_ICON", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_002_SHOW", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Please try again after some time. If the issue persists, contact Microsoft Support..
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_002_SOL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Something went wrong!.
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_002_TS", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to {3B5E0EF0-F390-488E-8FCD-ADE2A368679B}.
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_002_URL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Communication with agent for APS backup timed out due to an internal error.
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_003 {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_003", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to ErrorIcon.ico.
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_003_ICON", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_003_SHOW", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Please try again after some time. If the issue persists, contact Microsoft Support..
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_003_SOL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Something went wrong!.
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_003_TS", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to {3B5E0EF0-F390-488E-8FCD-ADE2A368679B}.
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_003_URL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Backup failed due to an error in handling APS volume.
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_004 {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_004", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to ErrorIcon.ico.
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_004_ICON", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_004_SHOW", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Please try again after some time. If the issue persists, contact Microsoft Support..
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_004_SOL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Something went wrong!.
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_004_TS", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to {3B5E0EF0-F390-488E-8FCD-ADE2A368679B}.
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_004_URL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Communication with agent timed out due to errors in handling APS volume.
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_005 {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_005", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to ErrorIcon.ico.
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_005_ICON", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_005_SHOW", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Please try again after some time. If the issue persists, contact Microsoft Support..
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_005_SOL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Something went wrong!.
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_005_TS", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to {3B5E0EF0-F390-488E-8FCD-ADE2A368679B}.
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_005_URL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Backup failed as a different operation was in progress.
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_006 {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_006", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to ErrorIcon.ico.
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_006_ICON", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_006_SHOW", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Please retry the backup after 10 minutes. If the error persists, contact Microsoft Support..
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_006_SOL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Something went wrong!.
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_006_TS", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to {3B5E0EF0-F390-488E-8FCD-ADE2A368679B}.
        /// </summary>
        public static string ALTERR_ABS_ROLLBACKOPERATIONMANAGER_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABS_ROLLBACKOPERATIONMANAGER_006_URL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Backup failed due to an internal error.
        /// </summary>
        public static string ALTERR_ABSCONFIG_001 {
            get {
                return ResourceManager.GetString("ALTERR_ABSCONFIG_001", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to ErrorIcon.ico.
        /// </summary>
        public static string ALTERR_ABSCONFIG_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSCONFIG_001_ICON", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ABSCONFIG_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSCONFIG_001_SHOW", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Retry in an hour. If the issue persists, cancel the backup job and re-protect the item to resume scheduled backup..
        /// </summary>
        public static string ALTERR_ABSCONFIG_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSCONFIG_001_SOL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Backup pre-checks required by the Azure Backup service did not meet the requirements.
        /// </summary>
        public static string ALTERR_ABSCONFIG_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSCONFIG_001_TS", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to https://docs.microsoft.com/en-us/azure/backup/backup-azure-troubleshoot-vm-backup-fails-snapshot-timeout.
        /// </summary>
        public static string ALTERR_ABSCONFIG_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSCONFIG_001_URL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Backup failed as a different operation was in progress.
        /// </summary>
        public static string ALTERR_ABSSERVICE_001 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_001", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to ErrorIcon.ico.
        /// </summary>
        public static string ALTERR_ABSSERVICE_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_001_ICON", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ABSSERVICE_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_001_SHOW", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Please retry the backup after 10 minutes. If the error persists, contact Microsoft Support..
        /// </summary>
        public static string ALTERR_ABSSERVICE_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_001_SOL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Something went wrong!.
        /// </summary>
        public static string ALTERR_ABSSERVICE_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_001_TS", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to {3B5E0EF0-F390-488E-8FCD-ADE2A368679B}.
        /// </summary>
        public static string ALTERR_ABSSERVICE_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_001_URL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Communication with agent for APS backup failed due to an internal error.
        /// </summary>
        public static string ALTERR_ABSSERVICE_002 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_002", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to ErrorIcon.ico.
        /// </summary>
        public static string ALTERR_ABSSERVICE_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_002_ICON", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ABSSERVICE_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_002_SHOW", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Please try again after some time. If the issue persists, contact Microsoft Support..
        /// </summary>
        public static string ALTERR_ABSSERVICE_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_002_SOL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Something went wrong!.
        /// </summary>
        public static string ALTERR_ABSSERVICE_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_002_TS", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to {3B5E0EF0-F390-488E-8FCD-ADE2A368679B}.
        /// </summary>
        public static string ALTERR_ABSSERVICE_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_002_URL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Backup failed due to error in handling APS volume.
        /// </summary>
        public static string ALTERR_ABSSERVICE_003 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_003", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to ErrorIcon.ico.
        /// </summary>
        public static string ALTERR_ABSSERVICE_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_003_ICON", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ABSSERVICE_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_003_SHOW", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Please try again after some time. If the issue persists, contact Microsoft Support..
        /// </summary>
        public static string ALTERR_ABSSERVICE_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_003_SOL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Something went wrong!.
        /// </summary>
        public static string ALTERR_ABSSERVICE_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_003_TS", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to {3B5E0EF0-F390-488E-8FCD-ADE2A368679B}.
        /// </summary>
        public static string ALTERR_ABSSERVICE_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_003_URL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Backup failed due to an internal error.
        /// </summary>
        public static string ALTERR_ABSSERVICE_004 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_004", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to ErrorIcon.ico.
        /// </summary>
        public static string ALTERR_ABSSERVICE_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_004_ICON", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ABSSERVICE_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_004_SHOW", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Please try again after some time. If the issue persists, contact Microsoft Support..
        /// </summary>
        public static string ALTERR_ABSSERVICE_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_004_SOL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Something went wrong!.
        /// </summary>
        public static string ALTERR_ABSSERVICE_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_004_TS", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to {3B5E0EF0-F390-488E-8FCD-ADE2A368679B}.
        /// </summary>
        public static string ALTERR_ABSSERVICE_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_004_URL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Backup failed because a backup/restore operation was already in progress..
        /// </summary>
        public static string ALTERR_ABSSERVICE_005 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_005", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to ErrorIcon.ico.
        /// </summary>
        public static string ALTERR_ABSSERVICE_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_005_ICON", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ABSSERVICE_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_005_SHOW", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Please retry the backup after 10 minutes. If the error persists, contact Microsoft Support..
        /// </summary>
        public static string ALTERR_ABSSERVICE_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_005_SOL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Something went wrong!.
        /// </summary>
        public static string ALTERR_ABSSERVICE_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_005_TS", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to {3B5E0EF0-F390-488E-8FCD-ADE2A368679B}.
        /// </summary>
        public static string ALTERR_ABSSERVICE_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_005_URL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Communication with agent for APS backup timed out due to an internal error.
        /// </summary>
        public static string ALTERR_ABSSERVICE_006 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_006", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to ErrorIcon.ico.
        /// </summary>
        public static string ALTERR_ABSSERVICE_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_006_ICON", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ABSSERVICE_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_006_SHOW", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Please try again after some time. If the issue persists, contact Microsoft Support..
        /// </summary>
        public static string ALTERR_ABSSERVICE_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_006_SOL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Something went wrong!.
        /// </summary>
        public static string ALTERR_ABSSERVICE_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_006_TS", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to {3B5E0EF0-F390-488E-8FCD-ADE2A368679B}.
        /// </summary>
        public static string ALTERR_ABSSERVICE_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_006_URL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Backup failed too many times due to an error in handling APS volume..
        /// </summary>
        public static string ALTERR_ABSSERVICE_007 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_007", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to ErrorIcon.ico.
        /// </summary>
        public static string ALTERR_ABSSERVICE_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_007_ICON", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ABSSERVICE_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_007_SHOW", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to &quot;Please try again after some time. If the issue persists, contact Microsoft Support..&quot;.
        /// </summary>
        public static string ALTERR_ABSSERVICE_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_007_SOL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Something went wrong!.
        /// </summary>
        public static string ALTERR_ABSSERVICE_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_007_TS", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to {3B5E0EF0-F390-488E-8FCD-ADE2A368679B}.
        /// </summary>
        public static string ALTERR_ABSSERVICE_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_007_URL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Backup failed due to a communications error with backup dependencies.
        /// </summary>
        public static string ALTERR_ABSSERVICE_008 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_008", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to ErrorIcon.ico.
        /// </summary>
        public static string ALTERR_ABSSERVICE_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_008_ICON", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ABSSERVICE_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_008_SHOW", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Please retry the backup after 10 minutes. If the error persists, contact Microsoft Support..
        /// </summary>
        public static string ALTERR_ABSSERVICE_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_008_SOL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Something went wrong!.
        /// </summary>
        public static string ALTERR_ABSSERVICE_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_008_TS", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to {3B5E0EF0-F390-488E-8FCD-ADE2A368679B}.
        /// </summary>
        public static string ALTERR_ABSSERVICE_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_008_URL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Backup failed due to an agent error for APS volume.
        /// </summary>
        public static string ALTERR_ABSSERVICE_009 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_009", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to ErrorIcon.ico.
        /// </summary>
        public static string ALTERR_ABSSERVICE_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_009_ICON", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ABSSERVICE_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_009_SHOW", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Please try again after some time. If the issue persists, contact Microsoft Support..
        /// </summary>
        public static string ALTERR_ABSSERVICE_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_009_SOL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Something went wrong!.
        /// </summary>
        public static string ALTERR_ABSSERVICE_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_009_TS", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to {3B5E0EF0-F390-488E-8FCD-ADE2A368679B}.
        /// </summary>
        public static string ALTERR_ABSSERVICE_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_009_URL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to There is a conflicting operation on the resource namespace microsoft.recoveryservices, and the system is unable to process the current request right now..
        /// </summary>
        public static string ALTERR_ABSSERVICE_010 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_010", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to ErrorIcon.ico.
        /// </summary>
        public static string ALTERR_ABSSERVICE_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_010_ICON", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ABSSERVICE_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_010_SHOW", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Please retry the backup after 10 minutes. If the error persists, contact Microsoft Support..
        /// </summary>
        public static string ALTERR_ABSSERVICE_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_010_SOL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to Something went wrong!.
        /// </summary>
        public static string ALTERR_ABSSERVICE_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_010_TS", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to {3B5E0EF0-F390-488E-8FCD-ADE2A368679B}.
        /// </summary>
        public static string ALTERR_ABSSERVICE_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_010_URL", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to A system error occurred while processing the backup job..
        /// </summary>
        public static string ALTERR_ABSSERVICE_011 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_011", resourceCulture);
            }
        }
        /// <summary>
        ///   Looks up a localized string similar to ErrorIcon.ico.
        /// </summary>
        public static string ALTERR_ABSSERVICE_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_011_ICON", resourceCulture);
            }
        }
    }
}
