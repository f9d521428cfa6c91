using Lannoto.Resources.Strings;
using System.Security.Cryptography;

namespace Lannoto.Providers.Config.Backup.TaskParams
{
    public static class Constants
    {
        /// <summary>
        /// Key used for Encryption
        /// </summary>
        public const string DefaultEncryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";
        /// <summary>
        /// Must stay equal to the prefix used in the backup folder and file names and in the
        /// restore FilePattern.
        /// </summary>
        public const string BackupFileNameHeader = "VellarelConfigBackup_";

        public static readonly byte[] DefaultKey = new byte[32];
		/// <summary>
		/// config backup user id : "00000000-d858-4965-b050-c1232f84e2c8"
		/// </summary>
		public static readonly string AttachConfigUserId = "00000000-d858-4965-b050-c1232f84e2c8";
		/// <summary>
		/// config backup user name : "AttachConfigUser"
		/// </summary>
		public static readonly string AttachConfigUser = "AttachConfigUser";

		/// <summary>
		/// Contains the protected settings object name : "confighash"
		/// </summary>
		public static string ProtectedDataHashId = "confighash";

		// Transfer in base64, so 33% overhead (1,4 / chunk size).
		public static long FileTransmitterChunkSizeBytes = 8192;
		
		// Every x hours, try to remove sessions if they havent been used
		public static int FileTransmitterSessionStaleHours = 2;


		//used for normal backups
		internal static readonly byte[] DeafultEntropyKey = new byte[13];

		//used for cloud offline backups
		internal static readonly byte[] CloudEntropyKey = new byte[13];

		/// <summary>
		/// These pass through to the shared profile folder path constants, so they always match
		/// them.
		/// </summary>
		public  static string ConfigDataFileName{ get { return FileAndFolderNames.ProfileFolderConfigDatabasePath; } }
		public static string ErrorHistoryFileName { get { return FileAndFolderNames.ProfileFolderErrorHistoryDatabasePath; } }
		public static string JobHistoryFileName { get { return FileAndFolderNames.ProfileFolderJobHistoryDatabasePath; } }
		public static string VirtualMachineSummaryFileName { get { return FileAndFolderNames.ProfileFolderVirtualMachineSummaryDatabasePath; } }
		public static string ReplicationSummaryFileName { get { return FileAndFolderNames.ProfileFolderReplicationSummaryDatabasePath; } }
		public static string ChartsFileName { get { return FileAndFolderNames.ProfileFolderChartDatabasePath; } }
		public static string StorageBillingFileName { get { return FileAndFolderNames.ProfileFolderStorageBillDatabasePath; } }
		public static string TrackedBlocksDetailsFileName { get { return FileAndFolderNames.ProfileFolderStoreDedupServiceTrackedBlocksDetailsFilename; } }
		public static string RealmsMappingFileName { get { return FileAndFolderNames.ProfileFolderDedupFolderDedupServiceRealmsMappingPath; } }
		public static string ConnectionDetailsFileName { get { return FileAndFolderNames.ProfileFolderDedupFolderDedupServiceConnectionDetailsPath; } }
	}
}
