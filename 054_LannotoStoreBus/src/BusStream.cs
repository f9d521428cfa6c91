using System;
using System.IO;

namespace Lannoto.Store.Bus {
	/// <summary>
	/// A byte stream over one mux channel. Writes go out as frames of at most MaxPayloadLength
	/// bytes; SignalEndOfStream sends an end mark, at which a read returns 0 once and then goes on
	/// with whatever follows. It joins a mux as the bus its implicit conversion gives.
	/// </summary>
	public class BusStream : Stream {
		public readonly Int32 MaxPayloadLength;
		private readonly Channel channel;
		private RxFrame current;

		public BusStream(String name, Bus innerBus, Int32 maxPayloadLength) {
			MaxPayloadLength = maxPayloadLength;
			channel = new Channel(name, innerBus, maxPayloadLength);
		}

		public static implicit operator Bus(BusStream stream) => stream.channel;

		public void SignalEndOfStream() => channel.PushChunk(null, 0, 0);

		public override Int32 Read(Byte[] buffer, Int32 offset, Int32 count) {
			if(count == 0)
				return 0;
			while(true) {
				if(current == null) {
					current = channel.PullFrame();
					// A 0 flag is the end mark; it is consumed by this read.
					if(Compact.ReadUInt64(current.Stream) == 0) {
						current = null;
						return 0;
					}
				}
				Int32 read = current.Stream.Read(buffer, offset, count);
				if(current.Stream.Position == current.Stream.Length)
					current = null;
				if(read > 0)
					return read;
			}
		}

		public override void Write(Byte[] buffer, Int32 offset, Int32 count) {
			for(Int32 sent = 0; sent < count; sent += MaxPayloadLength)
				channel.PushChunk(buffer, offset + sent, Math.Min(MaxPayloadLength, count - sent));
		}

		public override void Flush() { }

		public override Boolean CanRead => true;
		public override Boolean CanWrite => true;
		public override Boolean CanSeek => false;
		public override Int64 Length => throw new NotSupportedException();
		public override Int64 Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public override Int64 Seek(Int64 offset, SeekOrigin origin) => throw new NotSupportedException();
		public override void SetLength(Int64 value) => throw new NotSupportedException();

		protected override void Dispose(Boolean disposing) {
			if(disposing)
				channel.Dispose();
			base.Dispose(disposing);
		}

		private sealed class Channel : Bus {
			private readonly Int32 maxPayloadLength;

			public Channel(String name, Bus innerBus, Int32 maxPayloadLength) : base(name, innerBus) { this.maxPayloadLength = maxPayloadLength; }

			/// <summary>
			/// Sends the bytes flagged 1, or with a null buffer the end mark, flagged 0.
			/// </summary>
			public void PushChunk(Byte[] buffer, Int32 offset, Int32 count) {
				TxFrame f;
				try {
					Byte[] payload = buffer == null ? noBytes : new Byte[count];
					if(buffer != null)
						Buffer.BlockCopy(buffer, offset, payload, 0, count);
					f = new TxFrame(payload, maxPayloadLength);
					f.AddHeader(buffer == null ? zeroBytes : oneBytes);
				} catch(Exception ex) {
					Dispose(ex);
					throw ExposedException;
				}
				Push(f);
			}

			public RxFrame PullFrame() => Pull();
		}
	}
}
