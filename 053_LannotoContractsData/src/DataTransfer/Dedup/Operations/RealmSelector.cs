/*
 * Holds the fields that pick a dedup realm: hosting service id, compression, encryption algorithm,
 * key check value and encoded partition. It turns them into an MD5 hash or a pipe-joined string.
 * The EncryptionKey and Partition setters fill fields from richer objects. Normalise sets defaults
 * before hashing, and UpdateRealmSelectorToAos rewrites the partition through Partition's Decode
 * and Encode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing.Formatters;


namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations
{
  [DataContract]
  public class RealmSelector : IRenderableAsProperties
  {
    // The Id of the DedupService that hosts this realm.
    [DataMember] public string DedupServiceId;

    [DataMember] public CompressionAlgorithm Compression;

    [DataMember] public EncryptionAlgorithm EncryptionAlgo;

    [DataMember] public long KeyCheckValue;

    // The composed backup "set" id of the data to be stored including consideration of type, pair ids
    [DataMember] public string EncodedPartition;

    public RealmSelector()
    {
    }

    /// <summary>
    /// Copies all five fields one by one; a null argument throws NullReferenceException.
    /// </summary>
    public RealmSelector(RealmSelector realmSelector)
    {
      this.DedupServiceId = realmSelector.DedupServiceId;
      this.Compression = realmSelector.Compression;
      this.EncryptionAlgo = realmSelector.EncryptionAlgo;
      this.KeyCheckValue = realmSelector.KeyCheckValue;
      this.EncodedPartition = realmSelector.EncodedPartition;
    }

    public virtual void RenderTo(IDictionary<string, object> props)
    {
      props.Add(nameof(DedupServiceId), DedupServiceId);
      props.Add(nameof(Compression), Compression);
      props.Add(nameof(EncryptionAlgo), EncryptionAlgo);
      props.Add(nameof(KeyCheckValue), KeyCheckValue);
      props.Add(nameof(EncodedPartition), EncodedPartition);
    }

    public EncryptionKey EncryptionKey
    {
      // A null key means no encryption and clears the check value. A key whose algorithm is None
      // is rejected, so whenever an algorithm is set, the check value comes from that key.
      set
      {
        if (value == null)
        {
          EncryptionAlgo = EncryptionAlgorithm.None;
          KeyCheckValue = 0;
          return;
        }

        if (value.AlgorithmId == EncryptionAlgorithm.None)
        {
          throw new ArgumentException();
        }

        this.EncryptionAlgo = value.AlgorithmId;
        this.KeyCheckValue = value.GenerateKeyCheckValue();
      }
    }

    public Partition Partition
    {
      // Keeps only the encoded text; a null Partition throws NullReferenceException.
      set { EncodedPartition = value.Encode(); }
    }

    public bool CommonInstallationId
    {
      get
      {
        // True when DedupServiceId equals Guid.Empty's text, ignoring case; a null id gives false.
        return Guid.Empty.ToString().Equals(this.DedupServiceId, StringComparison.InvariantCultureIgnoreCase);
      }
    }

    /// <summary>
    /// Puts equal selectors into one form so they hash the same: a null partition becomes the
    /// empty-partition text, and with no encryption the check value is forced to 0.
    /// </summary>
    public void Normalise()
    {
      if (EncodedPartition == null)
      {
        EncodedPartition = new Partition().Encode();
      }

      if (EncryptionAlgo == EncryptionAlgorithm.None)
      {
        KeyCheckValue = 0;
      }
    }


    public void UpdateRealmSelectorToAos()
    {
      // Decodes and re-encodes so the AOS flag is added while other components stay; a null
      // EncodedPartition throws in Decode.
      var partition = Partition.Decode(this.EncodedPartition);
      partition.AosBackup = true;
      this.EncodedPartition = partition.Encode();

    }

    public string EncodedSelectorString
    {
      get
      {
        // Writes a null partition as empty; unlike GetHash, it does not call Normalise first.
        return string.Join("|",
          new string[]
            {
              DedupServiceId,
              ((ushort)(Compression)).ToString(),
              ((ushort)(int)(EncryptionAlgo)).ToString(),
              KeyCheckValue.ToString(),
              EncodedPartition ?? string.Empty
            });
      }
    }

    /// <summary>
    /// Normalises this object first, so calling it can change EncodedPartition and KeyCheckValue.
    /// It then hashes in a fixed order: the service id and partition as UTF-32, both algorithms as
    /// 2 bytes and the check value as 8 bytes. Each number is put in little-endian order, so every
    /// machine gets the same hash. A null DedupServiceId throws in GetBytes.
    /// </summary>
    public byte[] GetHash()
    {
      Normalise();
      using (var realmIdHash = MD5.Create())
      {
        var dedupServiceIdData = Encoding.UTF32.GetBytes(this.DedupServiceId);
        realmIdHash.TransformBlock(dedupServiceIdData, 0, dedupServiceIdData.Length, null, 0);

        var compAlgoData = BitConverter.GetBytes((ushort)Compression);
        realmIdHash.TransformBlock(
          BitConverter.IsLittleEndian ? compAlgoData : compAlgoData.Reverse().ToArray(),
          0,
          compAlgoData.Length,
          null,
          0
        );
        var encAlgoData = BitConverter.GetBytes((ushort)(int)EncryptionAlgo);
        realmIdHash.TransformBlock(
          BitConverter.IsLittleEndian ? encAlgoData : encAlgoData.Reverse().ToArray(),
          0,
          encAlgoData.Length,
          null,
          0
        );

        var encKeyCheckSumData = BitConverter.GetBytes(this.KeyCheckValue);
        realmIdHash.TransformBlock(
          BitConverter.IsLittleEndian ? encKeyCheckSumData : encKeyCheckSumData.Reverse().ToArray(),
          0,
          encKeyCheckSumData.Length,
          null,
          0
        );

        var containerIdData = Encoding.UTF32.GetBytes(this.EncodedPartition ?? "");
        realmIdHash.TransformFinalBlock(containerIdData, 0, containerIdData.Length);
        return realmIdHash.Hash;
      }
    }
  }
}
