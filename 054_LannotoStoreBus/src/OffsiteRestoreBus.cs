/*
 * Builds the restore-side bus stack: the same operator, sequencer and mux chain, with five
 * channels. The operator sends a keepalive every 10000 ms and allows up to 256 queued transmit
 * frames. The control channel's reader and writer use Encoding.Unicode, which is UTF-16
 * little-endian, for strings and characters. Dispose passes its exception, or null from the
 * parameterless overload, to each channel bus in list order.
 */
namespace Lannoto.Store.Bus
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using Lannoto.Common.Encryption;

    public class OffsiteRestoreBus : IDisposable
    {
        public readonly BinaryReader ControlReader;

        public readonly BinaryWriter ControlWriter;

        public readonly BusStream ControlStream;

        public readonly BusStream MappingStream;

        public readonly BusSecondaryProgress ProgressEvents;

        public readonly BusBlockTransferEvent BlockTransferEvents;

        public readonly BusBlockTransferRestore BlockTransfer;

        private readonly Bus[] buses;

        public OffsiteRestoreBus(
            Stream networkStream,
            int muxReadQueueCapacity,
            EncryptionKey encryptionKey,
            Func<Stream> reconnectCallback,
            int maxPayloadLength)
        {
            if (muxReadQueueCapacity < 1)
                throw new ArgumentOutOfRangeException(nameof(muxReadQueueCapacity));

            var streamOperator = new BusStreamOperator(
                "BusStreamOperator",
                networkStream,
                10000,
                reconnectCallback,
                256,
                maxPayloadLength);
            // The sequencer is stored on the operator before the mux is built, so reconnects can
            // send its resync request.
            var mux = new BusMux(
                null,
                streamOperator.Sequencer = new BusSequencer("BusSequencer", streamOperator, maxPayloadLength));
            var busesList = new List<Bus>();
            busesList.Add(this.ControlStream = new BusStream("BusStream-control", mux, maxPayloadLength));
            busesList.Add(this.MappingStream = new BusStream("BusStream-mapping", mux, maxPayloadLength));
            busesList.Add(
                this.ProgressEvents = new BusSecondaryProgress(
                    "BusSecondaryProgress",
                    mux,
                    maxPayloadLength));
            busesList.Add(
                this.BlockTransferEvents = new BusBlockTransferEvent(
                    "BusBlockTransferEvent",
                    mux,
                    encryptionKey,
                    maxPayloadLength));
            busesList.Add(
                this.BlockTransfer = new BusBlockTransferRestore(
                    "BusBlockTransferRestore",
                    mux,
                    encryptionKey,
                    maxPayloadLength));

            mux.ConnectBuses(muxReadQueueCapacity, this.buses = busesList.ToArray());

            // This encoding affects BinaryWriter.Write(string) and BinaryReader.ReadString and
            // ReadChar, but not raw byte writes.
            this.ControlReader = new BinaryReader(this.ControlStream, System.Text.Encoding.Unicode);
            this.ControlWriter = new BinaryWriter(this.ControlStream, System.Text.Encoding.Unicode);
        }

        public void Dispose()
        {
            this.Dispose(null);
        }

        public void Dispose(Exception ex)
        {
            // A bus that throws stops the loop, and the later buses are not disposed.
            foreach (var bus in this.buses)
            {
                bus.Dispose(ex);
            }
        }
    }
}
