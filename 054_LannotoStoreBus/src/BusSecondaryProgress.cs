/*
 * Transfers SecondaryProgressEventArgs. Processed units, total units, the operation as one byte
 * and an error flag travel as headers, and the payload holds the error message in UTF-16 when
 * there is one. PullEvent reads the headers back in reverse order and turns the message into a
 * plain Exception, so the original exception type is not carried.
 */
using System;
using System.Text;

namespace Lannoto.Store.Bus {
	public class BusSecondaryProgress : Bus {
		public readonly Int32 MaxPayloadLength;

		public BusSecondaryProgress(String name, Bus innerBus, Int32 maxPayloadLength) : base(name, innerBus) { MaxPayloadLength = maxPayloadLength; }


		public void PushEvent(SecondaryProgressEventArgs args) {
			TxFrame f;
			try {
				f = new TxFrame(args.Error == null ? noBytes : Encoding.Unicode.GetBytes(args.Error?.Message ?? ""), MaxPayloadLength);
				f.AddHeader(args.ProcessedUnits.GetCompactBytes());
				f.AddHeader(args.TotalUnits.GetCompactBytes());
				// The operation is cast to a single byte, so only values that fit in a byte
				// survive the round trip.
				f.AddHeader(new Byte[] { (Byte)args.Operation });
				f.AddHeader(args.Error == null ? zeroBytes : oneBytes);
			} catch(Exception ex) {
				Dispose(ex);
				throw ExposedException;
			}
			Push(f);
		}

		public SecondaryProgressEventArgs PullEvent() {
			RxFrame f;
			f = Pull();
			try {
				Boolean hasError = Compact.ReadInt32(f.Stream) != 0;
				SecondaryProgressEventArgs.OperationType op = (SecondaryProgressEventArgs.OperationType)(Byte)f.Stream.ReadByte();
				Int64 totalUnits = Compact.ReadInt64(f.Stream);
				Int64 processedUnits = Compact.ReadInt64(f.Stream);
				// The message is everything after the headers, decoded with the same UTF-16
				// encoding. An error with a null message arrives as an exception with empty text.
				Exception ex = hasError ? new Exception(Encoding.Unicode.GetString(f.FrameData, (Int32)f.Stream.Position, (Int32)(f.FrameData.Length - f.Stream.Position))) : null;
				return new SecondaryProgressEventArgs(op, totalUnits, processedUnits, ex);
			} catch(Exception ex) {
				Dispose(ex);
				throw ExposedException;
			}
		}
	}
}
