/*
 * Turns StoreMetadata into bytes and back: version, slack byte count, free-frame intervals and
 * page-to-frame pairs through BinaryWriter, then a 16-byte MD5 of those bytes. Serialize builds
 * everything in memory before one copy to the destination. Deserialize checks length, then hash,
 * then version, before parsing anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Lannoto.Store.Contracts.Intervals;
using Lannoto.Store.Foundation.PPF.Exceptions;

namespace Lannoto.Store.Foundation.PPF.Plumbing
{
    /// <summary>
    /// Writes a PPF's metadata followed by the MD5 hash of the bytes before it; reading checks
    /// that hash, so a torn or damaged copy is rejected.
    /// </summary>
    internal static class StoreMetadataSerializer
    {
        private const int FormatVersion = 1;

        public static byte[] Serialize(Stream destination, StoreMetadata metadata)
        {
            using (var buffer = new MemoryStream())
            {
                // leaveOpen keeps the buffer usable after the writer is disposed; disposing
                // flushes the writer, which must happen before hashing.
                using (var writer = new BinaryWriter(buffer, System.Text.Encoding.UTF8, true))
                {
                    writer.Write(FormatVersion);
                    writer.Write(metadata.SlackSpaceBytes);
                    var intervals = GetIntervals(metadata.FreeFrames);
                    writer.Write(intervals.Count);
                    foreach (var interval in intervals)
                    {
                        writer.Write(interval.Left);
                        writer.Write(interval.Right);
                    }

                    writer.Write(metadata.PageToFrame.Count);
                    // Ordering by page makes equal maps give equal bytes, and so equal hashes,
                    // whatever the dictionary's internal order.
                    foreach (var pair in metadata.PageToFrame.OrderBy(p => p.Key))
                    {
                        writer.Write(pair.Key);
                        writer.Write(pair.Value);
                    }
                }

                byte[] hash;
                using (var md5 = MD5.Create())
                {
                    // GetBuffer can return an array longer than the data, so only Length bytes are
                    // hashed.
                    hash = md5.ComputeHash(buffer.GetBuffer(), 0, (int)buffer.Length);
                }

                buffer.Write(hash, 0, hash.Length);
                // Rewinds so the copy starts at the first byte; the destination receives it at its
                // own current position.
                buffer.Position = 0;
                buffer.CopyTo(destination);
                destination.Flush();
                return hash;
            }
        }

        public static (StoreMetadata metadata, byte[] hash) Deserialize(Stream source)
        {
            var bytes = new MemoryStream();
            source.CopyTo(bytes);
            var data = bytes.ToArray();
            // Shorter than the MD5 trailer alone. Example: one interval and two pages give
            // 4+8+4+8+4+16 = 44 data bytes, 60 bytes in total.
            if (data.Length < 16)
            {
                throw new PPFFormatException(PPFFormatErrorReason.PPFHeaderCorruption, "PPF metadata is truncated");
            }

            byte[] hash;
            using (var md5 = MD5.Create())
            {
                hash = md5.ComputeHash(data, 0, data.Length - 16);
            }

            // Once this passes, the returned hash is the computed one, equal to the stored
            // trailer.
            if (!hash.SequenceEqual(data.Skip(data.Length - 16)))
            {
                throw new PPFFormatException(PPFFormatErrorReason.PPFHeaderCorruption, "PPF metadata hash mismatch");
            }

            using (var reader = new BinaryReader(new MemoryStream(data, 0, data.Length - 16)))
            {
                var version = reader.ReadInt32();
                if (version != FormatVersion)
                {
                    throw new PPFFormatException(PPFFormatErrorReason.PPFHeaderCorruption, $"Unknown PPF metadata version {version}");
                }

                var metadata = new StoreMetadata { SlackSpaceBytes = reader.ReadInt64() };
                var intervals = new UInt32ClosedInterval[reader.ReadInt32()];
                for (var i = 0; i < intervals.Length; i++)
                {
                    intervals[i] = new UInt32ClosedInterval(reader.ReadUInt32(), reader.ReadUInt32());
                }

                metadata.FreeFrames = new UInt32IntervalSet(intervals);
                var count = reader.ReadInt32();
                metadata.PageToFrame = new Dictionary<uint, uint>(count);
                for (var i = 0; i < count; i++)
                {
                    // Add throws on a repeated page number rather than overwriting it; counts
                    // larger than the remaining data end in an end-of-stream error from the
                    // reader.
                    metadata.PageToFrame.Add(reader.ReadUInt32(), reader.ReadUInt32());
                }

                return (metadata, hash);
            }
        }

        private static List<UInt32ClosedInterval> GetIntervals(UInt32IntervalSet set)
        {
            // Materialized so the count can be written before the items and the set is enumerated
            // only once.
            return set.Intervals.ToList();
        }
    }
}
