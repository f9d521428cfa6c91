/*
 * Wraps another fixed-size record so that its bytes are followed by a hash of them, which makes
 * the total size the inner size plus the hash length. Writing serializes the inner record and then
 * appends the digest of exactly that region. Reading parses the inner record, recomputes the
 * digest over the bytes it consumed, and throws FormatException when the two differ. Each read or
 * write creates and disposes its own hasher.
 */
using System;
using System.Security.Cryptography;
using Lannoto.Common.Core.Collections;
using Lannoto.Providers.CoreStuff;

namespace Lannoto.Providers.Scrambling
{
    public class FixedSizeHashedRecord : FixedSizeRecord
    {
        protected readonly FixedSizeRecord InnerRecord;
        public readonly int HashSize;
        private readonly Func<HashAlgorithm> _hasherFactory;

        /// <summary>
        /// The hash length has to be known before the base constructor runs, so it is worked out
        /// statically from the factory; for example, a 512-bit hasher adds 64 bytes, turning a
        /// 100-byte inner record into a 164-byte one.
        /// </summary>
        public FixedSizeHashedRecord(FixedSizeRecord innerRecord, Func<HashAlgorithm> hasherFactory) : 
            base(innerRecord.RecordSize + GetHashSizeInBytes(hasherFactory))
        {
            InnerRecord = innerRecord;
            _hasherFactory = hasherFactory ?? new Func<HashAlgorithm>(SHA256.Create);
            HashSize = RecordSize - innerRecord.RecordSize;
        }

        public FixedSizeHashedRecord(FixedSizeRecord innerRecord) :
            this(innerRecord, null)
        {
        }

        private static int GetHashSizeInBytes(Func<HashAlgorithm> hasherFactory)
        {
            // A null factory, or a delegate to SHA256.Create, takes the header's fixed hash size
            // without creating a hasher; two delegates to the same static method compare equal.
            if (hasherFactory == null || hasherFactory == new Func<HashAlgorithm>(SHA256.Create))
            {
                return ScrambledHeader.ScrambledHeaderHashSize;
            }
            else
            {
                using (var hasher = hasherFactory())
                    return hasher.HashSize / 8;
            }
        }

        public override void ReadFrom(ref MemoryReader reader)
        {
            var offset = reader.Position;
            InnerRecord.ReadFrom(ref reader);
            using (var hasher = _hasherFactory())
            {
                // The hashed region runs from where the inner record started to where its read
                // stopped.
                var hashedData = reader.Buffer.Slice(offset, reader.Position - offset).ToArray();
                var actualHash = hasher.ComputeHash(hashedData);
                // The stored hash must come directly after the inner record, which is where
                // WriteTo puts it.
                var hash = reader.ReadMemory(HashSize);
                if (!hash.SequenceEqual(actualHash))
                    throw new FormatException("Hash mismatch: "+ByteArray.ToHexString(actualHash)+" instead of expected "+ByteArray.ToHexString(hash.ToArray()));
            }
        }

        public override void WriteTo(ref MemoryWriter writer)
        {
            var offset = writer.Position;
            InnerRecord.WriteTo(ref writer);
            using (var hasher = _hasherFactory())
            {
                var hash = hasher.ComputeHash(writer.Buffer.Slice(offset, writer.Position - offset).ToArray());
                writer.Write(hash);
            }
        }
    }
}
