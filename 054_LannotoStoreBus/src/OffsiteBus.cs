/*
 * Builds the backup-side bus stack and owns it. Frames pass through a network stream, a
 * BusStreamOperator, a BusSequencer and a BusMux, which serves seven channel buses. The control
 * channel is exposed as a UTF-8 BinaryReader and BinaryWriter, and commands travel on it as
 * compact-encoded uints. LastActivity reports the operator's last read. Dispose runs at most once
 * and disposes each channel bus in turn.
 */
namespace Lannoto.Store.Bus
{
    using System;
    using System.IO;
    using System.Text;
    using System.Threading;

    using Lannoto.Common.Encryption;
    using Lannoto.Common.Tracing;

    public class OffsiteBus : IDisposable
    {
        public static readonly Encoding Encoder = Encoding.UTF8;

        public readonly BinaryReader ControlReader;

        public readonly BinaryWriter ControlWriter;

        public readonly BusStream ControlStream;

        public readonly BusStream ConfigStream;

        public readonly BusStream MappingStream;

        public readonly BusVmConfigDetailsEvent ConfigEvents;

        public readonly BusSecondaryProgress ProgressEvents;

        public readonly BusBlockTransferEvent BlockTransferEvents;

        public readonly BusBlockTransfer BlockTransfer;

        private readonly BusStreamOperator busStreamOperator;

        private readonly Bus[] buses;

        private int disposed;

        public OffsiteBus(
            Stream networkStream,
            int muxReadQueueCapacity,
            EncryptionKey encryptionKey,
            Func<Stream> reconnectCallback,
            int maxPayloadLength)
        {
            if (muxReadQueueCapacity < 1)
                throw new ArgumentOutOfRangeException(nameof(muxReadQueueCapacity));

            // The operator sends a keepalive every 10000 ms and holds at most 25 queued transmit
            // frames.
            this.busStreamOperator = new BusStreamOperator(
                "BusStreamOperator",
                networkStream,
                10000,
                reconnectCallback,
                25,
                maxPayloadLength);

            // The sequencer is stored on the operator inside this expression. After that, a
            // reconnect sends the sequencer's resync request.
            var mux = new BusMux(
                "BusMux",
                this.busStreamOperator.Sequencer = new BusSequencer(
                    "BusSequencer",
                    this.busStreamOperator,
                    maxPayloadLength));

            var busesList = new System.Collections.Generic.List<Bus>();
            busesList.Add(this.ControlStream = new BusStream("BusStream-control", mux, maxPayloadLength));
            busesList.Add(this.ConfigStream = new BusStream("BusStream-config", mux, maxPayloadLength));
            busesList.Add(this.MappingStream = new BusStream("BusStream-mapping", mux, maxPayloadLength));
            busesList.Add(
                this.ConfigEvents = new BusVmConfigDetailsEvent("BusVmConfigDetailsEvent", mux, maxPayloadLength));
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
                this.BlockTransfer = new BusBlockTransfer(
                    "BusBlockTransfer",
                    mux,
                    encryptionKey,
                    maxPayloadLength));

            // The same array is kept so that Dispose can reach every channel.
            mux.ConnectBuses(muxReadQueueCapacity, this.buses = busesList.ToArray());

            // The reader and writer share the control channel and encode text as UTF-8.
            this.ControlReader = new BinaryReader(this.ControlStream, Encoder);
            this.ControlWriter = new BinaryWriter(this.ControlStream, Encoder);
        }

        public void Dispose()
        {
            // The exchange lets only the first of several calls, even concurrent ones, do the
            // disposal.
            if (Interlocked.Exchange(ref this.disposed, 1) != 0)
            {
                Tracer.Info("Already disposed, ignoring call", this, nameof(this.Dispose));
                return;
            }

            Tracer.Info("Disposing", this, nameof(this.Dispose));
            try
            {
                // If one bus throws, the remaining buses are skipped. The finally block still
                // logs.
                foreach (var bus in this.buses)
                {
                    bus.Dispose();
                }
            }
            finally
            {
                Tracer.Info("Disposed", this, nameof(this.Dispose));
            }
        }
        
        /// <summary>
        /// Values run from 0 to 5, so each command encodes as a single compact byte.
        /// </summary>
        public enum ControlCommand : uint
        {
            StartBackup,
            
            StartBackupFailed,
            
            TransferVmConfig,
            
            TransferMappingDb,
            
            AbortBus,
            
            End
        }

        public DateTime LastActivity => this.busStreamOperator.LastActivity;

        public void SendControlCommand(ControlCommand command, Action<BinaryWriter> getPayload = null)
        {
            if (getPayload == null)
            {
                // BinaryWriter.Write(byte[]) writes the raw bytes with no length prefix.
                this.ControlWriter.Write(((uint)command).GetCompactBytes());
            }
            else
            {
                // With a payload, the command and its payload are built in memory first and then
                // written with one Write call. GetBuffer is bounded by Length, so only the bytes
                // actually written are sent.
                var ms = new MemoryStream();
                using (var w = new BinaryWriter(ms, Encoder))
                {
                    w.Write(((uint)command).GetCompactBytes());
                    getPayload(w);
                    this.ControlWriter.Write(ms.GetBuffer(), 0, checked((int)ms.Length));
                }
            }
        }

        public ControlCommand ReceiveControlCommand()
        {
            // The number is cast without a range check. A value outside the enum comes back as an
            // undefined ControlCommand.
            return (ControlCommand)Compact.ReadUInt32(this.ControlStream);
        }
    }
}
