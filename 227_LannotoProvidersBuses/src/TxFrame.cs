/*
 * Builds outgoing frames: a payload of at most 16 MiB with headers placed in front of it, all
 * prefixed by their compact total length, which is the form RxFrame reads back.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.Providers.Buses
{
	public class TxFrame
	{
		private readonly object lockobj = new object();
		private byte[] payload;
		private List<byte[]> headers = new List<byte[]>();

		public TxFrame(byte[] payload)
		{
			if (payload == null) throw new ArgumentNullException(nameof(payload));
			if (payload.Length > 16 * 1024 * 1024)
				throw new ArgumentOutOfRangeException(nameof(payload));
			this.payload = payload;
		}

		public void AddHeader(byte[] header)
		{
			headers.Add(header);
		}

		public byte[] RawData => Assemble().payload;

		private TxFrame Assemble()
		{
			lock (lockobj)
			{
				if (headers == null)
					return this;
				var rs = this.FrameLength;
				var rsbytes = Compact.GetCompactBytes((ulong)rs); ;
				var ret = new byte[rs + rsbytes.Length];
				// write length bytes
				Buffer.BlockCopy(rsbytes, 0, ret, 0, rsbytes.Length);
				// and data
				var start = rsbytes.Length;
				// Headers are copied newest first, so an outer layer's header comes before inner
				// ones. With headers A then B and payload P, the frame is [length][B][A][P], and a
				// total of 200 bytes gives the length bytes 0xC8 0x01.
				for (int i = headers.Count - 1; i >= 0; i--)
				{
					var header = headers[i];
					Buffer.BlockCopy(header, 0, ret, start, header.Length);
					start += header.Length;
				}
				Buffer.BlockCopy(payload, 0, ret, start, payload.Length);
				// Assembly happens only once: afterwards payload holds the whole frame, and later
				// RawData calls return it unchanged.
				this.headers = null;
				this.payload = ret;
				return this;
			}
		}

		// Total of the lengths of the headers and the payload
		// in bytes
		private int FrameLength
		{
			get
			{
				var rs = this.payload.Length;
				var count = this.headers.Count;
				for (var i = 0; i < count; i++)
				{
					rs += this.headers[i].Length;
				}
				return rs;
			}
		}
	}
}
