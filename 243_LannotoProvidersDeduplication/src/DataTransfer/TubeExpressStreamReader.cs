/*
 * Reads an express-format block stream back into BlockInfo blocks, one per FetchBlock call. Each
 * block is a fixed-length header whose first four bytes hold the payload length, followed by an
 * encryption IV and then the payload. A header whose length is int.MaxValue starts the footer
 * instead. In that case its two hashes are kept in the footer properties and null is returned to
 * mark the end. ProcessBlock does nothing, and CloseSelf releases the stream unless the caller
 * asked to keep it open.
 */
using Lannoto.Common.DataTransfer.Core;
namespace Lannoto.Providers.Deduplication.DataTransfer
{
  using System;
  using System.IO;
  using System.Reflection;
  using Lannoto.Base;
  using Lannoto.Base.Streams;
  using Lannoto.Base.Utilities;
  using Lannoto.Contracts.Deduplication;
  using Lannoto.Contracts.Interfaces.Logging;
  using Lannoto.Providers.Deduplication.Utils;

  internal class TubeExpressStreamReader : Tube
  {
    /// <summary>
    /// Source of every read. CloseSelf clears it.
    /// </summary>
    private Stream stream;
    private readonly bool leaveOpen;
    /// <summary>
    /// Reused for every header read. When the footer marker is seen, its bytes also become the
    /// start of the footer buffer.
    /// </summary>
    private readonly byte[] headerBytes = new byte[ChannelExpress.BlockHeaderLength];
    /// <summary>
    /// Running total of payload bytes returned so far, used as each block's OffsetInSource. Header
    /// and IV bytes are not counted.
    /// </summary>
    private long streamOffset;

    public TubeExpressStreamReader(Stream stream,
      string filename, Telemetry telemetry, ILogProvider logger, bool leaveOpen = false)
      : base(logger, filename, telemetry)
    {
      this.stream = stream;
      this.leaveOpen = leaveOpen;
    }

    /// <summary>
    /// Set only after the footer has been read and has passed its sanity check.
    /// </summary>
    public byte[] FooterPlaintextHash { get; private set; }

    public byte[] FooterTreatedHash { get; private set; }

    /// <summary>
    /// Returns a <see cref="BlockInfo"></see> block from the stream. 
    /// </summary>
    /// <returns><see cref="BlockInfo"/></returns>
    internal protected override BlockInfo FetchBlock()
    {
      // Kept only for the trace messages if the header read fails.
      long originalPosition = this.stream.Position;
      int bytesRead = -1;

      // Read the header. Size of the header is fixed.
      try
      {
        // A read that is neither complete nor zero means a truncated header and raises E45. The
        // catch traces the position and count, then rethrows the original exception.
        bytesRead = this.stream.Read(this.headerBytes, 0, ChannelExpress.BlockHeaderLength);

        // if 0 was read, the stream has finished.
        if ((bytesRead != ChannelExpress.BlockHeaderLength) && (bytesRead != 0))
        {
          throw new Lannoto.Contracts.Deduplication.DedupException(Lannoto.Contracts.Deduplication.DedupException.Codes.E45_MDF_EXPRESS_FORMAT);
        }
      }
      catch
      {
        this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while reading header");
        this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Read position: " + originalPosition);
        this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Bytes read: " + bytesRead);
        throw;
      }

      // Identify the header.
      var blockLength = BitConverter.ToInt32(this.headerBytes, 0);
      // Position after the header, reported if the footer or block reads below fail.
      originalPosition = this.stream.Position;
      bytesRead = -1;

      // int.MaxValue is the footer marker rather than a payload length.
      if (blockLength == int.MaxValue)
      {
        // Read the marker and hash.
        try
        {
          var footerBytes = new byte[ChannelExpress.FooterLength];
          // The header bytes already consumed form the first part of the footer. They are copied
          // in, and only the remaining footer bytes are read after them.
          Buffer.BlockCopy(this.headerBytes, 0, footerBytes, 0, ChannelExpress.BlockHeaderLength);

          bytesRead = this.stream.Read(footerBytes, ChannelExpress.BlockHeaderLength, ChannelExpress.FooterBytesRemaining);
          if (bytesRead != ChannelExpress.FooterBytesRemaining)
          {
            throw new Lannoto.Contracts.Deduplication.DedupException(Lannoto.Contracts.Deduplication.DedupException.Codes.E60_INVALID_FOOTER);
          }

          // The hashes are extracted only after the sanity check passes, so a failed check leaves
          // both properties unset.
          ChannelExpress.VerifyFooterSanity(footerBytes);
          this.FooterPlaintextHash = ChannelExpress.ReadPlaintextHash(footerBytes);
          this.FooterTreatedHash = ChannelExpress.ReadTreatedHash(footerBytes);
        }
        catch
        {
          this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while reading footer");
          this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Read position: " + originalPosition);
          this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Bytes read: " + bytesRead);
          throw;
        }

        // return null to signal end of file.
        return null;
      }

      // Negative lengths are rejected. On seekable streams, a length larger than the bytes left
      // after the header is also rejected before the payload is allocated. Non-seekable streams
      // get no upper bound here.
      if ((blockLength < 0) || (this.stream.CanSeek && (blockLength > this.stream.Length - this.stream.Position)))
      {
        this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Invalid block length in header: " + blockLength);
        this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Read position: " + originalPosition);
        throw new Lannoto.Contracts.Deduplication.DedupException(Lannoto.Contracts.Deduplication.DedupException.Codes.E45_MDF_EXPRESS_FORMAT);
      }

      BlockInfo block = new BlockInfo() { Payload = new byte[blockLength], OffsetInSource = this.streamOffset };
      try
      {
        // A fresh buffer, sized by the IV length a new BlockInfo starts with, is filled from the
        // stream right after the header.
        block.EncryptionIV = new byte[block.EncryptionIV.Length];
        if (this.stream.ReadFull(block.EncryptionIV, 0, block.EncryptionIV.Length) != block.EncryptionIV.Length)
        {
          throw new Lannoto.Contracts.Deduplication.DedupException(Lannoto.Contracts.Deduplication.DedupException.Codes.E47_MISSING_ENCRYTPION_HEADER);
        }

        // PlaintextLength holds the count actually read, which must equal the header's length or
        // E48 is raised.
        block.PlaintextLength = this.stream.ReadFull(block.Payload, 0, block.Payload.Length);
        if (block.PlaintextLength != block.Payload.Length)
        {
          throw new Lannoto.Contracts.Deduplication.DedupException(Lannoto.Contracts.Deduplication.DedupException.Codes.E48_MDF_RESTORE_BLOCK_OFFSET_READ_FAILURE);
        }

        // Example: two blocks of 4096 bytes get OffsetInSource 0 and 4096.
        this.streamOffset += block.PlaintextLength;
      }
      catch
      {
        this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while fetching block");
        this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Block: {block}");
        throw;
      }

      return block;
    }

    /// <summary>
    /// No-Op method.
    /// </summary>
    /// <param name="block"></param>
    protected override void ProcessBlock(BlockInfo block)
    {
    }

    /// <summary>
    /// Closes stream.
    /// </summary>
    /// <param name="deadline"></param>
    protected override void CloseSelf(Lannoto.Common.Core.Deadline deadline)
    {
      // With leaveOpen set, the caller keeps ownership of the stream. Either way the reference is
      // dropped before the base class closes.
      if (!this.leaveOpen && (this.stream != null))
      {
        this.stream.Close();
      }

      this.stream = null;
      base.CloseSelf(deadline);
    }
  }
}
