/*
 * Frames each message on the dedup binary stream as a one-byte type code, then the payload's own
 * fields, then a 16-bit checksum of that payload. Send writes the type and, when a payload is set,
 * the payload and its GetCheckSum value. Receive reads the type, makes the payload class mapped to
 * it, lets that payload read itself, then recomputes the checksum and compares it with the one it
 * read. Payload classes build their checksums with the static GetHash helpers, so both ends must
 * hash the same fields in the same order.
 */
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using System;
using System.IO;

namespace Lannoto.Providers.Deduplication.Service
{
	public class MessageTransmission : ITransmission
	{
		/// <summary>
		/// When null, Send writes only the type byte and no checksum.
		/// </summary>
		public ITransmission MessagePayload;

		public MessageType MessageType { get; set; }

		public void Send(BinaryWriter stream)
		{
			// Cast to a byte, so only type codes from 0 to 255 can be recovered by Receive.
			stream.Write((byte)this.MessageType);
			if (this.MessagePayload != null)
			{
				this.MessagePayload.Send(stream);
				// The checksum is computed after the payload is written and follows it directly,
				// which is the read order Receive expects.
				ushort checksum = this.MessagePayload.GetCheckSum();
				stream.Write(checksum);
			}
		}

		public void Receive(BinaryReader stream)
		{
			try
			{
				int rawMessageType = stream.ReadByte();
				if (rawMessageType == -1) { throw new EndOfStreamException(); }
				this.MessageType = (MessageType)rawMessageType;

				// Each known type gets a fresh payload instance. An unknown code throws
				// NotSupportedException, which the catch below wraps like any other failure.
				switch (this.MessageType)
				{
					case MessageType.Handshake:
						this.MessagePayload = new HandshakeTransmission();
						break;
					case MessageType.HandshakeReceive:
						this.MessagePayload = new HandshakeReceiveTransmission();
						break;
					case MessageType.TrackBlock:
						this.MessagePayload = new TrackBlockTranmission();
						break;
					case MessageType.LookupBlockSend:
						this.MessagePayload = new LookupBlockSendTransmission();
						break;
					case MessageType.LookupBlockReceive:
						this.MessagePayload = new LookupBlockReceiveTransmission();
						break;
					case MessageType.SaveData:
						this.MessagePayload = new SaveDbTransmission();
						break;
					case MessageType.UntrackExact:
						this.MessagePayload = new UntrackBlockExactTransmission();
						break;
					case MessageType.UntrackExactResponse:
						this.MessagePayload = new UntrackBlockExactResponseTransmission();
						break;
					case MessageType.AddAuthToken:
						this.MessagePayload = new AddAuthTokenTransmission();
						break;
					case MessageType.RemoveAuthToken:
						this.MessagePayload = new RemoveAuthTokenTransmission();
						break;
					case MessageType.RebuildCompleted:
						this.MessagePayload = new RebuildCompletedTransmission();
						break;
					case MessageType.Disconnect:
						this.MessagePayload = new DisconnectTransmission();
						break;
					case MessageType.CheckRealmRebuildStatus:
						this.MessagePayload = new CheckRealmRebuildStatusSend();
						break;
					case MessageType.CheckRealmRebuildStatusResponse:
						this.MessagePayload = new CheckRealmRebuildStatusReceive();
						break;
					case MessageType.UnloadHashDb:
						this.MessagePayload = new UnloadHashDbTransmission();
						break;
					case MessageType.UnloadHashDbResponse:
						this.MessagePayload = new UnloadHashDbResponse();
						break;
					case MessageType.Ping:
						this.MessagePayload = new PingTransmission();
						break;
					case MessageType.Pong:
						this.MessagePayload = new PongTransmission();
						break;
					case MessageType.SaveDataResponse:
						this.MessagePayload = new SaveDbResponse();
						break;
					case MessageType.ClearRealmData:
						this.MessagePayload = new ClearRealmDataTransmission();
						break;
					case MessageType.ClearRealmDataResponse:
						this.MessagePayload = new ClearRealmDataResponse();
						break;
					case MessageType.GetSequenceNo:
						this.MessagePayload = new KillList.GetSequenceNoTransmission();
						break;
					case MessageType.GetSequenceNoResponse:
						this.MessagePayload = new KillList.GetSequenceNoResponse();
						break;
					case MessageType.PutFullList:
						this.MessagePayload = new KillList.PutFullListTransmission();
						break;
					case MessageType.PutFullListResponse:
						this.MessagePayload = new KillList.PutFullListResponse();
						break;
					case MessageType.GetBlocks:
						this.MessagePayload = new KillList.GetBlocksTransmission();
						break;
					case MessageType.GetBlocksResponse:
						this.MessagePayload = new KillList.GetBlocksResponse();
						break;
					case MessageType.RemoveKillBlocks:
						this.MessagePayload = new KillList.RemoveKillBlocksTransmission();
						break;
					case MessageType.RemoveKillBlocksResponse:
						this.MessagePayload = new KillList.RemoveKillBlocksResponse();
						break;
					case MessageType.DeleteAndMoveKillBlocks:
						this.MessagePayload = new KillList.DeleteAndMoveKillBlocksTransmission();
						break;
					case MessageType.DeleteAndMoveKillBlocksResponse:
						this.MessagePayload = new KillList.DeleteAndMoveKillBlocksResponse();
						break;
					case MessageType.UpdateVmSequenceNumber:
						this.MessagePayload = new KillList.UpdateVmSequenceNumberTransmission();
						break;
					case MessageType.UpdateVmSequenceNumberResponse:
						this.MessagePayload = new KillList.UpdateVmSequenceNumberResponse();
						break;
					case MessageType.GetActiveVms:
						this.MessagePayload = new KillList.GetActiveVmsTransmission();
						break;
					case MessageType.GetActiveVmsResponse:
						this.MessagePayload = new KillList.GetActiveVmsResponse();
						break;
					case MessageType.GetBlocksToKillForRdf:
						this.MessagePayload = new KillList.GetBlocksToKillForRdfTransmission();
						break;
					case MessageType.GetBlocksToKillForRdfResponse:
						this.MessagePayload = new KillList.GetBlocksToKillForRdfResponse();
						break;
					case MessageType.KillListSizeExceeded:
						this.MessagePayload = new KillList.KillListSizeExceededTransmission();
						break;
					case MessageType.KillListSizeExceededResponse:
						this.MessagePayload = new KillList.KillListSizeExceededResponse();
						break;
					case MessageType.RemoveVmSequenceNo:
						this.MessagePayload = new KillList.RemoveVmSequenceNumberTransmission();
						break;
					case MessageType.RemoveVmSequenceNoResponse:
						this.MessagePayload = new KillList.RemoveVmSequenceNumberResponse();
						break;
					case MessageType.SaveKillList:
						this.MessagePayload = new KillList.SaveKillListTransmission();
						break;
					case MessageType.SaveKillListResponse:
						this.MessagePayload = new KillList.SaveKillListResponse();
						break;
					default:
						throw new NotSupportedException("Message type is not supported: " + rawMessageType);
				}

				if (this.MessagePayload != null)
				{
					this.MessagePayload.Receive(stream);
					// Read only after the payload has consumed its fields. A mismatch means the
					// two ends disagree on the bytes or on the field layout.
					ushort receivedChecksum = stream.ReadUInt16();
					ushort generatedChecksum = this.MessagePayload.GetCheckSum();
					if (receivedChecksum != generatedChecksum)
					{
						throw new InvalidOperationException(string.Format("Invalid Hash. Expected: {0} Received: {1}",
							generatedChecksum, receivedChecksum));
					}
				}
			}
			catch (Exception ex)
			{
				// End of stream, an unknown type, a checksum mismatch and payload read errors all
				// surface as MessageReceiveException, with the original exception kept as the
				// inner one.
				throw new MessageReceiveException("ALTERR_DEDUPTRANSMISSION_002", ex);
			}
		}

		public ushort GetCheckSum()
		{
			// The envelope has no checksum of its own; only payloads are hashed.
			throw new NotSupportedException();
		}

		public static ushort GetHash(byte[] array, params long[] data)
		{
			// Folds the 64-bit hash down to 16 bits. Payloads return this value from GetCheckSum.
			return MessageTransmission.GetHashAsShort(MessageTransmission.GetHashAsLong(array, data));
		}

		/// <summary>
		/// Starts at 5381. A non-null array replaces that seed with an 8-bit hash of its bytes, and
		/// an empty array gives 0. Each long is then XORed in and the running value rotated right
		/// by 5. Example with a null array and data 0: 5381 XOR 0 is 5381, and rotating gives 168
		/// in the low bits with the old low five bits 00101 moved to the top.
		/// </summary>
		public static long GetHashAsLong(byte[] array, params long[] data)
		{
			long hash = 5381;

			if (array != null)
			{
				// Use the byte array to generate our initial hash
				byte arrHash = 0;
				// Byte-level mix: XOR, then rotate right by 5 within 8 bits. For example, the
				// single byte 0x01 gives 0x08.
				foreach (byte b in array)
				{
					arrHash ^= b;
					arrHash = RotateRight(arrHash, (byte)5);
				}
				// The byte hash replaces the 5381 seed rather than being combined with it.
				hash = arrHash;
			}

			foreach (long item in data)
			{
				hash ^= item;
				hash = RotateRight(hash, 5);
			}
			return hash;
		}

		private static ushort GetHashAsShort(long number)
		{
			// Splits the 64 bits into four 16-bit words and XORs them. For example,
			// 0x0001000200030004 gives 1^2^3^4 = 4.
			ushort h1 = (ushort)number;
			ushort h2 = (ushort)(number >> 16);
			ushort h3 = (ushort)(number >> 32);
			ushort h4 = (ushort)(number >> 48);
			return (ushort)(h1 ^ h2 ^ h3 ^ h4);
		}

		private static byte RotateRight(byte value, byte count)
		{
			// The byte is widened to int for shifting, and the cast back to byte drops the bits
			// pushed past bit 7, which completes the rotation.
			return (byte)(value >> count | value << 8 - count);
		}

		private static long RotateRight(long value, int count)
		{
			// Rotating on the unsigned value stops >> from copying the sign bit, so bits shifted
			// out on the right come back in on the left.
			UInt64 bits = (UInt64)value;
			return ((long)(bits >> count | bits << (64 - count)));
		}
	}
}
