/*
 * Implements a folder-backed store on top of BaseStore. It adds debug listings of the data and
 * entity folders, plus creation of an appendix file at the location root. It keeps a
 * RealmFolderPathProvider to resolve folder paths relative to the backup location's base path. It
 * also keeps a root path provider that locates the appendix file.
 */
using System;
using System.Diagnostics;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Foundation.Providers.Common.Paths;

namespace Lannoto.Store.Foundation.Providers
{
  /// <summary>
  /// IStore implementation for File System storage media.
  /// </summary>
  public class FolderStore : BaseStore
  {
    /// <summary>
    /// Holds the same provider passed to the base, cast to the folder type for DataFolder and
    /// GetEntityFolder.
    /// </summary>
    private readonly RealmFolderPathProvider RealmPathProvider;
    private readonly BaseRootPathProvider baseRootPathProvider;

    public FolderStore(
      IRealmInfoProvider realmInfoProvider,
      IRealmPathProvider realmPathProvider,
      ILocalFolderProvider localFolderProvider,
      ILockProvider lockProvider,
      IBackupOptions backupOptions,
      StorageMedium storageMedium,
      RealmSessionOperationDescriptor sessionDescriptor,
      IBackupLocationManager backupLocationManager,
      TimestampedFileManager timestampedFileManager,
      IBackupLocationIntegrityManager backupLocationIntegrityManager,
      BaseRootPathProvider baseRootPathProvider)
      : base(realmInfoProvider, realmPathProvider, localFolderProvider, lockProvider, backupOptions, storageMedium, sessionDescriptor, backupLocationManager, timestampedFileManager, backupLocationIntegrityManager)
    {
      // Throws InvalidCastException if a non-folder realm path provider is supplied.
      RealmPathProvider = (RealmFolderPathProvider)realmPathProvider;
      this.baseRootPathProvider = baseRootPathProvider;
    }

    public override void LogDataFolderFileList()
    {
      ExtendedTrace.DebugLogFileList(PathHelpers.Combine(_backupLocationManager.BasePath, RealmPathProvider.DataFolder), "Data Folder File list");
    }

    public override void LogEntityFolderFileList(EntityIdentifier entity)
    {
      ExtendedTrace.DebugLogFileList(PathHelpers.Combine(_backupLocationManager.BasePath, RealmPathProvider.GetEntityFolder(entity)), "Entity File list");
    }

    /// <summary>
    /// Uploads an empty appendix file only if it does not already exist, passing 5368709120 (5 ×
    /// 1024³) to UploadEmptyFile.
    /// </summary>
    public override void TryAddAppendixFile()
    {
      Stopwatch s = Stopwatch.StartNew();

      try
      {
        string appendixFileName = baseRootPathProvider.GetAppendixFilePath();

        if (_backupLocationManager.FileExists(appendixFileName, false))
        {
          // An existing appendix is left untouched, so repeated calls upload it at most once.
          return;
        }

        _backupLocationManager.UploadEmptyFile(appendixFileName, 5368709120L, false);

        Tracer.Debug("Total time taken to create and upload appendix file: " + StringUtilities.FormatTimeSpanAsHumanReadable(s.Elapsed), this);
      }
      catch (Exception ex)
      {
        // Any failure, including one from the existence check, is only traced as a warning, so
        // callers never receive an exception from this method.
        Tracer.Warn($"Appendix could not be added: {ex.Message}. Appendix skipped.", this);
      }

      s.Stop();
    }
  }
}
