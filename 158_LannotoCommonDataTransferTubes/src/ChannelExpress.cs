/*
 * Static entry points for the express format: compressing a file or stream, decompressing it back,
 * and verifying stored data against the 256-byte footer at its end. Each call builds one channel,
 * runs it to completion, disposes it and returns a plaintext hash. Decompress adds a diagnosis
 * step: when a run fails, it rewinds the source and runs the verification channel, so that damaged
 * input surfaces as a treated-checksum failure. The footer helpers check the footer's fixed fields
 * and copy out its two 16-byte hashes by fixed offset.
 */
using System;
using System.IO;
using Lannoto.Common.Compression;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using Lannoto.Common.Utils.IO;

namespace Lannoto.Common.DataTransfer.Tubes
{
    public static class ChannelExpress
    {
        /// <summary>
        /// File to file. The channel creates the destination with FileMode.CreateNew, so the path
        /// must not exist yet. Returns the hash that the plaintext checksum tube computed over the
        /// source bytes.
        /// </summary>
        public static byte[] Compress(string source, string destination, int threadCount, CompressionAlgorithm compression,
            EncryptionKey encKey = null, Telemetry telemetry = null)
        {
            using (var express = new ChannelExpressCompress(source, destination, threadCount, compression, encKey, telemetry))
            {
                express.Run();
                return express.PlaintextHash;
            }
        }

        /// <summary>
        /// The destination file is created new; leaveOpen applies only to the source stream.
        /// </summary>
        public static byte[] Compress(Stream source, string destination, int threadCount, CompressionAlgorithm compression,
            EncryptionKey encKey = null, Telemetry telemetry = null, bool leaveOpen = false)
        {
            using (var express = new ChannelExpressCompress(source, destination, threadCount, compression, encKey, telemetry, leaveOpen))
            {
                express.Run();
                return express.PlaintextHash;
            }
        }

        /// <summary>
        /// filename is passed down to the channel because a stream carries no path; leaveOpen
        /// applies only to the destination.
        /// </summary>
        public static byte[] Compress(string source, Stream destination, int threadCount, string filename, CompressionAlgorithm compression,
            EncryptionKey encKey = null, Telemetry telemetry = null, bool leaveOpen = false)
        {
            using (var express = new ChannelExpressCompress(source, destination, threadCount, filename, compression, encKey, telemetry, leaveOpen))
            {
                express.Run();
                return express.PlaintextHash;
            }
        }

        public static byte[] Compress(Stream source, Stream destination, int threadCount, string filename, CompressionAlgorithm compression,
            EncryptionKey encKey = null, Telemetry telemetry = null, bool leaveOpenSource = false, bool leaveOpenDestination = false)
        {
            using (var express = new ChannelExpressCompress(source, destination, threadCount, filename, compression, encKey,
                telemetry, leaveOpenSource, leaveOpenDestination))
            {
                express.Run();
                return express.PlaintextHash;
            }
        }

        /// <summary>
        /// Opened read-only with shared reading, a buffer the size of a dedup block and a hint for
        /// sequential reading.
        /// </summary>
        static Stream CreateSourceStream(string source)
            => new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, DataTransferConstants.DedupBufferSize, FileOptions.SequentialScan);

        /// <summary>
        /// CreateNew throws if the file already exists; WriteThrough asks the OS to write through
        /// its cache.
        /// </summary>
        static Stream CreateDestinationStream(string destination)
            => new FileStream(destination, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.WriteThrough);

        public static byte[] Decompress(string source, string destination, int threadCount, CompressionAlgorithm compression,
            EncryptionKey encKey = null, Telemetry telemetry = null)
        {
            using (Stream src = CreateSourceStream(source))
            using (Stream dest = CreateDestinationStream(destination))
            {
                // The source path doubles as the filename; both streams are owned here, so neither
                // is left open.
                return Decompress(src, dest, threadCount, source, compression, encKey, telemetry, false, false);
            }
        }

        public static byte[] Decompress(string source, Stream destination, int threadCount, CompressionAlgorithm compression,
            EncryptionKey encKey = null, Telemetry telemetry = null, bool leaveOpen = false)
        {
            using (Stream src = CreateSourceStream(source))
            {
                return Decompress(src, destination, threadCount, source, compression, encKey, telemetry, false, leaveOpen);
            }
        }

        public static byte[] Decompress(Stream source, string destination, int threadCount, string filename, CompressionAlgorithm compression,
            EncryptionKey encKey = null, Telemetry telemetry = null, bool leaveOpen = false)
        {
            using (Stream dest = CreateDestinationStream(destination))
            {
                return Decompress(source, dest, threadCount, filename, compression, encKey, telemetry, leaveOpen, false);
            }
        }

        public static byte[] Decompress(Stream source, Stream destination, int threadCount, string filename, CompressionAlgorithm compression,
            EncryptionKey encKey = null, Telemetry telemetry = null, bool leaveSourceOpen = false, bool leaveDestinationOpen = false)
        {
            // Wraps the streams in buffered streams, reusing a wrapper that is already there
            // rather than stacking another.
            if (!(source is ReadBufferedStream))
                source = new ReadBufferedStream(source, DataTransferConstants.DedupBufferSize);
            if (!(destination is WriteBufferedStream))
                destination = new WriteBufferedStream(destination, DataTransferConstants.DedupBufferSize);
                
            // The channel is always told to leave the source open, because this method disposes it
            // itself in finally according to leaveSourceOpen, after the verification pass may have
            // reused it.
            using (var express = new ChannelExpressDecompress(source, destination, threadCount, filename, compression, encKey,
                telemetry, true, leaveDestinationOpen))
            {
                long restorePosition = -1;
                try
                {
                    // Records where the express data starts so a failed run can be verified from
                    // there; an unseekable source keeps -1 and skips verification.
                    if (source.CanSeek)
                        restorePosition = source.Position;

                    express.Run();
                    return express.PlaintextHash;
                }
                catch (DataTransferException e)
                when (e.ErrorInfo.Key == "ExpressTreatedChecksumMismatch")
                {
                    // A treated-checksum mismatch raised by the run itself passes straight out,
                    // skipping the logging and verification below.
                    throw;
                }
                catch (Exception ex)
                {
                    Tracer.Fatal($"Decompress failed: ({ex.GetType().FullName}) {ex.Message}", "ChannelExpress", "Decompress");

                    // Timeouts are rethrown without verification, as is any failure on an
                    // unseekable source.
                    if (!(ex is System.TimeoutException) && restorePosition >= 0)
                    {
                        try
                        {
                            Tracer.Info("Verifying treated checksum", "ChannelExpress", "Decompress");
                            source.Position = restorePosition;
                            // Verification is told to dispose the source stream it is given.
                            VerifyTreatedChecksum(source, filename, telemetry, leaveSourceStreamOpen: false);
                        }
                        catch (DataTransferException e) when (e.ErrorInfo.Key == "ExpressVerifyTreatedChecksumFailed")
                        {
                            // VerifyTreatedChecksum wraps every failure in
                            // ExpressVerifyTreatedChecksumFailed. Only when its inner cause is a
                            // real mismatch does that wrapped error replace the original; any
                            // other verification failure is traced and the original error is
                            // rethrown below.
                            var checksumMismatchException = e.InnerException as DataTransferException;
                            if (checksumMismatchException != null && checksumMismatchException.ErrorInfo.Key == "ExpressTreatedChecksumMismatch")
                            {
                                Tracer.Fatal($"Throwing verification exception: ({checksumMismatchException.GetType().FullName}) {checksumMismatchException.Message}",
                                    "ChannelExpress", "Decompress");
                                throw;
                            }
                            else
                                Tracer.Error($"VerifyTreatedChecksum failed: ({e.GetType().FullName}) {e.Message}",
                                    "ChannelExpress", "Decompress");
                        }
                    }

                    Tracer.Fatal("Re-throwing original exception", "ChannelExpress", "Decompress");
                    throw;
                }
                finally
                {
                    // Runs on success and failure alike.
                    if (!leaveSourceOpen)
                        source.Dispose();
                }
            }
        }

        /// <summary>
        /// Reads the whole express stream, recomputes the treated hash and compares it with the
        /// footer's when the channel closes. It returns the plaintext hash recorded in the footer,
        /// not one recomputed from the data. Any failure, including a mismatch, comes out as
        /// ExpressVerifyTreatedChecksumFailed with the cause as InnerException, which Decompress
        /// inspects.
        /// </summary>
        public static byte[] VerifyTreatedChecksum(Stream sourceStream, string filename, Telemetry telemetry = null, bool leaveSourceStreamOpen = false)
        {
            try
            {
                using (var express = new ChannelExpressVerify(sourceStream, filename: filename, telemetry: telemetry, leaveSourceStreamOpen: leaveSourceStreamOpen))
                {
                    express.Run();
                    return express.PlaintextHash;
                }
            }
            catch (Exception ex)
            {
                throw new DataTransferException("ExpressVerifyTreatedChecksumFailed", ex, filename);
            }
        }

        public static byte[] VerifyTreatedChecksum(string sourcePath, Telemetry telemetry = null)
        {
            try
            {
                using (var stream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read,
                    DataTransferConstants.DedupBufferSize, FileOptions.SequentialScan))
                {
                    return VerifyTreatedChecksum(stream, filename: sourcePath, telemetry: telemetry, leaveSourceStreamOpen: false);
                }
            }
            catch (DataTransferException e) when (e.ErrorInfo.Key == "ExpressVerifyTreatedChecksumFailed")
            {
                // Already wrapped by the stream overload, so it is rethrown as is and not wrapped
                // twice.
                throw;
            }
            catch (Exception ex)
            {
                // Failures outside that call, such as opening the file, get the same wrapper.
                throw new DataTransferException("ExpressVerifyTreatedChecksumFailed", ex, sourcePath);
            }
        }

        /// <summary>
        /// The four bytes of int.MaxValue in the machine's byte order; the footer must begin with
        /// them.
        /// </summary>
        public static readonly byte[] FooterSpecialLength = BitConverter.GetBytes(int.MaxValue);
        /// <summary>
        /// UTF-8 bytes of the marker text, compared by VerifyFooterSanity.
        /// </summary>
        public static readonly byte[] FixedMarker = System.Text.Encoding.UTF8.GetBytes("|LANNOTO|");

        public static byte[] ReadPlaintextHash(string sourcePath)
        {
            // Opened for random access, since only the tail is read.
            using (var stream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read,
                DataTransferConstants.DedupBufferSize, FileOptions.RandomAccess))
            {
                return ReadPlaintextHash(ReadFooter(stream));
            }
        }


        public static byte[] ReadFooter(Stream stream)
        {
            // Positions 256 bytes before the end, so the stream must be seekable and at least that
            // long.
            stream.Seek(-DataTransferConstants.DedupExpressFooterSize, SeekOrigin.End);
            byte[] footer = new byte[DataTransferConstants.DedupExpressFooterSize];
            // A short read means the stream ended inside the footer.
            if (StreamExtensions.ReadFull(stream, footer, 0, footer.Length) != footer.Length)
                throw new DataTransferException("ExpressReadFooterError");

            // Rejects a tail that does not look like a footer before any hash is taken from it.
            VerifyFooterSanity(footer);

            return footer;
        }

        public static void VerifyFooterSanity(byte[] footer)
        {
            // Bytes 0 to 3 must equal FooterSpecialLength; bytes 4 to 11 are not checked here.
            for (int i = 0; i < ChannelExpress.FooterSpecialLength.Length; ++i)
            {
                if (ChannelExpress.FooterSpecialLength[i] != footer[i])
                    throw new DataTransferException("ExpressReadFooterMismatch");
            }

            for (int i = 0; i < 8; ++i)
            {
                // The footer holds the marker's first 8 bytes, at offsets 12 to 19, as written.
                if (ChannelExpress.FixedMarker[i] != footer[12 + i])
                    throw new DataTransferException("ExpressReadFooterMismatch");
            }
        }


        /// <summary>
        /// Copies footer bytes 20 to 35. The full layout read here is 0–3 special length, 12–19
        /// marker, 20–35 plaintext hash and 36–51 treated hash.
        /// </summary>
        public static byte[] ReadPlaintextHash(byte[] footer)
        {
            var readfoot = new byte[16];
            Buffer.BlockCopy(footer, 20, readfoot, 0, readfoot.Length);
            return readfoot;
        }

        /// <summary>
        /// Copies footer bytes 36 to 51. This method does not check the footer itself; ReadFooter
        /// does.
        /// </summary>
        public static byte[] ReadTreatedHash(byte[] footer)
        {
            var readfoot = new byte[16];
            Buffer.BlockCopy(footer, 36, readfoot, 0, readfoot.Length);
            return readfoot;
        }
    }
}
