/*
 * Holds a VM configuration's id, checksum and a function that returns its source stream, plus
 * event data carrying one.
 */
using System;

namespace Lannoto.Store.Operation.Essential.Contracts
{
    public class VmConfigDetails
    {
        public Func<System.IO.Stream> SourceStream;
        public string Id;
        public byte[] PlaintextChecksum; 
    }

    public class VmConfigDetailsEventArgs : EventArgs
    {
        public VmConfigDetails VmConfigDetails;
    }

}
