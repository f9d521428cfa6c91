namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        /// <summary>
        ///   Looks up a localized string similar to There are one or more agent updates available, which are required to start or update any of your backup jobs. Please go to: Main Menu &gt; File &gt; Software Updates, then Install the displayed updates..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_600_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_600_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_600_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_600_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Communications timed out with Lannoto agent update service. Aborting job..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_601 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_601", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to icons/face_sadempty.gif.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_601_ICON1 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_601_ICON1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to true.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_601_SHOW1 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_601_SHOW1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The Lannoto agent update service did not respond to the backup job&apos;s request in time to start. Please restart the service (TechHelp_Lannoto_Update_Service), and try again..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_601_SOL1 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_601_SOL1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Communications timed out with Lannoto agent update service. Aborting job..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_601_TS1 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_601_TS1", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_601_URL1 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_601_URL1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to An unexpected exception has occurred within Lannoto agent update service. Please reinstall Lannoto & try again. Contact Lannoto support if the problem persists..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_602 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_602", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to icons/face_sadempty.gif.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_602_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_602_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to true.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_602_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_602_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please reinstall Lannoto & try again. Please contact Lannoto support if the problem persists..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_602_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_602_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Aborting the backup due to an unhandled exception in the Lannoto agent update service..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_602_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_602_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_602_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_602_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Job failed due to Lannoto agent failed: {0}.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_603 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_603", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to icons/face_sadempty.gif.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_603_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_603_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to true.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_603_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_603_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please reinstall Lannoto & try again. Please contact Lannoto support & give them the encoded agent failure if the problem persists..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_603_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_603_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Job failed due to Lannoto agent failed..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_603_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_603_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_603_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_603_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Lannoto agent update service stopped unexpectedly. Aborting job..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_604 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_604", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to icons/face_sadempty.gif.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_604_ICON1 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_604_ICON1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to true.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_604_SHOW1 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_604_SHOW1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please restart the service (TechHelp_Lannoto_Update_Service), & try again. If the problem reoccurs, there is an indication that something is preventing the service from running - try adding the Lannoto folder in to the exceptions in your anti virus & try again. Contact Lannoto support if the problem persists..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_604_SOL1 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_604_SOL1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Lannoto agent update service stopped unexpectedly. Aborting job..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_604_TS1 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_604_TS1", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_604_URL1 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_604_URL1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Lannoto agent failure report generated in: {0}.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_605 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_605", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to icons/face_sadempty.gif.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_605_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_605_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to true.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_605_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_605_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please email the contents of the agent failure file (as displayed here) to support and they will investigate. If you wish, you can manually investigate the crash report yourself first..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_605_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_605_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Lannoto agent failed..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_605_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_605_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_605_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_605_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Lannoto agent did not respond in a timely manner..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_606 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_606", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to icons/face_sadempty.gif.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_606_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_606_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to true.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_606_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_606_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please restart the job, if the same job fails to start within the timeout window please report this to support..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_606_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_606_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Lannoto agent unresponsive..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_606_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_606_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_606_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_606_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Agent service (%s) reported an error: another instance of this job is coming from another Lannoto Software (likely from another Lannoto Hyper-V/VMware host for their backup policy but also possibly due to an inactive job from an old/uninstalled Lannoto installation on this Lannoto Software running in the background or the job queue is full). This happens when using the Lannoto for Hyper-V software since you have updated from your Lannoto for VMware software.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_CONCURRENCY_452 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_CONCURRENCY_452", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to %s/Resources/Icons/Face_sad2.png.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_CONCURRENCY_452_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_CONCURRENCY_452_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to true.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_CONCURRENCY_452_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_CONCURRENCY_452_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_CONCURRENCY_452_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_CONCURRENCY_452_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Another job is acting on this Lannoto service: Cannot run a job while another job of the same type is running.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_CONCURRENCY_452_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_CONCURRENCY_452_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_CONCURRENCY_452_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_CONCURRENCY_452_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Agent service (%s) reported an error: The backup job could not run on this specific computer.
        ///     
        ///This is because:
        ///
        ///The computer its trying to run the backup job on is a clone/copy of another computer (which the backup job usually runs on) and the connection to it wasn&apos;t completed as usual..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_CONCURRENCY_453 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_CONCURRENCY_453", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to %s/Resources/Icons/Face_sad2.png.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_CONCURRENCY_453_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_CONCURRENCY_453_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to true.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_CONCURRENCY_453_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_CONCURRENCY_453_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_CONCURRENCY_453_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_CONCURRENCY_453_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The backup job could not run on this specific computer.
        ///     
        ///This is because:
        ///
        ///The computer its trying to run the backup job on is a clone/copy of another computer (which the backup job usually runs on) and the connection to it wasn&apos;t completed as usual specifically because:.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_CONCURRENCY_453_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_CONCURRENCY_453_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_CONCURRENCY_453_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_CONCURRENCY_453_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Agent service (%s) reported an error: The backup job could not run on this specific computer.
        ///     
        ///This is because: 
        ///
        ///The computer its trying to run the backup job on has changed name to the clone/copy of another computer which the backup job usually runs on..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_CONCURRENCY_454 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_CONCURRENCY_454", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to %s/Resources/Icons/Face_sad2.png.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_CONCURRENCY_454_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_CONCURRENCY_454_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to true.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_CONCURRENCY_454_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_CONCURRENCY_454_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_CONCURRENCY_454_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_CONCURRENCY_454_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The backup job could not run on this specific computer.
        ///     
        ///This is because: 
        ///
        ///The computer its trying to run the backup job on has changed name to the clone/copy of another computer which the backup job usually runs on.
        ///Specifically, this happens when a Windows computer &apos;golden clone&apos; is created/deployed using the &apos;sysprep&apos; utility including the &apos;/generalize&apos; flag, and this clone/copy of the computer attempts to run a common job which was intended to run on the original computer (without the job getting assigned to the Hyper-V host first).
        ///The specific cause of these shared jobs appearing on the clone/copy of the computer is because the Lannoto software is initiating the job from the Lannoto Hyper-V/VMware host on the clone/copy of the computer..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_CONCURRENCY_454_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_CONCURRENCY_454_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_CONCURRENCY_454_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_CONCURRENCY_454_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Agent service (%s) reported an error: another instance of this job is coming from the same Lannoto Software (likely from the same Lannoto Hyper-V/VMware host for their backup policy but also possibly due to an inactive job from an old/uninstalled Lannoto installation on this Lannoto Software running in the background or the job queue is full). This happens when using the Lannoto for Hyper-V software since you have updated from your Lannoto for VMware software.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_CONCURRENCY_455 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_CONCURRENCY_455", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to %s/Resources/Icons/Face_sad2.png.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_CONCURRENCY_455_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_CONCURRENCY_455_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to true.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_CONCURRENCY_455_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_CONCURRENCY_455_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_CONCURRENCY_455_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_CONCURRENCY_455_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Another job is acting on this Lannoto service: Cannot run a job while another job of the same type is running.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_CONCURRENCY_455_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_CONCURRENCY_455_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_CONCURRENCY_455_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_CONCURRENCY_455_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Data verification of your Hyper-V backup with Lannoto has failed. Please switch the &apos;Get content checksums&apos; to &apos;OFF&apos; through the [Main Menu &gt; Settings/Preferences &gt; Global dedupe settings &gt; Deduplication and Performance settings]..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_DATAVERIFICATION_001 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_DATAVERIFICATION_001", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to icons/face_sad.png.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_DATAVERIFICATION_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_DATAVERIFICATION_001_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to true.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_DATAVERIFICATION_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_DATAVERIFICATION_001_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You have enabled advanced deduplication and performance settings in Lannoto. As such we cannot perform data verification (as valid data rows were not found during internal data verification processing). Please switch the &apos;Get content checksums&apos; option to &apos;OFF&apos; through the [Main Menu &gt; Settings/Preferences &gt; Global deduplication settings &gt; Advanced] sub menu..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_DATAVERIFICATION_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_DATAVERIFICATION_001_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Data verification is enabled with &apos;Get content checksums&apos; set to &apos;OFF&apos;.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_DATAVERIFICATION_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_DATAVERIFICATION_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_DATAVERIFICATION_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_DATAVERIFICATION_001_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Data verification of your Hyper-V backup with Lannoto has failed. Do you have the correct permissions? (Read, Write, List, Delete) on your backup destination..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_DATAVERIFICATION_002 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_DATAVERIFICATION_002", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to icons/face_sad.png.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_DATAVERIFICATION_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_DATAVERIFICATION_002_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to true.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_DATAVERIFICATION_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_DATAVERIFICATION_002_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Your administrator will be able to set permissions at the file system level (i.e.: right click on your backup folder in windows &gt;properties &gt; security).
        ///
        ///
        ///Please ensure you have read,write, modify, list folder & delete permissions to avoid this message..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_DATAVERIFICATION_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_DATAVERIFICATION_002_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No write permissions on backup destination.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_DATAVERIFICATION_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_DATAVERIFICATION_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_DATAVERIFICATION_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_DATAVERIFICATION_002_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The Lannoto agent was disconnected by the Lannoto host. The backup operation was automatically cancelled..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_HOSTDISCONNECTED_001 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_HOSTDISCONNECTED_001", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to icons/face_sad.png.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_HOSTDISCONNECTED_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_HOSTDISCONNECTED_001_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to true.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_HOSTDISCONNECTED_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_HOSTDISCONNECTED_001_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to If the backup failed it will re-attempt on the next scheduled backup. If the issue without the Lannoto Agent persists, please contact Lannoto Support..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_HOSTDISCONNECTED_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_HOSTDISCONNECTED_001_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Lannoto Agent was disconnected TS.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_HOSTDISCONNECTED_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_HOSTDISCONNECTED_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_HOSTDISCONNECTED_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_HOSTDISCONNECTED_001_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Backup data transfer size exceeds the job&apos;s &apos;Maximum job size allowed&apos; of {1} GB (transfer size of {0} GB) for VM {2}.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_001 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_001", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to icons/face_sad.png.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_001_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to true.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_001_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The backup job exceeds its maximum allowed data transfer size because dedupe checksums need to be re-generated (a data re-sync), because data pipeline json files were missing or corrupt on either or both primary or secondary backup destinations due to technical difficulties. Full data (i.e.: the whole VM) will be transferred instead, to ensure your data is still protected. Subsequent backup jobs will run as normal. Please do not cancel or interrupt these backup operations if possible, as they are vital to ensuring that your data is fully transferred to the secondary destination..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_001_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to One or more offsite copy job(s) did not complete as expected, therefore the backup data transfer size exceeds the job&apos;s maximum allowed size (Main Menu &gt; Offsite Backup &gt; Offsite copy &gt; Edit/Remove &gt; Advanced &gt; Job properties).
        /// </summary>
        public static string ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_001_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No files to transfer in offsite copy.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_002 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_002", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to icons/face_sad.png.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_002_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to true.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_002_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No files were found which needed to be transferred during the offsite copy. Please check your backup jobs and disable any &apos;backup to nowhere&apos; jobs, to prevent this error message from repeatedly appearing..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_002_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Offsite copy failed as no files were found to be transferred during the operation.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_002_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The backup job exceeds its maximum allowed data transfer size because dedupe checksums need to be re-generated (a data re-sync), because deduped data was missing on either or both primary or secondary backup destinations. Full data (i.e.: the whole VM) will be transferred instead, to ensure your data is still protected. Subsequent backup jobs will run as normal. Please do not cancel or interrupt these backup operations if possible, as they are vital to ensuring that your data is fully transferred to the secondary destination..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_003 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_003", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to icons/face_sad.png.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_003_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to true.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_003_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to One or more offsite copy job(s) did not complete as expected, therefore the backup data transfer size exceeds the job&apos;s maximum allowed size (Main Menu &gt; Offsite Backup &gt; Offsite copy &gt; Edit/Remove &gt; Advanced &gt; Job properties).
        /// </summary>
        public static string ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_003_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Backup data transfer size exceeds the job&apos;s &apos;Maximum job size allowed&apos; for VM {1} due to missing deduped data on one or both backup destinations.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_003_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Backup data transfer size exceeds the job&apos;s &apos;Maximum job size allowed&apos; of {1} GB (transfer size of {0} GB) for VM {2} during virtual disk consistency check due to one or more dedupe checksums being re-generated (a data re-sync).
        /// </summary>
        public static string ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_004 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_004", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to icons/face_sad.png.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_004_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to true.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_004_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The backup job exceeds its maximum allowed data transfer size during the virtual disk consistency check because dedupe checksums need to be re-generated (a data re-sync), because data pipeline json files were missing or corrupt on either or both primary or secondary backup destinations due to technical difficulties. Full data (i.e.: the whole VM) will be transferred instead, to ensure your data is still protected. Subsequent backup jobs will run as normal. Please do not cancel or interrupt these backup operations if possible, as they are vital to ensuring that your data is fully transferred to the secondary destination..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_004_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to One or more offsite copy job(s) did not complete as expected, therefore the backup data transfer size exceeds the job&apos;s maximum allowed size (Main Menu &gt; Offsite Backup &gt; Offsite copy &gt; Edit/Remove &gt; Advanced &gt; Job properties).
        /// </summary>
        public static string ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_004_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Backup data transfer size exceeds the job&apos;s &apos;Maximum job size allowed&apos; of {1} GB (transfer size of {0} GB) for VM {2} during virtual disk consistency check due to missing deduped data on one or both backup destinations.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_005 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_005", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to icons/face_sad.png.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_005_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to true.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_005_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The backup job exceeds its maximum allowed data transfer size during the virtual disk consistency check because dedupe checksums need to be re-generated (a data re-sync), because deduped data (or dedupe stores) were missing on either or both primary or secondary backup destinations. Full data (i.e.: the whole VM) will be transferred instead, to ensure your data is still protected. Subsequent backup jobs will run as normal. Please do not cancel or interrupt these backup operations if possible, as they are vital to ensuring that your data is fully transferred to the secondary destination..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_005_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to One or more offsite copy job(s) did not complete as expected, therefore the backup data transfer size exceeds the job&apos;s maximum allowed size (Main Menu &gt; Offsite Backup &gt; Offsite copy &gt; Edit/Remove &gt; Advanced &gt; Job properties).
        /// </summary>
        public static string ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_OFFSITECOPYSETTINGS_005_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failures during offsite copy..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_PROFILEMIGRATION_001 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_PROFILEMIGRATION_001", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to icons/face_sad.png.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_PROFILEMIGRATION_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_PROFILEMIGRATION_001_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to true.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_PROFILEMIGRATION_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_PROFILEMIGRATION_001_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please ensure the computer the Lannoto agent service is running on has access to the profile&apos;s destination devices using the same credentials & set permissions..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_PROFILEMIGRATION_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_PROFILEMIGRATION_001_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Profile Migration failed - Unexpected error during profile migration.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_PROFILEMIGRATION_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_PROFILEMIGRATION_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_PROFILEMIGRATION_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_PROFILEMIGRATION_001_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to load profile e.g. wrong profile format.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_PROFILEMIGRATION_002 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_PROFILEMIGRATION_002", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to icons/face_sad.png.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_PROFILEMIGRATION_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_PROFILEMIGRATION_002_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to true.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_PROFILEMIGRATION_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_PROFILEMIGRATION_002_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please set a valid profile to be used..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_PROFILEMIGRATION_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_PROFILEMIGRATION_002_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Profile migration - wrong profile format..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_PROFILEMIGRATION_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_PROFILEMIGRATION_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_PROFILEMIGRATION_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_PROFILEMIGRATION_002_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Agent did not respond in a timely manner!.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_REPLICATION_001 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_001", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to icons/face_sadempty.gif.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_REPLICATION_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_001_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to true.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_REPLICATION_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_001_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please restart the job or the full host..
        /// </summary>
        public static string ALTERR_AGENTSERVICE_REPLICATION_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_001_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Agent unresponsive!.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_REPLICATION_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_001_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Agent failed: %s.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_REPLICATION_002 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_002", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to icons/face_sadempty.gif.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_REPLICATION_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_002_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to true.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_REPLICATION_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_002_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please ensure you reinstall Lannoto.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_REPLICATION_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_002_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Agent failed.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_REPLICATION_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_002_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Agent failure report: 
        ///
        ///%s.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_REPLICATION_003 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_003", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to icons/face_sadempty.gif.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_REPLICATION_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_003_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to true.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_REPLICATION_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_003_SHOW", resourceCulture);
            }
        }
    }
}
