using System;
using System.Runtime.Serialization;
using Lannoto.Contracts.Helpers;

namespace Lannoto.Contracts.Data.Replication
{
  /// <summary>
  /// Represents a block of a CommonDiskFile.
  /// </summary>
  [DataContract]
  public class ReplicationMappingBlockDetails
  {
    /// <summary>
    /// Gets or sets the offset.
    /// </summary>
    /// <value>The offset.</value>
    [DataMember]
    public long Offset { get; set; }

    /// <summary>
    /// Gets or sets the length that this block represents.
    /// </summary>
    /// <value>The length.</value>
    [DataMember]
    public int Length { get; set; }

    /// <summary>
    /// Gets or sets the data.
    /// </summary>
    /// <value>The data.</value>
    [DataMember]
    public byte[] Data { get; set; }

    /// <summary>
    /// Gets or sets the CRC.
    /// </summary>
    /// <value>The CRC.</value>
    [DataMember]
    public uint CRC { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="ReplicationMappingBlockDetails"/> class.
    /// </summary>
    /// <param name="offset">The offset.</param>
    /// <param name="length">The length.</param>
    /// <param name="data">The data.</param>
    /// <exception cref="System.ArgumentOutOfRangeException">
    /// offset
    /// or
    /// length
    /// or
    /// data
    /// </exception>
    /// <exception cref="System.ArgumentNullException">data</exception>
    public ReplicationMappingBlockDetails(long offset, int length, byte[] data)
    {
      // Stricter than ReplicationBlockDetails: Length must be at least 1 and Data must be non-null
      // and non-empty.
      if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));
      if (length < 1) throw new ArgumentOutOfRangeException(nameof(length));
      if (data == null) throw new ArgumentNullException(nameof(data));
      if (data.Length == 0) throw new ArgumentOutOfRangeException(nameof(data));

      Offset = offset;
      Length = length;
      Data = data;
      // Data is never null here, so the null branch cannot run and the CRC always covers all of
      // Data.
      CRC = data != null ? CRC = CRC32Builder.ComputeChecksum(Data, 0, Data.Length) : default(uint);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ReplicationMappingBlockDetails"/> class.
    /// </summary>
    public ReplicationMappingBlockDetails()
    {

    }

    /// <summary>
    /// Gets a value indicating whether if this <see cref="ReplicationMappingBlockDetails"/> is CRC valid.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance is CRC valid; otherwise, <c>false</c>.
    /// </value>
    public bool IsCRCValid
    {
      get
      {
        // Unlike ReplicationBlockDetails there is no null guard, so Data must be set before this
        // is read, for example after deserialization.
        return CRC == CRC32Builder.ComputeChecksum(Data, 0, Data.Length);
      }
    }

    /// <summary>
    /// Returns a <see cref="string" /> that represents this instance.
    /// </summary>
    /// <returns>
    /// A <see cref="string" /> that represents this instance.
    /// </returns>
    public override string ToString()
    {
      return $"Offset: {Offset} Length: {Length} Data: {CRC} IsValid: {IsCRCValid}";
    }

  }
}
