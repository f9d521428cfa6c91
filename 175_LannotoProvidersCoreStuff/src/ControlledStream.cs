/*
 * Wraps an inner stream so that each asynchronous read, write, flush and copy goes through
 * WaitAsync with a timeout in milliseconds and the caller's cancellation token. The Stream
 * overrides pass -1 as the timeout, while the added overloads take the timeout as an int or a
 * TimeSpan. Each TimeSpan overload converts with CoreUtil.TimeSpanToMilliseconds and then calls
 * its int twin.
 */
using Lannoto.Common.Utils;
using Lannoto.Common.Utils.IO;

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Lannoto.Providers.CoreStuff
{
    public sealed class ControlledStream : ConnectorStream
    {
        public ControlledStream(Stream innerStream) : base(innerStream, false) { }

        /// <summary>
        /// The same token is passed both to the inner stream call and to WaitAsync.
        /// </summary>
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            InnerStream.ReadAsync(buffer, offset, count, cancellationToken).WaitAsync(-1, cancellationToken);

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            InnerStream.WriteAsync(buffer, offset, count, cancellationToken).WaitAsync(-1, cancellationToken);

        public override Task FlushAsync(CancellationToken cancellationToken) =>
            InnerStream.FlushAsync(cancellationToken).WaitAsync(-1, cancellationToken);

        public Task<int> ReadAsync(byte[] buffer, int offset, int count,
            CancellationToken cancellationToken, int timeoutMillis) =>
            InnerStream.ReadAsync(buffer, offset, count, cancellationToken)
            .WaitAsync(timeoutMillis, cancellationToken);

        /// <summary>
        /// TimeSpanToMilliseconds truncates and range-checks: TimeSpan.FromSeconds(1.5) becomes
        /// 1500, and anything below -1 ms or above int.MaxValue ms throws
        /// ArgumentOutOfRangeException before the read starts.
        /// </summary>
        public Task<int> ReadAsync(byte[] buffer, int offset, int count,
            CancellationToken cancellationToken, TimeSpan timeout) =>
            ReadAsync(buffer, offset, count, cancellationToken, CoreUtil.TimeSpanToMilliseconds(timeout));

        public Task WriteAsync(byte[] buffer, int offset, int count,
            CancellationToken cancellationToken, int timeoutMillis) =>
            InnerStream.WriteAsync(buffer, offset, count, cancellationToken)
            .WaitAsync(timeoutMillis, cancellationToken);

        public Task WriteAsync(byte[] buffer, int offset, int count,
            CancellationToken cancellationToken, TimeSpan timeout) =>
            WriteAsync(buffer, offset, count, cancellationToken, CoreUtil.TimeSpanToMilliseconds(timeout));

        /// <summary>
        /// Copies from the inner stream directly, so the bytes do not pass through this wrapper's
        /// own ReadAsync overrides.
        /// </summary>
        public Task CopyToAsync(Stream destination, int bufferSize,
            CancellationToken cancellationToken, int timeoutMillis) =>
            InnerStream.CopyToAsync(destination, bufferSize, cancellationToken)
            .WaitAsync(timeoutMillis, cancellationToken);

        public Task CopyToAsync(Stream destination, int bufferSize,
            CancellationToken cancellationToken, TimeSpan timeout) =>
            CopyToAsync(destination, bufferSize, cancellationToken, CoreUtil.TimeSpanToMilliseconds(timeout));

        public Task FlushAsync(CancellationToken cancellationToken, int timeoutMillis) =>
            InnerStream.FlushAsync(cancellationToken).WaitAsync(timeoutMillis, cancellationToken);

        public Task FlushAsync(CancellationToken cancellationToken, TimeSpan timeout) =>
            FlushAsync(cancellationToken, CoreUtil.TimeSpanToMilliseconds(timeout));

        /// <summary>
        /// This static helper works on any pair of streams, not on this wrapper's inner stream; it
        /// hands the CopyToAsync task, the timeout and the token to TaskUtilities.Wait and returns
        /// only when that call returns.
        /// </summary>
        public static void CopyTo(Stream source, Stream destination, int bufferSize,
            CancellationToken cancellationToken, int timeoutMillis) =>
            TaskUtilities.Wait(source.CopyToAsync(destination, bufferSize, cancellationToken), timeoutMillis, cancellationToken);

        public static void CopyTo(Stream source, Stream destination, int bufferSize,
            CancellationToken cancellationToken, TimeSpan timeout) =>
            CopyTo(source, destination, bufferSize, cancellationToken, CoreUtil.TimeSpanToMilliseconds(timeout));
    }
}
