using System;
using System.Linq;
using System.Security.Cryptography;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations {
    // Abstract base class for DataVerification Encryption Keys
    public abstract class EncryptionKey : IDisposable {
        ///<summary>We store the algorithm ID so that we can create a new algorithm instance of the same type. Because tihs field is public the property of the same name should be omitted.</summary>
        public readonly EncryptionAlgorithm AlgorithmId;

        ///<summary>
        ///The encryption/decryption key. We keep this private so can control where it's cleared and disposed.
        /// <para>In C#, all arrays are reference types. Hence we can only set its value to null. This causes the garbage collector to swoop in and collect it whenever it is free to do so.</para>
        ///</summary>
        private byte[] key;

        ///<summary>
        ///ReadOnly: The Initialization Vector used in conjunction with some encryption algorithms to try and ensure a random pattern in the cipher text.
        ///<para>Note: This value will typically be set to a value by default by the encryption algorithm itself so no need to set it unless doing a decryption operation using a stored IV.</para>
        ///<para>this value will get overwritten during an encryption operation by the cryptostream.</para>
        ///<para>Should be byte[16] for most algorithms.</para>
        ///</summary>
        private readonly byte[] iv;

        /// <summary>Known plain text block to use when generating an encryption Key Check Value.</summary>
        protected abstract byte[] KcvBlock { get; }

        /// <summary>Creates a symmetric encryption algortihm of the type associated with this encryption key; the caller must dispose the returned object; abstract</summary>
        protected abstract SymmetricAlgorithm CreateAlgorithmInternal();

        /// <summary>
        /// Returns the live array, not a copy, so Clear wipes what callers hold; after Clear it is
        /// null.
        /// </summary>
        public byte[] Key => key;

        /// <summary>
        /// The setter copies into the existing buffer, so the size is fixed once the constructor
        /// runs.
        /// </summary>
        public byte[] IV {
            get {
                return iv;
            }
            set {
                if (value == null || value.Length != iv.Length) {
                    // With a null value this line throws NullReferenceException while building the
                    // message, not ArgumentException.
                    throw new ArgumentException(string.Format("IV size expected to be {0} not {1}", iv.Length, value.Length));
                }
                Buffer.BlockCopy(value, 0, iv, 0, iv.Length);
            }
        }

        /// <summary>Initializes a new instance with the given algorithm.</summary>
        /// <param name="encKey">The key to use, or null to copy a random key from the algorithm</param>
        /// <param name="encIv">The initialization vector to use, or null to copy a random IV from the algorithm</param>
        protected EncryptionKey(SymmetricAlgorithm algo, byte[] encKey, byte[] encIv, EncryptionAlgorithm algorithmId) {
            AlgorithmId = algorithmId;
            // Takes ownership of algo and disposes it, so callers must not reuse the instance they
            // pass.
            using (algo) {
                // KeySize is in bits: 256 bits gives 32 bytes.
                int expectedKeySizeInBytes = algo.KeySize/8;
                if (encKey == null) {
                    key = algo.Key;
                }
                else {
                    if (encKey.Length != expectedKeySizeInBytes) { throw new ArgumentException(string.Format("Key size expected to be {0} not {1}", expectedKeySizeInBytes, encKey.Length)); }
                    this.key = encKey;
                }
                // The IV buffer has to exist before the IV setter runs, since the setter checks
                // its length and copies into it.
                this.iv = new byte[algo.IV.Length];
                this.IV = encIv??algo.IV;
            }
        }

        /// <summary>Size of the key in bytes</summary>
        public int KeySize => key.Length;

        /// <summary>Size of the initialization vector (IV) in bytes</summary>
        public int IVSize => iv.Length;

        /// <summary>Creates a symmetric encryption algorithm that is initialized with this key and the correct IV and algorithm type.</summary>
        public SymmetricAlgorithm CreateAlgorithm() {
            // The caller owns the returned algorithm and must dispose it.
            var algo = CreateAlgorithmInternal();
            algo.Key = key;
            algo.IV = iv;
            return algo;
        }


        /// <summary>Gets the password for the Real and Index data files.</summary>
        public static DeriveBytes CreateStrongPassword(string password, byte[] salt, int iterations) {
            if (string.IsNullOrEmpty(password)) { throw new Exception("ALTERR_ENCKEY_001"); }
            // The caller owns the returned generator; salt and iterations are passed through
            // unchecked.
            return new Rfc2898DeriveBytes(password, salt, iterations);
        }

        /// <summary>
        /// Returns null for None; a null strongPassword gives a random key and IV.
        /// </summary>
        public static EncryptionKey Create(EncryptionAlgorithm algoId, DeriveBytes strongPassword = null) {
            switch (algoId) {
                case EncryptionAlgorithm.None:
                    return null;
                case EncryptionAlgorithm.Aes256:
                    return new EncryptionKeyAes256(strongPassword);
            }
            throw new NotSupportedException("Algorithm: " + algoId.ToString());
        }

        /// <summary>
        /// Creates an encryption key with a password
        /// </summary>
        /// <param name="algoId">The algorithm</param>
        /// <param name="password">The plain text password</param>
        /// <param name="salt">Salt for the key</param>
        /// <param name="iterations">Number of iterations</param>
        public static EncryptionKey Create(EncryptionAlgorithm algoId, string password, byte[] salt, int iterations) {
            // Checked here as well so an empty password fails before anything is built.
            if (string.IsNullOrEmpty(password)) { throw new Exception("ALTERR_ENCKEY_001"); }
            // The derive-bytes instance created here is not disposed by this method.
            return Create(algoId, CreateStrongPassword(password, salt, iterations));
        }
        /// <summary>
        /// Create an encryption key
        /// </summary>
        /// <param name="algoId">The algorithm</param>
        /// <param name="key">The key (pass the actual byte array not encoded in anyway - for our purposes)</param>
        /// <param name="iv">Initialization vector (pass the actual byte array not encoded in anyway - for our purposes)</param>
        public static EncryptionKey Create(EncryptionAlgorithm algoId, byte[] key, byte[] iv = null) {
            switch (algoId) {
                case EncryptionAlgorithm.None:
                    return null;
                case EncryptionAlgorithm.Aes256:
                    return new EncryptionKeyAes256(key, iv);
            }
            throw new NotSupportedException("Algorithm: " + algoId.ToString());
        }

        /// <summary>CreateKcv</summary>
        private long CreateKcv(byte[] cipher) {
            // The KCV is the first 8 bytes of the encrypted block, read as a long in machine byte
            // order.
            return BitConverter.ToInt64(cipher, 0);
        }

        public long GenerateKeyCheckValue() {
            using (var algo = CreateAlgorithm()) {
                // The AES IV length of 16 matches its block size, so it serves as the block size
                // here.
                var blockSize = this.iv.Length;
                // With no padding the input must be exactly one block, hence the 16-byte KcvBlock.
                algo.Padding = PaddingMode.None; //kcvblock.length == blocksize
                var data = KcvBlock;
                using (var transform = algo.CreateEncryptor()) {
                    var cipher = transform.TransformFinalBlock(data, 0, blockSize);
                    return CreateKcv(cipher);
                }
            }
        }
        /// <summary>
        /// Checks a stored value against a freshly computed one; fails if the key or IV changed,
        /// including after ZeroIv.
        /// </summary>
        public bool Check(long keyCheckValue) {
            return GenerateKeyCheckValue() == keyCheckValue;
        }

        ///<summary>We should clear the iv when we don't need it but we still need the key,</summary>
        public void ZeroIv() {
            // Key Check Values use the IV too, so zeroing it changes later KCVs.
            Array.Clear(iv,0,iv.Length);
        }

        /// <summary>We should clear the key and iv when we don't need them, but may need to still ue the key.</summary>
        public void Clear() {
            // Zeroes the bytes before dropping the reference, so arrays handed out through Key are
            // wiped as well.
            if (key != null) {
                Array.Clear(key, 0, key.Length);
                key = null;
            }
        }

        /// <summary>call clear</summary>
        void IDisposable.Dispose() {
            Clear();
        }
    }

    /// <summary>
    /// AES with a 32-byte key and a 16-byte IV.
    /// </summary>
    public class EncryptionKeyAes256 : EncryptionKey {
        public EncryptionKeyAes256(byte[] key = null, byte[] iv = null) : base(Aes.Create(), key, iv, EncryptionAlgorithm.Aes256) { }
        /// <summary>
        /// The key is taken from the derived bytes before the IV; switching the order would change
        /// both.
        /// </summary>
        public EncryptionKeyAes256(DeriveBytes strongPassword) : this( 
              strongPassword != null ? strongPassword.GetBytes(32) : null // 256/8 = 32 bytes
            , strongPassword != null ? strongPassword.GetBytes(16) : null  // 128/8 = 16 bytes, Recall this is the Block size NOT the key.
        ) {}
        /// <summary>kcv block</summary>
        protected override byte[] KcvBlock => kcvBlock;
        /// <summary>
        /// A fixed plain-text block; changing it makes every stored KCV mismatch.
        /// </summary>
        static readonly byte[] kcvBlock = { 23, 16, 94, 3, 57, 44, 2, 44, 27, 112, 129, 243, 25, 244, 1, 219 };
        /// <summary>create aes 256</summary>
        protected override SymmetricAlgorithm CreateAlgorithmInternal() {
            return Aes.Create();
        }
    }
}
