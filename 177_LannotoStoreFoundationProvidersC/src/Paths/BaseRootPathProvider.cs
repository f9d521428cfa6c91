/*
 * Builds paths at the backup root level, outside any single realm: realm hash files, installation
 * detail files, realm-entity files, realm detail files and root marker files. Each call reads
 * RootDir from the backup location manager, except for RealmMetadataDir and
 * InstallationMetadataDir, which are fixed once in the constructor. Its realm and entity folders
 * follow the same relative layout as BaseRealmPathProvider: <realm id>/M/E/<entity name>.
 */
using System;
using Lannoto.Common.Core.Collections;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Providers.Common.Extensions;

namespace Lannoto.Store.Foundation.Providers.Common.Paths
{
    public class BaseRootPathProvider
    {
        private readonly IBackupLocationManager _backupLocationManager;
        private const string HashFilenameFormat = "H{0:D}.altj";
        /// <summary>
        /// The installation Guid is written in its default hyphenated form, unlike realm folder
        /// names, which drop the hyphens.
        /// </summary>
        private const string InstallationDetailsFilenameFormat = "I_{0}.altj";
        private const string RealmEntityFilenameFormat = "R_{0:D}_{1}.altj";

        public readonly string RealmMetadataDir;
        public readonly string InstallationMetadataDir;

        public BaseRootPathProvider(IBackupLocationManager backupLocationManager)
        {
            _backupLocationManager = backupLocationManager;

            RealmMetadataDir = PathHelpers.Combine(_backupLocationManager.RootDir, "RM");
            InstallationMetadataDir = PathHelpers.Combine(_backupLocationManager.RootDir, "IM");
        }

        /// <summary>
        /// The file sits directly in the root and is named H, then the hex form of the hash, then
        /// .altj.
        /// </summary>
        public string GetRealmHashPath(byte[] hash)
        {
            return PathHelpers.Combine(_backupLocationManager.RootDir, string.Format(HashFilenameFormat, ByteArray.ToHexString(hash)));
        }

        public string GetRealmDetailsPath(Guid realmId)
        {
            return PathHelpers.Combine(GetBaseRealmFolder(realmId), "Realm.altj");
        }

        public string GetRealmEntityPath(EntityIdentifier entity, RealmSelector realmSelector)
        {
            return PathHelpers.Combine(RealmMetadataDir, GetRealmEntityFilename(entity, realmSelector));
        }

        public string GetBloatedRealmPath(Guid realmId)
        {
            return PathHelpers.Combine(GetBaseRealmFolder(realmId), "BloatedRealm.altj");
        }

        public string GetInstallationDetailsFilePath(Guid installationId)
        {
            return PathHelpers.Combine(InstallationMetadataDir, string.Format(InstallationDetailsFilenameFormat, installationId));
        }

        public string GetRootStartFromScratchFilePath()
        {
            return PathHelpers.Combine(_backupLocationManager.RootDir, "StartFromScratch.bin");
        }

        /// <summary>
        /// The filename is keyed on both the realm selector hash and the entity name, so the same
        /// entity under different selectors gets separate files in RealmMetadataDir.
        /// </summary>
        private static string GetRealmEntityFilename(EntityIdentifier entity, RealmSelector realmSelector)
        {
            var entityName = PathHelpers.GetEntityName(entity);
            var realmSelectorHash = realmSelector.GetBaseRealmSelectorHash();
            return string.Format(RealmEntityFilenameFormat, ByteArray.ToHexString(realmSelectorHash), entityName);
        }

        /// <summary>
        /// There is no trailing slash here, unlike GetRealmFolder, but Combine yields the same
        /// child paths either way.
        /// </summary>
        public string GetBaseRealmFolder(Guid realmId)
        {
            return PathHelpers.Combine(_backupLocationManager.RootDir, PathHelpers.GetRealmDirectoryName(realmId));
        }

        public string GetBaseEntityFolder(Guid realmId)
        {
            return PathHelpers.Combine(GetBaseMetadataFolder(realmId), "E");
        }

        public string GetAppendixFilePath()
        {
            return PathHelpers.Combine(_backupLocationManager.RootDir, "Appendix.bin");
        }

        private string GetBaseMetadataFolder(Guid realmId)
        {
            return PathHelpers.Combine(GetBaseRealmFolder(realmId), "M");
        }

        public string GetEntityFolder(Guid realmId, EntityIdentifier entity)
        {
            return PathHelpers.Combine(GetBaseEntityFolder(realmId), PathHelpers.GetEntityName(entity));
        }
    }
}
