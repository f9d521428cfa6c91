/*
 * Bounded queue of outgoing frames plus one pending acknowledgement number, guarded by a lock on
 * the inner queue and coordinated with Monitor wait and pulse. Producers block in Enqueue while it
 * is full or bypass the limit with ForceEnqueue. Dequeue waits for a frame, an ack or closing,
 * then packs an ack frame and as many queued frames as fit into one byte array. Close stores an
 * exception that later enqueues throw, and Clear drops both the frames and the pending ack.
 */
using System;
using System.Threading;
using Lannoto.Common.Core;
using Lannoto.Common.Core.Collections;
using System.Collections.Generic;

namespace Lannoto.Store.Bus
{
  public class TxQueue : IDisposable
  {
    private readonly int Capacity;

    private readonly Queue<TxFrame> queue;

    private Exception closedException;

    private static readonly Exception DefaultClosedException = new ObjectDisposedException(typeof(BlockingQueueV2<TxFrame>).Name, "Queue is closed");

    private static readonly byte[] blankArray = new byte[0];

    /// <summary>
    /// Added last to each ack frame, so it is written directly after the length prefix and before
    /// the ack number.
    /// </summary>
    private static readonly byte[] zeroArray = Compact.GetCompactBytes(0L);

    /// <summary>
    /// Holds a acknowledgement if we just sent a packet we received and want
    /// to make sure that gets sent as well. This is set to 0 again after an ack
    /// is sent.
    /// </summary>
    private long acknowledgement;

    public readonly int MaxPayloadLength;

    private bool Closed { get { return (closedException != null); } }

    public TxQueue(int capacity, int maxPayloadLength)
    {
      if (capacity <= 0) throw new ArgumentOutOfRangeException("capacity", "Capacity must be non-negative");
      this.Capacity = capacity;
      this.MaxPayloadLength = maxPayloadLength;

      queue = new Queue<TxFrame>(capacity);
    }

    public void Enqueue(TxFrame item)
    {

      lock (queue)
      {
        // Waiters wake when Dequeue or Clear frees room or Close pulses, then recheck both
        // conditions.
        while (queue.Count >= Capacity && !Closed) { Monitor.Wait(queue); }
        if (Closed) { throw closedException; }
        queue.Enqueue(item);

        // Pulsing only on the empty-to-one step wakes a Dequeue waiting on an empty queue.
        if (queue.Count == 1)
        {
          Monitor.PulseAll(queue);
        }
      }
    }

    /// <summary>
    /// Ignores Capacity, so the queue can grow past it; only a closed queue rejects the frame.
    /// </summary>
    public void ForceEnqueue(TxFrame item)
    {
      lock (queue)
      {
        if (Closed) { throw closedException; }
        queue.Enqueue(item);
        if (queue.Count == 1)
        {
          Monitor.PulseAll(queue);
        }
      }
    }

    public void Acknowledge(long ack)
    {
      lock (queue)
      {
        // Overwrites any ack not yet sent, so only the latest value goes out; 0 means none
        // pending.
        acknowledgement = ack;
        Monitor.PulseAll(queue);
      }
    }

    public byte[] Dequeue(int maxsize)
    {
      lock (queue)
      {
        // A closed, empty queue with no ack falls through and returns null instead of throwing,
        // and a closed queue still hands out frames it holds.
        while (queue.Count <= 0 && (acknowledgement == 0) && !Closed)
        {
          if (!Monitor.Wait(queue, (TimeSpan)Deadline.Infinite))
            throw new TimeoutException();
        }

        long ack = acknowledgement;
        acknowledgement = 0;
        int size = 0;

        if (queue.Count > 0)
        {
          var frames = new List<TxFrame>();
          if (ack != 0)
          {
            TxFrame ackFrame = new TxFrame(blankArray, MaxPayloadLength);
            ackFrame.AddHeader(Compact.GetCompactBytes(ack));
            ackFrame.AddHeader(zeroArray);

            frames.Add(ackFrame);

            // Reading RawData assembles the frame, and the copy loop later reads the same stored
            // array.
            int ackFrameSize = ackFrame.RawData.Length;

            size += ackFrameSize;
            maxsize -= ackFrameSize;
          }
          var n = queue.Count;
          for (int i = 0; i < n; i++)
          {
            TxFrame item = queue.Peek();
            byte[] rawData = item.RawData;

            // The first frame is taken even when larger than maxsize, unless an ack frame already
            // counts in size. With maxsize 100 and frames of 40, 50 and 30 bytes, 40 and 50 go out
            // and 30 stays queued.
            if (size != 0 && rawData.Length > maxsize)
              break;

            frames.Add(item);
            queue.Dequeue();
            maxsize -= rawData.Length;
            size += rawData.Length;
          }
          byte[] bytes = new byte[size];
          byte[] framebytes = null;
          for (int i = 0, pos = 0; i < frames.Count; i++)
          {
            framebytes = frames[i].RawData;
            Buffer.BlockCopy(framebytes, 0, bytes, pos, framebytes.Length);
            pos += framebytes.Length;
          }
          // Wakes producers blocked on a full queue now that frames were removed.
          if (queue.Count < Capacity)
          {
            Monitor.PulseAll(queue);
          }
          return bytes;
        }
        else if (ack != 0)
        {//No more items in the queue to be sent, but there is an ack
          TxFrame ackFrame = new TxFrame(blankArray, MaxPayloadLength);
          ackFrame.AddHeader(Compact.GetCompactBytes(ack));
          ackFrame.AddHeader(zeroArray);
          return ackFrame.RawData;
        }
        return null;
      }
    }

    public void Clear()
    {
      lock (queue)
      {
        acknowledgement = 0;
        queue.Clear();
        Monitor.PulseAll(queue);
      }
    }

    public void Close(Exception exception = null)
    {
      lock (queue)
      {
        if (Closed) return;
        closedException = exception ?? DefaultClosedException;
        Monitor.PulseAll(queue);
      }
    }

    /// <summary>
    /// Closes with the default exception and discards anything Close throws.
    /// </summary>
    void IDisposable.Dispose()
    {
      try
      {
        Close();
      }
      catch { }
    }

  }

}
