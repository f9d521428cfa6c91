/*
 * Moves BlockTransferRestore records over the inner bus, one frame each, naming the target by file
 * id and offset. When PlaintextLength is zero or negative, the frame carries only id, offset and
 * length, with no checksums, IV, treated length or payload. Otherwise all block metadata is sent
 * and the payload follows. Without a key the headers are written one by one; with a key everything
 * is packed into a fixed 80-byte record encrypted as one unit. PullBlock mirrors both layouts, and
 * any error disposes the bus.
 */
using System;
using System.Security.Cryptography;
using Lannoto.Common.Encryption;
using Lannoto.Store.Contracts;
using Lannoto.Store.Operation.Essential.Contracts.Backup;
using static System.Buffer;

namespace Lannoto.Store.Bus {
	public class BusBlockTransferRestore : Bus {
		private readonly SymmetricAlgorithm enc;
		public readonly Int32 MaxPayloadLength;

		public BusBlockTransferRestore(String name, Bus innerBus, EncryptionKey key, Int32 maxPayloadLength) : base(name, innerBus) {
			if (key != null) {
				enc = key.CreateAlgorithm();
				enc.Padding = PaddingMode.None;
			}
			MaxPayloadLength = maxPayloadLength;
		}

		public void PushBlock(BlockTransferRestore block) {
			try {
				// A null payload is sent as an empty one, so metadata-only frames still build a
				// TxFrame.
				TxFrame f = new TxFrame(block.Payload ?? noBytes, MaxPayloadLength);
				if(enc == null) {
					// Metadata is written only for blocks that carry data. The receiver uses the
					// same PlaintextLength test to decide whether to read it, so both checks must
					// stay identical.
					if(block.PlaintextLength > 0) {
						f.AddHeader(block.PlaintextChecksum);
						f.AddHeader(block.TreatedChecksum);
						f.AddHeader(block.CompressedChecksum);
						f.AddHeader(block.EncryptionIV);
						f.AddHeader(block.TreatedLength.GetCompactBytes());
					}
					f.AddHeader(block.PlaintextLength.GetCompactBytes());
					f.AddHeader(block.FileId.GetCompactBytes());
					f.AddHeader(block.FileOffset.GetCompactBytes());
				} else {
					// Layout: 0-15 plaintext checksum, 16-31 treated checksum, 32-35 IV, 36-39
					// plaintext length, 40-43 treated length, 44-47 file id, 48-55 file offset,
					// 56-71 compressed checksum, 72-79 zero. For an empty block only the length,
					// id and offset are filled, and the other slots stay zero.
					Byte[] buf = new Byte[80];
					BlockCopy(BitConverter.GetBytes(block.PlaintextLength), 0, buf, 36, 4);
					BlockCopy(BitConverter.GetBytes(block.FileId), 0, buf, 44, 4);
					BlockCopy(BitConverter.GetBytes(block.FileOffset), 0, buf, 48, 8);
					if(block.PlaintextLength > 0) {
						BlockCopy(block.PlaintextChecksum, 0, buf, 0, 16);
						BlockCopy(block.TreatedChecksum, 0, buf, 16, 16);
						BlockCopy(block.EncryptionIV, 0, buf, 32, 4);
						BlockCopy(BitConverter.GetBytes(block.TreatedLength), 0, buf, 40, 4);
						BlockCopy(block.CompressedChecksum, 0, buf, 56, 16);
					}
					using(ICryptoTransform c = enc.CreateEncryptor())
						f.AddHeader(c.TransformFinalBlock(buf, 0, buf.Length));
				}
				Push(f);
			} catch(Exception ex) {
				Dispose(ex);
				throw ExposedException;
			}
		}

		public BlockTransferRestore PullBlock() {
			try {
				RxFrame f = Pull();
				BlockTransferRestore block = new BlockTransferRestore();
				if(enc == null) {
					// Fields are read in the reverse of PushBlock's order: offset, id and length
					// first, then, only when the length is positive, treated length, IV and the
					// three checksums.
					block.FileOffset = Compact.ReadInt64(f.Stream);
					block.FileId = Compact.ReadInt32(f.Stream);
					block.PlaintextLength = Compact.ReadInt32(f.Stream);
					if(block.PlaintextLength > 0) {
						block.TreatedLength = Compact.ReadInt32(f.Stream);

						f.Stream.Read(block.EncryptionIV = new Byte[4], 0, 4);
						f.Stream.Read(block.CompressedChecksum = new Byte[16], 0, 16);
						f.Stream.Read(block.TreatedChecksum = new Byte[16], 0, 16);
						f.Stream.Read(block.PlaintextChecksum = new Byte[16], 0, 16);
					}
				} else {
					Byte[] buf = new Byte[80];
					// All 80 bytes are decrypted before any field is read, since the whole record
					// was encrypted as one unit.
					f.Stream.Read(buf, 0, buf.Length);
					using(var c = enc.CreateDecryptor())
						buf = c.TransformFinalBlock(buf, 0, buf.Length);
					block.FileId = BitConverter.ToInt32(buf, 44);
					block.FileOffset = BitConverter.ToInt64(buf, 48);
					block.PlaintextLength = BitConverter.ToInt32(buf, 36);
					if(block.PlaintextLength > 0) {
						block.PlaintextChecksum = new Byte[16];
						BlockCopy(buf, 0, block.PlaintextChecksum, 0, 16);
						block.TreatedChecksum = new Byte[16];
						BlockCopy(buf, 16, block.TreatedChecksum, 0, 16);
						block.EncryptionIV = new Byte[4];
						BlockCopy(buf, 32, block.EncryptionIV, 0, 4);
						block.TreatedLength = BitConverter.ToInt32(buf, 40);
						block.CompressedChecksum = new Byte[16];
						BlockCopy(buf, 56, block.CompressedChecksum, 0, 16);
					}
				}
				// For an empty block the payload is not read and stays unset, so callers must
				// check PlaintextLength before using it.
				if(block.PlaintextLength > 0) {
					block.Payload = new Byte[f.FrameData.Length - f.Stream.Position];
					f.Stream.Read(block.Payload, 0, block.Payload.Length);
				}
				return block;
			} catch(Exception ex) {
				Dispose(ex);
				throw ExposedException;
			}
		}

		/// <summary>
		/// Base disposal and releasing the algorithm happen under one reentrant lock; the disposed
		/// check makes a second call do nothing.
		/// </summary>
		public override void Dispose(Exception ex) {
			lock(disposeLock) {
				if(disposed)
					return;
				base.Dispose(ex);
				enc?.Clear();
			}
		}
	}
}
