/*
 * Sends a byte array as a frame's payload behind a single flag header, so the receiver can tell a
 * null array (flag 0) from an empty one (flag 1 with no payload bytes).
 */
using System;

namespace Lannoto.Store.Buses
{
    public class BusByteArray : Bus
    {
        public readonly int MaxPayloadLength;

        public BusByteArray(string name, Bus innerBus, int maxPayloadLength)
            : base(name, innerBus)
        {
            MaxPayloadLength = maxPayloadLength;
        }

        public void PushBytes(byte[] bytes)
        {
            TxFrame frame;
            try
            {
                if (bytes == null)
                {
                    frame = new TxFrame(NoBytes, MaxPayloadLength);
                    frame.AddHeader(ZeroBytes);
                }
                else
                {
                    frame = new TxFrame(bytes, MaxPayloadLength);
                    frame.AddHeader(OneBytes);
                }
            }
            catch (Exception exc)
            {
                DisposeAndRethrow(exc);
                throw;
            }
            // Pushing is outside the try because Push already disposes the bus and rethrows on
            // failure.
            this.Push(frame);
        }

        public byte[] PullBytes()
        {
            // Pull has its own failure handling, so only the decoding below is wrapped.
            RxFrame frame = this.Pull();
            try
            {
                if (Compact.ReadUInt64(frame.Stream) == 0)
                    return null;
                // Everything after the flag is the array, so an empty array pushed with flag 1
                // comes back as a zero-length array, not null.
                byte[] bytes = new byte[(frame.Stream.Length - frame.Stream.Position)];
                frame.Stream.Read(bytes, 0, bytes.Length);
                return bytes;
            }
            catch (Exception exc)
            {
                DisposeAndRethrow(exc);
                throw;
            }
        }
    }
}
