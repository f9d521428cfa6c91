/*
 * Write-only stream that compresses data and encrypts it with a fresh AES-256 key. Before any
 * data, it writes a header that carries that key encrypted under a supplied RSA key, along with
 * the IV and the public key. The constructor writes the header at once and then builds the chain,
 * so writes go through a DeflateStream into a CryptoStream and then into the target. The output is
 * complete only after Dispose, which closes the chain so the compressor and cipher write out their
 * final data; the target itself stays open when leaveOpen is true.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using Lannoto.Common.Utils;

namespace Lannoto.Providers.Scrambling
{
    public sealed class ScrambledOutStream : Stream
    {
        internal const int SK_FixedKeySize = 256; // Bits
        internal const CipherMode SK_CipherMode = CipherMode.CBC;
        internal const PaddingMode SK_PaddingMode = PaddingMode.PKCS7;
        internal static readonly RSAEncryptionPadding AK_PaddingMode = RSAEncryptionPadding.OaepSHA256;

        private Stream _stream;
        private Aes _symmetricKey;
        private ICryptoTransform _transform;

        public ScrambledOutStream(Stream outStream, RSAParameters asymmetricKeyParameters, bool leaveOpen)
        {
            _symmetricKey = Aes.Create();
            // Forces a 256-bit key, CBC mode and PKCS7 padding whatever the platform defaults are;
            // the key and IV read below are the ones that go into the header.
            if (_symmetricKey.KeySize != SK_FixedKeySize)
                _symmetricKey.KeySize = SK_FixedKeySize;

            if (_symmetricKey.Mode != SK_CipherMode)
                _symmetricKey.Mode = SK_CipherMode;

            if (_symmetricKey.Padding != SK_PaddingMode)
                _symmetricKey.Padding = SK_PaddingMode;

            using (var rsa = RSA.Create(asymmetricKeyParameters))
            {
                // The AES key is encrypted with RSA-OAEP over SHA-256, so recovering it needs the
                // private half of this key pair.
                var encryptedKey = rsa.Encrypt(_symmetricKey.Key, AK_PaddingMode);
                var publicKey = new RSAPublicKey4096Record(asymmetricKeyParameters);
                var header = new ScrambledHeader(encryptedKey, _symmetricKey.IV, publicKey);
                header.Validate();
                header.WriteTo(outStream);
                // The header is written and flushed before the cipher wraps the target, so it
                // stays unencrypted ahead of the ciphertext.
                outStream.Flush();

                _transform = _symmetricKey.CreateEncryptor();
                var cryptoStream = new CryptoStream(outStream, _transform, CryptoStreamMode.Write, leaveOpen);
                // Compression comes before encryption; leaveOpen false means that disposing the
                // DeflateStream also disposes the CryptoStream, which then writes its final padded
                // block.
                _stream = new DeflateStream(cryptoStream, CompressionLevel.Fastest, leaveOpen: false);
            }
        }

        public ScrambledOutStream(Stream outStream, RSAParameters asymmetricKeyParameters) : 
            this(outStream, asymmetricKeyParameters, false)
        {
        }

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override void Flush()
        {
            // A null chain marks this stream as disposed.
            if (_stream == null)
                throw new ObjectDisposedException(GetType().FullName);
            _stream.Flush();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_stream == null)
                throw new ObjectDisposedException(GetType().FullName);
            _stream.Write(buffer, offset, count);
        }

        public override void WriteByte(byte value)
        {
            if (_stream == null)
                throw new ObjectDisposedException(GetType().FullName);
            _stream.WriteByte(value);
        }

        public override long Length => throw new NotSupportedException("Stream not seekable");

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

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException("Stream not readable");
        }

        /// <summary>
        /// The chain is disposed first because that is where buffered and final data get written
        /// out. Any error there is held so that the transform, the key and the base state are still
        /// released, and it is then rethrown with its original stack trace.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            Exception flushError = null;
            if (disposing)
            {
                try
                {
                    _stream?.Dispose();
                }
                catch (Exception ex)
                {
                    flushError = ex;
                }

                _stream = null;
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
            }

            try
            {
                base.Dispose(disposing);
            }
            catch (Exception)
            { }

            if (flushError != null)
                ExceptionDispatchInfo.Capture(flushError).Throw();
        }
    }
}
