using System;

namespace Lannoto.Store.Contracts.Interfaces
{
    /// <summary>
    /// Bucket settings shared by cloud backup locations.
    /// </summary>
    public interface ICloudBackupLocation
    {
        /// <summary>
        /// S3 storage kind specific bucket name
        /// </summary>
        string BucketName { get; set; }

        /// <summary>
        /// The bucket specific retention(not in use for now as it is a wasabi/s3 minio/s3 specific thing)
        /// </summary>
        TimeSpan? RetentionPeriod { get; set; }
    }
}
