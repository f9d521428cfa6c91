/*
 * Decides whether a file must be sent to the backup location again by comparing the checksum the
 * caller supplies in a FileSite with the plaintext checksum read from the stored copy. The public
 * FileResyncRequired derives metadata for the previously stored version, resolves its path through
 * the realm path provider, and asks the backup location manager for that object's info. The
 * private overload then compares the two checksums. A missing previous version, missing file info
 * or missing stored checksum all count as needing a resync.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Tracing;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement;
using Lannoto.Store.Foundation.Contracts.FileDetails;

namespace Lannoto.Store.Foundation.Providers.Common.BackupLocationManagement
{
    public class BackupLocationIntegrityManager : IBackupLocationIntegrityManager
    {
        private readonly IRealmPathProvider _realmPathProvider;
        private readonly IBackupLocationManager _backupLocationManager;

        public BackupLocationIntegrityManager(IRealmPathProvider realmPathProvider, IBackupLocationManager backupLocationManager)
        {
            _realmPathProvider = realmPathProvider;
            _backupLocationManager = backupLocationManager;
        }

        #region IBackupLocationIntegrityManager
        public bool FileResyncRequired(FileSite fileSite)
        {
            // For a timestamped file with no previous timestamp this gives null, so fileInfo stays
            // null and the overload below reports that a resync is needed.
            var fileMetadata = GetLastFileMetadata(fileSite.FileInfo);
            BackupLocationFileInfo fileInfo = null;
            if (fileMetadata != null)
            {
                var filePath = _realmPathProvider.GetFilePath(fileMetadata);
                // fileSecured is always true here. The compressed flag comes from the file's own
                // metadata, and passing false makes both shown managers skip the metadata request.
                fileInfo = _backupLocationManager.GetFileInfo(filePath, true, fileSite.FileInfo.IsFileCompressedInBackupLocation);
            }

            var resyncRequired = FileResyncRequired(fileSite, fileInfo);
            Tracer.Info($"Resync required: {resyncRequired}", this);
            return resyncRequired;
        }
        #endregion

        #region Private methods
        private bool FileResyncRequired(FileSite fileSite, BackupLocationFileInfo fileInfo)
        {
            // Covers both a null fileInfo and stored info without a checksum; with nothing to
            // compare against, the file is treated as needing upload.
            if (fileInfo?.PlaintextChecksum == null)
            {
                Tracer.Info($"Checksum unavailable for file {fileSite.FileInfo}", this);
                return true;
            }

            var debugInfo = new Dictionary<string, object>
            {
                { "Supplied", fileSite.BackupLocationFileChecksum == null ? "null" : BitConverter.ToString(fileSite.BackupLocationFileChecksum) },
                { "Actual", BitConverter.ToString(fileInfo.PlaintextChecksum) }
            };
            Tracer.Info("Checking whether file resync is required. Checksums:", debugInfo, this);

            // The arrays are compared by content through ByteArray.EqualityComparer, and a resync
            // is required only when they are unequal.
            return !ByteArray.EqualityComparer.Equals(fileInfo.PlaintextChecksum, fileSite.BackupLocationFileChecksum);
        }

        /// <summary>
        /// Returns metadata addressing the last stored version, with both Timestamp and
        /// PreviousTimestamp set to the incoming PreviousTimestamp. A non-timestamped file skips
        /// the checks and is copied the same way.
        /// </summary>
        private static FileMetadata GetLastFileMetadata(FileMetadata fileMetadata)
        {
            if (fileMetadata.IsFileTimestamped)
            {
                if (fileMetadata.PreviousTimestamp == null)
                    return null; // No backups exist yet, file must be uploaded

                // A timestamped file that already has a previous backup must also carry its
                // current timestamp; otherwise the metadata is inconsistent and an
                // ArgumentException is raised.
                if (fileMetadata.Timestamp == null)
                    throw new ArgumentException("Timestamp cannot be null for timestamped file", nameof(fileMetadata));
            }

            return new FileMetadata(fileMetadata.Category, fileMetadata.Payload)
            {
                Timestamp = fileMetadata.PreviousTimestamp,
                PreviousTimestamp = fileMetadata.PreviousTimestamp
            };
        }

        #endregion
    }
}
