using System;
using System.IO;
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Foundation.Providers.Common
{
    /// <summary>
    /// Reads and writes a retention cleanup cutoff file: the cutoff time as 8 bytes
    /// (DateTime.ToBinary, which keeps its kind).
    /// </summary>
    public static class RetentionCleanupCutoffSerializer
    {
        public static void Serialize(RetentionCleanupCutoff cutoff, Stream stream)
        {
            using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
            {
                writer.Write(cutoff.LinkSoloCutoff.ToBinary());
            }
        }

        public static RetentionCleanupCutoff Deserialize(Stream stream)
        {
            using (var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, true))
            {
                return new RetentionCleanupCutoff(DateTime.FromBinary(reader.ReadInt64()));
            }
        }
    }
}
