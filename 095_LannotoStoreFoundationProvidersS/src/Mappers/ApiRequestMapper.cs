/*
 * Extension methods that convert between ObjectInfo and the S3 SDK's KeyVersion by copying only
 * Key and VersionId, so a value converted one way and back keeps exactly those two fields.
 */
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api;
using Amazon.S3.Model;

namespace Lannoto.Store.Foundation.Providers.S3.Mappers
{
	internal static class ApiRequestMapper
	{
		public static KeyVersion ToS3KeyVersion(this ObjectInfo objectInfo)
		{
			return new KeyVersion
			       {
				       Key = objectInfo.Key,
				       VersionId = objectInfo.VersionId
			       };
		}

		public static ObjectInfo ToObjectInfo(this KeyVersion keyVersion)
		{
			return new ObjectInfo(keyVersion.Key, keyVersion.VersionId);
		}
	}
}
