using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Lannoto.Providers.V6DT.Providers.RemoteDataTransfer
{
	/// <summary>
	/// Passes reads and writes through to the inner stream, sleeping as needed so that on average
	/// no more than maxBytesPerSecond go through; seeking, length and position are the inner
	/// stream's, so a throttled buffer can be read back afterwards.
	/// </summary>
	internal class ThrottledStream : Stream
	{
		private readonly Stream inner;
		private readonly long maxBytesPerSecond;
		private readonly Stopwatch clock = Stopwatch.StartNew();
		private long bytesSinceStart;

		public ThrottledStream(Stream inner, long maxBytesPerSecond)
		{
			if (inner == null)
				throw new ArgumentNullException("inner");
			if (maxBytesPerSecond <= 0)
				throw new ArgumentOutOfRangeException("maxBytesPerSecond");
			this.inner = inner;
			this.maxBytesPerSecond = maxBytesPerSecond;
		}

		public override bool CanRead { get { return inner.CanRead; } }
		public override bool CanSeek { get { return inner.CanSeek; } }
		public override bool CanWrite { get { return inner.CanWrite; } }
		public override long Length { get { return inner.Length; } }

		public override long Position
		{
			get { return inner.Position; }
			set { inner.Position = value; }
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			int read = inner.Read(buffer, offset, count);
			Throttle(read);
			return read;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			inner.Write(buffer, offset, count);
			Throttle(count);
		}

		/// <summary>
		/// Sleeps until the bytes moved so far are within the limit for the time elapsed.
		/// </summary>
		private void Throttle(int count)
		{
			if (count <= 0)
				return;
			bytesSinceStart += count;
			long dueMilliseconds = bytesSinceStart * 1000 / maxBytesPerSecond;
			long wait = dueMilliseconds - clock.ElapsedMilliseconds;
			if (wait > 0)
				Thread.Sleep((int)Math.Min(wait, int.MaxValue));
		}

		public override void Flush()
		{
			inner.Flush();
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			return inner.Seek(offset, origin);
		}

		public override void SetLength(long value)
		{
			inner.SetLength(value);
		}
	}
}
