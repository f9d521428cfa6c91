/*
 * Data-contract description of a dedup realm, made up of service id, compression, encryption
 * algorithm with key check value, and encoded partition text. The partition-backed properties
 * decode EncodedPartition on every read and re-encode it on every write, so each write passes
 * through Partition's validation and normalisation. GetHash and EncodedSelectorString turn the
 * same fields into an MD5 digest and a pipe-joined string. GetHash calls Normalise first, which
 * alters the instance.
 */
using Lannoto.Common.Compression;
using Lannoto.Common.Encryption;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Store.Contracts;
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations
{
    [DataContract]
    public class RealmSelector : ILoggable
    {
        [DataMember]
        public string DedupServiceId;
        [DataMember]
        public CompressionAlgorithm Compression;
        [DataMember]
        public EncryptionAlgorithm EncryptionAlgo;
        [DataMember]
        public long KeyCheckValue;

        [DataMember]
        public string EncodedPartition;
        /// <summary>
        /// Each get returns a freshly decoded Partition, so changes to it are lost unless it is
        /// assigned back. The setter needs a non-null value.
        /// </summary>
        public Partition Partition
        {
            get { return Partition.Decode(EncodedPartition ?? string.Empty); }
            set { EncodedPartition = value.Encode(); }
        }
        public string ClusterId
        {
            get { return Partition?.ClusterId; }
            // Each partition-backed setter reads the current partition, changes the one component
            // and writes the whole encoding back, so the other components are preserved.
            set { var partition = this.Partition; partition.ClusterId = value; this.Partition = partition; }
        }
        public string CustomerId
        {
            get { return Partition?.CustomerId; }
            set { var partition = this.Partition; partition.CustomerId = value; this.Partition = partition; }
        }
        public EntityIdentifier.EntityTypes EntityType
        {
            get { return Partition?.EntityType ?? EntityIdentifier.EntityTypes.VirtualMachine; }
            set { var partition = this.Partition; partition.EntityType = value; this.Partition = partition; }
        }
        public string VmId
        {
            get { return Partition?.VmId; }
            set { var partition = this.Partition; partition.VmId = value; this.Partition = partition; }
        }
        public bool AosBackup
        {
            get { return Partition?.AosBackup ?? false; }
            set { var partition = this.Partition; partition.AosBackup = value; this.Partition = partition; }
        }
        public long DedupSet
        {
            get { return Partition?.DedupSet ?? 0; }
            set { var partition = this.Partition; partition.DedupSet = value; this.Partition = partition; }
        }
        public BlockSizeParameters BlockSizes
        {
            get { return Partition?.BlockSizes; }
            // A null value is replaced by DefaultSizes, which Partition then leaves out of the
            // encoding.
            set { var partition = this.Partition; partition.BlockSizes = value ?? BlockSizeParameters.DefaultSizes; this.Partition = partition; }
        }


        public RealmSelector()
        {
        }


        /// <summary>
        /// Copies the five serialised fields from the source selector, which must not be null.
        /// </summary>
        public RealmSelector(RealmSelector realmSelector)
        {
            DedupServiceId = realmSelector.DedupServiceId;
            Compression = realmSelector.Compression;
            EncryptionAlgo = realmSelector.EncryptionAlgo;
            KeyCheckValue = realmSelector.KeyCheckValue;
            EncodedPartition = realmSelector.EncodedPartition;
        }

        public virtual void LogTo(StringBuilder builder)
        {
            builder.AppendLine("\tDedupServiceId:   " + DedupServiceId);
            builder.AppendLine($"\t{nameof(Compression)}:      {Compression}");
            builder.AppendLine($"\t{nameof(EncryptionAlgo)}:   {EncryptionAlgo}");
            builder.AppendLine($"\t{nameof(KeyCheckValue)}:    {KeyCheckValue}");
            builder.AppendLine("\tEncodedPartition: " + (EncodedPartition ?? "<null>"));
        }


        /// <summary>
        /// Write-only. Null clears both the algorithm and the key check value, and a key with
        /// algorithm id 0 is rejected. Otherwise the algorithm id and the key check value derived
        /// from the key are stored, never the key itself.
        /// </summary>
        public EncryptionKey EncryptionKey
        {
            set
            {
                if (value == null)
                {
                    EncryptionAlgo = 0;
                    KeyCheckValue = 0;
                }
                else if (value.AlgorithmId == 0)
                {
                    throw new ArgumentException();
                }
                else
                {
                    EncryptionAlgo = value.AlgorithmId;
                    KeyCheckValue = value.GenerateKeyCheckValue();
                }
            }
        }


        public bool CommonInstallationId
        {
            get
            {
                var guid = Guid.Empty;
                // Compares against the empty GUID's text, 00000000-0000-0000-0000-000000000000,
                // ignoring case.
                return guid.ToString().Equals(DedupServiceId, StringComparison.InvariantCultureIgnoreCase);
            }
        }


        /// <summary>
        /// Changes this instance in place. A null partition becomes the empty-partition encoding,
        /// which is the empty string.
        /// </summary>
        public void Normalise()
        {
            if (EncodedPartition == null)
            {
                EncodedPartition = new Partition().Encode();
            }
            if (EncryptionAlgo == 0)
            {
                // Normalise the key value if no encryption to avoid duplicates
                KeyCheckValue = 0;
            }
        }

        /// <summary>
        /// Decodes EncodedPartition directly rather than through the Partition property, so the
        /// field must not be null. CustomerId is set only for entity types other than
        /// VirtualMachine and must then be non-null, or Partition throws.
        /// </summary>
        public void UpdateRealmSelectorForAos(EntityIdentifier.EntityTypes entityType, string customerId)
        {
            var partition = Partition.Decode(EncodedPartition);
            partition.AosBackup = true;
            partition.EntityType = entityType;
            if (entityType != EntityIdentifier.EntityTypes.VirtualMachine) partition.CustomerId = customerId;
            EncodedPartition = partition.Encode();
        }

        public string EncodedSelectorString
        {
            get
            {
                // For example, service id "s", compression value 1, no encryption, check value 0
                // and an empty partition give "s|1|0|0|". A null partition becomes the empty
                // string.
                return string.Join("|",
                    DedupServiceId,
                    ((ushort)Compression).ToString(),
                    ((ushort)EncryptionAlgo).ToString(),
                    KeyCheckValue.ToString(),
                    EncodedPartition ?? string.Empty);
            }
        }

        public byte[] GetHash()
        {
            // Normalise runs first so that selectors differing only in a stale KeyCheckValue or in
            // a null versus empty partition produce the same hash. DedupServiceId must be non-null
            // for the UTF-32 encoding step.
            this.Normalise();
            using (MD5 hashFunction = MD5.Create())
            {
                var dedupServiceIdBytes = Encoding.UTF32.GetBytes(DedupServiceId);
                hashFunction.TransformBlock(dedupServiceIdBytes, 0, dedupServiceIdBytes.Length, null, 0);

                // First convert this to bytes and flip some bytes as needed
                var compressionBytes = BitConverter.GetBytes((ushort)Compression);
                // The result is always the little-endian byte order, so the digest is identical
                // whatever the host's byte order.
                hashFunction.TransformBlock(BitConverter.IsLittleEndian ? compressionBytes : Enumerable.Reverse(compressionBytes).ToArray(), 0, compressionBytes.Length, null, 0);

                // First convert this to bytes and flip some bytes as needed
                var encryptionBytes = BitConverter.GetBytes((ushort)EncryptionAlgo);
                hashFunction.TransformBlock(BitConverter.IsLittleEndian ? encryptionBytes : Enumerable.Reverse(encryptionBytes).ToArray(), 0, encryptionBytes.Length, null, 0);

                // First convert this to bytes and flip some bytes as needed
                var keyCheckValueBytes = BitConverter.GetBytes(KeyCheckValue);
                hashFunction.TransformBlock(BitConverter.IsLittleEndian ? keyCheckValueBytes : Enumerable.Reverse(keyCheckValueBytes).ToArray(), 0, keyCheckValueBytes.Length, null, 0);

                var encodedPartitionBytes = Encoding.UTF32.GetBytes(EncodedPartition ?? "");
                // The partition bytes close the digest, so the fields are hashed in a fixed order:
                // service id, compression, encryption, check value, partition.
                hashFunction.TransformFinalBlock(encodedPartitionBytes, 0, encodedPartitionBytes.Length);

                return hashFunction.Hash;
            }
        }
    }
}
