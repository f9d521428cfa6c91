/*
 * Base for records that serialize to exactly RecordSize bytes. The stream overloads allocate a
 * RecordSize buffer and delegate to the abstract MemoryReader and MemoryWriter methods. Validate
 * is empty here, and the helpers give subclasses uniform size checks that throw FormatException.
 */
using System;
using Lannoto.Common.Utils.IO;
using Lannoto.Providers.CoreStuff;

namespace Lannoto.Providers.Scrambling
{
    /// <summary>
    /// Something that can read and write a fixed size of data, like a header or key file content (without markers or
    /// flags)
    /// </summary>
    public abstract class FixedSizeRecord
    {
        public readonly int RecordSize;

        protected FixedSizeRecord(int recordSize)
        {
            RecordSize = recordSize;
        }

        protected static void ValidateMemory(ReadOnlyMemory<byte> buffer, int minSize, int maxSize, string label)
        {
            // Both bounds are inclusive. When minSize equals maxSize the message names the single
            // expected size; for example, a 10-byte buffer checked against 16 reports "has size 10
            // instead of 16".
            if (buffer.Length < minSize || buffer.Length > maxSize)
            {
                if (minSize == maxSize)
                    throw new FormatException($"{label} has size {buffer.Length} instead of {minSize}");
                throw new FormatException($"{label} has size {buffer.Length} that is not between {minSize} and {maxSize}");
            }
        }

        protected static void ValidateMemory(ReadOnlyMemory<byte> buffer, int expectedSize, string label)
        {
            ValidateMemory(buffer, expectedSize, expectedSize, label);
        }

        protected static void ValidateNonNullBuffer(byte[] buffer, int minSize, int maxSize, string label)
        {
            if (buffer == null)
                throw new FormatException($"{label} is null");
            ValidateMemory(buffer, minSize, maxSize, label);
        }

        protected static void ValidateNonNullBuffer(byte[] buffer, int expectedSize, string label)
        {
            ValidateNonNullBuffer(buffer, expectedSize, expectedSize, label);
        }

        public virtual void Validate()
        {
        }

        public bool ReadFrom(System.IO.Stream stream)
        {
            var buffer = new byte[RecordSize];
            var actualRead = stream.ReadFull(buffer);
            // Zero bytes means a clean end of stream and returns false; a partial record throws
            // EndOfStreamException.
            if (actualRead == 0)
                return false;
            if (actualRead != RecordSize)
                throw new System.IO.EndOfStreamException();
            var memoryReader = new MemoryReader(buffer);
            ReadFrom(ref memoryReader);
            return true;
        }

        public abstract void ReadFrom(ref MemoryReader reader);

        public void WriteTo(System.IO.Stream stream)
        {
            var buffer = new byte[RecordSize];
            var memoryWriter = new MemoryWriter(buffer);
            WriteTo(ref memoryWriter);
            // The whole buffer is written, so bytes a subclass leaves untouched go out as zeros
            // and the output is always RecordSize long.
            stream.Write(buffer, 0, RecordSize);
        }

        public abstract void WriteTo(ref MemoryWriter writer);
    }
}
