/*
 * Declares the object-storage operations on a backup location: listing, reading, writing and
 * deleting objects by key, with version-aware overloads that take a versionId, and bucket-level
 * queries for versioning status, size and clock. Reads and existence checks take an objectSecured
 * flag. Batch deletes take ObjectInfo sequences and return a DeleteObjectsResponse. The interface
 * also extends IRenderableAsProperties, so implementations can be rendered as properties for
 * tracing.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api.Request;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api.Response;

namespace Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api
{
    public interface IBackupLocationApi : IRenderableAsProperties
    {
        IEnumerable<string> ListObjects(string prefix = null, bool recursive = false);

        ObjectMetadata GetObjectMetadata(string key, bool objectSecured, string versionId = null);

        GetObjectResponse GetObject(string key, bool objectSecured);

        GetObjectResponse GetObject(string key, string versionId, bool objectSecured);

        bool ObjectExists(string key, bool objectSecured);

        bool ObjectExists(string key, string versionId, bool objectSecured);

        bool AnyObjects(string prefix = null);

        bool AnyObjectVersions(string prefix = null);

        PutObjectResponse PutObject(PutObjectRequest request);

        void DeleteObject(string key);

        void DeleteObject(string key, string versionId);

        void Legacy_DeleteObject(string key, string versionId);

        DeleteObjectsResponse DeleteObjects(IEnumerable<ObjectInfo> objects);

        DeleteObjectsResponse ForceDeleteObjects(IEnumerable<ObjectInfo> objects);

        void ExtendRetentionPeriod(string key, DateTime keepUntil, bool objectSecured, string versionId = null);

        IEnumerable<string> ListVersions(string key, ListVersionsOrder order);

        IEnumerable<ObjectInfo> ListVersionedObjectInfos(string prefix, bool recursive = true);

        /// <summary>
        /// Reports the implementation's own order, which can differ from what callers pass to
        /// ListVersions. ListVersionsOrder also offers a Default member.
        /// </summary>
        ListVersionsOrder DefaultVersionOrder { get; }

        BucketVersioningStatus GetBucketVersioningStatus();

        TimeSpan GetClockCorrection();

        DateTime GetCorrectedUtcNow();

        long GetBucketSize();

        void ForceDeleteObject(string key, string versionId = null);
    }
}
