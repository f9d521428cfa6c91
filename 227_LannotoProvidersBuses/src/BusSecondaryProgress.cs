/*
 * Turns secondary progress events into frames and back. PushEvent puts an optional UTF-16 error
 * message in the payload and four compact headers in front of it. PullEvent reads those headers in
 * the reverse of the order they were added, because TxFrame places the last added header first.
 * Any failure while building or parsing a frame disposes the bus and throws ExposedException.
 */
using System;
using System.IO;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Data;

namespace Lannoto.Providers.Buses
{
	/// <summary>
	/// Secondary progress event transfer bus.
	/// </summary>
	public class BusSecondaryProgress : Bus
	{
		public BusSecondaryProgress(string name, Bus innerBus, ILogProvider logger = null)
			: base(name, innerBus, logger)
		{
			// Nothing
		}

		public void PushEvent(SecondaryProgressEventArgs args)
		{
			// A disposed bus drops the event silently instead of throwing.
			if (IsDisposed)
				return;

			TxFrame frame;
			try
			{
				frame = new TxFrame(args.Error == null ? noBytes : System.Text.Encoding.Unicode.GetBytes(args.Error?.Message ?? ""));
				frame.AddHeader(Compact.GetCompactBytes(args.ProcessedUnits));
				frame.AddHeader(Compact.GetCompactBytes(args.TotalUnits));
				frame.AddHeader(new[] { (byte)args.Operation });
				// Added last, so this flag is the first field after any outer headers, and
				// PullEvent reads it first.
				frame.AddHeader(args.Error == null ? zeroBytes : oneBytes);
			}
			catch (Exception ex)
			{
				Dispose(ex);
				throw ExposedException;
			}
			Push(frame);
		}

		public SecondaryProgressEventArgs PullEvent()
		{
			var frame = Pull();
			try
			{
				var hasError = Compact.ReadInt32(frame.Stream) != 0;
				var operation = (SecondaryProgressEventArgs.OperationType)(byte)frame.Stream.ReadByte();
				var totalUnits = Compact.ReadInt64(frame.Stream);
				var processedUnits = Compact.ReadInt64(frame.Stream);
				// A set flag with a null Message still yields an exception, with an empty message.
				var error = hasError ? new Exception(System.Text.Encoding.Unicode.GetString(frame.FrameData, (int)frame.Stream.Position, (int)(frame.FrameData.Length - frame.Stream.Position))) : null;
				return new SecondaryProgressEventArgs(operation, processedUnits, totalUnits, error);
			}
			catch (Exception ex)
			{
				Dispose(ex);
				throw ExposedException;
			}
		}
	}
}
