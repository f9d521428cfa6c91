/*
 * Builds the bus stack for an offsite restore connection. It consists of a stream operator over
 * the network stream, a sequencer linked to it both ways, a multiplexer, and five upper buses for
 * control, mapping, progress, block-transfer events and restore blocks. The control stream also
 * gets a UTF-16 binary reader and writer. Disposing disposes each upper bus, and each passes the
 * disposal down through the mux, sequencer and operator.
 */
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Lannoto.Providers.Buses
{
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

        public OffsiteRestoreBus(Stream networkStream, int muxReadQueueCapacity, EncryptionKey encryptionKey, Func<Stream> reconnectCallback, ILogProvider logger = null)
        {
            if (muxReadQueueCapacity < 1) throw new ArgumentOutOfRangeException("muxReadQueueCapacity");
            var operator_ = new BusStreamOperator("BusStreamOperator", networkStream, 10000, reconnectCallback, 256, logger);
            var seq = new BusSequencer("BusSequencer", operator_, logger);
            // The sequencer gets the operator as its inner bus, and the operator gets the
            // sequencer back afterwards.
            operator_.Sequencer = seq;
            var mux_ = new BusMux(null, seq, logger);
            var busList = new List<Bus>();
            // The order of adding sets mux IDs 0 to 4, which the remote side must match.
            busList.Add(this.ControlStream = new BusStream("BusStream-control", mux_, logger));
            busList.Add(this.MappingStream = new BusStream("BusStream-mapping", mux_, logger));
            busList.Add(this.ProgressEvents = new BusSecondaryProgress("BusSecondaryProgress", mux_, logger));
            busList.Add(this.BlockTransferEvents = new BusBlockTransferEvent("BusBlockTransferEvent", mux_, encryptionKey, logger));
            busList.Add(this.BlockTransfer = new BusBlockTransferRestore("BusBlockTransferRestore", mux_, encryptionKey, logger));
            mux_.ConnectBuses(muxReadQueueCapacity, this.buses = busList.ToArray()); 
            this.ControlReader = new BinaryReader(this.ControlStream, Encoding.Unicode);
            this.ControlWriter = new BinaryWriter(this.ControlStream, Encoding.Unicode);
        }


        public void Dispose()
        {
            this.Dispose(null);
        }
        /// <summary>
        /// After the first upper bus cascades down, the later calls only record ex on buses that
        /// are already disposed.
        /// </summary>
        public void Dispose(Exception ex)
        {
            foreach(var bus in buses)
            {
                bus.Dispose(ex);
            }
        }
    }


}
