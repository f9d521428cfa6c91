/*
 * Holds shared settings for configuration backup: chunk size and session staleness for the file
 * transmitter, plus the backup name prefix, hash id, default encryption key and profile database
 * paths, which are forwarded from FileAndFolderNames.
 */
using Lannoto.Resources.Strings;
using System;

namespace Lannoto.Constants.ConfigBackup
{
  /// <summary>
  /// Constants used in the file tansmitter
  /// </summary>
  public static class FileTransmitterConstants
  {
    /// <summary>
    /// Size in bytes of each transmitted chunk, 8192 bytes or 8 KiB.
    /// </summary>
    public static Int64 TransmitterChunkSizeBytes = 8192;
    /// <summary>
    /// Age in hours after which a transmitter session counts as stale.
    /// </summary>
    public static int TransmitterSessionStaleHours = 2;
  }

  public static class TaskParams
  {
    public static string DefaultEncryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";
    public static string BackupFileNameHeader = "LannotoConfigBackup_";
    public static string ProtectedDataHashId = "confighash";
    /// <summary>
    /// These getters read FileAndFolderNames on every access instead of storing a copy, so each
    /// returns that class's current path.
    /// </summary>
    public static string ConfigDataFileName { get { return FileAndFolderNames.ProfileFolderConfigDatabasePath; } }
    public static string ErrorHistoryFileName { get { return FileAndFolderNames.ProfileFolderErrorHistoryDatabasePath; } }
    public static string JobHistoryFileName { get { return FileAndFolderNames.ProfileFolderJobHistoryDatabasePath; } }
    public static string VirtualMachineSummaryFileName { get { return FileAndFolderNames.ProfileFolderVirtualMachineSummaryDatabasePath; } }
    public static string ChartsFileName { get { return FileAndFolderNames.ProfileFolderChartDatabasePath; } }
    public static string RealmsMappingFileName { get { return FileAndFolderNames.ProfileFolderDedupFolderDedupServiceRealmsMappingPath; } }
    public static string ConnectionDetailsFileName { get { return FileAndFolderNames.ProfileFolderDedupFolderDedupServiceConnectionDetailsPath; } }
  }
}
