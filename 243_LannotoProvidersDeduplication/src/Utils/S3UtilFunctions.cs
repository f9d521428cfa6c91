/*
 * Helpers that tie S3 storage to ChannelExpress: creating a lifetime database file, fetching one
 * record's object through a temporary file and decompressing it into a caller's stream, and
 * registering decompress and compress delegates with S3Api. Each ChannelExpress call here uses
 * four threads, CompressionAlgorithm.None and no encryption key.
 */
using System.IO;
using System.Reflection;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Deduplication.Stores.RecordBased;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Stores.Databases;
using Lannoto.Providers.Deduplication.S3;
using Lannoto.Providers.Deduplication.S3.Contracts;

namespace Lannoto.Providers.Deduplication.Utils
{
    public static class S3UtilFunctions
    {
        public static void CreateLifetime(string lifetimePath, ILogProvider logger)
        {
            // Opens with FileMode.CreateNew and closes at once, so the lasting effect of the call
            // is the created database.
            using (LifetimeDatabase lifetimeDatabase = new LifetimeDatabase(lifetimePath, logger))
                lifetimeDatabase.Open(FileMode.CreateNew);
        }

        public static byte[] S3ClientFetchFile(
            Record record,
            Stream destination,
            S3RealmPathProvider pathProvider,
            string tempFolder,
            IS3Client s3Client,
            ILogProvider logger)
        {
            string objectKey = pathProvider.GetFilePath(record);
            string local = S3FilenameProvider.GetFileName(record);

            logger.Trace(null, MethodInfo.GetCurrentMethod(), $"Fetch {objectKey}");

            string tempFilePath = Paths.Combine(tempFolder, local);
            try
            {
                // The using block closes the temp file after the download, before Decompress
                // reopens the same path for reading.
                using (var tempFile = new CompatibleFileStream(tempFilePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, FileOp.FileAttrib.RandomAccess, logger))
                    ExtendedObjectOperations.CopyObjectContent(s3Client, objectKey, tempFile, logger);

                // leaveOpen keeps the caller's destination open; the returned value is the
                // plaintext hash of the fetched container.
                return ChannelExpress.Decompress(tempFilePath, destination, 4, CompressionAlgorithm.None, null, logger: logger, leaveOpen: true);
            }
            finally
            {
                // Runs whether the download or the decompression failed, so the temporary copy is
                // removed on failure as well.
                FileOp.SafeDelete(tempFilePath);
            }
        }

        public static void SetupS3Api()
        {
            // The first delegate decompresses and honours the caller's leaveOpen; the second
            // compresses.
            S3Api.Setup(
                (source, destination, logger, leaveOpen) => ChannelExpress.Decompress(source, destination, 4, CompressionAlgorithm.None, null, logger: logger, leaveOpen: leaveOpen),
                (source, destination, logger) => ChannelExpress.Compress(source, destination, 4, CompressionAlgorithm.None, null, logger: logger));
        }
    }
}
