using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.Text;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Stores
{
    /// <summary>
    /// A block that no version references any more: where it lies in the raw data files and the
    /// checksum of its plain data.
    /// </summary>
    public class KillBlock : ILoggable
    {
        public int RawDataFileId { get; set; }

        public long RawDataFileOffset { get; set; }

        public byte[] PlaintextChecksum { get; set; }

        public KillBlock()
        {
        }

        public KillBlock(int rawDataFileId, long rawDataFileOffset, byte[] plaintextChecksum)
        {
            RawDataFileId = rawDataFileId;
            RawDataFileOffset = rawDataFileOffset;
            PlaintextChecksum = plaintextChecksum;
        }

        public void LogTo(StringBuilder builder)
        {
            builder.AppendLine(ToString());
        }

        public override string ToString()
        {
            return $"Rdf:{RawDataFileId} Offset:{RawDataFileOffset} Checksum:{(PlaintextChecksum == null ? "null" : BitConverter.ToString(PlaintextChecksum))}";
        }
    }
}
