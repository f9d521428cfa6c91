/*
 * Adapts the immutable cloud backup location manager to S3. It forwards every dependency to the
 * base constructor unchanged and supplies only the listing of an object's remaining versions.
 */
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api.Request;
using Lannoto.Store.Foundation.Contracts.Retention;
using Lannoto.Store.Foundation.Providers.Common.BackupLocationManagement;

namespace Lannoto.Store.Foundation.Providers.S3
{
	internal class S3ImmutableBackupLocationManager : ImmutableCloudBackupLocationManager
	{
		public S3ImmutableBackupLocationManager(IBackupLocationApi backupLocationApi,
		                                        IObjectLifetimeProvider objectLifetimeProvider,
		                                        IAbortableSessionContext sessionContext,
		                                        IRetentionCleanupOptions retentionCleanupOptions,
		                                        LocationOperationDescriptor sessionDescriptor)
			: base(backupLocationApi, objectLifetimeProvider, sessionContext, retentionCleanupOptions, sessionDescriptor)
		{
		}

		/// <summary>
		/// Skip(1) drops the first entry of the descending version list. For versions [v3, v2, v1]
		/// this yields [v2, v1], and a key with a single version yields an empty sequence.
		/// </summary>
		protected override IEnumerable<string> ListRemainingObjectVersionsToProcessDesc(string key) =>
			_backupLocationApi.ListVersionsDesc(key).Skip(1);
	}
}
