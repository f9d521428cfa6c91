/*
 * Reads a scrambled stream. The constructor parses and hash-checks the header. The PrivateKey
 * setter then decrypts the AES key with RSA and builds the chain cipher stream → CryptoStream →
 * DeflateStream, from which Read pulls plain data. PrivateKey must be set before reading; until
 * then, and after disposal, the read methods throw ObjectDisposedException. Key size, mode and
 * padding come from ScrambledOutStream's constants, so both sides agree.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using Lannoto.Common.Utils;

namespace Lannoto.Providers.Scrambling
{
    public sealed class ScrambledInStream : Stream
    {
        private Stream _cipherStream;
        private readonly bool _leaveOpen;
        private readonly ScrambledHeader _header;

        /// <summary>
        /// Created up front; its key and IV come from the header once PrivateKey is set.
        /// </summary>
        private Aes _symmetricKey = Aes.Create();
        private ICryptoTransform _transform;
        private Stream _plainStream;

        public RSAPublicKey4096Record PublicKey => _header.PublicKey;

        public ScrambledInStream(Stream inStream, bool leaveOpen)
        {
            _header = new ScrambledHeader();
            // Consumes the 2048 header bytes and leaves the stream at the start of the ciphertext.
            // A bad hash or version throws FormatException here.
            _header.ReadFrom(inStream);
            // Only the deflate flag bit is required; data without it is rejected.
            if ((_header.DataFlags & ScrambledHeader.DataFlags_CompressedDeflate) == 0)
                throw new FormatException("Unsupported flags: "+_header.DataFlags);
            _cipherStream = inStream;
            _leaveOpen = leaveOpen;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;

        public RSAKey4096Record PrivateKey
        {
            set
            {
                // != null for all private key content
                if (!value.HasPublicKey || !value.HasPrivateKey)
                    throw new ArgumentException($"Key is not fully populated");
                // Equals compares only modulus and exponent, so this checks that the private key
                // belongs to the header's public key.
                if (!PublicKey.Equals(value))
                    throw new ArgumentException($"Key does not match");

                using (var rsa = value.CreateRSA())
                {
                    // Decrypt symmetric key
                    _symmetricKey.Key = rsa.Decrypt(_header.EncryptedKey, ScrambledOutStream.AK_PaddingMode);
                    if (_symmetricKey.KeySize != ScrambledOutStream.SK_FixedKeySize)
                        throw new FormatException("Unexpected key size " + _symmetricKey.KeySize);
                    _symmetricKey.IV = _header.IV;
                    // Mode and padding are made to match the writer: CBC with PKCS7.
                    if (_symmetricKey.Mode != ScrambledOutStream.SK_CipherMode)
                        _symmetricKey.Mode = ScrambledOutStream.SK_CipherMode;
                    if (_symmetricKey.Padding != ScrambledOutStream.SK_PaddingMode)
                        _symmetricKey.Padding = ScrambledOutStream.SK_PaddingMode;
                }

                _transform = _symmetricKey.CreateDecryptor();
                
                // With leaveOpen true, disposing the CryptoStream does not close the cipher
                // stream, so only Dispose decides that by _leaveOpen. The DeflateStream owns the
                // CryptoStream.
                var cryptoStream = new CryptoStream(_cipherStream, _transform, CryptoStreamMode.Read, leaveOpen: true);
                _plainStream = new DeflateStream(cryptoStream, CompressionMode.Decompress, leaveOpen: false);
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Null both before PrivateKey is set and after Dispose.
            if (_plainStream == null)
                throw new ObjectDisposedException(GetType().Name);
            return _plainStream.Read(buffer, offset, count);
        }

        public override int ReadByte()
        {
            if (_plainStream == null)
                throw new ObjectDisposedException(GetType().Name);
            return _plainStream.ReadByte();
        }

        public override long Length => throw new NotSupportedException("Stream not seekable");

        public override void Flush()
        {
            if (_plainStream == null)
                throw new ObjectDisposedException(GetType().Name);
            _plainStream.Flush();
        }

        public override long Position
        {
            get => throw new NotSupportedException("Stream not seekable");
            set => throw new NotSupportedException("Stream not seekable");
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException("Stream not seekable");
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException("Stream not seekable");
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException("Stream not readable");
        }

        /// <summary>
        /// Releases in chain order: plain stream first, then transform and AES, then the cipher
        /// stream unless leaveOpen. Each step swallows its exception so the rest still run. Nulling
        /// the fields makes later calls throw ObjectDisposedException and a second Dispose do
        /// nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    _plainStream?.Dispose();
                }
                catch (Exception)
                { }

                _plainStream = null;
                try
                {
                    _transform?.Dispose();
                }
                catch (Exception)
                { }

                _transform = null;
                try
                {
                    _symmetricKey?.Dispose();
                }
                catch (Exception)
                { }

                _symmetricKey = null;
                if (!_leaveOpen)
                {
                    try
                    {
                        _cipherStream?.Dispose();
                    }
                    catch (Exception)
                    { }
                }

                _cipherStream = null;
            }

            try
            {
                base.Dispose(disposing);
            }
            catch (Exception)
            { }
        }
    }
}
