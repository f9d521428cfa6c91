/*
 * Full 4096-bit RSA key record. It holds the public modulus and padded exponent from the base,
 * followed by D (512 bytes) and P, Q, DP, DQ and InverseQ (256 bytes each). ReadFrom and WriteTo
 * call the base first so the public part leads. Validate checks that every private parameter is
 * present with its exact length.
 */
using System.IO;
using System.Security.Cryptography;
using Lannoto.Providers.CoreStuff;

namespace Lannoto.Providers.Scrambling
{
    public sealed class RSAKey4096Record : RSAPublicKey4096Record
    {
        public const int DSize = Defines.RSAKeySizeBytes;
        public const int PSize = Defines.RSAKeySizeBytes / 2;
        public const int QSize = Defines.RSAKeySizeBytes / 2;
        public const int DPSize = Defines.RSAKeySizeBytes / 2;
        public const int DQSize = Defines.RSAKeySizeBytes / 2;
        public const int InverseQSize = Defines.RSAKeySizeBytes / 2;
        /// <summary>
        /// 520 + 512 + 5 × 256 = 2312 bytes.
        /// </summary>
        public const int KeyRecordSize = PublicKeyRecordSize +
                                         DSize + PSize + QSize +
                                         DPSize + DQSize + InverseQSize;

        public RSAKey4096Record(RSAParameters parameters) : 
            base(KeyRecordSize, parameters)
        {
        }

        /// <summary>
        /// Empty parameters, to be filled by ReadFrom.
        /// </summary>
        public RSAKey4096Record() : this(new RSAParameters())
        {
        }

        /// <summary>
        /// Exports the private parameters as well as the public ones.
        /// </summary>
        public RSAKey4096Record(RSA rsa) : this(rsa.ExportParameters(true))
        {
        }

        public static RSAKey4096Record Generate()
        {
            // 4096 bits matches Defines.RSAKeySizeBits. Validate confirms the exported lengths fit
            // the record, and the RSA instance is disposed because the record keeps only the
            // exported parameters.
            using (var rsa = RSA.Create(4096))
            {
                var generated = new RSAKey4096Record(rsa);
                generated.Validate();
                return generated;
            }
        }

        public override void Validate()
        {
            base.Validate();
            ValidateNonNullBuffer(_parameters.D, DSize, nameof(_parameters.D));
            ValidateNonNullBuffer(_parameters.P, PSize, nameof(_parameters.P));
            ValidateNonNullBuffer(_parameters.Q, QSize, nameof(_parameters.Q));
            ValidateNonNullBuffer(_parameters.DP, DPSize, nameof(_parameters.DP));
            ValidateNonNullBuffer(_parameters.DQ, DQSize, nameof(_parameters.DQ));
            ValidateNonNullBuffer(_parameters.InverseQ, InverseQSize, nameof(_parameters.InverseQ));
        }

        public override void ReadFrom(ref MemoryReader reader)
        {
            // The base ReadFrom resets all parameters first, so the private fields below are
            // filled into a fresh structure.
            base.ReadFrom(ref reader);
            _parameters.D = reader.ReadMemory(DSize).ToArray();
            _parameters.P = reader.ReadMemory(PSize).ToArray();
            _parameters.Q = reader.ReadMemory(QSize).ToArray();
            _parameters.DP = reader.ReadMemory(DPSize).ToArray();
            _parameters.DQ = reader.ReadMemory(DQSize).ToArray();
            _parameters.InverseQ = reader.ReadMemory(InverseQSize).ToArray();
        }

        public override void WriteTo(ref MemoryWriter writer)
        {
            base.WriteTo(ref writer);
            // Fields are written at their actual lengths, so Validate is what guarantees they add
            // up to KeyRecordSize.
            writer.Write(_parameters.D);
            writer.Write(_parameters.P);
            writer.Write(_parameters.Q);
            writer.Write(_parameters.DP);
            writer.Write(_parameters.DQ);
            writer.Write(_parameters.InverseQ);
        }
    }
}
