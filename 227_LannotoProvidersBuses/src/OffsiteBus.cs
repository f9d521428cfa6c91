/*
 * Builds the full transfer stack over one network stream and exposes its logical channels. Frames
 * go from each channel bus through a shared BusMux to a BusSequencer, which numbers and
 * acknowledges them, and then to a BusStreamOperator, which sends keepalives every 10 seconds and
 * reconnects through the callback. Control commands travel on the control stream as compact
 * unsigned integers, optionally followed by a payload. Dispose acts only once, even when calls
 * overlap.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.Buses
{
	public class OffsiteBus : IDisposable
	{
		/// <summary>
		/// Members are sent as their numbers, so reordering them changes the wire format for both
		/// peers, while appending new ones keeps it.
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
		private readonly ILogProvider logger;

		public static readonly System.Text.Encoding Encoder = System.Text.Encoding.UTF8;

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

		public OffsiteBus(Stream networkStream, int muxReadQueueCapacity, EncryptionKey encryptionKey, Func<Stream> reconnectCallback, ILogProvider logger = null)
		{
			this.logger = logger;
			if (muxReadQueueCapacity < 1)
				throw new ArgumentOutOfRangeException(nameof(muxReadQueueCapacity));

			this.busStreamOperator = new BusStreamOperator(nameof(BusStreamOperator), networkStream, 10 * 1000, reconnectCallback, 256, logger);

			// The sequencer is also stored on the operator so that a reconnect can send a resync
			// request on the new stream.
			var busMux = new BusMux(nameof(BusMux), this.busStreamOperator.Sequencer = new BusSequencer(nameof(BusSequencer), this.busStreamOperator, logger), logger);

			var buses = new System.Collections.Generic.List<Bus>();
			buses.Add(ControlStream = new BusStream(nameof(BusStream) + "-control", busMux, logger));
			buses.Add(ConfigStream = new BusStream(nameof(BusStream) + "-config", busMux, logger));
			buses.Add(MappingStream = new BusStream(nameof(BusStream) + "-mapping", busMux, logger));
			buses.Add(ConfigEvents = new BusVmConfigDetailsEvent(nameof(BusVmConfigDetailsEvent), busMux, logger));
			buses.Add(ProgressEvents = new BusSecondaryProgress(nameof(BusSecondaryProgress), busMux, logger));
			buses.Add(BlockTransferEvents = new BusBlockTransferEvent(nameof(BusBlockTransferEvent), busMux, encryptionKey, logger));
			buses.Add(BlockTransfer = new BusBlockTransfer(nameof(BusBlockTransfer), busMux, encryptionKey, logger));

			busMux.ConnectBuses(muxReadQueueCapacity, this.buses = buses.ToArray());

			ControlReader = new BinaryReader(ControlStream, Encoder);
			ControlWriter = new BinaryWriter(ControlStream, Encoder);
		}

		public void Dispose()
		{
			// Only the first call sees 0 and disposes; every later call just logs.
			if (Interlocked.Exchange(ref disposed, 1) == 0)
			{
				logger.Trace(this, MethodInfo.GetCurrentMethod(), "Disposing");
				try
				{
					foreach (var bus in buses)
					{
						bus.Dispose();
					}
				}
				finally
				{
					logger.Trace(this, MethodInfo.GetCurrentMethod(), "Disposed");
				}
			}
			else
				logger.Trace(this, MethodInfo.GetCurrentMethod(), "Already disposed, ignoring call");
		}

		public DateTime LastActivity => this.busStreamOperator.LastActivity;

		public void SendControlCommand(ControlCommand command, Action<BinaryWriter> getPayload = null)
		{
			if (getPayload == null)
			{
				ControlWriter.Write(Compact.GetCompactBytes((uint)command));
			}
			else
			{
				// The command and its payload are gathered first and written to the control stream
				// in one call, so they go out together. GetBuffer avoids a copy, and the length
				// limits the write to the bytes actually used.
				var buffer = new MemoryStream();
				using (var apiWriter = new BinaryWriter(buffer, Encoder))
				{
					apiWriter.Write(Compact.GetCompactBytes((uint)command));
					getPayload(apiWriter);
					ControlWriter.Write(buffer.GetBuffer(), 0, checked((int)buffer.Length));
				}
			}
		}

		public ControlCommand ReceiveControlCommand()
		{
			// A value above the uint range throws OverflowException, and the enum cast does not
			// check for a defined command. Any payload stays on the stream for ControlReader.
			var value = Compact.ReadUInt32(ControlStream);
			return (ControlCommand)(value);
		}
	}
}
