/*
 * Builds one outgoing frame and assembles it lazily, the first time RawData is read. Callers add
 * headers with AddHeader before that read. Assemble then locks, sums the payload and header
 * lengths, and writes a Compact-encoded length prefix, then the headers in reverse order of
 * addition, then the payload. The assembled bytes replace the payload and the header list is
 * dropped, so later reads return the same bytes without rebuilding them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Lannoto.Store.Buses {
    public class TxFrame {
        object lockobj = new object();

        byte[] payload;
        List<byte[]> headers = new List<byte[]>();

        /// <summary>
        /// maxPayloadLength limits only the payload; header bytes and the length prefix are not
        /// counted against it.
        /// </summary>
        public TxFrame(byte[] payload, int maxPayloadLength) {
            if (payload == null)
                throw new ArgumentNullException("payload");
            if (payload.Length > maxPayloadLength)
                throw new ArgumentOutOfRangeException("payload");

            this.payload = payload;
        }

        /// <summary>
        /// Headers must be added before the first RawData read, because assembly sets the header
        /// list to null.
        /// </summary>
        public void AddHeader(byte[] header) {
            headers.Add(header);
        }

        public byte[] RawData {
            get { return Assemble().payload; }
        }

        TxFrame Assemble() {
            lock (lockobj) {
                if (headers == null) // Assemble operation performed only once!
                    return this;

                int frameLength = FrameLength;

                // The prefix holds the length of the headers plus the payload and does not count
                // its own bytes.
                byte[] length = Compact.GetBytes(frameLength);

                // [FRAME-LENGTH][HEADERS][PAYLOAD]
                byte[] frame = new byte[frameLength + length.Length];

                // the length is not part of the frame-length
                System.Buffer.BlockCopy(length, 0, frame, 0, length.Length);

                int offset = length.Length;
                // The last header added is written first; adding A then B gives
                // [length][B][A][payload].
                for (int i = this.headers.Count - 1; i >= 0; i--) {
                    byte[] header = this.headers[i];
                    System.Buffer.BlockCopy(header, 0, frame, offset, header.Length);
                    offset += header.Length;
                }

                System.Buffer.BlockCopy(payload, 0, frame, offset, payload.Length);

                headers = null; // remove the headers from the frame
                payload = frame; // the assembled frame replaces the payload

                return this;
            }
        }

        /// <summary>
        /// This is only meaningful before assembly, while headers is still non-null.
        /// </summary>
        int FrameLength {
            get {
                int frameLength = payload.Length;
                int hcount = headers.Count;
                for (int i = 0; i < hcount; i++) {
                    frameLength += headers[i].Length;
                }
                return frameLength;
            }
        }
    }
}
