/*
 * Builds blob client options pinned to the service version given in the constructor, copying the
 * network timeout and maximum retry count from the Azure options.
 */
using Lannoto.Store.Contracts.OptionSupport;
using Azure.Storage.Blobs;

namespace Lannoto.Store.Foundation.Providers.Azure.Options
{
    internal class ExtendedBlobClientOptions : BlobClientOptions
    {
        public ExtendedBlobClientOptions(IAzureOptions azureOptions) : base(ServiceVersion.V2024_11_04)
        {
            Retry.NetworkTimeout = azureOptions.NetworkTimeout;
            Retry.MaxRetries = azureOptions.MaxRetries;
        }
    }
}
