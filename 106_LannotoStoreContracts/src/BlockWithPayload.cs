/*
 * Carries a block's payload bytes together with its checksums, lengths and encryption IV, and can
 * be passed as EventArgs.
 */
using Lannoto.Common.Tracing.Formatters;
using System;
using System.Collections.Generic;

namespace Lannoto.Store.Contracts
{
    public class BlockWithPayload : EventArgs, IRenderableAsProperties
    {
        public byte[] PlaintextChecksum;

        public byte[] TreatedChecksum;

        public byte[] CompressedChecksum;

        public int PlaintextLength;

        public int TreatedLength;

        public byte[] EncryptionIV;

        public byte[] Payload;

        public virtual void RenderTo(IDictionary<string, object> props)
        {
            props.Add(nameof(PlaintextChecksum), PlaintextChecksum);
            props.Add(nameof(TreatedChecksum), TreatedChecksum);
            props.Add(nameof(CompressedChecksum), CompressedChecksum);
            props.Add(nameof(PlaintextLength), PlaintextLength);
            props.Add(nameof(TreatedLength), TreatedLength);
            props.Add(nameof(EncryptionIV), EncryptionIV);
            // Only the payload length is rendered, never its bytes. A null payload is reported as
            // -1, which keeps it distinct from an empty array's 0.
            props.Add("Payload.Length", Payload?.Length ?? -1);
        }
    }
}
