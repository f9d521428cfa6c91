/*
 * Reports how much of an S3 backup location is used by asking the injected backup location API for
 * its bucket size; the size is its one override of the base info class.
 */
using Lannoto.Common.Error;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Foundation.Providers.Common.Paths;
using Lannoto.Store.Foundation.Providers.S3.Helpers;
using Lannoto.Store.Foundation.Providers.S3.Mappers;

namespace Lannoto.Store.Foundation.Providers.S3
{
	public class S3BackupLocationInfo : BaseBackupLocationInfo
	{
		protected readonly IBackupLocationApi _backupLocationApi;

		public S3BackupLocationInfo(IBackupLocationApi backupLocationApi) => _backupLocationApi = backupLocationApi;

		/// <summary>
		/// Passes GetBucketSize's result through unchanged, so a null from the API reaches the
		/// caller as null.
		/// </summary>
		public override long? GetBackupLocationUsedSize() => _backupLocationApi.GetBucketSize();
	}
}
