using System;
using System.IO;

namespace Lannoto.Store.Buses
{
    /// <summary>
    /// A byte stream over one mux channel. Writes go out as frames of at most MaxPayloadLength
    /// bytes; SignalEndOfStream sends an end mark, at which a read returns 0 once and then goes on
    /// with whatever follows. It joins a mux as the bus its implicit conversion gives.
    /// </summary>
    public class BusStream : Stream
    {
        public readonly int MaxPayloadLength;
        private readonly Channel channel;
        private RxFrame current;

        public BusStream(string name, Bus innerBus, int maxPayloadLength)
        {
            MaxPayloadLength = maxPayloadLength;
            channel = new Channel(name, innerBus, maxPayloadLength);
        }

        public static implicit operator Bus(BusStream stream) => stream.channel;

        public void SignalEndOfStream() => channel.PushChunk(null, 0, 0);

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0)
                return 0;
            while (true)
            {
                if (current == null)
                {
                    current = channel.PullFrame();
                    // A 0 flag is the end mark; it is consumed by this read.
                    if (Compact.ReadUInt64(current.Stream) == 0)
                    {
                        current = null;
                        return 0;
                    }
                }
                int read = current.Stream.Read(buffer, offset, count);
                if (current.Stream.Position == current.Stream.Length)
                    current = null;
                if (read > 0)
                    return read;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            for (int sent = 0; sent < count; sent += MaxPayloadLength)
                channel.PushChunk(buffer, offset + sent, Math.Min(MaxPayloadLength, count - sent));
        }

        public override void Flush() { }

        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        private sealed class Channel : Bus
        {
            private readonly int maxPayloadLength;

            public Channel(string name, Bus innerBus, int maxPayloadLength) : base(name, innerBus)
            {
                this.maxPayloadLength = maxPayloadLength;
            }

            /// <summary>
            /// Sends the bytes flagged 1, or with a null buffer the end mark, flagged 0.
            /// </summary>
            public void PushChunk(byte[] buffer, int offset, int count)
            {
                TxFrame frame;
                try
                {
                    byte[] payload = buffer == null ? NoBytes : new byte[count];
                    if (buffer != null)
                        Buffer.BlockCopy(buffer, offset, payload, 0, count);
                    frame = new TxFrame(payload, maxPayloadLength);
                    frame.AddHeader(buffer == null ? ZeroBytes : OneBytes);
                }
                catch (Exception exc)
                {
                    DisposeAndRethrow(exc);
                    throw;
                }
                Push(frame);
            }

            public RxFrame PullFrame() => Pull();
        }
    }
}
