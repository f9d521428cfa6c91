/*
 * Carries BlockTransferBackupEventArgs, a file id and a file offset, as headers on a frame with an
 * empty payload. Without a key both values go in compact form; with a key they are packed into one
 * buffer and encrypted. PullEvent reads the same layout back to rebuild the event, and both
 * directions dispose the bus on any error.
 */
using System;
using System.Security.Cryptography;
using Lannoto.Common.Encryption;
using Lannoto.Store.Operation.Essential.Contracts.Backup;
using static System.Buffer;

namespace Lannoto.Store.Bus {
	public class BusBlockTransferEvent : Bus {
		private readonly SymmetricAlgorithm enc;
		public readonly Int32 MaxPayloadLength;

		public BusBlockTransferEvent(String name, Bus innerBus, EncryptionKey encryptionKey, Int32 maxPayloadLength) : base(name, innerBus) {
			if (encryptionKey != null) {
				enc = encryptionKey.CreateAlgorithm();
				enc.Padding = PaddingMode.None;
			}
			MaxPayloadLength = maxPayloadLength;
		}

		public void PushEvent(BlockTransferBackupEventArgs args) {
			try {
				TxFrame f = new TxFrame(noBytes, MaxPayloadLength);
				if(enc == null) {
					f.AddHeader(args.SourceFileId.GetCompactBytes());
					f.AddHeader(args.SourceFileOffset.GetCompactBytes());
				} else {
					using(ICryptoTransform c = enc.CreateEncryptor()) {
						// SymmetricAlgorithm reports BlockSize in bits, and that number is used
						// here as a byte length. With a 128-bit block the buffer is 128 bytes,
						// eight whole blocks, which PaddingMode.None accepts. The offset fills
						// bytes 0-7, the id fills bytes 8-11, and the rest stays zero.
						Byte[] buf = new Byte[enc.BlockSize];
						BlockCopy(BitConverter.GetBytes(args.SourceFileOffset), 0, buf, 0, 8);
						BlockCopy(BitConverter.GetBytes(args.SourceFileId), 0, buf, 8, 4);
						f.AddHeader(c.TransformFinalBlock(buf, 0, buf.Length));
					}
				}
				Push(f);
			} catch(Exception ex) {
				Dispose(ex);
				throw ExposedException;
			}
		}

		public BlockTransferBackupEventArgs PullEvent() {
			try {
				RxFrame f = Pull();
				BlockTransferBackupEventArgs result;
				if(enc == null) {
					// The offset is read before the id, the reverse of the order PushEvent added
					// them.
					Int64 fileOffset = Compact.ReadInt64(f.Stream);
					Int32 fileId = Compact.ReadInt32(f.Stream);
					result = new BlockTransferBackupEventArgs(fileId, fileOffset);
				} else {
					// This must be the same length PushEvent encrypted, so both ends need
					// algorithms with the same block size.
					Byte[] buf = new Byte[enc.BlockSize];
					f.Stream.Read(buf, 0, buf.Length);
					using(ICryptoTransform c = enc.CreateDecryptor()) {
						Byte[] plain = c.TransformFinalBlock(buf, 0, buf.Length);
						result = new BlockTransferBackupEventArgs(BitConverter.ToInt32(plain, 8), BitConverter.ToInt64(plain, 0));
					}
				}
				return result;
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
				enc?.Clear();
			}
		}
	}
}
