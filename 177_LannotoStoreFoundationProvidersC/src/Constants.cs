/*
 * Holds the names, patterns and tuning values used to lay out the store: folder names, file
 * prefixes and extensions, timeouts and parallelism limits. Many file name patterns are built at
 * compile time by joining a prefix, the shared timestamp format and an extension. The results are
 * string.Format patterns that take positional arguments, usually a timestamp at position zero.
 */
using System;

namespace Lannoto.Store.Foundation.Providers.Common;

public static class Constants
{
    public const int MaxTrackedBlocksQueue = 100;

    public const string RealmHashFilePattern = "H{0:D}.altj";
#region _AbstractBackupLocationOverridable
    public const string MetadataFolder = "M";
    public const string EntityFolder = "E";
    public const string RealmMetadataFolder = "RM";
    public const string InstallationMetadataFolder = "IM";
    public const string RealmDataFolder = "D";
    public const string CustomerFolderPattern = "{0}";
    public const string CustomerIdDefault = "Default";
    public const string ClusterFolderPattern = "{0}";
    public const string VmNamePattern = "{0}_{1}_{2}";
    public const string MachineNamePattern = "{0}_{1}";
    public const string VmConfigFolder = "cfg";
    public const string WorkingFolderFolderName = "Working";
    public const char DirectorySeparator = '/';
    public const char ExtensionDelimiter = '.';
#endregion

    public const string CloudBlockFolder = "B";

    public const string TestConnectionFolder = "TestConnection";

    public const string TemporaryFilePattern = "{0}.tmp";

    /// <summary>
    /// Applied store-wide default value for vacuum interval.
    /// </summary>
    public static readonly TimeSpan DefaultVacuumInterval = TimeSpan.FromDays(30);

    public static readonly TimeSpan DedupTrackingFileReleaseTimeout = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan DedupTrackingFileReleaseRetryInterval = TimeSpan.FromSeconds(3);

    #region Filenames and extensions

    /// <summary>
    /// Unlike most extensions here, this one has no leading dot. CompressedFileNamePattern supplies
    /// the dot.
    /// </summary>
    public const string LannotoCompressedExtension = "altc";
    public const string JsonFileExtension = ".altj";
    public const string BinaryFileExtension = ".bin";
    public const string DbExtension = ".altdb";
    public const string LockExtension = ".altlck";
    public const string FileSiteExtension = ".altsite";

    public const string RealmDetailsFilename = "Realm.altj";
    public const string BloatedRealmFilename = "BloatedRealm.altj";

    // hash cleanup tag files; looking for specific match means it was uploaded by current generation code
    public const string RealmHashDetailsPattern = "H{0:D}.details.dat";
    /// <summary>
    /// Writes a four-digit year, month and day, a literal T, then hours, minutes and seconds. The K
    /// specifier adds Z for UTC values, an offset for local values and nothing for unspecified
    /// ones.
    /// </summary>
    public const string FilenameTimestampFormat = "{0:yyyyMMdd'T'HHmmssK}";

    public const string EntityMiscInfoFilePrefix = "Misc_";

    public const string AppendixFilePrefix = "Appendix";
    public const string AppendixFilename = "Appendix.bin";

    public const string LinkMasterFilenamePrefix = "LinkMaster";
    public const string LinkMasterFilename = "LinkMaster.altdb";
    /// <summary>
    /// Expands to LinkMaster followed by the argument-zero timestamp, then .altdb. The other
    /// versioned patterns below work the same way.
    /// </summary>
    public const string LinkMasterVersionedFilenamePattern = "LinkMaster" + FilenameTimestampFormat + ".altdb";

    public const string LinkSoloFilenamePrefix = "LinkSolo";
    public const string LinkSoloUncompressedPattern = "LinkSolo" + FilenameTimestampFormat + ".altdb";

    public const string MappingFilenamePrefix = "Map_";
    public const string MilestoneFilenameToken = "M";
    public const string InterimFilenameToken = "I";
    /// <summary>
    /// Joins an underscore, the timestamp format and .altdb. The two patterns below therefore read
    /// Map_M_ or Map_I_, then the timestamp and .altdb.
    /// </summary>
    public const string MappingFilenameSuffix = "_" + FilenameTimestampFormat + ".altdb";
    public const string MilestoneFilenamePrefix = MappingFilenamePrefix + MilestoneFilenameToken;
    public const string InterimFilenamePrefix = MappingFilenamePrefix + InterimFilenameToken;
    public const string MappingDbUncompressedPattern = MilestoneFilenamePrefix + MappingFilenameSuffix;
    public const string InterimDbUncompressedPattern = InterimFilenamePrefix + MappingFilenameSuffix;

    public const string RetentionCleanupCutoffFilenamePrefix = "CleanupCutoff";
    public const string RetentionCleanupCutoffVersionedFilenamePattern = RetentionCleanupCutoffFilenamePrefix + FilenameTimestampFormat + ".altj";

    public const string EntityDetailsFilenamePattern = "{0}.altj";

    public const string RealmEntityFilenamePrefix = "R_";
    public const string RealmEntityFilenamePattern = RealmEntityFilenamePrefix + "{0:D}_{1}.altj";

    public const string InstallationMetadataFilenamePrefix = "I_";
    public const string InstallationMetadataFilenamePattern = InstallationMetadataFilenamePrefix + "{0}.altj";

    public const string LifespanFilenamePrefix = "Lifespan";
    public const string LifespanFileName = LifespanFilenamePrefix + DbExtension;
    public const string LifespanVersionedFilenamePattern = LifespanFilenamePrefix + FilenameTimestampFormat + DbExtension;

    public const string BlackListDbUncompressedFileNamePrefix = "BLDB";
    public const string BlackListDbUncompressedFileName = BlackListDbUncompressedFileNamePrefix + DbExtension;
    public const string BlackListDbVersionedFilenamePattern = BlackListDbUncompressedFileNamePrefix + FilenameTimestampFormat + DbExtension;

    public const string HealthMonitorUncompressedPrefix = "HealthMonitorContinuation";
    public const string HealthMonitorUncompressedFileName = HealthMonitorUncompressedPrefix + JsonFileExtension;
    public const string HealthMonitorVersionedFilenamePattern = HealthMonitorUncompressedPrefix + FilenameTimestampFormat + JsonFileExtension;

    public const string IntegrityCheckFilename = "Integrity.altj";

    public const string LastSuccessfulFilenamePrefix = "LastSuccessful";
    public const string LastSuccessfulBackupInfoFilename = LastSuccessfulFilenamePrefix + JsonFileExtension;
    public const string LastSuccessfulBackupVersionedFilenamePattern = LastSuccessfulFilenamePrefix + FilenameTimestampFormat + JsonFileExtension;

    public const string DetailsVmNameExtension = ".details.dat";
    public const string DetailsHostIdExtension = ".details_host.dat";
    public const string DetailsHostNameExtension = ".details_host_name.dat";
    public const string DetailsClusterIdExtension = ".details_cluster.dat";

    // not for user visibility
    public const string PagedPayloadFileFilenamePrefix = "P_";
    public const string PagedPayloadFileExtension = "ppf";
    /// <summary>
    /// Expands to P_{0}.ppf. The header and metadata patterns give PH_{0}.ppfh and
    /// PM_{0}_C{1}.ppfm.
    /// </summary>
    public const string PagedPayloadFileFilenamePattern = PagedPayloadFileFilenamePrefix + "{0}" + "." + PagedPayloadFileExtension;
    public const string PagedPayloadFileHeaderFilenamePrefix = "PH_";
    public const string PagedPayloadFileHeaderFilenamePattern = PagedPayloadFileHeaderFilenamePrefix + "{0}" + ".ppfh";
    public const string PagedPayloadFileHeaderExtension = "ppfh";
    public const string PagedPayloadFileMetadataFilenamePrefix = "PM_";
    public const string PagedPayloadFileMetadataFilenamePattern = PagedPayloadFileMetadataFilenamePrefix + "{0}_C{1}" + ".ppfm";
    public const string PagedPayloadFileMetadataExtension = "ppfm";
    public const string PPFStatisticsFilenamePrefix = "PPFStats";
    public const string PPFStatisticsUncompressedFilename = PPFStatisticsFilenamePrefix + BinaryFileExtension;
    public const string PPFStatisticsVersionedFilenamePattern = PPFStatisticsFilenamePrefix + FilenameTimestampFormat + BinaryFileExtension;

    /// <summary>
    /// Has no placeholder, so it is the fixed name PM_.bin.
    /// </summary>
    public const string CloudPPFMetadataUncompressedFilenamePattern = PagedPayloadFileMetadataFilenamePrefix + BinaryFileExtension;
    public const string CloudPPFMetadataVersionedFilenamePattern = PagedPayloadFileMetadataFilenamePrefix + FilenameTimestampFormat + BinaryFileExtension;

    /// <summary>
    /// Argument zero is formatted as the timestamp and argument one follows an underscore, before
    /// .bin.
    /// </summary>
    public const string VmConfigFileUncompressedPattern = "Cfg" + FilenameTimestampFormat + "_{1}" + BinaryFileExtension;

    public const string CompressedFileNamePattern = "{0}" + "." + LannotoCompressedExtension;
    /// <summary>
    /// Takes a prefix, a timestamp in the same format as FilenameTimestampFormat, and a trailing
    /// part as arguments zero to two.
    /// </summary>
    public const string CustomFilePattern = "{0}" + "{1:yyyyMMdd'T'HHmmssK}" + "{2}";
    public const string CloudBlockFilenamePattern = "{0}_{1}" + BinaryFileExtension;

    public const string BackupDataFilename = "BackupData" + DbExtension;
    public const string StartFromStratchFilename = "StartFromScratch.bin";

    public const string TestConnectionFilenamePrefix = "TC_";

    public const string ObjectSignatureMetadataKey = "signature";

    public const string ObjectPlaintextChecksumKey = "plaintextchecksum";

    // These are lock component names. Do not change or you may end up with hanging locks.
    public const string LockProviderComponentName = "LockProvider";
    public const string HealthMonitorLocalFolderComponentName = "HealthMonitorLocalFolder";

    #endregion


    /// <summary>
    /// Is capped at four. For example, 8 processors give 4 and 2 processors give 2. This is a
    /// mutable static field, not a constant.
    /// </summary>
    public static int ChannelExpressBufferDegreeOfParallelism = Math.Min(Environment.ProcessorCount, 4);

    /// <summary>
    /// Uses integer math, so a buffer value of 4 gives 6, 3 gives 4, 2 gives 3 and 1 gives 1.
    /// Static fields are set in textual order, so this must stay below the field it reads.
    /// </summary>
    public static int ChannelExpressDegreeOfParallelism =
        ChannelExpressBufferDegreeOfParallelism * 3 / 2;
}
