/*
 * Binds the base store to the S3 storage medium. The constructor forwards all dependencies to
 * BaseStore with StorageMedium.S3 added. The data folder listing, entity folder listing and
 * appendix file overrides have empty bodies, so on an S3 store these three calls return
 * immediately without doing anything.
 */
using Lannoto.Common.Error;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Foundation.Providers.Common.Paths;
using Lannoto.Store.Foundation.Providers.S3.Helpers;
using Lannoto.Store.Foundation.Providers.Resource.Properties;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api.Request;
using Lannoto.Store.Contracts.Locations;

namespace Lannoto.Store.Foundation.Providers.S3
{
	internal class S3Store : BaseStore
	{
		public S3Store(IRealmInfoProvider realmInfoProvider, IRealmPathProvider realmPathProvider,
		               ILocalFolderProvider localFolderProvider, ILockProvider lockProvider, IBackupOptions backupOptions,
		               RealmSessionOperationDescriptor sessionDescriptor, IBackupLocationManager backupLocationManager,
		               TimestampedFileManager timestampedFileManager, IBackupLocationIntegrityManager backupLocationIntegrityManager)
			: base(realmInfoProvider, realmPathProvider, localFolderProvider, lockProvider, backupOptions, StorageMedium.S3,
			       sessionDescriptor, backupLocationManager, timestampedFileManager, backupLocationIntegrityManager)
		{
		}

		/// <summary>
		/// Empty overrides replace whatever the base class does for these calls, rather than
		/// extending it.
		/// </summary>
		public override void LogDataFolderFileList()
		{
		}

		public override void LogEntityFolderFileList(EntityIdentifier entity)
		{
		}

		public override void TryAddAppendixFile()
		{
		}
	}
}
