using System;
using System.IO;
using Lannoto.Common.Utils.IO;

namespace Lannoto.Store.Buses
{
    /// <summary>
    /// Received frame
    /// </summary>
    public class RxFrame
    {
        /// <summary>
        /// Maximum time to wait for a frame's payload if not generally available yet.
        /// Should be large to allow for slow connections.
        /// </summary>
        public const int FramePayloadTimeoutMilliseconds = 10000;

        public readonly byte[] FrameData;
        public readonly MemoryStream Stream;

        /// <summary>
        /// Reads a new frame from the given stream.
        /// </summary>
        /// <param name="stream">Stream to read from.</param>
        /// <param name="maxFrameLength">Maximum accepted frame length.</param>
        public RxFrame(Stream stream, int maxFrameLength)
        {
            int length;

            do
            {
                // Zero-length frames are keepalives. A negative length, meaning a value of 2^31 or
                // more, passes the check below, and the array allocation then throws.
                length = Compact.ReadInt32(stream);
            } while (length == 0); // a length of zero is just a keep-alive and can be skipped

            if (length > maxFrameLength)
            {
                throw new Exception($"Received a frame with length {length} which is larger than the maximum of {maxFrameLength}");
            }

            FrameData = new byte[length];

            // Once the length prefix has arrived, the payload must follow within the timeout, even
            // though the wait for the prefix itself can be unbounded.
            var read = stream.ReadFull(FrameData, 0, length, TimeSpan.FromMilliseconds(FramePayloadTimeoutMilliseconds));

            // A short read means either the timeout or the end of the stream. Both throw, and Pull
            // then reconnects.
            if (read != length)
            {
                throw new Exception($"Expected frame with length {length} but got {read} instead");
            }

            Stream = new MemoryStream(FrameData);
        }
    }
}
