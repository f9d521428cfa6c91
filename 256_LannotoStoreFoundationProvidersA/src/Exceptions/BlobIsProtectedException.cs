/*
 * Raised when a blob cannot be deleted because it has snapshots, wrapping the original error.
 */
using System;

namespace Lannoto.Store.Foundation.Providers.Azure.Exceptions
{
    public class BlobIsProtectedException : Exception
    {
        public BlobIsProtectedException(string blobName, Exception inner) : 
            base($"The following blob has snapshots: {blobName}", inner) { }
    }
}
