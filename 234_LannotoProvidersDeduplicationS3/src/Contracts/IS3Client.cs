/*
 * Client abstraction addressed by object key strings, covering object reads and writes, bulk
 * deletes, copies, bucket creation and deletion, listings, directory views, multipart upload
 * cleanup and a connection test. The Extended*Operations classes build all their helpers on this
 * interface alone.
 */
using System.Collections.Generic;
using System.IO;
using Amazon.S3.IO;
using Amazon.S3.Model;

namespace Lannoto.Providers.Deduplication.S3.Contracts
{
    public interface IS3Client
    {
        GetObjectResponse GetObject(string key, bool filter = true);

        GetObjectMetadataResponse GetObjectMetadata(string key);

        PutObjectResponse PutObject(string key, string content);

        /// <summary>
        /// ExtendedObjectOperations.PutObject calls this overload with autoClose false and forwards
        /// its optional metadata.
        /// </summary>
        PutObjectResponse PutObject(string key, Stream input, bool autoClose = true, IEnumerable<KeyValuePair<string, string>> metadata = null);

        void PutObjectFromFile(string key, string path);

        DeleteObjectResponse DeleteObject(string key);

        DeleteObjectsResponse DeleteObjects(IEnumerable<string> keys);

        CopyObjectResponse CopyObject(string sourceKey, string destinationKey);

        PutBucketResponse PutBucket(string bucketName);

        DeleteBucketResponse DeleteBucket(string bucketName);

        IEnumerable<S3Object> ListObjects(string prefix);
        
        IEnumerable<string> ListCommonPrefixes(string prefix, char delimiter);

        IEnumerable<string> ListBuckets();

        /// <summary>
        /// ExtendedDirectoryOperations uses this for every directory delete, existence check and
        /// file listing.
        /// </summary>
        S3DirectoryInfo GetS3DirectoryInfo(string key);

        string FixMetadataKey(string key);

        void TestConnection();

        void AbortMultipartUpload(string key, string uploadId);

        /// <summary>
        /// DeleteMultipartUploads uses this with the same empty default prefix.
        /// </summary>
        IEnumerable<MultipartUpload> ListMultipartUploads(string prefix = "");

    }
}
