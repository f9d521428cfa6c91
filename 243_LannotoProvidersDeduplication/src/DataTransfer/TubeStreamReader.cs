/*
 * Cuts a stream into blocks of at most BlockSize bytes, 256 KiB by default, stamping each with its
 * byte offset. It returns null once a read yields nothing.
 */
using Lannoto.Common.DataTransfer.Core;
namespace Lannoto.Providers.Deduplication.DataTransfer
{
  using System;
  using System.Reflection;
  using Lannoto.Base.Utilities;
  using Lannoto.Contracts.Deduplication;
  using Lannoto.Contracts.Interfaces.Logging;
  using Lannoto.Providers.Deduplication.Utils;

  internal class TubeStreamReader : Tube
  {
    private System.IO.Stream stream;

    private readonly bool leaveOpen;
    public readonly int BlockSize;
    private long streamOffset;

    public TubeStreamReader(System.IO.Stream stream, string filename, Telemetry telemetry, ILogProvider logger,
      int blockSize = 256 * 1024, bool leaveOpen = false)
      : base(logger, filename, telemetry)
    {
      this.stream = stream;
      this.leaveOpen = leaveOpen;
      this.BlockSize = blockSize;
    }

    internal protected override BlockInfo FetchBlock()
    {
      var bytes = new byte[this.BlockSize];
      var block = new BlockInfo();
      try
      {
        block.OffsetInSource = this.streamOffset;
        block.PlaintextLength = this.stream.Read(bytes, 0, this.BlockSize);
        if (block.PlaintextLength == 0)
        {
          return null;
        }

        // A read may return fewer bytes than asked, at the end or mid-stream, so the array is
        // shrunk to fit. Example: a 600 KiB stream read in full gives blocks at 0, 256 KiB and 512
        // KiB, the last 88 KiB long.
        if (block.PlaintextLength != this.BlockSize)
        {
          Array.Resize(ref bytes, block.PlaintextLength);
        }

        block.Payload = bytes;
        this.streamOffset += block.PlaintextLength;
        return block;
      }
      catch (Exception ex)
      {
        this.Logger.Trace(this, MethodBase.GetCurrentMethod(), "Error fetching block", ex);
        this.Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Block: {block}");
        throw;
      }
    }

    protected override void ProcessBlock(BlockInfo block)
    {
    }

    protected override void CloseSelf(Lannoto.Common.Core.Deadline deadline)
    {
      // Closes the stream only when it is not to be left open. The reference is cleared either
      // way, so a later close does not close it again.
      if (!this.leaveOpen && (this.stream != null))
      {
        this.stream.Close();
      }

      this.stream = null;
      base.CloseSelf(deadline);
    }
  }
}
