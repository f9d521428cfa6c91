/*
 * Reads one length-prefixed frame from a stream, skipping zero lengths, capping the length at 32
 * MiB and requiring the whole payload within the 10-second timeout. The bytes are then exposed
 * both as an array and as a MemoryStream for header parsing.
 */
using System;
using System.IO;
using Lannoto.Base.Streams;

namespace Lannoto.Providers.Buses
{
	public class RxFrame
	{
		/// <summary>
		/// Timeout before reading a frame. This must be constant between client and server.
		/// </summary>
		public const int FramePayloadTimeoutMilliseconds = 10000;

		public readonly byte[] FrameData;
		public readonly MemoryStream Stream;

		public RxFrame(Stream stream)
		{
			int length;
			do
			{
				length = Compact.ReadInt32(stream);
			} while (length == 0);
			if (length > 32 * 1024 * 1024)
				throw new Exception($"Received a frame with length {length} which is larger than the maximum of {32 * 1024 * 1024}");
			FrameData = new byte[length];
			var read = stream.ReadFull(FrameData, 0, length, TimeSpan.FromMilliseconds(RxFrame.FramePayloadTimeoutMilliseconds));
			if (read != length)
				throw new Exception($"Expected frame with length {length} but got {read} instead");
			Stream = new MemoryStream(FrameData);
		}
	}
}
