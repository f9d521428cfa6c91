/*
 * Error signaling invalid blob data. It records the container and blob names in the exception's
 * Data under fixed keys, and leaves out any name that is null. The second constructor reads both
 * names from a CloudBlob and tolerates a null blob or container.
 */
using Lannoto.Common.Error;
using Lannoto.Store.Foundation.Providers.Resource.Properties;
using Microsoft.Azure.Storage.Blob;

namespace Lannoto.Store.Foundation.Providers.Azure.Exceptions
{
    public class InvalidBlobException : LannotoError
    {
        public const string ContainterNameKey = "Container";
        public const string BlobNameKey = "Blob";

        public InvalidBlobException(string containerName, string blobName) : base("CloudInvalidData", typeof(Resources))
        {
            if (containerName != null)
            {
                Data[ContainterNameKey] = containerName;
            }

            if (blobName != null)
            {
                Data[BlobNameKey] = blobName;
            }
        }

        public InvalidBlobException(CloudBlob blob) : this(blob?.Container?.Name, blob?.Name)
        {

        }
    }
}
