/*
 * Holds the behaviour shared by cloud backup location managers built on an IBackupLocationApi:
 * single and batched deletes, downloads, uploads and folder checks. Concrete subclasses supply
 * uploading, downloading, listing, metadata and consolidation through the abstract members, and
 * the public DownloadFile, UploadFile and FolderExists route through them. Batched deletes run on
 * a BatchProcessor whose parallelism comes from the retention cleanup options for the location
 * type. They report success only when no object failed. Size queries and empty-file uploads are
 * not supported and throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api.Request;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api.Response;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Providers.Common.Extensions;
using Lannoto.Store.Foundation.Providers.Common.Mappers;
using Lannoto.Store.Foundation.Providers.Common.Paths;
using Lannoto.Store.Kernel;
using Lannoto.Store.Utils;
using MoreLinq;

namespace Lannoto.Store.Foundation.Providers.Common.BackupLocationManagement
{
    public abstract class BaseBackupLocationManager : IBackupLocationManager
    {
        protected readonly IBackupLocationApi _backupLocationApi;
        private readonly IAbortableSessionContext _sessionContext;
        private readonly IRetentionCleanupOptions _retentionCleanupOptions;
        /// <summary>
        /// Supplies the root folder name used for RootDir and the location type used to choose
        /// delete parallelism.
        /// </summary>
        private readonly LocationOperationDescriptor _sessionDescriptor;

        public string BasePath { get; }
        public string RootDir { get; }
        public bool IsNetwork { get; }

        protected BaseBackupLocationManager(IBackupLocationApi backupLocationApi, IAbortableSessionContext sessionContext, IRetentionCleanupOptions retentionCleanupOptions, LocationOperationDescriptor sessionDescriptor)
        {
            _backupLocationApi = backupLocationApi;
            _sessionContext = sessionContext;
            _retentionCleanupOptions = retentionCleanupOptions;
            _sessionDescriptor = sessionDescriptor;

            BasePath = string.Empty;
            // BasePath is always empty, while RootDir is the root folder name plus a trailing
            // slash, e.g. a root folder "backups" gives "backups/".
            RootDir = sessionDescriptor.RootFolderName + "/";
        }

        #region IObjectManager
        /// <summary>
        /// Returns false instead of throwing when the API delete fails, and the exception is only
        /// traced. The immutable manager overrides this to remove every version.
        /// </summary>
        public virtual bool DeleteFile(string path)
        {
            try
            {
                Tracer.Debug($"Deleting file {path}", this);
                _backupLocationApi.DeleteObject(path);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warn($"Error while deleting file {path} from backup location", ex, this);
            }

            return false;
        }

        public bool DeleteFiles(IEnumerable<IObjectInfoGroup> objectInfoGroups)
        {
            // The batch callbacks may run in parallel. Updates to progress are therefore locked,
            // and the failure counter is changed only through Interlocked.
            var progress = new ProgressTracer("DeleteFiles", 0);
            var deleteFailureCount = 0;
            // Each callback handles one batch. If the call throws, the whole batch counts as
            // failed; if a response comes back, only the objects it lists as not deleted are
            // counted.
            using (var fileDeleter = new BatchProcessor<ObjectInfo>(_retentionCleanupOptions.GetDeleteFilesDegreeOfParallelism(_sessionDescriptor.Location.BackupLocationType), _sessionContext, batch =>
             {
                 DeleteObjectsResponse deleteObjectsResponse = null;
                 try
                 {
                     Tracer.Verbose("Deleting batch of files", batch, this);
                     deleteObjectsResponse = _backupLocationApi.DeleteObjects(batch);
                 }
                 catch (Exception ex)
                 {
                     Tracer.Warn("Unexpected error while deleting batch of files", ex, this);
                     Interlocked.Add(ref deleteFailureCount, batch.Count());
                 }

                 // After an exception the response is still null, so the null-conditional chain
                 // adds nothing and a failed batch is not counted twice.
                 if (deleteObjectsResponse?.NotDeletedObjects?.Any() == true)
                 {
                     Interlocked.Add(ref deleteFailureCount, deleteObjectsResponse.NotDeletedObjects.Count);
                 }

                 // Progress advances by the full batch size whether or not the deletes in that
                 // batch succeeded.
                 lock (progress)
                 {
                     progress.CurrentProgress += batch.Count();
                 }
             },
             "FileDeleter"))
            {
                // Flattens every group into its objects and feeds them to the processor in chunks
                // of 100, e.g. 250 objects become chunks of 100, 100 and 50.
                foreach (var objectInfos in objectInfoGroups
                                       .SelectMany(objectInfoGroup => objectInfoGroup.ObjectInfos)
                                       .Batch(100))
                {
                    fileDeleter.AddItems(objectInfos);
                }

                // Adding is closed first, and then the method blocks until queued items are
                // handled, so deleteFailureCount is final when it is read below.
                fileDeleter.CompleteAddingItems();
                fileDeleter.WaitForItemsToBeProcessed();

                progress.StopProgress();
                Tracer.Debug("Delete failures: " + deleteFailureCount, this);
            }

            // True only when no failure was counted, so an empty input also returns true.
            return deleteFailureCount == 0;
        }

        /// <summary>
        /// Does no work and always reports success.
        /// </summary>
        public bool DeleteFolderIfEmpty(string path)
        {
            // The cloud permissions documentation discourages providing list permission and that results in
            // DeleteFile failing on non-existent files. Therefore we will not consolidate empty folders after each backup.
            return true;
        }

        /// <summary>
        /// Delegates to the subclass's DownloadObject. On failure, the path is attached to the
        /// exception through SetFilePath, and the same exception is rethrown with its stack trace
        /// preserved.
        /// </summary>
        public Stream DownloadFile(string path, bool fileSecured)
        {
            try
            {
                var response = DownloadObject(path, fileSecured);
                Tracer.Debug($"Downloading file {path}", response.ObjectMetadata, this);
                return response.Stream;
            }
            catch (Exception e)
            {
                e.SetFilePath(path);
                throw;
            }
        }

        /// <summary>
        /// Traces the request, then defers to the subclass's UploadObject, which decides whether a
        /// retention date is attached. Returns the hash from the put response.
        /// </summary>
        public byte[] UploadFile(Stream src, string path, bool fileSecured, byte[] checksum = null, BackupLocationFileInfo fileInfo = null)
        {
            Tracer.Debug($"Uploading file {path}", new Dictionary<string, object>
            {
                { "Checksum", checksum },
                { "FileInfo", fileInfo },
                { "Length", StringUtils.FormatBytesNicely(src.Length) }
            }, this);
            return UploadObject(src, path, fileSecured, checksum, fileInfo);
        }

        /// <summary>
        /// Traces the same way as UploadFile, but always uses the base put without KeepUntil,
        /// whatever the subclass.
        /// </summary>
        public byte[] UploadUnprotectedFile(Stream src, string path, bool fileSecured, byte[] checksum = null, BackupLocationFileInfo fileInfo = null)
        {
            Tracer.Debug($"Uploading unprotected file {path}", new Dictionary<string, object>
            {
                { "Checksum", checksum },
                { "FileInfo", fileInfo },
                { "Length", StringUtils.FormatBytesNicely(src.Length) }
            }, this);
            return UploadUnprotectedObject(src, path, fileSecured, checksum, fileInfo);
        }

        /// <summary>
        /// Builds a put request without KeepUntil, and metadata is mapped from fileInfo only when
        /// fileInfo is given.
        /// </summary>
        protected byte[] UploadUnprotectedObject(Stream src, string path, bool fileSecured, byte[] checksum = null, BackupLocationFileInfo fileInfo = null)
        {
            var putRequest = new PutObjectRequest(path, src, fileSecured, checksum)
            {
                ObjectMetadata = fileInfo != null ? BackupLocationFileInfoMapper.ToObjectMetadata(fileInfo) : null
            };

            var response = _backupLocationApi.PutObject(putRequest);
            return response.Hash;
        }

        /// <summary>
        /// Size lookup is not offered by these managers, so any call throws.
        /// </summary>
        public long GetFileSize(string path)
        {
            throw new NotSupportedException("Method GetFileSize not supported");
        }

        public void UploadEmptyFile(string path, long size, bool overwrite = false)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Rejects paths that PathHelpers does not treat as directory paths before the subclass
        /// check runs.
        /// </summary>
        public bool FolderExists(string path)
        {
            if (!PathHelpers.IsDirectoryPath(path))
                throw new ArgumentException("Provided path does not represent a directory", nameof(path));

            return FolderExistsCore(path);
        }
        #endregion

        #region Abstract methods
        /// <summary>
        /// Reports whether the file could be consolidated: the mutable manager only checks that the
        /// file exists, while the immutable one extends retention.
        /// </summary>
        public abstract bool TryConsolidateFile(string path, bool fileSecured);

        protected abstract byte[] UploadObject(Stream src, string path, bool fileSecured, byte[] checksum = null, BackupLocationFileInfo fileInfo = null);

        protected abstract GetObjectResponse DownloadObject(string path, bool fileSecured);

        public abstract bool FileExists(string path, bool fileSecured);

        public abstract BackupLocationFileInfo GetFileInfo(string path, bool fileSecured, bool compressed = true);

        public abstract IEnumerable<string> ListFiles(string prefix = null, bool recursive = false);

        public abstract IEnumerable<IObjectInfoGroup> ListObjectInfoGroups(string prefix = null, bool recursive = false);

        protected abstract bool FolderExistsCore(string path);
        #endregion
    }
}
