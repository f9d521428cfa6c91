/*
 * A blob-container store for the Azure medium. Everything comes from BaseStore except three hooks,
 * overridden here to do nothing: the data-folder listing, the entity-folder listing and the
 * appendix file.
 */
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement;
using Lannoto.Store.Foundation.Providers.Common;

namespace Lannoto.Store.Foundation.Providers.Azure
{
	/// <summary>
	/// Store on an Azure blob container; like the S3 store it lists no folders and adds no appendix
	/// file.
	/// </summary>
	internal class AzureStore : BaseStore
	{
		/// <summary>
		/// The storage medium is fixed to Azure. Every other dependency is passed unchanged to
		/// BaseStore.
		/// </summary>
		public AzureStore(IRealmInfoProvider realmInfoProvider, IRealmPathProvider realmPathProvider,
		                  ILocalFolderProvider localFolderProvider, ILockProvider lockProvider, IBackupOptions backupOptions,
		                  RealmSessionOperationDescriptor sessionDescriptor, IBackupLocationManager backupLocationManager,
		                  TimestampedFileManager timestampedFileManager, IBackupLocationIntegrityManager backupLocationIntegrityManager)
			: base(realmInfoProvider, realmPathProvider, localFolderProvider, lockProvider, backupOptions, StorageMedium.Azure,
			       sessionDescriptor, backupLocationManager, timestampedFileManager, backupLocationIntegrityManager)
		{
		}

		/// <summary>
		/// Logs nothing: callers get no data-folder listing for this store.
		/// </summary>
		public override void LogDataFolderFileList()
		{
		}

		/// <summary>
		/// Takes the entity but ignores it; nothing is listed or logged.
		/// </summary>
		public override void LogEntityFolderFileList(EntityIdentifier entity)
		{
		}

		/// <summary>
		/// Never writes a file, so no caller sees a failure from it.
		/// </summary>
		public override void TryAddAppendixFile()
		{
		}
	}
}
