/*
 * Turns VM config detail events into frames on an inner bus and back, sending only the event's Id
 * as a compact-encoded byte count ahead of its UTF-8 bytes. PullEvent rebuilds event arguments
 * holding a new VmConfigDetails with just that Id. A failure while building or parsing goes to
 * DisposeAndRethrow.
 */
using System;
using System.Text;
using Lannoto.Common.Tracing;
using Lannoto.Store.Operation.Essential.Contracts;

namespace Lannoto.Store.Buses
{
    public class BusVmConfigDetailsEvent : Bus
    {
        public readonly int MaxPayloadLength;

        public BusVmConfigDetailsEvent(string name, Bus innerBus, int maxPayloadLength)
            : base(name, innerBus)
        {
            this.MaxPayloadLength = maxPayloadLength;
        }

        public void PushEvent(VmConfigDetailsEventArgs evt)
        {
            TxFrame frame;

            try
            {
                Tracer.Info($"Sending event for id {evt.VmConfigDetails.Id}", this);

                var bytes = Encoding.UTF8.GetBytes(evt.VmConfigDetails.Id);
                frame = new TxFrame(bytes, this.MaxPayloadLength);
                // For the Id "vm1" the payload is 3 bytes and Compact.GetBytes(3) gives the single
                // header byte 0x03; a 200-byte Id gives 0xC8 0x01.
                frame.AddHeader(Compact.GetBytes(bytes.Length));
            }
            catch (Exception ex)
            {
                this.DisposeAndRethrow(ex);
                throw;
            }

            this.Push(frame);
        }

        public VmConfigDetailsEventArgs PullEvent()
        {
            var frame = this.Pull();

            try
            {
                var length = Compact.ReadInt32(frame.Stream);
                // The Id is decoded in place from FrameData, starting where the length ended, and
                // the next line moves the stream past it.
                var evt = new VmConfigDetailsEventArgs {VmConfigDetails = new VmConfigDetails {Id = Encoding.UTF8.GetString(frame.FrameData, (int) frame.Stream.Position, length)}};
                frame.Stream.Position += length;

                Tracer.Debug($"Received event for id {evt?.VmConfigDetails?.Id}", this);

                return evt;
            }
            catch (Exception ex)
            {
                this.DisposeAndRethrow(ex);
                throw;
            }
        }
    }
}
