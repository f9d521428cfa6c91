/*
 * Moves blocks, with their checksums, IV and lengths, across an inner bus as one frame per block.
 * PushBlock adds this metadata as frame headers ahead of the payload, and PullBlock reads it back
 * in the matching layout. With a key, the metadata travels as a single encrypted 64-byte header.
 * Any failure disposes the bus and rethrows its exposed exception.
 */
using System;
using System.Security.Cryptography;
using Lannoto.Common.Encryption;
using Lannoto.Store.Contracts;
using static System.Buffer;

namespace Lannoto.Store.Bus {
	public class BusBlockTransfer : Bus {
		private readonly SymmetricAlgorithm enc;
		public readonly Int32 MaxPayloadLength;

		public BusBlockTransfer(String name, Bus innerBus, EncryptionKey key, Int32 maxPayloadLength) : base(name, innerBus) {
			// A null key leaves enc null, which selects the plain header layout in both
			// directions. Padding is turned off because the header buffer is always exactly 64
			// bytes.
			if (key != null) {
				enc = key.CreateAlgorithm();
				enc.Padding = PaddingMode.None;
			}
			MaxPayloadLength = maxPayloadLength;
		}

		public void PushBlock(BlockWithPayload block) {
			try {
				if (block.CompressedChecksum == null && System.Diagnostics.Debugger.IsAttached)
					System.Diagnostics.Debugger.Break();
				TxFrame f = new TxFrame(block.Payload, MaxPayloadLength);
				if(enc == null) {
					// PullBlock reads these six fields in the reverse of this order, so both
					// methods must change together.
					f.AddHeader(block.PlaintextChecksum);
					f.AddHeader(block.TreatedChecksum);
					f.AddHeader(block.CompressedChecksum);
					f.AddHeader(block.EncryptionIV);
					f.AddHeader(block.PlaintextLength.GetCompactBytes());
					f.AddHeader(block.TreatedLength.GetCompactBytes());
				} else {
					// Layout: checksums at 0 and 16, IV at 32, lengths at 36 and 40, and the
					// compressed checksum at 44. Bytes 60 to 63 stay zero.
					Byte[] buf = new Byte[64];
					BlockCopy(block.PlaintextChecksum, 0, buf, 0, 16);
					BlockCopy(block.TreatedChecksum, 0, buf, 16, 16);
					BlockCopy(block.EncryptionIV, 0, buf, 32, 4);
					BlockCopy(BitConverter.GetBytes(block.PlaintextLength), 0, buf, 36, 4);
					BlockCopy(BitConverter.GetBytes(block.TreatedLength), 0, buf, 40, 4);
					BlockCopy(block.CompressedChecksum, 0, buf, 44, 16);
					using(ICryptoTransform c = enc.CreateEncryptor())
						f.AddHeader(c.TransformFinalBlock(buf, 0, buf.Length));
				}
				Push(f);
			} catch(Exception ex) {
				Dispose(ex);
				throw ExposedException;
			}
		}

		public BlockWithPayload PullBlock() {
			try {
				RxFrame f = Pull();
				BlockWithPayload block = new BlockWithPayload();
				if(enc == null) {
					block.TreatedLength = Compact.ReadInt32(f.Stream);
					block.PlaintextLength = Compact.ReadInt32(f.Stream);

					f.Stream.Read(block.EncryptionIV = new Byte[4], 0, 4);
					f.Stream.Read(block.CompressedChecksum = new Byte[16], 0, 16);
					f.Stream.Read(block.TreatedChecksum = new Byte[16], 0, 16);
					f.Stream.Read(block.PlaintextChecksum = new Byte[16], 0, 16);
				} else {
					Byte[] buf = new Byte[64];
					f.Stream.Read(buf, 0, buf.Length);
					using(var c = enc.CreateDecryptor())
						buf = c.TransformFinalBlock(buf, 0, buf.Length);
					block.PlaintextChecksum = new Byte[16];
					BlockCopy(buf, 0, block.PlaintextChecksum, 0, 16);
					block.TreatedChecksum = new Byte[16];
					BlockCopy(buf, 16, block.TreatedChecksum, 0, 16);
					block.EncryptionIV = new Byte[4];
					BlockCopy(buf, 32, block.EncryptionIV, 0, 4);
					block.PlaintextLength = BitConverter.ToInt32(buf, 36);
					block.TreatedLength = BitConverter.ToInt32(buf, 40);
					block.CompressedChecksum = new Byte[16];
					BlockCopy(buf, 44, block.CompressedChecksum, 0, 16);
				}
				// The payload is everything after the header. For example, a 100-byte frame with a
				// 64-byte header leaves a 36-byte payload.
				block.Payload = new Byte[f.FrameData.Length - f.Stream.Position];
				f.Stream.Read(block.Payload, 0, block.Payload.Length);
				return block;
			} catch(Exception ex) {
				Dispose(ex);
				throw ExposedException;
			}
		}

		public override void Dispose(Exception ex) {
			lock(disposeLock) {
				if(disposed)
					return;
				base.Dispose(ex);
				// This runs only on the first dispose, after base disposal. The lock and flag stop
				// a second call from clearing the algorithm again.
				enc?.Clear();
			}
		}
	}
}
