/*
 * Pairs a downloaded object's content stream with its metadata; both are stored as given, with no
 * null checks.
 */
using System.IO;

namespace Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api.Response
{
    public sealed class GetObjectResponse
    {
        public readonly Stream Stream;
        public readonly ObjectMetadata ObjectMetadata;

        public GetObjectResponse(Stream stream, ObjectMetadata objectMetadata)
        {
            Stream = stream;
            ObjectMetadata = objectMetadata;
        }
    }
}
