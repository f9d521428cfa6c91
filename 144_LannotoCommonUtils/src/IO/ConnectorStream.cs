/*
 * Forwards every Stream member to InnerStream and reads position, length and the Can flags from it
 * on each call instead of caching them. A subclass therefore overrides only what it changes and
 * always sees the inner stream's current state.
 */
using System.IO;

namespace Lannoto.Common.Utils.IO
{
    /// <summary>
    /// Base for streams that wrap another stream: every operation passes to InnerStream, so
    /// subclasses override only what they change. Disposing disposes InnerStream unless leaveOpen.
    /// </summary>
    public abstract class ConnectorStream : Stream
    {
        /// <summary>
        /// Set once at construction. False makes this wrapper dispose InnerStream along with
        /// itself.
        /// </summary>
        private readonly bool leaveOpen;

        protected ConnectorStream(Stream innerStream, bool leaveOpen)
        {
            InnerStream = innerStream;
            this.leaveOpen = leaveOpen;
        }

        protected Stream InnerStream { get; }

        public override bool CanRead => InnerStream.CanRead;

        public override bool CanSeek => InnerStream.CanSeek;

        public override bool CanWrite => InnerStream.CanWrite;

        public override long Length => InnerStream.Length;

        public override long Position
        {
            get => InnerStream.Position;
            set => InnerStream.Position = value;
        }

        public override void Flush() => InnerStream.Flush();

        public override int Read(byte[] buffer, int offset, int count) => InnerStream.Read(buffer, offset, count);

        public override long Seek(long offset, SeekOrigin origin) => InnerStream.Seek(offset, origin);

        public override void SetLength(long value) => InnerStream.SetLength(value);

        public override void Write(byte[] buffer, int offset, int count) => InnerStream.Write(buffer, offset, count);

        protected override void Dispose(bool disposing)
        {
            // Only the disposing path touches InnerStream. When called from a finalizer, other
            // managed objects may already be finalized, so they are left alone.
            if (disposing && !leaveOpen)
            {
                InnerStream.Dispose();
            }
            // Runs in every case, so the base Stream completes its own disposal.
            base.Dispose(disposing);
        }
    }
}
