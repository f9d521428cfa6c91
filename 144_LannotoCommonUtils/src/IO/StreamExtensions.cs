using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using Lannoto.Common.Tracing;

namespace Lannoto.Common.Utils.IO
{
    /// <summary>
    /// Extensions to Stream
    /// </summary>
    public static class StreamExtensions
    {
        /// <summary>
        /// Reads the specified amount of bytes from a stream
        /// </summary>
        /// <param name="stream">Stream to read</param>
        /// <param name="buffer">Data buffer</param>
        /// <param name="offset">Buffer offset to start at</param>
        /// <param name="count">Amount of bytes to read</param>
        /// <param name="timeout">Operation timeout</param>
        /// <returns></returns>
        public static int ReadFull(this Stream stream, byte[] buffer, int offset, int count, TimeSpan timeout)
        {
            // When the stream cannot time out, originalTimeoutMs stays 0 and is never applied.
            var originalTimeoutMs = 0;
            var absoluteTimeout = DateTime.MinValue;
            if (stream.CanTimeout)
            {
                originalTimeoutMs = stream.ReadTimeout;
                // TimeSpan.MaxValue is special-cased because DateTime.Now + TimeSpan.MaxValue
                // would overflow and throw.
                absoluteTimeout = timeout == TimeSpan.MaxValue ? DateTime.MaxValue : DateTime.Now + timeout;
            }
            try
            {
                // A negative count means the rest of the buffer. For example, a buffer of 1024
                // with offset 24 reads up to 1000 bytes.
                if (count < 0) count = buffer.Length - offset;

                var total = 0;
                int read;
                do
                {
                    if (stream.CanTimeout)
                    {
                        // Each Read gets only the time left until the absolute deadline, so the
                        // whole call is bounded rather than each Read. -1 means no limit, and the
                        // floor of 1 ms keeps an expired deadline from passing 0 or a negative
                        // value.
                        int newTimeoutMs = absoluteTimeout == DateTime.MaxValue ?
                            -1 : Math.Max((int)(absoluteTimeout - DateTime.Now).TotalMilliseconds, 1);
                        stream.ReadTimeout = newTimeoutMs;
                    }

                    read = stream.Read(buffer, offset, count - total);
                    total += read;
                    offset += read;
                } while (read > 0 && total < count);

                // Fewer than count bytes means a Read returned 0, so callers must check the
                // result.
                return total;
            }
            finally
            {
                try
                {
                    // best effort to reset the original stream timeout values (but, don't fail if we can't, e.g. if the underlying connection has been closed)
                    if (stream.CanTimeout) stream.ReadTimeout = originalTimeoutMs;
                }
                catch { Tracer.Warn("Failed to revert to original stream timeout"); }
            }
        }

        /// <summary>
        /// <para>Async version of ReadFull</para>
        /// Reads the specified amount of bytes from a stream
        /// </summary>
        /// <param name="stream">Stream to read</param>
        /// <param name="buffer">Data buffer</param>
        /// <param name="offset">Buffer offset to start at</param>
        /// <param name="count">Amount of bytes to read</param>
        /// <param name="cancellationToken">Token to cancel the task</param>
        /// <returns></returns>
        public static async Task<int> ReadFullAsync(
            this Stream stream, byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            // Unlike ReadFull, a negative count has no special meaning here and is passed to
            // ReadAsync as is.
            if (count == 0) return 0;

            int total = 0;
            int read = 0;
            do
            {
                // offset advances by the previous read at the top of the loop; the first pass adds
                // 0.
                offset += read;
                // ConfigureAwait(false) avoids resuming on the caller's synchronization context.
                // Cancellation is left to the stream's ReadAsync.
                read = await stream.ReadAsync(buffer, offset, (count - total), cancellationToken).ConfigureAwait(false);
                total += read;
            } while (read > 0 && total < count);

            return total;
        }

        /// <summary>
        /// <para>Version of ReadFull with an equivelent of "TimeSpan.MaxValue"</para>
        /// Reads the specified amount of bytes from a stream
        /// </summary>
        /// <param name="stream">Stream to read</param>
        /// <param name="buffer">Data buffer</param>
        /// <param name="offset">Buffer offset to start at</param>
        /// <param name="count">Amount of bytes to read</param>
        /// <returns></returns>
        public static int ReadFull(this Stream stream, byte[] buffer, int offset = 0, int count = -1)
        {
            // The defaults fill the buffer from offset 0, or stop when the stream ends, with no
            // timeout.
            return ReadFull(stream, buffer, offset, count, TimeSpan.MaxValue);
        }

        /// <summary>
        /// Reads the specified amount of bytes from a stream
        /// </summary>
        /// <param name="reader">Reader to get byte from</param>
        /// <param name="buffer">Buffer to put bytes in</param>
        /// <param name="offset">Buffer offset</param>
        /// <param name="count">Amount of bytes to read</param>
        /// <param name="timeout">Operation timeout</param>
        /// <returns></returns>
        public static int ReadFull(this BinaryReader reader, byte[] buffer, int offset, int count, TimeSpan timeout)
        {
            var originalTimeoutMs = 0;
            var absoluteTimeout = DateTime.MinValue;
            if (reader.BaseStream.CanTimeout)
            {
                // The timeout is set on BaseStream even though the bytes are read through the
                // reader.
                originalTimeoutMs = reader.BaseStream.ReadTimeout;
                absoluteTimeout = timeout == TimeSpan.MaxValue ? DateTime.MaxValue : DateTime.Now + timeout;
            }
            try
            {
                if (count < 0) count = buffer.Length - offset;

                int total = 0;
                int read;
                do
                {
                    if (reader.BaseStream.CanTimeout)
                    {
                        int newTimeoutMs = absoluteTimeout == DateTime.MaxValue ?
                            -1 : Math.Max((int)(absoluteTimeout - DateTime.Now).TotalMilliseconds, 1);
                        reader.BaseStream.ReadTimeout = newTimeoutMs;
                    }

                    read = reader.Read(buffer, offset, count - total);
                    total += read;
                    offset += read;
                } while (read > 0 && total < count);

                return total;
            }
            finally
            {
                try
                {
                    // best effort to reset the original stream timeout values (but, don't fail if we can't, e.g. if the underlying connection has been closed)
                    if (reader.BaseStream.CanTimeout) reader.BaseStream.ReadTimeout = originalTimeoutMs;
                }
                catch { Tracer.Warn("Failed to revert to original stream timeout"); }
            }
        }

        /// <summary>
        /// Reads the specified amount of bytes from a stream
        /// </summary>
        /// <param name="reader">Reader to get byte from</param>
        /// <param name="buffer">Buffer to put bytes in</param>
        /// <param name="offset">Buffer offset</param>
        /// <param name="count">Amount of bytes to read</param>
        /// <returns></returns>
        public static int ReadFull(this BinaryReader reader, byte[] buffer, int offset, int count)
        {
            return ReadFull(reader, buffer, offset, count, TimeSpan.MaxValue);
        }
    }
}
