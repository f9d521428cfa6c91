/*
 * Serves read and single-file write requests against one realm's backup location by turning an
 * entity, a file category and a payload into file metadata and handing it to the store. Custom and
 * config file downloads build a FileSite carrying a temporary path from the temp realm path
 * provider, while uploads build a site without one. The realm info provider is consulted only to
 * locate a version's mapping file. Calls share no mutable state, so they can be made in any order.
 */
namespace Lannoto.Store.Ground.Providers
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using Lannoto.Common.Compression;
    using Lannoto.Common.DataTransfer.Core;
    using Lannoto.Common.Encryption;
    using Lannoto.Common.Tracing;
    using Lannoto.Common.Utils.Serialization;
    using Lannoto.Store.Contracts;
    using Lannoto.Store.Foundation.Contracts;
    using Lannoto.Store.Foundation.Contracts.FileDetails;
    using Lannoto.Store.Foundation.Contracts.FilePayloads;
    using Lannoto.Store.Foundation.Providers.Common;
    using Lannoto.Store.Foundation.Providers.Common.Integrity;
    using Lannoto.Store.Utils;

    internal class StoreQueryOperation : IStoreQueryOperation
    {
        private readonly IStore store;
        private readonly IRealmInfoProvider realmInfoProvider;
        private readonly ILocalFolderProvider localFolderProvider;

        public StoreQueryOperation(
            IStore store,
            IRealmInfoProvider realmInfoProvider,
            ILocalFolderProvider localFolderProvider)
        {
            this.store = store;
            this.realmInfoProvider = realmInfoProvider;
            this.localFolderProvider = localFolderProvider;
        }

        public Guid RealmId => this.store.RealmId;

        public IEnumerable<EntityIdentifier> GetAllEntitesWithinRealm()
        {
            return this.store.GetAllEntityDetails();
        }

        /// <summary>
        /// An entity counts as present when its EntityMarker file exists in the backup location; no
        /// other file of the entity is checked.
        /// </summary>
        public bool EntityExists(EntityIdentifier entity)
        {
            var metadata = new FileMetadata(FileCategory.EntityMarker, new EntityPayload(entity));
            return this.store.FileExistsInBackupLocation(metadata);
        }

        public IEnumerable<string> GetAllCfgIdsForEntityVersion(EntityIdentifier entity, DateTime version)
        {
            return this.store.GetAllCfgIdsForEntityVersion(entity, version);
        }

        /// <summary>
        /// Writes the backup-location copy of a custom file into customFile.FileStream and returns
        /// the checksum the site holds once FetchFile has run, which is whatever the store recorded
        /// there during the fetch.
        /// </summary>
        public byte[] DownloadEntityCustomFileFromBackupLocation(EntityIdentifier entity, CustomFileDescriptor customFile, CancellationToken cancellationToken)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            if (customFile == null)
            {
                throw new ArgumentNullException(nameof(customFile));
            }

            Tracer.Info(entity.GetType().FullName, entity, this, "DownloadEntityCustomFileFromBackupLocation");
            Tracer.Info(customFile.GetType().FullName, customFile, this, "DownloadEntityCustomFileFromBackupLocation");

            // The payload's protected flag is fixed to true here, while the save path takes it
            // from customFile.IsProtected.
            var fileInfo = new FileMetadata(FileCategory.EntityCustom, new EntityCustomPayload(entity, customFile.FileName, customFile.Compressible, true));
            // FileState.BackupLocation marks the remote copy as the source, and the temporary path
            // is derived from the same metadata.
            var srcSite = new FileSite()
                              {
                                  FileInfo = fileInfo,
                                  FileState = FileState.BackupLocation,
                                  TemporaryFileLocationPath =
                                      this.localFolderProvider.TempRealmPathProvider.GetFilePath(fileInfo)
                              };

            // SkipCompression and EncryptionKey are passed straight through, so a null key reaches
            // the store unchanged.
            this.store.FetchFile(customFile.FileStream, srcSite, cancellationToken, customFile.SkipCompression, customFile.EncryptionKey);
            return srcSite.BackupLocationFileChecksum;
        }

        /// <summary>
        /// Uploads customFile.FileStream as an EntityCustom file without first checking whether it
        /// already exists.
        /// </summary>
        public void SaveEntityCustomFileToBackupLocation(EntityIdentifier entity, CustomFileDescriptor customFile, CancellationToken cancellationToken)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            if (customFile == null)
            {
                throw new ArgumentNullException(nameof(customFile));
            }

            Tracer.Info(entity.GetType().FullName, entity, this, "SaveEntityCustomFileToBackupLocation");
            Tracer.Info(customFile.GetType().FullName, customFile, this, "SaveEntityCustomFileToBackupLocation");

            var metadata = new FileMetadata(FileCategory.EntityCustom, new EntityCustomPayload(entity, customFile.FileName, customFile.Compressible, customFile.IsProtected));
            // PreviousVersionChecksum is seeded on the site before PutFile, so the store receives
            // the caller's last known checksum together with the new content.
            var destSite = new FileSite()
                               {
                                   FileInfo = metadata, BackupLocationFileChecksum = customFile.PreviousVersionChecksum,
                               };
            // The argument between the compression flag and the key is passed as null.
            this.store.PutFile(destSite, customFile.FileStream, cancellationToken, customFile.SkipCompression, null, customFile.EncryptionKey);
        }

        public bool EntityCustomFileExists(EntityIdentifier entity, CustomFileDescriptor customFile)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            if (customFile == null)
            {
                throw new ArgumentNullException(nameof(customFile));
            }

            // Built the same way as in the download path, with the protected flag fixed to true.
            var payload = new EntityCustomPayload(entity, customFile.FileName, customFile.Compressible, true);
            var metadata = new FileMetadata(FileCategory.EntityCustom, payload);
            try
            {
                return this.store.FileExistsInBackupLocation(metadata);
            }
            catch (SignatureVerificationException ex)
            {
                // treat as if file doesn't exist ie. just overwrite it.
                Tracer.Warn(
                    $"Tampering detected for custom file {metadata}",
                    ex,
                    this,
                    "EntityCustomFileExists");
                // Only SignatureVerificationException becomes false; any other failure from the
                // store propagates to the caller.
                return false;
            }
        }

        /// <summary>
        /// Fetches one configuration file, chosen by cfgId for an entity version, into
        /// destinationStream; nothing is null-checked here and compression is never skipped.
        /// </summary>
        public void DownloadConfigFileFromBackupLocation(EntityIdentifier entity, Stream destinationStream, DateTime version, string cfgId, CancellationToken cancellationToken, EncryptionKey encryptionKey = null)
        {
            Tracer.Info("Cfg id : " + cfgId, this, "DownloadConfigFileFromBackupLocation");
            var payload = new CfgIdPayload(entity, cfgId, version);
            var fileInfo = new FileMetadata(FileCategory.ConfigFile, payload);
            var srcSite = new FileSite()
                              {
                                  FileInfo = fileInfo,
                                  TemporaryFileLocationPath =
                                      this.localFolderProvider.TempRealmPathProvider.GetFilePath(fileInfo)
                              };
            this.store.FetchFile(destinationStream, srcSite, cancellationToken, false, encryptionKey);
        }

        /// <summary>
        /// Returns null both when the record is missing and when its milestone is not UTC, so the
        /// result alone cannot tell these apart; other exceptions propagate.
        /// </summary>
        public LastSuccessfulBackupInfo GetLastSuccessfulBackupInfo(EntityIdentifier entity, CancellationToken cancellationToken)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            try
            {
                Tracer.Info($"Fetching {nameof(LastSuccessfulBackupInfo)} for {entity}", this, nameof(GetLastSuccessfulBackupInfo));
                
                var fileInfo = new FileMetadata(FileCategory.LastSuccessfulBackup, new EntityPayload(entity));
                
                using (var dataStream = new MemoryStream())
                {
                    // TransferFileFetch receives only the metadata, with no FileSite or temporary
                    // path, and writes into the in-memory buffer.
                    this.store.TransferFileFetch(dataStream, fileInfo, cancellationToken);

                    // Writing leaves the stream at its end, so without rewinding to 0
                    // deserialization would start past the data.
                    dataStream.Position = 0;
                    var lastSuccessfulBackupInfo = JsonSerializerHelper.DeserializeFromStream<LastSuccessfulBackupInfo>(dataStream);
                    Tracer.Info("Fetched", lastSuccessfulBackupInfo, this, nameof(GetLastSuccessfulBackupInfo));
                    // A Local or Unspecified milestone falls through to the warning and then to
                    // the final null.
                    if (lastSuccessfulBackupInfo.LastSuccessfulMilestone.Kind == DateTimeKind.Utc)
                    {
                        return lastSuccessfulBackupInfo;
                    }
                    else
                    {
                        Tracer.Warn("Ignoring last successful backup as backup version is not UTC", this, nameof(GetLastSuccessfulBackupInfo));
                    }
                }
            }
            catch (StoreFileNotFoundException)
            {
                Tracer.Info("Last successful backup info not found in the backup location", this, nameof(GetLastSuccessfulBackupInfo));
            }

            return null;
        }

        /// <summary>
        /// fullyMergeMapping picks between copying a merged local mapping database and fetching
        /// only the single mapping file recorded for the version.
        /// </summary>
        public void DownloadMappingFileForVersion(EntityIdentifier entity, DateTime version, Stream destination, bool fullyMergeMapping, CancellationToken cancellationToken)
        {
            if (fullyMergeMapping)
            {
                // The merged database is written as a file under the temp realm path and then
                // copied out; it is opened read-only with read sharing so other readers are not
                // blocked.
                var versionMappingPath = this.store.FetchMappingDatabase(false, this.localFolderProvider.TempRealmPathProvider, entity, version, cancellationToken);
                using (var fileStream = new FileStream(versionMappingPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    fileStream.CopyTo(destination);
                }
            }
            else
            {
                // On this branch the site carries no temporary path and only the version's own
                // mapping file is fetched.
                var fileMetadata = this.realmInfoProvider.GetMetadataForVersion(entity, version);
                if (fileMetadata == null)
                {
                    // The K specifier appends the kind: "Z" for a UTC version, an offset for Local
                    // and nothing for Unspecified.
                    throw new StoreFileNotFoundException("Could not find the mapping file for version " + version.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK"));
                }

                var srcSite = new FileSite(fileMetadata);
                this.store.FetchFile(destination, srcSite, cancellationToken);
            }
        }

        /// <summary>
        /// Stores a miscellaneous file under FileCategory.Misc; the file must be neither
        /// compressible nor compressed, and both flags are checked before any work.
        /// </summary>
        public void SaveMiscFileToBackupLocation(EntityIdentifier entity, CustomFileDescriptor customFile, CancellationToken cancellationToken)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            if (customFile == null)
            {
                throw new ArgumentNullException(nameof(customFile));
            }

            if (customFile.Compressible)
            {
                throw new ArgumentException("Compressible is set to true for customFile");
            }

            // For example, Compressible false with SkipCompression false is rejected here, while
            // false with true passes both checks.
            if (!customFile.SkipCompression)
            {
                throw new ArgumentException("Skip compression is set to false for customFile");
            }

            var tracerArgsArray = new Dictionary<string, object>
                                      {
                                          { "Entity", entity },
                                          { "CustomFile", customFile }
                                      };
            Tracer.Info("Saving miscellaneous file", tracerArgsArray, this, nameof(SaveMiscFileToBackupLocation));

            // Compressible is necessarily false at this point, and the protected flag is fixed to
            // true.
            var filePayload = new EntityCustomPayload(entity, customFile.FileName, customFile.Compressible, true);
            var metadata = new FileMetadata(FileCategory.Misc, filePayload);
            var destSite = new FileSite()
                               {
                                   FileInfo = metadata,
                               };

            // PutFile runs only when EnsureConsolidateFile returns false for this metadata; a true
            // result skips the upload.
            if (!this.store.EnsureConsolidateFile(metadata))
            {
                this.store.PutFile(destSite, customFile.FileStream, cancellationToken, customFile.SkipCompression, null, customFile.EncryptionKey);
            }
        }
    }
}
