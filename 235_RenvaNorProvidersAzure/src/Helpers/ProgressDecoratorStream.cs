namespace RenvaNor.Providers.Azure.Helpers
{
    using System;
    using System.IO;

    /// <summary>
    /// Passes every call through to the inner stream and reports the bytes read or written to
    /// the progress sink, so a watchdog sees a transfer that is still moving. The inner stream is
    /// disposed with this one only when disposeInner is set.
    /// </summary>
    public class ProgressDecoratorStream : Stream
    {
        private readonly Stream inner;
        private readonly IProgress<int> progress;
        private readonly bool disposeInner;

        public ProgressDecoratorStream(Stream inner, IProgress<int> progress, bool disposeInner)
        {
            this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
            this.progress = progress;
            this.disposeInner = disposeInner;
        }

        public override bool CanRead => inner.CanRead;
        public override bool CanSeek => inner.CanSeek;
        public override bool CanWrite => inner.CanWrite;
        public override long Length => inner.Length;

        public override long Position
        {
            get => inner.Position;
            set => inner.Position = value;
        }

        public override void Flush() => inner.Flush();
        public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
        public override void SetLength(long value) => inner.SetLength(value);

        public override int Read(byte[] buffer, int offset, int count)
        {
            var read = inner.Read(buffer, offset, count);
            progress?.Report(read);
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            inner.Write(buffer, offset, count);
            progress?.Report(count);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && disposeInner)
            {
                inner.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
