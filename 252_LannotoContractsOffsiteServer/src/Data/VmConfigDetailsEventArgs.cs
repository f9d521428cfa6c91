/*
 * Event data that carries details of a VM configuration: an id, a plaintext checksum, and a source
 * stream.
 */
using System;
using System.IO;

namespace Lannoto.Contracts.OffsiteServer.Data
{

    public class VmConfigDetailsEventArgs : EventArgs
    {
        public VmConfigDetails VmConfigDetails;
    }

    public class VmConfigDetails
    {
        /// <summary>
        /// A delegate, so the stream is obtained only when a handler invokes it.
        /// </summary>
        public Func<Stream> SourceStream;
        public string Id;
        public byte[] PlaintextChecksum;
    }
}
