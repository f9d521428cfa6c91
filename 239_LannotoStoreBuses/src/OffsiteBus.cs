/*
 * Builds the offsite bus stack over one network stream and exposes its channels. A
 * BusStreamOperator owns the stream, with a 10-second keepalive, a send queue of 25 frames and
 * reconnection through the callback. A BusSequencer sits on it and is also stored as the
 * operator's Sequencer, so a reconnect can resync it. A BusMux over the sequencer is connected to
 * seven buses. Control commands travel over the control BusStream as compact-encoded numbers,
 * optionally followed by a payload, and Dispose disposes the seven buses on the first call only.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;

namespace Lannoto.Store.Buses
{
    /// <summary>
    /// Single point of creation for all offsite busses. Encapsulates the underlying network stream.
    /// </summary>
    public class OffsiteBus : IDisposable
    {
        public static readonly Encoding Encoder = Encoding.UTF8;

        /// <summary>
        /// Members without an explicit value count on from the one before, so ErrorReport is 6
        /// (after EndSecondaryTransfer = End = 5) and AbortBackup is 7. Each alias shares its
        /// target's number, so a received 0 may be traced under either StartBackup or
        /// StartBackupSucceeded.
        /// </summary>
        public enum ControlCommand : uint
        {
            StartBackup,
            StartBackupFailed,
            TransferVmConfig,
            TransferMappingDb,
            AbortBus,
            End,
            EndSecondaryTransfer = End,
            ErrorReport,
            AbortBackup,
            // The offsite server library's (264) names.
            StartBackupSucceeded = StartBackup,
            VmConfig = TransferVmConfig,
            TransferMappingData = TransferMappingDb,
            Error = ErrorReport,
        }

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

        public OffsiteBus(Stream networkStream, int muxReadQueueCapacity, EncryptionKey encryptionKey, Func<Stream> reconnectCallback, int maxPayloadLength)
        {
            // Checked before the operator is built, because its constructor starts a writer thread
            // and a keepalive timer.
            if (muxReadQueueCapacity < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(muxReadQueueCapacity));
            }

            this.busStreamOperator = new BusStreamOperator(nameof(BusStreamOperator), networkStream, 10000, reconnectCallback, 25, maxPayloadLength);
            var mux = new BusMux(nameof(BusMux), this.busStreamOperator.Sequencer = new BusSequencer(nameof(BusSequencer), this.busStreamOperator, maxPayloadLength));

            this.buses = new Bus[]
            {
                this.ControlStream = new BusStream($"{nameof(BusStream)}-control", mux, maxPayloadLength),
                this.ConfigStream = new BusStream($"{nameof(BusStream)}-config", mux, maxPayloadLength),
                this.MappingStream = new BusStream($"{nameof(BusStream)}-mapping", mux, maxPayloadLength),
                this.ConfigEvents = new BusVmConfigDetailsEvent(null, mux, maxPayloadLength),
                this.ProgressEvents = new BusSecondaryProgress(null, mux, maxPayloadLength),
                this.BlockTransferEvents = new BusBlockTransferEvent(null, mux, encryptionKey, maxPayloadLength),
                this.BlockTransfer = new BusBlockTransfer(null, mux, encryptionKey, maxPayloadLength),
            };

            mux.ConnectBuses(muxReadQueueCapacity, this.buses);

            this.ControlReader = new BinaryReader(this.ControlStream, Encoder);
            this.ControlWriter = new BinaryWriter(this.ControlStream, Encoder);
        }

        public void Dispose()
        {
            // Only the call that moves disposed from 0 to 1 disposes the buses, so repeated or
            // concurrent calls go to the else branch.
            if (Interlocked.Exchange(ref this.disposed, 1) == 0)
            {
                Tracer.Info("Disposing", this);
                try
                {
                    foreach (Bus bus in this.buses)
                    {
                        bus.Dispose();
                    }
                }
                finally
                {
                    Tracer.Info("Disposed", this);
                }
            }
            else
            {
                Tracer.Info("Already disposed, ignoring call", this);
            }
        }

        public DateTime LastActivity => this.busStreamOperator.LastActivity;

        public void SendControlCommand(ControlCommand command, Action<BinaryWriter> getPayload = null)
        {
            Tracer.Debug($"Sending control command {command}", this);

            if (getPayload == null)
            {
                // BinaryWriter.Write(byte[]) writes the bytes with no length prefix, so AbortBus
                // (4) goes out as the single byte 0x04.
                this.ControlWriter.Write(Compact.GetBytes((uint) command));
            }
            else
            {
                // The command and the payload are gathered first so the control stream receives
                // them in one Write call.
                var stream = new MemoryStream();
                using (var writer = new BinaryWriter(stream, Encoder))
                {
                    writer.Write(Compact.GetBytes((uint) command));
                    getPayload.Invoke(writer);
                    // GetBuffer can be longer than the data written, so only Length bytes are
                    // sent; the checked cast throws OverflowException past int.MaxValue.
                    this.ControlWriter.Write(stream.GetBuffer(), 0, checked((int)stream.Length));
                }
            }

        }

        public ControlCommand ReceiveControlCommand()
        {
            // Read straight from ControlStream in compact form, matching SendControlCommand.
            // Compact.ReadUInt32 throws on a truncated stream, an over-long encoding or a value
            // above uint.MaxValue, and any other number is cast even if no member names it.
            var command = (ControlCommand) Compact.ReadUInt32(this.ControlStream);
            Tracer.Debug($"Received control command {command}", this);
            return command;
        }
    }
}
