namespace Lannoto.Resources.Strings {
    using System;
    
    
    public partial class Exceptions {
        
        /// <summary>
        ///   Looks up a localized string similar to Console.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_807_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_807_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_807_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_807_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to License expiration date has reached; cannot recalculate the allowed number of {0} that can be created..
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_807_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_807_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_807_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_807_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_807_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_807_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cannot recalculate the licensed backup size limit due to an expired license..
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_808 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_808", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Console.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_808_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_808_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_808_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_808_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to License expiration date has reached; cannot recalculate the licensed backup size limit..
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_808_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_808_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_808_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_808_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_808_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_808_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cannot bind user-inputted data with provided data..
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_809 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_809", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Console.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_809_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_809_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_809_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_809_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Provided argument is null.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_809_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_809_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_809_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_809_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_809_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_809_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cannot bind user-inputted data with provided dynamic allotment data..
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_810 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_810", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Console.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_810_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_810_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_810_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_810_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Provided argument is null.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_810_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_810_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_810_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_810_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_810_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_810_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to calculate expiration date..
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_811 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_811", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Console.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_811_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_811_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_811_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_811_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to License has expired..
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_811_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_811_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_811_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_811_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Storage quota has been exceeded. Cannot create additional configured or dynamic allotment jobs. Upgrade your license, remove unnecessary jobs, or wait for automatic backup cleanup to happen..
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_812 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_812", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Console.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_812_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_812_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_812_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_812_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The licensed storage limit has been exceeded. Desktop configured or dynamic allotment jobs cannot be created as long as the storage usage is >= the licensed storage limit. Consider removing unnecessary jobs, or waiting until automatic backup cleanup occurs..
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_812_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_812_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_812_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_812_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cannot create job, configured-dynamic allotment have reached the licensed maximum of {0} {1} for monthly retention scheme..
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_813 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_813", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Console.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_813_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_813_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_813_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_813_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The licensed limit for the number of configured or dynamic allotment jobs has been exceeded. Consider removing unnecessary jobs, upgrading the product license, or waiting until the next calendar month..
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_813_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_813_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_813_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_813_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cannot create job, configured or dynamic allotment jobs have reached the licensed maximum of {0} {1} for the weekly retention scheme..
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_814 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_814", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Console.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_814_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_814_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_814_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_814_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The licensed limit for the number of configured or dynamic allotment jobs has been exceeded. Consider removing unnecessary jobs, upgrading the product license, or waiting until the next calendar week..
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_814_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_814_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_814_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_814_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_814_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_814_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cannot create job, configured or dynamic allotment jobs have reached the licensed maximum of {0} {1} for the daily retention scheme..
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_815 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_815", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Console.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_815_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_815_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_815_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_815_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Backup policy exceeds the maximum number of daily retention jobs for your license tier. Please reduce the number of jobs or delete unnecessary jobs..
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_815_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_815_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_815_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_815_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_815_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_815_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cannot recalculate recovery point retention period, because the license has expired..
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_816 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_816", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Console.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_816_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_816_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_816_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_816_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to License expiration date has been met. Recovery point retention period is unchanged; extend or purchases a new license to modify current or pending recovery point retention period..
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_816_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_816_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_816_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_816_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_816_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_816_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to License expiration date has been met; cannot recalculate NTFS policy setting..
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_817 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_817", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Console.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_817_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_817_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_817_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_817_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to License has expired..
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_817_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_817_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_817_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_817_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_817_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_817_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to recalculate NTFS policy setting..
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_818 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_818", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Console.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_818_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_818_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_818_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_818_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Policy modification failed; unknown reasons; contact Lannoto support for troubleshooting..
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_818_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_818_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_818_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_818_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_818_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_818_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cannot bind user-inputted data with provided NTFS policy data..
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_819 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_819", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Console.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_819_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_819_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_819_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_819_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Provided argument is null..
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_819_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_819_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_819_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_819_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_819_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_819_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to check if a recalculation of the allowed number of {0} can be requested.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_820 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_820", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to False.
        /// </summary>
        public static string ALTERR_ALLOWED_LICENSING_820_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_820_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to delete temporary credentials..
        /// </summary>
        public static string ALTERR_AOS_JOBMANAGER_001 {
            get {
                return ResourceManager.GetString("ALTERR_AOS_JOBMANAGER_001", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Secondary action after job-build failure; contact support for troubleshooting..
        /// </summary>
        public static string ALTERR_AOS_JOBMANAGER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AOS_JOBMANAGER_001_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cannot create job, due to supporting major version being lower than the desired AOS-WriterService version..
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_001 {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_001", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Console.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_001_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_001_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Major version needs to be higher than the desired DesktopWriterService version. Upgrade the supporting major version higher than the desired AOS-WriterService version..
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_001_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AOSJOBMANAGER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_001_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Job maximum concurrency has been exceeded. Previous job has not completed before processing next job..
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_002 {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_002", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Console.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_002_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_002_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Perhaps it&apos;s too large, increase frequency to take more snapshots, or wait for the previous job to complete..
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_002_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AOSJOBMANAGER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_002_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to VSS operation error; contact support for troubleshooting..
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_003 {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_003", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Console.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_003_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_003_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Contact Lannoto support for troubleshooting..
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_003_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AOSJOBMANAGER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_003_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Job planning failure; contact support for troubleshooting..
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_004 {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_004", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Console.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_004_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_004_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Contact Lannoto support for troubleshooting..
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_004_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AOSJOBMANAGER_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_004_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to VSS job error; contact support for troubleshooting..
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_005 {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_005", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Console.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_005_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_005_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Contact Lannoto support for troubleshooting..
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_005_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AOSJOBMANAGER_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_005_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Job post-run failure; contact support for troubleshooting..
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_006 {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_006", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Console.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_006_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_006_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Contact Lannoto support for troubleshooting..
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_006_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AOSJOBMANAGER_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_006_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to delete temporary directory..
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_007 {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_007", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Console.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_007_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_007_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Secondary action after job-cleanup failure; contact support for troubleshooting..
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_007_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AOSJOBMANAGER_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_007_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Agent execution error; agent-specific snapshot error; agent parser error; contact support for troubleshooting..
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_008 {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_008", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Console.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_008_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_008_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Contact Lannoto support for troubleshooting..
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_008_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_008_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AOSJOBMANAGER_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_008_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Job cancellation error; contact support for troubleshooting..
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_009 {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_009", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Console.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_009_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_009_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Contact Lannoto support for troubleshooting..
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_009_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_009_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AOSJOBMANAGER_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_009_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to cancel job, job isn&apos;t in a state to be cancelled..
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_010 {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_010", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Console.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_010_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_010_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This is an internal error and shouldn&apos;t generally occur. Please contact Lannoto support..
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_010_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_010_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AOSJOBMANAGER_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_010_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Supporting job error; contact support for troubleshooting..
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_011 {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_011", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Console.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_011_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_011_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Contact Lannoto support for troubleshooting..
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_011_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_011_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AOSJOBMANAGER_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_011_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Job build failure; contact support for troubleshooting..
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_012 {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_012", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Console.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_012_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_012_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Contact Lannoto support for troubleshooting..
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_012_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server.
        /// </summary>
        public static string ALTERR_AOSJOBMANAGER_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_012_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AOSJOBMANAGER_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBMANAGER_012_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to perform cleanup operations on VolumeControllerClient..
        /// </summary>
        public static string ALTERR_AOSJOBWORKER_001 {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBWORKER_001", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Console.
        /// </summary>
        public static string ALTERR_AOSJOBWORKER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBWORKER_001_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to True.
        /// </summary>
        public static string ALTERR_AOSJOBWORKER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBWORKER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AOSJOBWORKER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBWORKER_001_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Server.
        /// </summary>
        public static string ALTERR_AOSJOBWORKER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBWORKER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AOSJOBWORKER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBWORKER_001_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to determine recombination copy job is in a valid state, state check failure..
        /// </summary>
        public static string ALTERR_AOSJOBWORKER_002 {
            get {
                return ResourceManager.GetString("ALTERR_AOSJOBWORKER_002", resourceCulture);
            }
        }
    }
}
