using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Lannoto.Common.Utils.IO;
using Lannoto.Common.Utils.Progressing;

namespace Lannoto.Providers.CoreStuff
{
    /// <summary>
    /// Passes writes to the inner stream and reports the bytes written so far against the expected
    /// total (0 when unknown) for the activity. Disposing it disposes the inner stream.
    /// </summary>
    public sealed class ProgressOutputStream<TActivity> : ConnectorStream
    {
        private readonly IProgress<ActivityProgress<TActivity>> _progress;
        private ActivityProgress<TActivity> _written;

        public ProgressOutputStream(Stream innerStream, IProgress<ActivityProgress<TActivity>> progress, TActivity activity, long expectedLength)
            : base(innerStream, false)
        {
            _progress = progress;
            _written = ActivityProgress.Create(activity, 0d, (double)expectedLength);
            _progress?.Report(_written);
        }

        /// <summary>
        /// Bytes written through this stream.
        /// </summary>
        public long Written => (long)_written.Current;

        public override void Write(byte[] buffer, int offset, int count)
        {
            base.Write(buffer, offset, count);
            Advance(count);
        }

        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            await InnerStream.WriteAsync(buffer, offset, count, cancellationToken).ConfigureAwait(false);
            Advance(count);
        }

        private void Advance(int count)
        {
            _written.Current += count;
            _progress?.Report(_written);
        }
    }
}
