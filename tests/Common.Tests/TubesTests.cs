using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Lannoto.Common.Compression;
using Lannoto.Common.Compression.QuickLz;
using Lannoto.Common.DataTransfer.Tubes;
using Lannoto.Common.Encryption;
using Xunit;

namespace Common.Tests
{
    public class TubesTests
    {
        private static byte[] SampleData()
        {
            var data = new byte[3 * 1024 * 1024 + 17];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = (byte)((i / 64) % 7 == 0 ? i * 31 : i % 13);
            }
            return data;
        }

        [Fact]
        public void ExpressChannelCompressesEncryptsAndRestoresTheData()
        {
            byte[] data = SampleData();
            using (var key = new EncryptionKeyAes256())
            {
                var stored = new MemoryStream();
                byte[] plainHash = ChannelExpress.Compress(new MemoryStream(data), stored, 2, "backup", CompressionAlgorithm.None, key, null, false, true);
                byte[] treated = stored.ToArray();
                Assert.True(treated.Length < data.Length / 2, "stored " + treated.Length);

                var restored = new MemoryStream();
                byte[] restoredHash = ChannelExpress.Decompress(new MemoryStream(treated), restored, 2, "backup", CompressionAlgorithm.None, key, null, false, true);

                Assert.Equal(data, restored.ToArray());
                Assert.Equal(plainHash, restoredHash);
                using (var md5 = MD5.Create())
                {
                    Assert.Equal(md5.ComputeHash(data), ChannelExpress.ReadPlaintextHash(ChannelExpress.ReadFooter(new MemoryStream(treated))));
                }
            }
        }

        /// <summary>A stream that, like a network stream, gives at most 1000 bytes a read.</summary>
        private sealed class ShortReadStream : MemoryStream
        {
            public ShortReadStream(byte[] data) : base(data, false) { }

            public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, System.Math.Min(count, 1000));
        }

        [Fact]
        public void ExpressChannelRestoresFromAStreamThatGivesShortReads()
        {
            byte[] data = SampleData();
            var stored = new MemoryStream();
            ChannelExpress.Compress(new MemoryStream(data), stored, 1, "backup", CompressionAlgorithm.None, null, null, false, true);

            var restored = new MemoryStream();
            ChannelExpress.Decompress(new ShortReadStream(stored.ToArray()), restored, 1, "backup", CompressionAlgorithm.None, null, null, false, true);

            Assert.Equal(data, restored.ToArray());
        }

        [Fact]
        public void CorruptedStoredDataFailsItsChecksum()
        {
            var stored = new MemoryStream();
            ChannelExpress.Compress(new MemoryStream(SampleData()), stored, 1, "backup", CompressionAlgorithm.None, null, null, false, true);
            byte[] treated = stored.ToArray();
            treated[treated.Length / 2] ^= 0xFF;

            Assert.Throws<DataTransferException>(() => ChannelExpress.VerifyTreatedChecksum(new MemoryStream(treated), "corrupt.bin"));
        }

        [Fact]
        public void QuickLzRoundTripsCompressibleIncompressibleAndEmptyData()
        {
            var random = new byte[100000];
            new System.Random(7).NextBytes(random);
            foreach (byte[] data in new[] { new byte[0], random, SampleData() })
            {
                byte[] packed = QuickLz.Compress(data, 1);
                Assert.True(packed.Length <= data.Length + 9);
                Assert.Equal(data, QuickLz.Decompress(packed));
            }
            Assert.Throws<InvalidDataException>(() => QuickLz.Decompress(QuickLz.Compress(SampleData(), 1).Take(100).ToArray()));
        }
    }
}
