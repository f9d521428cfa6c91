/*
 * Pins LZFu.decode and LZFu.encode to two fixed compressed streams. It then checks a round trip of
 * more than 4096 bytes, the rejection of a damaged stream and the pass-through of an uncompressed
 * one. HelloRtf and HelloCompressed are internal so that ExchangeItemXmlTests can reuse them.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using eswrapper.LZFU;
using Xunit;

namespace HostProviders.Tests
{
    /// <summary>
    /// Compressed RTF (the form Exchange keeps a message's RTF body in), checked against the two
    /// worked examples that the format's published description gives.
    /// </summary>
    public class LzfuTests
    {
        internal const string HelloRtf = "{\\rtf1\\ansi\\ansicpg1252\\pard hello world}\r\n";
        internal static readonly byte[] HelloCompressed = Hex(
            "2d 00 00 00 2b 00 00 00 4c 5a 46 75 f1 c5 c7 a7 03 00 0a 00 72 63 70 67 31 32 35 42 32 0a f3 20 " +
            "68 65 6c 09 00 20 62 77 05 b0 6c 64 7d 0a 80 0f a0");

        /// <summary>
        /// WXYZ repeats five times, so a back-reference copies bytes that it has itself just
        /// written.
        /// </summary>
        private const string RunRtf = "{\\rtf1 WXYZWXYZWXYZWXYZWXYZ}";
        private static readonly byte[] RunCompressed = Hex(
            "1a 00 00 00 1c 00 00 00 4c 5a 46 75 e2 d4 4b 51 41 00 04 20 57 58 59 5a 0d 6e 7d 01 0e b0");

        [Fact]
        public void BodyWithDictionaryReferencesDecompresses()
        {
            Assert.Equal(HelloRtf, Encoding.ASCII.GetString(LZFu.decode(HelloCompressed)));
        }

        [Fact]
        public void ReferenceThatReadsTheBytesItWritesRepeatsThem()
        {
            Assert.Equal(RunRtf, Encoding.ASCII.GetString(LZFu.decode(RunCompressed)));
        }

        [Fact]
        public void CompressionGivesThePublishedStreams()
        {
            // encode must produce these exact bytes, not merely a stream that decodes back, so any
            // change in how matches are chosen makes this test fail.
            Assert.Equal(HelloCompressed, LZFu.encode(Encoding.ASCII.GetBytes(HelloRtf)));
            Assert.Equal(RunCompressed, LZFu.encode(Encoding.ASCII.GetBytes(RunRtf)));
        }

        [Fact]
        public void BodyLongerThanTheDictionaryComesBack()
        {
            // The fixed seed 7 makes the generated body the same on every run.
            var random = new Random(7);
            var rtf = Encoding.ASCII.GetBytes("{\\rtf1 " + string.Concat(Enumerable.Range(0, 3000)
                .Select(i => new[] { "\\par ", "hello ", "world ", "\\b ", "}" }[random.Next(5)])));

            // Guards that the body really exceeds 4096 bytes, so the round trip covers input
            // longer than that size.
            Assert.True(rtf.Length > 4096);
            Assert.Equal(rtf, LZFu.decode(LZFu.encode(rtf)));
        }

        [Fact]
        public void DamagedStreamIsRefusedByItsCrc()
        {
            var damaged = (byte[])HelloCompressed.Clone();
            // Flips the lowest bit of one byte after the header. decode must then throw
            // InvalidDataException instead of returning altered text.
            damaged[30] ^= 0x01;

            Assert.Throws<InvalidDataException>(() => LZFu.decode(damaged));
        }

        [Fact]
        public void UncompressedStreamIsReturnedAsItIs()
        {
            var rtf = Encoding.ASCII.GetBytes(RunRtf);
            // Builds a 16-byte header by hand. The first int is 12 plus the body length and the
            // second is the body length. Bytes 8 to 11 hold the ASCII marker, and bytes 12 to 15
            // stay zero. For the 28-byte RunRtf the stream is 44 bytes long and its first int is
            // 40.
            var stream = new byte[16 + rtf.Length];
            BitConverter.GetBytes(12 + rtf.Length).CopyTo(stream, 0);
            BitConverter.GetBytes(rtf.Length).CopyTo(stream, 4);
            Encoding.ASCII.GetBytes("MELA").CopyTo(stream, 8);
            rtf.CopyTo(stream, 16);

            Assert.Equal(rtf, LZFu.decode(stream));
        }

        internal static byte[] Hex(string text)
        {
            // Expects two-digit pairs separated by single spaces, each read as a base-16 byte.
            return text.Split(' ').Select(h => Convert.ToByte(h, 16)).ToArray();
        }
    }
}
