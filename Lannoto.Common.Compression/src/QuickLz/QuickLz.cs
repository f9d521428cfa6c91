/*
 * Compress makes one pass over the input, choosing at each position between a literal byte and a
 * match against an earlier position found by hashing the next three bytes into 4096 slots. Between
 * tokens it writes 32-bit control words whose bits say which kind each token is. Expand rebuilds
 * the same hash table from its own output, so a match token carries the slot number and a length
 * but no offset. Both sides must therefore record the same positions in the same order, and the
 * offset and run rules in Compress keep every candidate within what the decoder's lagging table
 * holds.
 */
using System;
using System.IO;

namespace Lannoto.Common.Compression.QuickLz
{
    /// <summary>
    /// QuickLZ level 1 block compression. Every result starts with a 9-byte header: a flags byte,
    /// then the total size and the original size as little-endian 32-bit integers.
    /// </summary>
    public static class QuickLz
    {
        private const int HeaderLength = 9;
        private const int ControlWordLength = 4;
        /// <summary>
        /// Slot count of the hash tables; a hash is 12 bits, the same 12 bits a match token
        /// carries.
        /// </summary>
        private const int HashValues = 4096;
        /// <summary>
        /// Candidates must lie more than this many bytes back, except runs accepted by IsRun,
        /// because Expand's table trails its output by two positions.
        /// </summary>
        private const int MinOffset = 2;
        /// <summary>
        /// With UncompressedEnd this fixes lastMatchStart = length - 11 on both sides; the first
        /// six bytes of a match are compared without a bound check.
        /// </summary>
        private const int UnconditionalMatchLength = 6;
        /// <summary>
        /// Matches stop at least this many bytes before the end, so the byte after a match still
        /// has three readable bytes for the next fetch.
        /// </summary>
        private const int UncompressedEnd = 4;
        private const int MaxMatchLength = 255;

        private const byte FlagCompressed = 0x01;
        private const byte FlagLongHeader = 0x02;
        /// <summary>
        /// Bits 2-3 hold the level; Decompress accepts only the value 1 there.
        /// </summary>
        private const byte FlagLevel1 = 1 << 2;
        private const byte FlagMarker = 0x40;

        /// <summary>
        /// Compresses source. Data that would not shrink is stored as it is behind the header.
        /// </summary>
        /// <param name="source">The data to compress</param>
        /// <param name="level">The compression level; only 1 is supported</param>
        public static byte[] Compress(byte[] source, int level)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            if (level != 1)
                throw new ArgumentOutOfRangeException(nameof(level), level, "Only QuickLZ level 1 is supported");

            int length = source.Length;
            // For example 89 for 100 bytes; below 11 bytes it is negative, the match loop never
            // runs and every byte is a literal.
            int lastMatchStart = length - UnconditionalMatchLength - UncompressedEnd - 1;

            // Worst case: every byte a literal, plus one control word per 31 tokens.
            byte[] destination = new byte[HeaderLength + length + (length / 31 + 2) * ControlWordLength];
            // hashTable holds the latest position per slot and cacheTable the three bytes found
            // there, so an equal cache value means the candidate's first three bytes match.
            int[] hashTable = new int[HashValues];
            int[] cacheTable = new int[HashValues];
            // Marks slots written at least once; the zeroed tables would otherwise claim that
            // position 0 holds three zero bytes.
            bool[] hashUsed = new bool[HashValues];

            int src = 0;
            int controlPos = HeaderLength;
            int dst = HeaderLength + ControlWordLength;
            // The top bit is a sentinel; when it reaches bit 0 the word holds 31 tokens.
            uint control = 0x80000000;
            int literals = 0;
            int fetch = 0;

            if (src <= lastMatchStart)
                fetch = source[0] | (source[1] << 8) | (source[2] << 16);

            while (src <= lastMatchStart)
            {
                // Bit 0 set means the sentinel has been shifted down 31 times and the word is
                // full. It is written with the sentinel dropped, the tokens in bits 0-30 and bit
                // 31 set as the decoder's sentinel, and four new bytes are reserved. Store test
                // example: at src 1000 of 1800 bytes, more than 969 output bytes means storing.
                if ((control & 1) == 1)
                {
                    // Past the middle with less than 1/32 saved, storing is cheaper.
                    if (src > length >> 1 && dst > src - (src >> 5))
                        return Store(source);

                    WriteUInt32(destination, controlPos, (control >> 1) | 0x80000000);
                    controlPos = dst;
                    dst += ControlWordLength;
                    control = 0x80000000;
                }

                // For example fetch 0x123456 gives (0x123 ^ 0x123456) & 0xFFF = 0x575.
                int hash = ((fetch >> 12) ^ fetch) & (HashValues - 1);
                int candidate = hashTable[hash];
                // Read before overwriting: the slot takes the current position whether or not it
                // matches, just as Expand records every token start.
                bool sameBytes = cacheTable[hash] == fetch;
                cacheTable[hash] = fetch;
                hashTable[hash] = src;

                // A hash collision with different bytes, an unused slot, or a candidate one or two
                // bytes back that is not a run falls through to a literal.
                if (sameBytes && hashUsed[hash] && (src - candidate > MinOffset || IsRun(source, src, candidate, literals)))
                {
                    // A match is sent as the hash slot; the decompressor keeps the same table.
                    control = (control >> 1) | 0x80000000;
                    if (source[candidate + 3] != source[src + 3])
                    {
                        // Short form with length code 1 (Expand adds 2, giving 3); the upper 12
                        // bits are the slot, written little-endian.
                        int token = 1 | (hash << 4);
                        destination[dst] = (byte)token;
                        destination[dst + 1] = (byte)(token >> 8);
                        src += 3;
                        dst += 2;
                    }
                    else
                    {
                        int start = src;
                        // At most 255, and ending at least four bytes before the end; since src <=
                        // length - 11 this is at least 7, so the unconditional compares stay
                        // within it.
                        int remaining = Math.Min(MaxMatchLength, length - UncompressedEnd - src);
                        src += 4;
                        if (source[candidate + src - start] == source[src])
                        {
                            src++;
                            if (source[candidate + src - start] == source[src])
                            {
                                src++;
                                while (src - start < remaining && source[candidate + src - start] == source[src])
                                    src++;
                            }
                        }

                        int matchLength = src - start;
                        // Lengths 4 to 17 fit two bytes: length 10 in slot 0xABC gives token
                        // 0xABC8, bytes C8 AB. Longer ones take the three-byte form.
                        if (matchLength < 18)
                        {
                            int token = (matchLength - 2) | (hash << 4);
                            destination[dst] = (byte)token;
                            destination[dst + 1] = (byte)(token >> 8);
                            dst += 2;
                        }
                        else
                        {
                            // Long form: low nibble 0 marks it, the slot fills the other 12 bits,
                            // and the third byte holds the length, 18 to 255.
                            destination[dst] = (byte)(hash << 4);
                            destination[dst + 1] = (byte)(hash >> 4);
                            destination[dst + 2] = (byte)matchLength;
                            dst += 3;
                        }
                    }

                    // The match's interior positions are never hashed; Expand skips them the same
                    // way.
                    fetch = source[src] | (source[src + 1] << 8) | (source[src + 2] << 16);
                    literals = 0;
                }
                else
                {
                    literals++;
                    hashUsed[hash] = true;
                    destination[dst++] = source[src++];
                    control >>= 1;
                    // Shifts out the consumed byte and brings in the one two ahead; src + 2 stays
                    // below length because src <= lastMatchStart + 1.
                    fetch = ((fetch >> 8) & 0xffff) | (source[src + 2] << 16);
                }
            }

            // The last bytes are always literals.
            while (src < length)
            {
                if ((control & 1) == 1)
                {
                    WriteUInt32(destination, controlPos, (control >> 1) | 0x80000000);
                    controlPos = dst;
                    dst += ControlWordLength;
                    control = 0x80000000;
                }

                destination[dst++] = source[src++];
                control >>= 1;
            }

            // The sentinel is the lowest set bit; sliding it to bit 0 makes a partly filled word
            // start its tokens at bit 0, like a full one.
            while ((control & 1) != 1)
                control >>= 1;
            WriteUInt32(destination, controlPos, (control >> 1) | 0x80000000);

            // Compressed output must be strictly shorter than the stored form. Input without any
            // match always fails here, since its control words alone add at least four bytes:
            // empty input reaches 13 against 9.
            if (dst >= HeaderLength + length)
                return Store(source);

            WriteHeader(destination, true, dst, length);
            Array.Resize(ref destination, dst);
            return destination;
        }

        /// <summary>
        /// Restores data made by Compress; the header gives the original size.
        /// </summary>
        /// <exception cref="InvalidDataException">The data is not whole, valid QuickLZ level 1 data</exception>
        public static byte[] Decompress(byte[] source)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            if (source.Length < HeaderLength)
                throw new InvalidDataException("QuickLZ data is shorter than its header");

            byte flags = source[0];
            // Bits 1 and 6 must be set and bits 2-3 must equal 1, so both 0x46 (stored) and 0x47
            // (compressed) pass.
            if ((flags & (FlagLongHeader | FlagMarker)) != (FlagLongHeader | FlagMarker) || ((flags >> 2) & 3) != 1)
                throw new InvalidDataException($"Unknown QuickLZ header flags 0x{flags:X2}");

            int totalSize = ReadInt32(source, 1);
            int size = ReadInt32(source, 5);
            // Sizes of 2^31 or more read back negative, so they fail these checks.
            if (totalSize != source.Length || size < 0)
                throw new InvalidDataException($"QuickLZ header says {totalSize} bytes holding {size}, but {source.Length} bytes were given");

            if ((flags & FlagCompressed) == 0)
            {
                if (size != source.Length - HeaderLength)
                    throw new InvalidDataException($"Stored QuickLZ data holds {source.Length - HeaderLength} bytes, header says {size}");
                byte[] stored = new byte[size];
                Buffer.BlockCopy(source, HeaderLength, stored, 0, size);
                return stored;
            }

            // Expand does no bounds checks of its own, so truncated or damaged input shows up as
            // IndexOutOfRangeException.
            try
            {
                return Expand(source, size);
            }
            catch (IndexOutOfRangeException ex)
            {
                throw new InvalidDataException("QuickLZ data is corrupt", ex);
            }
        }

        private static byte[] Expand(byte[] source, int size)
        {
            byte[] destination = new byte[size];
            int[] hashTable = new int[HashValues];
            // Up to this bound the decoder follows the control bits; past it every token is a
            // literal.
            int lastMatchStart = size - UnconditionalMatchLength - UncompressedEnd - 1;

            int src = HeaderLength;
            int dst = 0;
            // Positions up to here are in the hash table, lagging the output as in Compress.
            int lastHashed = -1;
            // 1 is a bare sentinel, so the first pass reads a control word.
            uint control = 1;
            int fetch = 0;

            while (true)
            {
                if (control == 1)
                {
                    control = ReadUInt32(source, src);
                    src += ControlWordLength;
                    if (dst <= lastMatchStart)
                        fetch = source[src] | (source[src + 1] << 8) | (source[src + 2] << 16);
                }

                if ((control & 1) == 1)
                {
                    control >>= 1;
                    // The slot is looked up before the table catches up with the bytes this match
                    // writes.
                    int offset = hashTable[(fetch >> 4) & 0xfff];
                    int matchLength;
                    // Nonzero low nibble: two-byte token of length nibble + 2 (3 to 17). Zero:
                    // three-byte token whose third byte is the length.
                    if ((fetch & 0xf) != 0)
                    {
                        matchLength = (fetch & 0xf) + 2;
                        src += 2;
                    }
                    else
                    {
                        matchLength = source[src + 2];
                        src += 3;
                    }

                    // Byte by byte, since a match may overlap the bytes it produces.
                    for (int i = 0; i < matchLength; i++)
                        destination[dst + i] = destination[offset + i];
                    dst += matchLength;

                    // Hashes every position from lastHashed + 1 through the match start, rolling
                    // fetch over the output, so the table now holds what Compress's held after it
                    // recorded this match.
                    int matchStart = dst - matchLength;
                    fetch = destination[lastHashed + 1] | (destination[lastHashed + 2] << 8) | (destination[lastHashed + 3] << 16);
                    while (lastHashed < matchStart)
                    {
                        lastHashed++;
                        hashTable[((fetch >> 12) ^ fetch) & (HashValues - 1)] = lastHashed;
                        fetch = ((fetch >> 8) & 0xffff) | (destination[lastHashed + 3] << 16);
                    }

                    fetch = source[src] | (source[src + 1] << 8) | (source[src + 2] << 16);
                    lastHashed = dst - 1;
                }
                else if (dst <= lastMatchStart)
                {
                    destination[dst++] = source[src++];
                    control >>= 1;
                    // Only positions whose three bytes are all written get hashed, so the table
                    // trails the output by two; this lag is why Compress needs candidates three
                    // bytes back.
                    while (lastHashed < dst - 3)
                    {
                        lastHashed++;
                        int hashed = destination[lastHashed] | (destination[lastHashed + 1] << 8) | (destination[lastHashed + 2] << 16);
                        hashTable[((hashed >> 12) ^ hashed) & (HashValues - 1)] = lastHashed;
                    }

                    fetch = ((fetch >> 8) & 0xffff) | (source[src + 2] << 16);
                }
                else
                {
                    // Only literals remain, so control bits are not tested: after every 31
                    // literals the next control word is skipped.
                    while (dst < size)
                    {
                        if (control == 1)
                        {
                            src += ControlWordLength;
                            control = 0x80000000;
                        }

                        destination[dst++] = source[src++];
                        control >>= 1;
                    }

                    if (src != source.Length)
                        throw new InvalidDataException($"QuickLZ data has {source.Length - src} bytes after its end");
                    return destination;
                }
            }
        }

        /// <summary>
        /// A run of one byte value: the match may start one byte back and overlap itself.
        /// </summary>
        private static bool IsRun(byte[] source, int src, int candidate, int literals)
        {
            byte b = source[src];
            // Expand lacks the candidate one byte back but holds one three bytes back with the
            // same bytes; within a run of one value both copies give the same output, which these
            // checks ensure.
            return src == candidate + 1 && literals >= 3 && src > 3
                && b == source[src - 3] && b == source[src - 2] && b == source[src - 1]
                && b == source[src + 1] && b == source[src + 2];
        }

        /// <summary>
        /// Frames source uncompressed behind the header, as Compress does with data that would not
        /// shrink; Decompress reads it back.
        /// </summary>
        public static byte[] Store(byte[] source)
        {
            byte[] destination = new byte[HeaderLength + source.Length];
            WriteHeader(destination, false, destination.Length, source.Length);
            Buffer.BlockCopy(source, 0, destination, HeaderLength, source.Length);
            return destination;
        }

        private static void WriteHeader(byte[] destination, bool compressed, int totalSize, int size)
        {
            // 0x46, plus 0x01 when compressed.
            destination[0] = (byte)(FlagMarker | FlagLevel1 | FlagLongHeader | (compressed ? FlagCompressed : 0));
            WriteUInt32(destination, 1, (uint)totalSize);
            WriteUInt32(destination, 5, (uint)size);
        }

        private static void WriteUInt32(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
            buffer[offset + 2] = (byte)(value >> 16);
            buffer[offset + 3] = (byte)(value >> 24);
        }

        private static uint ReadUInt32(byte[] buffer, int offset)
        {
            return (uint)(buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16) | (buffer[offset + 3] << 24));
        }

        private static int ReadInt32(byte[] buffer, int offset)
        {
            return (int)ReadUInt32(buffer, offset);
        }
    }
}
