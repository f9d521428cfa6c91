namespace Lannoto.Providers.FileLevelRestore.Interfaces
{
  using System;
  using System.Collections.Generic;
  using Lannoto.Common.Encryption;
  using Lannoto.Vmb.SharedContracts.Data.BackupData;

  /// <summary>
  /// File level restore session manager interface.
  /// </summary>
  public interface IFileLevelRestoreSessionManager
  {
    /// <summary>
    /// Get the shadow copies drive list for a specific version timestamp.
    /// </summary>
    /// <param name="versionTimeStamp">The version timestamp for which to get the shadow copies file list.</param>
    /// <param name="backupFilesList">The complete backup files list for the specified version timestamp.</param>
    /// <param name="activeDrivesList">The list of active drives in the backup files list.</param>
    /// <param name="isHyperV2016">Returns if the list is from a Hyper-V 2016 backup or not.</param>
    /// <param name="encryptionKey">base64 encoded AES key for decryption (if encrypted backup).</param>
    [Obsolete("Use overload with encryption key parameter instead.")]
    void GetFileLevelRestoreDriveList(DateTime versionTimeStamp, out List<BackupFile> backupFilesList, out List<BackupFile> activeDrivesList, out bool isHyperV2016, string encryptionKey = "");

    /// <summary>
    /// Get the shadow copies drive list for a specific version timestamp.
    /// </summary>
    /// <param name="versionTimeStamp">The version timestamp for which to get the shadow copies file list.</param>
    /// <param name="backupFilesList">The complete backup files list for the specified version timestamp.</param>
    /// <param name="activeDrivesList">The list of active drives in the backup files list.</param>
    /// <param name="isHyperV2016">Returns if the list is from a Hyper-V 2016 backup or not.</param>
    /// <param name="key">The key used to decrypt the backup.</param>
    void GetFileLevelRestoreDriveList(DateTime versionTimeStamp, out List<BackupFile> backupFilesList, out List<BackupFile> activeDrivesList, out bool isHyperV2016, EncryptionKey key = null);

    /// <summary>
    /// Informs the Lannoto VM Backup Service that all operations in this file level restore session have ended.
    /// </summary>
    void EndRestoreSession();
  }
}
