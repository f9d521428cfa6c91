/*
 * Holds RSA parameters and serializes the public part as a 520-byte record: the 512-byte modulus
 * followed by the exponent right-aligned in 8 bytes. The protected constructor lets the
 * private-key subclass reuse the parameters with a larger record size. Equality and hashing look
 * only at modulus and exponent, so a full key record equals the public record of the same key.
 * This is how a private key is matched to a header.
 */
using System;
using System.Security.Cryptography;
using Lannoto.Common.Core.Collections;
using Lannoto.Providers.CoreStuff;

namespace Lannoto.Providers.Scrambling
{
    public class RSAPublicKey4096Record : FixedSizeRecord, IEquatable<RSAPublicKey4096Record>
    {
        public const int ModulusSize = Defines.RSAKeySizeBytes;
        public const int ExponentMaxSize = 8;
        public const int PublicKeyRecordSize = ModulusSize + ExponentMaxSize;

        /// <summary>
        /// Shared with RSAKey4096Record, which fills in the private fields.
        /// </summary>
        protected RSAParameters _parameters;

        protected RSAPublicKey4096Record(int recordSize, RSAParameters parameters) : base(recordSize)
        {
            _parameters = parameters;
        }

        public RSAPublicKey4096Record(RSAParameters parameters) : this(PublicKeyRecordSize, parameters)
        {
        }

        public RSAPublicKey4096Record() : this(PublicKeyRecordSize, new RSAParameters())
        {
        }

        public RSAPublicKey4096Record(RSA rsa) : this(rsa.ExportParameters(false))
        {
        }

        public override void Validate()
        {
            ValidateNonNullBuffer(_parameters.Modulus, ModulusSize, nameof(_parameters.Modulus));
            // The exponent may be 1 to 8 bytes, since ReadFrom strips leading zeros.
            ValidateNonNullBuffer(_parameters.Exponent, 1, ExponentMaxSize, nameof(_parameters.Exponent));
        }

        public override void ReadFrom(ref MemoryReader reader)
        {
            // Replaces the whole structure, so private fields from an earlier state are cleared.
            _parameters = new RSAParameters();
            _parameters.Modulus = reader.ReadMemory(ModulusSize).ToArray();
            var expMemory = reader.ReadMemory(ExponentMaxSize);
            var zeroCount = 0;
            // Counts leading zero bytes. For example, 00 00 00 00 00 01 00 01 gives zeroCount 5
            // and Exponent {01, 00, 01}. An all-zero field throws FormatException.
            while (zeroCount < expMemory.Length && expMemory[zeroCount] == 0)
                ++zeroCount;
            if (zeroCount == expMemory.Length)
                throw new FormatException("Exponent is 0");
            _parameters.Exponent = expMemory.Slice(zeroCount).ToArray();
        }

        public void WritePublicKeyTo(ref MemoryWriter writer)
        {
            writer.Write(_parameters.Modulus);
            // Left-pads the exponent with zeros to 8 bytes, the inverse of the stripping in
            // ReadFrom.
            writer.Fill(ExponentMaxSize - _parameters.Exponent.Length, 0);
            writer.Write(_parameters.Exponent);
        }

        public override void WriteTo(ref MemoryWriter writer)
        {
            WritePublicKeyTo(ref writer);
        }

        public byte[] PublicKey
        {
            get
            {
                // Serializes only modulus and exponent, even on a full key record.
                var array = new byte[PublicKeyRecordSize];
                var writer = new MemoryWriter(array);
                WritePublicKeyTo(ref writer);
                return array;
            }
        }

        public string PublicKeyHex => ByteArray.ToHexString(PublicKey);

        public RSAParameters Parameters => _parameters;

        /// <summary>
        /// Only null checks; lengths are checked by Validate.
        /// </summary>
        public bool HasPublicKey => _parameters.Modulus != null && _parameters.Exponent != null;

        public bool HasPrivateKey => _parameters.D != null &&
                                     _parameters.P != null && _parameters.Q != null &&
                                     _parameters.DP != null && _parameters.DQ != null &&
                                     _parameters.InverseQ != null;

        /// <summary>
        /// Compares only the public fields, so a private key record and the public record of the
        /// same key are equal.
        /// </summary>
        public bool Equals(RSAPublicKey4096Record other)
        {
            if (ReferenceEquals(this, other))
                return true;
            if (other == null)
                return false;
            return
                ByteArray.EqualityComparer.Equals(_parameters.Modulus, other._parameters.Modulus) &&
                ByteArray.EqualityComparer.Equals(_parameters.Exponent, other._parameters.Exponent);
        }

        /// <summary>
        /// Built from the same two fields as Equals, so equal records hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(
                ByteArray.EqualityComparer.GetHashCode(_parameters.Modulus),
                ByteArray.EqualityComparer.GetHashCode(_parameters.Exponent));
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as RSAPublicKey4096Record);
        }

        public override string ToString()
        {
            return PublicKeyHex;
        }

        public RSA CreateRSA()
        {
            // Returns a new RSA instance built from the stored parameters; the caller disposes it.
            return RSA.Create(_parameters);
        }

        public static implicit operator RSAParameters(RSAPublicKey4096Record record)
        {
            return record.Parameters;
        }
    }
}
