/*
 * Aborts each multipart upload that the client lists under a prefix, passing the empty default
 * prefix through unchanged.
 */
using Lannoto.Contracts.Interfaces.Logging;
using Amazon.S3;
using Amazon.S3.IO;
using Amazon.S3.Model;

namespace Lannoto.Providers.Deduplication.S3.Contracts
{
    public static class ExtendedMultipartUploadsOperations
    {
        public static void DeleteMultipartUploads(this IS3Client client, string prefix = "")
        {
            var multipartUploads = client.ListMultipartUploads(prefix);
            // Aborts run one at a time, so an exception from one abort stops the loop and leaves
            // the later uploads pending.
            foreach (var upload in multipartUploads)
                client.AbortMultipartUpload(upload.Key, upload.UploadId);
        }
    }
}
