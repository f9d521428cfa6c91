/*
 * Computes how many bytes a folder backup location holds for its realms, optionally narrowed to
 * one installation or one realm. For each realm, it collects the realm's file paths from the root
 * path provider and the backup location manager, then adds up their file sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Providers.Common.Info;
using Lannoto.Store.Foundation.Providers.Common.Paths;

namespace Lannoto.Store.Foundation.Providers
{
  internal class FolderRootInfoProvider : BaseRootInfoProvider
  {
    public FolderRootInfoProvider(IBackupLocationManager backupLocationManager, BaseRootPathProvider rootPathProvider)
      : base(backupLocationManager, rootPathProvider)
    {
    }

    /// <summary>
    /// The total is folded across realms. For example, a realm with 100 bytes of files followed by
    /// one with 50 bytes returns 150. If no realm matches, the result is 0.
    /// </summary>
    public override long GetTrackedSize(Guid? installationId = null, Guid? realmId = null)
    {
      long totalSize = 0;

      IEnumerable<RealmDetails> realmDetailsEnumerable = ListRealms(installationId);
      if (realmId != null)
      {
        realmDetailsEnumerable = realmDetailsEnumerable.Where(realmDetails => realmDetails.RealmId == realmId.Value);
      }

      // Holds installation ids already counted, so a shared installation details file is added
      // only once.
      HashSet<Guid> realmDetailsProcessed = new HashSet<Guid>();

      foreach (RealmDetails realmDetails in realmDetailsEnumerable)
      {
        string realmHashPath = _rootPathProvider.GetRealmHashPath(realmDetails.GetRealmSelectorHash());
        string realmDetailsPath = _rootPathProvider.GetRealmDetailsPath(realmDetails.RealmId);
        string bloatedRealmPath = _rootPathProvider.GetBloatedRealmPath(realmDetails.RealmId);

        string realmDetailsDir = PathHelpers.GetDirectory(realmDetailsPath);

        // Extra files in the realm folder
        IEnumerable<string> extraRealmFilePaths = _backupLocationManager.ListFiles(realmDetailsDir, true).Where(path => BackupLocationPathParser.TryParseAnyFile(path, realmDetails.EntityType, out FileMetadata _) || BackupLocationPathParser.IsPPFHeaderFile(path) || BackupLocationPathParser.IsPPFMetadataFile(path));

        // The hash and details files are always counted, with no existence check, unlike the
        // entity and bloated-realm files below.
        List<string> pathsToCheck = new List<string> { realmHashPath, realmDetailsPath };

        // realm entities
        foreach (string path in ListEntities(realmDetails).Select(entity => _rootPathProvider.GetRealmEntityPath(entity, realmDetails)))
        {
          // A missing entity file is only traced, and it is kept out of the size sum.
          if (_backupLocationManager.FileExists(path, false))
          {
            pathsToCheck.Add(path);
          }
          else
          {
            Tracer.Warn("Realm entity file does not exist: " + path, this);
          }
        }

        // Bloated realm check
        if (_backupLocationManager.FileExists(bloatedRealmPath, false))
        {
          pathsToCheck.Add(bloatedRealmPath);
        }

        // Installation file is shared by many realms, but shouldn't be counted more than once
        if (realmId == null && !realmDetailsProcessed.Contains(realmDetails.InstallationId))
        {
          // When a single realm is requested, the installation file is left out entirely, because
          // the check above requires realmId to be null.
          pathsToCheck.Add(_rootPathProvider.GetInstallationDetailsFilePath(realmDetails.InstallationId));
          realmDetailsProcessed.Add(realmDetails.InstallationId);
        }

        // extraRealmFilePaths is lazy, so the folder listing and filtering actually run here.
        totalSize = extraRealmFilePaths.Concat(pathsToCheck).Aggregate(totalSize, (size, path) => size + _backupLocationManager.GetFileSize(path));
      }

      return totalSize;
    }
  }
}
