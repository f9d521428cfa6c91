using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

using Lannoto.Common.Compression;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Common.Utils.Serialization;

namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// Backup Realm is uniquely identified by its realm selector.
    /// </summary>
    [DataContract]
    public class RealmSelector : IRenderableAsProperties, ICloneable
    {
        #region Realm selector properties.

        /// <summary>
        /// Unique ID of an RPS installation.
        /// </summary>
        [DataMember]
        public Guid InstallationId;

        /// <summary>
        /// Compression used for all objects in realm.
        /// </summary>
        [DataMember]
        public CompressionAlgorithm Compression;

        /// <summary>
        /// Encryption algorithm used for objects in backup realm.
        /// Null indicates no encryption.
        /// </summary>
        [DataMember]
        public EncryptionAlgorithm EncryptionAlgo;

        /// <summary>
        /// Backup Realm entity type.
        /// </summary>
        [DataMember]
        public EntityIdentifier.EntityTypes EntityType;

        /// <summary>
        /// Key Check Value, a hash of encryption key.
        /// </summary>
        [DataMember]
        public long KeyCheckValue
        {
            get
            {
                return _keyCheckValue;
            }

            set
            {
                // Setting the value decodes the current partition, so assign EncodedPartition
                // before KeyCheckValue or the key group check sees an empty partition.
                Partition partition = String.IsNullOrWhiteSpace(EncodedPartition) ? 
                    new Partition() :
                    Partition.Decode(EncodedPartition);

                VerifyKcvOrKeyGroupIdCheck(value, partition);
                _keyCheckValue = value;
            }
        }
        private long _keyCheckValue;

        /// <summary>
        /// Minimum size of data blocks that a ChunkingStrategy can split Objects in the backup realm into.
        /// </summary>
        [DataMember]
        public long MinBlockSize;

        /// <summary>
        /// Maximum size of data blocks that a ChunkingStrategy can split Objects in the backup realm into.
        /// </summary>
        [DataMember]
        public long MaxBlockSize;

        /// <summary>
        /// Encoded Partition string. This value should only contains valid UTF8 chars.
        /// RULE: The value MUST start with { and finish with } it must contain a set of key value pairs separated with `:` and separated with `,`.
        /// Valid keys are specified under the Partition.Component but can only be numbers. Keys can not be negative.
        /// Valid values are quoted strings or null; `\` and `"` inside a value are escaped using `\`.
        /// </summary>
        [DataMember]
        public string EncodedPartition;

        #endregion

        /// <summary>
        /// Gets the decoded partition from the extended property "Partition" identifiers.
        /// </summary>
        /// <returns>The decoded partition.</returns>
        public Partition GetDecodedPartition()
        {
            return Partition.Decode(EncodedPartition ?? String.Empty);
        }

        /// <summary>
        /// Sets the partition identifiers on the realm.
        /// </summary>
        public Partition Partition
        {
            set
            {
                Partition partition = value;
                // Checks the key group ID against the key check value already held, so the order
                // of assignment decides which one is rejected.
                VerifyKcvOrKeyGroupIdCheck(_keyCheckValue, partition);
                EncodedPartition = partition.Encode();
            }
        }

        public void Normalise()
        {
            if (EncodedPartition == null)
            {
                // Stores an empty string, which is what an empty partition encodes to.
                EncodedPartition = new Partition().Encode();
            }

            if (EncryptionAlgo == EncryptionAlgorithm.None)
            {
                // If there's no encryption, KCV has no meaning, so ignore it
                // Just in case someone sets it
                _keyCheckValue = 0;
            }
        }

        /// <summary>
        /// Updates realm selector object to return AsO specific realm selector information.
        /// </summary>
        public void UpdateRealmSelectorToAos()
        {
            // Updates decoded partition into AsO specific partition information
            Partition partition = Partition.Decode(EncodedPartition);
            // Any previous location is overwritten; a null or empty EncodedPartition throws here.
            partition.TargetLocation = Partition.TargetLocations.SecondaryRemote;

            // Reencode the decoded partition to update realm selector
            EncodedPartition = partition.Encode();
        }

        /// <summary>
        /// Public default constructor for serialization.
        /// </summary>
        public RealmSelector() { }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="realmSelector">The RealmSelector we are cloning.</param>
        public RealmSelector(RealmSelector realmSelector)
        {
            this.InstallationId = realmSelector.InstallationId;
            this.Compression = realmSelector.Compression;
            this.EncryptionAlgo = realmSelector.EncryptionAlgo;
            // Set after EncodedPartition and through the property setter, so copying a selector
            // that holds both a key group ID and a key check value throws.
            this.EncodedPartition = realmSelector.EncodedPartition;
            this.KeyCheckValue = realmSelector.KeyCheckValue;
            this.EntityType = realmSelector.EntityType;
            this.MinBlockSize = realmSelector.MinBlockSize;
            this.MaxBlockSize = realmSelector.MaxBlockSize;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="encryptionAlgorithm">Encryption algorithm to use for this realm.</param>
        /// <param name="compressionAlgorithm">Compression algorithm to use for this realm.</param>
        /// <param name="entityType">This specifies the type of entity being written to/read from the store for a session.</param>
        /// <param name="installationId">The RPS Installation Id.</param>
        /// <param name="keyCheckValue">Hash of encryption key.</param>
        /// <param name="partitionIdentifier">The partition identifier string.</param>
        /// <param name="minBlockSize">The minimum data block size that a ChunkingStrategy can split Objects in the realm into.</param>
        /// <param name="maxBlockSize">The maximum data block size that a ChunkingStrategy can split Objects in the realm into.</param>
        /// <exception cref="ArgumentException">This constructor will throw an ArgumentException for invalid parameters.</exception>
        public RealmSelector(EncryptionAlgorithm encryptionAlgorithm,
            CompressionAlgorithm compressionAlgorithm,
            EntityIdentifier.EntityTypes entityType,
            Guid installationId,
            long keyCheckValue,
            String partitionIdentifier,
            long minBlockSize,
            long maxBlockSize)
        {
            this.EncryptionAlgo = encryptionAlgorithm;
            this.Compression = compressionAlgorithm;
            this.EntityType = entityType;
            this.InstallationId = installationId;
            // Set after EncodedPartition, so the key group check sees the given partition.
            this.EncodedPartition = partitionIdentifier;
            this.KeyCheckValue = keyCheckValue;
            this.MinBlockSize = minBlockSize;
            this.MaxBlockSize = maxBlockSize;

            this.ValidateRealmSelector();
        }

        /// <summary>
        /// Create a clone of this RealmSelector.
        /// </summary>
        /// <returns>A "deep" copy of this RealmSelector.</returns>
        public object Clone()
        {
            return new RealmSelector(this);
        }

        /// <summary>
        /// Returns an MD5 hash on the realm selector parameter values.
        /// </summary>
        /// <returns>MD5 hash</returns>
        public byte[] GetRealmSelectorHash()
        {
            // This mutates the selector: EncodedPartition and the key check value may change as a
            // side effect of hashing.
            this.Normalise();

            // verify that the realm selector is valid first.
            // Hashing requires all properties to be correctly set.
            this.ValidateRealmSelector();

            using (MD5 md5CryptoServiceProvider = MD5.Create())
            {
                byte[] installationIdArray = InstallationId.ToByteArray();
                md5CryptoServiceProvider.TransformBlock(installationIdArray,
                    0,
                    installationIdArray.Length,
                    null,
                    0);

                // Each field is hashed as fixed-width little-endian bytes so the hash is the same
                // on any architecture; the enums are truncated to 16 bits.
                byte[] compressionAsArray = BitConverter.GetBytes((ushort)this.Compression);
                md5CryptoServiceProvider.TransformBlock(
                    BitConverter.IsLittleEndian ? compressionAsArray : Enumerable.Reverse(compressionAsArray).ToArray(),
                    0,
                    compressionAsArray.Length,
                    null,
                    0);

                byte[] encryptionAlgoAsArray = BitConverter
                    .GetBytes((ushort)this.EncryptionAlgo);
                md5CryptoServiceProvider.TransformBlock(
                    BitConverter.IsLittleEndian ? 
                    encryptionAlgoAsArray : 
                    Enumerable.Reverse(encryptionAlgoAsArray).ToArray(),
                    0,
                    encryptionAlgoAsArray.Length,
                    null,
                    0);

                byte[] entityTypeAsArray = BitConverter.GetBytes((ushort)this.EntityType);
                md5CryptoServiceProvider.TransformBlock(
                    BitConverter.IsLittleEndian ? entityTypeAsArray : Enumerable.Reverse(entityTypeAsArray).ToArray(),
                    0,
                    entityTypeAsArray.Length,
                    null,
                    0);

                byte[] kcvAsArray = BitConverter.GetBytes(this.KeyCheckValue);
                md5CryptoServiceProvider.TransformBlock(
                    BitConverter.IsLittleEndian ? kcvAsArray : Enumerable.Reverse(kcvAsArray).ToArray(),
                    0,
                    kcvAsArray.Length,
                    null,
                    0);

                byte[] minBlockSizeAsArray = BitConverter.GetBytes(this.MinBlockSize);
                md5CryptoServiceProvider.TransformBlock(
                    BitConverter.IsLittleEndian ? minBlockSizeAsArray : Enumerable.Reverse(minBlockSizeAsArray).ToArray(),
                    0,
                    minBlockSizeAsArray.Length,
                    null,
                    0);

                byte[] maxBlockSizeAsArray = BitConverter.GetBytes(this.MaxBlockSize);
                md5CryptoServiceProvider.TransformBlock(
                    BitConverter.IsLittleEndian ? maxBlockSizeAsArray : Enumerable.Reverse(maxBlockSizeAsArray).ToArray(),
                    0,
                    maxBlockSizeAsArray.Length,
                    null,
                    0);

                // The partition is hashed last as UTF-8, so two selectors that differ only in key
                // order or letter case would hash differently; Partition encoding normalizes both.
                byte[] partitionIdentifier = Encoding.UTF8.GetBytes(EncodedPartition ?? "");
                md5CryptoServiceProvider.TransformFinalBlock(
                    partitionIdentifier,
                    0,
                    partitionIdentifier.Length);

                return md5CryptoServiceProvider.Hash;
            }
        }

        public virtual void RenderTo(IDictionary<string, object> props)
        {
            props.Add(nameof(InstallationId), InstallationId);
            props.Add(nameof(Compression), Compression);
            props.Add(nameof(EncryptionAlgo), EncryptionAlgo);
            props.Add(nameof(KeyCheckValue), KeyCheckValue);
            props.Add(nameof(EntityType), EntityType);
            props.Add(nameof(EncodedPartition), EncodedPartition);
            props.Add(nameof(MinBlockSize), MinBlockSize);
            props.Add(nameof(MaxBlockSize), MaxBlockSize);
        }

        private static void VerifyKcvOrKeyGroupIdCheck(long kcv, Partition partition)
        {
            // We're using kcv 0 to identify unencrypted objects. This means that the key group ID
            // cannot also be used at the same time. It's delicate but if we want to continue using
            // kcv 0 as meaning unencrypted we need to make this assertion.
            if (kcv != 0 && !string.IsNullOrEmpty(partition.KeyGroupId))
            {
                throw new InvalidOperationException("Can't set both KCV and Partition component Key group ID.");
            }
        }

        private void ValidateRealmSelector()
        {
            if (this.InstallationId == Guid.Empty)
            {
                throw new ArgumentException("Installation ID cannot be empty", nameof(this.InstallationId));
            }

            if (this.MinBlockSize <= 0)
            {
                throw new ArgumentException("The minimum block size must be positive", nameof(this.MinBlockSize));
            }

            if (this.MaxBlockSize <= 0)
            {
                throw new ArgumentException("The maximum block size must be positive", nameof(this.MaxBlockSize));
            }

            // Equal min and max block sizes are allowed.
            if (this.MinBlockSize > this.MaxBlockSize)
            {
                throw new ArgumentException(
                    "The minimum block size cannot be larger than the maximum block size",
                    nameof(this.MinBlockSize));
            }
        }

        public override string ToString()
        {
            return JsonSerializerHelper.SerializeToString(this);
        }
    }
}
