/*
 * Reads realm and entity metadata from a backup location through IBackupLocationManager, with
 * BaseRootPathProvider building the paths it queries. Realm details are JSON files deserialized
 * into RealmDetails, and entities are found by parsing file names in a realm's entity folder.
 * Derived classes supply the tracked-size calculation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.Serialization;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Providers.Common.Paths;
using MoreLinq;

namespace Lannoto.Store.Foundation.Providers.Common.Info
{
    public abstract class BaseRootInfoProvider : IRootInfoProvider
    {
        protected readonly IBackupLocationManager _backupLocationManager;

        protected readonly BaseRootPathProvider _rootPathProvider;

        /// <summary>
        /// Each derived class decides how size is computed; both arguments are optional filters.
        /// </summary>
        public abstract long GetTrackedSize(Guid? dedupServiceId = null, Guid? realmId = null);

        public BaseRootInfoProvider(IBackupLocationManager backupLocationManager, BaseRootPathProvider rootPathProvider)
        {
            _backupLocationManager = backupLocationManager;
            _rootPathProvider = rootPathProvider;
        }

        /// <summary>
        /// Scans the root directory for files the parser accepts as realm hash files and
        /// deserializes each one. The result is lazy, so listing and downloading happen only when
        /// it is enumerated. A null installationId returns every readable realm; otherwise only
        /// realms with that installation id are returned.
        /// </summary>
        public IEnumerable<RealmDetails> ListRealms(Guid? installationId = null)
        {
            return _backupLocationManager
                       .ListFiles(_backupLocationManager.RootDir)
                       .Where(BackupLocationPathParser.IsRealmHashFile)
                       .Select(
                           path =>
                           {
                               // A file that fails to download or parse is logged and turned into
                               // null, which the final filter drops, so one bad file does not stop
                               // the listing.
                               try
                               {
                                   using (var stream = _backupLocationManager.DownloadFile(path))
                                   {
                                       return JsonSerializerHelper.DeserializeFromStream<RealmDetails>(stream);
                                   }
                               }
                               catch (Exception e)
                               {
                                   Tracer.Warn("Error downloading realm details file", e);
                                   return null;
                               }
                           })
                       .Where(r => r != null && (installationId == null || r.InstallationId == installationId));
        }

        /// <summary>
        /// Unlike ListRealms, errors from downloading or deserializing are not caught here and
        /// reach the caller.
        /// </summary>
        public RealmDetails GetRealmDetails(Guid realmId)
        {
            var path = _rootPathProvider.GetRealmDetailsPath(realmId);
            using (var downloadStream = _backupLocationManager.DownloadFile(path))
            {
                return JsonSerializerHelper.DeserializeFromStream<RealmDetails>(downloadStream);
            }
        }

        public IEnumerable<EntityIdentifier> ListEntities(RealmDetails realmDetails)
        {
            var path = _rootPathProvider.GetBaseEntityFolder(realmDetails.RealmId) + '/';
            // MoreLinq Choose keeps only file names the parser accepts for the realm's entity type
            // and yields their parsed identifiers; other files are skipped without error.
            return _backupLocationManager.ListFiles(path).Choose<string, EntityIdentifier>(
                arg => (BackupLocationPathParser.TryParseEntityFromFilename(arg, realmDetails.EntityType, out var entityIdentifier),
                        entityIdentifier));
        }
    
        /// <summary>
        /// True only if the start-from-scratch file exists at the path the path provider gives for
        /// the root.
        /// </summary>
        public bool RootStartFromScratchFileExists()
        {
            var path = _rootPathProvider.GetRootStartFromScratchFilePath();
            return _backupLocationManager.FileExists(path);
        }
    }
}
