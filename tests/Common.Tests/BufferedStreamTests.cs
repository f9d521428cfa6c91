using System.IO;
using System.Linq;
using Lannoto.Base.Streams;
using Xunit;

namespace Common.Tests
{
    public class BufferedStreamTests
    {
        [Fact]
        public void ReadBufferedStreamSeeksBackFromTheEnd()
        {
            byte[] data = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
            using (var stream = new ReadBufferedStream(new MemoryStream(data), 16, null))
            {
                Assert.Equal(90, stream.Seek(-10, SeekOrigin.End));
                var tail = new byte[10];
                Assert.Equal(10, stream.Read(tail, 0, tail.Length));
                Assert.Equal(data.Skip(90).ToArray(), tail);
            }
        }

        [Fact]
        public void WriteBufferedStreamOverwritesTheTailAfterSeekFromTheEnd()
        {
            var inner = new MemoryStream(new byte[100]);
            using (var stream = new WriteBufferedStream(inner, 16, null, leaveOpen: true))
            {
                stream.Seek(-4, SeekOrigin.End);
                stream.Write(new byte[] { 1, 2, 3, 4 }, 0, 4);
            }

            Assert.Equal(100, inner.Length);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, inner.ToArray().Skip(96).ToArray());
        }

        [Fact]
        public void WriteBufferedZeroStreamSeeksBackFromTheEnd()
        {
            byte[] data = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
            using (var stream = new Lannoto.Common.Utils.IO.WriteBufferedZeroStream(new MemoryStream(data), 4096))
            {
                Assert.Equal(90, stream.Seek(-10, SeekOrigin.End));
                var tail = new byte[10];
                Assert.Equal(10, stream.Read(tail, 0, tail.Length));
                Assert.Equal(data.Skip(90).ToArray(), tail);
            }
        }
    }
}
