/*
 * Opens the package once and returns it in order, one chunk per GetNextBytes call, until a read
 * yields no bytes; Dispose closes the file.
 */
using System.IO;
using Lannoto.Contracts.Interfaces.ErrorReport;

namespace Lannoto.Providers.ErrorReport.FileTransfer
{
    /// <summary>
    /// Reads a finished report package from the start in chunks of a fixed size; null marks the end.
    /// </summary>
    public class ChunkTransfer : IChunkTransfer
    {
        private readonly FileStream stream;
        private readonly int chunkSize;

        public ChunkTransfer(string filePath, int chunkSize)
        {
            this.stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            this.chunkSize = chunkSize;
        }

        public byte[] GetNextBytes()
        {
            // A fresh array is made on each call, so earlier chunks stay intact; a 5 MiB file read
            // in 2 MiB chunks yields 2, 2 and 1 MiB, then null.
            var buffer = new byte[chunkSize];
            int read = stream.Read(buffer, 0, buffer.Length);
            if (read == 0)
            {
                return null;
            }

            // The chunk is trimmed to a copy whose length is exactly the number of bytes read.
            if (read < buffer.Length)
            {
                var last = new byte[read];
                System.Buffer.BlockCopy(buffer, 0, last, 0, read);
                return last;
            }

            return buffer;
        }

        public void Dispose()
        {
            stream.Dispose();
        }
    }
}
