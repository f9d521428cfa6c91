using System.Collections.Generic;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Contracts.Interfaces.BackupData;

/// <summary>
/// This tracks where BackupData.db lives and whether it is held under a lock file, and maps
/// directory identifiers to names.
/// </summary>
public interface IDirectoryMappingsManager
{
    /// <summary>
    /// The path in which the BackupData.db (or the lock file, if appropriate) has been found.
    /// </summary>
    string DatabaseDirectory { get; }
    /// <summary>
    /// True when the lock file, rather than an unlocked database, was found in DatabaseDirectory.
    /// </summary>
    bool IsLockFileActive { get; }
    bool OriginalLockedDatabaseExists { get; }
    bool OriginalUnlockedDatabaseExists { get; }
    bool DirectoryMappingsDatabaseExists { get; }

    void CreateDatabaseMappingsDatabase();
    void AddMapping(string directoryIdentifier, string directoryName);
    string GetUniqueDirectoryIdentifier();
    /// <summary>
    /// This overload checks uniqueness against the supplied cache of folder mappings.
    /// </summary>
    string GetUniqueDirectoryIdentifier(Dictionary<string, string> folderMappingsCache);
    /// <summary>
    /// Resolves the given directory identifier to the appropriate directory name.
    /// NOTE: this will return NULL if the given identifier does not exist.
    /// </summary>
    /// <param name="directoryIdentifier"></param>
    /// <returns></returns>
    string ResolveDirectoryName(string directoryIdentifier);
    /// <summary>
    /// Resolves the given directory name to the appropriate unique identifier.
    /// NOTE: this will return NULL if teh given directory name does not exist.
    /// </summary>
    /// <param name="directoryName"></param>
    /// <returns></returns>
    string ResolveDirectoryIdentifier(string directoryName);

    /// <summary>
    /// By default the copy is locked after transfer. Pass false to leave it unlocked.
    /// </summary>
    void GetBackupData(bool lockAfterTransfer = true);

    /// <summary>
    /// This is the counterpart of GetBackupData and writes the backup data back.
    /// </summary>
    void SetBackupData();

    /// <summary>
    /// Used to remove any stale locks if they have gone stale
    /// </summary>
    /// <returns>Status of operation success</returns>
    bool TryRemoveStaleLock();

    /// <summary>
    /// This releases the lock taken by GetBackupData or CopyAndLockSourceFile.
    /// </summary>
    void UnlockBackupData();
}
