using System.Collections.Generic;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api;
using Azure;
using Azure.Storage.Blobs.Specialized;

namespace Lannoto.Store.Foundation.Providers.Azure
{
    internal partial class AzureApi
    {
        /// <summary>
        /// Deletes each object, its version when <paramref name="versioned"/> is set, else its base
        /// blob, and pairs each object with the response the service gave for it; a refused delete
        /// is returned as its error response, not thrown. The blob batch client is not used, so
        /// there is no response for the whole batch and the first item is null.
        /// </summary>
        private (Response, List<(ObjectInfo, Response)>) DeleteBatch(IEnumerable<ObjectInfo> objects, bool versioned)
        {
            var responses = new List<(ObjectInfo, Response)>();
            foreach (ObjectInfo objectInfo in objects) {
                BlockBlobClient blockBlobClient = _blobContainerClient.GetBlockBlobClient(objectInfo.Key);
                if (versioned) {
                    blockBlobClient = blockBlobClient.WithVersion(objectInfo.VersionId);
                }

                Response response;
                try {
                    response = blockBlobClient.Delete(cancellationToken: _sessionContext.UserAbortCancellation);
                }
                catch (RequestFailedException e) when (e.GetRawResponse() != null) {
                    response = e.GetRawResponse();
                }

                responses.Add((objectInfo, response));
            }

            return (null, responses);
        }
    }
}
