/*
 * Describes a custom file to store: its name, source stream, previous version checksum,
 * compression choices, optional encryption key and a protection flag. The constructor validates
 * the name and the compression combination. RenderTo reports everything except the stream.
 */
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing.Formatters;
using System;
using System.Collections.Generic;
using System.IO;

namespace Lannoto.Store.Contracts
{
    public class CustomFileDescriptor : IRenderableAsProperties
    {
        public readonly Stream FileStream;
        public readonly string FileName;
        public readonly byte[] PreviousVersionChecksum;
        public readonly bool Compressible;
        public readonly bool SkipCompression;
        public readonly EncryptionKey EncryptionKey;
        public readonly bool IsProtected;

        public CustomFileDescriptor(string fileName, Stream stream, byte[] previousVersionChecksum = null, bool compressible = false, bool skipCompression = true, EncryptionKey encryptionKey = null, bool isProtected = true)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException(fileName);
            }

            // Compression is rejected only when the file is not compressible and compression is
            // not skipped. The defaults (compressible false, skipCompression true) pass, and so
            // does compressible true with either skip value.
            if (!compressible && !skipCompression)
            {
                throw new ArgumentException("Compression not supported for uncompressible custom files");
            }

            FileName = fileName;
            FileStream = stream;
            PreviousVersionChecksum = previousVersionChecksum;
            Compressible = compressible;
            SkipCompression = skipCompression;
            EncryptionKey = encryptionKey;
            IsProtected = isProtected;
        }

        public void RenderTo(IDictionary<string, object> props)
        {
            props.Add(nameof(FileName), FileName);
            props.Add(nameof(PreviousVersionChecksum), PreviousVersionChecksum);
            props.Add(nameof(Compressible), Compressible);
            props.Add(nameof(SkipCompression), SkipCompression);
            if (EncryptionKey != null)
            {
                // Renders only the algorithm id and a key check value, never the key itself. With
                // no key, the entry is left out.
                props.Add(nameof(EncryptionKey), $"{EncryptionKey.AlgorithmId} KCV={EncryptionKey.GenerateKeyCheckValue()}");
            }

            props.Add(nameof(IsProtected), IsProtected);
        }
    }
}
