/*
 * Adapts the S3 client to AWS by turning exceptions raised while testing a connection into
 * S3Exception codes. Construction is passed straight to the base class, and only the translation
 * hook is overridden.
 */
#region Using Directives

using System;
using System.Net;

using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;

#endregion

namespace Lannoto.Providers.Deduplication.S3
{
    public class S3AWSClient : S3Client
    {
        public S3AWSClient(S3BackupLocation backupLocation, IConfigurationProvider configProvider, ILogProvider logger)
            : base(backupLocation, configProvider, logger)
        {
        }

        /// <summary>
        /// Only an AmazonS3Exception is mapped by its HTTP status. Any other exception is returned
        /// unchanged, except an S3Exception carrying S3EmptyBucketName, which becomes
        /// InvalidBucketName.
        /// </summary>
        protected override Exception TranslateTestConnectionException(Exception ex, bool bucketExists)
        {
            Exception translated;

            var s3AmazonException = ex as Amazon.S3.AmazonS3Exception;
            if (s3AmazonException != null)
            {
                switch (s3AmazonException.StatusCode)
                {
                    case HttpStatusCode.Forbidden:
                        translated = new S3Exception(S3Exception.Codes.InvalidAccessKey);
                        break;
                    case HttpStatusCode.MovedPermanently:
                        translated = new S3Exception(S3Exception.Codes.WrongS3Region);
                        break;
                    case HttpStatusCode.NotFound:
                        // A 404 counts as a missing bucket only when bucketExists is false.
                        // Otherwise the original exception is returned as is.
                        translated = bucketExists ?
                            ex : // Lifetime file not found, but bucket exists, so func ok
                            new S3Exception(S3Exception.Codes.S3BucketNotFound);
                        break;
                    default:
                        translated = ex;
                        break;
                }
            }
            else
            {
                var s3Exception = ex as S3Exception;
                if (s3Exception?.ErrorCode == S3Exception.Codes.S3EmptyBucketName)
                {
                    translated = new S3Exception(S3Exception.Codes.InvalidBucketName);
                }
                else
                {
                    translated = ex;
                }
            }

            return translated;
        }
    }
}
