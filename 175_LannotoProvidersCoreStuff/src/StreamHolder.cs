/*
 * Owns a stream until Release, which flushes it and, unless leaveOpen was set, closes it.
 */
using System.IO;
using Lannoto.Common.Utils;

namespace Lannoto.Providers.CoreStuff
{
    public class StreamHolder : StreamHolder<Stream>
    {
        public StreamHolder(Stream stream, bool leaveOpen = false) : base(stream, leaveOpen) { }
    }

    public class StreamHolder<T> : Releasable where T : Stream
    {
        private T _stream;
        private readonly bool _leaveOpen;

        public T Stream => _stream;

        public StreamHolder(T stream, bool leaveOpen = false) =>
            (_stream, _leaveOpen) = (stream, leaveOpen);

        public override void Release()
        {
            if (_stream != null)
            {
                var stream = _stream;
                // The field is cleared first, so Stream returns null afterwards and a second
                // Release does nothing.
                _stream = null;
                // Close still runs if Flush throws; one failure is rethrown, and two become an
                // AggregateException.
                CoreUtil.PerformMandatoryActions(
                    () => stream.Flush(),
                    () =>
                    {
                        if (!_leaveOpen)
                        {
                            stream.Close();
                        }
                    }
                );
            }
        }
    }
}
