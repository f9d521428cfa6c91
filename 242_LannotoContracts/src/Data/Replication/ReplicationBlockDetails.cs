using System;
using System.Runtime.Serialization;
using Lannoto.Contracts.Helpers;

namespace Lannoto.Contracts.Data.Replication
{
  /// <summary>
  /// Represents a block of a CommonDiskFile.
  /// </summary>
	[DataContract]
	public class ReplicationBlockDetails
  {
    /// <summary>
    /// Gets or sets the offset.
    /// </summary>
    /// <value>The offset.</value>
    [DataMember]
    public long Offset { get; set; }

    /// <summary>
    /// Gets or sets the length.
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
    /// Initializes a new instance of the <see cref="ReplicationBlockDetails"/> class.
    /// </summary>
    /// <param name="offset">The offset.</param>
    /// <param name="length">The length.</param>
    /// <param name="data">The data.</param>
    /// <exception cref="System.ArgumentOutOfRangeException">
    /// offset
    /// or
    /// length
    /// </exception>
    public ReplicationBlockDetails(long offset, int length, byte[] data)
		{
			// Negative offsets or lengths are rejected, but zero is allowed for both.
			if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));
			if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));

			Offset = offset;
			Length = length;
			Data = data;
			// The CRC covers the whole Data array, not just the first Length bytes; a null Data
			// leaves the CRC at zero.
			CRC = data != null ? CRC = CRC32Builder.ComputeChecksum(Data, 0, Data.Length) : default(uint);
		}

    /// <summary>
    /// Initializes a new instance of the <see cref="ReplicationBlockDetails"/> class.
    /// </summary>
    public ReplicationBlockDetails()
    {

    }

    /// <summary>
    /// Gets a value indicating whether this instance is CRC valid.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance is CRC valid; otherwise, <c>false</c>.
    /// </value>
    public bool IsCRCValid
		{
			get
			{
				// A block with null Data always counts as valid, so a missing payload never fails
				// this check.
				return Data == null || CRC == CRC32Builder.ComputeChecksum(Data, 0, Data.Length);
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
			// The "Data" label shows the CRC value, not the bytes.
			return $"Offset: {Offset} Length: {Length} Data: {CRC} IsValid: {IsCRCValid}";
		}

  }
}
