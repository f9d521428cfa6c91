using System;

namespace Lannoto.Providers.Proxmox.Opera.IO
{
	/// <summary>
	/// Reads as zeros over its whole length.
	/// </summary>
	public sealed class ZeroStream : ReadOnlyStream
	{
		public ZeroStream(long length)
			: base(length)
		{
		}

		protected override int ReadCore(byte[] buffer, int offset, int count)
		{
			Array.Clear(buffer, offset, count);
			_position += count;
			return count;
		}
	}
}
