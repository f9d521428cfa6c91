/*
 * Manages a backup location whose objects have no versions or retention dates, passing each
 * operation straight to the backup location API. Uploads go through the base class's unprotected
 * put, so no KeepUntil is set, and consolidation is only a check that the object exists. Listings
 * return plain keys, and the grouped form wraps each key in its own ObjectInfo for batched
 * deletes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api.Response;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Providers.Common.Mappers;

namespace Lannoto.Store.Foundation.Providers.Common.BackupLocationManagement
{
    public class MutableCloudBackupLocationManager : BaseBackupLocationManager
    {
        public MutableCloudBackupLocationManager(IBackupLocationApi cloudApi, IAbortableSessionContext sessionContext, IRetentionCleanupOptions retentionCleanupOptions, LocationOperationDescriptor sessionDescriptor)
            :base(cloudApi, sessionContext, retentionCleanupOptions, sessionDescriptor)
        {
        }

        #region IObjectManager
        /// <summary>
        /// With no retention to extend, consolidation succeeds exactly when the object is present.
        /// </summary>
        public override bool TryConsolidateFile(string path, bool fileSecured)
        {
            return _backupLocationApi.ObjectExists(path, fileSecured);
        }

        /// <summary>
        /// There is no fallback to older versions, so any API failure goes straight to
        /// DownloadFile, which tags the exception with the path and rethrows it.
        /// </summary>
        protected override GetObjectResponse DownloadObject(string path, bool fileSecured)
        {
            return _backupLocationApi.GetObject(path, fileSecured);
        }

        public override bool FileExists(string path, bool fileSecured)
        {
            return _backupLocationApi.ObjectExists(path, fileSecured);
        }

        protected override byte[] UploadObject(Stream src, string path, bool fileSecured, byte[] checksum = null, BackupLocationFileInfo fileInfo = null)
        {
            return UploadUnprotectedObject(src, path, fileSecured, checksum, fileInfo);
        }

        public override IEnumerable<string> ListFiles(string prefix = null, bool recursive = false)
        {
            return _backupLocationApi.ListObjects(prefix, recursive);
        }

        public override IEnumerable<IObjectInfoGroup> ListObjectInfoGroups(string prefix = null, bool recursive = false)
        {
            // Each key becomes its own ObjectInfo, which is returned as an IObjectInfoGroup of one
            // object.
            return ListFiles(prefix, recursive).Select(key => new ObjectInfo(key));
        }

        public override BackupLocationFileInfo GetFileInfo(string path, bool fileSecured, bool compressed = true)
        {
            // When compressed is false, no metadata request is made and the mapper receives null.
            return BackupLocationFileInfoMapper.ToBackupLocationFileInfo(compressed? _backupLocationApi.GetObjectMetadata(path, fileSecured) : null);
        }

        /// <summary>
        /// A folder's existence is judged by the current objects under the path.
        /// </summary>
        protected override bool FolderExistsCore(string path)
        {
            return _backupLocationApi.AnyObjects(path);
        }
        #endregion
    }
}
