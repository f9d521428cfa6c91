using Lannoto.Common.DataTransfer.Core;
namespace Lannoto.Providers.Deduplication.DataTransfer
{
  using System;
  using System.Collections.Generic;
  using System.Reflection;
  using Lannoto.Base;
  using Lannoto.Base.Collections;
  using Lannoto.Base.Errors;
  using Lannoto.Base.Utilities;
  using Lannoto.Contracts.Deduplication;
  using Lannoto.Contracts.Interfaces.Logging;
  using Lannoto.Providers.Deduplication.Utils;

  /// <summary>
  /// Serializes and writes blocks to a tube.
  /// </summary>
  internal class TubeExpressStreamWriter : TubeConnector
  {
    private System.IO.Stream stream;

    // writes the verification block before and after, denoting the start and end of the stream.
    private readonly bool writeVerificationData;
    /// <summary>
    /// Sum of plaintext lengths, stored in the footer; it is counted only when verification data is
    /// written.
    /// </summary>
    private long totalPlaintextSize;

    // checksum tubes.
    private readonly TubeExpressChecksum plaintextChecksumTube;
    private readonly TubeExpressChecksum treatedChecksumTube;

    // reader tube with footer data.
    private readonly TubeExpressStreamReader readerTube;
    private readonly bool leaveOpen;

    /// <summary>
    /// Initializes a new instance of the TubeStreamWriter class.
    /// </summary>
    /// <param name="innerTube">The tube from which to fetch data.</param>
    /// <param name="stream">The stream to serialize to.</param>
    /// <param name="plaintextChecksumTube">This tube fetches the hash of the plain text of the blocks from <see cref="plaintextChecksumTube"/></param>
    /// <param name="treatedChecksumTube">This tube fetches the hash of the treated text of the blocks from <see cref="treatedChecksumTube"/></param>
    /// <param name="readerTube">This tube fetches the footer data from <see cref="readerTube"/></param>
    public TubeExpressStreamWriter(Tube innerTube,
      System.IO.Stream stream, bool writeVerificationData,
      TubeExpressChecksum plaintextChecksumTube,
      TubeExpressChecksum treatedChecksumTube,
      TubeExpressStreamReader readerTube,
      bool leaveOpen = false)
      : base(innerTube)
    {
      this.stream = stream;
      this.writeVerificationData = writeVerificationData;
      this.plaintextChecksumTube = plaintextChecksumTube;
      this.treatedChecksumTube = treatedChecksumTube;
      this.readerTube = readerTube;
      this.leaveOpen = leaveOpen;
      this.totalPlaintextSize = 0;
    }
    /// <summary>
    /// Serializes the block before writing it to the stream.
    /// </summary>
    /// <param name="block">The data block.</param>
    protected override void ProcessBlock(BlockInfo block)
    {
      if (block != null)
      {
        // With verification data the original framing (length header and IV) is written again;
        // without it only the payload is written.
        if (this.writeVerificationData)
        {
          this.totalPlaintextSize += block.PlaintextLength;

          // The header holds the payload length, not the plaintext length.
          this.stream.Write(BitConverter.GetBytes(block.Payload.Length), 0, ChannelExpress.BlockHeaderLength);
          this.stream.Write(block.EncryptionIV, 0, block.EncryptionIV.Length);
        }

        this.stream.Write(block.Payload, 0, block.Payload.Length);
      }
    }

    /// <summary>
    ///  Write the footer verification data on closing.
    /// </summary>
    private void OnClosing()
    {
      // if this is a verification writer.
      if (this.writeVerificationData && (this.plaintextChecksumTube != null) && (this.treatedChecksumTube != null)
        && (this.plaintextChecksumTube.Hash != null) && (this.treatedChecksumTube.Hash != null))
      {
        var footerBytes = new byte[ChannelExpress.FooterLength];

        // MDF writes int.MaxValue as a block length to signify the end of the file
        Buffer.BlockCopy(ChannelExpress.FooterSpecialLength, 0, footerBytes, 0, ChannelExpress.FooterSpecialLength.Length);

        // write totalsize
        Buffer.BlockCopy(BitConverter.GetBytes(this.totalPlaintextSize), 0, footerBytes, ChannelExpress.FooterSpecialLength.Length, sizeof(long));

        // express marker.
        Buffer.BlockCopy(ChannelExpress.FixedMarker, 0, footerBytes, ChannelExpress.FooterSpecialLength.Length + sizeof(long), ChannelExpress.FixedMarker.Length);

        // write plain text hash.
        Buffer.BlockCopy(this.plaintextChecksumTube.Hash, 0, footerBytes, ChannelExpress.PlaintextOffset, this.plaintextChecksumTube.Hash.Length);

        // write treated text hash.
        var writeOffset = ChannelExpress.PlaintextOffset + this.plaintextChecksumTube.Hash.Length;
        // The treated hash follows straight after the plaintext hash, so its offset depends on the
        // plaintext hash length.
        Buffer.BlockCopy(this.treatedChecksumTube.Hash, 0, footerBytes, writeOffset, this.treatedChecksumTube.Hash.Length);

        this.stream.Write(footerBytes, 0, footerBytes.Length);
      }

      // if this is a verification reader
      else if ((this.readerTube != null) && (this.plaintextChecksumTube != null) && (this.treatedChecksumTube != null)
        && (this.readerTube.FooterPlaintextHash != null) && (this.readerTube.FooterTreatedHash != null)
        && (this.plaintextChecksumTube.Hash != null) && (this.treatedChecksumTube.Hash != null))
      {
        // If both hashes mismatch, the treated-data error is reported because it is set first and
        // ?? keeps it.
        Lannoto.Contracts.Deduplication.DedupException.Codes? ex = null;

        // verify toe treated hashes.
        if (!ByteArrayEqualityComparer.Instance.Equals(this.readerTube.FooterTreatedHash, this.treatedChecksumTube.Hash))
        {
          this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Treated hash mismatch, for " + this.TelemetryFilename);
          this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "\tExpected checksum: " + BitConverter.ToString(this.readerTube.FooterTreatedHash));
          this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "\tComputed checksum: " + BitConverter.ToString(this.treatedChecksumTube.Hash));
          ex = Lannoto.Contracts.Deduplication.DedupException.Codes.E50_TREATED_DATA_CHECKSUM_FAILURE;
        }

        // verify plaintext hashes.
        if (!ByteArrayEqualityComparer.Instance.Equals(this.readerTube.FooterPlaintextHash, this.plaintextChecksumTube.Hash))
        {
          this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Plaintext hash mismatch, for " + this.TelemetryFilename);
          this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "\tExpected checksum: " + BitConverter.ToString(this.readerTube.FooterPlaintextHash));
          this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "\tComputed checksum: " + BitConverter.ToString(this.plaintextChecksumTube.Hash));
          ex = ex ?? Lannoto.Contracts.Deduplication.DedupException.Codes.E49_STORE_DATA_CHECKSUM_FAILURE;
        }

        if (ex != null)
        {
          throw new Lannoto.Contracts.Deduplication.DedupException(ex.Value);
        }
      }
    }
    /// <summary>
    /// Handles closing for <see cref="writeVerificationData"/> and closes the stream.
    /// </summary>
    /// <param name="deadline"></param>
    protected override void CloseSelf(Lannoto.Common.Core.Deadline deadline)
    {
      // Each close step runs even if an earlier one failed; all errors are gathered and thrown
      // together.
      IList<Exception> exceptions = null;

      try
      {
        // Runs before the flush and close so the footer is written to an open stream.
        this.OnClosing();
      }
      catch (Exception ex)
      {
        LannotoAggregateException.Aggregate(ref exceptions, ex);
      }

      if (this.stream != null)
      {
        try
        {
          this.stream.Flush();
        }
        catch (Exception ex)
        {
          LannotoAggregateException.Aggregate(ref exceptions, ex);
        }

        if (!this.leaveOpen)
        {
          try
          {
            this.stream.Close();
          }
          catch (Exception ex)
          {
            LannotoAggregateException.Aggregate(ref exceptions, ex);
          }
        }

        this.stream = null;
      }

      // Throwing here is a little dirty since it doesn't allow other tubes to close.
      // However, throwing on close is pretty exceptional and we probably nbeed to get out ASAP anyway.
      LannotoAggregateException.Throw(exceptions);
      // Not reached when exceptions were gathered, so the base close is skipped in that case.
      base.CloseSelf(deadline);
    }
  }
}
