using System;
using System.IO;
using System.Security.Cryptography;

namespace Lannoto.Store.Kernel.Utilities
{
    /// <summary>
    /// Creates the hash algorithm a <see cref="HashAlgorithmType"/> names and computes hashes with
    /// it. Without a type the algorithm is MD5, the checksum a store upload (PPFStatisticsManager's)
    /// hands the location, and a hash is SHA-256.
    /// </summary>
    public static class HashAlgorithmHelpers
    {
        public static HashAlgorithm CreateHashAlgorithm(HashAlgorithmType type = HashAlgorithmType.MD5)
        {
            switch (type)
            {
                case HashAlgorithmType.SHA256:
                    return SHA256.Create();
                case HashAlgorithmType.MD5:
                    return MD5.Create();
                case HashAlgorithmType.SHA1:
                    return SHA1.Create();
                default:
                    throw new NotSupportedException($"Hash algorithm {type} not supported");
            }
        }

        public static byte[] ComputeHash(byte[] buffer, int offset, int count, HashAlgorithmType type = HashAlgorithmType.SHA256)
        {
            using (var hashAlgorithm = CreateHashAlgorithm(type))
            {
                return hashAlgorithm.ComputeHash(buffer, offset, count);
            }
        }

        /// <summary>
        /// Hashes the stream from its position to its end; with resetPosition the stream is then
        /// put back where it was, so it can still be read in full.
        /// </summary>
        public static byte[] ComputeHash(Stream stream, HashAlgorithmType type, bool resetPosition)
        {
            long position = resetPosition ? stream.Position : 0;
            using (var hashAlgorithm = CreateHashAlgorithm(type))
            {
                var hash = hashAlgorithm.ComputeHash(stream);
                if (resetPosition)
                    stream.Position = position;
                return hash;
            }
        }
    }
}
