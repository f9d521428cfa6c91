using System;
using System.Linq;

namespace Lannoto.Providers.Deduplication.Utils
{
    /// <summary>
    /// Finds content-defined cut points in a buffer with a rolling hash over a window of bytes, the
    /// same way the agent splits its transfer blocks, so equal data gives equal blocks.
    /// </summary>
    public class ByteArraySplitter
    {
        /// <summary>
        /// A cut point is where the low 18 hash bits are all zero.
        /// </summary>
        private const int CutPointMask = (1 << 18) - 1;

        private const int SectorSize = 512;

        private readonly uint prime;
        private readonly int windowSize;

        /// <summary>
        /// For each byte value b, b * prime^(windowSize-1), to take the oldest byte out of the hash
        /// when the window slides. Arithmetic wraps modulo 2^32 on purpose.
        /// </summary>
        private readonly uint[] primePowers;

        public int MinBlockSize { get; }

        public int MaxBlockSize { get; }

        public ByteArraySplitter(int minBlockSize, int maxBlockSize, uint prime, int windowSize)
        {
            if (minBlockSize <= windowSize)
                throw new ArgumentOutOfRangeException(nameof(minBlockSize));
            if (maxBlockSize <= minBlockSize)
                throw new ArgumentOutOfRangeException(nameof(maxBlockSize));
            MinBlockSize = minBlockSize;
            MaxBlockSize = maxBlockSize;
            this.prime = prime;
            this.windowSize = windowSize;
            var topPower = Enumerable.Repeat(prime, windowSize - 1).Aggregate(1u, (a, x) => a * x);
            primePowers = Enumerable.Range(0, 256).Select(i => topPower * (uint)i).ToArray();
        }

        /// <summary>
        /// Returns the length of the first block of buffer[0..length): never less than
        /// MinBlockSize, at most length, rounded up to a whole sector where that stays within
        /// length.
        /// </summary>
        public int FindSplitPoint(byte[] buffer, int length)
        {
            if (length <= MinBlockSize)
                return length;

            uint windowHash = 0;
            int pos = MinBlockSize - 1;
            int winBeginPos = MinBlockSize - windowSize - 1;

            // Prime the hash over the window just before the first candidate position.
            for (int i = winBeginPos; i < pos; i++)
            {
                windowHash *= prime;
                windowHash += buffer[i];
            }

            do
            {
                windowHash -= primePowers[buffer[winBeginPos++]];
                windowHash = windowHash * prime + buffer[pos++];
            }
            while (((windowHash & CutPointMask) != 0) && (pos < length));

            int remainder = SectorSize - pos % SectorSize;
            if (remainder != SectorSize && pos + remainder <= length)
                pos += remainder;

            return pos;
        }
    }
}
