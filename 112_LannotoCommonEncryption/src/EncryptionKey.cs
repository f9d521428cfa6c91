/*
 * Holds a symmetric key and IV for an algorithm picked by EncryptionAlgorithm, builds configured
 * cipher instances from them, and derives a 64-bit key check value to confirm a key without
 * revealing it. The Create factories map an algorithm id to a concrete subclass, taking either raw
 * key bytes or a PBKDF2 stream from CreateStrongPassword. Subclasses supply the cipher and the
 * fixed block that the check value encrypts. Clear or Dispose wipes the key.
 */
using System;
using System.Security.Cryptography;

namespace Lannoto.Common.Encryption
{
    public abstract class EncryptionKey : IDisposable
    {
        /// <summary>
        /// generate initial key check value block.
        /// first 64bit of block encrypted with available options will produce key check value.
        /// </summary>
        protected abstract byte[] KcvBlock { get; }

        protected abstract SymmetricAlgorithm CreateAlgorithmInternal();

        public readonly EncryptionAlgorithm AlgorithmId;
        /// <summary>
        /// Holds the caller's own array when one is passed in, so Clear also zeroes that array;
        /// only a generated key is private to this object.
        /// </summary>
        private byte[] key;
        public byte[] Key => key;
        /// <summary>
        /// Allocated once in the constructor to the cipher's IV length; the setter copies into it
        /// and never replaces it, so its length stays fixed.
        /// </summary>
        private readonly byte[] iv;
        public byte[] IV
        {
            get { return iv; }
            set
            {
                if (value == null || value.Length != iv.Length)
                {
                    throw new ArgumentException($"IV size expected to be {iv.Length} not {value?.Length}");
                }

                Buffer.BlockCopy(value, 0, iv, 0, iv.Length);
            }
        }

        protected EncryptionKey(SymmetricAlgorithm algo, byte[] encKey, byte[] encIv, EncryptionAlgorithm algorithmId)
        {
            AlgorithmId = algorithmId;
            // This instance only supplies key and IV sizes and random defaults, then is disposed;
            // CreateAlgorithm builds fresh instances.
            using (algo)
            {
                // KeySize is in bits, so 256 for AES gives 32 bytes.
                var keysize = algo.KeySize / 8;

                if (encKey == null)
                {
                    key = algo.Key;
                }
                else if (encKey.Length == keysize)
                {
                    key = encKey;
                }
                else
                {
                    throw new ArgumentException($"Key size expected to be {keysize} not {encKey.Length}");
                }

                // Must exist before the IV setter runs, because the setter checks against and
                // copies into this buffer; a supplied IV of the wrong length throws here.
                iv = new byte[algo.IV.Length];
                IV = encIv ?? algo.IV;
            }
        }

        public int KeySize => key.Length;

        public int IVSize => iv.Length;

        public SymmetricAlgorithm CreateAlgorithm()
        {
            // Each call returns a new instance the caller must dispose; mode and padding are
            // forced to CBC with PKCS7 whatever the subclass defaults are.
            var algo = CreateAlgorithmInternal();
            algo.Key = key;
            algo.IV = iv;
            algo.Mode = CipherMode.CBC;
            algo.Padding = PaddingMode.PKCS7;
            return algo;
        }

        public static DeriveBytes CreateStrongPassword(string password, byte[] salt, int iterations)
        {
            if (string.IsNullOrEmpty(password))
            {
                throw new ArgumentNullException(nameof(password));
            }

            return new Rfc2898DeriveBytes(password, salt, iterations);
        }

        public static EncryptionKey Create(EncryptionAlgorithm algoId, DeriveBytes strongPassword = null)
        {
            // Enum aliases equal to Aes256 (Strongest, AES256, AES128_CBC) reach the Aes256 case,
            // while AesManaged and BlowfishCtrHmacSha1 throw; None yields null, not a key.
            switch (algoId)
            {
                case EncryptionAlgorithm.None:
                    return null;

                case EncryptionAlgorithm.Aes256:
                    return new EncryptionKeyAes256(strongPassword);

                default:
                    throw new NotSupportedException("Algorithm: " + algoId.ToString());
            }
        }

        public static EncryptionKey Create(EncryptionAlgorithm algoId, string password, byte[] salt, int iterations)
        {
            if (string.IsNullOrEmpty(password))
            {
                throw new ArgumentNullException(nameof(password));
            }

            return Create(algoId, CreateStrongPassword(password, salt, iterations));
        }

        public static EncryptionKey Create(EncryptionAlgorithm algoId, byte[] key, byte[] iv = null)
        {
            switch (algoId)
            {
                case EncryptionAlgorithm.None:
                    return null;

                case EncryptionAlgorithm.Aes256:
                    return new EncryptionKeyAes256(key, iv);

                default:
                    throw new NotSupportedException("Algorithm: " + algoId.ToString());
            }
        }

        private long CreateKcv(byte[] cipher)
        {
            // Reads the first 8 bytes of the ciphertext as a long in the machine's byte order.
            return BitConverter.ToInt64(cipher, 0);
        }

        public long GenerateKeyCheckValue()
        {
            using (var algo = CreateAlgorithm())
            {
                var blocksize = iv.Length;

                // the cipher block does not have padding (it is much more efficient than encode padding block and encrypt it)
                algo.Padding = PaddingMode.None;

                var buf = KcvBlock;

                using (var enc = algo.CreateEncryptor())
                {
                    // With padding off, one 16-byte AES block encrypts to exactly 16 bytes; CBC
                    // mixes the IV into this block, so the same key with another IV gives another
                    // check value.
                    var cipher = enc.TransformFinalBlock(buf, 0, blocksize);
                    return CreateKcv(cipher);
                }
            }
        }

        public bool Check(long keyCheckValue)
        {
            return GenerateKeyCheckValue() == keyCheckValue;
        }

        public void ZeroIv()
        {
            // Makes the check value depend on the key alone, since CBC combines the IV with the
            // first block.
            Array.Clear(iv, 0, iv.Length);
        }

        public void Clear()
        {
            // Calling again does nothing, and the IV is not cleared; after this, KeySize throws
            // because key is null.
            if (key != null)
            {
                Array.Clear(key, 0, key.Length);
                key = null;
            }
        }

        void IDisposable.Dispose()
        {
            Clear();
        }
    }
}
