/*
 * Wraps access to a PPF's main data file through a stream manager keyed by the PPF id: every read,
 * write, flush, truncate and length query is passed as a delegate to the manager's Do, and Release
 * hands the stream back to it. Init forwards the file mode, access and expand-on-write setting to
 * the manager. The file starts with a fixed 4096-byte header followed by frames of the header's
 * frame size, so frame n begins at 4096 + n × frameSize. Header must be set before frame offsets,
 * reads or writes are used, because those depend on the frame size it provides.
 */
using System;
using System.IO;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using Lannoto.Common.Utils.IO;
using Lannoto.Store.Foundation.PPF.Contracts;

namespace Lannoto.Store.Foundation.PPF.Plumbing
{
    internal class PpfMainStream : Releasable
    {
        public readonly int Id;

        private readonly IPPFStreamManager _streamManager;

        private StoreHeader _header;

        private PageStoreInfo _pageStoreInfo;

        public PpfMainStream(int id, IPPFStreamManager streamManager)
        {
            Id = id;
            _streamManager = streamManager;
        }

        public StoreHeader Header
        {
            get => _header;
            // Write-once: the first non-null value must carry this stream's Id, and setting it
            // also builds PageStoreInfo from the header's frame size; any later set throws.
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException(nameof(value));
                }

                if (_header == null)
                {
                    if (value.Id != Id)
                    {
                        throw new InvalidOperationException($"Header has PPF ID {value.Id} instead of {Id}");
                    }

                    _header = value;
                    _pageStoreInfo = new PageStoreInfo(Id, _header.FrameSize);
                }
                else
                {
                    throw new InvalidOperationException("Cannot set header again");
                }
            }
        }

        public long SizeOnDisk
        { 
            get
            {
                return _streamManager.Do(Id, stream => stream.Length);
            }
        }

        /// <summary>
        /// Always reads exactly the first 4096 bytes into the buffer, which needs room for that
        /// many bytes; a shorter file throws EndOfStreamException, which the exception extensions
        /// treat as corruption.
        /// </summary>
        internal static void ReadHeader(Stream src, byte[] buffer)
        {
            src.Position = 0;
            var length = src.ReadFull(buffer, 0, 4096);
            if (length != 4096)
            {
                throw new EndOfStreamException($"Read {length} bytes but expected {4096}");
            }
        }

        internal static void WriteHeader(Stream dst, byte[] buffer)
        {
            dst.Position = 0;
            dst.Write(buffer, 0, 4096);
        }

        public void Init(FileMode fileMode, FileAccess fileAccess, bool expandOnWrite)
        {
            _streamManager.Init(Id, fileMode, fileAccess, expandOnWrite);
        }

        public void ReadHeader(byte[] buffer)
        {
            _streamManager.Do(Id, stream => ReadHeader(stream, buffer));
        }

        public void WriteHeader(byte[] buffer)
        {
            _streamManager.Do(Id, stream => WriteHeader(stream, buffer));
        }

        /// <summary>
        /// Multiplying a uint by an int yields a long in C#, so large frame numbers do not wrap.
        /// Example: with frame size 65536, frame 2 begins at 4096 + 2 × 65536 = 135168, right after
        /// the header.
        /// </summary>
        public static long GetFrameOffset(uint frameNumber, int frameSize) => 4096L + (frameNumber * frameSize);

        public long GetFrameOffset(uint frameNumber) => GetFrameOffset(frameNumber, _header.FrameSize);

        public void Flush()
        {
            Tracer.Trace($"Flushing PPF {Id}", this, nameof(Flush));

            _streamManager.Do(Id, stream => stream.Flush());
        }

        public void Truncate(long size)
        {
            Tracer.Info($"Truncating PPF {Id} to {size}", this, nameof(Truncate));

            _streamManager.Do(Id, stream => stream.SetLength(size));
        }

        public override void Release()
        {
            _streamManager.ReleasePPFStream(Id);
        }

        public PageStoreInfo PageStoreInfo
        {
            get => _pageStoreInfo;
        }

        public void ReadFrame(uint frameNumber, int offsetInFrame, byte[] buffer, int offsetInBuffer, int count)
        {
            _streamManager.Do(Id, stream =>
            {
                // The whole range must fit inside one frame; a zero count passes this check and
                // returns without touching the stream.
                if (offsetInFrame < 0 || count < 0 || offsetInFrame + count > _pageStoreInfo.FrameSize)
                {
                    throw new ArgumentOutOfRangeException(nameof(offsetInFrame), $"Invalid {nameof(offsetInFrame)}={offsetInFrame} or {nameof(count)}={count}");
                }

                if (count <= 0)
                {
                    return;
                }

                var absolutePos = GetFrameOffset(frameNumber);
                stream.Seek(absolutePos + offsetInFrame, SeekOrigin.Begin);

                var readCount = stream.ReadFull(buffer, offsetInBuffer, count);
                // A short read means the file ends before the requested range, which is reported
                // as EndOfStreamException.
                if (readCount != count)
                {
                    throw new EndOfStreamException($"Expected to read {count} bytes, but could only manage to read {readCount}. FrameNumber={frameNumber} OffsetInFrame={offsetInFrame}");
                }
            });
        }

        public void WriteFrame(uint frameNumber, byte[] buffer, int offsetInBuffer, int count)
        {
            _streamManager.Do(Id, stream =>
            {
                // Writes cover whole frames only: count must equal the frame size, and the write
                // starts at the frame's first byte.
                if (count != _pageStoreInfo.FrameSize)
                {
                    throw new ArgumentOutOfRangeException(nameof(count), $"Invalid {nameof(count)}={count}");
                }

                var absolutePos = GetFrameOffset(frameNumber);
                stream.Seek(absolutePos, SeekOrigin.Begin);

                stream.Write(buffer, offsetInBuffer, count);
            });
        }

        // NOTE: ONLY for use in testing
        internal IPPFStreamManager Concealed_StreamManager => _streamManager;
    }
}
