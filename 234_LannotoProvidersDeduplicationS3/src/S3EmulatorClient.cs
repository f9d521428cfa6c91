/*
 * S3Client variant that the factory returns for MinIO locations, where the base constructor has
 * already turned on path-style addressing. Its only change is how metadata keys are formatted.
 */
using System;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Interfaces.Logging;
using IConfigurationProvider = Lannoto.Contracts.Interfaces.DataTransfer.Dedup.IConfigurationProvider;
using Amazon.S3;
using Amazon.S3.IO;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Amazon.S3.Util;
using System.IO;
using HttpStatusCode = System.Net.HttpStatusCode;
using System.Security.Cryptography;
using Record = Lannoto.Contracts.Deduplication.Stores.RecordBased.Record;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using FileMode = System.IO.FileMode;
using FileAccess = System.IO.FileAccess;
using FileShare = System.IO.FileShare;

namespace Lannoto.Providers.Deduplication.S3
{
    /// <summary>
    /// Wrapper class for S3 service client.
    /// </summary>
    public class S3EmulatorClient : S3Client
    {
        public S3EmulatorClient(S3BackupLocation backupLocation, IConfigurationProvider configProvider, ILogProvider logger) : base(backupLocation, configProvider, logger)
        {
        }

        // S3E needs the metadata key to be named with its first letter capitalized
        public override string FixMetadataKey(string key)
        {
            // Example: "size" becomes "X-Amz-Meta-Size". An empty key throws
            // IndexOutOfRangeException from key[0].
            return $"X-Amz-Meta-{char.ToUpper(key[0])}{key.Substring(1)}";
        }
    }
}
