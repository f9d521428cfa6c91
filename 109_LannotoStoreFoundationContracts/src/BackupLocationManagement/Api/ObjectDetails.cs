/*
 * Immutable pairing of an object's hash bytes and version id.
 */
namespace Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api
{
    public sealed class ObjectDetails
    {
        /// <summary>
        /// Readonly blocks reassignment, but the array's contents can still change.
        /// </summary>
        public readonly byte[] Hash;
        public readonly string VersionId;

        public ObjectDetails(byte[] hash, string versionId)
        {
            this.Hash = hash;
            this.VersionId = versionId;
        }
    }
}
