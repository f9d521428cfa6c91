/*
 * Adapts the immutable cloud cleanup flow to Azure. Version listing goes straight to the backup
 * location API, newest first. Deleting a file is a plain delete on its path, which yields false
 * instead of failing while the object's immutability policy still protects it.
 */
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api.Request;
using Lannoto.Store.Foundation.Providers.Common.BackupLocationManagement;
using Lannoto.Store.Foundation.Providers.Resource.Properties;
using System.Collections.Generic;
using Lannoto.Store.Foundation.Contracts.Retention;

namespace Lannoto.Store.Foundation.Providers.Azure
{
    internal class AzureImmutableBackupLocationManager : ImmutableCloudBackupLocationManager
    {
        public AzureImmutableBackupLocationManager(IBackupLocationApi backupLocationApi, IObjectLifetimeProvider objectLifetimeProvider, IAbortableSessionContext sessionContext, IRetentionCleanupOptions retentionCleanupOptions, LocationOperationDescriptor sessionDescriptor) : base(backupLocationApi, objectLifetimeProvider, sessionContext, retentionCleanupOptions, sessionDescriptor)
        {

        }

        /// <summary>
        /// Returns the API's versions for the key in descending order, matching the Desc contract
        /// the base class relies on.
        /// </summary>
        protected override IEnumerable<string> ListRemainingObjectVersionsToProcessDesc(string key)
        {
            return _backupLocationApi.ListVersionsDesc(key);
        }

        /// <summary>
        /// True means the delete call went through. False is returned only for an ApiException
        /// keyed as an immutability policy error; any other exception reaches the caller.
        /// </summary>
        protected override bool MarkFileAsDeleted(string path)
        {
            try
            {
                Tracer.Debug($"Marking file {path} as deleted");
                _backupLocationApi.DeleteObject(path);
                return true;
            }
            catch (ApiException immutableDeleteFailure) when (immutableDeleteFailure.Key == ApiException.Keys.ImmutabilityPolicyError)
            {
                Tracer.Warn($"Could not mark file {path} as deleted. It is still protected by its immutability policy", immutableDeleteFailure);
                return false;
            }
        }
    }
}
