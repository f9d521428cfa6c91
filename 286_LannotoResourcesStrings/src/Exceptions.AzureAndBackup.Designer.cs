namespace Lannoto.Resources.Strings {
    using System;
    
    
    public partial class Exceptions {
        
        /// <summary>
        ///   Looks up a localized string similar to TimeStamp.
        /// </summary>
        public static string ALTERR_AOSSERVICE_031_TS {
            get {
                return ResourceManager.GetString("ALTERR_AOSSERVICE_031_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to URL.
        /// </summary>
        public static string ALTERR_AOSSERVICE_031_URL {
            get {
                return ResourceManager.GetString("ALTERR_AOSSERVICE_031_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Loading configuration failed..
        /// </summary>
        public static string ALTERR_AOSSERVICE_032 {
            get {
                return ResourceManager.GetString("ALTERR_AOSSERVICE_032", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to connect to the backup destination..
        /// </summary>
        public static string ALTERR_AZURERESTORELOGIC_001 {
            get {
                return ResourceManager.GetString("ALTERR_AZURERESTORELOGIC_001", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to StartupError.
        /// </summary>
        public static string ALTERR_AZURERESTORELOGIC_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AZURERESTORELOGIC_001_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Restore.
        /// </summary>
        public static string ALTERR_AZURERESTORELOGIC_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AZURERESTORELOGIC_001_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 
        ///1. Check if the connection parameters are correct<break />
        ///2. Check if the destination is still available (some Online Destinations are removed after some time if you don&apos;t use them)<break />.
        /// </summary>
        public static string ALTERR_AZURERESTORELOGIC_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AZURERESTORELOGIC_001_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TimeStamp.
        /// </summary>
        public static string ALTERR_AZURERESTORELOGIC_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_AZURERESTORELOGIC_001_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to URL.
        /// </summary>
        public static string ALTERR_AZURERESTORELOGIC_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_AZURERESTORELOGIC_001_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Started the restore of &apos;VirtualMachine&apos;.
        /// </summary>
        public static string ALTERR_AZURERESTORELOGIC_002 {
            get {
                return ResourceManager.GetString("ALTERR_AZURERESTORELOGIC_002", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Information.
        /// </summary>
        public static string ALTERR_AZURERESTORELOGIC_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AZURERESTORELOGIC_002_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Restore Running.
        /// </summary>
        public static string ALTERR_AZURERESTORELOGIC_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AZURERESTORELOGIC_002_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Wait until the restore is finished..
        /// </summary>
        public static string ALTERR_AZURERESTORELOGIC_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AZURERESTORELOGIC_002_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TimeStamp.
        /// </summary>
        public static string ALTERR_AZURERESTORELOGIC_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_AZURERESTORELOGIC_002_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to URL.
        /// </summary>
        public static string ALTERR_AZURERESTORELOGIC_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_AZURERESTORELOGIC_002_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to &apos;VirtualMachine&apos; has been successfully restored.
        /// </summary>
        public static string ALTERR_AZURERESTORELOGIC_003 {
            get {
                return ResourceManager.GetString("ALTERR_AZURERESTORELOGIC_003", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Information.
        /// </summary>
        public static string ALTERR_AZURERESTORELOGIC_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AZURERESTORELOGIC_003_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Restore Completed.
        /// </summary>
        public static string ALTERR_AZURERESTORELOGIC_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AZURERESTORELOGIC_003_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The restore job has finished.
        ///
        ///&lt;b&gt;IMPORTANT&lt;/b&gt;: The machine may not be immediately available for use. Even though the restore job itself has finished, additional setup work may need to happen in order to make the machine available..
        /// </summary>
        public static string ALTERR_AZURERESTORELOGIC_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AZURERESTORELOGIC_003_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TimeStamp.
        /// </summary>
        public static string ALTERR_AZURERESTORELOGIC_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_AZURERESTORELOGIC_003_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to URL.
        /// </summary>
        public static string ALTERR_AZURERESTORELOGIC_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_AZURERESTORELOGIC_003_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Message: [Warning] Could not find any version of the requested virtual machine..
        /// </summary>
        public static string ALTERR_AZURETARGETLOGICPROVIDER_001 {
            get {
                return ResourceManager.GetString("ALTERR_AZURETARGETLOGICPROVIDER_001", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        public static string ALTERR_AZURETARGETLOGICPROVIDER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AZURETARGETLOGICPROVIDER_001_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Restore Warning.
        /// </summary>
        public static string ALTERR_AZURETARGETLOGICPROVIDER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AZURETARGETLOGICPROVIDER_001_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to If you are using a storage account with locally redundant storage enabled you can only restore it using the same user account already used in the past to submit a backup job..
        /// </summary>
        public static string ALTERR_AZURETARGETLOGICPROVIDER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AZURETARGETLOGICPROVIDER_001_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TimeStamp.
        /// </summary>
        public static string ALTERR_AZURETARGETLOGICPROVIDER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_AZURETARGETLOGICPROVIDER_001_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to URL.
        /// </summary>
        public static string ALTERR_AZURETARGETLOGICPROVIDER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_AZURETARGETLOGICPROVIDER_001_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Message: [Error] Stream doesn&apos;t contain enough data!.
        /// </summary>
        public static string ALTERR_AZURETARGETLOGICPROVIDER_003 {
            get {
                return ResourceManager.GetString("ALTERR_AZURETARGETLOGICPROVIDER_003", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_AZURETARGETLOGICPROVIDER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AZURETARGETLOGICPROVIDER_003_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Restore Error.
        /// </summary>
        public static string ALTERR_AZURETARGETLOGICPROVIDER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AZURETARGETLOGICPROVIDER_003_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The usual cause of this error is that the storage account used is behind a firewall. If you are using Standard storage account or Premium storage account, the firewall is not supported, please switch to Standard storage account..
        /// </summary>
        public static string ALTERR_AZURETARGETLOGICPROVIDER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AZURETARGETLOGICPROVIDER_003_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TimeStamp.
        /// </summary>
        public static string ALTERR_AZURETARGETLOGICPROVIDER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_AZURETARGETLOGICPROVIDER_003_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to URL.
        /// </summary>
        public static string ALTERR_AZURETARGETLOGICPROVIDER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_AZURETARGETLOGICPROVIDER_003_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to read header from the recovery target..
        /// </summary>
        public static string ALTERR_BACKUP_CONTROLLER_333 {
            get {
                return ResourceManager.GetString("ALTERR_BACKUP_CONTROLLER_333", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to StartupWarning.
        /// </summary>
        public static string ALTERR_BACKUP_CONTROLLER_333_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BACKUP_CONTROLLER_333_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Restore.
        /// </summary>
        public static string ALTERR_BACKUP_CONTROLLER_333_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BACKUP_CONTROLLER_333_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Verify that the backup file has not been corrupted..
        /// </summary>
        public static string ALTERR_BACKUP_CONTROLLER_333_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUP_CONTROLLER_333_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TimeStamp.
        /// </summary>
        public static string ALTERR_BACKUP_CONTROLLER_333_TS {
            get {
                return ResourceManager.GetString("ALTERR_BACKUP_CONTROLLER_333_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to URL.
        /// </summary>
        public static string ALTERR_BACKUP_CONTROLLER_333_URL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUP_CONTROLLER_333_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No backup found on the underlying destination.
        ///Inner exception (if available): {0}.
        /// </summary>
        public static string ALTERR_BACKUPAGENTSERVICE_001 {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPAGENTSERVICE_001", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Backup Agent Copy/Delete only: An error occurred while trying to copy the given backup to the destination with the .uno extension.
        ///{0} {1}.
        /// </summary>
        public static string ALTERR_BACKUPAGENTSERVICE_002 {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPAGENTSERVICE_002", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to There was an error while trying to attach a disk from the backup while restoring..
        /// </summary>
        public static string ALTERR_BACKUPDRIVEATTACHER_001 {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPDRIVEATTACHER_001", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_BACKUPDRIVEATTACHER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPDRIVEATTACHER_001_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Restore Error.
        /// </summary>
        public static string ALTERR_BACKUPDRIVEATTACHER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPDRIVEATTACHER_001_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please read our Knowledge Base for attaching disks..
        /// </summary>
        public static string ALTERR_BACKUPDRIVEATTACHER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPDRIVEATTACHER_001_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TimeStamp.
        /// </summary>
        public static string ALTERR_BACKUPDRIVEATTACHER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPDRIVEATTACHER_001_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to URL.
        /// </summary>
        public static string ALTERR_BACKUPDRIVEATTACHER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPDRIVEATTACHER_001_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to We encountered an error while trying to export history logs.
        ///Another process may be already using the selected destination. Please try later!.
        /// </summary>
        public static string ALTERR_BACKUPHISTORYMANAGER_001 {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPHISTORYMANAGER_001", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TimeStamp.
        /// </summary>
        public static string ALTERR_BACKUPHISTORYMANAGER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPHISTORYMANAGER_001_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Could not clear data from {0}.
        ///Problem description: {1}..
        /// </summary>
        public static string ALTERR_BACKUPHISTORYMANAGER_002 {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPHISTORYMANAGER_002", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TimeStamp.
        /// </summary>
        public static string ALTERR_BACKUPHISTORYMANAGER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPHISTORYMANAGER_002_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to load the following messages required for displaying messages. The text displayed may not as requested. This is included for information purpose only..
        /// </summary>
        public static string ALTERR_BACKUPHISTORYMANAGER_004 {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPHISTORYMANAGER_004", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BACKUPHISTORYMANAGER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPHISTORYMANAGER_004_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error occurred while loading resource file..
        /// </summary>
        public static string ALTERR_BACKUPHISTORYMANAGER_005 {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPHISTORYMANAGER_005", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error occurred while loading the resource file {0}..
        /// </summary>
        public static string ALTERR_BACKUPHISTORYMANAGER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPHISTORYMANAGER_005_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TimeStamp.
        /// </summary>
        public static string ALTERR_BACKUPHISTORYMANAGER_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPHISTORYMANAGER_005_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An IO error has resulted while reading a backup from the backup destination..
        /// </summary>
        public static string ALTERR_BACKUPHISTORYMANAGER_006 {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPHISTORYMANAGER_006", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_BACKUPHISTORYMANAGER_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPHISTORYMANAGER_006_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to DiskWarning.
        /// </summary>
        public static string ALTERR_BACKUPHISTORYMANAGER_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPHISTORYMANAGER_006_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 
        ///1. If you&apos;re reading a disk based destination, you can use Disk Health Diagnosis from the context menu of the Destination in the left panel (\&apos;Destinations\&apos; Tab)<break />
        ///2. Check if there&apos;s enough free-space on the destination<break />
        ///3. Check if everything is back in place and all authentication keys are in their usual place<break />
        ///4. Try again a bit later<break />.
        /// </summary>
        public static string ALTERR_BACKUPHISTORYMANAGER_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPHISTORYMANAGER_006_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TimeStamp.
        /// </summary>
        public static string ALTERR_BACKUPHISTORYMANAGER_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPHISTORYMANAGER_006_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to URL.
        /// </summary>
        public static string ALTERR_BACKUPHISTORYMANAGER_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPHISTORYMANAGER_006_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to There was an issue while trying to access the backup destination. {0}.
        /// </summary>
        public static string ALTERR_BACKUPHISTORYMANAGER_007 {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPHISTORYMANAGER_007", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_BACKUPHISTORYMANAGER_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPHISTORYMANAGER_007_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to DiskWaitAccess.
        /// </summary>
        public static string ALTERR_BACKUPHISTORYMANAGER_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPHISTORYMANAGER_007_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to If the destination is Network/Disk drive use the Disk health diagnostics tool from Destinations tab to understand better what&apos;s wrong<break />.
        /// </summary>
        public static string ALTERR_BACKUPHISTORYMANAGER_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPHISTORYMANAGER_007_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TimeStamp.
        /// </summary>
        public static string ALTERR_BACKUPHISTORYMANAGER_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPHISTORYMANAGER_007_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to URL.
        /// </summary>
        public static string ALTERR_BACKUPHISTORYMANAGER_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPHISTORYMANAGER_007_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Could not check disk health.
        /// </summary>
        public static string ALTERR_BACKUPHISTORYMANAGER_008 {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPHISTORYMANAGER_008", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        public static string ALTERR_BACKUPHISTORYMANAGER_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPHISTORYMANAGER_008_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to DiskHealthFailed.
        /// </summary>
        public static string ALTERR_BACKUPHISTORYMANAGER_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPHISTORYMANAGER_008_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 
        ///Please check if the destination is available (on network and so on)<break />
        ///You can try again later <break />
        ///Inner Exception:<break />
        ///{0}<break /><break />.
        /// </summary>
        public static string ALTERR_BACKUPHISTORYMANAGER_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPHISTORYMANAGER_008_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TimeStamp.
        /// </summary>
        public static string ALTERR_BACKUPHISTORYMANAGER_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPHISTORYMANAGER_008_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to URL.
        /// </summary>
        public static string ALTERR_BACKUPHISTORYMANAGER_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPHISTORYMANAGER_008_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TimeStamp.
        /// </summary>
        public static string ALTERR_BACKUPHISTORYMANAGER_223 {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPHISTORYMANAGER_223", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unexpected error while running health diagnosis for disk based backup destination. Please try again at a later time..
        /// </summary>
        public static string ALTERR_BACKUPHISTORYMANAGER_223_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPHISTORYMANAGER_223_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TimeStamp.
        /// </summary>
        public static string ALTERR_BACKUPHISTORYMANAGER_223_TS {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPHISTORYMANAGER_223_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Entered backup path is invalid.
        ///
        ///Hint: You may have moved your backup destination on to a misplaced drive letter.
        ///
        ///You may now:
        ///1) Restore your Backup Destination path on to its original location
        ///2) Move your Backup Destination on to the new drive letter by clicking on &quot;Re-Link&quot;.
        ///
        ///Once done, try again.
        /// </summary>
        public static string ALTERR_BACKUPLOCATIONOPTCONTROLLER_001 {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPLOCATIONOPTCONTROLLER_001", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Incorrect path.
        /// </summary>
        public static string ALTERR_BACKUPLOCATIONOPTCONTROLLER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPLOCATIONOPTCONTROLLER_001_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1. Check to see whether the selected drive letter is available or not<break />
        ///.
        /// </summary>
        public static string ALTERR_BACKUPLOCATIONOPTCONTROLLER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPLOCATIONOPTCONTROLLER_001_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Network access denied.
        /// </summary>
        public static string ALTERR_BACKUPLOCATIONOPTCONTROLLER_002 {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPLOCATIONOPTCONTROLLER_002", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Network access denied.
        /// </summary>
        public static string ALTERR_BACKUPLOCATIONOPTCONTROLLER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPLOCATIONOPTCONTROLLER_002_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1. Check to see whether the selected drive letter is available or not<break />.
        /// </summary>
        public static string ALTERR_BACKUPLOCATIONOPTCONTROLLER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPLOCATIONOPTCONTROLLER_002_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TimeStamp.
        /// </summary>
        public static string ALTERR_BACKUPLOCATIONOPTCONTROLLER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPLOCATIONOPTCONTROLLER_002_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to URL.
        /// </summary>
        public static string ALTERR_BACKUPLOCATIONOPTCONTROLLER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPLOCATIONOPTCONTROLLER_002_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Input is not correct.
        /// </summary>
        public static string ALTERR_BACKUPLOCATIONOPTCONTROLLER_003 {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPLOCATIONOPTCONTROLLER_003", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Incorrect input.
        /// </summary>
        public static string ALTERR_BACKUPLOCATIONOPTCONTROLLER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPLOCATIONOPTCONTROLLER_003_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1. Retry with correct inputs. Variables such as, {NNNN} and {VMGUID} should have alphanumeric contents without being separated by comma or semicolon. {VM_GUID} must have valid VM GUID..
        /// </summary>
        public static string ALTERR_BACKUPLOCATIONOPTCONTROLLER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPLOCATIONOPTCONTROLLER_003_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Authentication file could not be found at {0}. {1}.
        /// </summary>
        public static string ALTERR_BACKUPPATHPROVIDER_001 {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPATHPROVIDER_001", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please refer to user guide for Importing/Exporting destinations to know more about authentication files..
        /// </summary>
        public static string ALTERR_BACKUPPATHPROVIDER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPATHPROVIDER_001_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No authentication file has been imported for &apos;{0}&apos;. &lt;br/&gt;Please Re-Import the Destination. {1}.
        /// </summary>
        public static string ALTERR_BACKUPPATHPROVIDER_002 {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPATHPROVIDER_002", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please refer to user guide for Importing/Exporting destinations to know more about authentication files..
        /// </summary>
        public static string ALTERR_BACKUPPATHPROVIDER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPATHPROVIDER_002_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Authentication information for the backend destination has been not been Imported. Please import. {0}.
        /// </summary>
        public static string ALTERR_BACKUPPATHPROVIDER_003 {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPATHPROVIDER_003", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please refer to user guide for Importing/Exporting destinations..
        /// </summary>
        public static string ALTERR_BACKUPPATHPROVIDER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPATHPROVIDER_003_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Path {0} was not valid.
        /// </summary>
        public static string ALTERR_BACKUPPATHPROVIDER_004 {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPATHPROVIDER_004", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Lannoto does not support paths with characters such as &apos;:&apos;, &apos;?&apos; and so on except in locations where it is absolutely needed. Use driverletter:&lt;path&gt; combination to define a destination. Examples of unsupported paths: \\server:test\backup, Z:\uno?2014.. This has to be fixed in configuration XML file..
        /// </summary>
        public static string ALTERR_BACKUPPATHPROVIDER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPATHPROVIDER_004_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Backup path did not match any expected pattern.
        /// </summary>
        public static string ALTERR_BACKUPPATHPROVIDER_005 {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPATHPROVIDER_005", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please check to see whether user has specified correct list of placeholders in backup path. The correct placeholders are: {VM_UUID}, {VM_GUID}, {YYYY}, {MM}, {DD} and {hh}. Please refer to user guide documentation for more information about backup path..
        /// </summary>
        public static string ALTERR_BACKUPPATHPROVIDER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPATHPROVIDER_005_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to AccessDenied.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_001 {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_001", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ErrorExtended.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_001_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error upon Destination Access.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_001_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Check the volume/network availability. Alternatively create a new destination..
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_001_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TimeStamp.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_001_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to URL.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_001_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A folder was found in place of Backup File.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_002 {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_002", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_002_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Destination Error.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_002_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This [D2D/D2C/D2D2C destinations] which contains the Uno file and the full backup folder should be deleted. Lannoto will create a new full backup..
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_002_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TimeStamp.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_002_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to URL.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_002_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No backup of this VM was found.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_003 {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_003", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ErrorExtended.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_003_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Backup Error.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_003_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Lannoto Backup Service might have been restricted to a particular set of users. Switch to the intercepted user account and navigate to phyiscal drive or shared location. Use Refresh button to refresh the path in the tree..
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_003_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TimeStamp.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_003_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to URL.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_003_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Source Corrupted.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_004 {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_004", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ErrorExtended.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_004_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Source Error.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_004_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Lannoto VM Backup uses Lannoto Recovery Disk (ARD) for restore operations. Your current ARD has been corrupted. Please logon to Lannoto Customer Portal, Click on My Account tab and follow the instructions at &apos;Restore the Lannoto Recovery Disk (ARD)&apos; to restore the ARD..
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_004_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TimeStamp.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_004_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to URL.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_004_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mounting Error.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_005 {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_005", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ErrorExtended.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_005_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Backup Error.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_005_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Possible corruption in backup files &lt;br/&gt; Option-1 (Recommended): Logon to Lannoto Customer Portal, Click on Tools tab and follow the instructions under &apos;Restore the Lannoto Recovery Disk (ARD)&apos; to restore the ARD. Retry the restore operation from Lannoto VM Backup console. If this doesn&apos;t help then Option-2.&lt;br/&gt; Option-2 (Last option): It is possible that there is corruption in backup files. Follow the instructions for mounting a virtual disk manually to verify whether there is corruption in backup files, if there is then Delete latest backup files using Lannoto VM Backup console and retry the restore. Please note that this may result in Data Loss..
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_005_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TimeStamp.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_005_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to URL.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_005_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Restore provider is not able to infer target destination. The intended restore type might not be supported yet..
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_112 {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_112", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ErrorExtended.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_112_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_112_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Backup Error.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_112_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_112_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please check if the type of destination that was selected is supported.
        ///
        /// Please refer to the knowledge base for a list of supported types..
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_112_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_112_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TimeStamp.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_112_TS {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_112_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to URL.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_112_URL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_112_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No backups found on the backup destination while restoring..
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_113 {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_113", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ErrorExtended.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_113_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_113_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Recovery Warning.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_113_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_113_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Your backup destination is empty, i.e. contains no backups. Please wait for a backup to happen on the next scheduled backup time before attempting to restore..
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_113_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_113_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TimeStamp.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_113_TS {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_113_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to URL.
        /// </summary>
        public static string ALTERR_BACKUPPROVIDER_113_URL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPPROVIDER_113_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to perform the KILL ALL SESSIONS command as the agent is currently running. Please wait for its completion..
        /// </summary>
        public static string ALTERR_BACKUPSERVER_SESSION_100 {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPSERVER_SESSION_100", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Wait for the currently running backup to complete..
        /// </summary>
        public static string ALTERR_BACKUPSERVER_SESSION_100_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPSERVER_SESSION_100_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BACKUPSERVER_SESSION_101 {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPSERVER_SESSION_101", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BACKUPSERVER_SESSION_101_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPSERVER_SESSION_101_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BACKUPVERSIONSINGPROVIDER_001 {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPVERSIONSINGPROVIDER_001", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BACKUPVERSIONSINGPROVIDER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPVERSIONSINGPROVIDER_001_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BACKUPVERSIONSINGPROVIDER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPVERSIONSINGPROVIDER_001_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BACKUPVERSIONSINGPROVIDER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPVERSIONSINGPROVIDER_001_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string.
        /// </summary>
        public static string ALTERR_BACKUPVERSIONSINGPROVIDER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_BACKUPVERSIONSINGPROVIDER_001_TS", resourceCulture);
            }
        }
    }
}
