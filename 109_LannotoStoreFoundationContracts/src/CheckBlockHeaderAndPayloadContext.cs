using System;
using System.Security.Cryptography;

namespace Lannoto.Store.Foundation.Contracts
{
    /// <summary>
    /// Scratch state reused while checking many blocks: the payload hash and a read buffer.
    /// </summary>
    public sealed class CheckBlockHeaderAndPayloadContext : IDisposable
    {
        private byte[] buffer = new byte[1048576];

        public HashAlgorithm HashAlgorithm { get; private set; } = MD5.Create();

        /// <summary>
        /// The buffer only grows, so it may be longer than size.
        /// </summary>
        public byte[] GetBuffer(int size)
        {
            if (buffer.Length < size)
            {
                buffer = new byte[size];
            }

            return buffer;
        }

        public void Dispose()
        {
            HashAlgorithm?.Dispose();
            HashAlgorithm = null;
        }
    }
}
