using Lannoto.Contracts.Interfaces.Logging;
using Newtonsoft.Json;
using System;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Stores {
  /// <summary>
  /// POCO identifier for a block in the data file set.
  /// </summary>
  public class BlockBlack : ILoggable, IComparable<BlockBlack> {

    /// <summary>
    /// Get or Set the identifier of the raw data file containing the block.
    /// </summary>
    public int RawDataFileId { get; set; }
    /// <summary>
    /// Get or Set the offset within the raw data file to the block.
    /// </summary>
    public long RawDataFileOffset { get; set; }

    /// <summary>
    /// Get or Set the checksum of the block data before it was stored; used for validation.
    /// Must be a 16 byte array.
    /// </summary>
    public byte[] PlaintextChecksum { get; set; }

    /// <summary>
    /// Get or Set the identifier of the raw data file containing a good version of the
    /// blocked mirror at the same location (healed block).
    /// </summary>
    public int GoodRawDataFileId { get; set; }

    /// <summary>
    /// Get or Set the offset within the source raw data file of the good version of
    /// a block that matches this black mirror (healed block).
    /// </summary>
    public long GoodRawDataFileOffset { get; set; }

    /// <summary>
    /// Has this black mirror been healed (referencing a good version of the block at the same location).
    /// </summary>
    public bool IsHealed { get { return GoodRawDataFileId != 0; } }

    /// <summary>
    /// Construct an instance with default property values.
    /// </summary>
    public BlockBlack() { }

    /// <summary>
    /// Construct an instance with supplied property values.
    /// </summary>
    /// <param name="rawDataFileId"></param>
    /// <param name="rawDataFileOffset"></param>
    /// <param name="plaintextChecksum"></param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="rawDataFileId"/> is not greater than zero or <paramref name="rawDataFileOffset"/> is less than zero.</exception>
    /// <exception cref="ArgumentException"><paramref name="plaintextChecksum"/> is null or not sixteen bytes.</exception>
    public BlockBlack(
    int rawDataFileId,
      long rawDataFileOffset,
      byte[] plaintextChecksum
    ) {
      // Zero is rejected because IsHealed, and perhaps other code, treats file id 0 as "no file".
      if (rawDataFileId <= 0) {
        throw new ArgumentOutOfRangeException("rawDataFileId");
      }
      if (rawDataFileOffset < 0) {
        throw new ArgumentOutOfRangeException("rawDataFileOffset");
      }
      // The checksum must be exactly 16 bytes because CompareTo reads indexes 0 through 15 without
      // a length check.
      if (plaintextChecksum == null || plaintextChecksum.Length != 16) {
        throw new ArgumentException("plaintextChecksum");
      }
      RawDataFileId = rawDataFileId;
      RawDataFileOffset = rawDataFileOffset;
      PlaintextChecksum = plaintextChecksum;
    }

    /// <summary>
    /// Construct an instance with supplied property values, including the healed location.
    /// </summary>
    /// <param name="rawDataFileId"></param>
    /// <param name="rawDataFileOffset"></param>
    /// <param name="plaintextChecksum"></param>
    /// <param name="goodRawDataFileId"></param>
    /// <param name="goodRawDataFileOffset"></param>
    /// <exception cref="ArgumentOutOfRangeException">An identifier is not greater than zero or an offset is less than zero.</exception>
    /// <exception cref="ArgumentException"><paramref name="plaintextChecksum"/> is null or not sixteen bytes.</exception>
    public BlockBlack(
      int rawDataFileId,
      long rawDataFileOffset,
      byte[] plaintextChecksum,
      int goodRawDataFileId,
      long goodRawDataFileOffset
    ) : this(rawDataFileId, rawDataFileOffset, plaintextChecksum) {
      // Requiring a positive id keeps instances built with this constructor always healed.
      if (goodRawDataFileId <= 0) {
        throw new ArgumentOutOfRangeException("goodRawDataFileId");
      }
      if (goodRawDataFileOffset < 0) {
        throw new ArgumentOutOfRangeException("goodRawDataFileOffset");
      }
      GoodRawDataFileId = goodRawDataFileId;
      GoodRawDataFileOffset = goodRawDataFileOffset;
    }

    /// <summary>
    /// Description includes identifier, offset and checksum.
    /// </summary>
    public override string ToString() {
      // BitConverter.ToString throws on a null checksum, which the parameterless constructor and
      // the conversion from BlockDedup can leave, so a null checksum is described as "null".
      return string.Format(
        "Id: {0}; Offset: {1}; Checksum: {2}; Good Id: {3}; Good Offset: {4}",
        RawDataFileId,
        RawDataFileOffset,
        PlaintextChecksum == null ? "null" : BitConverter.ToString(PlaintextChecksum),
        GoodRawDataFileId,
        GoodRawDataFileOffset
      );
    }

    /// <summary>
    /// Dump properties to a string builder.
    /// </summary>
    public void LogTo(System.Text.StringBuilder builder) {
      builder.AppendLine(ToString());
    }

    /// <summary>
    /// Orders by file id, then offset, then checksum bytes, with a null checksum sorting first; a
    /// null other throws.
    /// </summary>
    public int CompareTo(BlockBlack other) {
      int result;
      if ((result = RawDataFileId.CompareTo(other.RawDataFileId)) != 0) {
        return result;
      }
      if ((result = RawDataFileOffset.CompareTo(other.RawDataFileOffset)) != 0) {
        return result;
      }
      if (PlaintextChecksum == null && other.PlaintextChecksum == null) {
        return 0;
      }
      if (PlaintextChecksum == null) {
        return -1;
      }
      if (other.PlaintextChecksum == null) {
        return +1;
      }
      for (int i=0; i<16; ++i) {
        if ((result = PlaintextChecksum[i].CompareTo(other.PlaintextChecksum[i])) != 0) {
          return result;
        }
      }
      return 0;
    }

    /// <summary>
    /// The conversion copies only the location and checksum, so the result is never healed; the
    /// checksum array is shared, not copied.
    /// </summary>
    public static implicit operator BlockBlack(BlockDedup other) {
      return other == null ? null : new BlockBlack {
        RawDataFileOffset = other.RawDataFileOffset,
        RawDataFileId = other.RawDataFileId,
        PlaintextChecksum = other.PlaintextChecksum
      };
    }

  }

}
