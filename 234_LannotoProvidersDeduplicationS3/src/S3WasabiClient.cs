/*
 * S3Client subclass that only changes how connection-test failures are reported, turning certain
 * HTTP statuses and one S3Exception code into specific S3Exception codes. The constructor passes
 * everything to the base class.
 */
using System;
using System.Net;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Amazon.S3;

namespace Lannoto.Providers.Deduplication.S3
{
    public class S3WasabiClient : S3Client
    {
        public S3WasabiClient(S3BackupLocation backupLocation, IConfigurationProvider configProvider, ILogProvider logger) : base(backupLocation, configProvider, logger)
        {
        }

        protected override Exception TranslateTestConnectionException(Exception ex, bool bucketExists)
        {  

            // Forbidden becomes InvalidSecretKey and MovedPermanently becomes InvalidBucketRegion;
            // other Amazon statuses return the original exception.
            if (ex is AmazonS3Exception amazonEx)
            {
                switch (amazonEx.StatusCode)
                {
                    case HttpStatusCode.Forbidden:
                        return new S3Exception(S3Exception.Codes.InvalidSecretKey);
                    case HttpStatusCode.MovedPermanently:
                        return new S3Exception(S3Exception.Codes.InvalidBucketRegion);
                    // NotFound means a bad bucket name only when bucketExists is false; otherwise
                    // it falls through and the original exception is returned.
                    case HttpStatusCode.NotFound when !bucketExists:
                        return new S3Exception(S3Exception.Codes.InvalidBucketName);
                }

                return ex;
            }

            // An S3Exception with code InvalidSID is reported as InvalidAccessKey; every other
            // exception is returned unchanged.
            if (ex is S3Exception exe && exe.ErrorCode == S3Exception.Codes.InvalidSID)
                return new S3Exception(S3Exception.Codes.InvalidAccessKey);

                return ex;
        }
    }
}
