/*
 * Moves files between local streams and a backup location for one realm session, and answers
 * listing queries by passing them straight to the realm info provider. Most public file operations
 * compute a lock path from the file's metadata and run their work inside the lock provider's
 * WhileLocked: writes for puts and deletes, reads for fetches and existence checks. The private
 * Unsafe helpers assume that lock is already held. Puts check the compression flags, stamp
 * timestamped files, check PPFInfo files for resync, and then upload either directly or through a
 * compressed temp file. Fetches resolve a missing timestamp, ask the integrity manager whether a
 * download is needed, and then download with optional decompression.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Lannoto.Common.Backup;
using Lannoto.Common.Compression;
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Tubes;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Store.Foundation.Providers.Common.Locking;
using Lannoto.Store.Foundation.Providers.Common.Timestamping;
using Lannoto.Store.Kernel.Utilities;
using Lannoto.Store.Services.Contracts;
using Polly;
using Polly.Contrib.WaitAndRetry;

namespace Lannoto.Store.Foundation.Providers.Common {
    public abstract class BaseStore : IStore {
        protected readonly IRealmInfoProvider RealmInfoProvider;
        private readonly IRealmPathProvider _realmPathProvider;
        private readonly ILocalFolderProvider _localFolderProvider;
        protected readonly IBackupOptions BackupOptions;
        private readonly ILockProvider _lockProvider;
        /// <summary>
        /// Only RealmId is read from the session descriptor; it is surfaced through the RealmId
        /// property.
        /// </summary>
        private readonly RealmSessionOperationDescriptor _sessionDescriptor;
        protected readonly IBackupLocationManager _backupLocationManager;
        /// <summary>
        /// Stamps timestamped files when they are put, and resolves their latest timestamp when a
        /// fetch or existence check arrives without one.
        /// </summary>
        private readonly TimestampedFileManager _timestampedFileManager;
        /// <summary>
        /// Has two roles: it decides whether a fetch must download at all, and whether a PPFInfo
        /// put must be refused because a resync is required.
        /// </summary>
        private readonly IBackupLocationIntegrityManager _backupLocationIntegrityManager;

        public Guid RealmId => _sessionDescriptor.RealmId;

        public StorageMedium StorageMedium { get; }


        /// <summary>
        /// Dependencies are stored without null checks, so a missing one only fails at its first
        /// use.
        /// </summary>
        protected BaseStore(IRealmInfoProvider realmInfoProvider,
            IRealmPathProvider realmPathProvider,
            ILocalFolderProvider localFolderProvider,
            ILockProvider lockProvider,
            IBackupOptions backupOptions,
            StorageMedium storageMedium,
            RealmSessionOperationDescriptor sessionDescriptor,
            IBackupLocationManager backupLocationManager,
            TimestampedFileManager timestampedFileManager,
            IBackupLocationIntegrityManager backupLocationIntegrityManager) {
            RealmInfoProvider = realmInfoProvider;
            _realmPathProvider = realmPathProvider;
            _localFolderProvider = localFolderProvider;
            BackupOptions = backupOptions;
            StorageMedium = storageMedium;
            _lockProvider = lockProvider;
            _sessionDescriptor = sessionDescriptor;
            _backupLocationManager = backupLocationManager;
            _timestampedFileManager = timestampedFileManager;
            _backupLocationIntegrityManager = backupLocationIntegrityManager;
        }
        public abstract void LogDataFolderFileList();
        public abstract void LogEntityFolderFileList(EntityIdentifier entity);
        public abstract void TryAddAppendixFile();
        public IEnumerable<EntityIdentifier> GetAllEntityDetails() {
            return RealmInfoProvider.ListEntities();
        }

        public IEnumerable<string> GetAllCfgIdsForEntityVersion(EntityIdentifier entity, DateTime version) {
            return RealmInfoProvider.ListCfgIdsForEntityVersion(entity, version);
        }
        public FileMetadata GetLatestMilestone(EntityIdentifier entity, DateTime? version = null) {
            return RealmInfoProvider.GetLastMilestone(entity, version);
        }
        /// <summary>
        /// Only the milestone payload's Entity and Timestamp are forwarded, and a null
        /// mergeUptoVersion is passed through unchanged.
        /// </summary>
        public IEnumerable<FileMetadata> GetEntityInterimsFollowingMilestone(EntityTimestampPayload milestonePayload, DateTime? mergeUptoVersion = null) {
            return RealmInfoProvider.ListEntityInterimsFollowingLastMilestoneAsc(milestonePayload.Entity, milestonePayload.Timestamp, mergeUptoVersion);
        }
        /// <summary>
        /// Flag validation runs before the lock, so a bad compression combination fails without
        /// waiting on the lock. The returned checksum is the one UploadFile stores on fileSite.
        /// </summary>
        public byte[] PutFile(FileSite fileSite, Stream sourceStream, CancellationToken cancellationToken, bool suppressCompression = false, Action actionWithinLock = null, EncryptionKey encryptionKey = null) {
            ValidatePut(fileSite.FileInfo, suppressCompression);

            // The lock path comes from the same metadata as the file, so every operation on that
            // metadata contends on one lock.
            string fileLockPath = _realmPathProvider.GetLockFilePath(fileSite.FileInfo);

            // Runs only once the write lock is held, so caller work in actionWithinLock happens
            // before the upload with no other writer in between.
            byte[] Func() {
                actionWithinLock?.Invoke();

                return UnsafePutFile(sourceStream, fileSite, suppressCompression, encryptionKey);
            }

            return _lockProvider.WhileLocked(fileLockPath, LockMode.Write,
                                             BackupOptions.FileLockShortTimeout, Func);
        }

        /// <summary>
        /// The temp file is opened with OpenOrCreate and left with its current content.
        /// UnsafeFetchFile truncates it only when a download is actually needed, so an up-to-date
        /// local copy survives and false is returned.
        /// </summary>
        public bool FetchFile(FileSite fileSite, CancellationToken cancellationToken, bool suppressDecompress = false, EncryptionKey encryptionKey = null) {
            ValidateFetch(fileSite, suppressDecompress, false);

            // This check comes after ValidateFetch, so a null fileSite or FileInfo is reported
            // first.
            if (string.IsNullOrWhiteSpace(fileSite.TemporaryFileLocationPath)) {
                throw new ArgumentNullException(nameof(fileSite.TemporaryFileLocationPath));
            }

            var fileDirectory = Path.GetDirectoryName(fileSite.TemporaryFileLocationPath);
            if (!Directory.Exists(fileDirectory)) {
                Directory.CreateDirectory(fileDirectory);
            }
            using (FileStream fileStreamToFetch = new FileStream(fileSite.TemporaryFileLocationPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                return FetchFile(fileStreamToFetch, fileSite, cancellationToken, suppressDecompress, encryptionKey);
            }
        }

        /// <summary>
        /// Takes a read lock, whereas puts, deletes and migration take a write lock on the same
        /// path.
        /// </summary>
        public bool FetchFile(Stream destination, FileSite fileSite, CancellationToken cancellationToken, bool suppressDecompress = false, EncryptionKey encryptionKey = null) {
            ValidateFetch(fileSite, suppressDecompress, false);

            var fileLockPath = _realmPathProvider.GetLockFilePath(fileSite.FileInfo);
            return _lockProvider.WhileLocked(fileLockPath, LockMode.Read,
                                             BackupOptions.FileLockShortTimeout,
                                             () => UnsafeFetchFile(destination, fileSite, suppressDecompress, encryptionKey));
        }

        /// <summary>
        /// Copies a local file's bytes as-is. Validation treats compression as suppressed, so
        /// SBL-created categories marked compressed in the backup location are rejected. No resync
        /// check is done and no checksum is kept.
        /// </summary>
        public void TransferFilePut(FileMetadata fileInfo, string sourcePath) {
            ValidatePut(fileInfo, true);
            var fileLockPath = _realmPathProvider.GetLockFilePath(fileInfo);

            void Func() {
                // VersionFile may set the timestamp on fileInfo, so it must run before GetFilePath
                // builds the path from that same object.
                VersionFile(fileInfo);

                var filePath = _realmPathProvider.GetFilePath(fileInfo);

                using (FileStream stream = new FileStream(sourcePath,
                                                          FileMode.Open,
                                                          FileAccess.Read, FileShare.Read)) {
                    UploadFileCore(stream, filePath, fileInfo.IsFileProtected);
                }
            }

            _lockProvider
               .WhileLocked(fileLockPath, LockMode.Write, BackupOptions.FileLockShortTimeout, Func);
        }

        /// <summary>
        /// Validated and downloaded with decompression suppressed, and there is no integrity check,
        /// so the raw remote bytes are always copied. Deadline.Infinite is passed for the download.
        /// </summary>
        public void TransferFileFetch(Stream destination, FileMetadata fileInfo,
                                      CancellationToken cancellationToken) {
            ValidateArgs(fileInfo, true);

            string fileLockPath = _realmPathProvider.GetLockFilePath(fileInfo);

            void Func() {
                Tracer.Info("Fetching file", fileInfo, this);

                // Throws StoreFileNotFoundException if a timestamped file has no recorded
                // versions.
                AssignLastFileVersionIfNotExists(fileInfo);

                DownloadFile(fileInfo, destination, Deadline.Infinite, true);
            }

            _lockProvider
               .WhileLocked(fileLockPath, LockMode.Read, BackupOptions.FileLockShortTimeout, Func);
        }


        /// <summary>
        ///      Deletes the backup version files.
        /// </summary>
        /// <param name="fileInfo">The file info.</param>
        /// <returns>true if the file was successfully deleted.</returns>
        public bool DeleteFile(FileMetadata fileInfo) {
            return DeleteFile(fileInfo, BackupOptions.FileLockShortTimeout);
        }

        /// <summary>
        /// Deletes the file on backup location.
        /// </summary>
        /// <param name="fileInfo">The file information.</param>
        /// <param name="lockTimeout">The lock timeout.</param>
        public bool DeleteFile(FileMetadata fileInfo, TimeSpan lockTimeout) {
            var path = _realmPathProvider.GetFilePath(fileInfo);

            string fileLockPath = _realmPathProvider.GetLockFilePath(fileInfo);

            bool Func() {
                Tracer.Info($"Deleting: {path}",this);
                return _backupLocationManager.DeleteFile(path);
            }

            return _lockProvider.WhileLocked(fileLockPath, LockMode.Write,
                                                      lockTimeout, Func);
        }

        /// <summary>
        /// Every file is attempted even after failures. The result is the AND of all outcomes, and
        /// a thrown exception counts as false. An empty list returns true.
        /// </summary>
        public bool DeleteFiles(IList<FileMetadata> fileInfos, TimeSpan lockTimeout) {

            bool result = true;
            foreach (FileMetadata fileInfo in fileInfos) {
                try {
                    bool deleteSuccess = DeleteFile(fileInfo, lockTimeout);
                    result &= deleteSuccess;
                } catch (Exception ex) {
                    Tracer.Warn("Failed to delete files", ex, this);
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// A timestamped file with no version history is reported as absent rather than thrown. The
        /// metadata object is updated with the resolved Timestamp and PreviousTimestamp.
        /// </summary>
        public bool FileExistsInBackupLocation(FileMetadata fileMetadata) {
            string fileLockPath = _realmPathProvider.GetLockFilePath(fileMetadata);

            bool Func() {
                try {
                    AssignLastFileVersionIfNotExists(fileMetadata);

                    var filePath = _realmPathProvider.GetFilePath(fileMetadata);

                    return _backupLocationManager.FileExists(filePath);
                } catch (StoreFileNotFoundException) {
                    return false;
                }
            }

            return _lockProvider.WhileLocked(fileLockPath,
                                                      LockMode.Read,
                                                      BackupOptions.FileLockShortTimeout,
                                                      Func);
        }

        /// <summary>
        /// Runs without taking the file lock.
        /// </summary>
        public bool EnsureConsolidateFile(FileMetadata fileMetadata) {
            var filePath = _realmPathProvider.GetFilePath(fileMetadata);
            return _backupLocationManager.EnsureConsolidateFile(filePath);
        }

        public IEnumerable<int> GetAllPPFIDs() {
            return RealmInfoProvider.ListPPFs();
        }

        public bool DeleteBackupVersionFiles(EntityIdentifier entity, IEnumerable<DateTime> backupVersions) {
            Tracer.Info("Deleting backup versions for entity", entity, this);
            // Builds one version file per backup version plus one BackupDescriptor per cfg id of
            // each version. For example, 2 versions with 3 cfg ids each yield 2 + 6 = 8 deletions.
            // backupVersions is enumerated twice, so it must be re-enumerable.
            var filesToDelete = backupVersions.Select(version => RealmInfoProvider.GetMetadataForVersion(entity, version))
                                              .Concat(backupVersions.SelectMany(version => RealmInfoProvider.ListCfgIdsForEntityVersion(entity, version)
                                                                                                           .Select(cfgId => new FileMetadata(FileCategory.BackupDescriptor,
                                                                                                                 new CfgIdPayload(entity, cfgId, version))))).ToArray();

            var result = DeleteFiles(filesToDelete, BackupOptions.FileLockShortTimeout);
            return result;
        }

        public IEnumerable<FileMetadata> GetLastVersionMappingForAllEntities() {
            return RealmInfoProvider.ListLastMappingFilesForAllEntities();
        }

        public IEnumerable<FileMetadata> GetAllVersionsForEntity(EntityIdentifier entity) {
            return RealmInfoProvider.ListEntityVersionsAsc(entity);
        }

        public void LogConfiguration() {
        }


        public bool TryFetchOrMigrateFile(FileSite oldFileSite,
                                                   FileSite newFileSite,
                                                   Func<Stream> migrationLogic,
                                                   CancellationToken cancellationToken) {

            // Captured before any fetch, because FetchFile's OpenOrCreate creates an empty temp
            // file even when the remote file is missing.
            bool tempFileExist = File.Exists(newFileSite.TemporaryFileLocationPath);
            try {

                // suppressDecompress is the inverse of whether the file is stored compressed, so
                // compressed files are decompressed and uncompressed ones are copied raw.
                return FetchFile(newFileSite, cancellationToken, !newFileSite.FileInfo.IsFileCompressedInBackupLocation);
            } catch (StoreFileNotFoundException) {

            }

            try {
                // Fetching the old site only proves the old file exists; its result is ignored,
                // and a miss means nothing can be migrated.
                FetchFile(oldFileSite, cancellationToken, !oldFileSite.FileInfo.IsFileCompressedInBackupLocation);
            } catch (StoreFileNotFoundException) {
                // Removes the empty temp file that the failed new-site fetch created, unless a
                // file was there beforehand.
                if (!tempFileExist) {
                    File.Delete(newFileSite.TemporaryFileLocationPath);
                }
                return false;
            }
            // The new-site fetch is tried again under the write lock, so a file put by another
            // caller since the first attempt is used instead of being migrated a second time.
            var fileLockPath = _realmPathProvider.GetLockFilePath(newFileSite.FileInfo);
            return _lockProvider.WhileLocked(fileLockPath, LockMode.Write,
                                             BackupOptions.FileLockShortTimeout, () => {
                                                 try {
                                                     using (FileStream fileStreamToFetch = new FileStream(newFileSite.TemporaryFileLocationPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                                                         // The Unsafe variant is used because the write lock
                                                         // is already held. Its return value is ignored, so
                                                         // true is returned whether or not a download
                                                         // happened.
                                                         UnsafeFetchFile(fileStreamToFetch, newFileSite, !newFileSite.FileInfo.IsFileCompressedInBackupLocation);
                                                     }
                                                     return true;
                                                 } catch (StoreFileNotFoundException) {
                                                     Tracer.Debug($"No version of the specified category {newFileSite.FileInfo.Category} was found.",this);
                                                 }

                                                 // The stream from migrationLogic is disposed here. A
                                                 // null stream means nothing was migrated, and false
                                                 // is returned.
                                                 using (var migratedFileStream = migrationLogic.Invoke()) {
                                                     if (null == migratedFileStream) { return false; }

                                                     // The put goes through UnsafePutFile, so
                                                     // timestamping and the PPFInfo resync check still
                                                     // apply to migrated files.
                                                     UnsafePutFile(migratedFileStream, newFileSite, !newFileSite.FileInfo.IsFileCompressedInBackupLocation);

                                                     Tracer.Debug($"Migrated file of category {newFileSite.FileInfo.Category}.", this);

                                                     return true;
                                                 }
                                             });
        }

        public IEnumerable<EntityTimestampPayload> GetSortedInterimsForVersion(EntityIdentifier entity, DateTime milestoneVersion, DateTime? until = null) {
            // Each payload is cast to EntityTimestampPayload. Select is deferred, so a payload of
            // another type throws InvalidCastException only when the caller enumerates.
            var payloads = RealmInfoProvider.ListEntityInterimsFollowingLastMilestoneAsc(entity, milestoneVersion, until)
                                            .Select(m => (EntityTimestampPayload)m.Payload);
            return payloads;
        }

        /// <summary>
        /// The caller must hold the file lock. This is the only caller that passes
        /// verifyFileExistence as true.
        /// </summary>
        private bool UnsafeFetchFile(Stream destination, FileSite fileSite, bool suppressDecompress = false, EncryptionKey encryptionKey = null) {

            ValidateFetch(fileSite, suppressDecompress, true);
            Tracer.Info("Fetching file", fileSite.FileInfo, this);

            AssignLastFileVersionIfNotExists(fileSite.FileInfo);
            // When the integrity manager reports no resync, the destination is left untouched and
            // false is returned.
            if (ShouldDownloadFile(fileSite)) {
                // This prevents appending remote file to the end of existing file
                destination.SetLength(0);

                // The new checksum is written back to fileSite, so the next integrity check
                // compares against what was just downloaded.
                fileSite.BackupLocationFileChecksum = DownloadFile(fileSite.FileInfo, destination,
                    BackupOptions.FileLockShortTimeout, suppressDecompress, encryptionKey);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The order matters. The timestamp is assigned before the resync check and the upload, and
        /// the resync check only fires when an earlier fetch or existence check on this metadata
        /// object set PreviousTimestamp.
        /// </summary>
        private byte[] UnsafePutFile(Stream sourceStream, FileSite fileSite, bool suppressCompression = false, EncryptionKey encryptionKey = null) {
            ValidatePut(fileSite.FileInfo, suppressCompression);

            VersionFile(fileSite.FileInfo);

            ThrowIfFileResyncRequired(fileSite);

            Tracer.Info("Putting file", fileSite.FileInfo, this);
            return UploadFile(fileSite, sourceStream, encryptionKey, suppressCompression);
        }

        public void ValidateFetch(FileSite fileSite, bool suppressDecompress, bool verifyFileExistence) {
            if (fileSite is null) {
                throw new ArgumentNullException(nameof(fileSite));
            }

            if (fileSite.FileInfo is null) {
                throw new ArgumentNullException(nameof(fileSite.FileInfo));
            }

            if (fileSite.FileInfo is null) {
                throw new ArgumentNullException(nameof(fileSite.FileInfo));
            }

            // The same compression-flag rules as for puts, applied to decompression.
            ValidateArgs(fileSite.FileInfo, suppressDecompress);

            // FetchFile is always called PPF. Find points to desktop extenal file. In Normal store,
            // if the desktop file is not changed, the file should always be on server with same checksum
            // if checksum is given from desktop side.
            if (verifyFileExistence &&
                fileSite.BackupLocationFileChecksum != null &&
                !string.IsNullOrWhiteSpace(fileSite.TemporaryFileLocationPath) &&
                !File.Exists(fileSite.TemporaryFileLocationPath)) {
                // For the path-based FetchFile the temp file already exists before locking, so in
                // practice this check bites for the stream overload.
                throw new InvalidOperationException(
                    fileSite.TemporaryFileLocationPath + " does not exist but Backuplocationchecksum: "
                    + BitConverter.ToString(fileSite.BackupLocationFileChecksum) + " was supplied.");
            }
        }

        /// <summary>
        /// Besides the flag rules, a put rejects the two SBL folder categories with
        /// StoreFileLegacyException.
        /// </summary>
        private void ValidatePut(FileMetadata fileInfo, bool suppressCompression) {
            ValidateArgs(fileInfo, suppressCompression);

            ThrowIfFileIsLegacy(fileInfo);
        }

        /// <summary>
        /// With compression suppressed, the stream is uploaded directly and the checksum comes from
        /// the backup location manager. Otherwise it is compressed into a local temp file first,
        /// and the compressor's checksum becomes the file's checksum.
        /// </summary>
        private byte[] UploadFile(FileSite fileSite, Stream src, EncryptionKey encryptionKey, bool suppressCompression) {
            var path = _realmPathProvider.GetFilePath(fileSite.FileInfo);

            if (suppressCompression) {
                fileSite.BackupLocationFileChecksum = UploadFileCore(src, path, fileSite.FileInfo.IsFileProtected);
                return fileSite.BackupLocationFileChecksum;
            }

            // Unlike the download temp name, this name has no random part. Two puts of the same
            // metadata would share it, and the write lock held by every caller of UnsafePutFile
            // keeps them apart.
            var tempFilePath = string.Format("{0}.tmp", _localFolderProvider.TempRealmPathProvider.GetFilePath(fileSite.FileInfo));

            var directoryName = Path.GetDirectoryName(tempFilePath);
            if (!Directory.Exists(directoryName)) {
                Directory.CreateDirectory(directoryName);
            }
            try {

                // Compresses with GZip, and encrypts when a key is given, into the temp file.
                // Returns the checksum that is later stored on fileSite.
                var checksum = ChannelExpress.Compress(src, tempFilePath, Constants.ChannelExpressDegreeOfParallelism, CompressionAlgorithm.GZip, encryptionKey);

                using (var tempFileStream =
                    new FileStream(tempFilePath, FileMode.Open, FileAccess.Read, FileShare.None)) {
                    // The file's checksum will be same as the Temom file for the case of null
                    // encryptionKey. So, the Temp File's CheckSum with index is assigned.
                    var fileInfo = new BackupLocationFileInfo(checksum);
                    UploadFileCore(tempFileStream, path, fileSite.FileInfo.IsFileProtected, fileInfo);
                }

                fileSite.BackupLocationFileChecksum = checksum;
                return checksum;
            } finally {
                // The temp file is removed whether the upload succeeded or threw.
                if (File.Exists(tempFilePath)) {
                    File.Delete(tempFilePath);
                }
            }
        }

        /// <summary>
        /// IsFileProtected picks between the protected and unprotected upload calls. fileInfo
        /// carries a precomputed checksum only on the compressed path.
        /// </summary>
        private byte[] UploadFileCore(Stream src, string path, bool isProtected, BackupLocationFileInfo fileInfo = null)
            => isProtected ? _backupLocationManager.UploadFile(src, path, fileInfo: fileInfo)
                : _backupLocationManager.UploadUnprotectedFile(src, path, fileInfo: fileInfo);

        private void VersionFile(FileMetadata fileMetadata) {
            if (fileMetadata.IsFileTimestamped) {
                // Use the timestamp stamped at the time of 'putFile' for getting the file. This is
                // to prevent cross PPF backup acessing the PPF info file in another PPF backup chain
                _timestampedFileManager.AssignTimestamp(fileMetadata);
            }
        }

        /// <summary>
        /// All three conditions must hold. A PPFInfo file that was never fetched has no
        /// PreviousTimestamp and is not checked.
        /// </summary>
        private bool ShouldCheckForResync(FileMetadata metadata) {
            return metadata.Category == FileCategory.PPFInfo && metadata.IsFileTimestamped &&
                metadata.PreviousTimestamp.HasValue;
        }


        /// <summary>
        /// A missing remote file counts as "no resync needed", and the put continues.
        /// </summary>
        private void ThrowIfFileResyncRequired(FileSite fileSite) {
            if (!ShouldCheckForResync(fileSite.FileInfo)) return;
            try {
                if (_backupLocationIntegrityManager.FileResyncRequired(fileSite)) {
                    throw new StoreFileResyncException($"Resync required for file {fileSite.FileInfo}");
                }
            } catch (StoreFileNotFoundException) {
                Tracer.Info(
                    $"Resync required: {false}, file not found on backup location {fileSite.FileInfo}", this);
            }
        }

        private void ThrowIfFileIsLegacy(FileMetadata fileInfo) {
            var category = fileInfo.Category;
            if (category == FileCategory.SBLLogFolder || category == FileCategory.SBLEventLogsXmlFolder) {
                throw new StoreFileLegacyException($"File of category {fileInfo.Category} is not supported anymore.");
            }
        }

        /// <summary>
        /// Only a NotFound reason is turned into StoreFileNotFoundException; other
        /// TimestampedFileException reasons propagate. PreviousTimestamp is set even when the
        /// caller supplied Timestamp, recording the version this metadata was read at.
        /// </summary>
        private void AssignLastFileVersionIfNotExists(FileMetadata fileMetadata) {
            if (fileMetadata.IsFileTimestamped) {
                if (!fileMetadata.Timestamp.HasValue) {
                    try {
                        fileMetadata.Timestamp = _timestampedFileManager.GetLastTimestamp(fileMetadata);
                    } catch (TimestampedFileException tfe) when (tfe.Reason == TimestampedFileStatus.NotFound) {
                        throw new StoreFileNotFoundException(tfe.Message, tfe);
                    }
                }

                fileMetadata.PreviousTimestamp = fileMetadata.Timestamp;
            }
        }

        protected byte[] DownloadFile(FileMetadata fileMetadata, Stream destination, Deadline deadline,
                                      bool suppressDecompress, EncryptionKey encryptionKey = null) {
            // -1 marks a destination that cannot be rewound or resized. That value disables the
            // retry below.
            var initialDestinationPosition = destination.CanSeek ? destination.Position : -1;
            var initialDestinationLength = destination.CanSeek && destination.CanWrite ? destination.Length : -1;

            // The temp name is the temp-realm file path plus a GUID in "N" format (32 hex digits)
            // plus ".tmp", so concurrent downloads of one file never share a name.
            string filePathOnLocal =
                string.Format("{0}.tmp", string.Format("{0}{1:N}", _localFolderProvider.TempRealmPathProvider.GetFilePath(fileMetadata), Guid.NewGuid()));

            var directoryName = Path.GetDirectoryName(filePathOnLocal);

            var filePathOnBackupLocation = _realmPathProvider.GetFilePath(fileMetadata);

            byte[] remoteFileChecksum;
            try {
                // This raw path streams straight into the destination while computing an MD5 of
                // the remote bytes, with no temp file.
                if (suppressDecompress) {
                    using (var srcStream = _backupLocationManager.DownloadFile(filePathOnBackupLocation)) {
                        using (var hashAlgorithm = HashAlgorithmHelpers.CreateHashAlgorithm(HashAlgorithmType.MD5)) {
                            using (var remoteChecksumComputingStream = new HashComputingStream(srcStream, hashAlgorithm)) {
                                remoteChecksumComputingStream.CopyTo(destination);
                                remoteFileChecksum = remoteChecksumComputingStream.Hash;
                            }
                        }
                    }
                } else {
                    // Decompression logic
                    if (!Directory.Exists(directoryName)) {
                        Directory.CreateDirectory(directoryName);
                    }
                    //This will not fail as random GUID is used
                    using (var srcStream = _backupLocationManager.DownloadFile(filePathOnBackupLocation)) {
                        using (var destinationLocalFile = new FileStream(filePathOnLocal, FileMode.CreateNew,
                                   FileAccess.ReadWrite, FileShare.None)) {
                            srcStream.CopyTo(destinationLocalFile);
                            // The local copy is rewound so decompression reads it from the start.
                            destinationLocalFile.Position = 0;
                            // The destination is the caller's stream: it stays open (callers rewind and
                            // read it, and the retry below rewinds it).
                            remoteFileChecksum = ChannelExpress.Decompress(destinationLocalFile, destination,
                                Constants.ChannelExpressDegreeOfParallelism, filePathOnLocal, CompressionAlgorithm.GZip, encryptionKey, leaveDestinationOpen: true);
                        }
                    }
                }
            } catch (CryptographicException ex)
                when (initialDestinationPosition >= 0 && initialDestinationLength >= 0 && encryptionKey != null) {
                // The retry happens once, and only for seekable, writable destinations with an
                // encryption key. Position and length are restored so partial output from the
                // failed attempt is discarded. A second failure propagates.
                Tracer.Warn("Exception during decompress " + ex.Message + " Will retry", this);

                Tracer.Info("Re-initializing stream", this);
                destination.Position = initialDestinationPosition;
                destination.SetLength(initialDestinationLength);

                using (var srcStream = _backupLocationManager.DownloadFile(filePathOnBackupLocation)) {
                    // Create rather than CreateNew, because the failed attempt may have left this
                    // GUID-named temp file behind.
                    using (var destinationLocalFile = new FileStream(filePathOnLocal, FileMode.Create,
                               FileAccess.ReadWrite, FileShare.None)) {
                        srcStream.CopyTo(destinationLocalFile);
                        destinationLocalFile.Position = 0;
                        remoteFileChecksum = ChannelExpress.Decompress(destinationLocalFile, destination, Constants.ChannelExpressDegreeOfParallelism, filePathOnLocal, CompressionAlgorithm.GZip, encryptionKey, leaveDestinationOpen: true);
                    }
                }
            } finally {
                // Cleanup errors are only logged, so they neither replace the download's result
                // nor mask the exception being propagated.
                try {
                    if (File.Exists(filePathOnLocal))
                        File.Delete(filePathOnLocal);
                } catch (Exception delEx) {

                    Tracer.Warn(
                        "An error occurred while downloading file", delEx, this);
                }
            }

            Tracer.Info("File checksum:             " + BitConverter.ToString(remoteFileChecksum), this);
            return remoteFileChecksum;
        }

        private bool ShouldDownloadFile(FileSite fileSite) {
            return _backupLocationIntegrityManager.FileResyncRequired(fileSite);
        }

        /// <summary>
        /// Rules apply only to SBL-created categories, where stored compression must equal "not
        /// suppressed". For example, a compressed file with suppression set fails the first check,
        /// and an uncompressed file without suppression fails the second. Other categories pass any
        /// combination.
        /// </summary>
        static void ValidateArgs(FileMetadata fileMetadata, bool suppressCompression) {
            if (fileMetadata.IsFileCompressedInBackupLocation && FileCreatedBySBL(fileMetadata.Category) && suppressCompression) {
                throw new ArgumentException("File is compressed, but compression/decompression is suppressed");
            }
            //Only SBL created files should only be uploaded uncompressed
            if (!fileMetadata.IsFileCompressedInBackupLocation && FileCreatedBySBL(fileMetadata.Category) && !suppressCompression) {
                throw new ArgumentException("File is uncompressed, but compression/decompression is not suppressed");
            }
        }

        /// <summary>
        /// Every category except LocalFile, BackupDescriptor and OEMConfigFile counts as
        /// SBL-created.
        /// </summary>
        private static bool FileCreatedBySBL(FileCategory fileCategory) => fileCategory != FileCategory.LocalFile && fileCategory != FileCategory.BackupDescriptor && fileCategory != FileCategory.OEMConfigFile;
    }
}
