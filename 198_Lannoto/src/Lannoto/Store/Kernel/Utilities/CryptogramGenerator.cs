using System;
using System.Security.Cryptography;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Encryption;

namespace Lannoto.Store.Kernel.Utilities
{
    public class CryptogramGenerator
    {
        /// <summary>
        /// Three 16-byte blocks: folded hash 1, folded hash 2, then the folded integrity hash.
        /// </summary>
        private const int _cryptogramLength = 48;
        private readonly EncryptionKey _encryptionKey;

        public CryptogramGenerator(EncryptionKey encryptionKey)
        {
            _encryptionKey = encryptionKey;
        }

        public byte[] GenerateCryptogram(byte[] dataHash1, byte[] dataHash2)
        {
            // Each input is folded to 16 bytes, so its length must be 16 times a power of two.
            dataHash1 = Fold(dataHash1);
            dataHash2 = Fold(dataHash2);
            byte[] integrityHash;
            using (var integrityHashAlgo = HashAlgorithmHelpers.CreateHashAlgorithm(HashAlgorithmType.SHA256))
            {
                // hash all combined data
                integrityHashAlgo.TransformBlock(dataHash1, 0, dataHash1.Length, null, 0);
                integrityHashAlgo.TransformFinalBlock(dataHash2, 0, dataHash2.Length);
                integrityHash = integrityHashAlgo.Hash;
            }
            // The 32-byte SHA-256 result folds once into 16 bytes.
            integrityHash = Fold(integrityHash);

            using (var encryptionAlgo = _encryptionKey.CreateAlgorithm())
            {
                // Without padding each encrypted block is exactly its input size, giving 48 bytes
                // in total.
                encryptionAlgo.Padding = PaddingMode.None;      // we want fixed size cryptograms; we control the size of the data to encrypt, and we already computed an integrity hash
                using (var encryptor = encryptionAlgo.CreateEncryptor())
                {
                    var cryptogram = new byte[_cryptogramLength];
                    var hashBlockSize1 = encryptor.TransformBlock(dataHash1, 0, dataHash1.Length, cryptogram, 0);
                    // hashBlockSize1 is normally 16, but the cipher may hold a block back, so
                    // offsets use the returned counts.
                    var hashBlockSize = hashBlockSize1 + encryptor.TransformBlock(dataHash2, 0, dataHash2.Length, cryptogram, hashBlockSize1);
                    var encryptedIntegrityHash = encryptor.TransformFinalBlock(integrityHash, 0, integrityHash.Length);
                    Buffer.BlockCopy(encryptedIntegrityHash, 0, cryptogram, hashBlockSize, encryptedIntegrityHash.Length);
                    return cryptogram;
                }
            }
        }

        /// <summary>
        /// Either data hash may be null to skip that comparison; the integrity block is always
        /// checked.
        /// </summary>
        public void ValidateCryptogram(byte[] cryptogram, byte[] dataHash1, byte[] dataHash2)      // pass null to skip validation
        {
            if (cryptogram == null) throw new ArgumentNullException(nameof(cryptogram));
            if (cryptogram.Length != _cryptogramLength)
                throw new ArgumentException($"Incorrect cryptogram length. Expected: {_cryptogramLength}, actual: {cryptogram.Length}");

            // decrypt
            byte[] decryptedCryptogram = null;
            using (var algo = _encryptionKey.CreateAlgorithm())
            {
                algo.Padding = PaddingMode.None;      // we want fixed size cryptograms; we control the size of the data to encrypt, and we already computed an integrity hash
                using (var decryptor = algo.CreateDecryptor())
                {
                    // The whole 48 bytes are decrypted in a single call, matching the single
                    // encryptor used to build them.
                    decryptedCryptogram = decryptor.TransformFinalBlock(cryptogram, 0, cryptogram.Length);
                }
            }

            if (decryptedCryptogram.Length != _cryptogramLength)
                throw new ArgumentException($"Incorrect decrypted cryptogram length. Expected: {_cryptogramLength}, actual: {decryptedCryptogram.Length}");

            // compute integrity hash
            byte[] integrityHash;
            using (var integrityHashAlgo = HashAlgorithmHelpers.CreateHashAlgorithm(HashAlgorithmType.SHA256))   // other hash types are unsecure
            {
                // blocks 0 and 1 are the incoming data. last block (2) is the integrity hash
                integrityHashAlgo.TransformFinalBlock(decryptedCryptogram, 0, CryptogramGenerator._cryptogramLength - 16);       // exclude integrity hash part of the cryptogram from the computed integrity hash
                integrityHash = integrityHashAlgo.Hash;
            }
            integrityHash = Fold(integrityHash);

            // validate hashed data
            if (!ByteArray.Instance.Equals(decryptedCryptogram, CryptogramGenerator._cryptogramLength - 16, integrityHash, 0, 16))
                throw new ArgumentException("Incorrect cryptogram data");

            if (dataHash1 != null)
            {
                dataHash1 = Fold(dataHash1);
                if (!ByteArray.Instance.Equals(decryptedCryptogram, 0, dataHash1, 0, 16))
                    throw new ArgumentException("Incorrect cryptogram data hash 1");
            }

            if (dataHash2 != null)
            {
                dataHash2 = Fold(dataHash2);
                if (!ByteArray.Instance.Equals(decryptedCryptogram, 16, dataHash2, 0, 16))
                    throw new ArgumentException("Incorrect cryptogram data hash 2");
            }
        }

        /// <summary>
        /// Reduces number of bytes by doing XOR
        /// algorithm is to take the array's lower part and XOR it with the higher part. Repeat until we have a size that matches our needs; currently 16 bytes
        /// </summary>
        private byte[] Fold(byte[] hash)
        {
            // Each pass XORs the upper half onto the lower, e.g. 64 to 32 to 16 bytes.
            int origSize = hash.Length;

            while (hash.Length > 16)
            {
                if (hash.Length % 2 == 1)
                    throw new ArgumentException($"Length {origSize} is not a power of 2");

                var temp = new byte[hash.Length / 2];
                for (int i = 0; i < temp.Length; i++)
                {
                    temp[i] = (byte)(hash[i] ^ hash[i + temp.Length]);
                }
                hash = temp;
            }

            // Also rejects inputs shorter than 16 bytes, and lengths such as 24 that halve to an
            // odd size above 16.
            if (hash.Length != 16)
                throw new ArgumentException($"Length {origSize} is not a power of 2");
            return hash;
        }
    }
}
