/*
 * Sends and receives VM config events over an inner bus. Only the config's Id crosses the wire: a
 * compact byte-length header, followed by the Id's UTF-8 bytes. The receiver rebuilds an event
 * whose VmConfigDetails carries nothing but that Id. Any failure on either side disposes the bus
 * and throws its exposed exception.
 */
namespace Lannoto.Store.Bus
{
    using System.Text;

    using Lannoto.Common.Tracing;
    using Lannoto.Store.Operation.Essential.Contracts;

    public class BusVmConfigDetailsEvent : Bus
    {
        public readonly int MaxPayloadLength;

        public BusVmConfigDetailsEvent(string name, Bus innerBus, int maxPayloadLength) : base(name, innerBus)
        {
            this.MaxPayloadLength = maxPayloadLength;
        }

        public void PushEvent(VmConfigDetailsEventArgs evt)
        {
            TxFrame tx;
            try
            {
                Tracer.Info($"Sending event for id {evt.VmConfigDetails.Id}", this, nameof(this.PushEvent));
                // A null event, a null VmConfigDetails or a null Id throws here and disposes the
                // bus.
                var txBytes = Encoding.UTF8.GetBytes(evt.VmConfigDetails.Id);
                tx = new TxFrame(txBytes, this.MaxPayloadLength);
                // The header counts bytes, not characters. For example, "é" is 1 character but 2
                // bytes, so the header is 2.
                tx.AddHeader(txBytes.Length.GetCompactBytes());
            }
            catch (System.Exception ex)
            {
                this.Dispose(ex);
                throw this.ExposedException;
            }

            this.Push(tx);
        }

        public VmConfigDetailsEventArgs PullEvent()
        {
            var rx = this.Pull();
            try
            {
                // The Id is decoded straight from FrameData, starting at the stream's current
                // position. The position is then advanced past it, so the stream stays aligned
                // with the frame buffer.
                var stringLen = Compact.ReadInt32(rx.Stream);
                var evt = new VmConfigDetailsEventArgs
                             {
                                 VmConfigDetails =
                                     new VmConfigDetails
                                     {
                                         Id = Encoding.UTF8.GetString(
                                             rx.FrameData,
                                             (int)rx.Stream.Position,
                                             stringLen)
                                     }
                             };

                rx.Stream.Position += stringLen;
                Tracer.Info($"Received event for id {evt?.VmConfigDetails?.Id}", this, nameof(this.PullEvent));
                return evt;
            }
            catch (System.Exception ex)
            {
                this.Dispose(ex);
                throw this.ExposedException;
            }
        }
    }
}
