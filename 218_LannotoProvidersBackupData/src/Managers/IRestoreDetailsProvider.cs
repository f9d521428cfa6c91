/*
 * Declares one internal method that returns an EntityRestoreDetails for a single entity, given a
 * backup location, a realm Guid, a store query operation, a temporary folder path and a
 * cancellation token.
 */
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Store.Contracts;
using System;
using System.Threading;

namespace Lannoto.Providers.BackupData.Managers
{
    internal interface IRestoreDetailsProvider
    {
        EntityRestoreDetails ObtainRestoreDetails(
            BackupLocation location,
            Guid realmId,
            EntityIdentifier entity,
            IStoreQueryOperation storeQueryOperation,
            string tempFolder,
            CancellationToken cancellation);
    }
}
