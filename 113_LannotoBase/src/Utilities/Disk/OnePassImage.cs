using System;
using System.IO;
using System.Reflection;
using DiskAccessLibrary;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Base.Utilities.Disk
{
    /// <summary>
    /// A disk image served over iSCSI whose sectors are read from (and, unless read-only, written
    /// to) a backup stream. Its size follows the stream's length, in 512-byte sectors.
    /// </summary>
    public class OnePassImage : DiskImage
    {
        private readonly Stream stream;
        private readonly ILogProvider logger;
        private readonly bool readOnly;

        public OnePassImage(string identifier, Stream stream, ILogProvider logger = null, bool readOnly = false)
            : base(identifier)
        {
            this.stream = stream ?? throw new ArgumentNullException(nameof(stream));
            this.logger = logger;
            this.readOnly = readOnly;
        }

        /// <summary>
        /// A failed read yields sectorCount zeroed sectors, so the iSCSI target never sees an
        /// exception or a short buffer; the failure is traced.
        /// </summary>
        public override byte[] ReadSectors(long sectorIndex, int sectorCount)
        {
            byte[] data = new byte[BytesPerSector * sectorCount];
            try
            {
                CheckBoundaries(sectorIndex, sectorCount);
                lock (stream)
                {
                    stream.Seek(sectorIndex * BytesPerSector, SeekOrigin.Begin);
                    int read = 0;
                    int n;
                    while (read < data.Length && (n = stream.Read(data, read, data.Length - read)) > 0)
                    {
                        read += n;
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.Trace(this, MethodBase.GetCurrentMethod(), $"Failed to read {sectorCount} sectors at {sectorIndex} of {Path}", ex);
                return new byte[BytesPerSector * sectorCount];
            }

            return data;
        }

        /// <summary>
        /// Writes go to the stream; on a read-only image they are refused. A failed write is traced
        /// and rethrown, so the caller does not take it for written.
        /// </summary>
        public override void WriteSectors(long sectorIndex, byte[] data)
        {
            if (readOnly)
            {
                throw new InvalidOperationException($"Disk image {Path} is read-only");
            }

            try
            {
                CheckBoundaries(sectorIndex, data.Length / BytesPerSector);
                lock (stream)
                {
                    stream.Seek(sectorIndex * BytesPerSector, SeekOrigin.Begin);
                    stream.Write(data, 0, data.Length);
                }
            }
            catch (Exception ex)
            {
                logger?.Trace(this, MethodBase.GetCurrentMethod(), $"Failed to write {data.Length} bytes at sector {sectorIndex} of {Path}", ex);
                throw;
            }
        }

        /// <summary>
        /// Growing is unsupported; both extend calls leave Size as it is.
        /// </summary>
        public override void ExtendFast(long additionalNumberOfBytes)
        {
        }

        public override void Extend(long additionalNumberOfBytes)
        {
        }

        public override int BytesPerSector => 512;

        public override long Size => stream.Length;
    }
}
