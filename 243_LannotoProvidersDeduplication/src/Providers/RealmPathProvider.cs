/*
 * Computes file paths under one realm folder. These include the realm details file, the Locks
 * folder, a VMs tree of customer, cluster and VM folders, per-VM databases, config and backup
 * files, and a Data folder for tracking, raw data, free-space, blacklist and verification files.
 * The compressed names end in ".altc", and the static methods return the matching bare names
 * without that suffix. Every method that takes a timestamp and checks it requires
 * DateTimeKind.Utc. The VM-level paths all go through GetVmFolder, which validates the customer,
 * cluster and VM IDs.
 */
using System;
using System.Security;
using Lannoto.Resources.Strings;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Base.IO;

namespace Lannoto.Providers.Deduplication.Providers
{
    public class RealmPathProvider
    {
        /// <summary>
        /// The root that every path below is combined from.
        /// </summary>
        public readonly String RealmBasePath;
        public readonly IFileLockerPathProvider FileLockerPathProvider;

        /// <summary>
        /// Equal to the BlackListDbPath file name minus ".altc".
        /// </summary>
        public const String BlackListDbUncompressedFilename = "BLDB.altdb";
        /// <summary>
        /// The temporary counterpart of the "DVR.altj" file returned by DataVerificationResumePath.
        /// </summary>
        public const String DataVerificationResumeTempFilename = "DVR.tmp.altj";

        public RealmPathProvider(String realmFolder)
        {
            RealmBasePath = realmFolder;

            // Must run after RealmBasePath is set, since LocksFolder reads it. Lock files are
            // named with the "{0}.lock" pattern.
            FileLockerPathProvider = new FileLockerPathProviderSeparateFolder(RealmBasePath, this.LocksFolder, "{0}.lock");
        }

        public String RealmDetailsPath
        {
            get
            {
                return Paths.Combine(RealmBasePath, "Realm.altj");
            }
        }

        public String VmsFolder
        {
            get
            {
                return Paths.Combine(RealmBasePath, "VMs");
            }
        }

        public String LocksFolder
        {
            get
            {
                return Paths.Combine(RealmBasePath, "Locks");
            }
        }

        // `customerId` == `null` - refers to the default customer path (ie/ VMs/Default)
        public String GetCustomerFolder(String customerId)
        {
            // An empty string or "Default" in any letter case is rejected, so only null can reach
            // the Default folder. This keeps a real customer from sharing it.
            if (customerId != null
                && (customerId.Length == 0
                || StringComparer.OrdinalIgnoreCase.Equals(customerId, "Default")))
            {
                throw new ArgumentException("customerId");
            }

            return Paths.Combine(VmsFolder,
                customerId == null
                ? "Default"
                : String.Format("{0}", customerId));
        }

        /// <summary>
        /// Cluster ID is checked first, and then the customer ID is checked inside
        /// GetCustomerFolder.
        /// </summary>
        public String GetClusterFolder(String customerId, String clusterId)
        {
            if (String.IsNullOrEmpty(clusterId))
            {
                throw new ArgumentException("Cluster ID is required", "clusterId");
            }

            return Paths.Combine(GetCustomerFolder(customerId),
                String.Format("{0}", clusterId));
        }

        /// <summary>
        /// Example: customer null, cluster "c1" and VM "v1" give RealmBasePath/VMs/Default/c1/v1.
        /// </summary>
        public String GetVmFolder(String customerId, String clusterId, String vmId)
        {
            if (String.IsNullOrEmpty(vmId))
            {
                throw new ArgumentException("VM ID is required", "vmId");
            }

            return Paths.Combine(GetClusterFolder(customerId, clusterId),
                String.Format("{0}", vmId));
        }

        /// <summary>
        /// With a UTC timestamp, the K specifier renders "Z", so the name looks like
        /// MapyyyyMMddTHHmmssZ.altdb.altc. The four map and interim variants differ only by the
        /// "Partial" prefix and an "i" before the extension.
        /// </summary>
        public String GetMapDbPath(String customerId, String clusterId, String vmId, DateTime timestamp)
        {
            if (timestamp.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("Timestamp must be in UTC", "timestamp");
            }

            return Paths.Combine(GetVmFolder(customerId, clusterId, vmId),
                String.Format("Map{0:yyyyMMdd'T'HHmmssK}.altdb.altc", timestamp));
        }

        public String GetPartialMapDbPath(String customerId, String clusterId, String vmId, DateTime timestamp)
        {
            if (timestamp.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("Timestamp must be in UTC", "timestamp");
            }

            return Paths.Combine(GetVmFolder(customerId, clusterId, vmId),
                String.Format("PartialMap{0:yyyyMMdd'T'HHmmssK}.altdb.altc", timestamp));
        }

        public String GetInterimDbPath(String customerId, String clusterId, String vmId, DateTime timestamp)
        {
            if (timestamp.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("Timestamp must be in UTC", "timestamp");
            }

            return Paths.Combine(GetVmFolder(customerId, clusterId, vmId),
                String.Format("Map{0:yyyyMMdd'T'HHmmssK}i.altdb.altc", timestamp));
        }

        public String GetPartialInterimDbPath(String customerId, String clusterId, String vmId, DateTime timestamp)
        {
            if (timestamp.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("Timestamp must be in UTC", "timestamp");
            }

            return Paths.Combine(GetVmFolder(customerId, clusterId, vmId),
                String.Format("PartialMap{0:yyyyMMdd'T'HHmmssK}i.altdb.altc", timestamp));
        }

        /// <summary>
        /// Gives the bare name of the GetMapDbPath file, without ".altc" and without any folder.
        /// The three static helpers that follow do the same for the partial, interim and
        /// partial-interim paths.
        /// </summary>
        public static String GetMapDbUncompressedFilename(DateTime timestamp)
        {
            if (timestamp.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("Timestamp must be in UTC", "timestamp");
            }

            return String.Format("Map{0:yyyyMMdd'T'HHmmssK}.altdb", timestamp);
        }

        public static String GetPartialMapDbUncompressedFilename(DateTime timestamp)
        {
            if (timestamp.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("Timestamp must be in UTC", "timestamp");
            }

            return String.Format("PartialMap{0:yyyyMMdd'T'HHmmssK}.altdb", timestamp);
        }

        public static String GetInterimDbUncompressedFilename(DateTime timestamp)
        {
            if (timestamp.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("Timestamp must be in UTC", "timestamp");
            }

            return String.Format("Map{0:yyyyMMdd'T'HHmmssK}i.altdb", timestamp);
        }

        public static String GetPartialInterimDbUncompressedFilename(DateTime timestamp)
        {
            if (timestamp.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("Timestamp must be in UTC", "timestamp");
            }

            return String.Format("PartialMap{0:yyyyMMdd'T'HHmmssK}i.altdb", timestamp);
        }

        /// <summary>
        /// There is one lifetime database per VM, with no timestamp in its name.
        /// </summary>
        public String GetLifetimeDbPath(String customerId, String clusterId, String vmId)
        {
            return Paths.Combine(GetVmFolder(customerId, clusterId, vmId),
                String.Format("Lifetime.altdb.altc"));
        }

        public static String LifetimeDbUncompressedFilename
        {
            get
            {
                return "Lifetime.altdb";
            }
        }

        /// <summary>
        /// Neither config filename helper checks the timestamp Kind; only GetVmConfigPath does.
        /// </summary>
        public static String GetVmConfigUncompressedFilename(String cfgId, DateTime timestamp)
        {
            return String.Format("Cfg{0:yyyyMMdd'T'HHmmssK}_{1}.bin", timestamp, cfgId);
        }

        public static String GetVmConfigFilename(String cfgId, DateTime timestamp)
        {
            return String.Format("Cfg{0:yyyyMMdd'T'HHmmssK}_{1}.bin.altc", timestamp, cfgId);
        }

        public String GetVmConfigFolder(String customerId, String clusterId, String vmId)
        {
            return Paths.Combine(GetVmFolder(customerId, clusterId, vmId),
                String.Format("cfg"));
        }

        public String GetVmConfigPath(String customerId, String clusterId, String vmId, String cfgId, DateTime timestamp)
        {
            if (timestamp.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("Timestamp must be in UTC", "timestamp");
            }

            return Paths.Combine(GetVmConfigFolder(customerId, clusterId, vmId),
                GetVmConfigFilename(cfgId, timestamp));
        }

        public String GetBackupDataPath(string customerId, string clusterId, string vmId)
        {
            return Paths.Combine(GetVmFolder(customerId, clusterId, vmId),
                FileAndFolderNames.BackupDataDbFileName);
        }

        /// <summary>
        /// The same path as GetBackupDataPath with ".locked" appended.
        /// </summary>
        public String GetLockedBackupDataPath(String customerId, String clusterId, String vmId)
        {
            return this.GetBackupDataPath(customerId, clusterId, vmId) + ".locked";
        }

        public String GetLastSuccessfulBackupInfoPath(String customerId, String clusterId, String vmId)
        {
            return Paths.Combine(GetVmFolder(customerId, clusterId, vmId),
                "LastSuccessful.altj");
        }


        public String DataFolder
        {
            get
            {
                return Paths.Combine(RealmBasePath, "Data");
            }
        }

        public String TrackingFilePath
        {
            get
            {
                return Paths.Combine(DataFolder, "Tracking.alttr");
            }
        }

        /// <summary>
        /// D3 pads the ID to at least three digits: 7 gives D007.altrdf and 1234 gives
        /// D1234.altrdf.
        /// </summary>
        public String GetRawDataFilePath(Int64 rawDataFileId)
        {
            return Paths.Combine(DataFolder,
                String.Format("D{0:D3}.altrdf", rawDataFileId));
        }

        /// <summary>
        /// Uses the same padding as raw data files, so ID 7 gives FS007.altdb.altc, and
        /// GetFreeSpaceDbUncompressedFilename gives FS007.altdb.
        /// </summary>
        public String GetFreeSpaceDbPath(Int32 rawDataFileId)
        {
            return Paths.Combine(DataFolder,
                String.Format("FS{0:D3}.altdb.altc", rawDataFileId));
        }

        public static String GetFreeSpaceDbUncompressedFilename(Int32 rawDataFileId)
        {
            return String.Format("FS{0:D3}.altdb", rawDataFileId);
        }

        public String BlackListDbPath
        {
            get
            {
                return Paths.Combine(DataFolder,
                String.Format("BLDB.altdb.altc"));
            }
        }

        public String DataVerificationResumePath
        {
            get
            {
                return Paths.Combine(DataFolder, "DVR.altj");
            }
        }

        /// <summary>
        /// Sits in the Data folder next to the tracking and raw data files.
        /// </summary>
        public String RetentionCleanupExclusiveFilePath
        {
            get
            {
                return Paths.Combine(DataFolder, "RetentionCleanup.altrc");
            }
        }
    }
}
