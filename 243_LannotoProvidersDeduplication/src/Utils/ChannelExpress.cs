using System;
using System.IO;
using System.Reflection;
using Lannoto.Base.Drives;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.DataTransfer;

namespace Lannoto.Providers.Deduplication.Utils
{
    /// <summary>
    ///     Api class that provides Compress/Decompress functionality.
    ///     Streams can either be plaintext or compressed. Compression can be
    ///     achieved on multiple threads depending on the input streams.
    /// </summary>
    public static class ChannelExpress
    {
        /// <summary>
        /// First four bytes of every footer; VerifyFooterSanity compares footer[0..3] against these
        /// bytes.
        /// </summary>
        public static readonly byte[] FooterSpecialLength = BitConverter.GetBytes(0x7FFFFFFF);
        /// <summary>
        /// Footer marker, nine bytes long; its first 8 bytes stand at footer offset 12 (bytes 12..19),
        /// as the plaintext hash written at offset 20 covers the ninth.
        /// </summary>
        public static readonly byte[] FixedMarker = System.Text.Encoding.UTF8.GetBytes("|LANNOTO|");

        /// <summary>
        /// Each block is framed by its payload length as a 4-byte int.
        /// </summary>
        public const int BlockHeaderLength = sizeof(int);

        /// <summary>
        /// The footer is the container's last 256 bytes (DedupExpressFooterSize); a reader that
        /// met the special length in a block header has the rest of it still to read.
        /// </summary>
        public const int FooterLength = Lannoto.Common.DataTransfer.Tubes.DataTransferConstants.DedupExpressFooterSize;
        public const int FooterBytesRemaining = FooterLength - BlockHeaderLength;

        /// <summary>
        /// The plaintext hash starts at offset 20, after the special length (4), the total size (8)
        /// and the marker's first 8 bytes, where ChannelExpress.ReadPlaintextHash reads it.
        /// </summary>
        public const int PlaintextOffset = 20;

        /// <summary>
        /// Each Compress overload runs one ChannelExpressCompress task to completion and returns
        /// the plaintext hash it computed.
        /// </summary>
        public static byte[] Compress(string source, string destination, int threadCount, CompressionAlgorithm compression, EncryptionKey encKey = null, Telemetry telemetry = null, ILogProvider logger = null)
        {
            using (var task = new ChannelExpressCompress(source, destination, threadCount, logger, compression, encKey, telemetry))
            {
                task.Run();
                return task.PlaintextHash;
            }
        }

        public static byte[] Compress(Stream source, string destination, int threadCount, CompressionAlgorithm compression, EncryptionKey encKey = null, Telemetry telemetry = null, ILogProvider logger = null, bool leaveOpen = false)
        {
            using (var task = new ChannelExpressCompress(source, destination, threadCount, logger, compression, encKey, telemetry, leaveOpen))
            {
                task.Run();
                return task.PlaintextHash;
            }
        }

        public static byte[] Compress(string source, Stream destination, int threadCount, string filename, CompressionAlgorithm compression, EncryptionKey encKey = null, Telemetry telemetry = null, ILogProvider logger = null, bool leaveOpen = false)
        {
            using (var task = new ChannelExpressCompress(source, destination, threadCount, logger, filename, compression, encKey, telemetry, leaveOpen))
            {
                task.Run();
                return task.PlaintextHash;
            }
        }

        public static byte[] Compress(Stream source, Stream destination, int threadCount, string filename, CompressionAlgorithm compression, EncryptionKey encKey = null, Telemetry telemetry = null, ILogProvider logger = null, bool leaveOpen = false)
        {
            // This overload hands leaveOpen to the task's source-open flag and always passes false
            // for the destination flag.
            using (var task = new ChannelExpressCompress(source, destination, threadCount, logger, filename, compression, encKey, telemetry, leaveOpen, false))
            {
                task.Run();
                return task.PlaintextHash;
            }
        }

        public static byte[] Compress(Stream source, Stream destination, int threadCount, string filename, CompressionAlgorithm compression, EncryptionKey encKey = null, Telemetry telemetry = null, ILogProvider logger = null, bool leaveSourceOpen = false, bool leaveDestinationOpen = false)
        {
            using (var task = new ChannelExpressCompress(source, destination, threadCount, logger, filename, compression, encKey, telemetry, leaveSourceOpen, leaveDestinationOpen))
            {
                task.Run();
                return task.PlaintextHash;
            }
        }

        // Central method for opening file for reading
        private static Stream CreateSourceStream(string source)
        {
            // The source is opened with FileShare.Read, so other readers can still open it but
            // writers are blocked while decompressing.
            return new CompatibleFileStream(source, FileMode.Open, FileAccess.Read,
                FileShare.Read, FileOp.FileAttrib.SequentialScan, BlankLogProvider.Instance);
        }

        /// <summary>
        /// FileMode.CreateNew makes decompression to a path fail if the file already exists, so a
        /// previous output is never overwritten.
        /// </summary>
        private static Stream CreateDestinationStream(string destination) => new CompatibleFileStream(destination,
            FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, FileOp.FileAttrib.RandomAccess, BlankLogProvider.Instance);

        public static byte[] Decompress(string source, string destination, int threadCount, CompressionAlgorithm compression, EncryptionKey encKey = null, Telemetry telemetry = null, ILogProvider logger = null)
        {
            using (Stream inStream = CreateSourceStream(source))
            using (Stream outStream = CreateDestinationStream(destination))
                return Decompress(inStream, outStream, threadCount, source, compression, encKey, telemetry, logger, false);
        }

        public static byte[] Decompress(string source, Stream destination, int threadCount, CompressionAlgorithm compression, EncryptionKey encKey = null, Telemetry telemetry = null, ILogProvider logger = null, bool leaveOpen = false)
        {
            using (Stream inStream = CreateSourceStream(source))
                return Decompress(inStream, destination, threadCount, source, compression, encKey, telemetry, logger, false, leaveOpen);
        }

        public static byte[] Decompress(Stream source, string destination, int threadCount, string filename, CompressionAlgorithm compression, EncryptionKey encKey = null, Telemetry telemetry = null, ILogProvider logger = null, bool leaveOpen = false)
        {
            using (Stream outStream = CreateDestinationStream(destination))
                return Decompress(source, outStream, threadCount, filename, compression, encKey, telemetry, logger, leaveOpen, false);
        }

        /// <summary>
        /// On failure this may rewind the source and verify its treated checksum, so that a missing
        /// chunk is reported instead of a generic decode error.
        /// </summary>
        public static byte[] Decompress(Stream source, Stream destination, int threadCount, string filename, CompressionAlgorithm compression, EncryptionKey encKey = null, Telemetry telemetry = null, ILogProvider logger = null, bool leaveSourceOpen = false, bool leaveDestinationOpen = false)
        {
            // Buffer streams since caller might pass raw network stream
            if (!(source is ReadBufferedStream))
                source = new ReadBufferedStream(source, 2 * 1024 * 1024, logger);

            if (!(destination is WriteBufferedStream))
                destination = new WriteBufferedStream(destination, 2 * 1024 * 1024, logger);

            // The task is always told to leave the source open, because the source must stay
            // readable for the verify pass; this method disposes it in finally.
            using (var task = new ChannelExpressDecompress(source, destination, threadCount, logger, filename, compression, encKey, telemetry, true, leaveDestinationOpen))
            {
                // -1 marks a source that cannot seek; in that case no verify pass is attempted
                // after a failure.
                long sourcePositionBefore = -1;
                try
                {
                    if (source.CanSeek)
                        sourcePositionBefore = source.Position;

                    task.Run();
                    return task.PlaintextHash;
                }
                catch (DedupException e)
                    when (e.ErrorCode == DedupException.Codes.FailedProcessChunkFooterVerification)
                {
                    // Bubble this up directly to say we are missing a chunk
                    throw;
                }
                catch (Exception source_ex)
                {
                    // Unwrap so that a TimeoutException hidden inside a wrapper still skips the
                    // verify pass.
                    Exception ex = WrappedException.Unwrap(source_ex);
                    logger.Trace(null, MethodInfo.GetCurrentMethod(), $"Decompress failed: ({ex.GetType().FullName}) {ex.Message}");
                    // We are specifically not running verify after timeout exceptions
                    // because if the computer stalls the verify will take a lot of time total
                    if (!(ex is TimeoutException) && sourcePositionBefore >= 0)
                    {
                        try
                        {
                            logger.Trace(null, MethodInfo.GetCurrentMethod(), "Verifying treated checksum");
                            // Rewind to where decompression began so the verify pass reads the
                            // same bytes.
                            source.Position = sourcePositionBefore;
                            VerifyTreatedChecksum(source, filename, logger, telemetry, false);
                        }
                        catch (DedupException verifyExceptionRoot)
                            when (verifyExceptionRoot.ErrorCode == DedupException.Codes.FailedVerifyTreatedChecksum)
                        {
                            // FailedVerifyTreatedChecksum is the only exception which can 
                            // bail us out in this scheme as the second exception.
                            // If FailedMissingRecord or FileBroken is encountered (DedupException)
                            // we will throw it up to the caller where it will be handled by 
                            // other data recovery solutions.
                            if (verifyExceptionRoot.InnerException is DedupException verifyException
                                && verifyException.ErrorCode == DedupException.Codes.FailedProcessChunkFooterVerification)
                            {
                                // bubble it up directly to say we are missing a chunk
                                logger.Trace(null, MethodInfo.GetCurrentMethod(), $"Throwing verification exception: ({verifyException.GetType().FullName}) {verifyException.Message}");
                                // This rethrows the verify exception, not the original one, so the
                                // caller sees the missing-chunk cause.
                                throw;
                            }
                            else
                                logger.Trace(null, MethodInfo.GetCurrentMethod(), $"VerifyTreatedChecksum failed: ({verifyExceptionRoot.GetType().FullName}) {verifyExceptionRoot.Message}");
                        }
                    }

                    // All other verify outcomes, including a clean pass, fall through and rethrow
                    // the original decompress failure.
                    logger.Trace(null, MethodInfo.GetCurrentMethod(), "Re-throwing original exception");
                    throw;
                }
                finally
                {
                    // This runs after the verify pass in catch, so the source is still open while
                    // verifying.
                    if (!leaveSourceOpen)
                        source.Dispose();
                }
            }
        }

        /// <summary>
        /// Every failure is wrapped as FailedVerifyTreatedChecksum with the unwrapped cause as
        /// InnerException; Decompress inspects that inner code.
        /// </summary>
        public static byte[] VerifyTreatedChecksum(Stream sourceStream, string filename, ILogProvider logger, Telemetry telemetry = null, bool leaveSourceStreamOpen = false)
        {
            try
            {
                using (var task = new ChannelExpressVerify(sourceStream, filename, logger, telemetry, leaveSourceStreamOpen))
                {
                    task.Run();
                    return task.PlaintextHash;
                }
            }
            catch (Exception e)
            {
                Exception ex = WrappedException.Unwrap(e);

                throw new DedupException(DedupException.Codes.FailedVerifyTreatedChecksum, ex, filename);
            }
        }

        public static byte[] VerifyTreatedChecksum(string sourcePath, ILogProvider logger, Telemetry telemetry = null)
        {
            try
            {
                using (var stream = new CompatibleFileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, FileOp.FileAttrib.SequentialScan, logger))
                    return VerifyTreatedChecksum(stream, sourcePath, logger, telemetry);
            }
            catch (DedupException e)
                when (e.ErrorCode == DedupException.Codes.FailedVerifyTreatedChecksum)
            {
                // Don't re-wrap
                throw;
            }
            catch (Exception e)
            {
                Exception ex = WrappedException.Unwrap(e);

                throw new DedupException(DedupException.Codes.FailedVerifyTreatedChecksum, ex, sourcePath);
            }
        }

        public static byte[] ReadPlaintextHash(string sourcePath)
        {
            using (var stream = new CompatibleFileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, FileOp.FileAttrib.None, BlankLogProvider.Instance))
                return ReadPlaintextHash(ReadFooter(stream));
        }

        /// <summary>
        /// The footer is the last 256 bytes; a stream shorter than 256 bytes makes the Seek fail
        /// before any read.
        /// </summary>
        public static byte[] ReadFooter(Stream stream)
        {
            stream.Seek(-256, SeekOrigin.End);
            byte[] footer = new byte[256];
            if (stream.ReadFull(footer, 0, footer.Length) != footer.Length)
                throw new DedupException(DedupException.Codes.FailedReadFooter);

            VerifyFooterSanity(footer);

            return footer;
        }

        public static void VerifyFooterSanity(byte[] footer)
        {
            for (int i = 0; i < FooterSpecialLength.Length; i++)
                if (FooterSpecialLength[i] != footer[i])
                    throw new DedupException(DedupException.Codes.UnknownChunkFooterType);

            // Additionally add another check: We want somewhat higher
            // confidence that this is one of our footers (the marker's first 8 bytes, as written)
            for (int i = 0; i < 8; i++)
                if (FixedMarker[i] != footer[i + 12])
                    throw new DedupException(DedupException.Codes.UnknownChunkFooterType);
        }

        /// <summary>
        /// Plaintext hash is bytes 20..35, right after the marker's first 8 bytes; the caller must
        /// pass a footer of at least 36 bytes.
        /// </summary>
        public static byte[] ReadPlaintextHash(byte[] footer)
        {
            byte[] hash = new byte[16];
            Buffer.BlockCopy(footer, 20, hash, 0, hash.Length);
            return hash;
        }

        /// <summary>
        /// Treated hash is bytes 36..51, straight after the plaintext hash.
        /// </summary>
        public static byte[] ReadTreatedHash(byte[] footer)
        {
            byte[] hash = new byte[16];
            Buffer.BlockCopy(footer, 36, hash, 0, hash.Length);
            return hash;
        }
    }
}
