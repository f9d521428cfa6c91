/*
 * Wraps a stream so that every byte moved through Read or Write is fed, in order, to a hash
 * algorithm, and the digest is taken once from Hash. Read and Write both pass their bytes to
 * Append, which refuses more data once Hash has been read. Seeking and setting Position are
 * refused, because a jump would skip or repeat bytes and the digest would no longer match the data
 * in order.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Lannoto.Store.Kernel.Utilities
{
    /// <summary>
    /// Passes reads or writes through to the inner stream and hashes every byte that goes by.
    /// Reading Hash finishes the hash; the inner stream and the algorithm stay the caller's.
    /// </summary>
    public sealed class HashComputingStream : Stream
    {
        private readonly Stream _inner;
        private readonly HashAlgorithm _hashAlgorithm;
        /// <summary>
        /// Null until Hash is first read; from then on it caches the digest and also marks the
        /// algorithm as finished.
        /// </summary>
        private byte[] _hash;

        public HashComputingStream(Stream inner, HashAlgorithm hashAlgorithm)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            _hashAlgorithm = hashAlgorithm ?? throw new ArgumentNullException(nameof(hashAlgorithm));
        }

        public byte[] Hash
        {
            get
            {
                if (_hash == null)
                {
                    // An empty final block closes the algorithm without adding bytes, so the
                    // digest covers exactly what went through Read and Write.
                    _hashAlgorithm.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                    _hash = _hashAlgorithm.Hash;
                }
                return _hash;
            }
        }

        public override bool CanRead => _inner.CanRead;
        public override bool CanSeek => false;
        public override bool CanWrite => _inner.CanWrite;
        /// <summary>
        /// Length and the Position getter report the inner stream, so they still show how far the
        /// hashed data has gone.
        /// </summary>
        public override long Length => _inner.Length;

        public override long Position
        {
            get => _inner.Position;
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var read = _inner.Read(buffer, offset, count);
            // Only the bytes actually read are hashed, which may be fewer than count; at the end
            // of the inner stream read is 0 and nothing is added.
            Append(buffer, offset, read);
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _inner.Write(buffer, offset, count);
            // The inner write comes first, so if it throws the bytes are not hashed.
            Append(buffer, offset, count);
        }

        private void Append(byte[] buffer, int offset, int count)
        {
            if (_hash != null)
            {
                throw new InvalidOperationException("The hash is already finished");
            }
            // A zero count, as from a read at the end of the stream, skips TransformBlock.
            if (count > 0)
            {
                _hashAlgorithm.TransformBlock(buffer, offset, count, null, 0);
            }
        }

        public override void Flush() => _inner.Flush();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
