/*
 * Reads one frame synchronously. Zero-length prefixes are skipped, the declared length is checked
 * against the maximum, and the exact payload is then read within a 10-second limit. The payload is
 * wrapped in a MemoryStream for parsing.
 */
namespace Lannoto.Store.Bus
{
    using System;
    using System.IO;

    using Lannoto.Common.Utils.IO;

    public class RxFrame
    {
        public const int FramePayloadTimeoutMilliseconds = 10000;

        public readonly byte[] FrameData;

        public readonly MemoryStream Stream;

        /// <summary>
        /// Reads a frame from the specified stream
        /// </summary>
        /// <param name="stream"></param>
        public RxFrame(Stream stream, int maxFrameLength)
        {
            int frameLength;

            // periodically pad frame stream with zero lengths to ensure socket is active
            do
            {
                // A zero length is padding used to keep the connection active, so the loop keeps
                // reading prefixes until it finds a non-zero one.
                frameLength = Compact.ReadInt32(stream);
            } while (frameLength == 0);

            if (frameLength > maxFrameLength)
                throw new Exception(
                    $"Received a frame with length {frameLength} which is larger than the maximum of {maxFrameLength}");

            this.FrameData = new byte[frameLength];

            int readBytes = stream.ReadFull(this.FrameData, 0, frameLength, TimeSpan.FromMilliseconds(10000));

            // A short read throws, so a frame is never returned partly filled.
            if (readBytes != frameLength)
                throw new Exception($"Expected frame with length {frameLength} but got {readBytes} instead");

            // The stream wraps FrameData, so parsers can index FrameData at Stream.Position.
            this.Stream = new MemoryStream(this.FrameData);
        }
    }
}
