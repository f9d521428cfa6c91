/*
 * Returns the hash and version id from an upload; neither is checked for null.
 */
namespace Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api.Response
{
    public sealed class PutObjectResponse
    {
        public readonly byte[] Hash;
        public readonly string VersionId;

        public PutObjectResponse(byte[] hash, string versionId)
        {
            Hash = hash;
            VersionId = versionId;
        }
    }
}
