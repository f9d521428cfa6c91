/*
 * Builds the restore-side bus stack over one network stream. A BusStreamOperator holds the stream
 * with a 10-second keepalive, a send queue of 256 frames and the reconnect callback. A
 * BusSequencer is stored as its Sequencer, and a BusMux over the sequencer is connected to five
 * buses. Control commands go over a private control BusStream as plain 4-byte integers, and
 * Dispose hands an optional exception to every bus.
 */
using System;
using System.IO;
using System.Text;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;

namespace Lannoto.Store.Buses
{
    /// <summary>
    /// Single point of creation for all offsite restore busses. Encapsulates the underlying network stream.
    /// </summary>
    public class OffsiteRestoreBus : IDisposable
    {
        public readonly BusStream MappingStream;
        public readonly BusSecondaryProgress ProgressEvents;
        public readonly BusBlockTransferEvent BlockTransferEvents;
        public readonly BusBlockTransferRestore BlockTransfer;

        private readonly Bus[] _buses;
        private readonly BusStream _controlStream;
        private readonly BinaryWriter _controlWriter;
        private readonly BinaryReader _controlReader;

        public OffsiteRestoreBus(Stream networkStream, int muxReadQueueCapacity, EncryptionKey encryptionKey, Func<Stream> reconnectCallback, int maxPayloadLength)
        {
            // Checked first so a bad capacity throws before the operator starts its writer thread
            // and timer.
            if (muxReadQueueCapacity < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(muxReadQueueCapacity));
            }

            var busStreamOperator = new BusStreamOperator(null, networkStream, 10000, reconnectCallback, 256, maxPayloadLength);
            var mux = new BusMux(null, busStreamOperator.Sequencer = new BusSequencer(null, busStreamOperator, maxPayloadLength));

            this._buses = new Bus[]
                          {
                              this._controlStream = new BusStream($"{nameof(BusStream)}-control", mux, maxPayloadLength),
                              this.MappingStream = new BusStream($"{nameof(BusStream)}-mapping", mux, maxPayloadLength),
                              this.ProgressEvents = new BusSecondaryProgress(null, mux, maxPayloadLength),
                              this.BlockTransferEvents = new BusBlockTransferEvent(null, mux, encryptionKey, maxPayloadLength),
                              this.BlockTransfer = new BusBlockTransferRestore(null, mux, encryptionKey, maxPayloadLength),
                          };

            mux.ConnectBuses(muxReadQueueCapacity, this._buses);

            this._controlWriter = new BinaryWriter(this._controlStream, Encoding.UTF8);
            this._controlReader = new BinaryReader(this._controlStream, Encoding.UTF8);
        }

        public void SendControlCommand(RestoreControlCommands command)
        {
            Tracer.Info($"Sending command {command}", this);
            // BinaryWriter.Write(int) always writes four little-endian bytes, so a command value
            // of 2 goes out as 02 00 00 00, not as the single compact byte OffsiteBus would send.
            this._controlWriter.Write((int) command);
        }

        public RestoreControlCommands ReceiveControlCommand()
        {
            // Reads exactly the four bytes SendControlCommand writes; BinaryReader throws
            // EndOfStreamException if the stream ends first.
            var command = (RestoreControlCommands) this._controlReader.ReadInt32();
            Tracer.Info($"Received command {command}", this);
            return command;
        }

        public void Dispose(Exception ex)
        {
            foreach (Bus bus in this._buses)
            {
                bus.Dispose(ex);
            }
        }

        public void Dispose()
        {
            // Forwards null as the exception to each bus's Dispose.
            this.Dispose(null);
        }
    }
}
