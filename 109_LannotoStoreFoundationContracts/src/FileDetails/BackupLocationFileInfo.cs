/*
 * Holds a file's plaintext checksum and renders it under the name PlaintextChecksum for tracing.
 */
using System.Collections.Generic;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts.FilePayloads;

namespace Lannoto.Store.Foundation.Contracts.FileDetails
{
    public class BackupLocationFileInfo : IRenderableAsProperties
    {
        public readonly byte[] PlaintextChecksum;

        public BackupLocationFileInfo(byte[] checksum)
        {
            // Keeps the caller's array reference without copying, so later changes to that array
            // show through here.
            PlaintextChecksum = checksum;
        }

        public void RenderTo(IDictionary<string, object> props)
        {
            // Indexer assignment overwrites an existing entry instead of throwing.
            props[nameof(PlaintextChecksum)] = PlaintextChecksum;
        }
    }
}
