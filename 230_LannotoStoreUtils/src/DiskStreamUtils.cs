/*
 * Works out the sector size of a raw disk or partition stream by looking for the EfiPart signature
 * at each multiple of 512 bytes. It reads up to 2 MiB plus the signature length from the start of
 * the stream. It always puts the stream back at the caller's position, then scans the data read.
 * The first offset holding the signature is returned as the sector size, and 512 is used when
 * nothing matches or reading fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.IO;

namespace Lannoto.Store.Utils
{
    /// <summary>
    /// Utilities for raw disk device streams (block device or partition)
    /// </summary>
    public class DiskStreamUtils
    {
        /// <summary>
        /// Signature compared at each candidate offset; its length also sets how many bytes are
        /// read beyond the largest sector size.
        /// </summary>
        private static readonly byte[] EfiPart = { 0x45, 0x46, 0x49, 0x20, 0x50, 0x41, 0x52, 0x54 };

        const int BytesPerDiskImageSector = 512; //Fixed 512 in Hyperv
        const int MinSectorSize = BytesPerDiskImageSector; // Min. on VSP (File) based exports
        /// <summary>
        /// Candidate sizes are thus 512, 1024, 1536 and so on up to 2 MiB.
        /// </summary>
        const int MaxSectorSize = 2 * 1024 * 1024; // Max. on BSP (LVM) based exports

        public static int DiscoverSectorSize(Stream stream)
        {
            if (!stream.CanSeek || !stream.CanRead)
            {
                throw new InvalidOperationException("Stream needs to be readable and seekable");
            }

            // The extra signature-length bytes let a signature starting exactly at the 2 MiB
            // offset still be compared whole.
            var buf = new byte[MaxSectorSize + EfiPart.Length];

            // Restored in the finally block, so the caller sees the stream where it left it
            // whether reading succeeds or fails.
            long originalPosition = stream.Position;

            int readBytes;
            ExceptionDispatchInfo firstException = null;
            try
            {
                if (stream.Position != 0)
                {
                    stream.Position = 0;
                }
                // readBytes may be smaller than the buffer for a short stream; the scan below is
                // limited to what was read.
                readBytes = stream.ReadFull(buf, 0, buf.Length);
            }
            catch (Exception ex)
            {
                // Kept so that if rewinding also fails, the original read error is rethrown
                // instead of the rewind error.
                firstException = ExceptionDispatchInfo.Capture(ex);

                const int sectorSize = BytesPerDiskImageSector;
                Tracer.Warn("Failed to read or seek from the stream, assuming default sector size: " + sectorSize,
                    ex, typeof(DiskStreamUtils));
                // The finally block still runs before this value is returned, restoring the
                // position.
                return sectorSize;
            }
            finally
            {
                try
                {
                    stream.Position = originalPosition;
                }
                catch (Exception ex)
                {
                    // Throw rethrows the read error with its original stack; only when reading
                    // succeeded is the rewind error logged and rethrown.
                    if (firstException != null)
                        firstException.Throw();
                    Tracer.Warn("Failed to rewind the stream", ex, typeof(DiskStreamUtils));
                    throw;
                }
            }

            // Offset 0 is never tried, and i stops at readBytes minus the signature length so the
            // comparison stays within read data. Example: a match at 4096 returns 4096.
            for (int i = MinSectorSize; i <= readBytes - EfiPart.Length; i += MinSectorSize)
            {
                if (ByteArray.Instance.Equals(EfiPart, 0, buf, i, EfiPart.Length))
                {
                    Tracer.Info("Discovered Sector Size from stream: " + i, typeof(DiskStreamUtils));
                    return i;
                }
            }

            Tracer.Info("Could not discover sector size from stream, using default: " + BytesPerDiskImageSector,
                typeof(DiskStreamUtils));
            return BytesPerDiskImageSector;
        }
    }
}
