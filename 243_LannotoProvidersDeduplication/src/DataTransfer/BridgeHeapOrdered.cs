/*
 * Releases blocks from a parallel stage strictly in source order. Each fetch waits, up to the
 * timeout, for the queued block whose OffsetInSource matches the running offset. If the queue has
 * recorded an error, that error is rethrown wrapped.
 */
using Lannoto.Common.DataTransfer.Core;
namespace Lannoto.Providers.Deduplication.DataTransfer
{
  using System;
  using Lannoto.Base.Utilities;
  using Lannoto.Contracts.Deduplication;
  using Lannoto.Providers.Deduplication.Errors;

  internal class BridgeHeapOrdered : BridgeHeap
  {
    private long nextOffset = 0;

    public BridgeHeapOrdered(Tube innerTube, int capacity, TimeSpan? getBlockTimeout = null)
      : base(innerTube, capacity, getBlockTimeout)
    {
    }

    internal protected override BlockInfo FetchBlock()
    {
      BlockInfo block;

      if (this.PriorityQueue.Remove(out block, this.GetBlockTimeout, p => p.OffsetInSource == this.nextOffset))
      {
        // Example: taking a block at offset 0 with length 100 makes 100 the next offset wanted.
        this.nextOffset += block.PlaintextLength;
      }
      else
      {
        var ex = this.PriorityQueue.Error;
        if (ex != null)
        {
          throw TubeException.Wrap(ex);
        }
      }

      return block;
    }
  }
}
