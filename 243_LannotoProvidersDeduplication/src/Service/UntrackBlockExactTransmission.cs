/*
 * Carries a batch of blocks as three parallel lists, written column by column after a single Int32
 * count taken from Checksums. First come all the 16-byte checksums raw, then every UInt16 file id,
 * then every Int64 offset. Receive reuses that one count for all three lists, so the lists must be
 * the same length and each checksum exactly 16 bytes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;

namespace Lannoto.Providers.Deduplication.Service
{
    public class UntrackBlockExactTransmission : ITransmission
    {
        public List<byte[]> Checksums { get; set; }

        public List<ushort> RawDataFileIDs { get; set; }

        public List<long> RawDataFileOffsets { get; set; }

        public void Send(BinaryWriter writer)
        {
            // Two entries take 4 + 32 + 4 + 16 = 56 bytes.
            writer.Write(Checksums.Count);

            foreach (var checkSum in Checksums)
                writer.Write(checkSum);

            foreach (var rawDataFileId in RawDataFileIDs)
                writer.Write(rawDataFileId);

            foreach (var rawDataFileOffset in RawDataFileOffsets)
                writer.Write(rawDataFileOffset);
        }

        public void Receive(BinaryReader reader)
        {
            var count = reader.ReadInt32();

            Checksums = new List<byte[]>();
            RawDataFileIDs = new List<ushort>();
            RawDataFileOffsets = new List<long>();

            for (var i = 0; i < count; i++)
                Checksums.Add(reader.ReadBytes(16));

            for (var i = 0; i < count; i++)
                RawDataFileIDs.Add(reader.ReadUInt16());

            for (var i = 0; i < count; i++)
                RawDataFileOffsets.Add(reader.ReadInt64());
        }

        public ushort GetCheckSum()
        {
            // The checksum bytes are flattened and the ids widened to long for one intermediate
            // hash. The offsets get a second hash, and the two longs are then hashed together.
            var longValueChecksums = MessageTransmission.GetHashAsLong(Checksums.SelectMany(x => x).ToArray(),
                RawDataFileIDs.Select(id => (long) id).ToArray());
            var longValueRawDataFileOffsets = MessageTransmission.GetHashAsLong(null, RawDataFileOffsets.ToArray());

            return MessageTransmission.GetHash(null, new[] {longValueChecksums, longValueRawDataFileOffsets});
        }
    }
}
