/*
 * Sends SecondaryProgressEventArgs as a frame. The error message, if any, is the UTF-16 payload,
 * and the counters, operation code and an error flag are headers. The receiver reads the headers
 * in reverse order and rebuilds the event, turning any error into a plain Exception that carries
 * only the message.
 */
using System;
using System.Text;

namespace Lannoto.Store.Buses
{
    public class BusSecondaryProgress : Bus
    {
        public readonly int MaxPayloadLength;

        public BusSecondaryProgress(string name, Bus innerBus, int maxPayloadLength)
            : base(name, innerBus)
        {
            MaxPayloadLength = maxPayloadLength;
        }

        public void PushEvent(SecondaryProgressEventArgs args)
        {
            // A push on a disposed bus is dropped without an exception.
            if (IsDisposed) return;

            TxFrame frame;
            try
            {
                // The payload is empty when there is no error; an error whose message is null is
                // sent as an empty string.
                frame = new TxFrame(args.Error == null ? NoBytes : Encoding.Unicode.GetBytes(args.Error?.Message ?? ""), MaxPayloadLength);
                frame.AddHeader(Compact.GetBytes(args.ProcessedUnits));
                frame.AddHeader(Compact.GetBytes(args.TotalUnits));
                // The operation travels as one byte, so only values 0–255 survive the round trip.
                frame.AddHeader(new[] { (byte)args.Operation });
                // The flag is added last so the reader sees it first.
                frame.AddHeader(args.Error == null ? ZeroBytes : OneBytes);
            }
            catch (Exception exc)
            {
                this.DisposeAndRethrow(exc);
                throw;
            }
            this.Push(frame);

        }

        public SecondaryProgressEventArgs PullEvent()
        {
            var frame = Pull();
            try
            {
                var hasError = Compact.ReadInt32(frame.Stream) != 0;
                var operation = (SecondaryProgressEventArgs.OperationType)(byte)frame.Stream.ReadByte();
                var TotalUnits = Compact.ReadInt64(frame.Stream);
                var processedUnits = Compact.ReadInt64(frame.Stream);
                // The rest of the frame is decoded as the UTF-16 error message.
                var error = hasError ? new Exception(Encoding.Unicode.GetString(frame.FrameData, (int)frame.Stream.Position, (int)(frame.FrameData.Length - frame.Stream.Position))) : null;
                return SecondaryProgressEventArgs.AssembleProgress(operation, processedUnits, TotalUnits, error);
            }
            catch (Exception exc)
            {
                DisposeAndRethrow(exc);
                throw;  // to please compiler
            }
        }
    }
}
