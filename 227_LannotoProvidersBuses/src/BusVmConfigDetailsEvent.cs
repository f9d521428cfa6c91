/*
 * Carries VM configuration detail events with only the Id on the wire. The payload holds the Id's
 * UTF-8 bytes behind a compact byte-length header, and PullEvent rebuilds an event that holds just
 * that Id. Errors on either side dispose the bus and throw ExposedException.
 */
using System;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.Buses
{
	/// <summary>
	/// VM configuration details event transfer bus.
	/// </summary>
	public class BusVmConfigDetailsEvent : Bus
	{
		public BusVmConfigDetailsEvent(string name, Bus innerBus, ILogProvider logger = null)
			: base(name, innerBus, logger)
		{
			// Nothing
		}

		public void PushEvent(Contracts.OffsiteServer.Data.VmConfigDetailsEventArgs evt)
		{
			TxFrame frame;
			try
			{
				Logger.Trace(nameof(BusVmConfigDetailsEvent), $"Sending event for id {evt.VmConfigDetails.Id}");
				var idBytes = System.Text.Encoding.UTF8.GetBytes(evt.VmConfigDetails.Id);
				frame = new TxFrame(idBytes);
				// The length counts bytes, not characters, so multi-byte UTF-8 ids decode with the
				// matching count.
				frame.AddHeader(Compact.GetCompactBytes((ulong)idBytes.Length));
			}
			catch (Exception ex)
			{
				Dispose(ex);
				throw ExposedException;
			}
			Push(frame);
		}

		public Contracts.OffsiteServer.Data.VmConfigDetailsEventArgs PullEvent()
		{
			var frame = Pull();
			try
			{
				var idLen = Compact.ReadInt32(frame.Stream);
				var ret = new Contracts.OffsiteServer.Data.VmConfigDetailsEventArgs()
				{
					VmConfigDetails = new Contracts.OffsiteServer.Data.VmConfigDetails
					{
						Id = System.Text.Encoding.UTF8.GetString(frame.FrameData, (int) frame.Stream.Position, idLen)
					}
				};
				// Moves past the id, because GetString reads the array directly and leaves the
				// stream position where it was.
				frame.Stream.Position = frame.Stream.Position + idLen;
				Logger.Trace(nameof(BusVmConfigDetailsEvent), $"Received event for id {ret?.VmConfigDetails?.Id}");
				return ret;
			}
			catch (Exception ex)
			{
				Dispose(ex);
				throw ExposedException;
			}
		}
	}
}
