/*
 * Sends byte arrays through the inner bus and keeps null distinct from an empty array with a
 * compact 0 or 1 flag header. PullBytes returns null for flag 0 and otherwise the bytes after the
 * flag.
 */
using System;

namespace Lannoto.Store.Bus {
	public class BusByteArray : Bus {
		public readonly Int32 MaxPayloadLength;

		public BusByteArray(String name, Bus innerBus, Int32 maxPayloadLength) : base(name, innerBus) { MaxPayloadLength = maxPayloadLength; }

		public void PushBytes(Byte[] bytes) {
			TxFrame f;
			try {
				if(bytes == null) {
					f = new TxFrame(noBytes, MaxPayloadLength);
					f.AddHeader(zeroBytes);
				} else {
					f = new TxFrame(bytes, MaxPayloadLength);
					f.AddHeader(oneBytes);
				}
			} catch(Exception ex) {
				Dispose(ex);
				throw ExposedException;
			}
			// This call sits outside the try because the protected Push already disposes and
			// rethrows on failure; the same holds for Pull below.
			Push(f);
		}

		public Byte[] PullBytes() {
			RxFrame f = Pull();
			try {
				if(Compact.ReadUInt64(f.Stream) == 0)
					return null;
				Byte[] bytes = new Byte[f.Stream.Length - f.Stream.Position];
				f.Stream.Read(bytes, 0, bytes.Length);
				return bytes;
			} catch(Exception ex) {
				Dispose(ex);
				throw ExposedException;
			}
		}
	}
}
