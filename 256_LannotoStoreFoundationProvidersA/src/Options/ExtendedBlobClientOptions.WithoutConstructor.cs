/*
 * Blob client options type registered per scope with a retry policy.
 */
using Azure.Storage.Blobs;

using static Azure.Storage.Blobs.BlobClientOptions;

namespace Lannoto.Store.Foundation.Providers.Azure.Options {
    public class ExtendedBlobClientOptions : BlobClientOptions {
    }
}
